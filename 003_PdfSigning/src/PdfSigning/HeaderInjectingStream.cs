using System;
using System.Threading;
using System.Threading.Tasks;
using App.Core;

namespace PdfSigning
{
    #nullable disable
    /// <summary>
    /// Passes reads through unchanged and copies each header block and each chunk of data read to
    /// the logger, under the given part suffix.
    /// </summary>
    internal class HeaderInjectingStream : ByteStream
    {
        private IFileWriter logger;
        private ByteStream innerStream;
        private string partSuffix = "";

        public HeaderInjectingStream(ByteStream _source, IFileWriter _logger, string _part, string _headers)
        {
            this.innerStream = _source;
            this.logger = _logger;
            if (_part == null)
                _part = "";
            this.partSuffix = _part;
            this.WriteHeaders(_headers);
        }

        public override int Available()
        {
            return this.innerStream.Available();
        }

        public override int ReadByte()
        {
            int value = this.innerStream.ReadByte();
            if (value != -1)
            {
                // ReadByte returns an int, so the value is masked down to a single byte before it
                // is logged. The -1 end marker is never logged.
                byte[] _outbytes = new byte[1] { (byte)((uint)value & (uint)byte.MaxValue) };
                this.WriteData(_outbytes, 0, 1);
            }
            return value;
        }

        public override int Read(byte[] _inbytes, int _offset, int _count)
        {
            // Only bytes actually read are logged. Reads that return 0 or less pass through
            // without any logging.
            int _amt = this.innerStream.Read(_inbytes, _offset, _count);
            if (_amt > 0)
                this.WriteData(_inbytes, _offset, _amt);
            return _amt;
        }

        public override async Task<int> ReadAsync(byte[] _inbytes, int _offset, int _count, CancellationToken cancellationToken)
        {
            int _amt = await this.innerStream.ReadAsync(_inbytes, _offset, _count, cancellationToken);
            if (_amt > 0)
                this.WriteData(_inbytes, _offset, _amt);
            return _amt;
        }

        public override void Flush()
        {
            this.innerStream.Flush();
        }

        private void WriteHeaders(string _headers)
        {
            string text = _headers;
            if (this.logger == null || !this.logger.IsComplete())
                return;
            if (text == null || text.Length == 0)
                return;
            // Headers are padded so the log always ends them with a blank line. For example, "A:
            // b" becomes "A: b\r\n\r\n", and "A: b\r\n" gets a single extra "\r\n".
            if (!text.EndsWith("\r\n\r\n", StringComparison.Ordinal))
                text = !text.EndsWith("\r\n", StringComparison.Ordinal) ? text + "\r\n\r\n" : text + "\r\n";
            byte[] bytes = StringUtil.ToBytes(text);
            this.logger.WriteSlice(this.partSuffix, bytes, 0, bytes.Length);
        }

        private void WriteData(byte[] _data, int _offset, int _count)
        {
            // This checks IsComplete on every call, so data stops being logged as soon as the
            // writer reports incomplete.
            if (this.logger == null || !this.logger.IsComplete())
                return;
            this.logger.WriteSlice(this.partSuffix, _data, _offset, _count);
        }
    }
}

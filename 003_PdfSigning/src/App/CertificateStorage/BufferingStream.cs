namespace App.CertificateStorage
{
    using System.IO;

    /// <summary>
    /// A System.IO.Stream that buffers reads and writes of the stream underneath (the work is
    /// done by BufferedStream); base of FileWriteStream and StreamWrapper.
    /// </summary>
    internal abstract class BufferingStream : Stream
    {
        private readonly BufferedStream inner;

        protected BufferingStream(Stream stream) { inner = new BufferedStream(stream, 8192); }

        public override bool CanRead { get { return inner.CanRead; } }
        public override bool CanSeek { get { return inner.CanSeek; } }
        public override bool CanWrite { get { return inner.CanWrite; } }
        public override long Length { get { return inner.Length; } }
        public override long Position { get { return inner.Position; } set { inner.Position = value; } }
        public override void Flush() { inner.Flush(); }
        public override int Read(byte[] buffer, int offset, int count) { return inner.Read(buffer, offset, count); }
        public override int ReadByte() { return inner.ReadByte(); }
        public override long Seek(long offset, SeekOrigin origin) { return inner.Seek(offset, origin); }
        public override void SetLength(long value) { inner.SetLength(value); }
        public override void Write(byte[] buffer, int offset, int count) { inner.Write(buffer, offset, count); }
        public override void WriteByte(byte value) { inner.WriteByte(value); }

        protected override void Dispose(bool disposing)
        {
            if (disposing) inner.Dispose();
            base.Dispose(disposing);
        }
    }
}

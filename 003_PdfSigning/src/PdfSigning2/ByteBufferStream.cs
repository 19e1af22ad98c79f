namespace PdfSigning2
{
    /// <summary>
    /// Growable in-memory buffer that is written and then read sequentially from Position.
    /// </summary>
    internal class ByteBufferStream : App.CertificateStorage.StreamAdapter
    {
        internal int Position;
        internal byte[] Data;

        public ByteBufferStream(byte[] data)
        {
            this.Data = data;
        }

        public byte[] GetBuffer()
        {
            return this.Data;
        }

        public override void Write(byte[] buffer)
        {
            this.Write(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Grows the array to exactly fit the new data, which is appended after the bytes already
        /// held; Position is not advanced, so unread bytes are read first.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            int end = this.Data.Length;
            if (count > 0)
            {
                byte[] previous = new byte[this.Data.Length];
                App.CertificateStorage.ArrayUtil.Copy(this.Data, 0, previous, 0, this.Data.Length);
                this.Data = new byte[count + end];
                App.CertificateStorage.ArrayUtil.Copy(previous, 0, this.Data, 0, previous.Length);
            }
            App.CertificateStorage.ArrayUtil.Copy(buffer, offset, this.Data, end, count);
        }

        public override int ReadByte()
        {
            // Once more than 64 KiB has been consumed, the unread tail is moved to the front so
            // the array does not keep growing.
            if (this.Position > 65536)
            {
                byte[] remaining = new byte[this.Data.Length - this.Position];
                App.CertificateStorage.ArrayUtil.Copy(this.Data, this.Position, remaining, 0, this.Data.Length - this.Position);
                this.Data = remaining;
                this.Position = 0;
            }
            if (this.Position >= this.Data.Length)
            {
                return -1;
            }
            return (this.Data[this.Position++] & 0xff);
        }

        public override int Read(byte[] buffer)
        {
            return this.Read(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Returns the number of bytes read, 0 at end of data; with a null buffer the bytes are
        /// skipped.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            int i;
            int value = -1;
            for (i = 0; i < count; i++)
            {
                value = this.ReadByte();
                if (value == -1)
                {
                    break;
                }
                if (buffer != null)
                {
                    buffer[offset + i] = (byte)value;
                }
            }
            return i;
        }
    }
}

namespace PdfSigning2
{
    using System;

    /// <summary>
    /// Accumulates bits least-significant first and moves them out to a byte array 16 at a time; it
    /// grows by doubling.
    /// </summary>
    internal class BitBuffer
    {
        public const int BufferSize = 33068;

        protected internal byte[] Bytes;

        internal int ReadPos;

        internal int WritePos;

        internal int BitAccumulator;

        internal int BitCount;

        internal int Limit;

        public BitBuffer()
        {
            this.Bytes = new byte[BufferSize];
            // Keeps 20 bytes of headroom so a 16-bit write never needs a bounds check.
            this.Limit = 33048;
        }

        public void Clear()
        {
            this.ReadPos = this.WritePos = this.BitCount = 0;
        }

        public void Grow()
        {
            byte[] larger = new byte[this.Bytes.Length * 2];
            App.CertificateStorage.ArrayUtil.Copy(this.Bytes, 0, larger, 0, this.Bytes.Length);
            this.Bytes = larger;
            this.Limit = this.Bytes.Length - 20;
        }

        public void FlushBits()
        {
            // Flush bits and indicate that buffer is now aligned on word/byte boundaries

            if (this.WritePos == this.Bytes.Length)
            {
                this.Grow();
            }

            if (this.BitCount > 0)
            {
                this.Bytes[this.WritePos++] = (byte)this.BitAccumulator;
            }

            if (this.BitCount > 8)
            {
                this.Bytes[this.WritePos++] = (byte)(this.BitAccumulator >> 8);
            }

            this.BitAccumulator = 0;
            this.BitCount = 0;
        }

        public void WriteBits(int value, int count)
        {
            // Count plus the bits already pending must stay at or below 32 to fit the int
            // accumulator. For example, 12 pending bits plus a 16-bit write gives 28, of which 16
            // go out now and 12 stay.
            this.BitAccumulator |= value << this.BitCount;
            this.BitCount += count;
            if (this.BitCount >= 16)
            {
                if (this.WritePos > this.Limit)
                {
                    this.Grow();
                }
                this.Bytes[this.WritePos++] = (byte)this.BitAccumulator;
                this.Bytes[this.WritePos++] = (byte)(this.BitAccumulator >> 8);
                this.BitAccumulator >>= 16;
                this.BitCount -= 16;
            }
        }

        public bool IsEmpty()
        {
            return (this.WritePos == 0);
        }

        public int ReadBytes(byte[] buffer, int offset, int count)
        {
            // Moves out at most one whole pending byte; fewer than 8 bits stay in the accumulator
            // until FlushBits.
            if (this.BitCount >= 8)
            {
                this.Bytes[this.WritePos++] = unchecked((byte)this.BitAccumulator);
                this.BitAccumulator >>= 8;
                this.BitCount -= 8;
            }

            count = Math.Min(count, this.WritePos - this.ReadPos);

            App.CertificateStorage.ArrayUtil.Copy(this.Bytes, this.ReadPos, buffer, offset, count);

            this.ReadPos += count;

            // When all bytes have been read, both positions drop back to 0 so the space is reused.
            if (this.ReadPos == this.WritePos)
            {
                this.ReadPos = this.WritePos = 0;
            }
            return count;
        }
    }
}

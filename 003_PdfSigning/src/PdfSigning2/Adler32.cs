namespace PdfSigning2
{
    /// <summary>
    /// Adler-32 checksum: S1 sums the bytes and S2 sums the running S1 values, both kept modulo
    /// 65521.
    /// </summary>
    internal class Adler32 : IByteSink
    {
        internal int S1;
        internal int S2;
        internal int Modulus;         // largest prime smaller than 65536
        public Adler32()
        {
            this.S1 = 1;
            this.S2 = 0;
            this.Modulus = 0xfff1;
        }

        public void WriteByteSpan(byte[] data, int offset, int count)
        {
            for (int i = offset; i < (offset + count); i++)
            {
                this.S1 = (this.S1 + (data[i] & 0xff)) % this.Modulus;
                this.S2 = (this.S2 + this.S1) % this.Modulus;
            }
        }

        public long GetLength()
        {
            // The checksum value is S2 in the high 16 bits and S1 in the low 16 bits; for empty
            // input it is 1.
            return (((long)this.S2) << 16) + this.S1;
        }

        /// <summary>
        /// Writes the checksum big-endian; example: 0x11E60398 gives the bytes 11 E6 03 98.
        /// </summary>
        public byte[] ReadAllBytes()
        {
            long value = this.GetLength();
            byte[] result = new byte[4];
            for (int num = 0; num < 4; num++)
            {
                result[num] = (byte)((value >> (0x18 - (8 * num))) & 0xff);
            }
            return result;
        }
    }
}

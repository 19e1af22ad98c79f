namespace PdfSigning
{
    /// <summary>
    /// An implementation of the zlib Adler32 algorithm
    /// </summary>
    internal class Adler32Checksum : IByteBuffer
    {

        internal int low;
        internal int high;
        internal int modulus = 65521; //largest prime number less than 65536

        /// <summary>
        /// Creates a new instance of the Adler32 class.
        /// </summary>
        public Adler32Checksum()
        {
            // Adler-32 starts with a sum of 1 and a running total of 0, so empty input gives
            // 0x00000001.
            low = 1;
            high = 0;
        }

        /// <summary>
        /// Updates the current checksum with the specified data.
        /// </summary>
        /// <param name="data">The data to calculate the Adler32 checksum of.</param>
        /// <param name="offset">The zero based index of the data element at which to start processing.</param>
        /// <param name="length">The number of bytes of data to process.</param>
        public void Write(byte[] data, int offset, int length)
        {
            for (int n = offset; n < offset + length; n++)
            {
                // The modulus is applied on every byte, so both sums stay below 65521 and never
                // overflow int.
                low = (low + (data[n] & 255)) % modulus;
                high = (high + low) % modulus;
            }
        }

        public long GetLength()
        {

            // The second sum goes in the high 16 bits and the first in the low 16 bits. For the
            // single byte 'a' (97): low is 98, high is 98, and the result is 0x00620062.
            return ((long)high << 16) + low;

        }

        public byte[] ToArray()
        {
            long hashvalue = GetLength();
            byte[] checksum = new byte[4];
            // Written big-endian, most significant byte first.
            for (int i = 0; i < 4; ++i)
            {
                checksum[i] = (byte)((hashvalue >> ((24 - i * 8))) & 0xff);
            }
            return checksum;

        }

    }
}

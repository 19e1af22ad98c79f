namespace PdfSigning2
{
    using System.Security.Cryptography;

    internal class RandomSource2
    {
        private RandomNumberGenerator generator;

        public RandomSource2()
        {
            generator = System.Security.Cryptography.RandomNumberGenerator.Create();
        }

        public void FillRandom(byte[] buffer)
        {
            generator.GetBytes(buffer);
        }

        /// <summary>
        /// Masks to 28 bits, so the result lies in [0, bound) with a slight modulo bias. A zero
        /// bound throws DivideByZeroException.
        /// </summary>
        public int NextInt(int bound)
        {
            byte[] bytes = new byte[4];
            this.FillRandom(bytes);
            // Example: bytes 0x12 0x34 0x56 0x78 with bound 10 give 0x02345678 % 10 = 37008760 %
            // 10 = 0.
            return (((bytes[0] << 24) | (bytes[1] << 16) | (bytes[2] << 8) | bytes[3]) & 0x0fffffff) % bound;
        }
    }
}

using System.Security.Cryptography;

namespace PdfSigning
{
    /// <summary>
    /// A very simple wrapper on the System.Security.Cryptography.RandomNumberGenerator class.
    /// </summary>
    internal class RandomSource2
    {
        private RandomNumberGenerator rng;
        /// <summary>
        /// Creates a new RandomGenerator; see also <see cref="RandomNumberGenerator.Create()">RandomNumberGenerator.Create</see>
        /// </summary>
        public RandomSource2()
        {
            rng = RandomNumberGenerator.Create();
        }

        /// <summary>
        /// Fills an array with random bytes
        /// </summary>
        /// <param name="output">The array to be filled with random bytes</param>
        /// <remarks>
        /// This is the equivalent of calling <see cref="RandomNumberGenerator.GetBytes(byte[])">RandomNumberGenerator.GetBytes</see>
        /// </remarks>
        public void FillRandom(byte[] output)
        {
            rng.GetBytes(output);
        }
        /// <summary>
        /// Returns a non-negative random number less than toExclusive
        /// </summary>
        /// <param name="toExclusive">The exclusive upper bound.</param>
        public int NextBoundedInt(int toExclusive)
        {
            byte[] rand = new byte[4];

            FillRandom(rand);
            // Only the low 28 bits are kept, so r is never negative and stays below toExclusive. A
            // toExclusive of zero throws DivideByZeroException, and a negative one can give a
            // negative result. Modulo bias appears when toExclusive does not divide 2^28 evenly.
            int r = (int)((long)(((rand[0] << 24) | (rand[1] << 16) | (rand[2] << 8) | rand[3]) & 0x0FFFFFFF) % (long)toExclusive);


            return (r);
        }
    }
}

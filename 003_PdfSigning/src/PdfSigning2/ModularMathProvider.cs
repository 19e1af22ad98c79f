namespace PdfSigning2
{
    using System.Numerics;
    using System.Security.Cryptography;

    /// <summary>
    /// Modular arithmetic for the FIPS and platform modes, done with the platform's big integers
    /// and random number generator instead of the engine's own.
    /// </summary>
    internal static class ModularMathProvider
    {
        /// <summary>
        /// A random exponent of bits / 8 bytes and value raised to it modulo modulus.
        /// </summary>
        public static BigNumber[] GenerateBlindingPair(BigNumber value, BigNumber modulus, int bits)
        {
            byte[] random = new byte[bits / 8];
            RandomNumberGenerator.Fill(random);
            BigNumber[] pair = new BigNumber[2];
            pair[0] = new BigNumber(1, random);
            pair[1] = new BigNumber(1, ModularExponentiate(value, pair[0], modulus, null));
            return pair;
        }

        /// <summary>
        /// value^exponent mod modulus as unsigned big-endian bytes. The platform computes it
        /// directly, so auxiliary (which the engine's own path does not use either) is not needed.
        /// </summary>
        public static byte[] ModularExponentiate(BigNumber value, BigNumber exponent, BigNumber modulus, BigNumber auxiliary)
        {
            BigInteger m = new BigInteger(modulus.ToByteArrayUnsigned(), true, true);
            BigInteger v = new BigInteger(value.ToByteArray(), false, true);
            BigInteger e = new BigInteger(exponent.ToByteArray(), false, true);
            v %= m;
            if (v.Sign < 0)
                v += m;
            return BigInteger.ModPow(v, e, m).ToByteArray(true, true);
        }
    }
}

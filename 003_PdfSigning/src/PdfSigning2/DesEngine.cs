namespace PdfSigning2
{
    /// <summary>
    /// DES (FIPS 46-3). A key schedule is 32 words: for each of the 16 rounds the 48-bit subkey as
    /// two 24-bit halves. A block is two words holding the 8 bytes little-endian (bytes 0 to 3 in
    /// the first word), the layout TripleDesCore packs.
    /// </summary>
    internal class DesEngine : DesAlgorithmBase
    {
        private static readonly byte[] InitialPermutation = {
            58, 50, 42, 34, 26, 18, 10, 2, 60, 52, 44, 36, 28, 20, 12, 4,
            62, 54, 46, 38, 30, 22, 14, 6, 64, 56, 48, 40, 32, 24, 16, 8,
            57, 49, 41, 33, 25, 17, 9, 1, 59, 51, 43, 35, 27, 19, 11, 3,
            61, 53, 45, 37, 29, 21, 13, 5, 63, 55, 47, 39, 31, 23, 15, 7 };

        private static readonly byte[] Permutation = {
            16, 7, 20, 21, 29, 12, 28, 17, 1, 15, 23, 26, 5, 18, 31, 10,
            2, 8, 24, 14, 32, 27, 3, 9, 19, 13, 30, 6, 22, 11, 4, 25 };

        private static readonly byte[] PermutedChoice1 = {
            57, 49, 41, 33, 25, 17, 9, 1, 58, 50, 42, 34, 26, 18,
            10, 2, 59, 51, 43, 35, 27, 19, 11, 3, 60, 52, 44, 36,
            63, 55, 47, 39, 31, 23, 15, 7, 62, 54, 46, 38, 30, 22,
            14, 6, 61, 53, 45, 37, 29, 21, 13, 5, 28, 20, 12, 4 };

        private static readonly byte[] PermutedChoice2 = {
            14, 17, 11, 24, 1, 5, 3, 28, 15, 6, 21, 10,
            23, 19, 12, 4, 26, 8, 16, 7, 27, 20, 13, 2,
            41, 52, 31, 37, 47, 55, 30, 40, 51, 45, 33, 48,
            44, 49, 39, 56, 34, 53, 46, 42, 50, 36, 29, 32 };

        private static readonly byte[] KeyShifts = { 1, 1, 2, 2, 2, 2, 2, 2, 1, 2, 2, 2, 2, 2, 2, 1 };

        private static readonly byte[,] SBoxes = {
            { 14, 4, 13, 1, 2, 15, 11, 8, 3, 10, 6, 12, 5, 9, 0, 7, 0, 15, 7, 4, 14, 2, 13, 1, 10, 6, 12, 11, 9, 5, 3, 8,
              4, 1, 14, 8, 13, 6, 2, 11, 15, 12, 9, 7, 3, 10, 5, 0, 15, 12, 8, 2, 4, 9, 1, 7, 5, 11, 3, 14, 10, 0, 6, 13 },
            { 15, 1, 8, 14, 6, 11, 3, 4, 9, 7, 2, 13, 12, 0, 5, 10, 3, 13, 4, 7, 15, 2, 8, 14, 12, 0, 1, 10, 6, 9, 11, 5,
              0, 14, 7, 11, 10, 4, 13, 1, 5, 8, 12, 6, 9, 3, 2, 15, 13, 8, 10, 1, 3, 15, 4, 2, 11, 6, 7, 12, 0, 5, 14, 9 },
            { 10, 0, 9, 14, 6, 3, 15, 5, 1, 13, 12, 7, 11, 4, 2, 8, 13, 7, 0, 9, 3, 4, 6, 10, 2, 8, 5, 14, 12, 11, 15, 1,
              13, 6, 4, 9, 8, 15, 3, 0, 11, 1, 2, 12, 5, 10, 14, 7, 1, 10, 13, 0, 6, 9, 8, 7, 4, 15, 14, 3, 11, 5, 2, 12 },
            { 7, 13, 14, 3, 0, 6, 9, 10, 1, 2, 8, 5, 11, 12, 4, 15, 13, 8, 11, 5, 6, 15, 0, 3, 4, 7, 2, 12, 1, 10, 14, 9,
              10, 6, 9, 0, 12, 11, 7, 13, 15, 1, 3, 14, 5, 2, 8, 4, 3, 15, 0, 6, 10, 1, 13, 8, 9, 4, 5, 11, 12, 7, 2, 14 },
            { 2, 12, 4, 1, 7, 10, 11, 6, 8, 5, 3, 15, 13, 0, 14, 9, 14, 11, 2, 12, 4, 7, 13, 1, 5, 0, 15, 10, 3, 9, 8, 6,
              4, 2, 1, 11, 10, 13, 7, 8, 15, 9, 12, 5, 6, 3, 0, 14, 11, 8, 12, 7, 1, 14, 2, 13, 6, 15, 0, 9, 10, 4, 5, 3 },
            { 12, 1, 10, 15, 9, 2, 6, 8, 0, 13, 3, 4, 14, 7, 5, 11, 10, 15, 4, 2, 7, 12, 9, 5, 6, 1, 13, 14, 0, 11, 3, 8,
              9, 14, 15, 5, 2, 8, 12, 3, 7, 0, 4, 10, 1, 13, 11, 6, 4, 3, 2, 12, 9, 5, 15, 10, 11, 14, 1, 7, 6, 0, 8, 13 },
            { 4, 11, 2, 14, 15, 0, 8, 13, 3, 12, 9, 7, 5, 10, 6, 1, 13, 0, 11, 7, 4, 9, 1, 10, 14, 3, 5, 12, 2, 15, 8, 6,
              1, 4, 11, 13, 12, 3, 7, 14, 10, 15, 6, 8, 0, 5, 9, 2, 6, 11, 13, 8, 1, 4, 10, 7, 9, 5, 0, 15, 14, 2, 3, 12 },
            { 13, 2, 8, 4, 6, 15, 11, 1, 10, 9, 3, 14, 5, 0, 12, 7, 1, 15, 13, 8, 10, 3, 7, 4, 12, 5, 6, 11, 0, 14, 9, 2,
              7, 11, 4, 1, 9, 12, 14, 2, 0, 6, 10, 13, 15, 3, 5, 8, 2, 1, 14, 7, 4, 10, 8, 13, 15, 12, 9, 0, 3, 5, 6, 11 } };

        /// <summary>
        /// S-box i with the permutation P applied to its output, indexed by the 6 input bits.
        /// </summary>
        private static readonly uint[,] SPBoxes = new uint[8, 64];

        static DesEngine()
        {
            for (int i = 0; i < 8; i++)
            {
                for (int x = 0; x < 64; x++)
                {
                    int row = (x >> 4 & 2) | (x & 1);
                    int column = x >> 1 & 15;
                    ulong output = (ulong)SBoxes[i, row * 16 + column] << (28 - 4 * i);
                    SPBoxes[i, x] = (uint)Permute(output, 32, Permutation, 32);
                }
            }
        }

        /// <summary>
        /// Bit n of the result (counting from 1 at the most significant of width bits) is bit
        /// table[n - 1] of value, which has inputWidth bits.
        /// </summary>
        private static ulong Permute(ulong value, int inputWidth, byte[] table, int width)
        {
            ulong result = 0;
            for (int n = 0; n < width; n++)
                result = result << 1 | (value >> (inputWidth - table[n]) & 1);
            return result;
        }

        /// <summary>
        /// Builds the 16 round subkeys of the 8-byte key at offset into schedule (32 words).
        /// </summary>
        internal static void BuildKeySchedule(byte[] key, int offset, uint[] schedule)
        {
            ulong k = 0;
            for (int i = 0; i < 8; i++)
                k = k << 8 | key[offset + i];
            ulong cd = Permute(k, 64, PermutedChoice1, 56);
            uint c = (uint)(cd >> 28), d = (uint)(cd & 0xfffffff);
            for (int round = 0; round < 16; round++)
            {
                int s = KeyShifts[round];
                c = (c << s | c >> (28 - s)) & 0xfffffff;
                d = (d << s | d >> (28 - s)) & 0xfffffff;
                ulong subkey = Permute((ulong)c << 28 | d, 56, PermutedChoice2, 48);
                schedule[2 * round] = (uint)(subkey >> 24);
                schedule[2 * round + 1] = (uint)(subkey & 0xffffff);
            }
        }

        /// <summary>
        /// Encrypts the two-word block in place.
        /// </summary>
        internal static void EncryptWords(uint[] block, uint[] schedule)
        {
            Crypt(block, schedule, false);
        }

        /// <summary>
        /// Decrypts the two-word block in place.
        /// </summary>
        internal static void DecryptWords(uint[] block, uint[] schedule)
        {
            Crypt(block, schedule, true);
        }

        internal static void EncryptBlock(byte[] block, uint[] schedule)
        {
            CryptBytes(block, schedule, false);
        }

        internal static void DecryptBlock(byte[] block, uint[] schedule)
        {
            CryptBytes(block, schedule, true);
        }

        private static void CryptBytes(byte[] block, uint[] schedule, bool decrypt)
        {
            ulong value = 0;
            for (int i = 0; i < 8; i++)
                value = value << 8 | block[i];
            value = Crypt(value, schedule, decrypt);
            for (int i = 7; i >= 0; i--)
            {
                block[i] = (byte)value;
                value >>= 8;
            }
        }

        private static void Crypt(uint[] block, uint[] schedule, bool decrypt)
        {
            ulong value = 0;
            for (int i = 0; i < 8; i++)
                value = value << 8 | (block[i >> 2] >> (8 * (i & 3)) & 0xff);
            value = Crypt(value, schedule, decrypt);
            block[0] = block[1] = 0;
            for (int i = 0; i < 8; i++)
                block[i >> 2] |= (uint)(value >> (56 - 8 * i) & 0xff) << (8 * (i & 3));
        }

        private static ulong Crypt(ulong block, uint[] schedule, bool decrypt)
        {
            ulong permuted = Permute(block, 64, InitialPermutation, 64);
            uint left = (uint)(permuted >> 32), right = (uint)permuted;
            for (int round = 0; round < 16; round++)
            {
                int k = decrypt ? 15 - round : round;
                uint next = left ^ Feistel(right, schedule[2 * k], schedule[2 * k + 1]);
                left = right;
                right = next;
            }
            // The halves are swapped after the last round, then the inverse permutation.
            ulong preOutput = (ulong)right << 32 | left;
            ulong result = 0;
            for (int n = 0; n < 64; n++)
            {
                // Output bit InitialPermutation[n] is input bit n + 1.
                result |= (preOutput >> (63 - n) & 1) << (64 - InitialPermutation[n]);
            }
            return result;
        }

        private static uint Feistel(uint right, uint keyHigh, uint keyLow)
        {
            // The expansion E: chunk i is bits 4i to 4i + 5 of R with bit 0 meaning bit 32.
            ulong wide = (ulong)(right & 1) << 33 | (ulong)right << 1 | right >> 31;
            uint result = 0;
            for (int i = 0; i < 8; i++)
            {
                int chunk = (int)(wide >> (28 - 4 * i) & 0x3f);
                int subkey = (int)((i < 4 ? keyHigh >> (18 - 6 * i) : keyLow >> (42 - 6 * i)) & 0x3f);
                result ^= SPBoxes[i, chunk ^ subkey];
            }
            return result;
        }
    }
}

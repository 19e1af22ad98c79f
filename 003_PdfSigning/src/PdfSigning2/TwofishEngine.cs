namespace PdfSigning2
{
    /// <summary>
    /// Twofish (Schneier et al., 1998) with 128, 192 or 256-bit keys; a shorter key is padded with
    /// zeros to the next of these. A key schedule is the 40 round subkeys and four 256-word tables
    /// that hold the key-dependent S-boxes already multiplied by the MDS matrix. Blocks are four
    /// little-endian words.
    /// </summary>
    internal class TwofishEngine : TwofishAlgorithm
    {
        private static readonly byte[] Q0 = BuildPermutation(
            new byte[] { 8, 1, 7, 13, 6, 15, 3, 2, 0, 11, 5, 9, 14, 12, 10, 4 },
            new byte[] { 14, 12, 11, 8, 1, 2, 3, 5, 15, 4, 10, 6, 7, 0, 9, 13 },
            new byte[] { 11, 10, 5, 14, 6, 13, 9, 0, 12, 8, 15, 3, 2, 4, 7, 1 },
            new byte[] { 13, 7, 15, 4, 1, 2, 6, 14, 9, 11, 3, 0, 8, 5, 12, 10 });

        private static readonly byte[] Q1 = BuildPermutation(
            new byte[] { 2, 8, 11, 13, 15, 7, 6, 14, 3, 1, 9, 4, 0, 10, 12, 5 },
            new byte[] { 1, 14, 2, 11, 4, 12, 3, 7, 6, 13, 10, 5, 15, 9, 0, 8 },
            new byte[] { 4, 12, 7, 5, 1, 6, 9, 10, 0, 14, 13, 8, 2, 11, 3, 15 },
            new byte[] { 11, 9, 5, 1, 12, 3, 13, 14, 6, 4, 7, 15, 2, 0, 8, 10 });

        private static readonly byte[,] Mds = {
            { 0x01, 0xEF, 0x5B, 0x5B }, { 0x5B, 0xEF, 0xEF, 0x01 }, { 0xEF, 0x5B, 0x01, 0xEF }, { 0xEF, 0x01, 0xEF, 0x5B } };

        private static readonly byte[,] Rs = {
            { 0x01, 0xA4, 0x55, 0x87, 0x5A, 0x58, 0xDB, 0x9E },
            { 0xA4, 0x56, 0x82, 0xF3, 0x1E, 0xC6, 0x68, 0xE5 },
            { 0x02, 0xA1, 0xFC, 0xC1, 0x47, 0xAE, 0x3D, 0x19 },
            { 0xA4, 0x55, 0x87, 0x5A, 0x58, 0xDB, 0x9E, 0x03 } };

        private static byte[] BuildPermutation(byte[] t0, byte[] t1, byte[] t2, byte[] t3)
        {
            byte[] q = new byte[256];
            for (int x = 0; x < 256; x++)
            {
                int a0 = x >> 4, b0 = x & 15;
                int a1 = a0 ^ b0, b1 = (a0 ^ Ror4(b0) ^ (8 * a0)) & 15;
                int a2 = t0[a1], b2 = t1[b1];
                int a3 = a2 ^ b2, b3 = (a2 ^ Ror4(b2) ^ (8 * a2)) & 15;
                int a4 = t2[a3], b4 = t3[b3];
                q[x] = (byte)(16 * b4 + a4);
            }
            return q;
        }

        private static int Ror4(int x) => (x >> 1 | x << 3) & 15;

        private static int GfMul(int a, int b, int poly)
        {
            int result = 0;
            while (b != 0)
            {
                if ((b & 1) != 0)
                    result ^= a;
                a <<= 1;
                if ((a & 0x100) != 0)
                    a ^= poly;
                b >>= 1;
            }
            return result;
        }

        private static uint Rol(uint x, int n) => x << n | x >> (32 - n);

        /// <summary>
        /// The function h of the specification on byte values, without the MDS step.
        /// </summary>
        private static int[] HBytes(int x0, int x1, int x2, int x3, uint[] l, int k)
        {
            int y0 = x0, y1 = x1, y2 = x2, y3 = x3;
            if (k == 4)
            {
                y0 = Q1[y0] ^ (int)(l[3] & 0xff);
                y1 = Q0[y1] ^ (int)(l[3] >> 8 & 0xff);
                y2 = Q0[y2] ^ (int)(l[3] >> 16 & 0xff);
                y3 = Q1[y3] ^ (int)(l[3] >> 24);
            }
            if (k >= 3)
            {
                y0 = Q1[y0] ^ (int)(l[2] & 0xff);
                y1 = Q1[y1] ^ (int)(l[2] >> 8 & 0xff);
                y2 = Q0[y2] ^ (int)(l[2] >> 16 & 0xff);
                y3 = Q0[y3] ^ (int)(l[2] >> 24);
            }
            y0 = Q1[Q0[Q0[y0] ^ (int)(l[1] & 0xff)] ^ (int)(l[0] & 0xff)];
            y1 = Q0[Q0[Q1[y1] ^ (int)(l[1] >> 8 & 0xff)] ^ (int)(l[0] >> 8 & 0xff)];
            y2 = Q1[Q1[Q0[y2] ^ (int)(l[1] >> 16 & 0xff)] ^ (int)(l[0] >> 16 & 0xff)];
            y3 = Q0[Q1[Q1[y3] ^ (int)(l[1] >> 24)] ^ (int)(l[0] >> 24)];
            return new[] { y0, y1, y2, y3 };
        }

        /// <summary>
        /// MDS column j times the byte y, as a little-endian word.
        /// </summary>
        private static uint MdsColumn(int j, int y)
        {
            uint z = 0;
            for (int i = 0; i < 4; i++)
                z |= (uint)GfMul(Mds[i, j], y, 0x169) << (8 * i);
            return z;
        }

        private static uint H(uint x, uint[] l, int k)
        {
            int[] y = HBytes((int)(x & 0xff), (int)(x >> 8 & 0xff), (int)(x >> 16 & 0xff), (int)(x >> 24), l, k);
            return MdsColumn(0, y[0]) ^ MdsColumn(1, y[1]) ^ MdsColumn(2, y[2]) ^ MdsColumn(3, y[3]);
        }

        /// <summary>
        /// Builds the 40 subkeys and the 1024-word S-box tables from the key.
        /// </summary>
        internal static void ExpandKey(byte[] key, uint[] subKeys, uint[] sBoxes)
        {
            int length = key.Length <= 16 ? 16 : key.Length <= 24 ? 24 : 32;
            if (key.Length > 32)
                throw new System.Security.Cryptography.CryptographicException("Invalid Twofish key size.");
            byte[] m = new byte[length];
            System.Array.Copy(key, m, key.Length);
            int k = length / 8;
            uint[] even = new uint[k], odd = new uint[k], s = new uint[k];
            for (int i = 0; i < k; i++)
            {
                even[i] = ReadWord(m, 8 * i);
                odd[i] = ReadWord(m, 8 * i + 4);
                // S is the RS code of each 8 key bytes, in reverse order.
                uint word = 0;
                for (int row = 0; row < 4; row++)
                {
                    int value = 0;
                    for (int col = 0; col < 8; col++)
                        value ^= GfMul(Rs[row, col], m[8 * i + col], 0x14D);
                    word |= (uint)value << (8 * row);
                }
                s[k - 1 - i] = word;
            }
            const uint rho = 0x01010101;
            for (int i = 0; i < 20; i++)
            {
                uint a = H((uint)(2 * i) * rho, even, k);
                uint b = Rol(H((uint)(2 * i + 1) * rho, odd, k), 8);
                subKeys[2 * i] = a + b;
                subKeys[2 * i + 1] = Rol(a + 2 * b, 9);
            }
            for (int x = 0; x < 256; x++)
            {
                int[] y = HBytes(x, x, x, x, s, k);
                for (int j = 0; j < 4; j++)
                    sBoxes[256 * j + x] = MdsColumn(j, y[j]);
            }
        }

        private static uint G(uint x, uint[] sBoxes)
        {
            return sBoxes[x & 0xff] ^ sBoxes[256 + (x >> 8 & 0xff)] ^ sBoxes[512 + (x >> 16 & 0xff)] ^ sBoxes[768 + (x >> 24)];
        }

        /// <summary>
        /// Encrypts the 16-byte block in place.
        /// </summary>
        internal static void EncryptInPlace(byte[] block, uint[] subKeys, uint[] sBoxes)
        {
            uint r0 = ReadWord(block, 0) ^ subKeys[0], r1 = ReadWord(block, 4) ^ subKeys[1];
            uint r2 = ReadWord(block, 8) ^ subKeys[2], r3 = ReadWord(block, 12) ^ subKeys[3];
            for (int round = 0; round < 16; round++)
            {
                uint t0 = G(r0, sBoxes), t1 = G(Rol(r1, 8), sBoxes);
                uint f0 = t0 + t1 + subKeys[2 * round + 8], f1 = t0 + 2 * t1 + subKeys[2 * round + 9];
                r2 = Rol(r2 ^ f0, 31);
                r3 = Rol(r3, 1) ^ f1;
                uint swap0 = r0, swap1 = r1;
                r0 = r2; r1 = r3; r2 = swap0; r3 = swap1;
            }
            WriteWord(block, 0, r2 ^ subKeys[4]);
            WriteWord(block, 4, r3 ^ subKeys[5]);
            WriteWord(block, 8, r0 ^ subKeys[6]);
            WriteWord(block, 12, r1 ^ subKeys[7]);
        }

        /// <summary>
        /// Decrypts the 16-byte block in place.
        /// </summary>
        internal static void DecryptInPlace(byte[] block, uint[] subKeys, uint[] sBoxes)
        {
            uint r2 = ReadWord(block, 0) ^ subKeys[4], r3 = ReadWord(block, 4) ^ subKeys[5];
            uint r0 = ReadWord(block, 8) ^ subKeys[6], r1 = ReadWord(block, 12) ^ subKeys[7];
            for (int round = 15; round >= 0; round--)
            {
                uint swap0 = r0, swap1 = r1;
                r0 = r2; r1 = r3; r2 = swap0; r3 = swap1;
                uint t0 = G(r0, sBoxes), t1 = G(Rol(r1, 8), sBoxes);
                uint f0 = t0 + t1 + subKeys[2 * round + 8], f1 = t0 + 2 * t1 + subKeys[2 * round + 9];
                r2 = Rol(r2, 1) ^ f0;
                r3 = Rol(r3 ^ f1, 31);
            }
            WriteWord(block, 0, r0 ^ subKeys[0]);
            WriteWord(block, 4, r1 ^ subKeys[1]);
            WriteWord(block, 8, r2 ^ subKeys[2]);
            WriteWord(block, 12, r3 ^ subKeys[3]);
        }

        private static uint ReadWord(byte[] b, int o) => (uint)(b[o] | b[o + 1] << 8 | b[o + 2] << 16 | b[o + 3] << 24);

        private static void WriteWord(byte[] b, int o, uint v)
        {
            b[o] = (byte)v;
            b[o + 1] = (byte)(v >> 8);
            b[o + 2] = (byte)(v >> 16);
            b[o + 3] = (byte)(v >> 24);
        }
    }
}

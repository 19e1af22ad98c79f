namespace PdfSigning2
{
    using System;

    /// <summary>
    /// Rijndael with 128, 192 or 256-bit blocks and keys (FIPS 197 for the 128-bit block, AES).
    /// Round keys are 32-bit columns, first byte most significant; the decryption schedule is
    /// the equivalent inverse cipher's, rounds in reverse order with InvMixColumns applied.
    /// </summary>
    internal class RijndaelEngine : WideBlockCipher
    {
        private static readonly byte[] SBox = new byte[256];
        private static readonly byte[] InverseSBox = new byte[256];
        private static readonly uint[] Te = new uint[256];
        private static readonly uint[] Td = new uint[256];

        static RijndaelEngine()
        {
            // The S-box is the multiplicative inverse in GF(2^8) followed by the affine map.
            byte p = 1, q = 1;
            do
            {
                p = (byte)(p ^ (p << 1) ^ ((p & 0x80) != 0 ? 0x1b : 0));     // p *= 3
                q ^= (byte)(q << 1);                                        // q /= 3
                q ^= (byte)(q << 2);
                q ^= (byte)(q << 4);
                if ((q & 0x80) != 0)
                    q ^= 0x09;
                byte x = (byte)(q ^ Rotl8(q, 1) ^ Rotl8(q, 2) ^ Rotl8(q, 3) ^ Rotl8(q, 4) ^ 0x63);
                SBox[p] = x;
            } while (p != 1);
            SBox[0] = 0x63;
            for (int i = 0; i < 256; i++)
                InverseSBox[SBox[i]] = (byte)i;
            for (int i = 0; i < 256; i++)
            {
                uint s = SBox[i];
                Te[i] = Mul(s, 2) << 24 | s << 16 | s << 8 | Mul(s, 3);
                uint v = InverseSBox[i];
                Td[i] = Mul(v, 14) << 24 | Mul(v, 9) << 16 | Mul(v, 13) << 8 | Mul(v, 11);
            }
        }

        private static byte Rotl8(byte x, int n) => (byte)(x << n | x >> (8 - n));

        private static uint Mul(uint a, int b)
        {
            uint result = 0;
            while (b != 0)
            {
                if ((b & 1) != 0)
                    result ^= a;
                a = (a << 1) ^ ((a & 0x80) != 0 ? 0x11bu : 0);
                b >>= 1;
            }
            return result & 0xff;
        }

        private static uint Ror(uint x, int n) => x >> n | x << (32 - n);

        private static int[] Shifts(int columns) => columns == 8 ? new[] { 0, 1, 3, 4 } : new[] { 0, 1, 2, 3 };

        /// <summary>
        /// Expands a 16, 24 or 32-byte key for a block of blockBytes bytes into encKeys and
        /// decKeys ((rounds + 1) * blockBytes / 4 words each) and returns the number of rounds.
        /// </summary>
        internal static int ExpandKey(byte[] key, int blockBytes, uint[] encKeys, uint[] decKeys)
        {
            return ExpandKey(key, 0, key.Length, blockBytes, encKeys, decKeys);
        }

        internal static int ExpandKey(byte[] key, int offset, int length, int blockBytes, uint[] encKeys, uint[] decKeys)
        {
            if (length != 16 && length != 24 && length != 32)
                throw new System.Security.Cryptography.CryptographicException("Invalid key size.");
            if (blockBytes != 16 && blockBytes != 24 && blockBytes != 32)
                throw new System.Security.Cryptography.CryptographicException("Invalid block size.");
            int nk = length / 4, nb = blockBytes / 4;
            int rounds = Math.Max(nk, nb) + 6;
            int total = nb * (rounds + 1);
            for (int i = 0; i < nk; i++)
                encKeys[i] = (uint)(key[offset + 4 * i] << 24 | key[offset + 4 * i + 1] << 16 | key[offset + 4 * i + 2] << 8 | key[offset + 4 * i + 3]);
            uint rcon = 1;
            for (int i = nk; i < total; i++)
            {
                uint temp = encKeys[i - 1];
                if (i % nk == 0)
                {
                    temp = SubWord(temp << 8 | temp >> 24) ^ rcon << 24;
                    rcon = Mul(rcon, 2);
                }
                else if (nk > 6 && i % nk == 4)
                    temp = SubWord(temp);
                encKeys[i] = encKeys[i - nk] ^ temp;
            }
            for (int r = 0; r <= rounds; r++)
            {
                for (int c = 0; c < nb; c++)
                {
                    uint w = encKeys[(rounds - r) * nb + c];
                    if (r > 0 && r < rounds)
                    {
                        // InvMixColumns through Td of the S-box image undoes the inverse S-box in Td.
                        w = Td[SBox[w >> 24]] ^ Ror(Td[SBox[(w >> 16) & 0xff]], 8) ^ Ror(Td[SBox[(w >> 8) & 0xff]], 16) ^ Ror(Td[SBox[w & 0xff]], 24);
                    }
                    decKeys[r * nb + c] = w;
                }
            }
            return rounds;
        }

        private static uint SubWord(uint w) => (uint)(SBox[w >> 24] << 24 | SBox[(w >> 16) & 0xff] << 16 | SBox[(w >> 8) & 0xff] << 8 | SBox[w & 0xff]);

        /// <summary>
        /// Encrypts the first blockSize bytes of block in place.
        /// </summary>
        internal static void EncryptBlock(byte[] block, uint[] keys, int rounds, int blockSize)
        {
            int nb = blockSize / 4;
            int[] shift = Shifts(nb);
            uint[] s = new uint[nb], t = new uint[nb];
            for (int c = 0; c < nb; c++)
                s[c] = (uint)(block[4 * c] << 24 | block[4 * c + 1] << 16 | block[4 * c + 2] << 8 | block[4 * c + 3]) ^ keys[c];
            for (int r = 1; r < rounds; r++)
            {
                for (int c = 0; c < nb; c++)
                {
                    t[c] = Te[s[c] >> 24] ^ Ror(Te[(s[(c + shift[1]) % nb] >> 16) & 0xff], 8) ^ Ror(Te[(s[(c + shift[2]) % nb] >> 8) & 0xff], 16) ^ Ror(Te[s[(c + shift[3]) % nb] & 0xff], 24) ^ keys[r * nb + c];
                }
                uint[] swap = s; s = t; t = swap;
            }
            for (int c = 0; c < nb; c++)
            {
                uint w = (uint)(SBox[s[c] >> 24] << 24 | SBox[(s[(c + shift[1]) % nb] >> 16) & 0xff] << 16 | SBox[(s[(c + shift[2]) % nb] >> 8) & 0xff] << 8 | SBox[s[(c + shift[3]) % nb] & 0xff]) ^ keys[rounds * nb + c];
                block[4 * c] = (byte)(w >> 24);
                block[4 * c + 1] = (byte)(w >> 16);
                block[4 * c + 2] = (byte)(w >> 8);
                block[4 * c + 3] = (byte)w;
            }
        }

        /// <summary>
        /// Decrypts the first blockSize bytes of block in place with the decryption schedule.
        /// </summary>
        internal static void DecryptBlock(byte[] block, uint[] keys, int rounds, int blockSize)
        {
            int nb = blockSize / 4;
            int[] shift = Shifts(nb);
            uint[] s = new uint[nb], t = new uint[nb];
            for (int c = 0; c < nb; c++)
                s[c] = (uint)(block[4 * c] << 24 | block[4 * c + 1] << 16 | block[4 * c + 2] << 8 | block[4 * c + 3]) ^ keys[c];
            for (int r = 1; r < rounds; r++)
            {
                for (int c = 0; c < nb; c++)
                {
                    t[c] = Td[s[c] >> 24] ^ Ror(Td[(s[(c + nb - shift[1]) % nb] >> 16) & 0xff], 8) ^ Ror(Td[(s[(c + nb - shift[2]) % nb] >> 8) & 0xff], 16) ^ Ror(Td[s[(c + nb - shift[3]) % nb] & 0xff], 24) ^ keys[r * nb + c];
                }
                uint[] swap = s; s = t; t = swap;
            }
            for (int c = 0; c < nb; c++)
            {
                uint w = (uint)(InverseSBox[s[c] >> 24] << 24 | InverseSBox[(s[(c + nb - shift[1]) % nb] >> 16) & 0xff] << 16 | InverseSBox[(s[(c + nb - shift[2]) % nb] >> 8) & 0xff] << 8 | InverseSBox[s[(c + nb - shift[3]) % nb] & 0xff]) ^ keys[rounds * nb + c];
                block[4 * c] = (byte)(w >> 24);
                block[4 * c + 1] = (byte)(w >> 16);
                block[4 * c + 2] = (byte)(w >> 8);
                block[4 * c + 3] = (byte)w;
            }
        }
    }
}

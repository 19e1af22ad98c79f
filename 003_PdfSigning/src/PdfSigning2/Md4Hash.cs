namespace PdfSigning2
{
    using System;
    using System.Security.Cryptography;

    /// <summary>
    /// MD4 (RFC 1320): 64-byte blocks, little-endian words, three rounds, a 128-bit digest.
    /// </summary>
    internal class Md4Hash : HashAlgorithm
    {
        private uint[] state = new uint[4];
        private byte[] buffer = new byte[64];
        private int bufferOffset;
        private ulong byteCount;
        private uint[] words = new uint[16];

        public Md4Hash()
        {
            HashSizeValue = 128;
            Initialize();
        }

        public override void Initialize()
        {
            state[0] = 0x67452301;
            state[1] = 0xefcdab89;
            state[2] = 0x98badcfe;
            state[3] = 0x10325476;
            bufferOffset = 0;
            byteCount = 0;
        }

        protected override void HashCore(byte[] data, int offset, int count)
        {
            byteCount += (ulong)count;
            while (count > 0)
            {
                int chunk = Math.Min(count, 64 - bufferOffset);
                Array.Copy(data, offset, buffer, bufferOffset, chunk);
                bufferOffset += chunk;
                offset += chunk;
                count -= chunk;
                if (bufferOffset == 64)
                {
                    ProcessBlock();
                    bufferOffset = 0;
                }
            }
        }

        protected override byte[] HashFinal()
        {
            ulong bits = byteCount * 8;
            byte[] pad = new byte[(bufferOffset < 56 ? 56 : 120) - bufferOffset + 8];
            pad[0] = 0x80;
            for (int i = 0; i < 8; i++)
                pad[pad.Length - 8 + i] = (byte)(bits >> (8 * i));
            HashCore(pad, 0, pad.Length);
            byte[] digest = new byte[16];
            for (int i = 0; i < 16; i++)
                digest[i] = (byte)(state[i >> 2] >> (8 * (i & 3)));
            Initialize();
            return digest;
        }

        private static uint Rotate(uint x, int s) => (x << s) | (x >> (32 - s));

        private void ProcessBlock()
        {
            for (int i = 0; i < 16; i++)
                words[i] = (uint)(buffer[4 * i] | buffer[4 * i + 1] << 8 | buffer[4 * i + 2] << 16 | buffer[4 * i + 3] << 24);
            uint[] x = words;
            uint a = state[0], b = state[1], c = state[2], d = state[3];
            int[] s1 = { 3, 7, 11, 19 };
            for (int i = 0; i < 16; i++)
            {
                uint t = a + ((b & c) | (~b & d)) + x[i];
                a = d; d = c; c = b; b = Rotate(t, s1[i & 3]);
            }
            int[] s2 = { 3, 5, 9, 13 };
            for (int i = 0; i < 16; i++)
            {
                uint t = a + ((b & c) | (b & d) | (c & d)) + x[(i & 3) * 4 + (i >> 2)] + 0x5a827999;
                a = d; d = c; c = b; b = Rotate(t, s2[i & 3]);
            }
            int[] s3 = { 3, 9, 11, 15 };
            int[] order = { 0, 8, 4, 12, 2, 10, 6, 14, 1, 9, 5, 13, 3, 11, 7, 15 };
            for (int i = 0; i < 16; i++)
            {
                uint t = a + (b ^ c ^ d) + x[order[i]] + 0x6ed9eba1;
                a = d; d = c; c = b; b = Rotate(t, s3[i & 3]);
            }
            state[0] += a;
            state[1] += b;
            state[2] += c;
            state[3] += d;
        }
    }
}

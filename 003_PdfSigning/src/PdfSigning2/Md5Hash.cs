namespace PdfSigning2
{
    using System;
    using System.Security.Cryptography;

    /// <summary>
    /// MD5 (RFC 1321): 64-byte blocks, little-endian words, a 128-bit digest.
    /// </summary>
    internal class Md5Hash : HashAlgorithm
    {
        private static readonly uint[] SineTable = BuildSineTable();
        private static readonly int[] Shifts = { 7, 12, 17, 22, 5, 9, 14, 20, 4, 11, 16, 23, 6, 10, 15, 21 };

        private uint[] state = new uint[4];
        private byte[] buffer = new byte[64];
        private int bufferOffset;
        private ulong byteCount;
        private uint[] words = new uint[16];

        public Md5Hash()
        {
            HashSizeValue = 128;
            Initialize();
        }

        /// <summary>
        /// T[i] = floor(2^32 * |sin(i + 1)|), as the RFC defines it.
        /// </summary>
        private static uint[] BuildSineTable()
        {
            uint[] table = new uint[64];
            for (int i = 0; i < 64; i++)
                table[i] = (uint)(long)Math.Floor(4294967296.0 * Math.Abs(Math.Sin(i + 1)));
            return table;
        }

        /// <summary>
        /// A copy that goes on hashing from the same point.
        /// </summary>
        public virtual object CloneState()
        {
            Md5Hash clone = new Md5Hash();
            Array.Copy(state, clone.state, 4);
            Array.Copy(buffer, clone.buffer, 64);
            clone.bufferOffset = bufferOffset;
            clone.byteCount = byteCount;
            return clone;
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
                    ProcessBlock(buffer, 0);
                    bufferOffset = 0;
                }
            }
        }

        protected override byte[] HashFinal()
        {
            ulong bits = byteCount * 8;
            // Padding: 0x80, zeros up to 56 mod 64, then the bit length little-endian.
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

        private void ProcessBlock(byte[] block, int offset)
        {
            for (int i = 0; i < 16; i++)
                words[i] = (uint)(block[offset + 4 * i] | block[offset + 4 * i + 1] << 8 | block[offset + 4 * i + 2] << 16 | block[offset + 4 * i + 3] << 24);
            uint a = state[0], b = state[1], c = state[2], d = state[3];
            for (int i = 0; i < 64; i++)
            {
                uint f;
                int g;
                switch (i >> 4)
                {
                    case 0: f = (b & c) | (~b & d); g = i; break;
                    case 1: f = (d & b) | (~d & c); g = (5 * i + 1) & 15; break;
                    case 2: f = b ^ c ^ d; g = (3 * i + 5) & 15; break;
                    default: f = c ^ (b | ~d); g = (7 * i) & 15; break;
                }
                uint sum = a + f + SineTable[i] + words[g];
                int s = Shifts[((i >> 4) << 2) | (i & 3)];
                a = d;
                d = c;
                c = b;
                b += (sum << s) | (sum >> (32 - s));
            }
            state[0] += a;
            state[1] += b;
            state[2] += c;
            state[3] += d;
        }
    }
}

namespace PdfSigning2
{
    using System;
    using System.Security.Cryptography;

    /// <summary>
    /// MD2 (RFC 1319): 16-byte blocks, a running checksum appended before the last compression, a
    /// 128-bit digest.
    /// </summary>
    internal class Md2Hash : HashAlgorithm
    {
        /// <summary>
        /// The RFC's permutation of 0..255 built from the digits of pi.
        /// </summary>
        private static readonly byte[] PiSubst = {
            41, 46, 67, 201, 162, 216, 124, 1, 61, 54, 84, 161, 236, 240, 6, 19,
            98, 167, 5, 243, 192, 199, 115, 140, 152, 147, 43, 217, 188, 76, 130, 202,
            30, 155, 87, 60, 253, 212, 224, 22, 103, 66, 111, 24, 138, 23, 229, 18,
            190, 78, 196, 214, 218, 158, 222, 73, 160, 251, 245, 142, 187, 47, 238, 122,
            169, 104, 121, 145, 21, 178, 7, 63, 148, 194, 16, 137, 11, 34, 95, 33,
            128, 127, 93, 154, 90, 144, 50, 39, 53, 62, 204, 231, 191, 247, 151, 3,
            255, 25, 48, 179, 72, 165, 181, 209, 215, 94, 146, 42, 172, 86, 170, 198,
            79, 184, 56, 210, 150, 164, 125, 182, 118, 252, 107, 226, 156, 116, 4, 241,
            69, 157, 112, 89, 100, 113, 135, 32, 134, 91, 207, 101, 230, 45, 168, 2,
            27, 96, 37, 173, 174, 176, 185, 246, 28, 70, 97, 105, 52, 64, 126, 15,
            85, 71, 163, 35, 221, 81, 175, 58, 195, 92, 249, 206, 186, 197, 234, 38,
            44, 83, 13, 110, 133, 40, 132, 9, 211, 223, 205, 244, 65, 129, 77, 82,
            106, 220, 55, 200, 108, 193, 171, 250, 36, 225, 123, 8, 12, 189, 177, 74,
            120, 136, 149, 139, 227, 99, 232, 109, 233, 203, 213, 254, 59, 0, 29, 57,
            242, 239, 183, 14, 102, 88, 208, 228, 166, 119, 114, 248, 235, 117, 75, 10,
            49, 68, 80, 180, 143, 237, 31, 26, 219, 153, 141, 51, 159, 17, 131, 20 };

        private byte[] state = new byte[48];
        private byte[] checksum = new byte[16];
        private byte[] buffer = new byte[16];
        private int bufferOffset;

        public Md2Hash()
        {
            HashSizeValue = 128;
            Initialize();
        }

        public override void Initialize()
        {
            Array.Clear(state, 0, 48);
            Array.Clear(checksum, 0, 16);
            bufferOffset = 0;
        }

        protected override void HashCore(byte[] data, int offset, int count)
        {
            while (count > 0)
            {
                int chunk = Math.Min(count, 16 - bufferOffset);
                Array.Copy(data, offset, buffer, bufferOffset, chunk);
                bufferOffset += chunk;
                offset += chunk;
                count -= chunk;
                if (bufferOffset == 16)
                {
                    ProcessBlock(buffer);
                    bufferOffset = 0;
                }
            }
        }

        protected override byte[] HashFinal()
        {
            // Padding: i bytes of value i, 1 to 16 of them.
            int padLength = 16 - bufferOffset;
            byte[] pad = new byte[padLength];
            for (int i = 0; i < padLength; i++)
                pad[i] = (byte)padLength;
            HashCore(pad, 0, padLength);
            byte[] sum = (byte[])checksum.Clone();
            ProcessBlock(sum);
            byte[] digest = new byte[16];
            Array.Copy(state, digest, 16);
            Initialize();
            return digest;
        }

        private void ProcessBlock(byte[] block)
        {
            // The checksum is updated from the block before the block is mixed in.
            byte last = checksum[15];
            for (int i = 0; i < 16; i++)
                last = checksum[i] ^= PiSubst[block[i] ^ last];
            for (int i = 0; i < 16; i++)
            {
                state[16 + i] = block[i];
                state[32 + i] = (byte)(state[16 + i] ^ state[i]);
            }
            int t = 0;
            for (int round = 0; round < 18; round++)
            {
                for (int k = 0; k < 48; k++)
                    t = state[k] ^= PiSubst[t];
                t = (t + round) & 0xff;
            }
        }
    }
}

namespace PdfSigning2
{
    using System;
    using System.Security.Cryptography;

    /// <summary>
    /// AES-OCB (RFC 7253) for the EaxAlgorithm transforms. In the EaxState: encKeys, decKeys and
    /// rounds hold the AES key, ctrBlock L_*, macBuffer L_$, nonce the 24-byte Stretch, omegaBlock
    /// the running Offset, tagBlock the Checksum, headerBlock HASH(K, A), counter the index of the
    /// next block (a big-endian int) and blockOffset 1 once a partial last block was processed.
    /// </summary>
    internal class AesOcbEngine : EaxAlgorithm
    {
        /// <summary>
        /// Starts a message: key, nonce (1 to 15 bytes), associated data and tag size in bits.
        /// state.tag is left as it is.
        /// </summary>
        internal static void Init(EaxState state, bool encrypting, byte[] key, byte[] nonce, byte[] associatedData, int tagSize)
        {
            if (nonce == null || nonce.Length == 0 || nonce.Length > 15)
                throw new CryptographicException("Invalid nonce.");
            if (tagSize <= 0 || tagSize > 128 || tagSize % 8 != 0)
                throw new CryptographicException("Invalid tag size.");
            state.encrypting = encrypting;
            state.TagSize = tagSize / 8;
            state.encKeys = new uint[60];
            state.decKeys = new uint[60];
            state.rounds = AesEngine.ExpandKey(key, 0, key.Length, state.encKeys, state.decKeys);
            state.ctrBlock = new byte[16];
            AesEngine.EncryptBlock(state.ctrBlock, state.encKeys, state.rounds);
            state.macBuffer = Double(state.ctrBlock);
            state.associatedData = associatedData ?? new byte[0];

            // Nonce block: the tag length mod 128 in 7 bits, zeros, a 1 bit, the nonce.
            byte[] block = new byte[16];
            block[0] = (byte)(((tagSize % 128) << 1) & 0xfe);
            Array.Copy(nonce, 0, block, 16 - nonce.Length, nonce.Length);
            block[15 - nonce.Length] |= 1;
            int bottom = block[15] & 0x3f;
            block[15] &= 0xc0;
            AesEngine.EncryptBlock(block, state.encKeys, state.rounds);
            state.nonce = new byte[24];
            Array.Copy(block, state.nonce, 16);
            for (int i = 0; i < 8; i++)
                state.nonce[16 + i] = (byte)(block[i] ^ block[i + 1]);
            state.omegaBlock = new byte[16];
            int shift = bottom % 8, start = bottom / 8;
            for (int i = 0; i < 16; i++)
            {
                int value = state.nonce[start + i] << shift;
                if (shift != 0)
                    value |= state.nonce[start + i + 1] >> (8 - shift);
                state.omegaBlock[i] = (byte)value;
            }
            state.tagBlock = new byte[16];
            state.headerBlock = Hash(state, state.associatedData);
            state.counter = new byte[] { 0, 0, 0, 1 };
            state.blockOffset = 0;
            state.dataLength = 0;
            state.aadLength = state.associatedData.Length;
        }

        /// <summary>
        /// Encrypts or decrypts count bytes; whole blocks go on the running offset, and trailing
        /// bytes are taken as the message's last, partial block.
        /// </summary>
        internal static void ProcessBlocks(EaxState state, byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
        {
            if (state.blockOffset != 0 && count > 0)
                throw new CryptographicException("Data after the last partial block.");
            byte[] block = new byte[16];
            while (count >= 16)
            {
                Xor(state.omegaBlock, L(state, Ntz(ReadCounter(state))));
                WriteCounter(state, ReadCounter(state) + 1);
                for (int i = 0; i < 16; i++)
                    block[i] = (byte)(input[inputOffset + i] ^ state.omegaBlock[i]);
                if (state.encrypting)
                {
                    Xor(state.tagBlock, input, inputOffset);
                    AesEngine.EncryptBlock(block, state.encKeys, state.rounds);
                }
                else
                    AesEngine.DecryptBlock(block, state.decKeys, state.rounds);
                for (int i = 0; i < 16; i++)
                    output[outputOffset + i] = (byte)(block[i] ^ state.omegaBlock[i]);
                if (!state.encrypting)
                    Xor(state.tagBlock, output, outputOffset);
                inputOffset += 16;
                outputOffset += 16;
                count -= 16;
                state.dataLength += 16;
            }
            if (count > 0)
            {
                Xor(state.omegaBlock, state.ctrBlock);
                byte[] pad = (byte[])state.omegaBlock.Clone();
                AesEngine.EncryptBlock(pad, state.encKeys, state.rounds);
                byte[] plain = new byte[16];
                for (int i = 0; i < count; i++)
                {
                    // The input byte is read before the output is written, as they may share an array.
                    byte value = input[inputOffset + i];
                    output[outputOffset + i] = (byte)(value ^ pad[i]);
                    plain[i] = state.encrypting ? value : output[outputOffset + i];
                }
                plain[count] = 0x80;
                Xor(state.tagBlock, plain);
                state.blockOffset = 1;
                state.dataLength += count;
            }
        }

        /// <summary>
        /// Processes the rest of the message in data, in place, and writes the first tag.Length
        /// bytes of the tag.
        /// </summary>
        internal static void Finish(EaxState state, byte[] data, byte[] tag)
        {
            ProcessBlocks(state, data, 0, data.Length, data, 0);
            byte[] full = (byte[])state.tagBlock.Clone();
            Xor(full, state.omegaBlock);
            Xor(full, state.macBuffer);
            AesEngine.EncryptBlock(full, state.encKeys, state.rounds);
            Xor(full, state.headerBlock);
            Array.Copy(full, tag, Math.Min(tag.Length, state.TagSize));
        }

        /// <summary>
        /// HASH(K, A) of the specification.
        /// </summary>
        private static byte[] Hash(EaxState state, byte[] a)
        {
            byte[] sum = new byte[16], offset = new byte[16], block = new byte[16];
            int full = a.Length / 16;
            for (int i = 1; i <= full; i++)
            {
                Xor(offset, L(state, Ntz(i)));
                for (int j = 0; j < 16; j++)
                    block[j] = (byte)(a[16 * (i - 1) + j] ^ offset[j]);
                AesEngine.EncryptBlock(block, state.encKeys, state.rounds);
                Xor(sum, block);
            }
            int rest = a.Length - 16 * full;
            if (rest > 0)
            {
                Xor(offset, state.ctrBlock);
                Array.Clear(block, 0, 16);
                Array.Copy(a, 16 * full, block, 0, rest);
                block[rest] = 0x80;
                Xor(block, offset);
                AesEngine.EncryptBlock(block, state.encKeys, state.rounds);
                Xor(sum, block);
            }
            return sum;
        }

        /// <summary>
        /// L_i = double^(i + 1)(L_*), L_$ being double(L_*).
        /// </summary>
        private static byte[] L(EaxState state, int i)
        {
            byte[] value = state.macBuffer;
            for (int k = 0; k <= i; k++)
                value = Double(value);
            return value;
        }

        /// <summary>
        /// Multiplication by x in GF(2^128) with the polynomial x^128 + x^7 + x^2 + x + 1.
        /// </summary>
        private static byte[] Double(byte[] s)
        {
            byte[] result = new byte[16];
            for (int i = 0; i < 15; i++)
                result[i] = (byte)(s[i] << 1 | s[i + 1] >> 7);
            result[15] = (byte)(s[15] << 1);
            if ((s[0] & 0x80) != 0)
                result[15] ^= 0x87;
            return result;
        }

        private static int Ntz(int i)
        {
            int n = 0;
            while ((i & 1) == 0)
            {
                i >>= 1;
                n++;
            }
            return n;
        }

        private static int ReadCounter(EaxState state) => state.counter[0] << 24 | state.counter[1] << 16 | state.counter[2] << 8 | state.counter[3];

        private static void WriteCounter(EaxState state, int value)
        {
            state.counter[0] = (byte)(value >> 24);
            state.counter[1] = (byte)(value >> 16);
            state.counter[2] = (byte)(value >> 8);
            state.counter[3] = (byte)value;
        }

        private static void Xor(byte[] target, byte[] source)
        {
            for (int i = 0; i < 16; i++)
                target[i] ^= source[i];
        }

        private static void Xor(byte[] target, byte[] source, int offset)
        {
            for (int i = 0; i < 16; i++)
                target[i] ^= source[offset + i];
        }
    }
}

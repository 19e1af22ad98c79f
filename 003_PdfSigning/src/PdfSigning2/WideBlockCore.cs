namespace PdfSigning2
{
    using System;
    using System.Security.Cryptography;

    /// <summary>
    /// The ChaCha20 stream (RFC 8439): a 12-byte nonce with a 32-bit block counter, or an 8-byte
    /// nonce with a 64-bit counter (the original construction). Calls continue the key stream
    /// where the last one stopped.
    /// </summary>
    internal class WideBlockCore
    {
        private static readonly uint[] Sigma = { 0x61707865, 0x3320646e, 0x79622d32, 0x6b206574 };

        private uint[] state = new uint[16];
        private byte[] keyStream = new byte[64];
        private int position;               // bytes of keyStream already used; 64 means none left
        private bool wideCounter;

        public WideBlockCore()
        {
            Reset();
        }

        /// <summary>
        /// Clears the key, nonce, counter and key stream.
        /// </summary>
        public void Reset()
        {
            Array.Clear(state, 0, 16);
            Array.Clear(keyStream, 0, 64);
            position = 64;
        }

        /// <summary>
        /// Keys the stream: a 32-byte key, a 12 or 8-byte nonce and the first block counter.
        /// </summary>
        public void Initialize(byte[] key, byte[] nonce, long counter)
        {
            if (key == null || key.Length != 32)
                throw new CryptographicException("Invalid key size.");
            Array.Copy(Sigma, state, 4);
            for (int i = 0; i < 8; i++)
                state[4 + i] = ReadWord(key, 4 * i);
            if (nonce != null && nonce.Length == 12)
            {
                wideCounter = false;
                state[12] = (uint)counter;
                state[13] = ReadWord(nonce, 0);
                state[14] = ReadWord(nonce, 4);
                state[15] = ReadWord(nonce, 8);
            }
            else if (nonce != null && nonce.Length == 8)
            {
                wideCounter = true;
                state[12] = (uint)counter;
                state[13] = (uint)((ulong)counter >> 32);
                state[14] = ReadWord(nonce, 0);
                state[15] = ReadWord(nonce, 4);
            }
            else
                throw new CryptographicException("Invalid nonce size.");
            position = 64;
        }

        /// <summary>
        /// XORs the next data.Length bytes of key stream into data.
        /// </summary>
        public void XorKeyStream(byte[] data)
        {
            for (int i = 0; i < data.Length; i++)
            {
                if (position == 64)
                    NextBlock();
                data[i] ^= keyStream[position++];
            }
        }

        /// <summary>
        /// Decryption is the same XOR with the key stream.
        /// </summary>
        public void Decrypt(byte[] data)
        {
            XorKeyStream(data);
        }

        private void NextBlock()
        {
            uint[] x = (uint[])state.Clone();
            for (int i = 0; i < 10; i++)
            {
                QuarterRound(x, 0, 4, 8, 12);
                QuarterRound(x, 1, 5, 9, 13);
                QuarterRound(x, 2, 6, 10, 14);
                QuarterRound(x, 3, 7, 11, 15);
                QuarterRound(x, 0, 5, 10, 15);
                QuarterRound(x, 1, 6, 11, 12);
                QuarterRound(x, 2, 7, 8, 13);
                QuarterRound(x, 3, 4, 9, 14);
            }
            for (int i = 0; i < 16; i++)
            {
                uint v = x[i] + state[i];
                keyStream[4 * i] = (byte)v;
                keyStream[4 * i + 1] = (byte)(v >> 8);
                keyStream[4 * i + 2] = (byte)(v >> 16);
                keyStream[4 * i + 3] = (byte)(v >> 24);
            }
            if (++state[12] == 0)
            {
                if (!wideCounter || ++state[13] == 0)
                    throw new CryptographicException("The ChaCha counter overflow.");
            }
            position = 0;
        }

        private static void QuarterRound(uint[] x, int a, int b, int c, int d)
        {
            x[a] += x[b]; x[d] = Rotl(x[d] ^ x[a], 16);
            x[c] += x[d]; x[b] = Rotl(x[b] ^ x[c], 12);
            x[a] += x[b]; x[d] = Rotl(x[d] ^ x[a], 8);
            x[c] += x[d]; x[b] = Rotl(x[b] ^ x[c], 7);
        }

        private static uint Rotl(uint v, int n) => v << n | v >> (32 - n);

        private static uint ReadWord(byte[] b, int o) => (uint)(b[o] | b[o + 1] << 8 | b[o + 2] << 16 | b[o + 3] << 24);
    }
}

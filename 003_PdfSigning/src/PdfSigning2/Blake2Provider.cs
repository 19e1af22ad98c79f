namespace PdfSigning2
{
    using System;
    using System.Security.Cryptography;

    /// <summary>
    /// BLAKE2b and BLAKE2s (RFC 7693), keyed or not, with a digest of 1 to 64 (BLAKE2b) or 1 to 32
    /// (BLAKE2s) bytes.
    /// </summary>
    internal class Blake2Provider
    {
        private static readonly byte[,] Sigma = {
            { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15 },
            { 14, 10, 4, 8, 9, 15, 13, 6, 1, 12, 0, 2, 11, 7, 5, 3 },
            { 11, 8, 12, 0, 5, 2, 15, 13, 10, 14, 3, 6, 7, 1, 9, 4 },
            { 7, 9, 3, 1, 13, 12, 11, 14, 2, 6, 5, 10, 4, 0, 15, 8 },
            { 9, 0, 5, 7, 2, 4, 10, 15, 14, 1, 11, 12, 6, 8, 3, 13 },
            { 2, 12, 6, 10, 0, 11, 8, 3, 4, 13, 7, 5, 15, 14, 1, 9 },
            { 12, 5, 1, 15, 14, 13, 4, 10, 0, 7, 6, 3, 9, 2, 8, 11 },
            { 13, 11, 7, 14, 12, 1, 3, 9, 5, 0, 15, 4, 8, 6, 2, 10 },
            { 6, 15, 14, 9, 11, 3, 0, 8, 12, 2, 13, 7, 1, 4, 10, 5 },
            { 10, 2, 8, 4, 7, 6, 1, 5, 15, 11, 9, 14, 3, 12, 13, 0 } };

        private static readonly ulong[] IV64 = {
            0x6a09e667f3bcc908, 0xbb67ae8584caa73b, 0x3c6ef372fe94f82b, 0xa54ff53a5f1d36f1,
            0x510e527fade682d1, 0x9b05688c2b3e6c1f, 0x1f83d9abfb41bd6b, 0x5be0cd19137e2179 };

        private static readonly uint[] IV32 = {
            0x6a09e667, 0xbb67ae85, 0x3c6ef372, 0xa54ff53a, 0x510e527f, 0x9b05688c, 0x1f83d9ab, 0x5be0cd19 };

        private bool wide;              // true for BLAKE2b
        private int blockSize;          // 128 or 64
        private int outputLength;       // bytes
        private byte[] key;
        private ulong[] h64 = new ulong[8];
        private uint[] h32 = new uint[8];
        private byte[] buffer;
        private int bufferOffset;
        private ulong counterLow, counterHigh;
        private byte[] digest;

        public Blake2Provider()
        {
        }

        /// <summary>
        /// algorithm is "blake2b" or "blake2s"; key may be null or empty; outputBits is a multiple
        /// of 8.
        /// </summary>
        public void Initialize(string algorithm, byte[] key, int outputBits)
        {
            if (string.Equals(algorithm, "blake2b", StringComparison.OrdinalIgnoreCase))
                wide = true;
            else if (string.Equals(algorithm, "blake2s", StringComparison.OrdinalIgnoreCase))
                wide = false;
            else
                throw new CryptographicException("Unsupported BLAKE2 type.");
            blockSize = wide ? 128 : 64;
            int maxLength = wide ? 64 : 32;
            outputLength = outputBits / 8;
            if (outputBits % 8 != 0 || outputLength < 1 || outputLength > maxLength)
                throw new CryptographicException("Invalid BLAKE2 output length.");
            if (key != null && key.Length > maxLength)
                throw new CryptographicException("Invalid BLAKE2 key length.");
            this.key = key == null ? new byte[0] : (byte[])key.Clone();
            Reset();
        }

        /// <summary>
        /// Starts a new message under the same algorithm, key and output length.
        /// </summary>
        public void Reset()
        {
            uint parameter = 0x01010000u ^ (uint)(key.Length << 8) ^ (uint)outputLength;
            for (int i = 0; i < 8; i++)
            {
                h64[i] = IV64[i];
                h32[i] = IV32[i];
            }
            h64[0] ^= parameter;
            h32[0] ^= parameter;
            buffer = new byte[blockSize];
            bufferOffset = 0;
            counterLow = counterHigh = 0;
            digest = null;
            if (key.Length > 0)
            {
                // The key, zero-padded to a whole block, is the first block of the message.
                Array.Copy(key, buffer, key.Length);
                bufferOffset = blockSize;
            }
        }

        /// <summary>
        /// Hashes count bytes; with final set the digest is computed after them.
        /// </summary>
        public void Update(byte[] data, int offset, int count, bool final)
        {
            if (digest != null)
                throw new CryptographicException("BLAKE2 hash already finished.");
            while (count > 0)
            {
                // A full buffer is compressed only when more data follows, since the last block
                // needs the final flag.
                if (bufferOffset == blockSize)
                {
                    Compress(false);
                    bufferOffset = 0;
                }
                int chunk = Math.Min(count, blockSize - bufferOffset);
                Array.Copy(data, offset, buffer, bufferOffset, chunk);
                bufferOffset += chunk;
                offset += chunk;
                count -= chunk;
            }
            if (final)
                Finish();
        }

        public void UpdateRange(byte[] data, int offset, int count, bool final)
        {
            Update(data, offset, count, final);
        }

        /// <summary>
        /// The digest of all data hashed since Initialize or Reset.
        /// </summary>
        public byte[] Finish()
        {
            if (digest == null)
            {
                Array.Clear(buffer, bufferOffset, blockSize - bufferOffset);
                Compress(true);
                digest = new byte[outputLength];
                for (int i = 0; i < outputLength; i++)
                    digest[i] = wide ? (byte)(h64[i >> 3] >> (8 * (i & 7))) : (byte)(h32[i >> 2] >> (8 * (i & 3)));
            }
            return (byte[])digest.Clone();
        }

        private void Compress(bool last)
        {
            counterLow += (ulong)bufferOffset;
            if (counterLow < (ulong)bufferOffset)
                counterHigh++;
            if (wide)
                Compress64(last);
            else
                Compress32(last);
        }

        private void Compress64(bool last)
        {
            ulong[] m = new ulong[16];
            for (int i = 0; i < 16; i++)
                m[i] = BitConverterLE.ToUInt64(buffer, 8 * i);
            ulong[] v = new ulong[16];
            for (int i = 0; i < 8; i++)
            {
                v[i] = h64[i];
                v[i + 8] = IV64[i];
            }
            v[12] ^= counterLow;
            v[13] ^= counterHigh;
            if (last)
                v[14] = ~v[14];
            for (int r = 0; r < 12; r++)
            {
                int s = r % 10;
                G64(v, 0, 4, 8, 12, m[Sigma[s, 0]], m[Sigma[s, 1]]);
                G64(v, 1, 5, 9, 13, m[Sigma[s, 2]], m[Sigma[s, 3]]);
                G64(v, 2, 6, 10, 14, m[Sigma[s, 4]], m[Sigma[s, 5]]);
                G64(v, 3, 7, 11, 15, m[Sigma[s, 6]], m[Sigma[s, 7]]);
                G64(v, 0, 5, 10, 15, m[Sigma[s, 8]], m[Sigma[s, 9]]);
                G64(v, 1, 6, 11, 12, m[Sigma[s, 10]], m[Sigma[s, 11]]);
                G64(v, 2, 7, 8, 13, m[Sigma[s, 12]], m[Sigma[s, 13]]);
                G64(v, 3, 4, 9, 14, m[Sigma[s, 14]], m[Sigma[s, 15]]);
            }
            for (int i = 0; i < 8; i++)
                h64[i] ^= v[i] ^ v[i + 8];
        }

        private static void G64(ulong[] v, int a, int b, int c, int d, ulong x, ulong y)
        {
            v[a] = v[a] + v[b] + x;
            v[d] = RotateRight(v[d] ^ v[a], 32);
            v[c] = v[c] + v[d];
            v[b] = RotateRight(v[b] ^ v[c], 24);
            v[a] = v[a] + v[b] + y;
            v[d] = RotateRight(v[d] ^ v[a], 16);
            v[c] = v[c] + v[d];
            v[b] = RotateRight(v[b] ^ v[c], 63);
        }

        private void Compress32(bool last)
        {
            uint[] m = new uint[16];
            for (int i = 0; i < 16; i++)
                m[i] = BitConverterLE.ToUInt32(buffer, 4 * i);
            uint[] v = new uint[16];
            for (int i = 0; i < 8; i++)
            {
                v[i] = h32[i];
                v[i + 8] = IV32[i];
            }
            v[12] ^= (uint)counterLow;
            v[13] ^= (uint)(counterLow >> 32);
            if (last)
                v[14] = ~v[14];
            for (int r = 0; r < 10; r++)
            {
                G32(v, 0, 4, 8, 12, m[Sigma[r, 0]], m[Sigma[r, 1]]);
                G32(v, 1, 5, 9, 13, m[Sigma[r, 2]], m[Sigma[r, 3]]);
                G32(v, 2, 6, 10, 14, m[Sigma[r, 4]], m[Sigma[r, 5]]);
                G32(v, 3, 7, 11, 15, m[Sigma[r, 6]], m[Sigma[r, 7]]);
                G32(v, 0, 5, 10, 15, m[Sigma[r, 8]], m[Sigma[r, 9]]);
                G32(v, 1, 6, 11, 12, m[Sigma[r, 10]], m[Sigma[r, 11]]);
                G32(v, 2, 7, 8, 13, m[Sigma[r, 12]], m[Sigma[r, 13]]);
                G32(v, 3, 4, 9, 14, m[Sigma[r, 14]], m[Sigma[r, 15]]);
            }
            for (int i = 0; i < 8; i++)
                h32[i] ^= v[i] ^ v[i + 8];
        }

        private static void G32(uint[] v, int a, int b, int c, int d, uint x, uint y)
        {
            v[a] = v[a] + v[b] + x;
            v[d] = RotateRight(v[d] ^ v[a], 16);
            v[c] = v[c] + v[d];
            v[b] = RotateRight(v[b] ^ v[c], 12);
            v[a] = v[a] + v[b] + y;
            v[d] = RotateRight(v[d] ^ v[a], 8);
            v[c] = v[c] + v[d];
            v[b] = RotateRight(v[b] ^ v[c], 7);
        }

        private static ulong RotateRight(ulong x, int n) => (x >> n) | (x << (64 - n));
        private static uint RotateRight(uint x, int n) => (x >> n) | (x << (32 - n));

        private static class BitConverterLE
        {
            public static ulong ToUInt64(byte[] b, int o) => ToUInt32(b, o) | (ulong)ToUInt32(b, o + 4) << 32;
            public static uint ToUInt32(byte[] b, int o) => (uint)(b[o] | b[o + 1] << 8 | b[o + 2] << 16 | b[o + 3] << 24);
        }
    }
}

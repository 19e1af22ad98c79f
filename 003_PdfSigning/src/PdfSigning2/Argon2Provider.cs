namespace PdfSigning2
{
    using System;
    using System.Security.Cryptography;

    /// <summary>
    /// Argon2d, Argon2i and Argon2id, version 0x13 (RFC 9106), run on one thread.
    /// </summary>
    internal class Argon2Provider
    {
        private const int Argon2d = 0;
        private const int Argon2i = 1;
        private const int Argon2id = 2;
        private const int Version = 0x13;
        private const int SyncPoints = 4;
        private const int BlockWords = 128;     // a 1024-byte block as 64-bit words

        private int type = Argon2id;
        private int iterations = 3;
        private int memorySize = 4096;          // KiB
        private int parallelism = 1;
        private int outputLength = 32;          // bytes
        private byte[] salt = new byte[0];
        private byte[] secret = new byte[0];
        private byte[] associatedData = new byte[0];

        public void SetType(int value) { type = value; }
        public void SetIterations(int value) { iterations = value; }
        public void SetMemorySize(int value) { memorySize = value; }
        public void SetParallelism(int value) { parallelism = value; }
        public void SetOutputLength(int value) { outputLength = value; }
        public void SetSalt(byte[] value) { salt = value ?? new byte[0]; }
        public void SetSecret(byte[] value) { secret = value ?? new byte[0]; }
        public void SetAssociatedData(byte[] value) { associatedData = value ?? new byte[0]; }

        /// <summary>
        /// The tag for the password held in count bytes of password from offset.
        /// </summary>
        public byte[] DeriveKey(byte[] password, int offset, int count)
        {
            if (type < Argon2d || type > Argon2id)
                throw new CryptographicException("Unsupported Argon2 type.");
            if (parallelism < 1 || iterations < 1 || outputLength < 4 || memorySize < 8 * parallelism)
                throw new CryptographicException("Invalid Argon2 parameters.");

            Blake2Provider h = new Blake2Provider();
            h.Initialize("blake2b", null, 512);
            AppendWord(h, parallelism);
            AppendWord(h, outputLength);
            AppendWord(h, memorySize);
            AppendWord(h, iterations);
            AppendWord(h, Version);
            AppendWord(h, type);
            AppendWord(h, count);
            h.Update(password, offset, count, false);
            AppendBytes(h, salt);
            AppendBytes(h, secret);
            AppendBytes(h, associatedData);
            byte[] h0 = h.Finish();

            int segmentLength = memorySize / (SyncPoints * parallelism);
            int laneLength = segmentLength * SyncPoints;
            int blockCount = laneLength * parallelism;
            ulong[][] memory = new ulong[blockCount][];
            for (int i = 0; i < blockCount; i++)
                memory[i] = new ulong[BlockWords];

            // The first two blocks of each lane come from H0, the block index and the lane.
            byte[] seed = new byte[72];
            Array.Copy(h0, seed, 64);
            for (int lane = 0; lane < parallelism; lane++)
            {
                for (int j = 0; j < 2; j++)
                {
                    WriteWord(seed, 64, j);
                    WriteWord(seed, 68, lane);
                    LoadBlock(memory[lane * laneLength + j], VariableHash(seed, 1024));
                }
            }

            for (int pass = 0; pass < iterations; pass++)
                for (int slice = 0; slice < SyncPoints; slice++)
                    for (int lane = 0; lane < parallelism; lane++)
                        FillSegment(memory, pass, lane, slice, laneLength, segmentLength, blockCount);

            ulong[] final = (ulong[])memory[laneLength - 1].Clone();
            for (int lane = 1; lane < parallelism; lane++)
            {
                ulong[] last = memory[lane * laneLength + laneLength - 1];
                for (int k = 0; k < BlockWords; k++)
                    final[k] ^= last[k];
            }
            byte[] finalBytes = new byte[1024];
            for (int k = 0; k < BlockWords; k++)
                for (int b = 0; b < 8; b++)
                    finalBytes[8 * k + b] = (byte)(final[k] >> (8 * b));
            return VariableHash(finalBytes, outputLength);
        }

        private void FillSegment(ulong[][] memory, int pass, int lane, int slice, int laneLength, int segmentLength, int blockCount)
        {
            bool independent = type == Argon2i || (type == Argon2id && pass == 0 && slice < SyncPoints / 2);
            ulong[] zero = new ulong[BlockWords];
            ulong[] input = new ulong[BlockWords];
            ulong[] addresses = new ulong[BlockWords];
            if (independent)
            {
                input[0] = (ulong)pass;
                input[1] = (ulong)lane;
                input[2] = (ulong)slice;
                input[3] = (ulong)blockCount;
                input[4] = (ulong)iterations;
                input[5] = (ulong)type;
            }
            int start = 0;
            if (pass == 0 && slice == 0)
            {
                start = 2;
                if (independent)
                    NextAddresses(addresses, input, zero);
            }
            int current = lane * laneLength + slice * segmentLength + start;
            int previous = current % laneLength == 0 ? current + laneLength - 1 : current - 1;
            for (int i = start; i < segmentLength; i++, current++, previous++)
            {
                if (current % laneLength == 1)
                    previous = current - 1;
                ulong pseudoRandom;
                if (independent)
                {
                    if (i % BlockWords == 0)
                        NextAddresses(addresses, input, zero);
                    pseudoRandom = addresses[i % BlockWords];
                }
                else
                    pseudoRandom = memory[previous][0];
                int refLane = (int)((pseudoRandom >> 32) % (ulong)parallelism);
                if (pass == 0 && slice == 0)
                    refLane = lane;
                bool sameLane = refLane == lane;
                long areaSize;
                if (pass == 0)
                {
                    if (slice == 0)
                        areaSize = i - 1;
                    else if (sameLane)
                        areaSize = slice * segmentLength + i - 1;
                    else
                        areaSize = slice * segmentLength + (i == 0 ? -1 : 0);
                }
                else if (sameLane)
                    areaSize = laneLength - segmentLength + i - 1;
                else
                    areaSize = laneLength - segmentLength + (i == 0 ? -1 : 0);
                ulong x = pseudoRandom & 0xffffffff;
                x = (x * x) >> 32;
                ulong relative = (ulong)areaSize - 1 - (((ulong)areaSize * x) >> 32);
                ulong startPosition = pass != 0 && slice != SyncPoints - 1 ? (ulong)((slice + 1) * segmentLength) : 0;
                int refIndex = (int)((startPosition + relative) % (ulong)laneLength);
                FillBlock(memory[previous], memory[refLane * laneLength + refIndex], memory[current], pass != 0);
            }
        }

        private static void NextAddresses(ulong[] addresses, ulong[] input, ulong[] zero)
        {
            input[6]++;
            FillBlock(zero, input, addresses, false);
            FillBlock(zero, addresses, addresses, false);
        }

        /// <summary>
        /// next = G(previous, reference), XORed into the old next block from the second pass on.
        /// </summary>
        private static void FillBlock(ulong[] previous, ulong[] reference, ulong[] next, bool withXor)
        {
            ulong[] r = new ulong[BlockWords];
            ulong[] t = new ulong[BlockWords];
            for (int k = 0; k < BlockWords; k++)
            {
                r[k] = previous[k] ^ reference[k];
                t[k] = withXor ? r[k] ^ next[k] : r[k];
            }
            // Rows: eight registers of 16 consecutive words.
            for (int i = 0; i < 8; i++)
            {
                int b = 16 * i;
                Permute(r, b, b + 1, b + 2, b + 3, b + 4, b + 5, b + 6, b + 7, b + 8, b + 9, b + 10, b + 11, b + 12, b + 13, b + 14, b + 15);
            }
            // Columns: word pairs 2i, 2i+1 taken from each of the eight rows.
            for (int i = 0; i < 8; i++)
            {
                int b = 2 * i;
                Permute(r, b, b + 1, b + 16, b + 17, b + 32, b + 33, b + 48, b + 49, b + 64, b + 65, b + 80, b + 81, b + 96, b + 97, b + 112, b + 113);
            }
            for (int k = 0; k < BlockWords; k++)
                next[k] = t[k] ^ r[k];
        }

        private static void Permute(ulong[] v, int v0, int v1, int v2, int v3, int v4, int v5, int v6, int v7, int v8, int v9, int v10, int v11, int v12, int v13, int v14, int v15)
        {
            Mix(v, v0, v4, v8, v12);
            Mix(v, v1, v5, v9, v13);
            Mix(v, v2, v6, v10, v14);
            Mix(v, v3, v7, v11, v15);
            Mix(v, v0, v5, v10, v15);
            Mix(v, v1, v6, v11, v12);
            Mix(v, v2, v7, v8, v13);
            Mix(v, v3, v4, v9, v14);
        }

        /// <summary>
        /// BLAKE2b's G with each addition a + b replaced by a + b + 2 * lo32(a) * lo32(b).
        /// </summary>
        private static void Mix(ulong[] v, int a, int b, int c, int d)
        {
            v[a] = v[a] + v[b] + 2 * (v[a] & 0xffffffff) * (v[b] & 0xffffffff);
            v[d] = RotateRight(v[d] ^ v[a], 32);
            v[c] = v[c] + v[d] + 2 * (v[c] & 0xffffffff) * (v[d] & 0xffffffff);
            v[b] = RotateRight(v[b] ^ v[c], 24);
            v[a] = v[a] + v[b] + 2 * (v[a] & 0xffffffff) * (v[b] & 0xffffffff);
            v[d] = RotateRight(v[d] ^ v[a], 16);
            v[c] = v[c] + v[d] + 2 * (v[c] & 0xffffffff) * (v[d] & 0xffffffff);
            v[b] = RotateRight(v[b] ^ v[c], 63);
        }

        private static ulong RotateRight(ulong x, int n) => (x >> n) | (x << (64 - n));

        /// <summary>
        /// H' of RFC 9106: BLAKE2b stretched to length bytes.
        /// </summary>
        private static byte[] VariableHash(byte[] data, int length)
        {
            byte[] prefix = new byte[4];
            WriteWord(prefix, 0, length);
            Blake2Provider h = new Blake2Provider();
            if (length <= 64)
            {
                h.Initialize("blake2b", null, length * 8);
                h.Update(prefix, 0, 4, false);
                h.Update(data, 0, data.Length, false);
                return h.Finish();
            }
            byte[] result = new byte[length];
            h.Initialize("blake2b", null, 512);
            h.Update(prefix, 0, 4, false);
            h.Update(data, 0, data.Length, false);
            byte[] v = h.Finish();
            int position = 0;
            int r = (length + 31) / 32 - 2;
            for (int i = 1; i <= r; i++)
            {
                Array.Copy(v, 0, result, position, 32);
                position += 32;
                if (i < r)
                {
                    h.Initialize("blake2b", null, 512);
                    h.Update(v, 0, 64, false);
                    v = h.Finish();
                }
            }
            h.Initialize("blake2b", null, (length - 32 * r) * 8);
            h.Update(v, 0, 64, false);
            byte[] last = h.Finish();
            Array.Copy(last, 0, result, position, last.Length);
            return result;
        }

        private static void LoadBlock(ulong[] block, byte[] bytes)
        {
            for (int k = 0; k < BlockWords; k++)
            {
                ulong w = 0;
                for (int b = 7; b >= 0; b--)
                    w = w << 8 | bytes[8 * k + b];
                block[k] = w;
            }
        }

        private static void AppendWord(Blake2Provider h, int value)
        {
            byte[] word = new byte[4];
            WriteWord(word, 0, value);
            h.Update(word, 0, 4, false);
        }

        private static void AppendBytes(Blake2Provider h, byte[] data)
        {
            AppendWord(h, data.Length);
            h.Update(data, 0, data.Length, false);
        }

        private static void WriteWord(byte[] buffer, int offset, int value)
        {
            buffer[offset] = (byte)value;
            buffer[offset + 1] = (byte)(value >> 8);
            buffer[offset + 2] = (byte)(value >> 16);
            buffer[offset + 3] = (byte)(value >> 24);
        }
    }
}

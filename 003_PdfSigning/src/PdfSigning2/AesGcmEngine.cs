namespace PdfSigning2
{
    using System;

    /// <summary>
    /// AES-GCM (SP 800-38D). The GcmAlgorithm transforms keep a DigestState whose schedule and
    /// position hold the AES key schedule and round count; the functions here use its key (the
    /// hash subkey H), iv (the pre-counter block J0), message (the current counter block), digest
    /// (the GHASH accumulator), length (the position within the current block), bitCount and
    /// byteCount (associated data and text lengths in bytes) and rounds (0 after Reset and after
    /// GetTag, 1 once the IV is processed, 2 while text is processed).
    /// </summary>
    internal class AesGcmEngine : GcmAlgorithm
    {
        internal static void Reset(DigestState state)
        {
            state.key = new byte[16];
            AesEngine.EncryptBlock(state.key, state.schedule, state.position);
            state.iv = new byte[16];
            state.message = new byte[16];
            state.digest = new byte[16];
            state.length = 0;
            state.bitCount = 0;
            state.byteCount = 0;
            state.rounds = 0;
        }

        /// <summary>
        /// J0 is the IV followed by the 32-bit counter 1 when the IV is 12 bytes long; otherwise
        /// GHASH of the zero-padded IV and its bit length.
        /// </summary>
        internal static void ProcessIV(DigestState state, byte[] iv)
        {
            if (iv == null || iv.Length == 0)
                throw new System.Security.Cryptography.CryptographicException("Invalid IV.");
            if (iv.Length == 12)
            {
                Array.Copy(iv, state.iv, 12);
                Array.Clear(state.iv, 12, 4);
                state.iv[15] = 1;
            }
            else
            {
                byte[] y = new byte[16];
                GHash(y, state.key, iv, 0, iv.Length);
                byte[] lengths = new byte[16];
                WriteLength(lengths, 8, (ulong)iv.Length * 8);
                GHash(y, state.key, lengths, 0, 16);
                state.iv = y;
            }
            Array.Copy(state.iv, state.message, 16);
            state.rounds = 1;
        }

        /// <summary>
        /// Hashes the associated data, zero-padded to whole blocks; null counts as empty.
        /// </summary>
        internal static void ProcessAad(DigestState state, byte[] associatedData)
        {
            if (associatedData == null)
                return;
            GHash(state.digest, state.key, associatedData, 0, associatedData.Length);
            state.bitCount += (ulong)associatedData.Length;
        }

        /// <summary>
        /// Encrypts plain into cipher, or with encrypt false decrypts cipher into plain (arrays of
        /// the same length). Calls may split the text anywhere.
        /// </summary>
        internal static void Crypt(DigestState state, byte[] plain, byte[] cipher, bool encrypt)
        {
            byte[] input = encrypt ? plain : cipher;
            byte[] output = encrypt ? cipher : plain;
            byte[] keyStream = new byte[16];
            if (state.length != 0)
            {
                Array.Copy(state.message, keyStream, 16);
                AesEngine.EncryptBlock(keyStream, state.schedule, state.position);
            }
            for (int i = 0; i < input.Length; i++)
            {
                if (state.length == 0)
                {
                    Increment32(state.message);
                    Array.Copy(state.message, keyStream, 16);
                    AesEngine.EncryptBlock(keyStream, state.schedule, state.position);
                }
                byte c = encrypt ? (byte)(input[i] ^ keyStream[state.length]) : input[i];
                output[i] = (byte)(input[i] ^ keyStream[state.length]);
                // The ciphertext goes into the accumulator byte by byte; a full block is multiplied.
                state.digest[state.length] ^= c;
                if (++state.length == 16)
                {
                    MultiplyH(state.digest, state.key);
                    state.length = 0;
                }
            }
            state.byteCount += (ulong)input.Length;
            state.rounds = 2;
        }

        /// <summary>
        /// Writes the first tag.Length bytes of the tag; the next Crypt needs a new Reset.
        /// </summary>
        internal static void GetTag(DigestState state, byte[] tag)
        {
            if (state.length != 0)
            {
                MultiplyH(state.digest, state.key);
                state.length = 0;
            }
            byte[] lengths = new byte[16];
            WriteLength(lengths, 0, state.bitCount * 8);
            WriteLength(lengths, 8, state.byteCount * 8);
            GHash(state.digest, state.key, lengths, 0, 16);
            byte[] mask = (byte[])state.iv.Clone();
            AesEngine.EncryptBlock(mask, state.schedule, state.position);
            for (int i = 0; i < tag.Length && i < 16; i++)
                tag[i] = (byte)(mask[i] ^ state.digest[i]);
            state.rounds = 0;
        }

        private static void Increment32(byte[] counter)
        {
            for (int i = 15; i >= 12; i--)
            {
                if (++counter[i] != 0)
                    break;
            }
        }

        private static void WriteLength(byte[] target, int offset, ulong value)
        {
            for (int i = 7; i >= 0; i--)
            {
                target[offset + i] = (byte)value;
                value >>= 8;
            }
        }

        /// <summary>
        /// y = (y XOR block) * H for each block of data, the last one zero-padded.
        /// </summary>
        private static void GHash(byte[] y, byte[] h, byte[] data, int offset, int count)
        {
            for (int i = 0; i < count; i += 16)
            {
                for (int j = 0; j < 16 && i + j < count; j++)
                    y[j] ^= data[offset + i + j];
                MultiplyH(y, h);
            }
        }

        /// <summary>
        /// x = x * h in GF(2^128) with the bit order of the standard (the first bit is x^0).
        /// </summary>
        private static void MultiplyH(byte[] x, byte[] h)
        {
            ulong vHigh = ReadUInt64(h, 0), vLow = ReadUInt64(h, 8);
            ulong xHigh = ReadUInt64(x, 0), xLow = ReadUInt64(x, 8);
            ulong zHigh = 0, zLow = 0;
            for (int i = 0; i < 128; i++)
            {
                ulong bit = i < 64 ? xHigh >> (63 - i) & 1 : xLow >> (127 - i) & 1;
                if (bit != 0)
                {
                    zHigh ^= vHigh;
                    zLow ^= vLow;
                }
                bool carry = (vLow & 1) != 0;
                vLow = vLow >> 1 | vHigh << 63;
                vHigh >>= 1;
                if (carry)
                    vHigh ^= 0xE100000000000000;
            }
            WriteUInt64(x, 0, zHigh);
            WriteUInt64(x, 8, zLow);
        }

        private static ulong ReadUInt64(byte[] b, int o)
        {
            ulong v = 0;
            for (int i = 0; i < 8; i++)
                v = v << 8 | b[o + i];
            return v;
        }

        private static void WriteUInt64(byte[] b, int o, ulong v)
        {
            for (int i = 7; i >= 0; i--)
            {
                b[o + i] = (byte)v;
                v >>= 8;
            }
        }
    }
}

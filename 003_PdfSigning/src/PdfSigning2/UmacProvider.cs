namespace PdfSigning2
{
    using System;
    using System.IO;
    using System.Numerics;
    using System.Security.Cryptography;

    /// <summary>
    /// UMAC-32, -64, -96 and -128 (RFC 4418) with AES-128. The message is collected by the Update
    /// calls; UpdateBlock takes the nonce and computes the tag, which ComputeTag returns.
    /// </summary>
    internal class UmacProvider
    {
        private static readonly BigInteger P36 = (BigInteger.One << 36) - 5;
        private static readonly BigInteger P64 = (BigInteger.One << 64) - 59;
        private static readonly BigInteger P128 = (BigInteger.One << 128) - 159;

        private uint[] kdfKeys = new uint[60];
        private int kdfRounds;
        private int tagLength;                  // bytes: 4, 8, 12 or 16
        private byte[] l1Key, l2Key, l3Key1, l3Key2;
        private uint[] pdfKeys = new uint[60];
        private int pdfRounds;
        private MemoryStream message = new MemoryStream();
        private byte[] tag;

        public UmacProvider()
        {
        }

        /// <summary>
        /// key is the 16-byte AES key; tagBits is 32, 64, 96 or 128.
        /// </summary>
        public void Initialize(byte[] key, int tagBits)
        {
            if (key == null || key.Length != 16)
                throw new CryptographicException("Invalid UMAC key length.");
            if (tagBits != 32 && tagBits != 64 && tagBits != 96 && tagBits != 128)
                throw new CryptographicException("Invalid UMAC tag length.");
            tagLength = tagBits / 8;
            kdfRounds = AesEngine.ExpandKey(key, 0, 16, kdfKeys, new uint[60]);
            int iterations = tagLength / 4;
            l1Key = Kdf(1, 1024 + (iterations - 1) * 16);
            l2Key = Kdf(2, iterations * 24);
            l3Key1 = Kdf(3, iterations * 64);
            l3Key2 = Kdf(4, iterations * 4);
            byte[] pdfKey = Kdf(0, 16);
            pdfRounds = AesEngine.ExpandKey(pdfKey, 0, 16, pdfKeys, new uint[60]);
            message.SetLength(0);
            tag = null;
        }

        public void UpdateBytes(byte[] data)
        {
            message.Write(data, 0, data.Length);
        }

        public void UpdateRange(byte[] data, int offset, int count)
        {
            message.Write(data, offset, count);
        }

        /// <summary>
        /// Ends the message: the tag is UHASH of the message XOR the pad made from nonce (1 to 16
        /// bytes). The next Update starts a new message under the same key.
        /// </summary>
        public void UpdateBlock(byte[] nonce)
        {
            if (l1Key == null)
                throw new CryptographicException("UMAC is not initialized.");
            byte[] hash = UHash(message.ToArray());
            byte[] pad = Pdf(nonce);
            tag = new byte[tagLength];
            for (int i = 0; i < tagLength; i++)
                tag[i] = (byte)(hash[i] ^ pad[i]);
            message.SetLength(0);
        }

        /// <summary>
        /// The tag computed by the last UpdateBlock.
        /// </summary>
        public byte[] ComputeTag()
        {
            if (tag == null)
                throw new CryptographicException("UMAC tag not computed: no nonce given.");
            return (byte[])tag.Clone();
        }

        private byte[] Kdf(int index, int length)
        {
            byte[] result = new byte[length];
            byte[] block = new byte[16];
            for (int i = 1, position = 0; position < length; i++, position += 16)
            {
                Array.Clear(block, 0, 16);
                WriteBigEndian(block, 0, (ulong)index, 8);
                WriteBigEndian(block, 8, (ulong)i, 8);
                AesEngine.EncryptBlock(block, kdfKeys, kdfRounds);
                Array.Copy(block, 0, result, position, Math.Min(16, length - position));
            }
            return result;
        }

        private byte[] Pdf(byte[] nonce)
        {
            if (nonce == null || nonce.Length < 1 || nonce.Length > 16)
                throw new CryptographicException("Invalid UMAC nonce length.");
            byte[] block = new byte[16];
            Array.Copy(nonce, block, nonce.Length);
            int index = 0;
            if (tagLength == 4 || tagLength == 8)
            {
                // The low bits of the nonce pick which part of the AES output is the pad.
                int mask = 16 / tagLength - 1;
                index = block[nonce.Length - 1] & mask;
                block[nonce.Length - 1] &= (byte)~mask;
            }
            AesEngine.EncryptBlock(block, pdfKeys, pdfRounds);
            byte[] pad = new byte[tagLength];
            Array.Copy(block, index * tagLength, pad, 0, tagLength);
            return pad;
        }

        private byte[] UHash(byte[] m)
        {
            int iterations = tagLength / 4;
            byte[] result = new byte[tagLength];
            for (int i = 0; i < iterations; i++)
            {
                byte[] a = L1Hash(l1Key, i * 16, m);
                byte[] b;
                if (m.Length <= 1024)
                {
                    b = new byte[16];
                    Array.Copy(a, 0, b, 8, 8);
                }
                else
                    b = L2Hash(l2Key, i * 24, a);
                uint c = L3Hash(l3Key1, i * 64, l3Key2, i * 4, b);
                WriteBigEndian(result, 4 * i, c, 4);
            }
            return result;
        }

        private static byte[] L1Hash(byte[] key, int keyOffset, byte[] m)
        {
            int chunks = Math.Max((m.Length + 1023) / 1024, 1);
            byte[] y = new byte[8 * chunks];
            for (int i = 0; i < chunks; i++)
            {
                int start = 1024 * i;
                int length = Math.Min(1024, m.Length - start);
                // The last chunk is zero-padded to a multiple of 32 bytes, at least 32.
                int padded = i < chunks - 1 ? 1024 : Math.Max((length + 31) / 32, 1) * 32;
                byte[] chunk = new byte[padded];
                Array.Copy(m, start, chunk, 0, length);
                ulong value = Nh(key, keyOffset, chunk) + (ulong)length * 8;
                WriteBigEndian(y, 8 * i, value, 8);
            }
            return y;
        }

        /// <summary>
        /// NH over the message read as little-endian 32-bit words (the RFC's ENDIAN-SWAP) and the
        /// key read as big-endian words.
        /// </summary>
        private static ulong Nh(byte[] key, int keyOffset, byte[] m)
        {
            ulong y = 0;
            int words = m.Length / 4;
            for (int i = 0; i < words; i += 8)
            {
                for (int j = 0; j < 4; j++)
                {
                    uint a = ReadLittleEndian(m, 4 * (i + j)) + ReadBigEndian(key, keyOffset + 4 * (i + j));
                    uint b = ReadLittleEndian(m, 4 * (i + j + 4)) + ReadBigEndian(key, keyOffset + 4 * (i + j + 4));
                    y += (ulong)a * b;
                }
            }
            return y;
        }

        private static byte[] L2Hash(byte[] key, int keyOffset, byte[] m)
        {
            BigInteger k64 = ToInteger(key, keyOffset, 8) & 0x01FFFFFF01FFFFFF;
            BigInteger k128 = ToInteger(key, keyOffset + 8, 16) & ((BigInteger)0x01FFFFFF01FFFFFF << 64 | 0x01FFFFFF01FFFFFF);
            BigInteger y;
            if (m.Length <= 1 << 14)
                y = Poly(64, (BigInteger.One << 64) - (BigInteger.One << 32), k64, m, 0, m.Length, BigInteger.One);
            else
            {
                y = Poly(64, (BigInteger.One << 64) - (BigInteger.One << 32), k64, m, 0, 1 << 14, BigInteger.One);
                int rest = m.Length - (1 << 14);
                int padded = (rest + 1 + 15) / 16 * 16;
                byte[] m2 = new byte[16 + padded];
                WriteInteger(m2, 0, y, 16);
                Array.Copy(m, 1 << 14, m2, 16, rest);
                m2[16 + rest] = 0x80;
                y = Poly(128, (BigInteger.One << 128) - (BigInteger.One << 96), k128, m2, 0, m2.Length, BigInteger.One);
            }
            byte[] result = new byte[16];
            WriteInteger(result, 0, y, 16);
            return result;
        }

        private static BigInteger Poly(int wordBits, BigInteger maxWordRange, BigInteger k, byte[] m, int offset, int length, BigInteger y)
        {
            int wordBytes = wordBits / 8;
            BigInteger p = wordBits == 64 ? P64 : P128;
            BigInteger offsetValue = (BigInteger.One << wordBits) - p;
            BigInteger marker = p - 1;
            for (int i = 0; i < length; i += wordBytes)
            {
                BigInteger word = ToInteger(m, offset + i, wordBytes);
                if (word >= maxWordRange)
                {
                    y = (k * y + marker) % p;
                    y = (k * y + (word - offsetValue)) % p;
                }
                else
                    y = (k * y + word) % p;
            }
            return y;
        }

        private static uint L3Hash(byte[] key1, int key1Offset, byte[] key2, int key2Offset, byte[] m)
        {
            BigInteger y = 0;
            for (int i = 0; i < 8; i++)
            {
                BigInteger word = m[2 * i] << 8 | m[2 * i + 1];
                y += word * (ToInteger(key1, key1Offset + 8 * i, 8) % P36);
            }
            y %= P36;
            return (uint)(y & 0xffffffff) ^ ReadBigEndian(key2, key2Offset);
        }

        private static BigInteger ToInteger(byte[] data, int offset, int length)
        {
            byte[] bytes = new byte[length];
            Array.Copy(data, offset, bytes, 0, length);
            return new BigInteger(bytes, true, true);
        }

        private static void WriteInteger(byte[] target, int offset, BigInteger value, int length)
        {
            for (int i = length - 1; i >= 0; i--)
            {
                target[offset + i] = (byte)(value & 0xff);
                value >>= 8;
            }
        }

        private static uint ReadBigEndian(byte[] b, int o) => (uint)(b[o] << 24 | b[o + 1] << 16 | b[o + 2] << 8 | b[o + 3]);
        private static uint ReadLittleEndian(byte[] b, int o) => (uint)(b[o] | b[o + 1] << 8 | b[o + 2] << 16 | b[o + 3] << 24);

        private static void WriteBigEndian(byte[] target, int offset, ulong value, int length)
        {
            for (int i = length - 1; i >= 0; i--)
            {
                target[offset + i] = (byte)value;
                value >>= 8;
            }
        }
    }
}

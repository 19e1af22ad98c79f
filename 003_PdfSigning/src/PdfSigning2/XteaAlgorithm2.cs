/*
 * Implements the XXTEA cipher as a symmetric algorithm whose block is a run of 32-bit words rather
 * than a fixed 64 bits. XteaAlgorithm2 holds the mode, padding and sizes, and passes them with the
 * key and IV to one of two transforms. Each transform loads the 128-bit key into four words once.
 * For every work block the base class fills, it calls the static XteaCore2 routines, which
 * overwrite the block in place with big-endian words. The transforms use iv.Length as their block
 * size, so the IV length decides how many bytes each cipher call covers.
 */
using System;
using System.Security.Cryptography;

namespace PdfSigning2 {

    // XXTEA block cipher

    internal class XteaAlgorithm2 : ExtendedSymmetricAlgorithm {

        public XteaAlgorithm2() : base() {
            LegalKeySizesValue = new KeySizes[1];
            LegalKeySizesValue[0] = new KeySizes(128, 128, 0);
            LegalBlockSizesValue = new KeySizes[1];
            // Block sizes start at 64 bits and grow in steps of 32, so a block is always at least
            // two whole words; the default of 64 gives two words.
            LegalBlockSizesValue[0] = new KeySizes(64, 2147483615, 32);
            BlockSizeValue = 64;
            FeedbackSizeValue = 64;
            KeySizeValue = 128;
            ModeValue = CipherMode.CBC;
            PaddingValue = PaddingMode.None;
        }

        public override void GenerateKey() {
            SetKey(CryptoHelpers.GenerateRandomBytes(KeySizeValue / 8));
        }

        /// <summary>
        /// The IV is BlockSizeValue/8 bytes, which is 8 by default. Because the transforms take
        /// their block size from the IV length, this also fixes the cipher block.
        /// </summary>
        public override void GenerateIV() {
            SetIV(CryptoHelpers.GenerateRandomBytes(BlockSizeValue / 8));
        }

        public override ICryptoTransform CreateEncryptor(byte[] key, byte[] iv) {
            // XteaDecryptor is the encrypting transform (its base is EncryptionTransformBase).
            return new XteaDecryptor(key, iv, ModeValue, PaddingValue, FeedbackSizeValue);
        }

        /// <summary>
        /// XteaEncryptor derives from DecryptionTransformBase and is the decrypting transform.
        /// </summary>
        public override ICryptoTransform CreateDecryptor(byte[] key, byte[] iv) {
            return new XteaEncryptor(key, iv, ModeValue, PaddingValue, FeedbackSizeValue);
        }

    }


    // Transform applying the forward XXTEA cipher to each block.

    internal class XteaDecryptor : EncryptionTransformBase {
        private uint[] key = new uint[4];

        /// <summary>
        /// Block and feedback sizes both come from the IV length, so a 16-byte IV makes each call
        /// cipher four words together.
        /// </summary>
        internal XteaDecryptor(byte[] keyBytes, byte[] iv, CipherMode cipherMode, PaddingMode paddingMode,
             int feedbackSize) : base (iv, iv.Length, iv.Length, cipherMode, paddingMode, feedbackSize) {
            XteaCore2.LoadKey(keyBytes, key);
            reuseTransform = true;
            multipleBlocks = true;
        }

        protected override void EncryptBlock() {
            XteaCore2.EncryptBlock(workBlock, key);
        }
    }

    internal class XteaEncryptor : DecryptionTransformBase {
        private uint[] key = new uint[4];

        internal XteaEncryptor(byte[] keyBytes, byte[] iv, CipherMode cipherMode, PaddingMode paddingMode,
                int feedbackSize) : base(iv, iv.Length, iv.Length, cipherMode, paddingMode, feedbackSize) {
            XteaCore2.LoadKey(keyBytes, key);
            reuseTransform = true;
            multipleBlocks = true;
        }

        // Note:  CFB and OFB use the forward cipher for decryption as well
        protected override void DecryptBlock() {
            if (mode == CipherMode.CFB || mode == CipherMode.OFB)
                XteaCore2.EncryptBlock(workBlock, key);
            else
                XteaCore2.DecryptBlock(workBlock, key);
        }
    }


    internal class XteaCore2 : XteaAlgorithm2 {

        private static uint ReadUInt32(byte[] buffer, int offset) {
            return ((((uint) buffer[offset] << 24) & 0xFF000000) |
                    (((uint) buffer[offset + 1] << 16) & 0x00FF0000) |
                    (((uint) buffer[offset + 2] << 8) & 0x0000FF00) |
                    ( (uint) buffer[offset + 3] & 0x000000FF));
        }

        private static void WriteUInt32(uint value, byte[] buffer, int offset) {
            buffer[offset] = (byte) (value >> 24);
            buffer[offset + 1] = (byte) (value >> 16);
            buffer[offset + 2] = (byte) (value >> 8);
            buffer[offset + 3] = (byte) (value & 0xFF);
        }

        /// <summary>
        /// Reads the first 16 bytes of keyBytes as four big-endian words; a shorter array throws
        /// IndexOutOfRangeException.
        /// </summary>
        internal static void LoadKey(byte[] keyBytes, uint[] key) {
            for (int i = 0; i < 4; i++)
                key[i] = ReadUInt32(keyBytes, i * 4);
        }

        internal static void EncryptBlock(byte[] block, uint[] key) {
            int length = block.Length >> 2;
            // The cycle count is 6 + 52/n with integer division: 2 words give 32 cycles, 4 words
            // give 19, and very large blocks settle at 6.
            int rounds = 52 / length + 6;

            uint delta = 0x9e3779b9;
            uint sum_d = 0;

            uint[] data_bytes = new uint[length];
            int i;
            for (i = 0; i < data_bytes.Length; i++)
                data_bytes[i] = ReadUInt32(block, i * 4);

            uint y = 0;
            uint z = data_bytes[length - 1];
            uint e = 0;

            while (rounds > 0) {
                sum_d += delta;
                // e selects one of four key-index rotations for this cycle, taken from bits 2 and
                // 3 of the running sum.
                e = (sum_d >> 2) & 3;

                // z carries the word just updated, starting with the last word, and y the next
                // word not yet updated, so each word is mixed with both neighbours.
                for (i = 0; i < length - 1; i++) {
                    y = data_bytes[i + 1];
                    data_bytes[i] += (((z >> 5) ^ (y << 2)) + ((y >> 3) ^ (z << 4)) ^ ((sum_d ^ y) + ((key[((i & 3)) ^ e] ^ z))));
                    z = data_bytes[i];
                }

                // The last word wraps around: its right neighbour is word 0, already updated in
                // this cycle, and i now equals n-1 for the key index.
                y = data_bytes[0];
                data_bytes[length - 1] += (((z >> 5) ^ (y << 2)) + ((y >> 3) ^ (z << 4)) ^ ((sum_d ^ y) + ((key[((i & 3)) ^ e] ^ z))));
                z = data_bytes[length - 1];
                rounds--;
            }

            for (i = 0; i < length; i++) {
                WriteUInt32(data_bytes[i], block, i * 4);
            }
        }

        internal static void DecryptBlock(byte[] block, uint[] key) {
            // determine data block size in words
            int length = block.Length >> 2;

            // determine # of iterations on cipher
            int rounds = 52 / length + 6;

            // A magic number
            uint delta = 0x9e3779b9;

            // Starts from the sum that encryption ends with; for 2 words this is delta*32 modulo
            // 2^32.
            uint sum_d = unchecked(delta * (uint) rounds);

            // Convert the input data to an array of 32-bit words
            uint[] data_bytes = new uint[length];
            for (int i = 0; i < data_bytes.Length; i++)
                data_bytes[i] = ReadUInt32(block, i * 4);

            uint y = data_bytes[0];
            uint z;
            // delta is odd, so sum_d reaches zero after exactly rounds subtractions and no
            // earlier, which matches the encryption cycle count.
            while (sum_d != 0) {
                uint e = (sum_d >> 2) & 3;

                // Walks from the last word down to word 1. y is the right neighbour, already
                // restored to its value at the start of the cycle, and z is the left neighbour,
                // still in its updated form: the same pair that encryption used.
                for (int i = length - 1; i > 0; i--) {
                    z = data_bytes[i - 1];
                    data_bytes[i] -=  (((z >> 5) ^ (y << 2)) + ((y >> 3) ^ (z << 4)) ^ ((sum_d ^ y) + ((key[((i & 3)) ^ e] ^ z))));
                    y = data_bytes[i];
                }

                // Word 0 is restored last. Its left neighbour is the already restored last word,
                // and its key index is 0 rotated by e.
                z = data_bytes[length - 1];
                data_bytes[0] -= (((z >> 5) ^ (y << 2)) + ((y >> 3) ^ (z << 4)) ^ ((sum_d ^ y) + ((key[(0 & 3) ^ e] ^ z))));
                y = data_bytes[0];

                sum_d -= delta;
            }

            for (int i = 0; i < data_bytes.Length; i++)
                WriteUInt32(data_bytes[i], block, i * 4);
        }
    }
}

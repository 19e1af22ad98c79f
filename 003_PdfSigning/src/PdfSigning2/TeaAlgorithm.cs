using System.Security.Cryptography;

namespace PdfSigning2 {
    // TEA-family block cipher with a 64-bit block and a 128-bit key

    internal class TeaAlgorithm : ExtendedSymmetricAlgorithm {

        public const int EncryptFlag = 0;
        public const int DecryptFlag = 1;

        private int rounds;
        private int variant;

        public TeaAlgorithm() : base() {
            LegalKeySizesValue = new KeySizes[1];
            LegalKeySizesValue[0] = new KeySizes(128, 128, 0);
            LegalBlockSizesValue = new KeySizes[1];
            LegalBlockSizesValue[0] = new KeySizes(64, 64, 0);
            rounds = 64;
            BlockSizeValue = 64;
            FeedbackSizeValue = 64;
            KeySizeValue = 128;
            ModeValue = CipherMode.CBC;
            PaddingValue = PaddingMode.None;
        }

        public override void GenerateKey() {
            SetKey(CryptoHelpers.GenerateRandomBytes(KeySizeValue / 8));
        }

        public override void GenerateIV() {
            SetIV(CryptoHelpers.GenerateRandomBytes(BlockSizeValue / 8));
        }

        public void SetRounds(int value) {
            rounds = value;
        }

        public void SetVariant(int value) {
            variant = value;
        }

        public override ICryptoTransform CreateEncryptor(byte[] key, byte[] iv) {
            // TeaDecryptor is the encrypting transform (its base is EncryptionTransformBase).
            return new TeaDecryptor(key, iv, ModeValue, PaddingValue, rounds, variant, FeedbackSizeValue);
        }

        public override ICryptoTransform CreateDecryptor(byte[] key, byte[] iv) {
            return new TeaEncryptor(key, iv, ModeValue, PaddingValue, rounds, variant, FeedbackSizeValue);
        }

    }


    // Transform applying the forward TEA-family cipher to each block.

    internal class TeaDecryptor : EncryptionTransformBase {
        private int variant;
        private uint[] key = new uint[4]; // 128-bit key

        // number of rounds
        private int rounds = 32;

        internal TeaDecryptor(byte[] keyBytes, byte[] iv, CipherMode cipherMode,
             PaddingMode paddingMode, int roundCount, int variantFlag, int feedbackSize) : base (iv,
            8, 8, cipherMode, paddingMode, feedbackSize) {
            TeaCore.LoadKey(keyBytes, key);
            rounds = roundCount;
            variant = variantFlag;
            reuseTransform = true;
            multipleBlocks = true;
        }

        protected override void EncryptBlock() {
            TeaCore.EncryptBlock(workBlock, key, rounds, variant);
        }
    }

    internal class TeaEncryptor : DecryptionTransformBase {
        private int variant;
        private uint[] key = new uint[4]; // 128-bit key

        // number of rounds
        private int rounds = 32;

        internal TeaEncryptor(byte[] keyBytes, byte[] iv, CipherMode cipherMode, PaddingMode paddingMode, int roundCount, int variantFlag, int feedbackSize)
            : base(iv, 8, 8, cipherMode, paddingMode, feedbackSize) {
            TeaCore.LoadKey(keyBytes, key);
            rounds = roundCount;
            variant = variantFlag;
            reuseTransform = true;
            multipleBlocks = true;
        }

        // In CFB and OFB modes the forward cipher is used for decryption as well.
        protected override void DecryptBlock() {
            if (mode == CipherMode.CFB || mode == CipherMode.OFB)
                TeaCore.EncryptBlock(workBlock, key, rounds, variant);
            else
                TeaCore.DecryptBlock(workBlock, key, rounds, variant);
        }
    }


    internal class TeaCore : TeaAlgorithm {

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

        internal static void LoadKey(byte[] keyBytes, uint[] key) {
            for (int i = 0; i < 4; i++)
                key[i] = ReadUInt32(keyBytes, i * 4);
        }

        // block is the 64-bit plaintext block, to be overwritten by the 64-bit ciphertext block
        // key is the 128-bit key
        // rounds = # of rounds
        // variant selects how the round function is grouped
        internal static void EncryptBlock(byte[] block, uint[] key, int rounds, int variant) {
            // Set up the magic number:  delta (0x9e3779b9 = 2^32/golden ratio)
            uint delta = 0x9e3779b9;
            uint sum_d = 0;

            // fetch the input block as two 32-bit numbers: data_0 and data_1
            uint data_0 = ReadUInt32(block, 0);
            uint data_1 = ReadUInt32(block, 4);

            if (variant == 0) {
                for (int i = 0; i < rounds; i++) {
                    data_0 += (data_1 << 4) ^ ((data_1 >> 5) + data_1) ^ (sum_d + key[sum_d & 3]);
                    sum_d += delta;
                    data_1 += (data_0 << 4) ^ ((data_0 >> 5) + data_0) ^ (sum_d + key[(int) (sum_d >> 11) & 3]);
                }
            } else {
                for (int i = 0; i < rounds; i++) {
                    data_0 += ((data_1 << 4 ^ data_1 >> 5) + data_1 ^ sum_d + key[sum_d & 3]);
                    sum_d += delta;
                    data_1 += (data_0 << 4 ^ data_0 >> 5) + data_0 ^ sum_d + key[(int) (sum_d >> 11) & 3];
                }
            }

            // copy data_0, data_1 as output
            WriteUInt32(data_0, block, 0);
            WriteUInt32(data_1, block, 4);
        }

        // Decipherment of a single 64-bit block.
        // block = ciphertext block to be decrypted
        // key = key
        // rounds = # of rounds
        // variant selects how the round function is grouped
        // Returns the plaintext block in place of the ciphertext block.
        internal static void DecryptBlock(byte[] block, uint[] key, int rounds, int variant) {
            uint delta = 0x9e3779b9;
            uint sum_d = (rounds == 32) ? 0xc6ef3720 : (uint) ((int) delta * rounds);

            uint data_0 = ReadUInt32(block, 0);
            uint data_1 = ReadUInt32(block, 4);

            if (variant == 0) {
                for (int i = 0; i < rounds; i++) {
                    data_1 -= (data_0 << 4) ^ ((data_0 >> 5) + data_0) ^ (sum_d + key[sum_d >> 11 & 3]);
                    sum_d -= delta;
                    data_0 -= (data_1 << 4) ^ ((data_1 >> 5) + data_1) ^ (sum_d + key[sum_d & 3]);
                }
            } else {
                for (int i = 0; i < rounds; i++) {
                    data_1 -= (data_0 << 4 ^ data_0 >> 5) + data_0 ^ sum_d + key[sum_d >> 11 & 3];
                    sum_d -= delta;
                    data_0 -= (data_1 << 4 ^ data_1 >> 5) + data_1 ^ sum_d + key[sum_d & 3];
                }
            }

            // copy data_0 and data_1 to the output buffer
            WriteUInt32(data_0, block, 0);
            WriteUInt32(data_1, block, 4);
        }
    }
}

namespace PdfSigning2
{
    using System.Security.Cryptography;

    /// <summary>
    /// AES (FIPS 197): a 128-bit block and 128, 192 or 256-bit keys; ECB, CBC, CFB, OFB, CTS and
    /// counter mode through the transform bases. The default is a 256-bit key, CBC, no padding.
    /// </summary>
    internal class AesEngine : ExtendedSymmetricAlgorithm
    {
        public AesEngine()
        {
            LegalKeySizesValue = new KeySizes[] { new KeySizes(128, 256, 64) };
            LegalBlockSizesValue = new KeySizes[] { new KeySizes(128, 128, 0) };
            BlockSizeValue = 128;
            FeedbackSizeValue = 128;
            KeySizeValue = 256;
            ModeValue = CipherMode.CBC;
            PaddingValue = PaddingMode.None;
        }

        public override ICryptoTransform CreateEncryptor(byte[] key, byte[] iv)
        {
            return new AesEncryptor(key, iv, ModeValue, PaddingValue, FeedbackSizeValue);
        }

        public override ICryptoTransform CreateDecryptor(byte[] key, byte[] iv)
        {
            return new AesDecryptor(key, iv, ModeValue, PaddingValue, FeedbackSizeValue);
        }

        public override void GenerateKey()
        {
            SetKey(CryptoHelpers.GenerateRandomBytes(KeySizeValue / 8));
        }

        public override void GenerateIV()
        {
            SetIV(CryptoHelpers.GenerateRandomBytes(BlockSizeValue / 8));
        }

        /// <summary>
        /// Expands length bytes of key from offset into the encryption and decryption schedules
        /// (up to 60 words each) and returns the number of rounds (10, 12 or 14).
        /// </summary>
        internal static int ExpandKey(byte[] key, int offset, int length, uint[] encKeys, uint[] decKeys)
        {
            return RijndaelEngine.ExpandKey(key, offset, length, 16, encKeys, decKeys);
        }

        internal static void EncryptBlock(byte[] block, uint[] encKeys, int rounds)
        {
            RijndaelEngine.EncryptBlock(block, encKeys, rounds, 16);
        }

        internal static void DecryptBlock(byte[] block, uint[] decKeys, int rounds)
        {
            RijndaelEngine.DecryptBlock(block, decKeys, rounds, 16);
        }

        private class AesEncryptor : EncryptionTransformBase
        {
            private readonly uint[] encKeys = new uint[60];
            private readonly int rounds;

            internal AesEncryptor(byte[] key, byte[] iv, CipherMode cipherMode, PaddingMode padding, int feedbackSize) : base(iv, 16, 16, cipherMode, padding, feedbackSize)
            {
                rounds = ExpandKey(key, 0, key.Length, encKeys, new uint[60]);
                reuseTransform = true;
                multipleBlocks = true;
            }

            protected override void EncryptBlock()
            {
                AesEngine.EncryptBlock(workBlock, encKeys, rounds);
            }
        }

        private class AesDecryptor : DecryptionTransformBase
        {
            private readonly uint[] encKeys = new uint[60];
            private readonly uint[] decKeys = new uint[60];
            private readonly int rounds;

            internal AesDecryptor(byte[] key, byte[] iv, CipherMode cipherMode, PaddingMode padding, int feedbackSize) : base(iv, 16, 16, cipherMode, padding, feedbackSize)
            {
                rounds = ExpandKey(key, 0, key.Length, encKeys, decKeys);
                reuseTransform = true;
                multipleBlocks = true;
            }

            protected override void DecryptBlock()
            {
                // The feedback and counter modes run the forward cipher to make key stream.
                if (mode == CipherMode.CFB || mode == CipherMode.OFB || mode == CounterMode)
                    AesEngine.EncryptBlock(workBlock, encKeys, rounds);
                else
                    AesEngine.DecryptBlock(workBlock, decKeys, rounds);
            }
        }
    }
}

namespace PdfSigning2
{
    using System.Security.Cryptography;

    /// <summary>
    /// Base for DES: a 64-bit key (parity bits included) and a 64-bit block; CBC with no padding by
    /// default. Weak and semi-weak keys are refused; creating a transform is refused while weak
    /// algorithms are not allowed (PdfConstants.AllowWeakAlgorithms).
    /// </summary>
    internal class DesAlgorithmBase : ExtendedSymmetricAlgorithm
    {
        /// <summary>
        /// The 4 weak and 12 semi-weak keys of SP 800-67, parity bits cleared.
        /// </summary>
        private static readonly ulong[] WeakKeys = {
            0x0000000000000000, 0xFEFEFEFEFEFEFEFE, 0xE0E0E0E0F0F0F0F0, 0x1E1E1E1E0E0E0E0E,
            0x001E001E000E000E, 0x1E001E000E000E00, 0x00E000E000F000F0, 0xE000E000F000F000,
            0x00FE00FE00FE00FE, 0xFE00FE00FE00FE00, 0x1EE01EE00EF00EF0, 0xE01EE01EF00EF00E,
            0x1EFE1EFE0EFE0EFE, 0xFE1EFE1EFE0EFE0E, 0xE0FEE0FEF0FEF0FE, 0xFEE0FEE0FEF0FEF0 };

        public DesAlgorithmBase()
        {
            LegalKeySizesValue = new KeySizes[] { new KeySizes(64, 64, 0) };
            LegalBlockSizesValue = new KeySizes[] { new KeySizes(64, 64, 0) };
            BlockSizeValue = 64;
            FeedbackSizeValue = 64;
            KeySizeValue = 64;
            ModeValue = CipherMode.CBC;
            PaddingValue = PaddingMode.None;
        }

        public override ICryptoTransform CreateEncryptor(byte[] key, byte[] iv)
        {
            if (!PdfConstants.AllowWeakAlgorithms)
                throw new CryptographicException("DES is deprecated.");
            return new DesEncryptor(key, iv, ModeValue, PaddingValue, FeedbackSizeValue);
        }

        public override ICryptoTransform CreateDecryptor(byte[] key, byte[] iv)
        {
            if (!PdfConstants.AllowWeakAlgorithms)
                throw new CryptographicException("DES is deprecated.");
            return new DesDecryptor(key, iv, ModeValue, PaddingValue, FeedbackSizeValue);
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
        /// A weak key is refused before it is stored, so the previous key stays in place.
        /// </summary>
        public override void SetKey(byte[] key)
        {
            CheckWeakKey(key, 0);
            base.SetKey(key);
        }

        /// <summary>
        /// Throws when the 8 key bytes at offset are a weak or semi-weak DES key.
        /// </summary>
        protected static void CheckWeakKey(byte[] key, int offset)
        {
            ulong value = 0;
            for (int i = 0; i < 8; i++)
                value = value << 8 | (byte)(key[offset + i] & 0xfe);
            foreach (ulong weak in WeakKeys)
            {
                if (value == weak)
                    throw new CryptographicException("Invalid key: too weak.");
            }
        }

        private class DesEncryptor : EncryptionTransformBase
        {
            private readonly uint[] keySchedule = new uint[32];

            internal DesEncryptor(byte[] key, byte[] iv, CipherMode cipherMode, PaddingMode padding, int feedbackSize) : base(iv, 8, 8, cipherMode, padding, feedbackSize)
            {
                DesEngine.BuildKeySchedule(key, 0, keySchedule);
                reuseTransform = true;
                multipleBlocks = true;
            }

            protected override void EncryptBlock()
            {
                DesEngine.EncryptBlock(workBlock, keySchedule);
            }
        }

        private class DesDecryptor : DecryptionTransformBase
        {
            private readonly uint[] keySchedule = new uint[32];

            internal DesDecryptor(byte[] key, byte[] iv, CipherMode cipherMode, PaddingMode padding, int feedbackSize) : base(iv, 8, 8, cipherMode, padding, feedbackSize)
            {
                DesEngine.BuildKeySchedule(key, 0, keySchedule);
                reuseTransform = true;
                multipleBlocks = true;
            }

            protected override void DecryptBlock()
            {
                // The feedback and counter modes run the forward cipher to make key stream.
                if (mode == CipherMode.CFB || mode == CipherMode.OFB || mode == CounterMode)
                    DesEngine.EncryptBlock(workBlock, keySchedule);
                else
                    DesEngine.DecryptBlock(workBlock, keySchedule);
            }
        }
    }
}

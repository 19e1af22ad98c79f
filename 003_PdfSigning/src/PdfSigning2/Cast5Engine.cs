namespace PdfSigning2
{
    using System.Security.Cryptography;

    /// <summary>
    /// CAST-128 (RFC 2144): a 64-bit block and keys of 40 to 128 bits; the default is a 128-bit
    /// key, CBC, no padding. The block function is handed to BouncyCastle's CAST5 engine.
    /// </summary>
    internal class Cast5Engine : ExtendedSymmetricAlgorithm
    {
        public Cast5Engine()
        {
            LegalKeySizesValue = new KeySizes[] { new KeySizes(40, 128, 8) };
            LegalBlockSizesValue = new KeySizes[] { new KeySizes(64, 64, 0) };
            BlockSizeValue = 64;
            FeedbackSizeValue = 64;
            KeySizeValue = 128;
            ModeValue = CipherMode.CBC;
            PaddingValue = PaddingMode.None;
        }

        public override ICryptoTransform CreateEncryptor(byte[] key, byte[] iv)
        {
            return new Cast5Encryptor(key, iv, ModeValue, PaddingValue, FeedbackSizeValue);
        }

        public override ICryptoTransform CreateDecryptor(byte[] key, byte[] iv)
        {
            return new Cast5Decryptor(key, iv, ModeValue, PaddingValue, FeedbackSizeValue);
        }

        public override void GenerateKey()
        {
            SetKey(CryptoHelpers.GenerateRandomBytes(KeySizeValue / 8));
        }

        public override void GenerateIV()
        {
            SetIV(CryptoHelpers.GenerateRandomBytes(BlockSizeValue / 8));
        }

        private static Org.BouncyCastle.Crypto.Engines.Cast5Engine CreateCipher(byte[] key, bool encrypt)
        {
            Org.BouncyCastle.Crypto.Engines.Cast5Engine cipher = new Org.BouncyCastle.Crypto.Engines.Cast5Engine();
            cipher.Init(encrypt, new Org.BouncyCastle.Crypto.Parameters.KeyParameter(key));
            return cipher;
        }

        private class Cast5Encryptor : EncryptionTransformBase
        {
            private readonly Org.BouncyCastle.Crypto.Engines.Cast5Engine cipher;

            internal Cast5Encryptor(byte[] key, byte[] iv, CipherMode cipherMode, PaddingMode padding, int feedbackSize) : base(iv, 8, 8, cipherMode, padding, feedbackSize)
            {
                cipher = CreateCipher(key, true);
                reuseTransform = true;
                multipleBlocks = true;
            }

            protected override void EncryptBlock()
            {
                cipher.ProcessBlock(workBlock, 0, workBlock, 0);
            }
        }

        private class Cast5Decryptor : DecryptionTransformBase
        {
            private readonly Org.BouncyCastle.Crypto.Engines.Cast5Engine forward;
            private readonly Org.BouncyCastle.Crypto.Engines.Cast5Engine inverse;

            internal Cast5Decryptor(byte[] key, byte[] iv, CipherMode cipherMode, PaddingMode padding, int feedbackSize) : base(iv, 8, 8, cipherMode, padding, feedbackSize)
            {
                forward = CreateCipher(key, true);
                inverse = CreateCipher(key, false);
                reuseTransform = true;
                multipleBlocks = true;
            }

            protected override void DecryptBlock()
            {
                // The feedback and counter modes run the forward cipher to make key stream.
                if (mode == CipherMode.CFB || mode == CipherMode.OFB || mode == CounterMode)
                    forward.ProcessBlock(workBlock, 0, workBlock, 0);
                else
                    inverse.ProcessBlock(workBlock, 0, workBlock, 0);
            }
        }
    }
}

/*
 * Provides an AES algorithm object that produces CngTransform encryptors and decryptors from its
 * stored mode, padding and feedback size, and generates random keys and IVs.
 */
using System.Security.Cryptography;

namespace PdfSigning
{
    internal class CngAes : ExtendedSymmetricAlgorithm
    {
        public CngAes()
        {
            // Keys may be 128, 192 or 256 bits, which is 128 to 256 in steps of 64. The block size
            // is fixed at 128.
            LegalKeySizesValue = new KeySizes[1]
            {
        new KeySizes(128, 256, 64)
            };
            LegalBlockSizesValue = new KeySizes[1]
            {
        new KeySizes(128, 128, 0)
            };
            // The defaults are a 256-bit key, CBC chaining and no padding.
            BlockSizeValue = 128;
            FeedbackSizeValue = 128;
            KeySizeValue = 256;
            ModeValue = CipherMode.CBC;
            PaddingValue = PaddingMode.None;
        }

        public override ICryptoTransform CreateEncryptor(byte[] key, byte[] iv)
        {
            return new CngTransform(key, iv, false, ModeValue, PaddingValue, FeedbackSize);
        }

        public override ICryptoTransform CreateDecryptor(byte[] key, byte[] iv)
        {
            return new CngTransform(key, iv, true, ModeValue, PaddingValue, FeedbackSize);
        }

        public override void GenerateIv()
        {
            // Gives 16 bytes, the 128-bit block size divided by 8.
            SetIV(CryptoHelper2.GenerateRandomBytes(BlockSizeValue / 8));
        }

        public override void GenerateKey()
        {
            SetKey(CryptoHelper2.GenerateRandomBytes(KeySizeValue / 8));
        }
    }
}

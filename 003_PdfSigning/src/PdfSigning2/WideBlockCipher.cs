/*
 * Wraps RijndaelEngine as a symmetric algorithm with 128-, 192- or 256-bit blocks and keys,
 * defaulting to 128-bit blocks, 256-bit keys and CBC. Each transform expands the key once at
 * construction and keeps only the schedule it needs, plus the round count that ExpandKey returns.
 * It then processes workBlock in place, using the block length in bytes taken from BlockSizeValue
 * / 8.
 */
using System.Security.Cryptography;

namespace PdfSigning2
{
    internal class WideBlockCipher : ExtendedSymmetricAlgorithm
    {
        public WideBlockCipher() : base()
        {
            LegalKeySizesValue = new KeySizes[1];
            // Sizes run from 128 to 256 bits in 64-bit steps, giving exactly 128, 192 and 256.
            LegalKeySizesValue[0] = new KeySizes(128, 256, 64);
            LegalBlockSizesValue = new KeySizes[1];
            LegalBlockSizesValue[0] = new KeySizes(128, 256, 64);
            BlockSizeValue = 128;
            FeedbackSizeValue = 128;
            KeySizeValue = 256;
            ModeValue = CipherMode.CBC;
            PaddingValue = PaddingMode.None;
        }

        public override void GenerateKey()
        {
            SetKey(CryptoHelpers.GenerateRandomBytes(KeySizeValue / 8));
        }

        public override void GenerateIV()
        {
            SetIV(CryptoHelpers.GenerateRandomBytes(BlockSizeValue / 8));
        }

        public override ICryptoTransform CreateEncryptor(byte[] key, byte[] iv)
        {
            return new PdfSigning2.WideBlockEncryptor2(key, iv, ModeValue, PaddingValue, BlockSizeValue / 8, FeedbackSizeValue);
        }

        public override ICryptoTransform CreateDecryptor(byte[] key, byte[] iv)
        {
            return new PdfSigning2.WideBlockDecryptor(key, iv, ModeValue, PaddingValue, BlockSizeValue / 8, FeedbackSizeValue);
        }
    }

    internal class WideBlockEncryptor2 : EncryptionTransformBase
    {
        /// <summary>
        /// Room for 120 words (15 * 8); the constructor replaces blockSize and rounds with the real
        /// block length and the count that ExpandKey returns.
        /// </summary>
        private uint[] roundKeys = new uint[15 * 8];
        private int blockSize = 16;
        private int rounds = 10;
        internal WideBlockEncryptor2(byte[] key, byte[] iv, CipherMode cipherMode, PaddingMode paddingMode, int blockBytes, int feedbackSize) : base(iv, blockBytes, blockBytes, cipherMode, paddingMode, feedbackSize)
        {
            blockSize = blockBytes;
            // The third argument receives the schedule that EncryptBlock uses; the fourth is a
            // scratch array whose contents are dropped.
            rounds = PdfSigning2.RijndaelEngine.ExpandKey(key, blockBytes, roundKeys, new uint[15 * 8]);

            reuseTransform = true;
            multipleBlocks = true;

            return;
        }

        protected override void EncryptBlock()
        {
            PdfSigning2.RijndaelEngine.EncryptBlock(workBlock, roundKeys, rounds, blockSize);
        }
    }

    internal class WideBlockDecryptor : DecryptionTransformBase
    {
        /// <summary>
        /// 2 * (2 * 16 + 28) is also 120 words, the same capacity as the encryptor's 15 * 8.
        /// </summary>
        private uint[] roundKeys = new uint[2 * (2 * 16 + 28)];
        private int blockSize = 16;
        private int rounds = 10;
        internal WideBlockDecryptor(byte[] key, byte[] iv, CipherMode cipherMode, PaddingMode paddingMode, int blockBytes, int feedbackSize) : base(iv, blockBytes, blockBytes, cipherMode, paddingMode, feedbackSize)
        {
            blockSize = blockBytes;
            // CFB and OFB decrypt with the forward cipher, so they keep the third, forward
            // schedule; other modes keep the fourth array, which DecryptBlock consumes.
            if (mode == CipherMode.CFB || mode == CipherMode.OFB)
                rounds = PdfSigning2.RijndaelEngine.ExpandKey(key, blockBytes, roundKeys, new uint[2 * (2 * 16 + 28)]);
            else
                rounds = PdfSigning2.RijndaelEngine.ExpandKey(key, blockBytes, new uint[2 * (2 * 16 + 28)], roundKeys);

            reuseTransform = true;
            multipleBlocks = true;

            return;
        }

        protected override void DecryptBlock()
        {
            if (mode == CipherMode.CFB || mode == CipherMode.OFB)
                PdfSigning2.RijndaelEngine.EncryptBlock(workBlock, roundKeys, rounds, blockSize);
            else
                PdfSigning2.RijndaelEngine.DecryptBlock(workBlock, roundKeys, rounds, blockSize);
        }
    }
}

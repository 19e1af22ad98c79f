/*
 * Wraps the 64-bit block routines of Rc2Engine as a symmetric algorithm. The algorithm object
 * fixes the key and block sizes and defaults to CBC. Each transform expands the key once with
 * Rc2Engine.ExpandKey, then encrypts or decrypts workBlock in place one 8-byte block at a time.
 */
using System.Security.Cryptography;

namespace PdfSigning2
{
    internal class SmallBlockCipher : PdfSigning2.ExtendedSymmetricAlgorithm
    {
        public SmallBlockCipher() : base()
        {
            LegalKeySizesValue = new KeySizes[1];
            // Keys run from 112 bits (8 with AllowShortKeys) up to 128 bits in byte steps; the
            // block size is fixed at 64 bits, so its single allowed value has a skip size of 0.
            LegalKeySizesValue[0] = new KeySizes(PdfSigning2.PdfConstants.AllowShortKeys ? 8 : 112, 128, 8);
            LegalBlockSizesValue = new KeySizes[1];
            LegalBlockSizesValue[0] = new KeySizes(64, 64, 0);
            BlockSizeValue = 64;
            FeedbackSizeValue = 64;
            // The default key is 8 bytes when short keys are allowed and 16 otherwise, and
            // GenerateKey draws that many random bytes.
            KeySizeValue = PdfSigning2.PdfConstants.AllowShortKeys ? 64 : 128;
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
            return new PdfSigning2.SmallBlockEncryptor(key, iv, ModeValue, PaddingValue, FeedbackSizeValue);
        }

        public override ICryptoTransform CreateDecryptor(byte[] key, byte[] iv)
        {
            return new PdfSigning2.SmallBlockDecryptor(key, iv, ModeValue, PaddingValue, FeedbackSizeValue);
        }
    }

    internal class SmallBlockEncryptor : PdfSigning2.EncryptionTransformBase
    {
        private int[] keySchedule;

        internal SmallBlockEncryptor(byte[] key, byte[] iv, CipherMode cipherMode, PaddingMode paddingMode, int feedbackSize)
            : base(iv, 8, 8, cipherMode, paddingMode, feedbackSize)
        {
            keySchedule = PdfSigning2.Rc2Engine.ExpandKey(key);
            reuseTransform = true;
            multipleBlocks = true;
        }

        protected override void EncryptBlock()
        {
            PdfSigning2.Rc2Engine.EncryptBlock(workBlock, keySchedule);
        }
    }

    internal class SmallBlockDecryptor : PdfSigning2.DecryptionTransformBase
    {
        private int[] keySchedule;
        internal SmallBlockDecryptor(byte[] key, byte[] iv, CipherMode cipherMode, PaddingMode paddingMode, int feedbackSize) : base(iv, 8, 8, cipherMode, paddingMode, feedbackSize)
        {
            keySchedule = PdfSigning2.Rc2Engine.ExpandKey(key);
            reuseTransform = true;
            multipleBlocks = true;
        }

        protected override void DecryptBlock()
        {
            // In CFB and OFB the block cipher only produces a mask that is XORed with the data, so
            // decryption runs the forward cipher with the same key schedule.
            if (mode == CipherMode.CFB || mode == CipherMode.OFB)
            {
                PdfSigning2.Rc2Engine.EncryptBlock(workBlock, keySchedule);
                return;
            }
            PdfSigning2.Rc2Engine.DecryptBlock(workBlock, keySchedule);
        }
    }
}

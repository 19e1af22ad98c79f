/*
 * Symmetric algorithm with a 256-bit key, a 512-bit block and no padding, whose transforms each
 * run a ChaCha20Engine over the whole data in one call. The counter value set on the algorithm is
 * copied into each transform when it is created, so changing it later affects only new transforms.
 */
using System.Security.Cryptography;

namespace PdfSigning
{
    #region ChaCha20
    internal class WideBlockCipher : ExtendedSymmetricAlgorithm
    {
        public WideBlockCipher()
        {
            LegalKeySizesValue = new KeySizes[]
            {
                new KeySizes(256, 256, 0)
            };
            LegalBlockSizesValue = new KeySizes[]
            {
                new KeySizes(512, 512, 0)
            };
            BlockSizeValue = 512;
            FeedbackSizeValue = 512;
            KeySizeValue = 256;
            PaddingValue = PaddingMode.None;
        }
        /// <summary>
        /// Starting counter given to the engine of each new transform; it defaults to zero.
        /// </summary>
        private long counter;

        public void SetCounter(long value)
        {
            counter = value;
        }

        public long GetCounter()
        {
            return counter;
        }

        public override byte[] IV
        {
            get
            {
                return GetIV();
            }
            set
            {
                SetIV(value);
            }
        }

        public override void SetIV(byte[] value)
        {
            // The IV is cloned on the way in, but GetIV returns the stored array itself, so
            // changes to that array alter what later transforms receive. A null value throws.
            IVValue = (byte[])value.Clone();
        }

        public override byte[] GetIV()
        {
            return IVValue;
        }

        public override void GenerateKey()
        {
            SetKey(CryptoHelper2.GenerateRandomBytes(KeySizeValue / 8));
        }

        public override void GenerateIV()
        {
            // BlockSizeValue / 8 gives a 64-byte random IV.
            SetIV(CryptoHelper2.GenerateRandomBytes(BlockSizeValue / 8));
        }

        public override ICryptoTransform CreateDecryptor(byte[] key, byte[] iv)
        {
            return new WideBlockDecryptor(key, iv, ModeValue, PaddingValue, counter);
        }

        public override ICryptoTransform CreateEncryptor(byte[] key, byte[] iv)
        {
            return new WideBlockEncryptor(key, iv, ModeValue, PaddingValue, counter);
        }
    }
    #endregion
}

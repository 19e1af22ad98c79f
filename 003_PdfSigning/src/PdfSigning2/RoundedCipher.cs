/*
 * Configures a stream transform that takes 128- or 256-bit keys, 64-byte blocks, no padding and 8,
 * 12 or 20 rounds. Each Create call hands the key, IV, mode, padding, counter, rounds and start
 * block to a new RoundedEncryptor or RoundedDecryptor. The counter, rounds and start block are
 * passed by value when a transform is created, so later setter calls affect only transforms made
 * afterwards.
 */
namespace PdfSigning2
{
    using System.Security.Cryptography;

    internal class RoundedCipher : ExtendedSymmetricAlgorithm
    {
        protected ulong counterValue;
        private int rounds;
        private int startBlock = 1;

        public RoundedCipher()
        {
            this.LegalKeySizesValue = new KeySizes[] { new KeySizes(0x80, 0x100, 0x80) };
            this.LegalBlockSizesValue = new KeySizes[] { new KeySizes(0x200, 0x200, 0) };
            this.BlockSizeValue = 0x200;
            this.FeedbackSizeValue = 0x200;
            this.KeySizeValue = 0x100;
            this.rounds = 20;
            this.PaddingValue = PaddingMode.None;
        }

        public void SetCounter(ulong counter)
        {
            this.counterValue = counter;
        }

        public ulong GetCounter()
        {
            return this.counterValue;
        }

        /// <summary>
        /// Any other count throws and leaves the previous value in place.
        /// </summary>
        public void SetRounds(int count)
        {
            switch (count)
            {
                case 8:
                case 12:
                case 20:
                    this.rounds = count;
                    return;
            }
            throw new CryptographicException("The number of rounds must be 8, 12, or 20.");
        }

        public void SetStartBlock(int block)
        {
            this.startBlock = block;
        }

        public int GetStartBlock()
        {
            return this.startBlock;
        }

        public override byte[] IV
        {
            get
            {
                return this.GetIV();
            }
            set
            {
                this.SetIV(value);
            }
        }

        public override void SetIV(byte[] iv)
        {
            // Stores a copy, so later changes to the caller's array do not alter the IV; a null
            // argument throws NullReferenceException.
            this.IVValue = (byte[]) iv.Clone();
        }

        public override byte[] GetIV()
        {
            // Returns the stored array itself, so a caller that modifies it changes the IV.
            return this.IVValue;
        }

        public override void GenerateKey()
        {
            this.SetKey(CryptoHelpers.GenerateRandomBytes(this.KeySizeValue / 8));
        }

        public override void GenerateIV()
        {
            // Sized from FeedbackSizeValue, so the generated IV is 64 bytes.
            this.SetIV(CryptoHelpers.GenerateRandomBytes(this.FeedbackSizeValue / 8));
        }

        public override ICryptoTransform CreateEncryptor(byte[] key, byte[] iv)
        {
            return new RoundedEncryptor(key, iv, this.ModeValue, this.PaddingValue, this.counterValue, this.rounds, this.startBlock);
        }

        public override ICryptoTransform CreateDecryptor(byte[] key, byte[] iv)
        {
            return new RoundedDecryptor(key, iv, this.ModeValue, this.PaddingValue, this.counterValue, this.rounds, this.startBlock);
        }

    }
}

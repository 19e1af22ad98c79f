using System.Security.Cryptography;

namespace PdfSigning
{
	internal class TeaManaged : PdfSigning.ExtendedSymmetricAlgorithm
	{
		public const int ZeroSentinel = 0;
		public const int OneSentinel = 1;

		private int rounds;

		private int variant;

		public TeaManaged() : base()
		{
			// Initialize the algorithm with the default parameters
            base.LegalKeySizesValue = new System.Security.Cryptography.KeySizes[]
            {
                new System.Security.Cryptography.KeySizes(128,128,0)
            };
            base.LegalBlockSizesValue = new System.Security.Cryptography.KeySizes[]
            {
                new System.Security.Cryptography.KeySizes(64,64,0)
            };
			//the number of rounds is 64 by default and can be changed through SetRounds()
			this.rounds=64;
            base.BlockSizeValue = 64;
            base.FeedbackSizeValue = 64;
            base.KeySizeValue = 128;
            base.ModeValue = System.Security.Cryptography.CipherMode.CBC;
			base.PaddingValue = System.Security.Cryptography.PaddingMode.None;
		}

		public override void GenerateKey()
		{
			//generate a random key with the correct length
			this.SetKey(PdfSigning.CryptoHelper2.GenerateRandomBytes(base.KeySizeValue / 8));
		}


		public override void GenerateIV()
		{
			//generate a random initiatialization vector with the correct length
			this.SetIV(PdfSigning.CryptoHelper2.GenerateRandomBytes(base.BlockSizeValue / 8));
		}


		public void SetRounds(int count)
		{
			//set the number of rounds the algorithm runs
			this.rounds = count;
		}


		public void SetVariant(int value)
		{
			//select the round function variant
			this.variant = value;
		}


		public override System.Security.Cryptography.ICryptoTransform CreateEncryptor(byte[] key, byte[] iv)
		{
            return new PdfSigning.TeaEncryptor(key, iv, base.ModeValue, base.PaddingValue, this.rounds, this.variant, base.FeedbackSizeValue);
		}


		public override System.Security.Cryptography.ICryptoTransform CreateDecryptor(byte[] key, byte[] iv)
		{
			return new PdfSigning.TeaDecryptor(key, iv, base.ModeValue, base.PaddingValue, this.rounds, this.variant, base.FeedbackSizeValue);
		}
	}
}

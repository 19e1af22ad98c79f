/*
 * Sets up a symmetric cipher with a fixed 128-bit key and a 64-bit default block, then passes key,
 * IV, mode, padding and feedback size to separate encryptor and decryptor transforms. The lengths
 * of generated keys and IVs follow the current size fields, in bits divided by eight.
 */
using System.Security.Cryptography;

namespace PdfSigning
{
	internal class XteaManaged : ExtendedSymmetricAlgorithm
	{
		public XteaManaged() : base()
		{
			// Initialize the algorithm with the default parameters
            base.LegalKeySizesValue = new System.Security.Cryptography.KeySizes[]
            {
                new System.Security.Cryptography.KeySizes(128,128,0)
            };
            // Legal block sizes start at 64 bits and step by 32, so 96 is accepted but 80 is not.
            base.LegalBlockSizesValue = new System.Security.Cryptography.KeySizes[]
            {
                new System.Security.Cryptography.KeySizes(64,2147483615,32)
            };
            base.BlockSizeValue = 64;
            base.FeedbackSizeValue = 64;
            base.KeySizeValue = 128;
            base.ModeValue = System.Security.Cryptography.CipherMode.CBC;
            base.PaddingValue = System.Security.Cryptography.PaddingMode.None;

		}

		public override void GenerateKey()
		{
			// 128 bits divided by 8 gives a 16-byte key.
			this.SetKey(PdfSigning.CryptoHelper2.GenerateRandomBytes(base.KeySizeValue / 8));
		}


		/// <summary>
		/// With the default 64-bit block the IV is 8 bytes; a larger block size set earlier gives a
		/// longer IV.
		/// </summary>
		public override void GenerateIV()
		{
			//generate a random initialization vector with the correct length
			this.SetIV(PdfSigning.CryptoHelper2.GenerateRandomBytes(base.BlockSizeValue / 8));
		}


		/// <summary>
		/// Mode, padding and feedback size are read when this is called, so set them before
		/// creating a transform.
		/// </summary>
		public override System.Security.Cryptography.ICryptoTransform CreateEncryptor(byte[] key, byte[] iv)
		{
			return new PdfSigning.XteaEncryptor(key, iv, base.ModeValue, base.PaddingValue, base.FeedbackSizeValue);
		}


		public override System.Security.Cryptography.ICryptoTransform CreateDecryptor(byte[] key, byte[] iv)
		{
            return new PdfSigning.XteaDecryptor(key, iv, base.ModeValue, base.PaddingValue, base.FeedbackSizeValue);
		}
	}
}

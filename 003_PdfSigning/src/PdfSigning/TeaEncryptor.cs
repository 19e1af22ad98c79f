/*
 * Wraps the TEA block functions as the encrypting transform for 8-byte blocks, with the key words,
 * round count and variant fixed at construction.
 */
using System.Security.Cryptography;

namespace PdfSigning
{
	sealed internal class TeaEncryptor : EncryptionTransform
	{
		private int variant;

		private uint[] keyWords = new uint[4];

		private int rounds = 32;

		internal TeaEncryptor(byte[] key, byte[] iv, System.Security.Cryptography.CipherMode cipherMode, System.Security.Cryptography.PaddingMode paddingMode, int roundCount, int variantValue, int feedbackSize) : base(iv, 8, 8, cipherMode, paddingMode, feedbackSize)
		{
			//convert key bytes into integer array to be used by the block cipher
			PdfSigning.TeaCore.LoadKeyWords(key, this.keyWords);
			this.rounds = roundCount;
			this.variant = variantValue;
			this.canReuseTransform = true;
			this.canTransformMultipleBlocks = true;
		}


		/// <summary>
		/// Encrypts workingBlock in place; TeaDecryptor must be built with the same rounds and
		/// variant to reverse it.
		/// </summary>
		protected override void EncryptBlock()
		{
            PdfSigning.TeaCore.EncipherBlocks(this.workingBlock, this.keyWords, this.rounds, this.variant);
		}
	}
}

/*
 * Wraps the TEA block functions as the decrypting transform for 8-byte blocks, storing the key
 * words, round count and variant once so every block uses the same settings.
 */
using System.Security.Cryptography;

namespace PdfSigning
{
	sealed internal class TeaDecryptor : DecryptionTransform
	{
		private int variant;

		private uint[] keyWords = new uint[4];

		private int rounds = 32;

		internal TeaDecryptor(byte[] key, byte[] iv, System.Security.Cryptography.CipherMode cipherMode, System.Security.Cryptography.PaddingMode paddingMode, int roundCount, int variantValue, int feedbackSize) : base(iv, 8, 8, cipherMode, paddingMode, feedbackSize)
		{
			//convert key bytes into integer array to be used by the block cipher
			PdfSigning.TeaCore.LoadKeyWords(key, this.keyWords);
			this.rounds = roundCount;
			this.variant = variantValue;
			this.canReuseTransform = true;
			this.canTransformMultipleBlocks = true;
		}


		/// <summary>
		/// CFB and OFB only ever encrypt the feedback block, even when decrypting, so they call
		/// EncipherBlocks; other modes undo the block with DecipherBlocks.
		/// </summary>
		protected override void DecryptBlock()
		{
			//decrypt based on the ciphermode that was selected
			if (this.mode == System.Security.Cryptography.CipherMode.CFB || this.mode == System.Security.Cryptography.CipherMode.OFB)
			{
				TeaCore.EncipherBlocks(this.workingBlock, this.keyWords, this.rounds, this.variant);
				return;
			}
			TeaCore.DecipherBlocks(this.workingBlock, this.keyWords, this.rounds, this.variant);
		}
	}
}

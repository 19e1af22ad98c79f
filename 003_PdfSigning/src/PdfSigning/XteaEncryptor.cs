/*
 * Wraps the whole-buffer cipher in XteaCore2 as an encrypting transform, loading the 16-byte key
 * into four words once at construction.
 */
using System.Security.Cryptography;

namespace PdfSigning
{
	sealed internal class XteaEncryptor : EncryptionTransform
	{
		private uint[] keyWords = new uint[4];

		internal XteaEncryptor(byte[] key, byte[] iv, System.Security.Cryptography.CipherMode cipherMode, System.Security.Cryptography.PaddingMode paddingMode, int feedbackSize) : base(iv, iv.Length, iv.Length, cipherMode, paddingMode, feedbackSize)
		{
            //convert key bytes into integer array to be used by the block cipher
            PdfSigning.XteaCore2.LoadKeyWords(key, this.keyWords);
            this.canReuseTransform = true;
            this.canTransformMultipleBlocks = true;
		}


		protected override void EncryptBlock()
		{
            // Word and round counts follow the length of workingBlock; for example, 8 bytes give 2
            // words and 32 rounds.
            PdfSigning.XteaCore2.EncryptBlocks(this.workingBlock, this.keyWords);
		}
	}
}

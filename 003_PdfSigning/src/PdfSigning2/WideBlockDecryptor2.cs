/*
 * Decrypts with a WideBlockCore. Because usesAead is set, each TransformBlock and
 * TransformFinalBlock call passes its whole range through TransformAead to core.Decrypt, so mode
 * and padding are never applied.
 */
using System.Security.Cryptography;

namespace PdfSigning2
{
	internal class WideBlockDecryptor2 : DecryptionTransformBase
	{
        private WideBlockCore core = new WideBlockCore();

        internal WideBlockDecryptor2(byte[] key, byte[] iv, CipherMode cipherMode, PaddingMode paddingMode, long counter) :
            base(iv, 64, 64, cipherMode, paddingMode, 64)
		{
            core.Initialize(key, iv, counter);
			usesAead = true;
			reuseTransform = true;
			multipleBlocks = true;
		}

		protected override void DecryptBlock()
		{
			core.Decrypt(workBlock);
		}
	}
}

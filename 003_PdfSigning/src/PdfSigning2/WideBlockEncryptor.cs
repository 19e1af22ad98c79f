/*
 * Encrypts by applying core.XorKeyStream to the data. Because usesAead is set, the base passes
 * each call whole to EncryptBlock, so any length works and mode and padding go unused.
 */
using System.Security.Cryptography;

namespace PdfSigning2
{
	internal class WideBlockEncryptor : EncryptionTransformBase
	{
        private WideBlockCore core = new WideBlockCore();

        internal WideBlockEncryptor(byte[] key, byte[] iv, CipherMode cipherMode, PaddingMode paddingMode, long counter) :
            base(iv, 64, 64, cipherMode, paddingMode, 64)
		{
            core.Initialize(key, iv, counter);
			usesAead = true;
			reuseTransform = true;
			multipleBlocks = true;
		}

		/// <summary>
		/// Resets the core and keys it again, so the transform can be reused with a new key, IV and
		/// counter.
		/// </summary>
		public void Reinitialize(byte[] key, byte[] iv, long counter)
		{
			core.Reset();
			core.Initialize(key, iv, counter);
		}

		protected override void EncryptBlock()
		{
			core.XorKeyStream(workBlock);
		}
	}
}

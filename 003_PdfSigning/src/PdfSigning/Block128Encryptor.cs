/*
 * Encrypting transform for the 128-bit block cipher. The key is expanded once at construction, and
 * each 16-byte working block is then encrypted in place in every mode.
 */
using System.Security.Cryptography;

namespace PdfSigning {
    class Block128Encryptor : EncryptionTransform {
		uint[] roundKeys = new uint[40];
		uint[] keyTables = new uint[1024];

		internal Block128Encryptor(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, 16, 16, mode, padding, feedbackSize)
		{
			Block128Core.ExpandKey(key, roundKeys, keyTables);
			canReuseTransform = true;
			canTransformMultipleBlocks = true;
		}

		protected override void EncryptBlock()
        {
            Block128Core.EncryptInPlace(workingBlock, roundKeys, keyTables);
        }
    }
}

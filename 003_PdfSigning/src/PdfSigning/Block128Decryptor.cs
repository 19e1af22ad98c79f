/*
 * Decrypting transform for the 128-bit block cipher. The constructor expands the key once into
 * round keys and tables, and Block128Core then processes each 16-byte working block in place.
 */
using System.Security.Cryptography;

namespace PdfSigning {
    class Block128Decryptor : DecryptionTransform {
		uint[] roundKeys = new uint[40];
		uint[] keyTables = new uint[1024];

		internal Block128Decryptor(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, 16, 16, mode, padding, feedbackSize)
		{
			Block128Core.ExpandKey(key, roundKeys, keyTables);
			canReuseTransform = true;
			canTransformMultipleBlocks = true;
		}

		protected override void DecryptBlock()
		{
	        // CFB and OFB only use the forward cipher to make keystream, which is XORed with the
	        // data, so decryption still encrypts in these modes.
	        if (mode == CipherMode.CFB || mode == CipherMode.OFB) {
	            Block128Core.EncryptInPlace(workingBlock, roundKeys, keyTables);
	        } else {
	            Block128Core.DecryptInPlace(workingBlock, roundKeys, keyTables);
	        }
		}
    }
}

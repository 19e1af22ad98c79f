/*
 * Despite its name, this is an EncryptionTransform. It loads the 16-byte key as four words once
 * and encrypts each 8-byte working block in place with the configured cycle count.
 */
using System.Security.Cryptography;

namespace PdfSigning {
    class Xtea64Decryptor : EncryptionTransform {
		uint[] keyWords = new uint[4];
		int roundCount = 32;

		internal Xtea64Decryptor(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int rounds, int feedbackSize) : base(iv, 8, 8, mode, padding, feedbackSize)
		{
			XteaCore.LoadKeyWords(key, keyWords);
			roundCount = rounds;
			canReuseTransform = true;
			canTransformMultipleBlocks = true;
		}

		override protected void EncryptBlock()
		{
			XteaCore.EncryptBlock(workingBlock, keyWords, roundCount);
		}
    }
}

/*
 * Despite its name, this is a DecryptionTransform. It loads the key words once and processes each
 * 8-byte working block in place with the given cycle count.
 */
using System.Security.Cryptography;

namespace PdfSigning {
    class Xtea64Encryptor : DecryptionTransform {
		uint[] keyWords = new uint[4];
		int roundCount = 32;

		internal Xtea64Encryptor(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int rounds, int feedbackSize) : base(iv, 8, 8, mode, padding, feedbackSize)
		{
			XteaCore.LoadKeyWords(key, keyWords);
			roundCount = rounds;
			canReuseTransform = true;
			canTransformMultipleBlocks = true;
		}

		override protected void DecryptBlock()
		{
			// CFB and OFB need only the forward cipher for keystream, so they encrypt here.
			if (mode == CipherMode.CFB || mode == CipherMode.OFB)
			{
				XteaCore.EncryptBlock(workingBlock, keyWords, roundCount);
			}
			else
			{
				XteaCore.DecryptBlock(workingBlock, keyWords, roundCount);
			}
		}
    }
}

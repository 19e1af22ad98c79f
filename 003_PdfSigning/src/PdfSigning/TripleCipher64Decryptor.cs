/*
 * Decrypting transform for the three-key cipher. The constructor builds one 32-word schedule per
 * 8-byte key part, and TripleCipher64Core then processes each 8-byte working block in place.
 */
using System.Security.Cryptography;

namespace PdfSigning {
    class TripleCipher64Decryptor : DecryptionTransform {
		uint[] key1Schedule = new uint[32];
		uint[] key2Schedule = new uint[32];
		uint[] key3Schedule = new uint[32];

		internal TripleCipher64Decryptor(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, 8, 8, mode, padding, feedbackSize)
		{
			DesCipher.BuildKeySchedule(key, 0, key1Schedule);
			DesCipher.BuildKeySchedule(key, 8, key2Schedule);

			// With a 16-byte key the third schedule is the same array as the first, giving key 1,
			// key 2, key 1. With 24 bytes the third schedule is built from bytes 16..23.
			if (key.Length == 24)
			{
				key3Schedule = new uint[32];
				DesCipher.BuildKeySchedule(key, 16, key3Schedule);
			}
			else
			{
				key3Schedule = key1Schedule;
			}

			canReuseTransform = true;
			canTransformMultipleBlocks = true;
		}

		override protected void DecryptBlock()
		{
			// CFB and OFB only use the forward cipher to make keystream, so decryption calls
			// EncryptBlock in these modes.
			if (mode == CipherMode.CFB || mode == CipherMode.OFB)
			{
				TripleCipher64Core.EncryptBlock(workingBlock, key1Schedule, key2Schedule, key3Schedule);
			}
			else
			{
				TripleCipher64Core.DecryptBlock(workingBlock, key1Schedule, key2Schedule, key3Schedule);
			}
		}
    }
}

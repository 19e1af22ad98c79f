/*
 * Prepares the same key schedules as the decryptor and encrypts each 8-byte working block in
 * place, in every mode.
 */
using System.Security.Cryptography;

namespace PdfSigning {
    /// <summary>
    /// Encrypt-side transform, handed out by CreateEncryptor.
    /// </summary>
    class TripleCipher64Encryptor : EncryptionTransform {
		uint[] key1Schedule = new uint[32];
		uint[] key2Schedule = new uint[32];
		uint[] key3Schedule = new uint[32];

		internal TripleCipher64Encryptor(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, 8, 8, mode, padding, feedbackSize)
		{
			DesCipher.BuildKeySchedule(key, 0, key1Schedule);
			DesCipher.BuildKeySchedule(key, 8, key2Schedule);

			// A 24-byte key gets its own third schedule from bytes 16..23. A 16-byte key reuses
			// key1Schedule, so each block passes through key 1, key 2 and key 1.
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

		override protected void EncryptBlock()
		{
			TripleCipher64Core.EncryptBlock(workingBlock, key1Schedule, key2Schedule, key3Schedule);
		}
    }
}

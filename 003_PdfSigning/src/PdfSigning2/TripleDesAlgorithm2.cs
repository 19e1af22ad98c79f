/*
 * Provides Triple DES as a symmetric algorithm with 8-byte blocks and 16- or 24-byte keys. The
 * transforms expand each 8-byte key part into a 32-word schedule with DesEngine. Their base
 * classes call EncryptBlock or DecryptBlock on workBlock, and TripleDesCore runs that block
 * through three DES passes.
 */
using System.Security.Cryptography;

namespace PdfSigning2 {
	internal class TripleDesAlgorithm2 : DesAlgorithmBase {
		public TripleDesAlgorithm2() {
			// Sizes from 128 to 192 bits in 64-bit steps allow only 16-byte keys, where the third
			// key reuses the first, and 24-byte keys.
			LegalKeySizesValue = new KeySizes[] { new KeySizes(128, 192, 64) };
			KeySizeValue = 128;
			BlockSizeValue = 64;
			FeedbackSizeValue = 64;
		}

		public override ICryptoTransform CreateEncryptor(byte[] key, byte[] iv) {
			// TripleDesDecryptor is the encrypting transform (its base is EncryptionTransformBase).
			return new TripleDesDecryptor(key, iv, ModeValue, PaddingValue, FeedbackSizeValue);
		}

		/// <summary>
		/// Decryption goes through TripleDesEncryptor, whose base is DecryptionTransformBase, so
		/// the class names are the reverse of their roles.
		/// </summary>
		public override ICryptoTransform CreateDecryptor(byte[] key, byte[] iv) {
			return new TripleDesEncryptor(key, iv, ModeValue, PaddingValue, FeedbackSizeValue);
		}

		public override void SetKey(byte[] key) {
			base.SetKey(key);
			// Each 8-byte DES key is checked separately; the third exists only when the key is 24
			// bytes long.
			DesAlgorithmBase.CheckWeakKey(KeyValue, 0);
			DesAlgorithmBase.CheckWeakKey(KeyValue, 8);
			if (KeyValue.Length == 24)
				DesAlgorithmBase.CheckWeakKey(KeyValue, 16);
		}
	}
	internal class TripleDesDecryptor : EncryptionTransformBase {
		private uint[] key1Schedule = new uint[32];
		private uint[] key2Schedule = new uint[32];
		private uint[] key3Schedule = new uint[32];
		internal TripleDesDecryptor(byte[] key, byte[] iv, System.Security.Cryptography.CipherMode cipherMode, System.Security.Cryptography.PaddingMode padding, int feedbackSize) : base(iv, 8, 8, cipherMode, padding, feedbackSize) {
			DesEngine.BuildKeySchedule(key, 0, key1Schedule);
			DesEngine.BuildKeySchedule(key, 8, key2Schedule);
			if (key.Length == 24) {
				key3Schedule = new uint[32];
				DesEngine.BuildKeySchedule(key, 16, key3Schedule);
			}
			else {
				// A 16-byte key uses K1 again as K3, which gives the two-key form.
				key3Schedule = key1Schedule;
			}
			reuseTransform = true;
			multipleBlocks = true;
		}

		protected override void EncryptBlock() {
			TripleDesCore.EncryptBlock(workBlock, key1Schedule, key2Schedule, key3Schedule);
		}
	}
	internal class TripleDesEncryptor : DecryptionTransformBase {
		private uint[] key1Schedule = new uint[32];
		private uint[] key2Schedule = new uint[32];
		private uint[] key3Schedule = new uint[32];

		internal TripleDesEncryptor(byte[] key, byte[] iv, System.Security.Cryptography.CipherMode cipherMode, System.Security.Cryptography.PaddingMode padding, int feedbackSize) : base(iv, 8, 8, cipherMode, padding, feedbackSize) {
			DesEngine.BuildKeySchedule(key, 0, key1Schedule);
			DesEngine.BuildKeySchedule(key, 8, key2Schedule);
			if (key.Length == 24) {
				key3Schedule = new uint[32];
				DesEngine.BuildKeySchedule(key, 16, key3Schedule);
			}
			else {
				key3Schedule = key1Schedule;
			}
			reuseTransform = true;
			multipleBlocks = true;
		}

		protected override void DecryptBlock() {
			// In CFB and OFB the block cipher only produces keystream, so decrypting also runs the
			// forward direction.
			if (mode == System.Security.Cryptography.CipherMode.CFB || mode == System.Security.Cryptography.CipherMode.OFB) {
				TripleDesCore.EncryptBlock(workBlock, key1Schedule, key2Schedule, key3Schedule);
			}
			else {
				TripleDesCore.DecryptBlock(workBlock, key1Schedule, key2Schedule, key3Schedule);
			}
		}
	}
	internal class TripleDesCore : TripleDesAlgorithm2 {
		/// <summary>
		/// Runs EncryptWords, DecryptWords and EncryptWords with K1, K2 and K3; DecryptBlock runs the opposite operations
		/// with the keys in reverse order. Bytes are packed little-endian into two words.
		/// </summary>
		internal static void EncryptBlock(byte[] block, uint[] key1, uint[] key2, uint[] key3) {
			uint[] ulBlock = new uint[2];
			int j, n;
			j = n = 0;
			for (; j < 2; j++)
				ulBlock[j] = (uint)((block[n++] & 0xFF) | ((block[n++] << 8) & 0xFF00) | ((block[n++] << 16) & 0xFF0000) |
					(uint)((block[n++] << 24) & 0xFF000000));

			DesEngine.EncryptWords(ulBlock, key1);
			DesEngine.DecryptWords(ulBlock, key2);
			DesEngine.EncryptWords(ulBlock, key3);

			j = n = 0;
			for (; j < 2; j++)
			{
				// Words are written back in the same little-endian order, overwriting the input
				// block.
				block[n++] = (byte)(ulBlock[j]);
				block[n++] = (byte)(ulBlock[j] >> 8);
				block[n++] = (byte)(ulBlock[j] >> 16);
				block[n++] = (byte)(ulBlock[j] >> 24);
			}
		}

		internal static void DecryptBlock(byte[] block, uint[] key1, uint[] key2, uint[] key3) {
			uint[] ulBlock = new uint[2];
			int j, n;
			j = n = 0;
			for (; j < 2; j++)
				ulBlock[j] = (uint)((block[n++] & 0xFF) | ((block[n++] << 8) & 0xFF00) | ((block[n++] << 16) & 0xFF0000) |
					(uint)((block[n++] << 24) & 0xFF000000));

			DesEngine.DecryptWords(ulBlock, key3);
			DesEngine.EncryptWords(ulBlock, key2);
			DesEngine.DecryptWords(ulBlock, key1);

			j = n = 0;
			for (; j < 2; j++)
			{
				block[n++] = (byte)(ulBlock[j]);
				block[n++] = (byte)(ulBlock[j] >> 8);
				block[n++] = (byte)(ulBlock[j] >> 16);
				block[n++] = (byte)(ulBlock[j] >> 24);
			}
		}
	}
}

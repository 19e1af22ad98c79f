/*
 * Provides Twofish with a 16-byte block and keys from 16 to 32 bytes, defaulting to a 32-byte key
 * in CBC mode without padding. Each transform expands the key once through TwofishEngine. It then
 * processes workBlock in place whenever its base class asks for a block.
 */
using System.Security.Cryptography;

namespace PdfSigning2 {
	internal class TwofishAlgorithm : ExtendedSymmetricAlgorithm {
		public TwofishAlgorithm() {
			// Key sizes run from 128 to 256 bits in 8-bit steps, which allows any whole byte count
			// from 16 to 32.
			LegalKeySizesValue = new KeySizes[] { new KeySizes(128, 256, 8) };
			LegalBlockSizesValue = new KeySizes[] { new KeySizes(128, 128, 0) };
			BlockSizeValue = 128;
			FeedbackSizeValue = 128;
			KeySizeValue = 256;
			ModeValue = CipherMode.CBC;
			PaddingValue = PaddingMode.None;
		}
		public override ICryptoTransform CreateEncryptor(byte[] key, byte[] iv) {
			// TwofishDecryptor is the encrypting transform (its base is EncryptionTransformBase).
			return new TwofishDecryptor(key, iv, ModeValue, PaddingValue, FeedbackSizeValue);
		}
		/// <summary>
		/// Decryption uses TwofishEncryptor, which is based on DecryptionTransformBase, so the
		/// names are swapped relative to the roles.
		/// </summary>
		public override ICryptoTransform CreateDecryptor(byte[] key, byte[] iv) {
			return new TwofishEncryptor(key, iv, ModeValue, PaddingValue, FeedbackSizeValue);
		}
		public override void GenerateKey() {
			// With the default size this draws 32 random bytes; GenerateIV draws 16, which is one
			// block.
			SetKey(CryptoHelpers.GenerateRandomBytes(KeySizeValue / 8));
		}
		public override void GenerateIV() {
			SetIV(CryptoHelpers.GenerateRandomBytes(BlockSizeValue / 8));
		}
		public override void SetKey(byte[] key) {
			base.SetKey(key);
		}
	}
	internal class TwofishDecryptor : EncryptionTransformBase {
		/// <summary>
		/// 40 subkey words and 1024 S-box words, both filled from the key by ExpandKey.
		/// </summary>
		private uint[] subKeys = new uint[32 + 8];
		private uint[] sBoxes = new uint[1024];
		internal TwofishDecryptor(byte[] key, byte[] iv, System.Security.Cryptography.CipherMode cipherMode, System.Security.Cryptography.PaddingMode padding, int feedbackSize) : base(iv, 16, 16, cipherMode, padding, feedbackSize) {
			TwofishEngine.ExpandKey(key, subKeys, sBoxes);
			reuseTransform = true;
			multipleBlocks = true;
		}

		protected override void EncryptBlock() {
			TwofishEngine.EncryptInPlace(workBlock, subKeys, sBoxes);
		}
	}
	internal class TwofishEncryptor : DecryptionTransformBase {
		private uint[] subKeys = new uint[32 + 8];
		private uint[] sBoxes = new uint[1024];
		internal TwofishEncryptor(byte[] key, byte[] iv, System.Security.Cryptography.CipherMode cipherMode, System.Security.Cryptography.PaddingMode padding, int feedbackSize) : base(iv, 16, 16, cipherMode, padding, feedbackSize) {
			TwofishEngine.ExpandKey(key, subKeys, sBoxes);
			reuseTransform = true;
			multipleBlocks = true;
		}

		protected override void DecryptBlock() {
			// CFB and OFB use the cipher only to produce keystream, so decryption still runs
			// EncryptInPlace.
			if (mode == System.Security.Cryptography.CipherMode.CFB || mode == System.Security.Cryptography.CipherMode.OFB) {
				TwofishEngine.EncryptInPlace(workBlock, subKeys, sBoxes);
			}
			else {
				TwofishEngine.DecryptInPlace(workBlock, subKeys, sBoxes);
			}
		}
	}
}

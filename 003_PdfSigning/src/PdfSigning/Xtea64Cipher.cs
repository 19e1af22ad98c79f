/*
 * Configures a cipher with 64-bit blocks, a 128-bit key and a settable cycle count, defaulting to
 * CBC with no padding. The rounds value is read when a transform is created, so SetRounds affects
 * only transforms made afterwards. Key and IV generation fill 16 and 8 random bytes respectively.
 */
using System.Security.Cryptography;

namespace PdfSigning {
    class Xtea64Cipher : ExtendedSymmetricAlgorithm {
		private int rounds;

		public Xtea64Cipher()
		{
			LegalKeySizesValue = new KeySizes[] { new KeySizes(128, 128, 0) };
			LegalBlockSizesValue = new KeySizes[] { new KeySizes(64, 64, 0) };
			// This counts full cycles, not single-word updates. The XteaCore loops run this many
			// iterations, each of which updates both halves.
			rounds = 32;
			BlockSizeValue = 64;
			FeedbackSizeValue = 64;
			KeySizeValue = 128;
			ModeValue = CipherMode.CBC;
			PaddingValue = PaddingMode.None;
		}

		public override void GenerateKey()
		{
			SetKey(CryptoHelper2.GenerateRandomBytes(KeySizeValue / 8));
		}

		public override void GenerateIV()
		{
			SetIV(CryptoHelper2.GenerateRandomBytes(BlockSizeValue / 8));
		}

		public void SetRounds(int value)
		{
			rounds = value;
		}

		/// <summary>
		/// Returns Xtea64Decryptor, whose base is EncryptionTransform and whose EncryptBlock runs
		/// XteaCore.EncryptBlock.
		/// </summary>
		public override ICryptoTransform CreateEncryptor(byte[] key, byte[] iv)
		{
			return new Xtea64Decryptor(key, iv, ModeValue, PaddingValue, rounds, FeedbackSizeValue);
		}

		/// <summary>
		/// Returns Xtea64Encryptor, a DecryptionTransform that runs XteaCore.DecryptBlock in modes
		/// other than CFB and OFB.
		/// </summary>
		public override ICryptoTransform CreateDecryptor(byte[] key, byte[] iv)
		{
			return new Xtea64Encryptor(key, iv, ModeValue, PaddingValue, rounds, FeedbackSizeValue);
		}
    }
}

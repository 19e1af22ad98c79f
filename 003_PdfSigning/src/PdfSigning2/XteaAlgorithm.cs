/*
 * Exposes XTEA through the symmetric algorithm interface, defaulting to CBC without padding, with
 * random keys and IVs drawn from CryptoHelpers. Each Create call passes the current round count to
 * a new XteaEncryptor2 or XteaDecryptor2.
 */
using System.Security.Cryptography;

namespace PdfSigning2 {
	/// <summary>
	/// 64-bit block, 128-bit key; rounds defaults to 32 full cycles and can be changed with SetRounds.
	/// </summary>
	internal class XteaAlgorithm : ExtendedSymmetricAlgorithm {
		private int rounds;
		public XteaAlgorithm() {
			LegalKeySizesValue = new KeySizes[] { new KeySizes(128, 128, 0) };
			LegalBlockSizesValue = new KeySizes[] { new KeySizes(64, 64, 0) };
			rounds = 32;
			BlockSizeValue = 64;
			FeedbackSizeValue = BlockSizeValue;
			KeySizeValue = 128;
			ModeValue = CipherMode.CBC;
			PaddingValue = PaddingMode.None;
		}
		public override void GenerateKey() {
			SetKey(CryptoHelpers.GenerateRandomBytes(KeySizeValue / 8));
		}
		public override void GenerateIV() {
			SetIV(CryptoHelpers.GenerateRandomBytes(BlockSizeValue / 8));
		}
		/// <summary>
		/// Only transforms created after this call use the new count, because rounds is copied when
		/// a transform is created.
		/// </summary>
		public void SetRounds(int roundCount) {
			rounds = roundCount;
		}
		public override ICryptoTransform CreateEncryptor(byte[] key, byte[] iv) {
			return new XteaEncryptor2(key, iv, ModeValue, PaddingValue, rounds, FeedbackSizeValue);
		}
		public override ICryptoTransform CreateDecryptor(byte[] key, byte[] iv) {
			return new XteaDecryptor2(key, iv, ModeValue, PaddingValue, rounds, FeedbackSizeValue);
		}
	}
}

/*
 * Configures the three-key cipher with 64-bit blocks on top of DesAlgorithmBase, accepting 16- or
 * 24-byte keys. Its transforms receive the current mode, padding and feedback size.
 */
using System.Security.Cryptography;

namespace PdfSigning {
    class TripleCipher64 : DesAlgorithmBase {
		public TripleCipher64()
		{
			LegalKeySizesValue = new KeySizes[] { new KeySizes(128, 192, 64) };
			KeySizeValue = 128;
			BlockSizeValue = 64;
			FeedbackSizeValue = 64;
		}

		override public ICryptoTransform CreateEncryptor(byte[] key, byte[] iv)
		{
			return new TripleCipher64Encryptor(key, iv, ModeValue, PaddingValue, FeedbackSizeValue);
		}

		public override ICryptoTransform CreateDecryptor(byte[] key, byte[] iv)
		{
			return new TripleCipher64Decryptor(key, iv, ModeValue, PaddingValue, FeedbackSizeValue);
		}

		public override void SetKey(byte[] key)
		{
			base.SetKey(key);
			// ValidateWeakKey checks each 8-byte key part. The third part exists only for 24-byte
			// keys.
			ValidateWeakKey(KeyValue, 0);
			ValidateWeakKey(KeyValue, 8);

			if (KeyValue.Length == 24)
			{
				ValidateWeakKey(KeyValue, 16);
			}
		}
    }
}

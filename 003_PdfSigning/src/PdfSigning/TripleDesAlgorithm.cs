using System;
using System.Security.Cryptography;

namespace PdfSigning
{
	/// <summary>
	/// Triple DES with 128- or 192-bit keys and a 64-bit block. Every transform it creates opens
	/// its own native engine.
	/// </summary>
	internal class TripleDesAlgorithm : ExtendedSymmetricAlgorithm
	{
		#region Constructor
		/// <summary>
		/// Initializes a new instance of the <see cref="TripleDesAlgorithm"/> class.
		/// </summary>
		public TripleDesAlgorithm() {
			// set the key
			LegalKeySizesValue = new KeySizes[]{new KeySizes(128, 192, 64)};

			// set the block size
			LegalBlockSizesValue = new KeySizes[]{new KeySizes(64, 64, 0)};
			KeySizeValue = 192;
			BlockSizeValue = 64;
			// This is passed as feedback bits, so CFB uses 8 bytes by default. If the provider
			// rejects 8 bytes, Initialize throws.
			FeedbackSizeValue = 64;
			ModeValue = CipherMode.CBC;
			// With no padding, the final input must be a multiple of 8 bytes, except on the CFB
			// path in TripleDesTransform.
			PaddingValue = PaddingMode.None;
		}
		#endregion

		/// <summary>
		/// Returns an ICryptoTransform to use for Decryption
		/// </summary>
		/// <param name="key">The key to use for the decryption.</param>
		/// <param name="iv">The IV to use for the decryption.</param>
		/// <returns>An ICryptoTransform that can be used for Decryption.</returns>
		public override ICryptoTransform CreateDecryptor(byte[] key, byte[] iv) {
			// Return the decryptor
			return new TripleDesTransform(key, iv, false, ModeValue, PaddingValue, FeedbackSize);
		}
		
		/// <summary>
		/// Returns an ICryptoTransform to use for Encryption
		/// </summary>
		/// <param name="key">The key to use for the encryption</param>
		/// <param name="iv">The IV to use for the encryption.</param>
		/// <returns>An ICryptoTransform that can be used for Encryption.</returns>
		public override ICryptoTransform CreateEncryptor(byte[] key, byte[] iv) {
			// Return the encryptor
			return new TripleDesTransform(key, iv, true, ModeValue, PaddingValue, FeedbackSize);
		}

		/// <summary>
		/// Sets the key used for the cryptographic operation for current algorithm.
		/// </summary>
		/// <param name="key">The 128-bit or 192-bit key used for the cryptographic operation for the current algorithm.</param>
		public override void SetKey(byte[] key) {
			// This is the same K1|K2|K1 expansion as the engine does, so the base class only ever
			// sees 24-byte keys from this path.
			if (key.Length == 16) {
				//convert this to a 192 bit key by repeating the first 8 bytes of the 128 bit key as the last 8 bytes
				byte[] _24ByteKey = new byte[24];
				Array.Copy(key, 0, _24ByteKey, 0, 16);
				Array.Copy(key, 0, _24ByteKey, 16, 8);
				key = _24ByteKey;
			}
			base.SetKey(key);
		}

		/// <summary>
		/// Generates a random IV and assigns it to the IV property.
		/// </summary>
		public override void GenerateIV() {
			// 64 bits divided by 8 gives an 8-byte IV.
			SetIV(CryptoHelper2.GenerateRandomBytes(BlockSizeValue / 8));
		}

		/// <summary>
		/// Generates a random key and assigns it to the Key property.
		/// </summary>
		public override void GenerateKey() {
			// 192 bits divided by 8 gives 24 bytes.
			SetKey(CryptoHelper2.GenerateRandomBytes(KeySizeValue / 8));
		}
	}
}

/*
 * Exposes a cipher with 128-bit blocks through the SymmetricAlgorithm model. It hands out
 * encryptor and decryptor transforms that carry the current mode, padding and feedback size. The
 * block work itself happens in Block128Core, which those transforms call.
 */
using System.Security.Cryptography;

namespace PdfSigning {
    class Block128Cipher : ExtendedSymmetricAlgorithm {
			// constructors
		public Block128Cipher()
		{
			// Keys may be any whole-byte length from 16 to 32 bytes, and the default takes the
			// largest, 256 bits. The block size is fixed at 16 bytes.
			LegalKeySizesValue = new KeySizes[] { new KeySizes(128, 256, 8) };
			LegalBlockSizesValue = new KeySizes[] { new KeySizes(128, 128, 0) };
			BlockSizeValue = 128;
			FeedbackSizeValue = BlockSizeValue;
			KeySizeValue = LegalKeySizesValue[0].MaxSize;
			ModeValue = CipherMode.CBC;
			PaddingValue = PaddingMode.None;
		}

			// public methods
		public override ICryptoTransform CreateDecryptor(byte[] key, byte[] iv)
		{
			return new Block128Decryptor(key, iv, ModeValue, PaddingValue, FeedbackSizeValue);
		}

		public override ICryptoTransform CreateEncryptor(byte[] key, byte[] iv)
		{
			return new Block128Encryptor(key, iv, ModeValue, PaddingValue, FeedbackSizeValue);
		}

		public override void GenerateKey()
		{
			// With the default key size this asks for 32 random bytes, and GenerateIV always asks
			// for one 16-byte block.
			SetKey(CryptoHelper2.GenerateRandomBytes(KeySizeValue / 8));
		}

		public override void GenerateIV()
		{
			SetIV(CryptoHelper2.GenerateRandomBytes(BlockSizeValue / 8));
		}

		public override void SetKey(byte[] key)
		{
			base.SetKey(key);
		}
    }
}

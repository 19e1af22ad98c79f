/*
 * Configures a cipher with a 256-bit key, a 512-bit (64-byte) block and no default padding, and
 * creates WideBlock transforms from the key, IV, mode, padding and initial counter. The counter is
 * copied at creation, so SetInitialCounter must be called before CreateEncryptor or
 * CreateDecryptor.
 */
using System.Security.Cryptography;

namespace PdfSigning2
{
	internal class WideBlockCipher2 : ExtendedSymmetricAlgorithm
	{
		public WideBlockCipher2() : base()
		{
			LegalKeySizesValue = new KeySizes[] { new KeySizes(256, 256, 0) };
			LegalBlockSizesValue = new KeySizes[] { new KeySizes(512, 512, 0) };

			BlockSizeValue = 512;
			FeedbackSizeValue = 512;
			KeySizeValue = 256;
		    PaddingValue = PaddingMode.None;
		}

		private long initialCounter;
		public void SetInitialCounter(long value)
		{
			initialCounter = value;
		}
		public long GetInitialCounter()
		{
			return initialCounter;
		}

		public override byte[] IV
		{
			get{ return GetIV(); }
			set{ SetIV(value); }
		}

		public override void SetIV(byte[] value)
		{
			// Stores a copy, so later changes to the caller's array leave the IV alone; a null
			// value throws.
			IVValue = (byte[])value.Clone();
		}

		public override byte[] GetIV()
		{
			return IVValue;
		}

		public override void GenerateKey()
		{
			SetKey(CryptoHelpers.GenerateRandomBytes(KeySizeValue / 8));
		}

		public override void GenerateIV()
		{
			SetIV(CryptoHelpers.GenerateRandomBytes(BlockSizeValue / 8));
		}

		public override ICryptoTransform CreateEncryptor(byte[] key, byte[] iv)
		{
			return new WideBlockEncryptor(key, iv, ModeValue, PaddingValue, initialCounter);
		}

		public override ICryptoTransform CreateDecryptor(byte[] key, byte[] iv)
		{
			return new WideBlockDecryptor2(key, iv, ModeValue, PaddingValue, initialCounter);
		}

	}
}

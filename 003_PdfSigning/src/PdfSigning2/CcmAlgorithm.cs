/*
 * Configures the CCM cipher: 128-bit blocks, 128 to 256-bit keys in 64-bit steps, tags of 8 to 128
 * bits in 8-bit steps, a 256-bit default key and a 128-bit default tag. Its encryptor and
 * decryptor do no work per block. Both gather every input byte in a ByteBuffer2 and hand the whole
 * message to AesCcmEngine.ProcessCcm in TransformFinalBlock, carrying key, nonce, associated data
 * and tag in a CcmState. After the final call the encryptor's tag is read back through
 * FinishTransform.
 */
using System;
using System.Security.Cryptography;

namespace PdfSigning2
{
	internal class CcmAlgorithm : AuthenticatedCipher
	{
		public CcmAlgorithm()
		{
			LegalBlockSizesValue = new KeySizes[1]
			{
				new KeySizes(128, 128, 0)
			};
			LegalKeySizesValue = new KeySizes[1]
			{
				new KeySizes(128, 256, 64)
			};
			LegalTagSizesValue = new KeySizes[1]
			{
				new KeySizes(8, 128, 8)
			};
			KeySizeValue = 256;
			BlockSizeValue = 128;
			FeedbackSizeValue = 128;
			// 128 bits here becomes a 16-byte TagSize in each transform's state.
			SetTagSize(128);
		}

		public override IIncrementalCryptoTransform CreateEncryptor(byte[] key, byte[] iv, byte[] associatedData)
		{
			return new CcmEncryptor(key, iv, associatedData, GetTagSize(),
				FeedbackSizeValue);
		}

		public override IIncrementalCryptoTransform CreateDecryptor(byte[] key, byte[] iv, byte[] associatedData, byte[] tag)
		{
			return new CcmDecryptor(key, iv, associatedData, tag, GetTagSize(),
				FeedbackSizeValue);
		}

		public override void GenerateKey()
		{
			SetKey(CryptoHelpers.GenerateRandomBytes(KeySizeValue / 8));
		}

		public override void GenerateIV()
		{
			// An 11-byte nonce leaves L = 4 length bytes in ProcessCcm.
			SetIV(CryptoHelpers.GenerateRandomBytes(11));
		}

		/// <summary>
		/// Parameters passed to ProcessCcm. TagSize is in bytes and is overwritten by both
		/// constructors; Tag receives the tag on encryption and holds the expected tag on
		/// decryption.
		/// </summary>
		internal class CcmState
		{
			public byte[] Key;
			public byte[] Nonce;
			public int TagSize = 12;
			public byte[] AssociatedData;
			public byte[] Tag;
		}

		internal class CcmEncryptor : EncryptionTransformBase, IIncrementalCryptoTransform, ICryptoTransform, IDisposable
		{
			private ByteBuffer2 buffer = new ByteBuffer2();

			private PdfSigning2.CcmAlgorithm.CcmState state = new PdfSigning2.CcmAlgorithm.CcmState();

			internal CcmEncryptor(byte[] key, byte[] nonce, byte[] associatedData, int tagSize, int feedbackSize) :
				base(nonce, 16, 16, CipherMode.CBC, PaddingMode.None, feedbackSize)
			{
				supportsAead = true;
				bufferData = true;
				deferTransform = true;
				state.Nonce = nonce;
				state.Key = key;
				state.AssociatedData = associatedData;
				// Converts bits to bytes, e.g. 128 to 16.
				state.TagSize = tagSize / 8;
			}

			/// <summary>
			/// Left empty because all encryption happens in TransformFinalBlock.
			/// </summary>
			protected override void
				EncryptBlock()
			{
			}

			/// <summary>
			/// Null until TransformFinalBlock has run.
			/// </summary>
			public byte[] FinishTransform()
			{
				return state.Tag;
			}

			public void SetTransformKey(byte[] tag)
			{
				state.Tag = tag;
			}

			/// <summary>
			/// Only buffers the input and writes nothing to outputBuffer, so output appears only
			/// from the final call.
			/// </summary>
			protected override void TransformAead(byte[] inputBuffer, int inputOffset, int inputCount,
				byte[] outputBuffer, int outputOffset)
			{
				buffer.Append(inputBuffer, inputOffset, inputCount);
			}

			public override byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
			{
				buffer.Append(inputBuffer, inputOffset, inputCount);
				// A tag array of exactly TagSize bytes is needed to pass ProcessCcm's tag check;
				// ProcessCcm writes the tag into it.
				state.Tag = new byte[state.TagSize];
				// Works on the buffer's storage in place over GetLength() bytes, then returns
				// those bytes through ToArray.
				AesCcmEngine.ProcessCcm(state, buffer.GetBuffer(), 0, buffer.GetLength(), encrypt: true);
				return buffer.ToArray();
			}
		}

		internal class CcmDecryptor : DecryptionTransformBase, IIncrementalCryptoTransform, ICryptoTransform, IDisposable
		{
			private ByteBuffer2 buffer = new ByteBuffer2();

			private PdfSigning2.CcmAlgorithm.CcmState state = new PdfSigning2.CcmAlgorithm.CcmState();

			internal CcmDecryptor(byte[] key, byte[] nonce, byte[] associatedData, byte[] tag, int tagSize, int feedbackSize) :
				base(nonce, 16, 16, CipherMode.CBC, PaddingMode.None, feedbackSize)
			{
				supportsAead = true;
				bufferData = true;
				deferTransform = true;
				state.Nonce = nonce;
				state.Key = key;
				state.AssociatedData = associatedData;
				state.TagSize = tagSize / 8;
				// The expected tag's length must equal TagSize, or ProcessCcm throws before
				// decrypting.
				state.Tag = tag;
			}

			protected override void
				DecryptBlock()
			{
			}

			public byte[] FinishTransform()
			{
				return state.Tag;
			}

			public void SetTransformKey(byte[] tag)
			{
				state.Tag = tag;
			}

			protected override void TransformAead(byte[] inputBuffer, int inputOffset, int inputCount,
				byte[] outputBuffer, int outputOffset)
			{
				buffer.Append(inputBuffer, inputOffset, inputCount);
			}

			public override byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
			{
				buffer.Append(inputBuffer, inputOffset, inputCount);
				AesCcmEngine.ProcessCcm(state, buffer.GetBuffer(), 0, inputCount, encrypt: false);
				return buffer.ToArray();
			}
		}
	}
}

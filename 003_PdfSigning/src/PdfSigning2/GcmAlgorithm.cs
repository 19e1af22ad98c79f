/*
 * Configures AES-GCM: 128 to 256-bit keys in 8-bit steps, tags of 96 to 128 bits, a 96-bit default
 * tag and a 12-byte IV. Each transform expands the key into a DigestState at construction and
 * keeps the IV, associated data and tag size, which ProcessAad can replace. Blocks pass through
 * AesGcmEngine.Crypt. Whenever state.rounds is not 2, the engine state is first reset and fed the
 * IV and associated data. The final call produces the tag, which encryption stores and decryption
 * compares with the expected tag.
 */
using System;
using System.Security.Cryptography;

namespace PdfSigning2
{
	internal class GcmAlgorithm : AuthenticatedCipher
	{
		public GcmAlgorithm()
		{
			LegalBlockSizesValue = new KeySizes[1]
			{
				new KeySizes(128, 128, 0)
			};
			LegalKeySizesValue = new KeySizes[1]
			{
				new KeySizes(128, 256, 8)
			};
			LegalTagSizesValue = new KeySizes[1]
			{
				new KeySizes(96, 128, 8)
			};
			KeySizeValue = 256;
			BlockSizeValue = 128;
			FeedbackSizeValue = 128;
			// The tag size is in bits; the transforms divide it by 8.
			SetTagSize(96);
		}

		public override void GenerateKey()
		{
			SetKey(CryptoHelpers.GenerateRandomBytes(KeySizeValue / 8));
		}

		public override void GenerateIV()
		{
			SetIV(CryptoHelpers.GenerateRandomBytes(12));
		}

		public override IIncrementalCryptoTransform CreateEncryptor(byte[] key, byte[] iv, byte[] associatedData)
		{
			return new GcmEncryptor(key, iv, associatedData, GetTagSize(), FeedbackSizeValue);
		}

		public override IIncrementalCryptoTransform CreateDecryptor(byte[] key, byte[] iv, byte[] associatedData, byte[] tag)
		{
			return new GcmDecryptor(key, iv, associatedData, tag, GetTagSize(), FeedbackSizeValue);
		}

		internal class GcmEncryptor : EncryptionTransformBase, IIncrementalCryptoTransform, ICryptoTransform, IDisposable
		{
			private byte[] iv;

			private byte[] associatedData;

			private DigestState state = new DigestState();

			private int tagSize = 96;

			internal GcmEncryptor(byte[] key, byte[] iv, byte[] associatedData, int tagSize, int feedbackSize) :
				base(iv, 16, 16, CipherMode.CBC, PaddingMode.None, feedbackSize)
			{
				supportsAead = true;
				bufferData = true;
				deferTransform = true;
				state.schedule = new uint[64];
				this.iv = iv;
				this.associatedData = associatedData;
				this.tagSize = tagSize;
				// The key schedule goes into state.schedule and ExpandKey's return value into
				// state.position; the second schedule array is discarded.
				state.position = AesEngine.ExpandKey(key, 0, key.Length, state.schedule, new uint[64]);
			}

			public override void ProcessAad(byte[] iv, byte[] associatedData, int tagSize)
			{
				this.iv = iv;
				this.associatedData = associatedData;
				this.tagSize = tagSize;
			}


			protected override void EncryptBlock()
			{
				blockBuffer = EncryptBlocks(blockBuffer);
			}

			protected byte[] EncryptBlocks(byte[] data)
			{
				// Reset, IV and associated data are applied only when state.rounds is not 2;
				// otherwise Crypt continues from the current state.
				if (state.rounds != 2)
				{
					AesGcmEngine.Reset(state);
					AesGcmEngine.ProcessIV(state, iv);
					AesGcmEngine.ProcessAad(state, associatedData);
				}
				byte[] array = new byte[data.Length];
				// The argument order is plaintext then ciphertext, followed by the direction flag.
				AesGcmEngine.Crypt(state, data, array, true);
				return array;
			}

			protected byte[] EncryptFinal(byte[] inputBuffer, int offset, int count)
			{
				if (offset + count > inputBuffer.Length)
				{
					throw new Exception("Offset and length combination goes beyond bounds of array.");
				}
				byte[] array;
				// array and array2 refer to the same copy of the input.
				byte[] array2 = (array = new byte[count]);
				System.Array.Copy(inputBuffer, offset, array, 0, count);
				byte[] array3 = EncryptBlocks(array2);
				// The tag length in bytes, e.g. 96 bits gives 12.
				byte[] array4 = new byte[tagSize / 8];
				AesGcmEngine.GetTag(state, array4);
				// state.block holds the tag so FinishTransform can return it.
				state.block = array4;
				return array3;
			}

			public override byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
			{
				return EncryptFinal(inputBuffer, inputOffset, inputCount);
			}

			public byte[] FinishTransform()
			{
				return state.block;
			}

			/// <summary>
			/// Ignored by the encryptor, which produces its own tag.
			/// </summary>
			public void SetTransformKey(byte[] tag)
			{
			}
		}

		internal class GcmDecryptor : DecryptionTransformBase, IIncrementalCryptoTransform, ICryptoTransform, IDisposable
		{
			private byte[] iv;

			private byte[] associatedData;

			private byte[] tag;

			private DigestState state = new DigestState();

			private int tagSize = 96;

			internal GcmDecryptor(byte[] key, byte[] iv, byte[] associatedData, byte[] tag, int tagSize, int feedbackSize) :
				base(iv, 16, 16, CipherMode.CBC, PaddingMode.None, feedbackSize)
			{
				supportsAead = true;
				bufferData = true;
				deferTransform = true;
				state.schedule = new uint[64];
				this.iv = iv;
				this.associatedData = associatedData;
				this.tag = tag;
				this.tagSize = tagSize;
				state.position = AesEngine.ExpandKey(key, 0, key.Length, state.schedule, new uint[64]);
			}

			public override void ProcessAad(byte[] iv, byte[] associatedData, byte[] tag, int tagSize)
			{
				this.iv = iv;
				this.associatedData = associatedData;
				this.tag = tag;
				this.tagSize = tagSize;
			}


			protected override void DecryptBlock()
			{
				blockBuffer = DecryptBlocks(blockBuffer);
			}

			protected byte[] DecryptBlocks(byte[] data)
			{
				if (state.rounds != 2)
				{
					AesGcmEngine.Reset(state);
					AesGcmEngine.ProcessIV(state, iv);
					AesGcmEngine.ProcessAad(state, associatedData);
				}
				byte[] array = new byte[data.Length];
				// Keeps Crypt's plaintext-then-ciphertext order: array receives the plaintext and
				// data is the ciphertext.
				AesGcmEngine.Crypt(state, array, data, false);
				return array;
			}

			protected byte[] DecryptFinal(byte[] inputBuffer, int offset, int count)
			{
				if (offset + count > inputBuffer.Length)
				{
					throw new Exception("Offset and length combination goes beyond bounds of array.");
				}
				if (tag.Length == 0 && tagSize != 0)
				{
					throw new EngineException("Tag must be specified.");
				}
				string exionMessage = "Failed to decrypt: invalid cipher/tag.";
				// The expected tag must be exactly tagSize / 8 bytes, e.g. 12 for 96 bits.
				if (tagSize / 8 != tag.Length)
				{
					throw new EngineException(2001, exionMessage);
				}
				byte[] array;
				byte[] array2 = new byte[count];
				System.Array.Copy(inputBuffer, offset, array2, 0, count);
				// Decryption runs before the tag check, but the plaintext is returned only if the
				// tags match.
				array = DecryptBlocks(array2);
				byte[] array3 = new byte[tag.Length];
				AesGcmEngine.GetTag(state, array3);
				// ORs the XOR of every byte pair so the comparison does not stop at the first
				// difference.
				int diff = 0;
				for (int i = 0; i < tag.Length; i++)
				{
					diff |= array3[i] ^ tag[i];
				}
				if (diff != 0)
				{
					throw new EngineException(2001, exionMessage);
				}
				return array;
			}

			public override byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
			{
				return DecryptFinal(inputBuffer, inputOffset, inputCount);
			}

			public byte[] FinishTransform()
			{
				// Returns the expected tag that was supplied, not a computed one.
				return tag;
			}

			public void SetTransformKey(byte[] tag)
			{
				this.tag = tag;
			}
		}
	}
}

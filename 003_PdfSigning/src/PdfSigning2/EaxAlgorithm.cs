/*
 * Configures the cipher named Eax with the same legal sizes as CCM and a 96-bit default tag. Its
 * encryptor and decryptor hold an EaxState and pass all cryptographic work to AesOcbEngine: Init
 * at construction or in ProcessAad, ProcessBlocks per block batch, and Finish on the last bytes.
 * Encryption writes the tag into state.tag for FinishTransform. Decryption computes a fresh tag in
 * Finish and compares it with the expected one before returning the data.
 */
using System;
using System.Security.Cryptography;

namespace PdfSigning2
{
	internal class EaxAlgorithm : AuthenticatedCipher
	{
		public EaxAlgorithm()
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
			// 96 bits is the default tag size given to Init through GetTagSize.
			SetTagSize(96);
		}

		public override IIncrementalCryptoTransform CreateEncryptor(byte[] key, byte[] iv, byte[] associatedData)
		{
			return new EaxEncryptor(key, iv, associatedData, GetTagSize(),
				FeedbackSizeValue);
		}

		public override IIncrementalCryptoTransform CreateDecryptor(byte[] key, byte[] iv, byte[] associatedData, byte[] tag)
		{
			return new EaxDecryptor(key, iv, associatedData, tag, GetTagSize(),
				FeedbackSizeValue);
		}

		public override void GenerateKey()
		{
			SetKey(CryptoHelpers.GenerateRandomBytes(KeySizeValue / 8));
		}

		public override void GenerateIV()
		{
			SetIV(CryptoHelpers.GenerateRandomBytes(11));
		}

		/// <summary>
		/// Working state filled and read by AesOcbEngine; the transforms here touch only TagSize
		/// and tag.
		/// </summary>
		internal class EaxState
		{
			public int TagSize = 12;
			public byte[] ctrBlock = new byte[16];
			public bool encrypting = false;
			public byte[] nonce = new byte[24];
			public byte[] tagBlock = new byte[16];
			public byte[] tag;
			public byte[] omegaBlock = new byte[16];
			public byte[] headerBlock = new byte[16];
			public uint[] encKeys;
			public uint[] decKeys;
			public int rounds;
			public byte[] workBlock;
			public ByteBuffer2 accumulator;
			public byte[] associatedData;
			public byte[] cipherBuffer;
			public byte[] counter;
			public byte[] macBuffer;
			public int blockOffset;
			public long aadLength;
			public long dataLength;
		}

		internal class EaxEncryptor : EncryptionTransformBase, IIncrementalCryptoTransform, ICryptoTransform, IDisposable
		{
			/// <summary>
			/// The key is kept so that ProcessAad can call Init again with a new IV and associated
			/// data.
			/// </summary>
			private readonly byte[] key;

			private readonly EaxState state = new EaxState();

			internal EaxEncryptor(byte[] key, byte[] iv, byte[] associatedData, int tagSize, int feedbackSize) :
				base(iv, 16, 16, CipherMode.CBC, PaddingMode.None, feedbackSize)
			{
				supportsAead = true;
				bufferData = true;
				deferTransform = true;
				this.key = key;
				AesOcbEngine.Init(state, true, key, iv, associatedData, tagSize);
			}

			public override void ProcessAad(byte[] iv, byte[] associatedData, int tagSize)
			{
				AesOcbEngine.Init(state, true, key, iv, associatedData, tagSize);
			}

			protected override void EncryptBlock()
			{
			}

			protected override void TransformAead(byte[] inputBuffer, int inputOffset, int inputCount,
				byte[] outputBuffer, int outputOffset)
			{
				// Unlike the CCM transforms, data is processed as it arrives and written to
				// outputBuffer.
				AesOcbEngine.ProcessBlocks(state, inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset);
			}

			public override byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
			{
				// The final input is copied, and the copy is handed to Finish and returned; the
				// tag goes into a fresh state.tag of TagSize bytes.
				byte[] array = new byte[inputCount];
				state.tag = new byte[state.TagSize];
				System.Array.Copy(inputBuffer, inputOffset, array, 0, inputCount);
				AesOcbEngine.Finish(state, array, state.tag);
				return array;
			}

			public byte[] FinishTransform()
			{
				return state.tag;
			}

			/// <summary>
			/// Ignored by the encryptor, which produces its own tag.
			/// </summary>
			public void SetTransformKey(byte[] tag)
			{
			}
		}

		internal class EaxDecryptor : DecryptionTransformBase, IIncrementalCryptoTransform, ICryptoTransform, IDisposable
		{
			private readonly byte[] key;

			private readonly EaxState state = new EaxState();

			internal EaxDecryptor(byte[] key, byte[] iv, byte[] associatedData, byte[] tag, int tagSize, int feedbackSize) :
				base(iv, 16, 16, CipherMode.CBC, PaddingMode.None, feedbackSize)
			{
				supportsAead = true;
				bufferData = true;
				deferTransform = true;
				this.key = key;
				// The expected tag is stored before Init so TransformFinalBlock can check it.
				state.tag = tag;
				AesOcbEngine.Init(state, false, key, iv, associatedData, tagSize);
			}

			public override void ProcessAad(byte[] iv, byte[] associatedData, byte[] tag, int tagSize)
			{
				state.tag = tag;
				AesOcbEngine.Init(state, false, key, iv, associatedData, tagSize);
			}

			protected override void
				DecryptBlock()
			{
			}

			protected override void TransformAead(byte[] inputBuffer, int inputOffset, int inputCount,
				byte[] outputBuffer, int outputOffset)
			{
				AesOcbEngine.ProcessBlocks(state, inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset);
			}

			public override byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
			{
				// An empty tag is rejected when a tag size is set, and a tag whose length differs
				// from TagSize fails with code 2001.
				if (state.tag.Length == 0 && state.TagSize != 0)
				{
					throw new EngineException("Tag must be specified.");
				}
				string exionMessage = "Failed to decrypt: invalid cipher/tag.";
				if (state.TagSize != state.tag.Length)
				{
					throw new EngineException(2001, exionMessage);
				}
				byte[] array = new byte[inputCount];
				byte[] array2 = new byte[state.TagSize];
				System.Array.Copy(inputBuffer, inputOffset, array, 0, inputCount);
				AesOcbEngine.Finish(state, array, array2);
				// diff collects the OR of byte XORs over every tag byte, so the check does not
				// stop early; 0x5A against 0x5B makes it 1 and the call throws.
				int diff = 0;
				for (int i = 0; i < state.TagSize; i++)
				{
					diff |= array2[i] ^ state.tag[i];
				}
				if (diff != 0)
				{
					throw new EngineException(2001, exionMessage);
				}
				// Data is returned only after the tag matched.
				return array;
			}

			public byte[] FinishTransform()
			{
				return state.tag;
			}

			public void SetTransformKey(byte[] tag)
			{
				state.tag = tag;
			}
		}
	}
}

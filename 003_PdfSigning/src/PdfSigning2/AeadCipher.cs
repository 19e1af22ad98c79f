/*
 * Configures an authenticated cipher with a 256-bit key, a 128-bit block and a 128-bit tag, and
 * builds nested encryptor and decryptor transforms that each own a fresh AeadEngine. The initial
 * counter and the legacy flag are copied into the engine when a transform is created, so
 * SetInitialCounter and SetLegacyMode must be called before CreateEncryptor or CreateDecryptor to
 * have any effect. Because the transforms set usesAead, the base TransformBlock hands each call
 * whole to EncryptChunk or DecryptChunk. TransformFinalBlock goes straight to ProcessFinal, and
 * FinishTransform then reads the tag back from the engine.
 */
using System.Security.Cryptography;

namespace PdfSigning2
{
	internal class AeadCipher : AuthenticatedCipher
	{
		public AeadCipher() : base()
		{
			LegalBlockSizesValue = new KeySizes[] { new KeySizes(128, 128, 0) };
			LegalKeySizesValue = new KeySizes[] { new KeySizes(256, 256, 0) };
			// Only a 128-bit tag is legal; the 64-bit step has no effect because the minimum and
			// the maximum are equal.
			LegalTagSizes = new KeySizes[]
				{
					new KeySizes(128, 128, 64)
				};

			KeySizeValue = 256;
            BlockSizeValue = 128;
			FeedbackSizeValue = 128;

            // Legacy mode starts off. Like the counter, which defaults to zero, it is read only
            // when a transform is created.
            legacyMode = false;

			SetTagSizeInBits(128);
		}

		protected bool IsValidNonceSize(int nonceSize)
		{
			// Only 64-bit and 96-bit nonces pass this check; the tag size is checked by the base
			// against LegalTagSizes.
			return (nonceSize == 64 || nonceSize == 96);
		}

		public override void GenerateKey()
		{
			SetKey(CryptoHelpers.GenerateRandomBytes(KeySizeValue / 8));
		}

		public override void GenerateIV()
		{
			// The nonce is 12 bytes, that is 96 bits, which is one of the two sizes
			// IsValidNonceSize accepts.
			SetIV(CryptoHelpers.GenerateRandomBytes(12));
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

		private bool legacyMode;
		public void SetLegacyMode(bool value)
		{
			legacyMode = value;
		}
		public bool GetLegacyMode()
		{
			return legacyMode;
		}

        public override IIncrementalCryptoTransform CreateEncryptor(byte[] key, byte[] nonce, byte[] associatedData)
        {
            return new AeadEncryptor(key, nonce, associatedData, GetTagSizeInBits(), initialCounter, legacyMode);
        }

	    public override IIncrementalCryptoTransform CreateDecryptor(byte[] key, byte[] nonce, byte[] associatedData, byte[] tag)
	    {
	        return new AeadDecryptor(key, nonce, associatedData, tag, initialCounter, legacyMode);
	    }

        internal class AeadEncryptor : EncryptionTransformBase, IIncrementalCryptoTransform
        {
            private AeadEngine engine = new AeadEngine();

            /// <summary>
            /// The base arguments (16-byte blocks, CBC, no padding) only size workBlock and copy
            /// the nonce into iv. With usesAead set, the base mode and padding branches are never
            /// reached.
            /// </summary>
            internal AeadEncryptor(byte[] key, byte[] nonce, byte[] associatedData, int tagSize, long counter, bool legacy) :
                base(nonce, 16, 16, CipherMode.CBC, PaddingMode.None, 16)
            {
                reuseTransform = true;
                multipleBlocks = true;
                usesAead = true;

                // The tag size comes in bits from the outer cipher and no expected tag is
                // supplied; the decryptor passes a tag and false in the same places.
                engine.Initialize(key, nonce, associatedData, null, tagSize, counter, true);
                engine.SetLegacy(legacy);
            }

            public override void ProcessAad(byte[] aad, byte[] buffer, int length)
            {
                engine.Reinitialize(aad, buffer, null, length);
            }

            protected override void EncryptBlock()
            {
                workBlock = engine.EncryptChunk(workBlock);
            }

            // ICryptoTransform methods.

            public override byte[] TransformFinalBlock(byte[] input, int inputOffset, int count)
            {
                return engine.ProcessFinal(input, inputOffset, count);
            }

            // IIncrementalCryptoTransform methods.

            public byte[] FinishTransform()
            {
                return engine.GetAuthTag();
            }

            /// <summary>
            /// An encryptor produces its tag rather than taking one, so supplying a tag always
            /// throws; the decryptor forwards the same call to its engine.
            /// </summary>
            public void SetTransformKey(byte[] value)
            {
                EngineException e = new EngineException("Encrypt cannot set tag.");
                throw e;
            }

        }

        internal class AeadDecryptor : DecryptionTransformBase, IIncrementalCryptoTransform
        {
            private AeadEngine engine = new AeadEngine();

            internal AeadDecryptor(byte[] key, byte[] nonce, byte[] associatedData, byte[] tag, long counter, bool legacy) :
                base(nonce, 16, 16, CipherMode.CBC, PaddingMode.None, 16)
            {
                reuseTransform = true;
                multipleBlocks = true;
                usesAead = true;

                // The expected tag is handed to the engine at construction; SetTransformKey can
                // replace it later through SetAuthTag.
                engine.Initialize(key, nonce, associatedData, tag, 16, counter, false);
                engine.SetLegacy(legacy);
            }

            public override void ProcessAad(byte[] aad, byte[] buffer, byte[] tag, int length)
            {
                engine.Reinitialize(aad, buffer, tag, length);
            }

            protected override void DecryptBlock()
            {
                workBlock = engine.DecryptChunk(workBlock);
            }

            // ICryptoTransform methods.

            public override byte[] TransformFinalBlock(byte[] input, int inputOffset, int count)
            {
                return engine.ProcessFinal(input, inputOffset, count);
            }

            // IIncrementalCryptoTransform methods.

            public byte[] FinishTransform()
            {
                return engine.GetAuthTag();
            }

            public void SetTransformKey(byte[] value)
            {
                engine.SetAuthTag(value);
            }

        }

	}
}

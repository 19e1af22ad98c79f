/*
 * Defines an authenticated cipher with a fixed 256-bit key, a 128-bit block and a default 128-bit
 * tag. It builds paired encryptor and decryptor transforms that each hand their work to a
 * ChaCha20Poly1305Cipher instance. The key, IV, associated data, tag size, length limit and
 * tag-at-end flag are fixed into that cipher when a transform is constructed, so changing the
 * limit or the flag later affects only transforms created afterwards. Both transforms run
 * single-shot, so each block call reaches the cipher whole, and the tag is read back through
 * GetFinal.
 */
using System;
using System.Security.Cryptography;

namespace PdfSigning
{
    #region AES-GCM
    internal class AesGcm : AuthenticatedCipherBase
    {
        private long lengthLimit;
        private bool tagAtEnd;

        public AesGcm()
        {
            LegalBlockSizesValue = new KeySizes[]
            {
                new KeySizes(128, 128, 0)
            };
            LegalKeySizesValue = new KeySizes[]
            {
                new KeySizes(256, 256, 0)
            };
            _ti = new KeySizes[]
            {
                new KeySizes(128, 128, 64)
            };
            KeySizeValue = 256;
            BlockSizeValue = 128;
            FeedbackSizeValue = 128;

            tagAtEnd = false;

            SetTagSizeInBits(128);
        }
        /// <summary>
        /// Only nonce sizes of exactly 64 or 96 are accepted; every other size is rejected.
        /// </summary>
        protected override bool IsValidNonceSize(int size)
        {
            return size == 64 || size == 96;
        }

        public override void GenerateKey()
        {
            // KeySizeValue / 8 gives 32 random bytes for the 256-bit key.
            SetKey(CryptoHelper2.GenerateRandomBytes(KeySizeValue / 8));
        }

        public override void GenerateIV()
        {
            //Use 96 bits for IV
            SetIV(CryptoHelper2.GenerateRandomBytes(12));
        }

        /// <summary>
        /// The limit is copied into each transform when it is created, so it must be set before
        /// CreateEncryptor or CreateDecryptor is called.
        /// </summary>
        public void SetLengthLimit(long limit)
        {
            lengthLimit = limit;
        }

        public long GetLengthLimit()
        {
            return lengthLimit;
        }

        /// <summary>
        /// The flag reaches SetOmitLengthBlock on each new cipher. The constructor sets it to
        /// false.
        /// </summary>
        public void SetTagAtEnd(bool value)
        {
            tagAtEnd = value;
        }

        public bool GetTagAtEnd()
        {
            return tagAtEnd;
        }

        public override IDisposableTransform CreateEncryptor(byte[] key, byte[] iv, byte[] associatedData)
        {
            // The tag size comes from GetTagSizeInBits(), while the decryptor below always passes 16.
            return new GcmEncryptor(key, iv, associatedData, GetTagSizeInBits(), lengthLimit, tagAtEnd);
        }

        /// <summary>
        /// The expected tag can be supplied here, or later through GcmDecryptor.SetFinal.
        /// </summary>
        public override IDisposableTransform CreateDecryptor(byte[] key, byte[] iv, byte[] associatedData, byte[] tag)
        {
            return new GcmDecryptor(key, iv, associatedData, tag, lengthLimit, tagAtEnd);
        }

        internal class GcmEncryptor : EncryptionTransform, IDisposableTransform, ICryptoTransform, IDisposable
        {
            private ChaCha20Poly1305Cipher cipher = new ChaCha20Poly1305Cipher();

            /// <summary>
            /// The mode, padding and block sizes passed to the base are not consulted at run time,
            /// because singleShot is set below.
            /// </summary>
            internal GcmEncryptor(byte[] key, byte[] iv, byte[] associatedData, int tagSize, long lengthLimit, bool tagAtEnd)
                : base(iv, 16, 16, CipherMode.CBC, PaddingMode.None, 16)
            {
                this.canReuseTransform = true;
                this.canTransformMultipleBlocks = true;
                // singleShot sends TransformBlock straight to ProcessSingleBlock. That method
                // resizes workingBlock to the call's length and passes it to EncryptBlock, so the
                // cipher sees each chunk at its true size.
                this.singleShot = true;
                this.cipher.SetupStream(key, iv, associatedData, null, tagSize, lengthLimit, true);
                this.cipher.SetOmitLengthBlock(tagAtEnd);
            }

            public override void UpdateAad(byte[] additionalData, byte[] segment, int length)
            {
                // Reconfigures the existing cipher with new associated data and segment input
                // instead of building a new transform.
                this.cipher.Reinitialize(additionalData, segment, null, length);
            }
            protected override void EncryptBlock()
            {
                this.workingBlock = this.cipher.Encrypt(this.workingBlock);
            }
            public override byte[] TransformFinalBlock(byte[] buff, int offset, int count)
            {
                // Overrides the base version, so no padding is added and the cipher's Finish alone
                // produces the last output.
                return this.cipher.Finish(buff, offset, count);
            }
            public byte[] GetFinal()
            {
                return this.cipher.GetTag();
            }
            public void SetFinal(byte[] tag)
            {
                // An encryptor produces its tag rather than accepting one, so every call fails
                // with PdfException.
                throw new PdfException("Encrypt cannot set tag.");
            }
        }

        internal class GcmDecryptor : DecryptionTransform, IDisposableTransform, ICryptoTransform, IDisposable
        {
            private ChaCha20Poly1305Cipher cipher = new ChaCha20Poly1305Cipher();

            internal GcmDecryptor(byte[] key, byte[] iv, byte[] associatedData, byte[] tag, long lengthLimit, bool tagAtEnd)
                : base(iv, 16, 16, CipherMode.CBC, PaddingMode.None, 16)
            {
                this.canReuseTransform = true;
                this.canTransformMultipleBlocks = true;
                this.singleShot = true;
                this.cipher.SetupStream(key, iv, associatedData, tag, 16, lengthLimit, false);
                this.cipher.SetOmitLengthBlock(tagAtEnd);
            }
            public override void UpdateAad(byte[] additionalData, byte[] tag, byte[] segment, int length)
            {
                this.cipher.Reinitialize(additionalData, tag, segment, length);
            }
            protected override void DecryptBlock()
            {
                this.workingBlock = this.cipher.Decrypt(this.workingBlock);
            }
            public override byte[] TransformFinalBlock(byte[] buff, int offset, int count)
            {
                // The base class's unpadding is bypassed here, and the cipher's Finish handles the
                // final bytes.
                return this.cipher.Finish(buff, offset, count);
            }

            public byte[] GetFinal()
            {
                return this.cipher.GetTag();
            }
            public void SetFinal(byte[] tag)
            {
                // Stores the expected tag in the cipher for the case where it was not known at
                // construction.
                this.cipher.SetTag(tag);
            }
        }
    }
    #endregion
}

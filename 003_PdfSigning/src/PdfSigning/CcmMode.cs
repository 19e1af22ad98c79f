/*
 * Sets up CCM parameters and supplies transforms that collect all input and run the whole CCM pass
 * at once. CcmMode declares 128-bit blocks, 128-, 192- or 256-bit keys and tag sizes from 8 to 128
 * bits in 8-bit steps, defaulting to a 256-bit key and 128-bit tag. CcmEncryptor and CcmDecryptor
 * append every block to a ByteBuffer and call AesCcmCipher.ProcessCcm only in TransformFinalBlock.
 * There, encryption fills the tag read through GetFinal, and decryption checks the tag given to
 * the constructor or SetFinal.
 */
using System.Security.Cryptography;

namespace PdfSigning
{
    internal class CcmMode : AuthenticatedCipherBase
    {
        public CcmMode()
        {
            base.LegalBlockSizesValue = new KeySizes[] { new KeySizes(128, 128, 0) };
            base.LegalKeySizesValue = new KeySizes[] { new KeySizes(128, 256, 64) };
            _ti = new KeySizes[] { new KeySizes(8, 128, 8) };
            base.KeySizeValue = 256; base.BlockSizeValue = 128; base.FeedbackSizeValue = 128;
            SetTagSizeInBits(128);
        }

        public override IDisposableTransform CreateEncryptor(byte[] key, byte[] nonce, byte[] associatedData)
        { return new CcmEncryptor(key, nonce, associatedData, GetTagSizeInBits(), base.FeedbackSizeValue); }

        public override IDisposableTransform CreateDecryptor(byte[] key, byte[] nonce, byte[] associatedData, byte[] tag)
        { return new CcmDecryptor(key, nonce, associatedData, tag, GetTagSizeInBits(), base.FeedbackSizeValue); }

        public override void GenerateKey()
        { this.SetKey(CryptoHelper2.GenerateRandomBytes(base.KeySizeValue / 8)); }

        /// <summary>
        /// An 11-byte nonce leaves 4 bytes for the message length, within ProcessCcm's 7–13 byte
        /// limit.
        /// </summary>
        public override void GenerateIV()
        { this.SetIV(CryptoHelper2.GenerateRandomBytes(11)); }

        internal class CcmState
        {
            public byte[] Key, Nonce, AssociatedData, Tag;
            /// <summary>
            /// A byte count; the transforms replace this default with the tag size in bits divided
            /// by 8, e.g. 128 gives 16.
            /// </summary>
            public int TagSize = 12;
        }
        internal class CcmEncryptor : EncryptionTransform, IDisposableTransform
        {
            private ByteBuffer data = new ByteBuffer();
            private CcmState state = new CcmState();

            internal CcmEncryptor(byte[] key, byte[] nonce, byte[] associatedData, int tagSize, int feedbackSize) : base(nonce, 16, 16, CipherMode.CBC, PaddingMode.None, feedbackSize)
            {
                base.singleShot = true; base.bufferData = true; base.deferTransform = true;
                this.state.Nonce = nonce; this.state.Key = key; this.state.AssociatedData = associatedData; this.state.TagSize = tagSize / 8;
            }

            /// <summary>
            /// Empty because blocks are only collected, never transformed one at a time.
            /// </summary>
            protected override void EncryptBlock() { }

            public byte[] GetFinal()
            { return this.state.Tag; }

            public void SetFinal(byte[] tag)
            { this.state.Tag = tag; }

            protected override void ProcessSingleBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
            { this.data.AppendRange(inputBuffer, inputOffset, inputCount); }

            public override byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
            {
                this.data.AppendRange(inputBuffer, inputOffset, inputCount);
                // A fresh tag array of exactly TagSize bytes is needed, since ProcessCcm rejects
                // any other length and writes the tag into it.
                this.state.Tag = new byte[this.state.TagSize];
                // ProcessCcm works in place on the first Size() bytes of the buffer, and
                // ToByteArray then returns those bytes.
                AesCcmCipher.ProcessCcm(this.state, this.data.GetBuffer(), 0, this.data.Size(), true);
                return this.data.ToByteArray();
            }
        }
        internal class CcmDecryptor : DecryptionTransform, IDisposableTransform
        {
            private ByteBuffer data = new ByteBuffer();
            private CcmState state = new CcmState();

            internal CcmDecryptor(byte[] key, byte[] nonce, byte[] associatedData, byte[] tag, int tagSize, int feedbackSize) : base(nonce, 16, 16, CipherMode.CBC, PaddingMode.None, feedbackSize)
            {
                base.singleShot = true; base.bufferData = true; base.deferTransform = true;
                this.state.Nonce = nonce; this.state.Key = key; this.state.AssociatedData = associatedData; this.state.TagSize = tagSize / 8;
                // The tag must have TagSize bytes by the time TransformFinalBlock runs or
                // ProcessCcm throws; SetFinal can replace it before then.
                this.state.Tag = tag;
            }

            protected override void DecryptBlock() { }

            public byte[] GetFinal()
            { return this.state.Tag; }

            public void SetFinal(byte[] tag)
            { this.state.Tag = tag; }

            protected override void ProcessSingleBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
            { this.data.AppendRange(inputBuffer, inputOffset, inputCount); }

            public override byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
            { 
                this.data.AppendRange(inputBuffer, inputOffset, inputCount); 
                // A tag mismatch surfaces as a CryptographicException from ProcessCcm, and no
                // bytes are returned.
                AesCcmCipher.ProcessCcm(this.state, this.data.GetBuffer(), 0, this.data.Size(), false);
                return this.data.ToByteArray();
            }
        }
    }
}

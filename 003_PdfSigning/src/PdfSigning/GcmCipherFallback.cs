/*
 * Provides an authenticated cipher whose transforms buffer the whole message and run AesGcmCipher
 * over it in one final call. GcmCipherFallback declares 128-bit blocks, keys of 128 to 256 bits in
 * 8-bit steps and tags of 96 to 128 bits, defaulting to a 256-bit key and 96-bit tag. Each
 * transform expands the key once into a CipherState3 and runs Reset, ProcessIV and ProcessAad
 * whenever the state's Rounds is not 2. In its final call it either encrypts and stores the tag,
 * or decrypts and throws PdfException 2001 when the recomputed tag differs.
 */
using System;
using System.Security.Cryptography;

namespace PdfSigning
{
    internal class GcmCipherFallback : AuthenticatedCipherBase
    {
        public GcmCipherFallback()
        {
            base.LegalBlockSizesValue = new KeySizes[] { new KeySizes(128, 128, 0) };
            base.LegalKeySizesValue = new KeySizes[] { new KeySizes(128, 256, 8) };
            _ti = new KeySizes[] { new KeySizes(96, 128, 8) };
            base.KeySizeValue = 256; base.BlockSizeValue = 128; base.FeedbackSizeValue = 128;
            SetTagSizeInBits(96);
        }

        public override void GenerateKey()
        { this.SetKey(CryptoHelper2.GenerateRandomBytes(base.KeySizeValue / 8)); }

        public override void GenerateIV()
        { this.SetIV(CryptoHelper2.GenerateRandomBytes(12)); }

        public override IDisposableTransform CreateEncryptor(byte[] key, byte[] nonce, byte[] associatedData)
        { return new StreamEncryptor(key, nonce, associatedData, base.GetTagSizeInBits(), base.FeedbackSizeValue); }

        public override IDisposableTransform CreateDecryptor(byte[] key, byte[] nonce, byte[] associatedData, byte[] tag)
        { return new IGcmCipherV2(key, nonce, associatedData, tag, base.GetTagSizeInBits(), base.FeedbackSizeValue); }

        internal class StreamEncryptor : EncryptionTransform, IDisposableTransform
        {
            private byte[] nonce, associatedData;
            private CipherState3 state = new CipherState3();
            /// <summary>
            /// Tag size in bits; the tag produced or expected is tagSize / 8 bytes, 12 for the
            /// default 96.
            /// </summary>
            private int tagSize = 96;

            internal StreamEncryptor(byte[] key, byte[] nonce, byte[] associatedData, int tagSize, int feedbackSize) : base(nonce, 16, 16, CipherMode.CBC, PaddingMode.None, feedbackSize)
            {
                base.singleShot = true; base.bufferData = true;
                base.deferTransform = true;
                state.RoundKeys = new uint[64];
                this.nonce = nonce;
                this.associatedData = associatedData;
                this.tagSize = tagSize;
                // ExpandKey fills RoundKeys from the whole key and its return value is stored in
                // BlockIndex; the decryption schedule array is discarded.
                state.BlockIndex = AesCipher.ExpandKey(key, 0, key.Length, state.RoundKeys, new uint[64]);
            }

            public override void UpdateAad(byte[] nonce, byte[] associatedData, int tagSize)
            { this.nonce = nonce; this.associatedData = associatedData; this.tagSize = tagSize; }

            protected override void EncryptBlock()
            { workingBlock = EncryptBlocks(workingBlock); }

            protected byte[] EncryptBlocks(byte[] input)
            {
                // Setup runs when Rounds is not 2: Reset first, then the nonce, then the
                // associated data, all before Crypt.
                if (state.Rounds != 2)
                { AesGcmCipher.Reset(state); AesGcmCipher.ProcessIV(state, nonce); AesGcmCipher.ProcessAad(state, associatedData); }
                byte[] result = new byte[input.Length];
                AesGcmCipher.Crypt(state, input, result, true); return result;
            }

            protected byte[] EncryptFinal(byte[] input, int offset, int count)
            {
                // Range check before copying; an out-of-range request throws a plain Exception.
                if ((offset + count) > input.Length) throw new Exception("Offset and length combination goes beyond bounds of array.");
                byte[] data = new byte[count];
                Array.Copy(input, offset, data, 0, count);
                byte[] result = EncryptBlocks(data);
                byte[] tag = new byte[tagSize / 8];
                // The tag is kept in state.PaddingBytes, which GetFinal returns after this call.
                AesGcmCipher.GetTag(state, tag); state.PaddingBytes = tag;
                return result;
            }

            public override byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
            { return EncryptFinal(inputBuffer, inputOffset, inputCount); }

            public byte[] GetFinal()
            { return state.PaddingBytes; }

            /// <summary>
            /// The encryptor computes its own tag, so a tag passed here is ignored.
            /// </summary>
            public void SetFinal(byte[] tag) { }
        }
        internal class IGcmCipherV2 : DecryptionTransform, IDisposableTransform
        {
            private byte[] nonce, associatedData, tag;
            private CipherState3 state = new CipherState3();
            private int tagSize = 96;

            internal IGcmCipherV2(byte[] key, byte[] nonce, byte[] associatedData, byte[] tag, int tagSize, int feedbackSize) : base(nonce, 16, 16, CipherMode.CBC, PaddingMode.None, feedbackSize)
            {
                base.singleShot = true; base.bufferData = true; base.deferTransform = true;
                state.RoundKeys = new uint[64];
                this.nonce = nonce; this.associatedData = associatedData; this.tag = tag; this.tagSize = tagSize;
                state.BlockIndex = AesCipher.ExpandKey(key, 0, key.Length, state.RoundKeys, new uint[64]);
            }

            public override void UpdateAad(byte[] nonce, byte[] associatedData, byte[] tag, int tagSize)
            { this.nonce = nonce; this.associatedData = associatedData; this.tag = tag; this.tagSize = tagSize; }

            protected override void DecryptBlock()
            { workingBlock = DecryptBlocks(workingBlock); }

            protected byte[] DecryptBlocks(byte[] input)
            {
                if (state.Rounds != 2)
                { AesGcmCipher.Reset(state); AesGcmCipher.ProcessIV(state, nonce); AesGcmCipher.ProcessAad(state, associatedData); }
                byte[] result = new byte[input.Length];
                AesGcmCipher.Crypt(state, result, input, false); return result;
            }

            protected byte[] DecryptFinal(byte[] input, int offset, int count)
            {
                if ((offset + count) > input.Length)
                { throw new Exception("Offset and length combination goes beyond bounds of array."); }
                // An empty tag is rejected unless tagSize is 0, and otherwise the tag must be
                // exactly tagSize / 8 bytes, e.g. 12 for 96 bits.
                if ((tag.Length == 0) && (tagSize != 0))
                { throw new PdfException("Tag must be specified."); }
                string error = "Failed to decrypt: invalid cipher/tag.";
                if (((tagSize / 8) != tag.Length))
                { throw new PdfException(2001, error); }
                byte[] result; byte[] data = new byte[count];
                Array.Copy(input, offset, data, 0, count);
                // The decrypted bytes stay in result and are returned only after the tag check
                // passes.
                result = DecryptBlocks(data);
                //check tag integrity
                byte[] computedTag = new byte[tag.Length];
                AesGcmCipher.GetTag(state, computedTag);
                // Every byte is compared, so the time taken does not show where they differ.
                int diff = 0;
                for (int f = 0; f < tag.Length; f++)
                { diff |= computedTag[f] ^ tag[f]; }
                if (diff != 0) throw new PdfException(2001, error);
                return result;
            }

            public override byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
            { return DecryptFinal(inputBuffer, inputOffset, inputCount); }

            public byte[] GetFinal()
            { return tag; }

            public void SetFinal(byte[] tag)
            { this.tag = tag; }
        }
    }
}

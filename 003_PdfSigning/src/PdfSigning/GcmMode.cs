/*
 * Provides an authenticated cipher whose transforms pass every block through AesOcbCipher
 * functions over a per-transform GcmState. GcmMode declares 128-bit blocks, 128-, 192- or 256-bit
 * keys and tags of 8 to 128 bits in 8-bit steps, defaulting to a 256-bit key and 96-bit tag.
 * GcmEncryptor and GcmDecryptor call AesOcbCipher.Initialize in the constructor and in UpdateAad,
 * send each block to ProcessBlock, and finish with ProcessFinal, which yields the tag. The
 * decryptor compares that tag with the one it was given and throws PdfException 2001 on any
 * difference.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace PdfSigning
{
    internal class GcmMode : AuthenticatedCipherBase
    {
        public GcmMode()
        {
            base.LegalBlockSizesValue = new KeySizes[] { new KeySizes(128, 128, 0) };
            base.LegalKeySizesValue = new KeySizes[] { new KeySizes(128, 256, 64) };
            _ti = new KeySizes[] { new KeySizes(8, 128, 8) };
            base.KeySizeValue = 256; base.BlockSizeValue = 128; base.FeedbackSizeValue = 128;
            SetTagSizeInBits(96);
        }

        public override IDisposableTransform CreateEncryptor(byte[] key, byte[] nonce, byte[] associatedData)
        { return new GcmEncryptor(key, nonce, associatedData, GetTagSizeInBits(), base.FeedbackSizeValue); }

        public override IDisposableTransform CreateDecryptor(byte[] key, byte[] nonce, byte[] associatedData, byte[] tag)
        { return new GcmDecryptor(key, nonce, associatedData, tag, GetTagSizeInBits(), base.FeedbackSizeValue); }

        public override void GenerateKey()
        { this.SetKey(CryptoHelper2.GenerateRandomBytes(base.KeySizeValue / 8)); }

        /// <summary>
        /// Generates an 11-byte nonce.
        /// </summary>
        public override void GenerateIV()
        { this.SetIV(CryptoHelper2.GenerateRandomBytes(11)); }

        /// <summary>
        /// Working values kept by AesOcbCipher between ProcessBlock and ProcessFinal; each
        /// transform owns its own instance.
        /// </summary>
        internal class GcmState
        {
            public bool Initialized;
            public byte[] Tag, Buffer, EncryptedCounter, AuthData, GhashState, Nonce;

            public uint[] HashTable, CounterBlock;
            /// <summary>
            /// NonceLength is 12 by default and sets the length of the tag both transforms produce
            /// and compare.
            /// </summary>
            public int BlockIndex, BlockOffset, NonceLength = 12;
            public long AadLength, DataLength;

            public byte[] HashKey = new byte[16], PreCounter = new byte[24], GhashAccumulator = new byte[16],
                EncryptedJ0 = new byte[16], GhashBlock = new byte[16];
            public ByteBuffer Stream;
        }

        internal class GcmEncryptor : EncryptionTransform, IDisposableTransform
        {
            private readonly byte[] key;
            private readonly GcmState state = new GcmState();

            internal GcmEncryptor(byte[] key, byte[] nonce, byte[] associatedData, int tagSize, int feedbackSize) : base(nonce, 16, 16, CipherMode.CBC, PaddingMode.None, feedbackSize)
            {
                base.singleShot = true; base.bufferData = true;
                base.deferTransform = true;
                // The key is kept so UpdateAad can call Initialize again with a new nonce and
                // associated data.
                this.key = key;
                AesOcbCipher.Initialize(state, true, key, nonce, associatedData, tagSize);
            }

            public override void UpdateAad(byte[] nonce, byte[] associatedData, int tagSize)
            { AesOcbCipher.Initialize(state, true, key, nonce, associatedData, tagSize); }

            protected override void EncryptBlock() { }

            protected override void ProcessSingleBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
            { AesOcbCipher.ProcessBlock(state, inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset); }

            public override byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
            {
                // The tag array is state.NonceLength bytes, and the final input is copied so the
                // caller's buffer is not changed.
                byte[] result = new byte[inputCount]; state.Tag = new byte[state.NonceLength];

                Array.Copy(inputBuffer, inputOffset, result, 0, inputCount);
                AesOcbCipher.ProcessFinal(state, result, state.Tag);
                return result;
            }

            public byte[] GetFinal()
            { return state.Tag; }

            /// <summary>
            /// The encryptor computes its own tag, so SetFinal ignores its argument.
            /// </summary>
            public void SetFinal(byte[] tag) { }
        }
        internal class GcmDecryptor : DecryptionTransform, IDisposableTransform
        {
            private readonly byte[] key;
            private readonly GcmState state = new GcmState();

            internal GcmDecryptor(byte[] key, byte[] nonce, byte[] associatedData, byte[] tag, int tagSize, int feedbackSize) : base(nonce, 16, 16, CipherMode.CBC, PaddingMode.None, feedbackSize)
            {
                base.singleShot = true; base.bufferData = true;
                base.deferTransform = true;
                this.key = key;
                state.Tag = tag;
                AesOcbCipher.Initialize(state, false, key, nonce, associatedData, tagSize);
            }

            public override void UpdateAad(byte[] nonce, byte[] associatedData, byte[] tag, int tagSize)
            { state.Tag = tag; AesOcbCipher.Initialize(state, false, key, nonce, associatedData, tagSize); }

            protected override void DecryptBlock() { }

            protected override void ProcessSingleBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
            { AesOcbCipher.ProcessBlock(state, inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset); }

            public override byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
            {
                // An empty tag is rejected when NonceLength is not 0, and any other length that
                // differs from NonceLength fails with 2001.
                if ((state.Tag.Length == 0) && (state.NonceLength != 0))
                { throw new PdfException("Tag must be specified."); }
                string error = "Failed to decrypt: invalid cipher/tag.";
                if ((state.NonceLength != state.Tag.Length))
                { throw new PdfException(2001, error); }
                byte[] data = new byte[inputCount];
                byte[] computedTag = new byte[state.NonceLength];

                Array.Copy(inputBuffer, inputOffset, data, 0, inputCount);
                AesOcbCipher.ProcessFinal(state, data, computedTag);
                int diff = 0;
                // ORs the XOR of every byte pair, so the loop covers all bytes whatever their
                // position of difference.
                for (int f = 0; f < state.NonceLength; f++)
                { diff |= computedTag[f] ^ state.Tag[f]; }
                if (diff != 0) throw new PdfException(2001, error);
                // Only the final segment is returned here; earlier blocks were already written out
                // by ProcessSingleBlock.
                return data;
            }

            public byte[] GetFinal()
            { return state.Tag; }

            public void SetFinal(byte[] tag)
            { state.Tag = tag; }
        }
    }
}

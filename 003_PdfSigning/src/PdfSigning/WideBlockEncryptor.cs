/*
 * Encrypting counterpart of the wide-block decryptor: a single-shot transform that sends each
 * call's whole input through one ChaCha20Engine Encrypt step.
 */
using System.Security.Cryptography;

namespace PdfSigning
{
    internal class WideBlockEncryptor : EncryptionTransform
    {
        private ChaCha20Engine engine = new ChaCha20Engine();

        internal WideBlockEncryptor(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, long counter)
            : base(iv, 64, 64, mode, padding, 64)
        {
            this.engine.Initialize(key, iv, counter);
            this.singleShot = true;
            this.canReuseTransform = true;
            this.canTransformMultipleBlocks = true;
        }

        /// <summary>
        /// Resets the engine before initialising it again, so the same transform can continue with
        /// a new key, IV and counter.
        /// </summary>
        public void Reinitialize(byte[] key, byte[] iv, long counter)
        {
            this.engine.Reset();
            this.engine.Initialize(key, iv, counter);
        }
        protected override void EncryptBlock()
        {
            this.engine.Encrypt(this.workingBlock);
        }
    }
}

/*
 * Decrypting transform that runs one ChaCha20Engine, set up once from the key, IV and counter.
 * Because it is single-shot, each call's whole input goes to the engine in one Decrypt step.
 */
using System.Security.Cryptography;

namespace PdfSigning
{
    internal class WideBlockDecryptor : DecryptionTransform
    {
        private ChaCha20Engine engine = new ChaCha20Engine();

        internal WideBlockDecryptor(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, long counter)
            : base(iv, 64, 64, mode, padding, 64)
        {
            this.engine.Initialize(key, iv, counter);
            this.singleShot = true;
            this.canReuseTransform = true;
            this.canTransformMultipleBlocks = true;
        }

        protected override void DecryptBlock()
        {
            this.engine.Decrypt(this.workingBlock);
        }
    }
}

/*
 * Decrypts by passing each 64-byte work block through ProcessBytes on a stream object owned by
 * this transform. That stream is initialized once, at construction, from the key, IV, counter,
 * rounds and start block supplied by RoundedCipher.
 */
namespace PdfSigning2
{
    using System.Security.Cryptography;

    internal class RoundedDecryptor : DecryptionTransformBase
    {
        private Salsa20Stream stream = new Salsa20Stream();

        internal RoundedDecryptor(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, ulong counter, int rounds, int startBlock) : base(iv, 0x40, 0x40, mode, padding, 0x40)
        {
            this.stream.Initialize(key, iv, counter, rounds, startBlock);
            this.usesAead = true;
            this.reuseTransform = true;
            this.multipleBlocks = true;
        }

        protected override void DecryptBlock()
        {
            this.stream.ProcessBytes(this.workBlock);
        }
    }
}

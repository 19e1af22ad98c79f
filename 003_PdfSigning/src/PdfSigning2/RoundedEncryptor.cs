/*
 * Encrypts by passing each 64-byte work block through TransformBytes on a stream object owned by
 * this transform. That stream is set up once, at construction, from RoundedCipher's key, IV,
 * counter, rounds and start block.
 */
namespace PdfSigning2
{
    using System.Security.Cryptography;

    internal class RoundedEncryptor : EncryptionTransformBase
    {
        private Salsa20Stream stream = new Salsa20Stream();

        internal RoundedEncryptor(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, ulong counter, int rounds, int startBlock) : base(iv, 0x40, 0x40, mode, padding, 0x40)
        {
            this.stream.Initialize(key, iv, counter, rounds, startBlock);
            this.usesAead = true;
            this.reuseTransform = true;
            this.multipleBlocks = true;
        }

        protected override void EncryptBlock()
        {
            this.stream.TransformBytes(this.workBlock);
        }
    }
}

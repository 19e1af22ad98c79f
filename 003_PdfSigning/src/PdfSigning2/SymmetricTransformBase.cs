namespace PdfSigning2
{
    using System;
    using System.Security.Cryptography;

    /// <summary>
    /// Base of the ISymmetricCipher implementations: a subclass's InitializeCipher chooses the
    /// algorithm and creates the transform, in the direction it was asked for; the calls here run
    /// that transform. For an AEAD transform EncryptInto passes the nonce, tag length and
    /// associated data, and the Final calls append the tag (encrypting) or take it from the end of
    /// the input and check it (decrypting).
    /// </summary>
    internal abstract class SymmetricTransformBase : ISymmetricCipher
    {
        protected SymmetricAlgorithm algorithm;
        protected ICryptoTransform transform;
        protected bool decrypting;
        private byte[] nonce;
        private byte[] associatedData = new byte[0];
        private int tagLength = 16;

        protected SymmetricAlgorithm Algorithm { get { return algorithm; } set { algorithm = value; } }
        protected ICryptoTransform Transform { get { return transform; } set { transform = value; } }        // transform

        public abstract void InitializeCipher(string algorithmName, byte[] key, byte[] iv, bool decrypt, CipherMode mode, PaddingMode padding, string options);

        public byte[] EncryptBlock(byte[] data, int offset, int count, bool final)
        {
            return TransformTrimZeroPadding(data, offset, count, final);
        }

        public byte[] DecryptBlock(byte[] data, int offset, int count, bool final)
        {
            return TransformTrimZeroPadding(data, offset, count, final);
        }

        /// <summary>
        /// Runs count bytes through the transform; with final set the transform's final block
        /// (padding) ends the data. Without it only whole blocks are processed.
        /// </summary>
        public virtual byte[] TransformTrimZeroPadding(byte[] data, int offset, int count, bool final)
        {
            if (final)
                return transform.TransformFinalBlock(data, offset, count);
            byte[] output = new byte[count];
            int written = transform.TransformBlock(data, offset, count, output, 0);
            if (written == count)
                return output;
            byte[] result = new byte[written];
            Array.Copy(output, result, written);
            return result;
        }

        /// <summary>
        /// Gives an AEAD transform its nonce (iv), tag length in bytes and associated data; the
        /// nonce is used from offset 0 whatever its length.
        /// </summary>
        public void EncryptInto(byte[] iv, int tagBytes, byte[] additionalData, bool final)
        {
            nonce = iv;
            tagLength = tagBytes;
            associatedData = additionalData ?? new byte[0];
            if (transform is EncryptionTransformBase)
                ((EncryptionTransformBase)transform).ProcessAad(nonce, associatedData, tagLength * 8);
        }

        public byte[] DecryptFinal(byte[] data, int offset, int count, bool final)
        {
            return TransformAead(data, offset, count);
        }

        public byte[] EncryptFinal(byte[] data, int offset, int count, bool final)
        {
            return TransformAead(data, offset, count);
        }

        private byte[] TransformAead(byte[] data, int offset, int count)
        {
            IIncrementalCryptoTransform aead = transform as IIncrementalCryptoTransform;
            if (aead == null)
                return transform.TransformFinalBlock(data, offset, count);
            if (!decrypting)
            {
                byte[] cipherText = transform.TransformFinalBlock(data, offset, count);
                byte[] tag = aead.FinishTransform();
                byte[] output = new byte[cipherText.Length + tag.Length];
                Array.Copy(cipherText, output, cipherText.Length);
                Array.Copy(tag, 0, output, cipherText.Length, tag.Length);
                return output;
            }
            if (count < tagLength)
                throw new CryptographicException("Invalid data length: the tag is missing.");
            byte[] expected = new byte[tagLength];
            Array.Copy(data, offset + count - tagLength, expected, 0, tagLength);
            if (nonce != null && transform is DecryptionTransformBase)
                ((DecryptionTransformBase)transform).ProcessAad(nonce, associatedData, expected, tagLength * 8);
            aead.SetTransformKey(expected);
            return transform.TransformFinalBlock(data, offset, count - tagLength);
        }
    }
}

namespace PdfSigning2
{
    using System.Security.Cryptography;

    /// <summary>
    /// Base for the AEAD algorithms (GCM, CCM, OCB, ChaCha20-Poly1305, CNG AES-GCM): a tag size in
    /// bits checked against LegalTagSizesValue, associated data and an expected tag that the
    /// two-argument Create methods pass on, and a nonce of any length kept as the IV.
    /// </summary>
    internal abstract class AuthenticatedCipher : ExtendedSymmetricAlgorithm
    {
        protected KeySizes[] LegalTagSizesValue;
        private int tagSize = 128;
        private byte[] associatedData = new byte[0];
        private byte[] tag = new byte[0];

        /// <summary>
        /// The legal tag sizes (LegalTagSizesValue under the name some callers use).
        /// </summary>
        protected KeySizes[] LegalTagSizes
        {
            get { return LegalTagSizesValue; }
            set { LegalTagSizesValue = value; }
        }

        public abstract IIncrementalCryptoTransform CreateEncryptor(byte[] key, byte[] iv, byte[] associatedData);

        public abstract IIncrementalCryptoTransform CreateDecryptor(byte[] key, byte[] iv, byte[] associatedData, byte[] tag);

        public override ICryptoTransform CreateEncryptor(byte[] key, byte[] iv)
        {
            return CreateEncryptor(key, iv, associatedData);
        }

        public override ICryptoTransform CreateDecryptor(byte[] key, byte[] iv)
        {
            return CreateDecryptor(key, iv, associatedData, tag);
        }

        /// <summary>
        /// A tag size is legal when some range of LegalTagSizesValue holds it.
        /// </summary>
        protected virtual bool IsValidTagSize(int bits)
        {
            if (LegalTagSizesValue == null)
                return false;
            foreach (KeySizes sizes in LegalTagSizesValue)
            {
                if (bits == sizes.MinSize || (bits > sizes.MinSize && bits <= sizes.MaxSize && sizes.SkipSize > 0 && (bits - sizes.MinSize) % sizes.SkipSize == 0))
                    return true;
            }
            return false;
        }

        public void SetTagSize(int bits)
        {
            if (!IsValidTagSize(bits))
                throw new CryptographicException("Invalid tag size.");
            tagSize = bits;
        }

        public int GetTagSize()
        {
            return tagSize;
        }

        public void SetTagSizeInBits(int bits) => SetTagSize(bits);
        public int GetTagSizeInBits() => GetTagSize();

        /// <summary>
        /// The nonce is the IV; any length is kept, since AEAD nonces need not be one block.
        /// </summary>
        public override void SetIV(byte[] value)
        {
            IVValue = (byte[])value.Clone();
        }

        public override byte[] GetIV()
        {
            if (IVValue == null)
                GenerateIV();
            return (byte[])IVValue.Clone();
        }

        public override byte[] IV
        {
            get { return GetIV(); }
            set { SetIV(value); }
        }

        public void SetNonce(byte[] nonce) => SetIV(nonce);

        public void SetAssociatedData(byte[] value) { associatedData = value == null ? new byte[0] : (byte[])value.Clone(); }
        public byte[] GetAssociatedData() => (byte[])associatedData.Clone();
        public void SetExpectedTag(byte[] value) { tag = value == null ? new byte[0] : (byte[])value.Clone(); }
        public byte[] GetExpectedTag() => (byte[])tag.Clone();
    }
}

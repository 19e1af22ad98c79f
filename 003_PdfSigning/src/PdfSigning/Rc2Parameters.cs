/*
 * A SEQUENCE of an integer parameter and an octet string. SetKeySize and GetKeySize translate
 * between a key size in bits and the stored integer through a fixed three-entry table: 40 to 160,
 * 64 to 120 and 128 to 58.
 */
namespace PdfSigning
{
    class Rc2Parameters : Asn1Element2
    {
        internal Asn1Integer Rc2Parameters2 = new Asn1Integer();
        internal Asn1OctetString Tail = new Asn1OctetString();
        /// <summary>
        /// Error code shared by SetKeySize and GetKeySize when a size or a stored value is outside
        /// the table.
        /// </summary>
        public const int UnsupportedKeySizeError = 223;

        public Rc2Parameters()
            : base()
        {
            ExpectedTag = 48;
        }

        /// <summary>
        /// Any size other than 40, 64 or 128, such as 56 or 256, throws and leaves the stored value
        /// unchanged.
        /// </summary>
        public void SetKeySize(int keySize)
        {
            switch (keySize)
            {
                case 40:
                    Rc2Parameters2.Value = 160;
                    return;
                case 64:
                    Rc2Parameters2.Value = 120;
                    return;
                case 128:
                    Rc2Parameters2.Value = 58;
                    return;
                default:
                    throw new PdfException(UnsupportedKeySizeError, "Unsupported key size for RC2.");
            }
        }

        /// <summary>
        /// Inverse of SetKeySize; for example, a decoded value of 58 returns 128. Any stored value
        /// outside the table throws.
        /// </summary>
        public int GetKeySize()
        {
            int version;
            if ((version = Rc2Parameters2.Value) == 120)
            {
                return 64;
            }
            if (version == 58)
            {
                return 128;
            }
            if (version != 160)
            {
                throw new PdfException(UnsupportedKeySizeError, "Unsupported key size for RC2.");
            }
            return 40;
        }

        public override void Encode(DerStream output)
        {
            DerStream inner = new DerStream();
            Rc2Parameters2.Encode(inner);
            Tail.Encode(inner);
            inner.SetExplicitTag(ExpectedTag);
            output.WriteEncoded(inner.FinishEncoding());
        }

        protected internal override int DecodeContent(byte[] data, int offset)
        {
            offset = Rc2Parameters2.DecodeFrom(data, offset);
            if (!Rc2Parameters2.IsComplete)
            {
                return offset;
            }
            offset = Tail.DecodeFrom(data, offset);
            if (!Tail.IsComplete)
            {
                return offset;
            }
            offset = DecodeEndOfContents(data, offset);
            return offset;
        }
    }
}

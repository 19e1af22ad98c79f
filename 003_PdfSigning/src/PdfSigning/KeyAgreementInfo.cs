/*
 * A SEQUENCE of an octet string (Salt) and an integer (Iterations), encoded and decoded in that
 * fixed order. Decoding returns the offset reached if either child is incomplete and checks
 * end-of-contents only after both are read.
 */
namespace PdfSigning
{
    class KeyAgreementInfo : Asn1Element2
    {
        internal Asn1OctetString Salt = new Asn1OctetString();
        internal Asn1Integer Iterations = new Asn1Integer();

        public KeyAgreementInfo()
            : base()
        {
            ExpectedTag = 48;
        }

        /// <summary>
        /// Both fields are always written; neither is optional.
        /// </summary>
        public override void Encode(DerStream output)
        {
            DerStream inner = new DerStream();
            Salt.Encode(inner);
            Iterations.Encode(inner);
            inner.SetExplicitTag(ExpectedTag);
            output.WriteEncoded(inner.FinishEncoding());
        }

        protected internal override int DecodeContent(byte[] data, int offset)
        {
            offset = Salt.DecodeFrom(data, offset);
            if (!Salt.IsComplete)
            {
                return offset;
            }
            offset = Iterations.DecodeFrom(data, offset);
            if (!Iterations.IsComplete)
            {
                return offset;
            }
            offset = DecodeEndOfContents(data, offset);
            return offset;
        }
    }
}

/*
 * Maps a DER SEQUENCE (tag 48) that holds an octet string followed by an integer. Encode writes
 * both children into a nested stream and then wraps them with the sequence tag. DecodeContent
 * reads the children in the same order.
 */
namespace PdfSigning
{
    class AlgorithmIdentifierSequence : Asn1Element2
    {
        internal Asn1OctetString Algorithm = new Asn1OctetString();
        internal Asn1Integer Parameters = new Asn1Integer();

        public AlgorithmIdentifierSequence()
            : base()
        {
            ExpectedTag = 48;
        }

        public override void Encode(DerStream output)
        {
            DerStream inner = new DerStream();
            Algorithm.Encode(inner);
            Parameters.Encode(inner);
            inner.SetExplicitTag(ExpectedTag);
            output.WriteEncoded(inner.FinishEncoding());
        }

        /// <summary>
        /// Stops at the first child that is not complete and returns the offset reached so far. The
        /// end-of-contents check therefore runs only after both children have been read.
        /// </summary>
        protected internal override int DecodeContent(byte[] data, int offset)
        {
            offset = Algorithm.DecodeFrom(data, offset);
            if (!Algorithm.IsComplete)
            {
                return offset;
            }
            offset = Parameters.DecodeFrom(data, offset);
            if (!Parameters.IsComplete)
            {
                return offset;
            }
            offset = DecodeEndOfContents(data, offset);
            return offset;
        }
    }
}

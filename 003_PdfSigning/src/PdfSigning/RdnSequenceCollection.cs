/*
 * A SEQUENCE (tag 48) of RdnSequence sets. CreateChild gives the base decoder a new set per
 * element, and Encode writes the sets in list order.
 */
namespace PdfSigning
{
    class RdnSequenceCollection : Asn1Constructed
    {
        public RdnSequenceCollection()
            : base()
        {
            ExpectedTag = 48;
        }

        public override void Encode(DerStream output)
        {
            DerStream inner = new DerStream();
            for (int i = 0; i < Children.Count; i++)
            {
                // A child of any other type raises error 222 before anything reaches output.
                if (!(Children[i] is RdnSequence))
                {
                    throw new PdfException(222, "Type validation error in RDNSequence.");
                }
                (((RdnSequence)(Children[i])).Encode(inner));
            }
            inner.SetExplicitTag(ExpectedTag);
            output.WriteEncoded(inner.FinishEncoding());
        }

        protected internal override Asn1Element2 CreateChild()
        {
            return new RdnSequence();
        }
    }
}

/*
 * A SET (tag 49) of AttributeTypeAndValue children. CreateChild gives the base decoder a new pair
 * per element, and Encode writes the pairs in list order.
 */
namespace PdfSigning
{
    class RdnSequence : Asn1Constructed
    {
        public RdnSequence()
            : base()
        {
            ExpectedTag = 49;
        }

        public override void Encode(DerStream output)
        {
            DerStream inner = new DerStream();
            for (int i = 0; i < Children.Count; i++)
            {
                // A child of any other type raises error 222 before anything reaches output.
                if (!(Children[i] is AttributeTypeAndValue))
                {
                    throw new PdfException(222, "Type validation error in RDNSequence.");
                }
                (((AttributeTypeAndValue)(Children[i])).Encode(inner));
            }
            inner.SetExplicitTag(ExpectedTag);
            output.WriteEncoded(inner.FinishEncoding());
        }

        protected internal override Asn1Element2 CreateChild()
        {
            return new AttributeTypeAndValue();
        }
    }
}

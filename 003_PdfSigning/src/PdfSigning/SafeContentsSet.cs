/*
 * A SEQUENCE (tag 48) of SafeBagEntry children. CreateChild gives the base decoder a new bag per
 * element, and Encode writes the bags in list order.
 */
namespace PdfSigning
{
    class SafeContentsSet : Asn1Constructed
    {
        public SafeContentsSet()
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
                if (!(Children[i] is SafeBagEntry))
                {
                    throw new PdfException(222, "Type validation error in SafeContents.");
                }
                (((SafeBagEntry)(Children[i])).Encode(inner));
            }
            inner.SetExplicitTag(ExpectedTag);
            output.WriteEncoded(inner.FinishEncoding());
        }

        protected internal override Asn1Element2 CreateChild()
        {
            return new SafeBagEntry();
        }
    }
}

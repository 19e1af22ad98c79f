/*
 * A SEQUENCE (tag 48) of ContentInfoDecoder children. CreateChild gives the base decoder a new
 * ContentInfoDecoder per element, and Encode writes the children in list order.
 */
namespace PdfSigning
{
    class ContentInfoSet : Asn1Constructed
    {
        public ContentInfoSet()
            : base()
        {
            ExpectedTag = 48;
        }

        public override void Encode(DerStream output)
        {
            DerStream inner = new DerStream();
            for (int i = 0; i < Children.Count; i++)
            {
                // A child of any other type aborts Encode with error 222 before anything reaches
                // output.
                if (!(Children[i] is ContentInfoDecoder))
                {
                    throw new PdfException(222, "Type validation error in ContentInfos.");
                }
                (((ContentInfoDecoder)(Children[i])).Encode(inner));
            }
            inner.SetExplicitTag(ExpectedTag);
            output.WriteEncoded(inner.FinishEncoding());
        }

        protected internal override Asn1Element2 CreateChild()
        {
            return new ContentInfoDecoder();
        }
    }
}

/*
 * A DER SET (tag 49) of PkcsAttribute children. CreateChild supplies a new PkcsAttribute for each
 * element the base decoder reads, and Encode writes the children in list order inside the set tag.
 */
namespace PdfSigning
{
    class AttributeSet2 : Asn1Constructed
    {
        public AttributeSet2()
            : base()
        {
            ExpectedTag = 49;
        }

        public override void Encode(DerStream output)
        {
            DerStream inner = new DerStream();
            for (int i = 0; i < Children.Count; i++)
            {
                // A child of any other type aborts Encode with error 222. Because the set is built
                // in a separate stream, nothing has been written to output at that point.
                if (!(Children[i] is PkcsAttribute))
                {
                    throw new PdfException(222, "Type validation error in PKCS12AttrSet.");
                }
                (((PkcsAttribute)(Children[i])).Encode(inner));
            }
            inner.SetExplicitTag(ExpectedTag);
            output.WriteEncoded(inner.FinishEncoding());
        }

        protected internal override Asn1Element2 CreateChild()
        {
            return new PkcsAttribute();
        }
    }
}

/*
 * A DER SET (tag 49) of attribute values held as generic Asn1Element2 children. Any element type
 * can therefore be decoded and re-encoded in list order.
 */
namespace PdfSigning
{
    class AttributeValueSet : Asn1Constructed
    {
        public AttributeValueSet()
            : base()
        {
            ExpectedTag = 49;
        }

        public override void Encode(DerStream output)
        {
            DerStream inner = new DerStream();
            for (int i = 0; i < Children.Count; i++)
            {
                // Only a child outside the Asn1Element2 hierarchy fails this check, which raises
                // error 222 before anything reaches output.
                if (!(Children[i] is Asn1Element2))
                {
                    throw new PdfException(222, "Type validation error in SetOfAttributeValues.");
                }
                (((Asn1Element2)(Children[i])).Encode(inner));
            }
            inner.SetExplicitTag(ExpectedTag);
            output.WriteEncoded(inner.FinishEncoding());
        }

        protected internal override Asn1Element2 CreateChild()
        {
            return new Asn1Element2();
        }
    }
}

/*
 * A SEQUENCE of an attribute type OID and a SET of values, decoded in that order, with an early
 * return while either is incomplete.
 */
namespace PdfSigning
{
    class PrivateKeyAttribute : Asn1Element2
    {
        internal AttributeTypeOid Type = new AttributeTypeOid();
        internal AttributeValueSet Values = new AttributeValueSet();

        public PrivateKeyAttribute()
            : base()
        {
            ExpectedTag = 48;
        }

        public override void Encode(DerStream output)
        {
            DerStream inner = new DerStream();
            Type.Encode(inner);
            Values.Encode(inner);
            // Encode never reads ExpectedTag, so changing it does not alter the sequence tag
            // written here.
            inner.SetSequenceTag();
            output.WriteEncoded(inner.FinishEncoding());
        }

        protected internal override int DecodeContent(byte[] data, int offset)
        {
            offset = Type.DecodeFrom(data, offset);
            if (!Type.IsComplete)
            {
                return offset;
            }
            offset = Values.DecodeFrom(data, offset);
            if (!Values.IsComplete)
            {
                return offset;
            }
            offset = DecodeEndOfContents(data, offset);
            return offset;
        }
    }
}

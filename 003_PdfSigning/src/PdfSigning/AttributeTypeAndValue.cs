/*
 * Decodes and encodes a SEQUENCE of an attribute type OID followed by a value of any ASN.1 type.
 * The OID is read first, and decoding returns early while either part is incomplete.
 */
namespace PdfSigning
{
    class AttributeTypeAndValue : Asn1Element2
    {
        internal AttributeTypeOid Type = new AttributeTypeOid();
        internal Asn1Element2 Value = new Asn1Element2();

        public AttributeTypeAndValue()
            : base()
        {
            ExpectedTag = 48;
            // Tag checking is turned off so the value accepts whatever tag follows the OID.
            Value.SetCheckTag(false);
        }

        public override void Encode(DerStream output)
        {
            DerStream inner = new DerStream();
            Type.Encode(inner);
            Value.Encode(inner);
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
            offset = Value.DecodeFrom(data, offset);
            if (!Value.IsComplete)
            {
                return offset;
            }
            // Runs only after the value is fully read, so a partially read value never reaches
            // AdoptTag.
            Value.AdoptTag();
            offset = DecodeEndOfContents(data, offset);
            return offset;
        }
    }
}

/*
 * Plain object identifier used for attribute type fields.
 */
namespace PdfSigning
{
    class AttributeTypeOid : Asn1ObjectIdentifier
    {
        public AttributeTypeOid()
            : base()
        {
        }
    }
}

/*
 * Plain object identifier used as a safe bag's content type.
 */
namespace PdfSigning
{
    class ObjectIdentifierNode : Asn1ObjectIdentifier
    {
        public ObjectIdentifierNode()
            : base()
        {
        }
    }
}

/*
 * Plain object identifier holding the content type of a certificate bag.
 */
namespace PdfSigning
{
    class CertificateTypeOid : Asn1ObjectIdentifier
    {
        public CertificateTypeOid()
            : base()
        {
        }
    }
}

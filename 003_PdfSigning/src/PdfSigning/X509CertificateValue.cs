/*
 * Octet string that CertBagSequence decodes as the content of an X.509 certificate bag.
 */
namespace PdfSigning
{
    class X509CertificateValue : Asn1OctetString
    {
        public X509CertificateValue()
            : base()
        {
        }
    }
}

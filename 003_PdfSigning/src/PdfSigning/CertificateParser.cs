/*
 * Wraps a decoded X.509 certificate together with a KeyStoreEntry holding its subject public key,
 * built either from an already decoded CertificateChoice3 or from DER bytes.
 */
namespace PdfSigning
{
    internal class CertificateParser
    {
        public CertificateChoice3 Certificate;
        public KeyStoreEntry Subject;

        public CertificateParser(CertificateChoice3 certificate)
        {
            this.Certificate = certificate;
            this.Subject = new KeyStoreEntry();
            CertificateBuilder.StorePublicKey(this.Subject, this.Certificate.SequenceOption.TbsCertificate.SubjectPublicKeyInfo);
        }

        public CertificateParser(byte[] data)
        {
            this.Certificate = new CertificateChoice3();
            this.Subject = new KeyStoreEntry();
            this.Certificate.DecodeComplete(data);
            CertificateBuilder.StorePublicKey(this.Subject, this.Certificate.SequenceOption.TbsCertificate.SubjectPublicKeyInfo);
        }

        /// <summary>
        /// Returns the certificate's encoding, or SecurityProviderBase.EmptyBytes when Certificate
        /// has been set to null.
        /// </summary>
        public byte[] GetEncoded()
        {
            if (this.Certificate != null)
            {
                return this.Certificate.GetBytes();
            }

            return SecurityProviderBase.EmptyBytes;
        }
    }
}

/*
 * Reads a PKCS#7 SignedData blob only for its certificates. It collects them, passes the list to
 * CertificateBuilder.OrderCertificateChain, and wraps the last one as Leaf.
 */
namespace PdfSigning
{
    using App.Core;

    internal class Pkcs7Reader
    {
        public CertificateParser Leaf;
        public App.Core.ObjectList Certificates = new App.Core.ObjectList();
        public byte[] Data = SecurityProviderBase.EmptyBytes;
        public void LoadSignedData(byte[] data)
        {
            ContentInfoDecoder decoder = new ContentInfoDecoder();
            decoder.DecodeComplete(data);
            // Any content type other than SignedData is rejected with error 271.
            if (!(decoder.contentTag.Value is SignedDataContent2))
            {
                throw new PdfException(271, "Blob is not a correct PKCS7 structure.");
            }

            SignedDataContent2 signedData = (SignedDataContent2)decoder.contentTag.Value;
            for (int i = 0; i < signedData.CertificateSetTag.ChildCount(); i++)
            {
                this.Certificates.Add(signedData.CertificateSetTag.GetChild(i));
            }

            CertificateBuilder.OrderCertificateChain(this.Certificates);
            this.Data = data;
            // An empty certificate set leaves Leaf null without throwing.
            this.Leaf = this.Certificates.Count == 0 ? null : new CertificateParser((CertificateChoice3)this.Certificates[this.Certificates.Count - 1]);
        }
    }
}

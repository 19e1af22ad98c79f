/*
 * Converts .NET certificates into the SBX509 certificate type and fills in its chain. Each
 * certificate moves across as a PFX export loaded with a null password. BuildChain asks X509Chain
 * for the path and copies each element in order.
 */
using SBX509;
using System.Security.Cryptography.X509Certificates;
using X509ContentType = System.Security.Cryptography.X509Certificates.X509ContentType;

namespace Solrabex.Hsm.Core.Pdf
{
    static class X509CertificateExtensions
    {
        public static TElX509Certificate ToTElX509Certificate(this X509Certificate2 cert)
        {
            TElX509Certificate signingCertificate = new TElX509Certificate();
            signingCertificate.LoadFromBufferPFX(cert.Export(X509ContentType.Pfx), null);
            BuildChain(signingCertificate, cert);
            return signingCertificate;
        }


        public static void BuildChain(this TElX509Certificate certificate, X509Certificate2 cert)
        {
            // With no .NET certificate given, one is loaded from the bytes that the SBX509
            // certificate saves of itself.
            if (cert == null)
            {
                certificate.SaveToBuffer(out var certBuffer);
                cert = X509CertificateLoader.LoadCertificate(certBuffer);
            }

            // Any existing chain is replaced; if Build returns false, the new chain stays empty.
            certificate.Chain = new TElX509CertificateChain();

            using X509Chain chain2 = new X509Chain();
            if (chain2.Build(cert))
            {
                // Elements run from this certificate itself up toward the root, so the chain
                // starts with the signing certificate.
                foreach (X509ChainElement element in chain2.ChainElements)
                {
                    var x509 = new TElX509Certificate();
                    x509.LoadFromBufferPFX(element.Certificate.Export(X509ContentType.Pfx), null);
                    certificate.Chain.Add(x509);
                }
            }
        }
    }
}

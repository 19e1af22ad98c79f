/*
 * Holds the signer certificate, a signature buffer starting as PdfConstants.EmptyBytes, and
 * reason, location, contact and signer name strings that start empty.
 */
using System.Security.Cryptography.X509Certificates;

namespace PdfSigning2
{
    internal class SigningOptions
    {
        public Certificate2 SignerCertificate;

        public byte[] SignatureBuffer = PdfConstants.EmptyBytes;

        public string Reason = "";

        public string Location = "";

        public string ContactInfo = "";

        public string SignerName = "";
    }
}

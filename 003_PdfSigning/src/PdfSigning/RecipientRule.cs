/*
 * Records one recipient's issuer, algorithm and reference, and tests whether a certificate fits
 * that recipient. Matching uses only issuer and algorithm; the stored reference is never compared.
 */
namespace PdfSigning
{
    class RecipientRule : DocumentBase
    {
        private string _issuer = "";
        private string _algorithm = "";
        private string _reference = "";
        public void Configure(string issuer, string algorithm, string reference)
        {
            _issuer = issuer;
            _algorithm = algorithm;
            _reference = reference;
        }

        public bool Matches(Certificate2 certificate)
        {
            return MatchesMessage(_issuer, _algorithm, certificate);
        }

        public static bool MatchesMessage(string issuer, string algorithm, Certificate2 certificate)
        {
            // Evaluated left to right, so a null certificate or one without a private key is
            // rejected before either comparison runs.
            return certificate != null && certificate.HasPrivateKey() && CertificateBuilder.HexStringsEqual(certificate.GetSignatureAlgorithmName(), algorithm) && CertificateBuilder.DnEquals(certificate.GetIssuerIdentifier(), issuer);
        }
    }
}

/*
 * Holds a recipient's issuer and serial number and tests whether a certificate with a stored key
 * has that issuer and a hex-equal serial, which lets RecipientInfo pick the recipient a decryption
 * certificate can open.
 */
namespace PdfSigning2
{
    using App.CertificateStorage;
    using System.IO.Compression;
    using System.Security.Cryptography;
    internal class RecipientMatcher : CloneableBase
    {
        private string _issuer = "";
        private string _serialNumber = "";
        private string _keyId = "";

        public void SetCriteria(string a, string b, string c)
        {
            this._issuer = a;
            this._serialNumber = b;
            this._keyId = c;
        }

        public bool Matches(Certificate2 a)
        {
            return RecipientMatcher.IsMatch(this._issuer, this._serialNumber, a);
        }

        public static bool IsMatch(string a, string b, Certificate2 c)
        {
            return c != null && c.HasStoredKey() && CertificateHelper.HexValuesEqual(c.GetSerialNumber(), b) && CertificateHelper.SameName(c.GetIssuerDn(), a);
        }
    }
}

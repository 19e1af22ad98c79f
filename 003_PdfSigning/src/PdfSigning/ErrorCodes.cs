/*
 * Holds numeric error codes as constants for the PdfException family. The class carries no state
 * and its empty constructor does nothing, so the values are used directly, as in
 * ErrorCodes.EncryptionCertNotFound, or as matching literals such as 10222 and 10280.
 */
using PdfSigning;

namespace PdfSigning
{
    internal class ErrorCodes
    {
        /// <summary>
        /// Every other constant in the class is above this value.
        /// </summary>
        public const int BaseErrorCode = 10000;
        public const int ParseFailure = 10143;
        public const int RecipientMissing = 10191;
        public const int SignerMissing = 10192;
        public const int HashFailure = 10193;
        public const int KeyFailure = 10194;
        public const int DecryptFailure = 10195;
        public const int EncryptFailure = 10196;
        public const int VerifyFailure = 10197;
        public const int CertificateInvalid = 10198;
        public const int EncryptionCertNotFound = 10199;
        public const int SigningCertReadFailed = 10200;
        public const int StoreOpenFailed = 10201;
        public const int CertificateNotFound = 10202;
        /// <summary>
        /// Shares the value 10202 with CertificateNotFound, so comparing a caught code against
        /// either name matches both.
        /// </summary>
        public const int CertificateNotFoundAlt = 10202;
        public const int ChainBuildFailed = 10203;
        public const int ChainInvalid = 10204;
        public const int MessageEmpty = 10220;
        public const int MimeParseFailed = 10221;
        public const int DigitalIdNotFound = 10222;
        public const int SignatureFailed = 10223;
        public const int SignatureVerifyFailed = 10228;
        public const int ContentInvalid = 10432;
        public const int UnsupportedAlgorithm = 10501;
        public const int UnsupportedFormat = 10614;
        /// <summary>
        /// The codes are not declared in numeric order; 10273 to 10276 follow 10614 here, so a
        /// range check must not rely on declaration order.
        /// </summary>
        public const int InvalidSignatureBlob = 10273;
        public const int InvalidEnvelope = 10274;
        public const int InvalidHeader = 10275;
        public const int InvalidBody = 10276;
        public const int CertificateExpired = 10283;
        public const int CertificateRevoked = 10284;
        public const int CryptoProviderFailed = 10279;
        public const int CertCreateFailed = 10280;
        public const int EncryptFailedCode = 10281;
        /// <summary>
        /// CertCreateFailedAlt, EncryptFailedAlt and DecryptFailedAlt repeat the values of
        /// CertCreateFailed, EncryptFailedCode and DecryptFailedCode, so each pair is one code
        /// under two names.
        /// </summary>
        public const int CertCreateFailedAlt = 10280;
        public const int EncryptFailedAlt = 10281;
        public const int DecryptFailedCode = 10282;
        public const int DecryptFailedAlt = 10282;
        public const int ProviderOpenFailed = 10285;
        public const int KeyMissing = 10286;
        public const int ChainTooLong = 10287;
        public const int RevocationCheckFailed = 10288;
        public const int TimeoutError = 10289;

        public ErrorCodes()
        {


        }
    }
}

namespace PdfSigning2
{
    /// <summary>
    /// Several names share one value (10202, 10280, 10281, 10282), so a code alone cannot always
    /// tell these cases apart.
    /// </summary>
    internal class ErrorCodes
    {
        public const int ErrorBase = 10000;
        public const int ErrorInvalidInput = 10143;
        public const int ErrorNotReady = 10191;
        public const int ErrorBusy = 10192;
        public const int ErrorTimeout = 10193;
        public const int ErrorAborted = 10194;
        public const int ErrorAccessDenied = 10195;
        public const int ErrorSignatureInvalid = 10196;
        public const int ErrorInvalidState = 10197;
        public const int ErrorInvalidKey = 10198;
        public const int ErrorCertNotFound = 10199;
        public const int ErrorCertInvalid = 10200;
        public const int ErrorCertExpired = 10201;
        public const int ErrorStoreOpen = 10202;
        public const int ErrorStoreRead = 10202;
        public const int ErrorStoreWrite = 10203;
        public const int ErrorStoreClose = 10204;
        public const int ErrorCryptoFailed = 10220;
        public const int ErrorVerifyFailed = 10221;
        public const int ErrorDigitalIdMissing = 10222;
        public const int ErrorKeyMissing = 10223;
        public const int ErrorRecipientMissing = 10228;
        public const int ErrorMessageEmpty = 10432;
        public const int ErrorMessageInvalid = 10501;
        public const int ErrorContentInvalid = 10614;
        public const int ErrorEncodeFailed = 10273;
        public const int ErrorDecodeFailed = 10274;
        public const int ErrorHashFailed = 10275;
        public const int ErrorCipherFailed = 10276;
        public const int ErrorPolicyMissing = 10283;
        public const int ErrorPolicyInvalid = 10284;
        public const int ErrorCertStoreFailed = 10279;
        public const int ErrorCertEncode = 10280;
        public const int ErrorCertDecode = 10281;
        public const int ErrorCertContext = 10280;
        public const int ErrorCertChain = 10281;
        public const int ErrorCertUsage = 10282;
        public const int ErrorCertRevoked = 10282;
        public const int ErrorSignerMissing = 10285;
        public const int ErrorRecipientInvalid = 10286;
        public const int ErrorAlgorithmUnknown = 10287;
        public const int ErrorAlgorithmInvalid = 10288;
        public const int ErrorLimitExceeded = 10289;
    }
}

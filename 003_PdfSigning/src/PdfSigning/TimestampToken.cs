/*
 * Parses a timestamp token and exposes its signer, certificates and timestamp fields. Parse first
 * verifies the token as a CMS signed message, then reads it a second time as ASN.1 content info to
 * reach the timestamp structure. Signature failures are recorded in the error code and message.
 * Because Reset sets suppressErrors and nothing here clears it, those failures do not stop the
 * parse. Structural read errors and bad timestamp fields always throw with code 827. The getters
 * return empty or zero defaults while no timestamp info has been read.
 */
namespace PdfSigning {
    using System;
    using System.Collections.Generic;
    internal class TimestampToken : DocumentBase
    {
        private bool suppressErrors;
        private int errorCode;
        private EncryptedDataInfo info;
        private IList<Certificate2> certificates = new List<Certificate2>();
        private Certificate2 signerCertificate;
        private string errorMessage = "";
        private byte[] tokenBytes = SecurityProviderBase.EmptyBytes;
        public TimestampToken() => this.Reset();
        public bool IsTokenEmpty() => this.tokenBytes.Length == 0;
        public bool HasTimestampInfo() => this.info != null;
        public int GetErrorCode() => this.errorCode;
        public string GetErrorMessage() => this.errorMessage;
        public void Parse(byte[] token)
        {
            // All results are cleared first, so each call reflects only this token.
            this.info = null;
            this.errorCode = 0;
            this.errorMessage = "";
            this.signerCertificate = null;
            this.certificates.Clear();
            this.tokenBytes = StringUtil.CloneBytes(token);
            var message = new CmsSignedMessage();
            message.SetEventSink(null);
            try
            {
                // The first argument is an empty byte array, so no separate content is supplied to
                // the verification.
                message.VerifySignature(SecurityProviderBase.EmptyBytes, token, false, false, false);
            }
            catch (PdfException ex)
            {
                this.errorCode = ex.GetCode();
                this.errorMessage = PdfException.Describe(ex);
                // With suppression on, execution continues and the signer and certificates are
                // still taken from the message.
                if (!this.suppressErrors)
                {
                    throw;
                }
            }

            var signer = message.GetSignerCertificate();
            if (signer != null)
            {
                this.signerCertificate = signer;
            }

            var matched = message.GetMatchedCertificates();
            // The list was cleared above, so repeated calls do not accumulate certificates.
            StringUtil.AddRange(this.certificates, matched);
            var reader = new Asn1Reader(token);
            var contentInfo = new IndefiniteContentInfo();
            try
            {
                contentInfo.ReadContentInfo(reader);
            }
            catch (PdfException inner)
            {
                // This wrapping happens regardless of suppressErrors.
                throw new PdfException(inner, 827, "Invalid timestamp data. " + inner.GetDetail());
            }

            // Without signed data or timestamp info, info stays null and Parse returns without
            // error.
            if (contentInfo.SignedPayload != null)
            {
                var signedData = contentInfo.SignedPayload;
                if (signedData.EncapContent.TimestampInfo != null)
                {
                    this.info = signedData.EncapContent.TimestampInfo;
                    // info is assigned before these checks, so after either throw HasTimestampInfo
                    // still returns true.
                    if (this.info.Version != 1)
                    {
                        throw new PdfException(827, "Invalid timestamp version.");
                    }

                    if (this.info.ContentType.Length == 0)
                    {
                        throw new PdfException(827, "Invalid timestamp Policy Id.");
                    }
                }
            }
        }

        public string GetPolicyName()
        {
            if (this.info != null)
            {
                return AlgorithmNameNormalizer.GetName(this.info.Algorithm.AlgorithmId.Oid);
            }

            return "";
        }

        public Certificate2 GetSignerCertificate() => this.signerCertificate;
        public IList<Certificate2> GetCertificates() => this.certificates;
        public byte[] GetTokenBytes() => this.tokenBytes;
        public byte[] GetHashBytes()
        {
            if (this.info != null)
            {
                return this.info.Algorithm.HashValue;
            }

            return SecurityProviderBase.EmptyBytes;
        }

        public byte[] GetSerialBytes()
        {
            if (this.info != null)
            {
                return this.info.EncryptedKey;
            }

            return SecurityProviderBase.EmptyBytes;
        }

        public Asn1Time GetHashAlgorithm()
        {
            if (this.info != null)
            {
                // Parses the KeyLabel field as an ASN.1 time, and returns null when no info was
                // read.
                return PdfUtil.ParseAsn1Time(this.info.KeyLabel, false);
            }

            return null;
        }

        public string GetPolicyId()
        {
            if (this.info != null && this.info.ExtraAttributes != null)
            {
                return this.info.ExtraAttributes.Value;
            }

            return "";
        }

        public long GetAccuracyMicros()
        {
            if (this.info != null && this.info.Options != null)
            {
                // Each part counts only when positive; for example, Seconds 1, Millis 500 and
                // Micros 0 give 1,000,000 + 500,000 = 1,500,000.
                long total = 0;
                if (this.info.Options.Seconds > 0)
                {
                    total += this.info.Options.Seconds * 1000000L;
                }

                if (this.info.Options.Millis > 0)
                {
                    total += this.info.Options.Millis * 1000L;
                }

                if (this.info.Options.Micros > 0)
                {
                    total += this.info.Options.Micros;
                }

                return total;
            }

            return 0;
        }

        public void Reset()
        {
            this.info = null;
            this.errorCode = 0;
            this.errorMessage = "";
            this.signerCertificate = null;
            // Errors from signature verification are suppressed by default.
            this.suppressErrors = true;
            this.certificates.Clear();
            this.tokenBytes = SecurityProviderBase.EmptyBytes;
        }
    }
}

/*
 * Holds a flat snapshot of one OCSP item, taken either from a single request or from a response.
 * Each load method clears the other source and sets the kind: 0 for a request, 1 for a response.
 * It then stores the raw encoding and fills three strings, a name and two formatted dates. The
 * setters let callers overwrite any of these afterwards without touching the stored source object.
 */
namespace PdfSigning {
    internal class SignatureDataSource : DocumentBase
    {
        /// <summary>
        /// Also 0 by default, so a fresh instance reads like one loaded from a request; the setter
        /// accepts any value.
        /// </summary>
        private int sourceKind;
        private OcspSingleRequest signatureRecord;
        private OcspResponse signatureEntry;
        private byte[] content = SecurityProviderBase.EmptyBytes;
        private string encodedDigest = "";
        private string encodedChain = "";
        private string encodedCertificate = "";
        public SignatureDataSource() => this.sourceKind = 0;
        public void LoadFromRecord(OcspSingleRequest record)
        {
            this.signatureRecord = record;
            this.signatureEntry = null;
            this.sourceKind = 0;
            this.content = StringUtil.CloneBytes(record.RawEncoding);
            // For a request, the digest string holds the normalized issuer name, and the
            // certificate and chain strings hold the ValidFrom and ValidTo dates.
            this.encodedDigest = CertificateBuilder.NormalizeDistinguishedName(record.CertId.IssuerName.Format(false, false));
            this.encodedCertificate = PdfUtil.FormatDate(record.CertId.ValidFrom);
            this.encodedChain = PdfUtil.FormatDate(record.CertId.ValidTo);
        }

        public void LoadFromEntry(OcspResponse response)
        {
            this.signatureEntry = response;
            this.signatureRecord = null;
            this.sourceKind = 1;
            this.content = StringUtil.CloneBytes(response.RawEncoding);
            // All three strings start empty, so a response without ResponseBytes leaves them
            // empty.
            this.encodedDigest = "";
            this.encodedCertificate = "";
            this.encodedChain = "";
            if (response.ResponseBytes != null)
            {
                // The responder name is preferred; when it is absent, the key hash is stored as
                // hex instead.
                if (response.ResponseBytes.Response.TbsData.ResponderName != null)
                {
                    this.encodedDigest = CertificateBuilder.NormalizeDistinguishedName(response.ResponseBytes.Response.TbsData.ResponderName.Format(false, false));
                }
                else
                {
                    this.encodedDigest = StringUtil.ToHexString(response.ResponseBytes.Response.TbsData.ResponderKeyHash);
                }

                var responses = response.ResponseBytes.Response.TbsData.Responses;
                if (responses.Count > 0)
                {
                    // Only the first single response is used, and a missing or empty NextUpdate
                    // leaves the chain string empty.
                    var single = responses[0];
                    this.encodedCertificate = PdfUtil.FormatDate(PdfUtil.ParseAsn1Time(single.ThisUpdate, false));
                    if (single.NextUpdate != null && single.NextUpdate.Length > 0)
                    {
                        this.encodedChain = PdfUtil.FormatDate(PdfUtil.ParseAsn1Time(single.NextUpdate, false));
                    }
                }
                else
                {
                    // With no single responses, ProducedAt is stored as given, not parsed and
                    // reformatted like the other dates.
                    this.encodedCertificate = response.ResponseBytes.Response.TbsData.ProducedAt;
                }
            }
        }

        public byte[] GetContent() => this.content;
        public void SetContent(byte[] value)
        {
            // Stores the caller's array itself, whereas SetContentRange goes through CopyBytes.
            this.content = value;
        }

        public void SetContentRange(byte[] content, int offset, int length)
        {
            this.content = StringUtil.CopyBytes(content, offset, length);
        }

        public string GetEncodedDigest() => this.encodedDigest;
        public void SetEncodedDigest(string value)
        {
            this.encodedDigest = value;
        }

        public string GetEncodedChain() => this.encodedChain;
        public void SetEncodedChain(string value)
        {
            this.encodedChain = value;
        }

        public string GetEncodedCertificate() => this.encodedCertificate;
        public void SetEncodedCertificate(string value)
        {
            this.encodedCertificate = value;
        }

        public int GetSourceKind() => this.sourceKind;
        public void SetSourceKind(int value)
        {
            this.sourceKind = value;
        }

        public OcspSingleRequest GetSignatureRecord() => this.signatureRecord;
        public OcspResponse GetSignatureEntry() => this.signatureEntry;
    }
}

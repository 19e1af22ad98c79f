/*
 * Signs PDF documents and verifies existing signatures. It handles CMS signatures, RFC 3161
 * document timestamps and a pkcs7 pad format that only feeds the context digest, and it keeps the
 * catalog's DSS dictionary of certificates, CRLs and OCSP responses. When reading,
 * WriteRevisionAsync decodes the signature Contents into CmsBuilder, picks a profile from the
 * SubFilter and loads the DSS, and VerifyKeyAsync then checks caller-supplied bytes against that
 * signature. When signing, ReadKeyLengthAsync sizes the placeholder, the dictionary writers emit
 * SubFilter and developer extensions, SignAsync produces the bytes, and ProcessFlagsAsync writes
 * new validation data to the DSS. Chain results gather in collectedValidationData, which these
 * steps share and CollectCertificatesAsync rebuilds.
 */
using System;
using System.Collections.Generic;

namespace PdfSigning
{
    /// <summary>
    /// Its state comes from WriteRevisionAsync for an existing signature, or from the public fields
    /// before signing. ClearDecryptedCache puts every option back to its default.
    /// </summary>
    internal class PdfSignatureHandler : EncryptionHandler, ITextEvents
    {
        /// <summary>
        /// Bit values tested against Flags. GetDefaultFlags combines 0x0001, 0x0004 and 0x0080, so
        /// the SHA-256 signing-certificate attribute, revocation embedding and compressed DSS
        /// streams are on by default.
        /// </summary>
        public const int FlagSha256Digest = 0x0001;
        public const int FlagIncludeAllDss = 0x0002;
        public const int FlagValidationInfo = 0x0004;
        public const int FlagEmbedDss = 0x0008;
        public const int FlagIncludeVri = 0x0010;
        /// <summary>
        /// OverheadPerItem (32) and EstimatePadding (64) share the flag numbering but serve as byte
        /// counts in the size estimates. VerifyKeyAsync also tests EstimatePadding as a bit of
        /// Flags.
        /// </summary>
        public const int OverheadPerItem = 0x0020;
        public const int EstimatePadding = 0x0040;
        public const int FlagEmbedCertificates = 0x0080;
        public const int FlagPadesBasic = 0x0100;
        public const int FlagPdfA = 0x0200;
        /// <summary>
        /// Values for ExtensionLevel. Zero makes LoadTrailerAsync and SaveDictionaryAsync return
        /// before they touch the catalog's Extensions dictionary.
        /// </summary>
        public const int ExtensionLevelZero = 0;
        public const int ExtensionLevelOne = 1;
        public const int ExtensionLevelTwo = 2;
        public const int ExtensionLevelThree = 3;
        public const int ExtensionLevelFour = 4;
        /// <summary>
        /// When true, a failed chain validation in ValidateChainAsync is logged through
        /// NotifyMessage instead of thrown. It also turns errors while embedding document-timestamp
        /// validation data into warnings.
        /// </summary>
        public bool IgnoreChainErrors;
        /// <summary>
        /// Outcome of the last VerifyKeyAsync call. It is reset to casvUnknown at the start of each
        /// call and set on every return path.
        /// </summary>
        public SignatureValidity ValidationResult;
        /// <summary>
        /// Set to true by WriteRevisionAsync only for the adbe.pkcs7.sha1 SubFilter. VerifyKeyAsync
        /// passes its negation as the strict-hash argument.
        /// </summary>
        public bool UseSha1Digest;
        public int Flags;
        /// <summary>
        /// Date parsed from the VRI entry's TU text. LoadDssAsync fills it only when that entry has
        /// no TS stream and clears it on every call.
        /// </summary>
        public Asn1Time TimestampPolicy;
        /// <summary>
        /// Timestamp parsed from the VRI entry's TS stream by LoadDssAsync.
        /// CollectCertificatesAsync validates its signer, and HasValidTimestampToken checks it
        /// against CmsBuilder.
        /// </summary>
        public TimestampToken TimestampToken;
        /// <summary>
        /// Revocation data read from this signature's VRI entry. It stays null until LoadDssAsync
        /// finds an entry, and ValidateChainAsync offers it to every validation.
        /// </summary>
        public RevocationInfo ValidationInfo;
        public int ExtensionLevel;
        /// <summary>
        /// Mode 0 empties the CMS list of matched certificates, mode 2 adds all of Certificates,
        /// and any other value (default 1) leaves the CMS as built. EstimateChainSize follows the
        /// same three cases.
        /// </summary>
        public int CertInclusionMode;
        /// <summary>
        /// When true and collectedValidationData already holds data, SignAsync reuses that data
        /// instead of clearing and collecting it again.
        /// </summary>
        public bool OmitEmptyDss;
        /// <summary>
        /// Together with EmbedValidationInfo, this makes both timestamp paths validate the TSA
        /// chain and embed its data. It also enlarges the reserved size in ReadKeyLengthAsync.
        /// </summary>
        public bool EmbedTimestamp;
        /// <summary>
        /// When true, TSP failures while timestamping a CMS signature are swallowed and the
        /// signature is encoded without the timestamp. In the document-timestamp path it only
        /// relaxes the validation-data step.
        /// </summary>
        public bool ContinueOnTspError;
        /// <summary>
        /// Identifier looked up by AddKnownSignaturePolicy. It is consulted only when Reason,
        /// Location and SignatureBuffer are all empty.
        /// </summary>
        public string PolicyIdentifier;
        /// <summary>
        /// Holds the CMS decoded from an existing signature's Contents. VRI keys, signer lookup and
        /// verification all read from it, while SignAsync builds a separate message for each new
        /// signature.
        /// </summary>
        public CmsSignedMessage CmsBuilder = new CmsSignedMessage();
        /// <summary>
        /// Chooses between basic, enhanced and document-timestamp handling in every method.
        /// WriteRevisionAsync derives it from the SubFilter, and the dictionary writers map it back
        /// to one.
        /// </summary>
        public PastLevel SignatureProfile = PastLevel.pastEnhanced;
        /// <summary>
        /// Extra certificates and revocation data supplied for the signer. The estimates count
        /// them, SignAsync embeds them and CollectNewValidationData offers them to the DSS, but
        /// CollectCertificatesAsync never clears them.
        /// </summary>
        public RevocationInfo SignerCertificates = new RevocationInfo();
        /// <summary>
        /// Chain certificates, CRLs and OCSP responses gathered by ValidateChainAsync.
        /// CollectCertificatesAsync rebuilds the set, and the size estimate, the CMS builder and
        /// the VRI writer all read it.
        /// </summary>
        private RevocationInfo collectedValidationData = new RevocationInfo();
        /// <summary>
        /// Adobe revocation info, timestamp certificates and CMS certificates read from the
        /// existing signature. ValidateChainAsync offers it to the validator as known revocation
        /// data.
        /// </summary>
        public RevocationInfo CertificateChain = new RevocationInfo();
        /// <summary>
        /// When false, the CollectCertificatesAsync steps are skipped, so chain data comes only
        /// from what is already in collectedValidationData or from EstimateChainSize.
        /// </summary>
        public bool EmbedValidationInfo = true;
        /// <summary>
        /// When non-empty, ValidateChainAsync parses it as a PDF date and uses the result as the
        /// chain validation time.
        /// </summary>
        public string SignaturePolicy = "";
        /// <summary>
        /// Filled by ParseDocumentTimestamp from a document timestamp's Contents. VerifyKeyAsync
        /// compares its hash bytes and error text.
        /// </summary>
        public TimestampToken ParsedTimestamp = new TimestampToken();
        public string Reason = "";
        public string Location = "";
        /// <summary>
        /// Passed with Reason and Location to AddSignaturePolicy. A non-empty value in any of the
        /// three takes precedence over PolicyIdentifier.
        /// </summary>
        public byte[] SignatureBuffer = SecurityProviderBase.EmptyBytes;
        /// <summary>
        /// Comma-separated commitment type names, parsed by AddCommitmentTypes.
        /// </summary>
        public string CommitmentTypes = "";
        /// <summary>
        /// Signature timestamps read from the existing CMS. CollectCertificatesAsync validates each
        /// signer, and GetSignerInfoCount reports how many there are.
        /// </summary>
        private List<TimestampToken> signatureTimestamps = new List<TimestampToken>();
        /// <summary>
        /// Defaults are applied through ClearDecryptedCache, so a new handler and a reset one start
        /// from the same state.
        /// </summary>
        public PdfSignatureHandler() : base(6)
        {
            ClearDecryptedCache();
        }
        /// <summary>
        /// Besides the base wiring, the three always-present RevocationInfo sets get the callbacks
        /// as their logger, and CmsBuilder reports events back to this handler. ValidationInfo gets
        /// its logger when LoadDssAsync creates it.
        /// </summary>
        public override void SetCallbacks(IFieldAccess a)
        {
            base.SetCallbacks(a);
            CertificateChain.SetLogger(a);
            SignerCertificates.SetLogger(a);
            collectedValidationData.SetLogger(a);
            CmsBuilder.SetEventSink(this);
        }
        /// <summary>
        /// Returns every option and collection to its default, including the TSP client and
        /// profile. Callers can then reuse the handler for another signature.
        /// </summary>
        public override void ClearDecryptedCache()
        {
            base.ClearDecryptedCache();
            SignatureProfile = PastLevel.pastEnhanced;
            CertInclusionMode = 1;
            CertificateChain.Clear();
            SignerCertificates.Clear();
            collectedValidationData.Clear();
            signatureTimestamps.Clear();
            EmbedValidationInfo = true;
            IgnoreChainErrors = false;
            // The builder is reset and then registered again with this handler as its event sink,
            // as in SetCallbacks.
            CmsBuilder.Reset();
            CmsBuilder.SetEventSink(this);
            SignaturePolicy = "";
            SignatureBuffer = SecurityProviderBase.EmptyBytes;
            ParsedTimestamp.Reset();
            // An existing ValidationInfo is emptied before the reference is dropped. LoadDssAsync
            // creates a new one when a VRI entry is found.
            if (ValidationInfo != null) ValidationInfo.Clear();
            ValidationInfo = null;
            timestampClient = null;
            timestampClientEnabled = false;
            TimestampPolicy = null;
            this.TimestampToken = null;
            Reason = "";
            Location = "";
            PolicyIdentifier = null;
            CommitmentTypes = "";
            ValidationResult = SignatureValidity.casvUnknown;
            UseSha1Digest = false;
            // Flags returns to 0x85. See GetDefaultFlags.
            Flags = GetDefaultFlags();
            EmbedTimestamp = false;
            OmitEmptyDss = false;
            ContinueOnTspError = false;
            signatureFormat = PadScheme.none;
            SignatureType = 1;
        }
        /// <summary>
        /// The transport and its enabled flag change together only in SetTimestampClient and
        /// ClearDecryptedCache. Every TSP use tests timestampClientEnabled rather than the
        /// transport itself.
        /// </summary>
        private RequestTransport timestampClient;
        private bool timestampClientEnabled;
        /// <summary>
        /// With none, SignAsync may add a signature timestamp after signing. With pkcs7, SignAsync
        /// only updates the context digest and ReadKeyLengthAsync reserves a fixed size.
        /// </summary>
        private PadScheme signatureFormat;
        public bool HasTimestampClient() { return timestampClientEnabled; }
        public RequestTransport GetTimestampClient() { return timestampClient; }
        /// <summary>
        /// Passing null disables timestamping. Any other transport enables it for both the
        /// document-timestamp and signature-timestamp paths.
        /// </summary>
        public void SetTimestampClient(RequestTransport a)
        {
            if (a == null)
            {
                this.timestampClient = null;
                this.timestampClientEnabled = false;
                return;
            }
            this.timestampClient = a;
            this.timestampClientEnabled = true;
        }
        /// <summary>
        /// For CMS signatures (SignatureType 1) the signer certificate comes from CmsBuilder. If
        /// parsing fails, code 828 is reported and the base lookup is used instead of throwing.
        /// </summary>
        public override Certificate2 GetFirstCertificate()
        {
            if (this.SignatureType == 1)
            {
                try
                {
                    return this.CmsBuilder.GetSignerCertificate();
                }
                catch (PdfException)
                {
                    this.NotifyCode(828, "Failed to parse signer certificate from CMS.");
                }
            }
            return base.GetFirstCertificate();
        }
        /// <summary>
        /// Only the adbe.x509.rsa_sha1 SubFilter uses the base contents. Every other SubFilter
        /// returns the decoded CMS content.
        /// </summary>
        public override byte[] GetContents()
        {
            if (this.SubFilterName.Equals("adbe.x509.rsa_sha1"))
                return base.GetContents();
            return this.CmsBuilder.GetContent();
        }
        /// <summary>
        /// Counts the signature timestamps collected from the CMS by WriteRevisionAsync, not the
        /// CMS signer infos.
        /// </summary>
        public int GetSignerInfoCount()
        {
            return signatureTimestamps.Count;
        }
        public void SetSignatureFormat(PadScheme a)
        {
            this.signatureFormat = a;
        }
        public PadScheme GetSignatureFormat()
        {
            return this.signatureFormat;
        }
        /// <summary>
        /// False when the DSS had no TS token or the CMS has no signer. Otherwise CmsBuilder
        /// decides whether the token matches.
        /// </summary>
        public bool HasValidTimestampToken()
        {
            if ((this.TimestampToken != null) && (this.CmsBuilder.GetSignerCount() >= 1))
                return this.CmsBuilder.VerifyTimestamp(this.TimestampToken);
            return false;
        }
        /// <summary>
        /// Runs after signing. It reloads the DSS, optionally rebuilds the chain data, keeps only
        /// items the document's DSS lacks, and writes them. a[0] reports whether
        /// MergeValidationDataAsync changed anything, and it starts false.
        /// </summary>
        public override async System.Threading.Tasks.Task ProcessFlagsAsync(bool[] a)
        {
            this.Reader = this.Context.Document;
            a[0] = false;
            await this.Context.WriteObjectTableAsync();
            // LoadDssAsync resets TimestampToken and ValidationInfo from the current DSS before
            // CollectCertificatesAsync reads them.
            await this.LoadDssAsync();
            if (this.EmbedValidationInfo)
            {
                // CollectCertificatesAsync clears collectedValidationData first, so with
                // EmbedValidationInfo false the data gathered during SignAsync is kept as is.
                await this.CollectCertificatesAsync(this.Resolver);
            }
            RevocationInfo newData = new RevocationInfo();
            newData.SetLogger(this.Callbacks);
            // newData decides what is appended to the DSS arrays. collectedValidationData decides
            // which of those items the VRI entry also references.
            this.CollectNewValidationData(newData);
            if (await this.MergeValidationDataAsync(newData, this.collectedValidationData))
            {
                a[0] = true;
            }
        }
        /// <summary>
        /// Estimates the byte size reserved for the signature Contents. Document timestamps take
        /// 8192 bytes, plus 12288 with EmbedTimestamp (20480 in all). The pkcs7 format takes 16384,
        /// plus 16380 with FlagValidationInfo (32764). CMS signatures start at 192 and add
        /// revocation data, the chain, padding, issuer and serial, signature value and TSP room.
        /// </summary>
        public override async System.Threading.Tasks.Task<int> ReadKeyLengthAsync()
        {
            bool includeRevocation = (this.Flags & FlagValidationInfo) != 0;
            bool embedDss = (this.Flags & FlagEmbedDss) != 0;
            int size;
            if (this.SignatureProfile == PastLevel.pastDocumentTimestamp)
            {
                size = 8192;
                if (this.EmbedTimestamp)
                    size += 12288;
                return size;
            }
            if (this.signatureFormat == PadScheme.pkcs7)
            {
                size = 16384;
                if (includeRevocation)
                    size += 16380;
                return size;
            }
            // Collecting fresh data makes the estimate match what SignAsync will embed. With
            // EmbedValidationInfo false the set stays empty until EstimateChainSize fills it with
            // a built chain.
            this.collectedValidationData.Clear();
            if (this.EmbedValidationInfo)
            {
                await this.CollectCertificatesAsync(this.Resolver);
            }
            size = 192;
            // The enhanced profile honours both flags. The basic profile always counts revocation
            // data once and never counts DSS copies.
            if (this.SignatureProfile == PastLevel.pastEnhanced)
            {
                size += this.EstimateRevocationSize(this.collectedValidationData, embedDss, includeRevocation);
                size += this.EstimateRevocationSize(this.SignerCertificates, embedDss, includeRevocation);
            }
            else if (this.SignatureProfile == PastLevel.pastBasic)
            {
                size += this.EstimateRevocationSize(this.collectedValidationData, false, true);
                size += this.EstimateRevocationSize(this.SignerCertificates, false, true);
            }
            size += this.EstimateChainSize();
            size += EstimatePadding;
            SignedCertificate certificate = new SignedCertificate();
            // The signer certificate is decoded again so its issuer name and serial number can be
            // measured, since the CMS signer information repeats them.
            Asn1Reader reader = new Asn1Reader(this.Resolver.GetEncodedData());
            certificate.Read(reader);
            Asn1Writer writer = new Asn1Writer();
            certificate.TbsCertificate.Issuer.WriteSequence(writer);
            // issuerSize is added here and again with the 420-byte allowance below. A 100-byte
            // issuer therefore contributes 2 × 124 = 248 bytes.
            int issuerSize = writer.ToArray().Length + 24;
            size += issuerSize;
            size += certificate.TbsCertificate.SerialNumber.Length + 16;
            // For key algorithm kind 1 the signature length is derived from GetVersion(). A value
            // of 2048 gives 2048 / 8 + 1 = 257, plus 16 and 24, for 297 bytes. Any other kind gets
            // a flat 3072.
            if (this.Resolver.GetKeyAlgorithmKind() == 1)
            {
                int keySize = this.Resolver.GetVersion() / 8 + 1;
                size += keySize + 16;
                size += 24;
            }
            else
            {
                size += 3072;
            }
            size += 420 + issuerSize;
            // A signature timestamp adds 8192 bytes, or 24576 with EmbedTimestamp. Only in this
            // branch does FlagPdfA cap the total at 32764 bytes, throwing 865 before anything is
            // signed.
            if (this.timestampClientEnabled)
            {
                size += 8192;
                if (this.EmbedTimestamp)
                    size += 16384;
                if ((FlagPdfA & this.Flags) != 0 && size > 32764)
                    throw new PdfException(865, "The signing chain is too large to preserve the PDF/A property.");
            }
            return size;
        }
        /// <summary>
        /// Fixed filter name this handler reports for its signature dictionaries.
        /// </summary>
        protected internal override string GetStreamFilterName()
        {
            return "nsoftware.SecurePDF";
        }
        /// <summary>
        /// Always throws 890. This handler does not add a timestamp to an existing signature
        /// through this path.
        /// </summary>
        public override async System.Threading.Tasks.Task FlushBufferAsync(ByteBuffer2 a)
        {
            throw new PdfException(890, "Add timestamp to existing signature is not supported yet.");
        }
        /// <summary>
        /// Only the basic and enhanced profiles use the base matching. For document timestamps all
        /// three builders are emptied and false is returned.
        /// </summary>
        public override bool TryMatchState(TextBuilder a, TextBuilder b, TextBuilder c)
        {
            if ((this.SignatureProfile == PastLevel.pastBasic) || (this.SignatureProfile == PastLevel.pastEnhanced))
            {
                return base.TryMatchState(a, b, c);
            }
            a.ClearText();
            b.ClearText();
            c.ClearText();
            return false;
        }
        /// <summary>
        /// Loads an existing signature for verification. The order is: read Contents, decode the
        /// CMS, pick the profile from the SubFilter, load the DSS, then take the digest algorithm,
        /// certificates, timestamps and revocation data from the CMS.
        /// </summary>
        public override async System.Threading.Tasks.Task WriteRevisionAsync(ConfigNode a, int b)
        {
            await base.WriteRevisionAsync(a, b);
            // Old timestamps and chain data are dropped first because the CMS getters below append
            // to these lists.
            this.ClearSignatureTimestamps();
            this.CertificateChain.Clear();
            ByteBuffer2 contents = new ByteBuffer2();
            // Contents is decoded before anything else because the SubFilter branches, the VRI key
            // in LoadDssAsync and the signer lookup all read CmsBuilder.
            await a.WriteToAsync("Contents", true, contents);
            this.CmsBuilder.DecodeContent(contents.ToByteArray());
            // Both PKCS#7 SubFilters gather their CMS data here, before the profile switch.
            // IsStrictHashing is true only for adbe.pkcs7.detached, which lets SaveDictionaryAsync
            // write the same SubFilter back.
            if (this.SubFilterName.Equals("adbe.pkcs7.detached") || this.SubFilterName.Equals("adbe.pkcs7.sha1"))
            {
                this.IsStrictHashing = this.SubFilterName.Equals("adbe.pkcs7.detached");
                this.SignatureType = 1;
                this.HashAlgorithmId = this.CmsBuilder.GetDigestAlgorithmId();
                this.CmsBuilder.CollectAllCertificates(this.Certificates);
                this.CmsBuilder.ReadAdobeRevocationInfo(this.CertificateChain);
                this.CmsBuilder.GetSignatureTimestamps(this.signatureTimestamps);
                this.Resolver = this.CmsBuilder.GetSignerCertificate();
            }
            if (this.SubFilterName.Equals("adbe.pkcs7.detached"))
            {
                this.SignatureProfile = PastLevel.pastBasic;
                this.UseSha1Digest = false;
            }
            else if (this.SubFilterName.Equals("adbe.pkcs7.sha1"))
            {
                this.SignatureProfile = PastLevel.pastBasic;
                this.UseSha1Digest = true;
            }
            else if (this.SubFilterName.Equals("ETSI.CAdES.detached") || this.SubFilterName.Equals("PBAD.PAdES"))
            {
                this.SignatureProfile = PastLevel.pastEnhanced;
            }
            else if (this.SubFilterName.Equals("ETSI.RFC3161"))
            {
                // The Contents is an RFC 3161 token. ParseDocumentTimestamp fills ParsedTimestamp
                // and takes HashAlgorithmId from it.
                this.SignatureProfile = PastLevel.pastDocumentTimestamp;
                this.ParseDocumentTimestamp();
            }
            else
            {
                // Any other SubFilter stops here with 847, before the DSS is read.
                throw new PdfException(847, "Unsupported security handler SubFilter: " + this.SubFilterName);
            }
            await this.LoadDssAsync();
            // Document timestamps keep the algorithm derived in ParseDocumentTimestamp. Every
            // other profile takes it from the CMS.
            if (this.SignatureProfile != PastLevel.pastDocumentTimestamp)
            {
                this.HashAlgorithmId = this.CmsBuilder.GetDigestAlgorithmId();
            }
            // Basic signatures were gathered above. Enhanced signatures and document timestamps
            // gather certificates, timestamps, Adobe revocation info and embedded validation data
            // here, after the DSS has been loaded.
            if (this.SignatureProfile != PastLevel.pastBasic)
            {
                this.CmsBuilder.CollectAllCertificates(this.Certificates);
                this.CmsBuilder.GetSignatureTimestamps(this.signatureTimestamps);
                this.CmsBuilder.ReadAdobeRevocationInfo(this.CertificateChain);
                this.LoadEmbeddedValidationData();
                this.Resolver = this.CmsBuilder.GetSignerCertificate();
            }
        }
        /// <summary>
        /// Writes SubFilter, and Type for document timestamps, with true as the last SetTextAsync
        /// argument. It then registers developer extensions in the catalog according to
        /// ExtensionLevel. Unlike SaveDictionaryAsync, it always gives the basic profile
        /// adbe.pkcs7.detached.
        /// </summary>
        public override async System.Threading.Tasks.Task LoadTrailerAsync(ConfigNode a)
        {
            string subFilter;
            if (this.SignatureProfile == PastLevel.pastBasic)
            {
                subFilter = "adbe.pkcs7.detached";
            }
            else if (this.SignatureProfile == PastLevel.pastEnhanced)
            {
                // With FlagPadesBasic set the enhanced profile is labelled PBAD.PAdES, otherwise
                // ETSI.CAdES.detached. WriteRevisionAsync reads both back as pastEnhanced.
                if ((FlagPadesBasic & this.Flags) == FlagPadesBasic)
                    subFilter = "PBAD.PAdES";
                else
                    subFilter = "ETSI.CAdES.detached";
            }
            else if (this.SignatureProfile == PastLevel.pastDocumentTimestamp)
            {
                subFilter = "ETSI.RFC3161";
                await a.SetTextAsync("Type", "DocTimeStamp", true);
            }
            else
            {
                // A profile outside the three known ones is written as UNKNOWN. WriteRevisionAsync
                // would reject that value on reading.
                subFilter = "UNKNOWN";
            }
            await a.SetTextAsync("SubFilter", subFilter, true);
            // Levels outside 1 to 4, other than zero, still create an empty Extensions dictionary
            // but add no entry to it.
            if (this.ExtensionLevel == ExtensionLevelZero)
                return;
            ConfigNode root = await this.Context.GetCatalogAsync();
            ConfigNode extensions = await root.GetNodeAsync("Extensions", false);
            // A missing Extensions dictionary is created and attached to the catalog. If the
            // catalog's parent is of object type 8 it is marked in use, the same step this class
            // takes after every container change.
            if (extensions == null)
            {
                extensions = ConfigNode.Create(this.Reader);
                await extensions.SetEnabledAsync(true);
                await root.AddEntryAsync("Extensions", extensions);
                if (PdfObject.IsType(root.parent, 8))
                    ((PdfStream4)root.parent).MarkInUse();
            }
            // Level 1 writes ESIC at level 2. Level 2 writes ADBE at level 8, overwriting existing
            // values. Level 3 writes ADBE only if no ADBE entry exists, and level 4 writes ESIC
            // plus that conditional ADBE entry.
            int esicLevel = 2;
            if (this.ExtensionLevel == ExtensionLevelOne)
            {
                await AddDeveloperExtensionAsync(extensions, "ESIC", "1.7", esicLevel, false);
            }
            else if (this.ExtensionLevel == ExtensionLevelTwo)
            {
                await AddDeveloperExtensionAsync(extensions, "ADBE", "1.7", 8, false);
            }
            else if (this.ExtensionLevel == ExtensionLevelThree)
            {
                await AddDeveloperExtensionAsync(extensions, "ADBE", "1.7", 8, true);
            }
            else if (this.ExtensionLevel == ExtensionLevelFour)
            {
                await AddDeveloperExtensionAsync(extensions, "ESIC", "1.7", esicLevel, false);
                await AddDeveloperExtensionAsync(extensions, "ADBE", "1.7", 8, true);
            }
        }
        /// <summary>
        /// Makes the same choices as LoadTrailerAsync, with false as the last SetTextAsync
        /// argument, except for the basic profile. There a PKCS#7 signature gets
        /// adbe.pkcs7.detached or adbe.pkcs7.sha1 according to IsStrictHashing, other types go to
        /// the base class, and the extension step is skipped.
        /// </summary>
        public override async System.Threading.Tasks.Task SaveDictionaryAsync(ConfigNode a)
        {
            string subFilter;
            if (this.SignatureProfile == PastLevel.pastBasic)
            {
                if (this.SignatureType == 1)
                {
                    if (this.IsStrictHashing)
                        subFilter = "adbe.pkcs7.detached";
                    else
                        subFilter = "adbe.pkcs7.sha1";
                    await a.SetTextAsync("SubFilter", subFilter, false);
                }
                else
                {
                    await base.SaveDictionaryAsync(a);
                }
                return;
            }
            if (this.SignatureProfile == PastLevel.pastEnhanced)
            {
                if ((FlagPadesBasic & this.Flags) != 0)
                    subFilter = "PBAD.PAdES";
                else
                    subFilter = "ETSI.CAdES.detached";
            }
            else if (this.SignatureProfile == PastLevel.pastDocumentTimestamp)
            {
                subFilter = "ETSI.RFC3161";
                await a.SetTextAsync("Type", "DocTimeStamp", false);
            }
            else
            {
                subFilter = "UNKNOWN";
            }
            await a.SetTextAsync("SubFilter", subFilter, false);
            if (this.ExtensionLevel == ExtensionLevelZero)
                return;
            ConfigNode root = await this.Context.GetCatalogAsync();
            ConfigNode extensions = await root.GetNodeAsync("Extensions", false);
            if (extensions == null)
            {
                extensions = ConfigNode.Create(this.Reader);
                await extensions.SetEnabledAsync(true);
                await root.AddEntryAsync("Extensions", extensions);
                if (PdfObject.IsType(root.parent, 8))
                    ((PdfStream4)root.parent).MarkInUse();
            }
            int esicLevel = 2;
            if (this.ExtensionLevel == ExtensionLevelOne)
            {
                await AddDeveloperExtensionAsync(extensions, "ESIC", "1.7", esicLevel, false);
            }
            else if (this.ExtensionLevel == ExtensionLevelTwo)
            {
                await AddDeveloperExtensionAsync(extensions, "ADBE", "1.7", 8, false);
            }
            else if (this.ExtensionLevel == ExtensionLevelThree)
            {
                await AddDeveloperExtensionAsync(extensions, "ADBE", "1.7", 8, true);
            }
            else if (this.ExtensionLevel == ExtensionLevelFour)
            {
                await AddDeveloperExtensionAsync(extensions, "ESIC", "1.7", esicLevel, false);
                await AddDeveloperExtensionAsync(extensions, "ADBE", "1.7", 8, true);
            }
        }
        /// <summary>
        /// After the base work, any signature type other than 1 is rejected with 875.
        /// </summary>
        public override void OnContentWrite(PdfDocument a)
        {
            base.OnContentWrite(a);
            if (this.SignatureType != 1)
                throw new PdfException(875, "Bad signature type (only PKCS#7/CMS signatures are supported by this handler).");
        }
        /// <summary>
        /// DSS data already present in the document, or null when no context is attached.
        /// </summary>
        public RevocationInfo GetDocumentCertificates()
        {
            if (this.Context != null)
                return this.Context.DocumentValidationInfo;
            return null;
        }
        /// <summary>
        /// Signing entry point. a is passed to SignAsync and b receives the bytes for Contents.
        /// </summary>
        public override async System.Threading.Tasks.Task ProcessBytesAsync(byte[] a, ByteBuffer2 b)
        {
            await this.SignAsync(a, b);
        }
        /// <summary>
        /// Checks a against the signature. For document timestamps, a must equal the timestamp's
        /// hash bytes and the token must have parsed cleanly. Otherwise the CMS is verified, and
        /// enhanced signatures first get signer and signing-certificate checks when bit 0x0040 of
        /// Flags is clear.
        /// </summary>
        public override async System.Threading.Tasks.Task<bool> VerifyKeyAsync(byte[] a)
        {
            this.ValidationResult = SignatureValidity.casvUnknown;
            if (this.SignatureProfile == PastLevel.pastDocumentTimestamp)
            {
                byte[] hash = this.ParsedTimestamp.GetHashBytes();
                string error = this.ParsedTimestamp.GetErrorMessage();
                // The hash check runs only when ParsedTimestamp recorded no error. A mismatch
                // without an error sets casvSignatureCorrupted but reports no message.
                if (error.Length == 0 && StringUtil.BytesMatch(a, hash))
                {
                    this.ValidationResult = SignatureValidity.casvValid;
                    return true;
                }
                this.ValidationResult = SignatureValidity.casvSignatureCorrupted;
                if (error.Length > 0)
                    this.NotifyCode(816, error);
                return false;
            }
            byte[] signature = this.CmsBuilder.GetContent();
            // A missing signer and a signing-certificate attribute that does not match both end as
            // casvSignerNotFound. They report different codes (843 and 829).
            if (this.SignatureProfile == PastLevel.pastEnhanced && (EstimatePadding & this.Flags) == 0)
            {
                Certificate2 signer = this.CmsBuilder.GetSignerCertificate();
                if (signer == null)
                {
                    this.ValidationResult = SignatureValidity.casvSignerNotFound;
                    this.NotifyCode(843, "Cannot find CMS signer certificate.");
                    return false;
                }
                if (!this.CmsBuilder.MatchesSigningCertificate(signer))
                {
                    this.ValidationResult = SignatureValidity.casvSignerNotFound;
                    this.NotifyCode(829, "Bad signing certificate attribute.");
                    return false;
                }
            }
            // Signatures read with the adbe.pkcs7.sha1 SubFilter are verified with strictHash
            // false.
            bool strictHash = !this.UseSha1Digest;
            try
            {
                this.CmsBuilder.VerifySignature(a, signature, strictHash, false, false);
                this.ValidationResult = SignatureValidity.casvValid;
            }
            catch (PdfException ex)
            {
                // The reported message adds hex of both the signature and the supplied bytes. The
                // error code then picks the result: 10196 gives corrupted, 10201 gives signer not
                // found, and any other code gives failure.
                string message = PdfException.GetMessage(ex);
                message = message + "\nSignature:" + StringUtil.BytesToHex(signature);
                message = message + "\nHash:" + StringUtil.BytesToHex(a);
                this.NotifyCode(816, message);
                int code = ex.GetCode();
                if (code == 10196)
                    this.ValidationResult = SignatureValidity.casvSignatureCorrupted;
                else if (code == 10201)
                    this.ValidationResult = SignatureValidity.casvSignerNotFound;
                else
                    this.ValidationResult = SignatureValidity.casvFailure;
                return false;
            }
            this.ValidationResult = SignatureValidity.casvValid;
            return true;
        }
        /// <summary>
        /// Adds the CMS certificates, timestamp certificates and revocation references to
        /// CertificateChain. ValidateChainAsync later offers that data to the validator.
        /// </summary>
        private void LoadEmbeddedValidationData()
        {
            this.CmsBuilder.CollectAllCertificates(this.CertificateChain.RawCrls);
            this.CmsBuilder.ReadTimestampCertificates(this.CertificateChain);
            this.CmsBuilder.ReadRevocationReferences(this.CertificateChain);
        }
        /// <summary>
        /// Writes the developer-extension entry named b with BaseVersion c and ExtensionLevel d.
        /// With e true an existing entry is left untouched. Otherwise an existing entry is updated
        /// in place, and a new one is added to a only after its values are set.
        /// </summary>
        private static async System.Threading.Tasks.Task AddDeveloperExtensionAsync(ConfigNode a, string b, string c, int d, bool e)
        {
            ConfigNode extension = await a.GetNodeAsync(b, false);
            if (extension != null && e)
                return;
            bool created = false;
            if (extension == null)
            {
                extension = ConfigNode.Create(a.source);
                await extension.SetEnabledAsync(true);
                created = true;
            }
            await extension.SetTextAsync("BaseVersion", c, true);
            await extension.SetIntAsync("ExtensionLevel", d, true);
            if (created)
                await a.AddEntryAsync(b, extension);
        }
        /// <summary>
        /// Produces the Contents bytes in b. It takes one of three paths: a TSP token for document
        /// timestamps, an empty result after a digest update for the pkcs7 format, or a new CMS
        /// signature with optional validation data, signed attributes and signature timestamp.
        /// </summary>
        private async System.Threading.Tasks.Task SignAsync(byte[] a, ByteBuffer2 b)
        {
            if (this.timestampClientEnabled)
            {
                // A fresh random nonce is set on every call, before either timestamp path sends a
                // request.
                this.timestampClient.SetNonce(CryptoEngine.NextRandomInt());
            }
            if (this.SignatureProfile == PastLevel.pastDocumentTimestamp)
            {
                // Document timestamps cannot be made without a TSP client. Error 891 is thrown
                // before anything is sent.
                if (this.timestampClientEnabled == false)
                {
                    throw new PdfException(891, "TSP client not enabled.");
                }
                this.timestampClient.SetHashAlgorithm(PdfUtil.DigestAlgorithmName(this.HashAlgorithmId));
                try
                {
                    // a is sent to the TSP using the handler's digest algorithm name. Any
                    // PdfException is rethrown as 862 with the original message appended.
                    await this.timestampClient.SendAsync(a, true);
                }
                catch (PdfException ex)
                {
                    throw new PdfException(862, "Cannot create timestamp. " + PdfException.GetMessage(ex));
                }
                byte[] token = this.timestampClient.GetTimeStampToken();
                // With both EmbedValidationInfo and EmbedTimestamp, the token's own CMS is decoded
                // and its signer chain validated. The resulting certificates and revocation data
                // are written into the token, which is then re-encoded.
                if (this.EmbedValidationInfo && this.EmbedTimestamp)
                {
                    try
                    {
                        CmsSignedMessage tokenMessage = new CmsSignedMessage();
                        tokenMessage.SetEventSink(this);
                        tokenMessage.DecodeContent(token);
                        if (tokenMessage.GetSignerCount() > 0)
                        {
                            Certificate2 tokenSigner = tokenMessage.GetSignerCertificate();
                            if (tokenSigner != null)
                            {
                                RevocationInfo tokenData = new RevocationInfo();
                                tokenData.SetLogger(this.Callbacks);
                                // The token's revocation references and timestamp certificates go
                                // into CertificateChain, where ValidateChainAsync treats them as
                                // known revocation data.
                                tokenMessage.ReadRevocationReferences(this.CertificateChain);
                                tokenMessage.ReadTimestampCertificates(this.CertificateChain);
                                await this.ValidateChainAsync(tokenSigner, null, tokenData);
                                // The token is re-encoded only when validation produced data.
                                // Otherwise the TSP bytes are used unchanged.
                                if (!tokenData.IsEmpty())
                                {
                                    this.AddValidationData(tokenData, tokenMessage);
                                    token = tokenMessage.Encode();
                                    this.collectedValidationData.MergeFrom(tokenData, false);
                                }
                            }
                        }
                    }
                    catch (PdfException ex)
                    {
                        // Either ContinueOnTspError or IgnoreChainErrors turns the failure into a
                        // warning, and b receives the token as it stands at that point.
                        if (this.ContinueOnTspError || this.IgnoreChainErrors)
                        {
                            string message = "Ignore TSP revocation error: " + PdfException.GetMessage(ex);
                            this.NotifyMessage(1, message, "");
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
                b.Assign(token);
                return;
            }
            // In the pkcs7 format only the context digest is updated with a, and b is emptied. No
            // CMS is built.
            if (this.signatureFormat == PadScheme.pkcs7)
            {
                this.Context.UpdateDigest(a);
                b.ResetLength();
                return;
            }
            // A new message is built for each signature and takes its options from the context.
            // CmsBuilder keeps whatever was decoded from an earlier signature.
            CmsSignedMessage cms = new CmsSignedMessage();
            cms.SetEventSink(this);
            cms.SetOptions(this.Context);
            // Collected data is cleared and rebuilt unless it already holds data and OmitEmptyDss
            // is set. With EmbedValidationInfo false the cleared set stays empty.
            if (this.collectedValidationData.IsEmpty() || !this.OmitEmptyDss)
            {
                this.collectedValidationData.Clear();
                if (this.EmbedValidationInfo)
                {
                    await this.CollectCertificatesAsync(this.Resolver);
                }
            }
            // Enhanced signatures carry collected and signer certificates, plus the Adobe
            // revocation attribute only with FlagValidationInfo. Basic signatures get that
            // attribute whenever either set has revocation data.
            if (this.SignatureProfile == PastLevel.pastEnhanced)
            {
                this.AddValidationData(this.collectedValidationData, cms);
                this.AddValidationData(this.SignerCertificates, cms);
                if ((this.Flags & FlagValidationInfo) != 0)
                {
                    this.AddRevocationInfo(this.collectedValidationData, this.SignerCertificates, cms);
                }
            }
            else if (this.SignatureProfile == PastLevel.pastBasic)
            {
                this.AddRevocationInfo(this.collectedValidationData, this.SignerCertificates, cms);
            }
            if (this.SignatureProfile == PastLevel.pastEnhanced)
            {
                // Only the enhanced profile gets the signing-certificate, policy and
                // commitment-type attributes.
                this.AddSignedAttributes(cms);
            }
            string digestName = PdfUtil.DigestAlgorithmName(this.HashAlgorithmId);
            // These two adjustments happen after the validation data has been added. Mode 0
            // therefore also removes the chain certificates added above.
            if (this.CertInclusionMode == 0)
            {
                cms.GetMatchedCertificates().Clear();
            }
            else if (this.CertInclusionMode == 2)
            {
                cms.AddMatchedCertificates(this.Certificates);
            }
            // The result is the encoded CMS. It is replaced below if a signature timestamp is
            // attempted.
            byte[] signature = cms.ComputeSignature(a, this.IsStrictHashing, this.Resolver, digestName, this.IsProtected);
            // Only the none format gets a signature timestamp. The message is encoded again after
            // the attempt, even when a TSP error was swallowed.
            if (this.signatureFormat == PadScheme.none && this.timestampClientEnabled)
            {
                try
                {
                    await cms.AddSignatureTimestampAsync(this.timestampClient);
                    if (this.EmbedValidationInfo && this.EmbedTimestamp)
                    {
                        TimestampToken token = new TimestampToken();
                        token.Parse(this.timestampClient.GetTimeStampToken());
                        RevocationInfo tokenData = new RevocationInfo();
                        tokenData.SetLogger(this.Callbacks);
                        // The TSA chain is validated with the token's own certificates as extra
                        // candidates. Its data is then added to the CMS and merged into
                        // collectedValidationData for the DSS.
                        await this.ValidateChainAsync(token.GetSignerCertificate(), token.GetCertificates(), tokenData);
                        this.AddValidationData(tokenData, cms);
                        this.collectedValidationData.MergeFrom(tokenData, false);
                    }
                }
                catch (PdfException)
                {
                    if (!this.ContinueOnTspError)
                        throw;
                }
                signature = cms.Encode();
            }
            b.Assign(signature);
        }
        /// <summary>
        /// Rebuilds collectedValidationData from scratch by validating up to four kinds of chain:
        /// a, each signer in signatureTimestamps, the certificate from CmsBuilder.FindSignerInfo,
        /// and the signer of the DSS timestamp token. Missing certificates are skipped. A failed
        /// validation throws unless IgnoreChainErrors is set.
        /// </summary>
        private async System.Threading.Tasks.Task CollectCertificatesAsync(Certificate2 a)
        {
            this.collectedValidationData.Clear();
            if (a != null)
            {
                await this.ValidateChainAsync(a, null, this.collectedValidationData);
            }
            for (int i = 0; i < this.signatureTimestamps.Count; i++)
            {
                Certificate2 cert = this.signatureTimestamps[i].GetSignerCertificate();
                if (cert == null)
                    continue;
                await this.ValidateChainAsync(cert, null, this.collectedValidationData);
            }
            Certificate2 signerCert = CmsBuilder.FindSignerInfo();
            if (signerCert != null)
            {
                await this.ValidateChainAsync(signerCert, null, this.collectedValidationData);
            }
            if (this.TimestampToken != null)
            {
                Certificate2 timestampCert = this.TimestampToken.GetSignerCertificate();
                if (timestampCert != null)
                {
                    await this.ValidateChainAsync(timestampCert, null, this.collectedValidationData);
                }
            }
        }
        /// <summary>
        /// The set's certificates always go into the CMS. Its CRLs and OCSP data are added through
        /// ReadCertificatesAndCrls only with FlagEmbedDss.
        /// </summary>
        private void AddValidationData(RevocationInfo a, CmsSignedMessage b)
        {
            b.AddMatchedCertificates(a.RawCrls);
            if ((Flags & FlagEmbedDss) != 0)
                b.ReadCertificatesAndCrls(a);
        }
        /// <summary>
        /// When either set holds any CRL, OCSP response or other info, both are copied into one
        /// OcspRequestData and attached as the Adobe revocation attribute. Two empty sets add
        /// nothing.
        /// </summary>
        private void AddRevocationInfo(RevocationInfo a, RevocationInfo b, CmsSignedMessage c)
        {
            if ((a.GetCrlCount() > 0) || (a.GetOcspCount() > 0) || (a.GetOtherInfoCount() > 0) || (b.GetCrlCount() > 0) || (b.GetOcspCount() > 0) || (b.GetOtherInfoCount() > 0))
            {
                OcspRequestData requestData = new OcspRequestData();
                CmsSignedMessage.CopyCertificateData(a, requestData);
                CmsSignedMessage.CopyCertificateData(b, requestData);
                c.AddAdobeRevocationInfo(requestData);
            }
        }
        /// <summary>
        /// Validates a's chain with every known certificate and revocation source, then merges the
        /// chain certificates, CRLs and OCSP responses into c without duplicates. b adds extra
        /// candidate certificates when it is non-null.
        /// </summary>
        private async System.Threading.Tasks.Task ValidateChainAsync(Certificate2 a, System.Collections.Generic.IList<Certificate2> b, RevocationInfo c)
        {
            CertificateValidator validator = this.Callbacks.GetFields();
            for (int i = 0; i < this.Certificates.Count; i++)
            {
                Certificate2 cert = this.Certificates[i];
                validator.AddCertificate(cert);
            }
            if (this.Resolver != null)
                validator.AddCertificate(this.Resolver);
            if (b != null)
            {
                for (int i = 0; i < b.Count; i++)
                    validator.AddCertificate(b[i]);
            }
            // Revocation data comes from three places: the existing CMS, the document's DSS and
            // this signature's VRI entry. AddRevocationToValidator skips whichever is null.
            RevocationInfo documentData = this.GetDocumentCertificates();
            this.AddRevocationToValidator(this.CertificateChain, validator);
            this.AddRevocationToValidator(documentData, validator);
            this.AddRevocationToValidator(this.ValidationInfo, validator);
            // A non-empty SignaturePolicy fixes the validation time to its parsed date. Otherwise
            // Asn1Time.Create() supplies it.
            Asn1Time validationTime;
            if (this.SignaturePolicy.Length > 0)
                validationTime = PdfUtil.ParsePdfDate(this.SignaturePolicy);
            else
                validationTime = Asn1Time.Create();
            // status, errorCode and error receive ValidateAsync's results. Any status other than 1
            // counts as a failure.
            int[] status = new int[1];
            int[] errorCode = new int[1];
            TextBuilder error = new TextBuilder();
            await validator.ValidateAsync(a, null, validationTime, status, errorCode, error);
            if (status[0] != 1)
            {
                if (this.IgnoreChainErrors)
                {
                    string msg = "Ignore certificate chain validation error: " + error.GetText();
                    this.NotifyMessage(1, msg, "");
                }
                else
                {
                    throw new PdfException(845, error.GetText());
                }
            }
            // A null target falls back to collectedValidationData.
            if (c == null)
            {
                c = this.collectedValidationData;
            }
            // Entries are appended only when not already present, so validating overlapping
            // chains, such as signer and TSA, adds no duplicates. CRLs are compared with
            // ObjectRefEquals and OCSP responses with SameFontIdentity.
            for (int i = 0; i < validator.chainCertificates.Count; i++)
            {
                Certificate2 cert = validator.chainCertificates[i];
                if (PdfUtil.ContainsEntry(c.RawCrls, cert) == false)
                    c.RawCrls.Add(cert);
            }
            int count = validator.GetCrlCount();
            for (int i = 0; i < count; i++)
            {
                OcspSingleRequest crl = validator.GetCrl(i);
                bool found = false;
                for (int index = 0; index < c.GetCrlCount(); index++)
                {
                    if (PdfUtil.ObjectRefEquals(c.GetCrl(index), crl, true))
                    {
                        found = true;
                        break;
                    }
                }
                if (found == false)
                    c.AddCrl(crl);
            }
            count = validator.GetValidatedOcspCount();
            for (int i = 0; i < count; i++)
            {
                OcspResponse response = validator.GetValidatedOcsp(i);
                bool found = false;
                for (int index = 0; index < c.GetOcspCount(); index++)
                {
                    OcspResponse existing = c.GetOcsp(index);
                    if (PdfUtil.SameFontIdentity(response, existing))
                    {
                        found = true;
                        break;
                    }
                }
                if (found == false)
                    c.AddOcsp(response);
            }
        }
        /// <summary>
        /// Copies every CRL and OCSP response of a into the validator. A null a adds nothing.
        /// </summary>
        private void AddRevocationToValidator(RevocationInfo a, CertificateValidator b)
        {
            if (a != null)
            {
                for (int i = 0; i < a.GetCrlCount(); i++)
                {
                    b.AddCrl(a.GetCrl(i));
                }
                for (int i = 0; i < a.GetOcspCount(); i++)
                {
                    b.AddOcspResponse(a.GetOcsp(i));
                }
            }
        }
        /// <summary>
        /// Document timestamps need non-empty content; empty content throws 827. HashAlgorithmId is
        /// then derived from the name ParsedTimestamp returns.
        /// </summary>
        private void ParseDocumentTimestamp()
        {
            if (this.CmsBuilder.GetContentLength() == 0)
            {
                throw new PdfException(827, "Invalid timestamp data.");
            }
            byte[] a = this.CmsBuilder.GetContent();
            ParsedTimestamp.Parse(a);
            this.HashAlgorithmId = PdfUtil.DigestAlgorithmId(ParsedTimestamp.GetPolicyName());
        }
        /// <summary>
        /// Adds the signing-certificate attribute, then at most one signature policy, then any
        /// commitment types.
        /// </summary>
        private void AddSignedAttributes(CmsSignedMessage a)
        {
            bool useSha256 = ((FlagSha256Digest & this.Flags) != 0);
            string digestName = PdfUtil.DigestAlgorithmName(this.HashAlgorithmId);
            // With FlagSha256Digest set and HashAlgorithmId equal to 23, the attribute digest name
            // is forced to SHA256.
            if (useSha256 && (this.HashAlgorithmId == 23))
            {
                digestName = "SHA256";
            }
            a.AddSigningCertificateAttribute(useSha256, this.Resolver, digestName);
            // Reason, Location and SignatureBuffer take precedence: if any is non-empty,
            // PolicyIdentifier is ignored.
            if ((this.Reason.Length > 0) || (this.Location.Length > 0) || (this.SignatureBuffer.Length > 0))
            {
                a.AddSignaturePolicy(Reason, Location, SignatureBuffer, "", "");
            }
            else if (this.PolicyIdentifier != null)
            {
                this.AddKnownSignaturePolicy(a);
            }
            // A length above 1 is required, so an empty or one-character string adds no commitment
            // types.
            if (CommitmentTypes.Length > 1)
            {
                this.AddCommitmentTypes(a);
            }
        }
        /// <summary>
        /// Splits CommitmentTypes on commas, trims each token and matches six names exactly and
        /// case-sensitively. Unmatched tokens, including duplicates, are passed on in otherTypes.
        /// Example: "ProofOfOrigin, ProofOfApproval,Custom" sets proofOfOrigin and proofOfApproval
        /// and passes ["Custom"].
        /// </summary>
        private void AddCommitmentTypes(CmsSignedMessage a)
        {
            // PDF commitment indication
            bool proofOfOrigin = false;
            bool proofOfReceipt = false;
            bool proofOfDelivery = false;
            bool proofOfSender = false;
            bool proofOfApproval = false;
            bool proofOfCreation = false;
            List<string> otherTypes = new List<string>();
            StringTokenizer tokenizer = new StringTokenizer();
            tokenizer.Initialize(CommitmentTypes, ",");
            tokenizer.SetSkipDelimiters(true);
            while (tokenizer.HasMoreTokens())
            {
                string token = tokenizer.NextToken();
                token = token.Trim();
                if (token.Equals("ProofOfOrigin"))
                {
                    proofOfOrigin = true;
                }
                else if (token.Equals("ProofOfReceipt"))
                {
                    proofOfReceipt = true;
                }
                else if (token.Equals("ProofOfDelivery"))
                {
                    proofOfDelivery = true;
                }
                else if (token.Equals("ProofOfSender"))
                {
                    proofOfSender = true;
                }
                else if (token.Equals("ProofOfApproval"))
                {
                    proofOfApproval = true;
                }
                else if (token.Equals("ProofOfCreation"))
                {
                    proofOfCreation = true;
                }
                else
                {
                    otherTypes.Add(token);
                }
            }
            a.ApplyVerificationOptions(proofOfOrigin, proofOfReceipt, proofOfDelivery, proofOfSender, proofOfApproval, proofOfCreation, otherTypes);
        }
        /// <summary>
        /// Recognizes eight fixed identifiers that share the prefix tested here. Each adds its own
        /// OID, URI and hash through AddPolicy. Any other identifier, even one with the prefix,
        /// adds no policy.
        /// </summary>
        private void AddKnownSignaturePolicy(CmsSignedMessage a)
        {
            if (PolicyIdentifier.StartsWith("BR.AD_R", StringComparison.Ordinal))
            {
                if (PolicyIdentifier.Equals("BR.AD_RB_v1_0"))
                {
                    AddPolicy(a, "2.16.76.1.7.1.11.1", "http://politicas.icpbrasil.gov.br/PA_PAdES_AD_RB_v1_0.der", "501D69B4B71FC6E57323C2C74131A9C8C62409BE378BA788DC288555611B9E58");
                    return;
                }
                if (PolicyIdentifier.Equals("BR.AD_RB_v1_1"))
                {
                    AddPolicy(a, "2.16.76.1.7.1.11.1.1", "http://politicas.icpbrasil.gov.br/PA_PAdES_AD_RB_v1_1.der", "44FC5816EB2D705D8C8F022A7F93B3FB49EDFAE1A7B9149EF6FAB833E9BB63F8");
                    return;
                }
                if (PolicyIdentifier.Equals("BR.AD_RT_v1_0"))
                {
                    AddPolicy(a, "2.16.76.1.7.1.12.1", "http://politicas.icpbrasil.gov.br/PA_PAdES_AD_RT_v1_0.der", "CEFBBA0147077BD216EB04D2B25C56C3D4AC60DBBE08CDD697D2DCD0029B56E8");
                    return;
                }
                if (PolicyIdentifier.Equals("BR.AD_RT_v1_1"))
                {
                    AddPolicy(a, "2.16.76.1.7.1.12.1.1", "http://politicas.icpbrasil.gov.br/PA_PAdES_AD_RT_v1_1.der", "FA1D44E76AD91E2F6CD471B6987E9C0F1C70D4B70DA0956E7BECF4DC792C0C1F");
                    return;
                }
                if (PolicyIdentifier.Equals("BR.AD_RC_v1_1"))
                {
                    AddPolicy(a, "2.16.76.1.7.1.13.1.1", "http://politicas.icpbrasil.gov.br/PA_PAdES_AD_RC_v1_1.der", "3FE5E1EEEA9F6723568DC9E2C313C0E19C817FAA923AB29B52EA76D1FB53027C");
                    return;
                }
                if (PolicyIdentifier.Equals("BR.AD_RC_v1_2"))
                {
                    AddPolicy(a, "2.16.76.1.7.1.13.1.2", "http://politicas.icpbrasil.gov.br/PA_PAdES_AD_RC_v1_2.der", "9F743696B821E535252C17DF754CD9379FD2D3B6870179248C64A5C80604399D");
                    return;
                }
                if (PolicyIdentifier.Equals("BR.AD_RA_v1_1"))
                {
                    AddPolicy(a, "2.16.76.1.7.1.14.1.1", "http://politicas.icpbrasil.gov.br/PA_PAdES_AD_RA_v1_1.der", "2AC50C5BE4CCDDE5C240A4A304F7021642841642AA0ED8B403E6C518DD9D81B6");
                    return;
                }
                if (PolicyIdentifier.Equals("BR.AD_RA_v1_2"))
                {
                    AddPolicy(a, "2.16.76.1.7.1.14.1.2", "http://politicas.icpbrasil.gov.br/PA_PAdES_AD_RA_v1_2.der", "1F1B8E74BE9626BC1702D40CE1C126EB1C9CAF7BADE6B1FD779C8F60E733DD7C");
                }
            }
        }
        /// <summary>
        /// Decodes the hex digest to bytes and adds it as a SHA256 policy hash with the given OID
        /// and URI.
        /// </summary>
        private void AddPolicy(CmsSignedMessage a, string oid, string uri, string hashHex)
        {
            byte[] hash = StringUtil.HexDecode(hashHex);
            a.AddSignaturePolicy(oid, "SHA256", hash, uri, null);
        }
        /// <summary>
        /// Estimates bytes for one revocation set. Each CRL and OCSP response costs its encoded
        /// length plus 32, counted once per enabled copy (revocation attribute, DSS). The
        /// revocation copy adds a base of 128. Example: with both flags and one 1000-byte CRL, 128
        /// + (1000 + 32) × 2 = 2192.
        /// </summary>
        private int EstimateRevocationSize(RevocationInfo a, bool embedDss, bool includeRevocation)
        {
            int size = 0;
            int copies = 0;
            if (includeRevocation)
            {
                size += 128;
                copies++;
            }
            if (embedDss)
            {
                copies++;
            }
            // With neither flag set, CRLs and OCSP responses add nothing.
            if (copies > 0)
            {
                for (int i = 0; i <= a.GetCrlCount() - 1; i++)
                {
                    int length = a.GetCrl(i).RawEncoding.Length;
                    size += (length + OverheadPerItem) * copies;
                }
                if (a.GetOcspCount() > 0)
                {
                    // When embedDss is set, 48 extra bytes are added once if any OCSP response
                    // exists.
                    if (embedDss)
                    {
                        size += 48;
                    }
                    for (int i = 0; i <= a.GetOcspCount() - 1; i++)
                    {
                        OcspResponse response = a.GetOcsp(i);
                        size += (response.RawEncoding.Length + OverheadPerItem) * copies;
                    }
                }
            }
            // Other info is counted once, only when revocation is included, at OID length plus
            // value length plus 32 per item.
            int otherCount = a.GetOtherInfoCount();
            if (includeRevocation && otherCount > 0)
            {
                for (int i = 0; i < otherCount; i++)
                {
                    OcspExtension extension = a.GetOtherInfo(i);
                    size += extension.Oid.Length + extension.Value.Length + OverheadPerItem;
                }
            }
            return size;
        }
        /// <summary>
        /// Sums each certificate's encoded length plus 32.
        /// </summary>
        private int EstimateCertificatesSize(RevocationInfo a)
        {
            int size = 0;
            for (int i = 0; i <= a.RawCrls.Count - 1; i++)
            {
                int length = a.RawCrls[i].GetEncodedData().Length;
                size += length + OverheadPerItem;
            }
            return size;
        }
        /// <summary>
        /// Estimates certificate bytes in the CMS. Mode 0 counts only the signer certificate.
        /// Otherwise the collected and signer sets are counted, plus the signer when neither set
        /// has it, and in mode 2 every handler certificate not yet counted.
        /// </summary>
        private int EstimateChainSize()
        {
            int size = 0;
            if (CertInclusionMode == 0)
            {
                return Resolver.GetEncodedData().Length + OverheadPerItem;
            }
            // If no chain was collected, the signer's chain is built and stored in
            // collectedValidationData. This fills the shared set as a side effect.
            if (collectedValidationData.RawCrls.Count == 0)
            {
                CertificateValidator validator = Callbacks.GetFields();
                List<Certificate2> chain = new List<Certificate2>();
                validator.BuildChain(Resolver, null, chain);
                for (int i = 0; i < chain.Count; i++)
                {
                    collectedValidationData.RawCrls.Add(chain[i]);
                }
            }
            size += EstimateCertificatesSize(collectedValidationData);
            size += EstimateCertificatesSize(SignerCertificates);
            Certificate2 cert = Resolver;
            if (!PdfUtil.ContainsEntry(collectedValidationData.RawCrls, cert) && !PdfUtil.ContainsEntry(SignerCertificates.RawCrls, cert))
            {
                size += cert.GetEncodedData().Length + OverheadPerItem;
            }
            if (CertInclusionMode == 2)
            {
                for (int i = 0; i < Certificates.Count; i++)
                {
                    cert = Certificates[i];
                    if (!PdfUtil.ContainsEntry(collectedValidationData.RawCrls, cert) && !PdfUtil.ContainsEntry(SignerCertificates.RawCrls, cert))
                    {
                        size += cert.GetEncodedData().Length + OverheadPerItem;
                    }
                }
            }
            return size;
        }
        /// <summary>
        /// Reloads this signature's VRI entry from the DSS. It clears TimestampPolicy,
        /// TimestampToken and ValidationInfo first, so a missing DSS, VRI or entry leaves them
        /// empty. It needs CmsBuilder content because the entry key is derived from it.
        /// </summary>
        private async System.Threading.Tasks.Task LoadDssAsync()
        {
            this.TimestampPolicy = null;
            this.TimestampToken = null;
            if (this.ValidationInfo != null)
            {
                this.ValidationInfo.Clear();
            }
            byte[] data = SecurityProviderBase.EmptyBytes;
            ConfigNode root = await this.Context.GetCatalogAsync();
            ConfigNode dss = await root.GetNodeAsync("DSS", false);
            if (dss == null)
                return;
            ConfigNode vri = await dss.GetNodeAsync("VRI", false);
            if (vri == null)
                return;
            // The key is the same one MergeValidationDataAsync uses when writing the entry.
            string key = ComputeVriKey(this.CmsBuilder.GetContent());
            ConfigNode entry = await vri.GetNodeAsync(key, false);
            if (entry == null)
                return;
            if (this.ValidationInfo == null)
            {
                this.ValidationInfo = new RevocationInfo();
                this.ValidationInfo.SetLogger(this.Callbacks);
            }
            PdfArray items = await entry.GetQuadAsync("Cert", false);
            if (items != null)
            {
                for (int i = 0; i < items.Count2(); i++)
                {
                    PdfObject item = await items.GetItemAsync(i, true);
                    // Only items of object type 13 are read as data streams; other items are
                    // skipped.
                    if (PdfObject.IsType(item, 13))
                    {
                        data = await ((PdfStream2)item).GetDecodedBytesAsync();
                        try
                        {
                            // Certificates that fail to parse are skipped silently. The OCSP and
                            // CRL parsers below have no such guard.
                            this.ValidationInfo.AddRawCrl(data);
                        }
                        catch (PdfException) { }
                    }
                }
            }
            items = await entry.GetQuadAsync("OCSP", false);
            if (items != null)
            {
                for (int i = 0; i < items.Count2(); i++)
                {
                    PdfObject item = await items.GetItemAsync(i, true);
                    if (PdfObject.IsType(item, 13))
                    {
                        data = await ((PdfStream2)item).GetDecodedBytesAsync();
                        // OCSP bytes are trimmed with TrimDecodedBytes before parsing.
                        data = PdfUtil.TrimDecodedBytes(data);
                        this.ValidationInfo.ParseOcspResponse(data);
                    }
                }
            }
            items = await entry.GetQuadAsync("CRL", false);
            if (items != null)
            {
                for (int i = 0; i < items.Count2(); i++)
                {
                    PdfObject item = await items.GetItemAsync(i, true);
                    if (PdfObject.IsType(item, 13))
                    {
                        data = await ((PdfStream2)item).GetDecodedBytesAsync();
                        this.ValidationInfo.ParseCrl(data);
                    }
                }
            }
            PdfObject timestampValue = await entry.ResolveValueAsync("TS", true);
            if (PdfObject.IsType(timestampValue, 13))
            {
                data = await ((PdfStream2)timestampValue).GetDecodedBytesAsync();
                this.TimestampToken = new TimestampToken();
                this.TimestampToken.Parse(data);
            }
            // TU is read only when no TS stream was found. Empty text leaves TimestampPolicy null.
            if (this.TimestampToken == null)
            {
                ByteBuffer2 buffer = new ByteBuffer2();
                await entry.WriteToAsync("TU", false, buffer);
                string text = PdfUtil.DecodeTextString(buffer.ToByteArray());
                if (text.Length > 0)
                    this.TimestampPolicy = PdfUtil.ParsePdfDate(text);
            }
        }
        /// <summary>
        /// Fills a with the items the document's DSS does not already hold. Collected certificates
        /// are also skipped when the CMS already embeds them, and FlagIncludeAllDss keeps all
        /// collected items. Signer items are always checked against the DSS and against what a
        /// already holds.
        /// </summary>
        private void CollectNewValidationData(RevocationInfo a)
        {
            RevocationInfo documentData = this.GetDocumentCertificates();
            a.Clear();
            bool includeAll = (FlagIncludeAllDss & this.Flags) != 0;
            List<Certificate2> embedded = this.CmsBuilder.GetMatchedCertificates();
            for (int i = 0; i < this.collectedValidationData.RawCrls.Count; i++)
            {
                Certificate2 cert = this.collectedValidationData.RawCrls[i];
                // The check groups as includeAll || (!inDss && !inCms). So includeAll alone admits
                // every collected certificate.
                if (includeAll || !PdfUtil.ContainsEntry(documentData.RawCrls, cert) && !PdfUtil.ContainsEntry(embedded, cert))
                {
                    a.RawCrls.Add(cert);
                }
            }
            for (int i = 0; i < this.SignerCertificates.RawCrls.Count; i++)
            {
                Certificate2 cert = this.SignerCertificates.RawCrls[i];
                if (!PdfUtil.ContainsEntry(documentData.RawCrls, cert) && !PdfUtil.ContainsEntry(a.RawCrls, cert))
                {
                    a.RawCrls.Add(cert);
                }
            }
            for (int i = 0; i < this.collectedValidationData.GetOcspCount(); i++)
            {
                OcspResponse response = this.collectedValidationData.GetOcsp(i);
                if (includeAll || !documentData.ContainsOcsp(response))
                {
                    a.AddOcsp(response);
                }
            }
            for (int i = 0; i < this.SignerCertificates.GetOcspCount(); i++)
            {
                OcspResponse response = this.SignerCertificates.GetOcsp(i);
                if (!documentData.ContainsOcsp(response) && !a.ContainsOcsp(response))
                {
                    a.AddOcsp(response);
                }
            }
            for (int i = 0; i < this.collectedValidationData.GetCrlCount(); i++)
            {
                OcspSingleRequest crl = this.collectedValidationData.GetCrl(i);
                if (includeAll || !documentData.ContainsCrl(crl))
                {
                    a.AddCrl(crl);
                }
            }
            for (int i = 0; i < this.SignerCertificates.GetCrlCount(); i++)
            {
                OcspSingleRequest crl = this.SignerCertificates.GetCrl(i);
                if (!documentData.ContainsCrl(crl) && !a.ContainsCrl(crl))
                {
                    a.AddCrl(crl);
                }
            }
        }
        /// <summary>
        /// Wraps data in a new stream object for the DSS. Streams are compressed with
        /// ApplyFlateFilterAsync only when FlagEmbedCertificates is set.
        /// </summary>
        private async System.Threading.Tasks.Task<PdfStream2> CreateDataStreamAsync(byte[] data)
        {
            PdfStream2 stream = PdfStream2.CreateFor(this.Reader);
            PdfUtil.WriteStreamHeader(this.Reader, stream);
            await stream.GetDictionary().SetEnabledAsync(true);
            await stream.SetStreamDataAsync(data);
            if ((FlagEmbedCertificates & this.Flags) != 0)
            {
                await PdfUtil.ApplyFlateFilterAsync(stream, false);
            }
            return stream;
        }
        /// <summary>
        /// Appends every item of a to the DSS Certs, OCSPs and CRLs arrays, creating the DSS and
        /// arrays as needed. With FlagIncludeVri it also references from the VRI entry those items
        /// that appear in b. Returns false, changing nothing, when a has no certificates, CRLs or
        /// OCSP responses.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> MergeValidationDataAsync(RevocationInfo a, RevocationInfo b)
        {
            PdfArray vriCerts = null;
            PdfArray vriCrls = null;
            PdfArray vriOcsps = null;
            bool writeVri = (FlagIncludeVri & this.Flags) != 0;
            if (a.RawCrls.Count <= 0 && a.GetCrlCount() <= 0 && a.GetOcspCount() <= 0)
            {
                return false;
            }
            ConfigNode root = await this.Context.GetCatalogAsync();
            bool dssCreated = false;
            ConfigNode dss = await root.GetNodeAsync("DSS", false);
            // A missing DSS is created in the catalog with WriteNamedObjectAsync, and the
            // catalog's container is marked in use.
            if (dss == null)
            {
                dss = ConfigNode.Create(this.Reader);
                dssCreated = true;
                await dss.SetEnabledAsync(true);
                await PdfUtil.WriteNamedObjectAsync(root, this.Context, dss, "DSS");
                if (PdfObject.IsType(root.GetParent(), 8))
                {
                    ((PdfStream4)root.GetParent()).MarkInUse();
                }
            }
            bool vriCreated = false;
            bool vriCertsCreated = false;
            bool vriCrlsCreated = false;
            bool vriOcspsCreated = false;
            if (writeVri)
            {
                ConfigNode vri = await dss.GetNodeAsync("VRI", false);
                if (vri == null)
                {
                    vri = ConfigNode.Create(this.Reader);
                    await vri.SetEnabledAsync(true);
                    vriCreated = true;
                    await PdfUtil.WriteNamedObjectAsync(dss, this.Context, vri, "VRI");
                    if (PdfObject.IsType(dss.GetParent(), 8))
                    {
                        ((PdfStream4)dss.GetParent()).MarkInUse();
                    }
                }
                // The key must match the one LoadDssAsync computes, or the entry will not be found
                // again.
                string key = ComputeVriKey(this.CmsBuilder.GetContent());
                ConfigNode entry = await vri.GetNodeAsync(key, false);
                if (entry == null)
                {
                    entry = ConfigNode.Create(this.Reader);
                    await entry.SetEnabledAsync(true);
                    await vri.AddEntryAsync(key, entry);
                    if (!vriCreated && PdfObject.IsType(vri.GetParent(), 8))
                    {
                        ((PdfStream4)vri.GetParent()).MarkInUse();
                    }
                }
                // For each kind, the VRI array is fetched or created when b has items and removed
                // otherwise. The VRI entry therefore lists only what the collected data contains.
                if (b.RawCrls.Count > 0)
                {
                    vriCerts = await entry.GetQuadAsync("Cert", false);
                    if (vriCerts == null)
                    {
                        vriCerts = PdfArray.Create(this.Reader);
                        await vriCerts.FlushAsync(true);
                        await entry.AddEntryAsync("Cert", vriCerts);
                        vriCertsCreated = true;
                        if (PdfObject.IsType(entry.GetParent(), 8))
                        {
                            ((PdfStream4)entry.GetParent()).MarkInUse();
                        }
                    }
                }
                else
                {
                    await entry.RemoveAsync("Cert");
                    vriCerts = null;
                }
                if (b.GetCrlCount() > 0)
                {
                    vriCrls = await entry.GetQuadAsync("CRL", false);
                    if (vriCrls == null)
                    {
                        vriCrls = PdfArray.Create(this.Reader);
                        await vriCrls.FlushAsync(true);
                        await entry.AddEntryAsync("CRL", vriCrls);
                        vriCrlsCreated = true;
                        if (PdfObject.IsType(entry.GetParent(), 8))
                        {
                            ((PdfStream4)entry.GetParent()).MarkInUse();
                        }
                    }
                }
                else
                {
                    await entry.RemoveAsync("CRL");
                    vriCrls = null;
                }
                if (b.GetOcspCount() > 0)
                {
                    vriOcsps = await entry.GetQuadAsync("OCSP", false);
                    if (vriOcsps == null)
                    {
                        vriOcsps = PdfArray.Create(this.Reader);
                        await vriOcsps.FlushAsync(true);
                        await entry.AddEntryAsync("OCSP", vriOcsps);
                        vriOcspsCreated = true;
                        if (PdfObject.IsType(entry.GetParent(), 8))
                        {
                            ((PdfStream4)entry.GetParent()).MarkInUse();
                        }
                    }
                }
                else
                {
                    await entry.RemoveAsync("OCSP");
                    vriOcsps = null;
                }
            }
            bool dssChanged = false;
            bool listCreated = false;
            bool itemsAdded = false;
            bool vriAdded = false;
            if (a.RawCrls.Count > 0)
            {
                PdfArray certs = await dss.GetQuadAsync("Certs", false);
                if (certs == null)
                {
                    certs = PdfArray.Create(this.Reader);
                    await certs.FlushAsync(true);
                    await dss.AddEntryAsync("Certs", certs);
                    dssChanged = true;
                    listCreated = true;
                }
                // Every certificate becomes a new stream object, and the DSS array gets a
                // reference to it. Duplicates were already filtered in CollectNewValidationData.
                for (int i = 0; i < a.RawCrls.Count; i++)
                {
                    Certificate2 cert = a.RawCrls[i];
                    PdfStream2 stream = await this.CreateDataStreamAsync(cert.GetEncodedData());
                    Tile reference = Tile.CreateTile(this.Reader);
                    await PdfUtil.ResolveObjectAsync(this.Context, stream, reference);
                    await certs.AddAsync(reference);
                    itemsAdded = true;
                    // A certificate also present in b gets a second reference in the VRI Cert
                    // array, built from the new object's row and column. vriCerts is non-null here
                    // because b has certificates.
                    if (writeVri && PdfUtil.ContainsEntry(b.RawCrls, cert))
                    {
                        Tile vriReference = Tile.CreateTile(this.Reader);
                        await PdfUtil.WriteNumberPairAsync(this.Context, reference.GetRow(), reference.GetColumn(), vriReference);
                        await vriCerts.AddAsync(vriReference);
                        vriAdded = true;
                    }
                }
                // An existing array that received items is marked in use through its container. A
                // newly created array is covered by the DSS change flag.
                if (!listCreated && itemsAdded)
                {
                    this.MarkContainerInUse(certs);
                }
                if (writeVri && !vriCertsCreated && vriAdded)
                {
                    this.MarkContainerInUse(vriCerts);
                }
            }
            if (a.GetOcspCount() > 0)
            {
                // The flags are reset for each kind. Each response is written as its own stream
                // and mirrored into the VRI when b holds a response that SameFontIdentity treats
                // as equal.
                listCreated = false;
                itemsAdded = false;
                PdfArray ocsps = await dss.GetQuadAsync("OCSPs", false);
                if (ocsps == null)
                {
                    ocsps = PdfArray.Create(this.Reader);
                    await ocsps.FlushAsync(true);
                    await dss.AddEntryAsync("OCSPs", ocsps);
                    dssChanged = true;
                    listCreated = true;
                }
                vriAdded = false;
                for (int i = 0; i < a.GetOcspCount(); i++)
                {
                    OcspResponse response = a.GetOcsp(i);
                    PdfStream2 stream = await this.CreateDataStreamAsync(response.RawEncoding);
                    Tile reference = Tile.CreateTile(this.Reader);
                    await PdfUtil.ResolveObjectAsync(this.Context, stream, reference);
                    await ocsps.AddAsync(reference);
                    itemsAdded = true;
                    if (writeVri)
                    {
                        for (int j = 0; j < b.GetOcspCount(); j++)
                        {
                            if (PdfUtil.SameFontIdentity(b.GetOcsp(j), response))
                            {
                                Tile vriReference = Tile.CreateTile(this.Reader);
                                await PdfUtil.WriteNumberPairAsync(this.Context, reference.GetRow(), reference.GetColumn(), vriReference);
                                await vriOcsps.AddAsync(vriReference);
                                vriAdded = true;
                                break;
                            }
                        }
                    }
                }
                if (!listCreated && itemsAdded)
                {
                    this.MarkContainerInUse(ocsps);
                }
                if (writeVri && !vriOcspsCreated && vriAdded)
                {
                    this.MarkContainerInUse(vriOcsps);
                }
            }
            if (a.GetCrlCount() > 0)
            {
                // CRLs follow the OCSP pattern, with VRI membership decided by ObjectRefEquals.
                listCreated = false;
                itemsAdded = false;
                PdfArray crls = await dss.GetQuadAsync("CRLs", false);
                if (crls == null)
                {
                    crls = PdfArray.Create(this.Reader);
                    await crls.FlushAsync(true);
                    await dss.AddEntryAsync("CRLs", crls);
                    dssChanged = true;
                    itemsAdded = true;
                }
                vriAdded = false;
                for (int i = 0; i < a.GetCrlCount(); i++)
                {
                    OcspSingleRequest crl = a.GetCrl(i);
                    PdfStream2 stream = await this.CreateDataStreamAsync(crl.RawEncoding);
                    Tile reference = Tile.CreateTile(this.Reader);
                    await PdfUtil.ResolveObjectAsync(this.Context, stream, reference);
                    await crls.AddAsync(reference);
                    itemsAdded = true;
                    if (writeVri)
                    {
                        for (int j = 0; j < b.GetCrlCount(); j++)
                        {
                            if (PdfUtil.ObjectRefEquals(b.GetCrl(j), crl, true))
                            {
                                Tile vriReference = Tile.CreateTile(this.Reader);
                                await PdfUtil.WriteNumberPairAsync(this.Context, reference.GetRow(), reference.GetColumn(), vriReference);
                                await vriCrls.AddAsync(vriReference);
                                vriAdded = true;
                                break;
                            }
                        }
                    }
                }
                if (!listCreated && itemsAdded)
                {
                    this.MarkContainerInUse(crls);
                }
                if (writeVri && !vriCrlsCreated && vriAdded)
                {
                    this.MarkContainerInUse(vriCrls);
                }
            }
            // An existing DSS that gained an array has its container marked in use. A new DSS was
            // handled when it was attached to the catalog.
            if (!dssCreated && dssChanged && PdfObject.IsType(dss.GetParent(), 8))
            {
                ((PdfStream4)dss.GetParent()).MarkInUse();
            }
            return true;
        }
        /// <summary>
        /// Walks parent links from a to the first object of type 8 and marks it in use. The walk
        /// ends without marking anything at the top of the chain or at an object that is its own
        /// parent.
        /// </summary>
        private void MarkContainerInUse(PdfArray a)
        {
            for (PdfObject node = a; node != null; node = node.parent)
            {
                if (PdfObject.IsType(node, 8))
                {
                    ((PdfStream4)node).MarkInUse();
                    return;
                }
                if (node == node.parent)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Builds the VRI dictionary key: ComputeHmac with sha1 over the signature Contents,
        /// written as upper-case hex in the invariant culture so the key does not depend on locale.
        /// Failures are rethrown as 838.
        /// </summary>
        private static string ComputeVriKey(byte[] a)
        {
            byte[] sha1Value = SecurityProviderBase.EmptyBytes;
            try
            {
                sha1Value = PdfUtil.ComputeHmac("sha1", a);
            }
            catch (PdfException ex)
            {
                throw new PdfException(838, PdfException.GetMessage(ex));
            }
            return StringUtil.BytesToHex(sha1Value).ToUpper(System.Globalization.CultureInfo.InvariantCulture);
        }
        private void ClearSignatureTimestamps()
        {
            signatureTimestamps.Clear();
        }
        /// <summary>
        /// Case-sensitive check against the five SubFilter names that WriteRevisionAsync accepts.
        /// </summary>
        public static bool IsSupportedSubFilter(string a)
        {
            return a.Equals("adbe.pkcs7.detached") ||
                a.Equals("ETSI.CAdES.detached") ||
                a.Equals("ETSI.RFC3161") ||
                a.Equals("adbe.pkcs7.sha1") ||
                a.Equals("PBAD.PAdES");
        }
        /// <summary>
        /// Returns false for every input.
        /// </summary>
        public static bool IsDeprecatedFilter(string a)
        {
            return false;
        }
        /// <summary>
        /// 0x85 = FlagSha256Digest (0x01) | FlagValidationInfo (0x04) | FlagEmbedCertificates
        /// (0x80).
        /// </summary>
        public static int GetDefaultFlags()
        {
            return 0x85;
        }
        /// <summary>
        /// Forwards to Callbacks.SetNumber when Callbacks is set. Otherwise the call does nothing.
        /// </summary>
        public void SetStatus(int code, string message)
        {
            if (this.Callbacks != null)
                this.Callbacks.SetNumber(code, message);
        }
        /// <summary>
        /// Forwards to Callbacks.SetField when Callbacks is set. Otherwise the call does nothing.
        /// </summary>
        public void SetDetail(string name, string value, string type, string extra)
        {
            if (this.Callbacks != null)
                this.Callbacks.SetField(name, value, type, extra);
        }
        /// <summary>
        /// Forwards to Callbacks.SetFieldBytes when Callbacks is set. Otherwise the call does
        /// nothing.
        /// </summary>
        public void SetBinary(string name, string value, string type, byte[] data)
        {
            if (this.Callbacks != null)
                this.Callbacks.SetFieldBytes(name, value, type, data);
        }
    }
}

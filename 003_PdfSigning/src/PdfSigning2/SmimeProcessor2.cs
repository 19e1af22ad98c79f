/*
 * Runs S/MIME-style encryption, signing, decryption, verification and decompression over one input
 * stream and one output stream. It is configured through typed setters or through string-keyed
 * options handled by ProcessOption. Each public operation goes through RunOperation, which clears
 * the stored hash, records the step in CurrentOperation, opens the streams, dispatches to an
 * internal method and then closes the streams, copying in-memory output into OutputBytes. Internal
 * methods either hand the whole job to a lazily created SmimeProcessor when UseProcessor allows
 * it, or configure a CmsEncoder to produce messages or a MimeSecurityReader to consume them.
 * ContentHeaders describe the input, and ResultHeaders receive the headers produced by the encoder
 * or reader.
 */
namespace PdfSigning2
{
    using App.CertificateStorage;
    using System;
    using System.Collections;
    using System.Globalization;
    using System.IO;

    /// <summary>
    /// Holds both configuration and per-operation state, so one instance processes one message at a
    /// time. Fields set during an operation, such as InputStream, OutputStream and ActiveVerifier,
    /// are shared by the internal methods it calls.
    /// </summary>
    internal class SmimeProcessor2
       : PdfConstants
    {
        /// <summary>
        /// Public operation codes. The public wrapper methods pass literals equal to the matching
        /// Step values, so both sets must keep the same numbers for the switch in RunOperation to
        /// dispatch correctly.
        /// </summary>
        public const int OperationNone = 0;
        public const int OperationReset = 1;
        public const int OperationEncrypt = 2;
        public const int OperationSignEncrypt = 3;
        public const int OperationEncryptSign = 4;
        public const int OperationDecrypt = 5;
        public const int OperationVerify = 6;
        /// <summary>
        /// Step codes dispatched by RunOperation. StepDecryptVerify, StepRecipients and StepSign
        /// have no Operation counterpart and are reached only through DecryptAndVerify,
        /// WriteRecipientList and SignMessage.
        /// </summary>
        internal const int StepIdle = 0;
        internal const int StepReset = 1;
        internal const int StepEncrypt = 2;
        internal const int StepSignEncrypt = 3;
        internal const int StepEncryptSign = 4;
        internal const int StepDecrypt = 5;
        internal const int StepVerify = 6;
        internal const int StepDecryptVerify = 7;
        internal const int StepRecipients = 8;
        internal const int StepSign = 9;
        public const int BackendNone = 0;
        public const int BackendNative = 1;
        public const int StreamModeRead = 0;
        public const int StreamModeWrite = 1;
        /// <summary>
        /// Step code of the operation in progress, 0 when idle. UseProcessor, OpenStreams and
        /// CloseStreams all read it, so it must be set before the streams are opened.
        /// </summary>
        protected internal int CurrentOperation;
        /// <summary>
        /// Key size in bits that SetCipherAlgorithm derives from the algorithm name; it stays 0
        /// when the name does not encode one.
        /// </summary>
        protected internal int CipherKeySize;
        protected internal bool NoBase64Encoding;
        protected internal int HashAlgorithmId;
        /// <summary>
        /// True when OpenStreams created the stream itself rather than taking an override. Owned
        /// streams are always flushed and dropped in CloseStreams and in the non-processor error
        /// path of RunOperation.
        /// </summary>
        protected internal bool InputStreamOwned;
        protected internal bool OutputStreamOwned;
        protected internal bool ContentEncodingEnabled;
        protected internal bool IncludeCertificates;
        protected internal bool EncodeOutput;
        protected internal bool OutputAsText;
        protected internal bool UseOaepPadding;
        protected internal bool UsePssPadding;
        protected internal bool RequireOaepPadding;
        protected internal bool RequirePssPadding;
        private bool UseAlgorithmOids;
        private bool VerifyCertChain;
        private bool NormalizeMic;
        private bool NormalizeCrlf;
        private bool DecodeTransferEncoding;
        private int SignerInfoType;
        private int RecipientInfoType;
        /// <summary>
        /// Caller-supplied streams from SetInputStream and SetOutputStream. When set, they take
        /// priority over file paths and byte arrays in OpenStreams and are not marked owned.
        /// </summary>
        protected internal StreamAdapter InputStreamOverride;
        protected internal StreamAdapter OutputStreamOverride;
        protected internal MultipartBody ContentWriter;
        protected internal Certificate2 SignerCertificate;
        protected internal Certificate2 VerifiedCertificate;
        protected internal Certificate2 DecryptionCertificate;
        protected internal Certificate2 RecipientCertificate;
        /// <summary>
        /// Lazily created SmimeProcessor, stored as object and cast back in GetProcessor.
        /// </summary>
        private object Processor;
        private IDocumentLogger Logger;
        private string InputFilePath;
        private byte[] InputBytes;
        private string OutputFilePath;
        private byte[] OutputBytes;
        /// <summary>
        /// Streams in use for the current operation. HasLeadingHeaders may replace InputStream with
        /// a pushback reader, so later steps must read through this field rather than through a
        /// saved reference.
        /// </summary>
        private StreamAdapter InputStream;
        private StreamAdapter OutputStream;
        /// <summary>
        /// Requests that CloseStreams also flush and drop a caller-supplied stream; owned streams
        /// get this treatment regardless.
        /// </summary>
        private bool CloseInputStream;
        private bool CloseOutputStream;
        /// <summary>
        /// Reader of a running VerifySignatureInternal call. It is non-null only while that call
        /// runs, so SetVerifiedCertificate can update the reader's trusted list mid-verification.
        /// </summary>
        private MimeSecurityReader ActiveVerifier;
        protected internal bool ApplyBase64Encoding = true;
        protected internal bool GenerateTimestamp = true;
        protected internal bool IncludeInternalHeaders = true;
        protected internal bool ParseInternalHeaders = true;
        protected internal bool UseRandomFilling = true;
        protected internal bool WrapDigestInfo = true;
        private bool Overwrite = true;
        private string OaepHashAlgorithm = "sha256";
        private string OaepMgf1HashAlgorithm = "";
        private string OaepParameters = "";
        protected internal ObjectList ContentHeaders = new ObjectList();
        protected internal ObjectList ResultHeaders = new ObjectList();
        protected internal string InputContentType = "";
        protected internal string InputContentTransferEncoding = "";
        private bool ProcessTransferEncoding = true;
        protected internal ObjectList RecipientCertificates = new ObjectList();
        protected internal ObjectList SignerCertificates = new ObjectList();
        protected internal string ContentTypeOverride = "";
        protected internal string ContentId = "";
        protected internal string ContentDisposition = "";
        protected internal string CipherAlgorithm = "";
        protected internal string DigestAlgorithm = "";
        protected internal string MimeHeaders = "";
        protected internal string CspName = "";
        protected internal string RecipientCertificateData = "";
        protected internal string RecipientCertificateFileName = "";
        protected internal string SmimeCapabilities = "";
        protected internal string SignatureScheme = "";
        protected internal string EncryptionPaddingScheme = "";
        /// <summary>
        /// Hash bytes from the last digest or verification. Every RunOperation call resets this to
        /// an empty array at its start.
        /// </summary>
        protected internal byte[] ComputedHash = PdfConstants.EmptyBytes;
        protected internal ObjectList AdditionalCertificates = new ObjectList();
        /// <summary>
        /// Map from dotted OID strings to the short distinguished-name labels that the constructor
        /// fills in.
        /// </summary>
        protected internal Hashtable OidNames = new Hashtable();
        /// <summary>
        /// A logger is kept only when the owner implements IDocumentLogger; otherwise OnError drops
        /// messages. ResetState runs here so the default cipher, digest and MIME headers exist
        /// before any option is applied.
        /// </summary>
        public SmimeProcessor2(object owner, object config) : base(config)
        {
            if (owner is IDocumentLogger)
                Logger = (IDocumentLogger)owner;
            ContentWriter = new MultipartBody(null, config);
            ResetState();
            SystemUtilities.SetSynchronized(OidNames, "1.2.840.113549.1.9.1", "E");
            SystemUtilities.SetSynchronized(OidNames, "2.5.4.3", "CN");
            SystemUtilities.SetSynchronized(OidNames, "2.5.4.6", "C");
            SystemUtilities.SetSynchronized(OidNames, "2.5.4.7", "L");
            SystemUtilities.SetSynchronized(OidNames, "2.5.4.8", "S");
            SystemUtilities.SetSynchronized(OidNames, "2.5.4.9", "STREET");
            SystemUtilities.SetSynchronized(OidNames, "2.5.4.10", "O");
            SystemUtilities.SetSynchronized(OidNames, "2.5.4.11", "OU");
            SystemUtilities.SetSynchronized(OidNames, "2.5.4.12", "T");
            SystemUtilities.SetSynchronized(OidNames, "2.5.4.17", "PostalCode");
        }

        public string HandleRequest(SettingsReader setting)
        {
            return ProcessOption(setting);
        }

        /// <summary>
        /// Dispatches one named option. Each branch either sets a field and returns an empty
        /// string, or, for a get, returns the current value as text, with booleans formatted by
        /// bool.ToString. Branches guarded by IsGet or !IsGet serve only that direction; a request
        /// in the other direction skips them and, like an unknown name, ends in base.ProcessOption.
        /// </summary>
        protected internal override string ProcessOption(SettingsReader setting)
        {
            if (setting.Is("GenerateSignatureTimestamp"))
            {
                // Timestamp generation can be read or changed only while the internal security
                // path is active.
                if (!GetUseInternalSecurity())
                    throw new EngineException(10204, "Generating timestamps is not configurable when using the Crypto API.");
                if (!setting.IsGet())
                {
                    GenerateTimestamp = setting.GetBool();
                    return "";
                }
                else
                    return GenerateTimestamp.ToString() ?? "";
            }
            else if (setting.Is("IncludeHeaders"))
            {
                if (!setting.IsGet())
                {
                    // IncludeHeaders maps to OutputAsText. When set, encryption writes the result
                    // headers into the output, and decryption and verification read a header block
                    // from the start of the input.
                    OutputAsText = setting.GetBool();
                    return "";
                }
                else
                    return OutputAsText.ToString() ?? "";
            }
            else if (setting.Is("UseRandomFilling"))
            {
                if (!setting.IsGet())
                {
                    UseRandomFilling = setting.GetBool();
                    return "";
                }
                else
                    return UseRandomFilling.ToString() ?? "";
            }
            else if (setting.Is("RecipientCert"))
            {
                if (!setting.IsGet())
                {
                    RecipientCertificateData = setting.GetString();
                    return "";
                }
                else
                    return RecipientCertificateData;
            }
            else if (setting.Is("RecipientCertFile"))
            {
                if (!setting.IsGet())
                {
                    RecipientCertificateFileName = setting.GetString();
                    return "";
                }
                else
                    return RecipientCertificateFileName;
            }
            else if (setting.Is("ApplyB64Encoding"))
            {
                if (!setting.IsGet())
                {
                    ApplyBase64Encoding = setting.GetBool();
                    // Keeps NoBase64Encoding as the inverse, so enabling Base64 here also clears
                    // that flag.
                    NoBase64Encoding = !ApplyBase64Encoding;
                    return "";
                }
                else
                    return ApplyBase64Encoding.ToString() ?? "";
            }
            else if (setting.Is("ParseInternalHeaders"))
            {
                if (!setting.IsGet())
                {
                    ParseInternalHeaders = setting.GetBool();
                    return "";
                }
                else
                    return ParseInternalHeaders.ToString() ?? "";
            }
            else if (setting.Is("IncludeInternalHeaders"))
            {
                if (!setting.IsGet())
                {
                    IncludeInternalHeaders = setting.GetBool();
                    return "";
                }
                else
                    return IncludeInternalHeaders.ToString() ?? "";
            }
            else if (setting.Is("InputMessageSigned") && setting.IsGet())
            {
                // Read-only request: it inspects ContentHeaders, not ResultHeaders, for a signed
                // content type.
                return IsSignedMessage().ToString() ?? "";
            }
            else if (setting.Is("InputMessageEncrypted") && setting.IsGet())
            {
                return IsEncryptedMessage().ToString() ?? "";
            }
            else if (setting.Is("useOAEP"))
            {
                if (!setting.IsGet())
                {
                    UseOaepPadding = setting.GetBool();
                    return "";
                }
                else
                    return UseOaepPadding.ToString() ?? "";
            }
            else if (setting.Is("OAEPRSAHashAlgorithm"))
            {
                if (setting.IsGet())
                    return GetOaepHashAlgorithm() ?? "";
                else
                {
                    SetOaepHashAlgorithm(setting.GetString());
                    return "";
                }
            }
            else if (setting.Is("OAEPMGF1HashAlgorithm"))
            {
                if (setting.IsGet())
                    return GetOaepMgf1HashAlgorithm() ?? "";
                else
                {
                    SetOaepMgf1HashAlgorithm(setting.GetString());
                    return "";
                }
            }
            else if (setting.Is("OAEPParams"))
            {
                if (setting.IsGet())
                    return GetOaepParameters() ?? "";
                else
                {
                    SetOaepParameters(setting.GetString());
                    return "";
                }
            }
            else if (setting.Is("ApplyB64Encoding"))
            {
                if (setting.IsGet())
                    return ApplyBase64Encoding.ToString() ?? "";
                else
                {
                    ApplyBase64Encoding = setting.GetBool();
                    return "";
                }
            }
            else if (setting.Is("NormalizeMIC"))
            {
                if (setting.IsGet())
                    return NormalizeMic.ToString() ?? "";
                else
                {
                    NormalizeMic = setting.GetBool();
                    return "";
                }
            }
            else if (setting.Is("NormalizeCRLF"))
            {
                if (setting.IsGet())
                    return NormalizeCrlf.ToString() ?? "";
                else
                {
                    NormalizeCrlf = setting.GetBool();
                    return "";
                }
            }
            else if (setting.Is("UsePSS"))
            {
                if (!setting.IsGet())
                {
                    UsePssPadding = setting.GetBool();
                    return "";
                }
                else
                    return UsePssPadding.ToString() ?? "";
            }
            else if (setting.Is("RequireOAEP"))
            {
                if (!setting.IsGet())
                {
                    RequireOaepPadding = setting.GetBool();
                    return "";
                }
                else
                    return RequireOaepPadding.ToString() ?? "";
            }
            else if (setting.Is("RequirePSS"))
            {
                if (!setting.IsGet())
                {
                    RequirePssPadding = setting.GetBool();
                    return "";
                }
                else
                    return RequirePssPadding.ToString() ?? "";
            }
            else if (setting.Is("WrapDigestInfo"))
            {
                if (setting.IsGet())
                    return GetWrapDigestInfo().ToString() ?? "";
                else
                {
                    SetWrapDigestInfo(setting.GetBool());
                    return "";
                }
            }
            else if (setting.Is("CloseInputStreamAfterProcess"))
            {
                if (setting.IsGet())
                    return CloseInputStream.ToString() ?? "";
                else
                {
                    CloseInputStream = setting.GetBool();
                    return "";
                }
            }
            else if (setting.Is("CloseOutputStreamAfterProcess"))
            {
                if (setting.IsGet())
                {
                    return CloseOutputStream.ToString() ?? "";
                }
                else
                {
                    CloseOutputStream = setting.GetBool();
                    return "";
                }
            }
            else if (setting.Is("SMIMECapabilities"))
            {
                if (setting.IsGet())
                    return SmimeCapabilities;
                else
                {
                    SmimeCapabilities = setting.GetText();
                    return "";
                }
            }
            else if (setting.Is("SignatureScheme") && setting.IsGet())
            {
                return SignatureScheme;
            }
            else if (setting.Is("EncryptionPaddingScheme") && setting.IsGet())
            {
                return EncryptionPaddingScheme;
            }
            else if (setting.Is("InputContentType"))
            {
                if (setting.IsGet())
                    return InputContentType;
                else
                {
                    InputContentType = setting.GetString();
                    return "";
                }
            }
            else if (setting.Is("InputContentTransferEncoding"))
            {
                if (setting.IsGet())
                    return InputContentTransferEncoding;
                else
                {
                    InputContentTransferEncoding = setting.GetString();
                    return "";
                }
            }
            else if (setting.Is("RecipientInfoType"))
            {
                if (setting.IsGet())
                    return RecipientInfoType.ToString() ?? "";
                else
                {
                    RecipientInfoType = setting.GetInt();
                    return "";
                }
            }
            else if (setting.Is("SignerInfoType"))
            {
                if (setting.IsGet())
                    return SignerInfoType.ToString() ?? "";
                else
                {
                    SignerInfoType = setting.GetInt();
                    return "";
                }
            }
            else if (setting.Is("UseAlgorithmOIDS"))
            {
                if (setting.IsGet())
                    return UseAlgorithmOids.ToString() ?? "";
                else
                {
                    UseAlgorithmOids = setting.GetBool();
                    return "";
                }
            }
            else if (setting.Is("VerifyCertChain"))
            {
                if (setting.IsGet())
                    return VerifyCertChain.ToString() ?? "";
                else
                {
                    VerifyCertChain = setting.GetBool();
                    return "";
                }
            }
            else if (setting.Is("VerifyMessageSignature") && !setting.IsGet())
            {
                // The value must hold exactly two comma-separated parts, signed data first and
                // content second. For example, the text A,B decodes A as the signature and B as
                // the content, while A alone or A,B,C throws.
                var parts = StringHelper.Split(setting.GetText(), ",", true);
                if (parts.Length != 2)
                    throw new EngineException(0, "Invalid input parameters.");
                var signedData = StringHelper.DecodeBinary(parts[0]);
                var content = StringHelper.DecodeBinary(parts[1]);
                VerifyDetachedSignature(signedData, content);
                return "";
            }
            else if (setting.Is("SignerCertsThumbprint") && !setting.IsGet())
            {
                // A write-direction request that still returns a value: the SHA-256 thumbprints of
                // the certificates found in the decoded CMS data.
                var data = StringHelper.DecodeBinary(setting.GetText());
                return ListSignerSubjects(data);
            }
            else if (setting.Is("ProcessTransferEncodingForResult"))
            {
                if (setting.IsGet())
                    return ProcessTransferEncoding.ToString() ?? "";
                else
                {
                    ProcessTransferEncoding = setting.GetBool();
                    return "";
                }
            }
            else if (setting.Is("Decompress"))
            {
                // Runs immediately in either direction, opening and closing the streams itself.
                Decompress();
                return "";
            }
            else if (setting.Is("UseFIPSCompliantAPI"))
            {
                if (setting.IsGet())
                    return base.ProcessOption(setting);
                else
                {
                    base.ProcessOption(setting);
                    // After FIPS mode is enabled, a current cipher equal to the 3DES OID is
                    // replaced by AESCBC256 unless CryptoProvider.AllowsAesCfbInFips returns true.
                    if (setting.GetBool() && CipherAlgorithm.Equals(OidMap.ToOid("3DES")) && !CryptoProvider.AllowsAesCfbInFips())
                        SetCipherAlgorithm("AESCBC256");
                }
            }
            else if (setting.Is("UseCryptoAPI"))
            {
                if (!setting.IsGet())
                {
                    // UseCryptoAPI is the inverse of the internal security flag. Enabling it is
                    // allowed only on Windows; disabling it is accepted everywhere.
                    if (!PdfConstants.IsWindows() && setting.GetBool())
                        throw new EngineException(ErrorUnsupported, "UseCryptoAPI is not supported on this operating system.");
                    SetUseInternalSecurity(!setting.GetBool());
                    return "";
                }
                else
                    return (!GetUseInternalSecurity()).ToString() ?? "";
            }
            else if (setting.Is("CSP"))
            {
                // CSP names apply only to the Crypto API path, so both get and set throw while
                // internal security is on.
                if (GetUseInternalSecurity())
                    throw new EngineException(10204, "Getting the CSP is not available when not using the Crypto API.");
                if (!setting.IsGet())
                {
                    SetCspName(setting.GetText());
                    return "";
                }
                else
                    return GetCspName();
            }
            else if (setting.Is("UseInternalSecurityAPI"))
            {
                if (!setting.IsGet())
                {
                    SetUseInternalSecurity(setting.GetBool());
                    return "";
                }
                else
                    return GetUseInternalSecurity().ToString() ?? "";
            }
            return base.ProcessOption(setting);
        }

        public bool IsSignedContent()
        {
            return HasSignedContentType();
        }

        public bool IsEnvelopedContent()
        {
            return HasEnvelopedContentType();
        }

        public void SetInputStream(StreamAdapter stream)
        {
            InputStreamOverride = stream;
        }

        public void SetOutputStream(StreamAdapter stream)
        {
            OutputStreamOverride = stream;
        }

        /// <summary>
        /// Parses the encoded bytes into a Certificate2 and appends it. Duplicates are not checked,
        /// and ResetState empties the list.
        /// </summary>
        public void AddRecipientCertificate(byte[] encoded)
        {
            Certificate2 certificate = new Certificate2(encoded);
            RecipientCertificates.Add(certificate);
        }

        /// <summary>
        /// Each public operation wrapper passes its step code to RunOperation, which handles stream
        /// setup and cleanup around the work.
        /// </summary>
        public void EncryptData()
        {
            RunOperation(2);
        }

        public void SignAndEncrypt()
        {
            RunOperation(3);
        }

        public void EncryptWithSignature()
        {
            RunOperation(4);
        }

        public void DecryptContent()
        {
            RunOperation(5);
        }

        public void VerifySignature()
        {
            RunOperation(6);
        }

        public void DecryptAndVerify()
        {
            RunOperation(7);
        }

        public void Reset()
        {
            RunOperation(1);
        }

        public void SetHashAlgorithmId(int id)
        {
            HashAlgorithmId = id;
        }

        /// <summary>
        /// Smart-card store certificates are rejected. Null is accepted and clears the signer.
        /// </summary>
        public void SetSigningCertificate(Certificate2 certificate)
        {
            if (certificate != null && certificate.IsSmartCardStore())
                throw new EngineException(ErrorUnsupported, "The SecurityKey store type is not supported for this operation.");
            SignerCertificate = certificate;
        }

        public Certificate2 GetSigningCertificate()
        {
            return SignerCertificate;
        }

        public void SetEncryptionCertificate(Certificate2 certificate)
        {
            RecipientCertificate = certificate;
        }

        public Certificate2 GetEncryptionCertificate()
        {
            return RecipientCertificate;
        }

        public void SetDecryptionCertificate(Certificate2 certificate)
        {
            DecryptionCertificate = certificate;
        }

        /// <summary>
        /// While VerifySignatureInternal is running, the new certificate is pushed straight into
        /// its reader, together with AdditionalCertificates. Otherwise it affects only later
        /// verifications.
        /// </summary>
        public void SetVerifiedCertificate(Certificate2 certificate)
        {
            VerifiedCertificate = certificate;
            if (ActiveVerifier != null)
                ActiveVerifier.SetSignerCertificates(BuildTrustedCertificates());
        }

        public Certificate2 GetVerifiedCertificate()
        {
            return VerifiedCertificate;
        }

        public ObjectList GetAdditionalCertificates()
        {
            return AdditionalCertificates;
        }

        public void SetNoBase64Encoding(bool value)
        {
            NoBase64Encoding = value;
        }

        public bool GetNoBase64Encoding()
        {
            return NoBase64Encoding;
        }

        public void SetContentEncodingEnabled(bool value)
        {
            ContentEncodingEnabled = value;
        }

        public bool GetContentEncodingEnabled()
        {
            return ContentEncodingEnabled;
        }

        public void SetWrapDigestInfo(bool value)
        {
            WrapDigestInfo = value;
        }

        public bool GetWrapDigestInfo()
        {
            return WrapDigestInfo;
        }

        /// <summary>
        /// Normalizes the name, derives CipherKeySize from it and then stores the OID form. For
        /// example, aesgcm becomes AESGCM, sets 128 bits and is then converted by OidMap, while
        /// 3DES sets 0. For the two OIDs checked at the end, a size still at 0 defaults to 128.
        /// </summary>
        public void SetCipherAlgorithm(string algorithm)
        {
            algorithm = algorithm.ToUpper(CultureInfo.InvariantCulture);
            CipherAlgorithm = StringHelper.NormalizeName(algorithm);
            if (CipherAlgorithm.Equals("RC2CBC40"))
            {
                CipherKeySize = 40;
            }
            else if (CipherAlgorithm.Equals("RC2CBC64"))
            {
                CipherKeySize = 64;
            }
            else if (CipherAlgorithm.Equals("RC2CBC128"))
            {
                CipherKeySize = 128;
            }
            else if (CipherAlgorithm.Equals("AESCBC128") || CipherAlgorithm.Equals("AESGCM") || CipherAlgorithm.Equals("AESGCM128"))
            {
                CipherKeySize = 128;
            }
            else if (CipherAlgorithm.Equals("AESCBC192") || CipherAlgorithm.Equals("AESGCM192"))
            {
                CipherKeySize = 192;
            }
            else if (CipherAlgorithm.Equals("AESCBC256") || CipherAlgorithm.Equals("AESGCM256"))
            {
                CipherKeySize = 256;
            }
            else
            {
                CipherKeySize = 0;
            }
            // The key size must be derived before this conversion, because the checks above
            // compare the normalized name, not the OID.
            CipherAlgorithm = OidMap.ToOid(CipherAlgorithm);
            if (CipherAlgorithm.Equals("1.2.840.113549.3.2") || CipherAlgorithm.Equals("2.16.840.1.101.3.4.1.2"))
            {
                if (CipherKeySize == 0)
                    CipherKeySize = 128;
            }
        }

        public string GetCipherAlgorithm()
        {
            return CipherAlgorithm;
        }

        public void SetIncludeCertificates(bool value)
        {
            IncludeCertificates = value;
        }

        public bool GetIncludeCertificates()
        {
            return IncludeCertificates;
        }

        public void SetMimeHeaders(string headers)
        {
            MimeHeaders = StringHelper.NormalizeName(headers);
        }

        public string GetMimeHeaders()
        {
            return MimeHeaders;
        }

        public void SetEncodeOutput(bool value)
        {
            EncodeOutput = value;
        }

        public bool GetEncodeOutput()
        {
            return EncodeOutput;
        }

        public void SetOutputAsText(bool value)
        {
            OutputAsText = value;
        }

        public bool GetOutputAsText()
        {
            return OutputAsText;
        }

        public void SetOverwrite(bool value)
        {
            Overwrite = value;
        }

        public bool GetOverwrite()
        {
            return Overwrite;
        }

        public ObjectList GetContentHeaders()
        {
            return ContentHeaders;
        }

        /// <summary>
        /// Formats ContentHeaders with FormatHeaders. This is the header text passed to
        /// MimeSecurityReader in most read paths.
        /// </summary>
        public string GetContentHeaderText()
        {
            return FormatHeaders(ContentHeaders);
        }

        public void SetContentHeaders(ObjectList headers)
        {
            ContentHeaders = headers;
        }

        public void ParseContentHeaders(string text)
        {
            HeaderList.ParseInto(ContentHeaders, text);
        }

        public ObjectList GetResultHeaders()
        {
            return ResultHeaders;
        }

        /// <summary>
        /// Builds header text. A named entry becomes the name, a colon, a space and the value,
        /// followed by LineEnding. A nameless entry becomes a space, the value and LineEnding, so
        /// it reads as a folded continuation line. For example, (Content-Type, text/plain) followed
        /// by an empty-named entry with value x gives Content-Type: text/plain and then a line
        /// holding a space and x.
        /// </summary>
        public string FormatHeaders(ObjectList headers)
        {
            string text = "";
            for (int i = 0;i < headers.Count;i++)
            {
                if (((TextPair)headers[i]).GetName().Length > 0)
                    text = text + ((TextPair)headers[i]).GetName() + ":";
                text = text + " " + ((TextPair)headers[i]).GetValue() + LineEnding;
            }
            return text;
        }

        public void SetResultHeaders(ObjectList headers)
        {
            ResultHeaders = headers;
        }

        public void ParseResultHeaders(string text)
        {
            HeaderList.ParseInto(ResultHeaders, text);
        }

        public string GetResultHeaderText()
        {
            return FormatHeaders(ResultHeaders);
        }

        /// <summary>
        /// Detects a signed result by a substring search in the lowercased ResultHeaders text, so a
        /// match anywhere in any header name or value counts.
        /// </summary>
        public bool HasSignedContentType()
        {
            string text = FormatHeaders(ResultHeaders).ToLower(CultureInfo.InvariantCulture);
            if (text.IndexOf("application/pkcs7-signature", StringComparison.Ordinal) != -1)
                return true;
            if (text.IndexOf("application/x-pkcs7-signature", StringComparison.Ordinal) != -1)
                return true;
            if (text.IndexOf("signed-data", StringComparison.Ordinal) != -1)
                return true;
            return false;
        }

        /// <summary>
        /// Uses the same substring approach as HasSignedContentType, looking only for
        /// enveloped-data.
        /// </summary>
        public bool HasEnvelopedContentType()
        {
            if (FormatHeaders(ResultHeaders).ToLower(CultureInfo.InvariantCulture).
                ToLower(CultureInfo.InvariantCulture).IndexOf("enveloped-data", StringComparison.Ordinal) != -1)
                return true;
            return false;
        }

        /// <summary>
        /// Checks the input's ContentHeaders rather than the result headers, using the same three
        /// signed markers as HasSignedContentType.
        /// </summary>
        public bool IsSignedMessage()
        {
            string text = FormatHeaders(ContentHeaders).ToLower(CultureInfo.InvariantCulture);
            if (text.IndexOf("application/pkcs7-signature", StringComparison.Ordinal) != -1)
                return true;
            if (text.IndexOf("application/x-pkcs7-signature", StringComparison.Ordinal) != -1)
                return true;
            if (text.IndexOf("signed-data", StringComparison.Ordinal) != -1)
                return true;
            return false;
        }

        /// <summary>
        /// Any pkcs7-mime or x-pkcs7-mime content type, or an enveloped-data marker anywhere in
        /// ContentHeaders, counts as encrypted.
        /// </summary>
        public bool IsEncryptedMessage()
        {
            string text = FormatHeaders(ContentHeaders).ToLower(CultureInfo.InvariantCulture);
            if (text.IndexOf("application/pkcs7-mime", StringComparison.Ordinal) != -1)
                return true;
            if (text.IndexOf("application/x-pkcs7-mime", StringComparison.Ordinal) != -1)
                return true;
            if (text.ToLower(CultureInfo.InvariantCulture).IndexOf("enveloped-data", StringComparison.Ordinal) != -1)
                return true;
            return false;
        }

        public void SetRecipientCertificates(ObjectList certificates)
        {
            RecipientCertificates = certificates;
        }

        public ObjectList GetRecipientCertificates()
        {
            return RecipientCertificates;
        }

        public ObjectList GetSignerCertificates()
        {
            return SignerCertificates;
        }

        public string GetDigestAlgorithm()
        {
            return DigestAlgorithm;
        }

        /// <summary>
        /// Uppercases and normalizes the name, then stores its OID form; for example, sha256
        /// becomes SHA256 before the OidMap conversion.
        /// </summary>
        public void SetDigestAlgorithm(string algorithm)
        {
            algorithm = algorithm.ToUpper(CultureInfo.InvariantCulture);
            DigestAlgorithm = OidMap.ToOid(StringHelper.NormalizeName(algorithm));
        }

        public string GetContentType()
        {
            return ContentTypeOverride;
        }

        public void SetContentType(string value)
        {
            ContentTypeOverride = value;
        }

        public string GetContentId()
        {
            return ContentId;
        }

        public void SetContentId(string value)
        {
            ContentId = value;
        }

        public string GetContentDisposition()
        {
            return ContentDisposition;
        }

        public void SetContentDisposition(string value)
        {
            ContentDisposition = value;
        }

        /// <summary>
        /// Returns ComputedHash encoded by StringHelper.Encode, or null when encoding throws.
        /// </summary>
        public byte[] GetDigestValue()
        {
            try
            {
                return StringHelper.Encode(ComputedHash, false);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public bool GetApplyBase64Encoding()
        {
            return ApplyBase64Encoding;
        }

        public void SetApplyBase64Encoding(bool value)
        {
            ApplyBase64Encoding = value;
        }

        public void SetLineWrapping(bool value)
        {
            ContentWriter.SetDontFoldHeaders(value);
        }

        protected internal string GetCspName()
        {
            return CspName;
        }

        protected internal void SetCspName(string name)
        {
            CspName = name;
        }

        /// <summary>
        /// Works like FormatHeaders, but a nameless entry is written without a leading space, so
        /// the two methods produce different text for continuation entries.
        /// DecryptAndVerifyInternal, ProcessSignedMessage and PrepareMimeHeaders use this form.
        /// </summary>
        public string FormatHeaderList(ObjectList headers)
        {
            string text = "";
            for (int i = 0;i < headers.Count;i++)
            {
                TextPair header = ((TextPair)headers[i]);
                if (header.GetName().Length > 0)
                    text = text + header.GetName() + ": ";
                text = text + header.GetValue() + LineEnding;
            }
            return text;
        }

        public string FormatResultHeaders()
        {
            return FormatHeaderList(ResultHeaders);
        }

        public bool GetUsePssPadding()
        {
            return UsePssPadding;
        }

        public void SetUsePssPadding(bool value)
        {
            UsePssPadding = value;
        }

        public bool GetUseOaepPadding()
        {
            return UseOaepPadding;
        }

        public void SetUseOaepPadding(bool value)
        {
            UseOaepPadding = value;
        }

        public void SetOaepHashAlgorithm(string algorithm)
        {
            OaepHashAlgorithm = algorithm;
        }

        public string GetOaepHashAlgorithm()
        {
            return OaepHashAlgorithm;
        }

        public string GetOaepMgf1HashAlgorithm()
        {
            return OaepMgf1HashAlgorithm;
        }

        public void SetOaepMgf1HashAlgorithm(string algorithm)
        {
            OaepMgf1HashAlgorithm = algorithm;
        }

        public void SetOaepParameters(string parameters)
        {
            OaepParameters = parameters;
        }

        public string GetOaepParameters()
        {
            return OaepParameters;
        }

        /// <summary>
        /// Creates the SmimeProcessor on first use and reuses it for every later operation on this
        /// instance.
        /// </summary>
        private SmimeProcessor GetProcessor()
        {
            if (Processor == null)
                Processor = new SmimeProcessor(this);
            return (SmimeProcessor)Processor;
        }

        /// <summary>
        /// Maps HashAlgorithmId to a hash name and stores the hash of data: 1 is sha1, 2 md5, 3
        /// sha-224, 4 sha-256, 5 sha-384 and 6 sha-512. Any other id, including the 0 that the
        /// signing paths set, returns without changing ComputedHash.
        /// </summary>
        protected internal void ComputeDigest(byte[] data)
        {
            string algorithm = "";
            if (HashAlgorithmId == 2)
            {
                algorithm = "md5";
            }
            else if (HashAlgorithmId == 1)
            {
                algorithm = "sha1";
            }
            else if (HashAlgorithmId == 4)
            {
                algorithm = "sha-256";
            }
            else if (HashAlgorithmId == 5)
            {
                algorithm = "sha-384";
            }
            else if (HashAlgorithmId == 6)
            {
                algorithm = "sha-512";
            }
            else if (HashAlgorithmId == 3)
            {
                algorithm = "sha-224";
            }
            else
            {
                return;
            }
            ComputedHash = CryptoProvider.ComputeHash(algorithm, data);
        }

        internal void ClearComputedHash()
        {
            ComputedHash = PdfConstants.EmptyBytes;
        }

        /// <summary>
        /// Restores per-message defaults: internal security, the 3DES cipher, the SHA256 digest,
        /// plain-text MIME headers, empty header and recipient lists, and no input or output. The
        /// signer, decryption and encryption certificates, the OAEP and PSS settings and the stream
        /// overrides keep their values.
        /// </summary>
        public void ResetState()
        {
            CurrentOperation = 0;
            IncludeCertificates = true;
            ContentEncodingEnabled = true;
            InputBytes = PdfConstants.EmptyBytes;
            OutputBytes = PdfConstants.EmptyBytes;
            ContentHeaders.Clear();
            ResultHeaders.Clear();
            RecipientCertificates.Clear();
            SetUseInternalSecurity(true);
            SetCipherAlgorithm("3DES");
            SetDigestAlgorithm("SHA256");
            MimeHeaders = "Content-Type: text/plain\r\n";
            InputFilePath = "";
            OutputFilePath = "";
            CloseInputStream = false;
            CloseOutputStream = false;
            UseRandomFilling = true;
            InputContentType = "";
            InputContentTransferEncoding = "";
            VerifiedCertificate = null;
            Overwrite = true;
            OutputAsText = false;
        }

        /// <summary>
        /// Runs one step end to end. CurrentOperation is set before OpenStreams because
        /// UseProcessor reads it to decide whether the processor hooks run. The idle and reset
        /// steps skip stream handling and return from inside the try, so CloseStreams is not
        /// reached for them.
        /// </summary>
        internal void RunOperation(int operation)
        {
            ClearComputedHash();
            CurrentOperation = operation;
            if (operation != StepIdle && operation != StepReset)
            {
                OpenStreams();
            }
            try
            {
                switch (operation)
                {
                    case StepIdle:
                    case StepReset:
                        ResetState();
                        return;
                    case StepEncrypt:
                        EncryptDataInternal();
                        break;
                    case StepSignEncrypt:
                        SignAndEncryptInternal();
                        break;
                    case StepEncryptSign:
                        EncryptWithSignatureInternal();
                        break;
                    case StepDecrypt:
                        DecryptContentInternal();
                        break;
                    case StepVerify:
                        VerifySignatureInternal();
                        break;
                    case StepDecryptVerify:
                        DecryptAndVerifyInternal();
                        break;
                    case StepRecipients:
                        ExtractRecipients();
                        break;
                    case StepSign:
                        SignMessageInternal();
                        break;
                }
            }
            catch (EngineException ex)
            {
                // On an EngineException, either the processor hook runs or the owned streams are
                // flushed and dropped, with any flush error ignored, so the original exception is
                // the one rethrown. Only EngineException is handled here, and CurrentOperation
                // keeps the failed step's value afterwards.
                if (UseProcessor())
                    GetProcessor().OnBeforeEncrypt();
                else
                {
                    try
                    {
                        if (InputStreamOwned)
                        {
                            InputStream.Flush();
                            InputStream = null;
                        }
                        if (OutputStreamOwned)
                        {
                            OutputStream.Flush();
                            OutputStream = null;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                throw ex;
            }
            // On success, the streams are closed and in-memory output is captured before the
            // operation is marked idle again.
            CloseStreams();
            CurrentOperation = 0;
        }

        public void WriteRecipientList()
        {
            RunOperation(StepRecipients);
        }

        public void SignMessage()
        {
            RunOperation(StepSign);
        }

        /// <summary>
        /// Hands the content header text and the input to EnvelopedDataDecryptor. Nothing is
        /// written to OutputStream, and CloseStreams skips output capture for this step.
        /// </summary>
        public void ExtractRecipients()
        {
            EnvelopedDataDecryptor decryptor = new EnvelopedDataDecryptor(Logger);
            decryptor.SetStrictMode(UseAlgorithmOids);
            decryptor.Decrypt(FormatHeaderList(ContentHeaders), InputStream);
        }

        /// <summary>
        /// Reads a leading header block into ContentHeaders, then runs a MimeSecurityReader that
        /// writes to OutputStream, with verification and chain checking enabled. No result headers
        /// are parsed here.
        /// </summary>
        public void SignMessageInternal()
        {
            // When OutputAsText is true, HasLeadingHeaders is not evaluated. The input is then
            // assumed to start with headers and is neither probed nor wrapped.
            if (OutputAsText || HasLeadingHeaders())
                ReadHeaderBlock();
            MimeSecurityReader reader = new MimeSecurityReader(Logger, Config, OutputStream);
            reader.SetVerificationStarted(true);
            reader.SetCheckCertificateChain(true);
            reader.ProcessMessage(GetContentHeaderText(), InputStream);
        }

        /// <summary>
        /// Encrypts only: BuildPipeline receives encrypt true, compress false and sign false,
        /// following the parameter order used in ProcessWithOptions. MimeHeaders is rebuilt from
        /// ContentHeaders first, and the recipient list must hold at least one non-empty
        /// certificate.
        /// </summary>
        public void EncryptDataInternal()
        {
            if (UseProcessor())
            {
                // The processor path does all the work itself, bypassing header preparation and
                // recipient validation.
                GetProcessor().Encrypt(InputStream, OutputStream, ContentHeaders, ResultHeaders);
                return;
            }
            PrepareMimeHeaders(StepEncrypt);
            ValidateRecipients();
            CmsEncoder encoder = new CmsEncoder(Config);
            encoder.SetCipherAlgorithm(CipherAlgorithm);
            encoder.SetRecipients(RecipientCertificates);
            encoder.SetOaepEnabled(UseOaepPadding);
            encoder.SetHashAlgorithm(GetOaepHashAlgorithm());
            encoder.SetRecipientLabel(GetOaepMgf1HashAlgorithm());
            encoder.SetExtraHeaders(GetOaepParameters());
            encoder.SetAttributeFlags(RecipientInfoType);
            // The inner MIME headers are embedded only when IncludeInternalHeaders is set;
            // otherwise an empty string is passed.
            StreamAdapter encoded = encoder.BuildPipeline(InputStream, true, false, false, IncludeInternalHeaders ? MimeHeaders : "", ApplyBase64Encoding, 0);
            try
            {
                // Result headers either go into the output ahead of the body, when OutputAsText is
                // set, or into ResultHeaders for the caller to read.
                if (OutputAsText)
                    OutputStream.WriteAll(StringHelper.GetBytes(encoder.GetMimeHeaders()));
                else
                    ParseResultHeaders(encoder.GetMimeHeaders());
                var count = 0;
                var buffer = new byte[65536];
                // Copies the pipeline to the output in 64 KiB chunks until Read returns 0 or less.
                // An IOException from either side is rethrown as an EngineException.
                while ((count = encoded.Read(buffer)) > 0)
                {
                    OutputStream.Write(buffer, 0, count);
                }
            }
            catch (IOException ex)
            {
                throw new EngineException(10220, "Unable to encrypt stream (" + EngineException.Describe(ex, true) + ").");
            }
        }

        /// <summary>
        /// In the encoder path this method signs without encrypting: BuildPipeline receives encrypt
        /// false and sign true. The processor path calls Sign. A signer certificate with a stored
        /// key is required, and HashAlgorithmId is reset to 0, so a later ComputeDigest call
        /// computes nothing.
        /// </summary>
        public void SignAndEncryptInternal()
        {
            if (UseProcessor())
            {
                GetProcessor().Sign(InputStream, OutputStream, ContentHeaders, ResultHeaders);
                return;
            }
            PrepareMimeHeaders(StepSignEncrypt);
            RequireDigitalId();
            HashAlgorithmId = 0;
            CmsEncoder encoder = new CmsEncoder(Config);
            encoder.SetIncludeSigningTime(NoBase64Encoding);
            encoder.SetSigner(SignerCertificate);
            encoder.SetSigningDays(SignerInfoType);
            encoder.SetSecondSigner(RecipientCertificate);
            encoder.SetDetachedMode(ContentEncodingEnabled);
            encoder.SetIncludeContentType(GenerateTimestamp);
            encoder.SetDigestName(DigestAlgorithm);
            encoder.SetIncludeSmimeCaps(IncludeCertificates);
            encoder.SetIncludeSignerCerts(EncodeOutput);
            encoder.SetIncludeSignerInfo(WrapDigestInfo);
            encoder.SetUnbufferedMode(UsePssPadding);
            encoder.SetDecodeTransferEncoding(DecodeTransferEncoding);
            encoder.SetSignedAttributes(SmimeCapabilities);
            // StepIdle is passed here only for its value 0, as the last BuildPipeline argument;
            // EncryptDataInternal passes the same value as a literal.
            StreamAdapter encoded = encoder.BuildPipeline(InputStream, false, false, true, IncludeInternalHeaders ? MimeHeaders : "", ApplyBase64Encoding, StepIdle);
            try
            {
                if (OutputAsText)
                    OutputStream.WriteAll(StringHelper.GetBytes(encoder.GetMimeHeaders()));
                else
                    ParseResultHeaders(encoder.GetMimeHeaders());
                var count = 0;
                var buffer = new byte[65536];
                while ((count = encoded.Read(buffer)) > 0)
                {
                    OutputStream.Write(buffer, 0, count);
                }
            }
            catch (IOException ex)
            {
                throw new EngineException(10220, "Unable to encrypt stream (" + EngineException.Describe(ex, true) + ").");
            }
        }

        /// <summary>
        /// Both encrypts and signs (encrypt true, sign true). After validating the recipients, it
        /// configures the encoder with both the signer and the recipient settings.
        /// </summary>
        public void EncryptWithSignatureInternal()
        {
            if (UseProcessor())
            {
                GetProcessor().SignAndEncrypt(InputStream, OutputStream, ContentHeaders, ResultHeaders);
                return;
            }
            PrepareMimeHeaders(StepEncryptSign);
            ValidateRecipients();
            // HashAlgorithmId is cleared here too, using StepIdle for its value 0.
            HashAlgorithmId = StepIdle;
            CmsEncoder encoder = new CmsEncoder(Config);
            encoder.SetIncludeSigningTime(NoBase64Encoding);
            encoder.SetSigner(SignerCertificate);
            encoder.SetSecondSigner(RecipientCertificate);
            encoder.SetDetachedMode(ContentEncodingEnabled);
            encoder.SetCipherAlgorithm(CipherAlgorithm);
            encoder.SetIncludeContentType(GenerateTimestamp);
            encoder.SetDigestName(DigestAlgorithm);
            encoder.SetIncludeSmimeCaps(IncludeCertificates);
            encoder.SetIncludeSignerCerts(EncodeOutput);
            encoder.SetRecipients(RecipientCertificates);
            encoder.SetOaepEnabled(UseOaepPadding);
            encoder.SetHashAlgorithm(GetOaepHashAlgorithm());
            encoder.SetRecipientLabel(GetOaepMgf1HashAlgorithm());
            encoder.SetExtraHeaders(GetOaepParameters());
            encoder.SetIncludeSignerInfo(WrapDigestInfo);
            encoder.SetUnbufferedMode(UsePssPadding);
            encoder.SetDecodeTransferEncoding(DecodeTransferEncoding);
            encoder.SetAttributeFlags(RecipientInfoType);
            encoder.SetSigningDays(SignerInfoType);
            encoder.SetSignedAttributes(SmimeCapabilities);
            StreamAdapter encoded = encoder.BuildPipeline(InputStream, true, false, true, IncludeInternalHeaders ? MimeHeaders : "", ApplyBase64Encoding, StepIdle);
            try
            {
                if (OutputAsText)
                    OutputStream.WriteAll(StringHelper.GetBytes(encoder.GetMimeHeaders()));
                else
                    ParseResultHeaders(encoder.GetMimeHeaders());
                var count = 0;
                var buffer = new byte[65536];
                while ((count = encoded.Read(buffer)) > 0)
                {
                    OutputStream.Write(buffer, 0, count);
                }
            }
            catch (IOException ex)
            {
                throw new EngineException(10220, "Unable to encrypt stream (" + EngineException.Describe(ex, true) + ").");
            }
        }

        /// <summary>
        /// Reads an optional header block, then decrypts through the processor or through a
        /// MimeSecurityReader. Afterwards, the reader's headers go to ResultHeaders, and its inner
        /// content type is stored through SetCipherAlgorithm, which also recomputes CipherKeySize.
        /// Its content algorithm is stored in EncryptionPaddingScheme.
        /// </summary>
        public void DecryptContentInternal()
        {
            if (OutputAsText || HasLeadingHeaders())
                ReadHeaderBlock();
            if (UseProcessor())
            {
                GetProcessor().Decrypt(InputStream, OutputStream, ContentHeaders, ResultHeaders);
                return;
            }
            MimeSecurityReader reader = new MimeSecurityReader(Logger, Config, OutputStream);
            reader.SetStrictPadding(UseRandomFilling);
            reader.SetDecryptionActive(true);
            reader.SetLenientDecryption(RequireOaepPadding);
            reader.SetCheckRevocation(RequirePssPadding);
            // SignerCertificate serves as the reader's recipient certificate and
            // DecryptionCertificate as its rollover certificate. The recipient name and file come
            // from the RecipientCert and RecipientCertFile options.
            reader.SetRecipientCertificate(SignerCertificate);
            reader.SetRolloverCertificate(DecryptionCertificate);
            reader.SetRecipientCertName(RecipientCertificateData);
            reader.SetRecipientCertFile(RecipientCertificateFileName);
            reader.SetAutoDetectEncoding(ProcessTransferEncoding);
            reader.SetKeepHeaders(ParseInternalHeaders);
            reader.ProcessMessage(GetContentHeaderText(), InputStream);
            ParseResultHeaders(reader.GetCurrentHeaders());
            SetCipherAlgorithm(reader.GetInnerContentType());
            EncryptionPaddingScheme = reader.GetContentAlgorithm();
            if (reader.WasDecrypted())
            {
                throw new EngineException(10192, "Unable to decrypt message.");
            }
        }

        /// <summary>
        /// Runs outside RunOperation: it opens and closes the streams itself, so CurrentOperation
        /// and ComputedHash keep their previous values. The reader gets neither decryption nor
        /// verification enabled.
        /// </summary>
        private void Decompress()
        {
            OpenStreams();
            if (OutputAsText || HasLeadingHeaders())
                ReadHeaderBlock();
            MimeSecurityReader reader = new MimeSecurityReader(Logger, Config, OutputStream);
            reader.SetAutoDetectEncoding(ProcessTransferEncoding);
            reader.SetKeepHeaders(ParseInternalHeaders);
            reader.ProcessMessage(GetContentHeaderText(), InputStream);
            ParseResultHeaders(reader.GetCurrentHeaders());
            CloseStreams();
        }

        /// <summary>
        /// Errors are wrapped in EncryptionException. An EngineException with code 10201 keeps that
        /// code, and anything else is reported as 10196. The reader is stored in ActiveVerifier for
        /// the duration and cleared in finally, even on failure.
        /// </summary>
        public void VerifySignatureInternal()
        {
            if (OutputAsText || HasLeadingHeaders())
                ReadHeaderBlock();
            if (UseProcessor())
            {
                GetProcessor().Verify(InputStream, OutputStream, ContentHeaders, ResultHeaders);
                return;
            }
            try
            {
                ActiveVerifier = new MimeSecurityReader(Logger, Config, OutputStream);
                ActiveVerifier.SetVerificationStarted(true);
                ActiveVerifier.SetLenientDecryption(RequireOaepPadding);
                ActiveVerifier.SetCheckRevocation(RequirePssPadding);
                ActiveVerifier.SetSignerCertificates(BuildTrustedCertificates());
                ActiveVerifier.SetKeepHeaders(ParseInternalHeaders);
                ActiveVerifier.SetVerifyContentOnly(VerifyCertChain);
                ActiveVerifier.SetAllowUntrustedSigner(NormalizeMic);
                ActiveVerifier.ProcessMessage(GetContentHeaderText(), InputStream);
                // Because BuildTrustedCertificates includes VerifiedCertificate, the next
                // verification on this instance also passes this signer as a trusted certificate.
                ParseResultHeaders(ActiveVerifier.GetCurrentHeaders());
                VerifiedCertificate = ActiveVerifier.GetSignerCertificate();
                SignerCertificates = ActiveVerifier.GetSignerList();
                SmimeCapabilities = ActiveVerifier.GetSignerKeyId();
            }
            catch (Exception ex)
            {
                if (ex is EngineException)
                {
                    int code = ((EngineException)ex).GetCode();
                    if (code != 10201)
                        code = 10196;
                    throw new EncryptionException(ex, code, "Unable to verify signature: " + EngineException.GetMessage(ex));
                }
                else
                    throw new EncryptionException(ex, 10196, "Unable to verify signature: " + EngineException.GetMessage(ex));
            }
            finally
            {
                ActiveVerifier = null;
            }
        }

        /// <summary>
        /// Verifies a detached CMS signature over content held in memory, without using the
        /// streams. Chain certificates are appended to SignerCertificates rather than replacing it.
        /// The result's Reason, SignatureBuffer, Location and ContactInfo are copied into
        /// DigestAlgorithm, ComputedHash, SmimeCapabilities and SignatureScheme. Errors are wrapped
        /// the same way as in VerifySignatureInternal.
        /// </summary>
        public void VerifyDetachedSignature(byte[] signedData, byte[] content)
        {
            try
            {
                CmsSignatureVerifier verifier = new CmsSignatureVerifier((IDocumentLogger)null, (IStreamSink)null, BuildTrustedCertificates(), "");
                verifier.SetRequireRsaPss(RequirePssPadding);
                SigningOptions result = verifier.VerifyContent(signedData, content, false);
                SignerCertificates.AddRange(verifier.GetChainCertificates());
                VerifiedCertificate = result.SignerCertificate;
                SetDigestAlgorithm(result.Reason);
                ComputedHash = result.SignatureBuffer;
                SmimeCapabilities = result.Location;
                SignatureScheme = result.ContactInfo;
            }
            catch (Exception ex)
            {
                if (ex is EngineException)
                {
                    int code = ((EngineException)ex).GetCode();
                    if (code != 10201)
                        code = 10196;
                    throw new EncryptionException(ex, code, "Unable to verify signature: " + EngineException.GetMessage(ex));
                }
                else
                    throw new EncryptionException(ex, 10196, "Unable to verify signature: " + EngineException.GetMessage(ex));
            }
        }

        /// <summary>
        /// Decodes the data as a ContentInfo whose content must be TbsCertificate3, or the cast
        /// throws, and walks its optionalFieldZero certificate set. Each choice holding a plain or
        /// Extended certificate contributes its SHA-256 thumbprint, and other choices are skipped.
        /// Two usable certificates give T1, LineEnding, T2; none gives an empty string.
        /// </summary>
        public string ListSignerSubjects(byte[] data)
        {
            ContentInfo2 contentInfo = new ContentInfo2();
            contentInfo.DecodeExact(data);
            TbsCertificate3 signedData = (TbsCertificate3)contentInfo.ExplicitContent.Inner;
            var subjects = new TextBuilder();
            for (int i = 0;i < signedData.optionalFieldZero.ChildCount();i++)
            {
                CertificateChoice choice = (CertificateChoice)signedData.optionalFieldZero.GetChild(i);
                Certificate2 certificate = null;
                if (choice.Certificate != null)
                {
                    certificate = new Certificate2(choice.Certificate.GetEncoded());
                }
                else if (choice.Extended != null)
                {
                    certificate = new Certificate2(choice.Extended.Info.Certificate.GetEncoded());
                }
                if (certificate != null)
                {
                    if (subjects.Length() > 0)
                        subjects.Append(LineEnding);
                    subjects.Append(certificate.GetSha256Thumbprint());
                }
            }
            return subjects.GetText();
        }

        /// <summary>
        /// Builds a new list on each call, holding AdditionalCertificates first and then
        /// VerifiedCertificate, so AdditionalCertificates itself is never handed to a reader.
        /// </summary>
        private ObjectList BuildTrustedCertificates()
        {
            ObjectList certificates = new ObjectList();
            if (AdditionalCertificates != null && AdditionalCertificates.Count > 0)
                certificates.AddRange(AdditionalCertificates);
            if (VerifiedCertificate != null)
                certificates.Add(VerifiedCertificate);
            return certificates;
        }

        /// <summary>
        /// Decrypts and verifies in one reader pass. It requires a signer certificate with a stored
        /// key, which is also passed as the reader's recipient certificate. Unlike
        /// VerifySignatureInternal, it formats ContentHeaders with FormatHeaderList and does not
        /// wrap errors in EncryptionException.
        /// </summary>
        public void DecryptAndVerifyInternal()
        {
            if (OutputAsText || HasLeadingHeaders())
                ReadHeaderBlock();
            if (UseProcessor())
            {
                GetProcessor().DecryptAndVerify(InputStream, OutputStream, ContentHeaders, ResultHeaders);
                return;
            }
            RequireDigitalId();
            MimeSecurityReader reader = new MimeSecurityReader(Logger, Config, OutputStream);
            reader.SetStrictPadding(UseRandomFilling);
            reader.SetDecryptionActive(true);
            reader.SetVerificationStarted(true);
            reader.SetAutoDetectEncoding(ProcessTransferEncoding);
            reader.SetLenientDecryption(RequireOaepPadding);
            reader.SetCheckRevocation(RequirePssPadding);
            reader.SetRecipientCertificate(SignerCertificate);
            reader.SetRecipientCertName(RecipientCertificateData);
            reader.SetRecipientCertFile(RecipientCertificateFileName);
            reader.SetSignerCertificates(BuildTrustedCertificates());
            reader.SetVerifyContentOnly(VerifyCertChain);
            reader.ProcessMessage(FormatHeaderList(ContentHeaders), InputStream);
            ParseResultHeaders(reader.GetCurrentHeaders());
            VerifiedCertificate = reader.GetSignerCertificate();
            SignerCertificates = reader.GetSignerList();
            if (reader.WasDecrypted())
            {
                throw new EngineException(10192, "Unable to decrypt message.");
            }
        }

        /// <summary>
        /// Peeks at up to 8192 bytes to check whether the input starts with a header block ended by
        /// HeaderTerminator. A header block longer than that has no terminator within the peeked
        /// bytes and counts as absent.
        /// </summary>
        public bool HasLeadingHeaders()
        {
            try
            {
                bool found = false;
                LineEndingReader reader = null;
                if (InputStream is LineEndingReader)
                {
                    reader = (LineEndingReader)InputStream;
                }
                else
                {
                    // An input that already is a LineEndingReader is used as it is; any other
                    // input is wrapped.
                    reader = new LineEndingReader(InputStream);
                }
                byte[] buffer = new byte[8192];
                int count = reader.Read(buffer);
                if (count > 0)
                {
                    ByteBuffer2 data = new ByteBuffer2(buffer, 0, count);
                    int end = data.IndexOf(PdfConstants.HeaderTerminator);
                    if (end >= 0 && MimeSecurityReader.LooksLikeHeaderBlock(data.GetRange(0, end), true))
                        found = true;
                    // All bytes read are pushed back whether or not a header block was found.
                    reader.PushBack(data.ToArray());
                }
                // InputStream is replaced with the pushback reader, so the next read, including
                // ReadHeaderBlock, starts again at the first byte.
                InputStream = reader;
                return found;
            }
            catch (IOException ex)
            {
                throw new EngineException(0, "Error reading data:" + EngineException.GetMessage(ex));
            }
        }

        /// <summary>
        /// Consumes bytes up to and including the first blank line, accepting LF LF or LF CR LF
        /// after a line, and parses them into ContentHeaders. For example, A: 1, CR, LF, CR, LF,
        /// then body stops after the second LF and leaves body unread. Without a blank line, it
        /// reads to the end of the input.
        /// </summary>
        public void ReadHeaderBlock()
        {
            try
            {
                ByteBuffer2 header = new ByteBuffer2();
                int value = 0;
                while ((value = InputStream.ReadByte()) > -1)
                {
                    header.Append((byte)value);
                    if (value == 10)
                    {
                        value = InputStream.ReadByte();
                        header.Append((byte)value);
                        if (value == 13)
                        {
                            value = InputStream.ReadByte();
                            header.Append((byte)value);
                            if (value == 10)
                                break;
                        }
                        else if (value == 10)
                            break;
                    }
                }
                ParseContentHeaders(header.GetString());
            }
            catch (IOException ex)
            {
                throw new EngineException(0, "Error reading data:" + EngineException.GetMessage(ex));
            }
        }

        /// <summary>
        /// Chooses the SmimeProcessor path: never off Windows, always when the Crypto API is
        /// selected, and otherwise only for steps other than StepSignEncrypt and StepVerify when
        /// the signer or verified certificate reports an IdEcPublicKey key.
        /// </summary>
        private bool UseProcessor()
        {
            if (!PdfConstants.IsWindows())
                return false;
            if (!GetUseInternalSecurity())
                return true;
            return CurrentOperation != StepSignEncrypt && CurrentOperation != StepVerify && ((SignerCertificate != null && SignerCertificate.GetKeyAlgorithmName() == "IdEcPublicKey") || (VerifiedCertificate != null && VerifiedCertificate.GetKeyAlgorithmName() == "IdEcPublicKey"));
        }

        /// <summary>
        /// Resolves the streams for an operation. Input comes from the override, else the input
        /// file, else InputBytes; output comes from the override, else the output file, else a new
        /// MemoryBuffer. Streams created here are marked owned. With Overwrite off, an existing
        /// output file aborts the call before any stream is opened.
        /// </summary>
        protected internal void OpenStreams()
        {
            if (UseProcessor() && CurrentOperation != StepRecipients)
            {
                GetProcessor().OnBeforeSign();
            }
            if (OutputStreamOverride == null && OutputFilePath.Length > 0 && !Overwrite && new TempFile(OutputFilePath).Exists())
            {
                throw new EngineException(10289, "OutputFile already exists and Overwrite is False.");
            }
            InputStreamOwned = OutputStreamOwned = false;
            InputStream = InputStreamOverride;
            if (InputStream == null)
            {
                if (!StringHelper.IsNullOrEmpty(InputFilePath))
                {
                    try
                    {
                        InputStream = StreamAdapter.Wrap(new StreamWrapper(StreamAdapter.Open(new FileSource(InputFilePath))));
                    }
                    catch (FileNotFoundException ex)
                    {
                        throw new EngineException(ex);
                    }
                }
                else
                    InputStream = new ByteArrayStream(InputBytes);
                InputStreamOwned = true;
            }
            // CRLF normalization wraps whichever input was chosen, including a caller's stream.
            if (NormalizeCrlf)
                InputStream = new LineEndingReader(InputStream, true);
            OutputStream = OutputStreamOverride;
            if (OutputStream == null)
            {
                if (!StringHelper.IsNullOrEmpty(OutputFilePath))
                {
                    try
                    {
                        OutputStream = StreamAdapter.Wrap(new FileWriteStream(StreamAdapter.Open(new FileHandleStream(OutputFilePath))));
                    }
                    catch (FileNotFoundException ex)
                    {
                        throw new EngineException(ex);
                    }
                }
                else
                    OutputStream = new MemoryBuffer();
                OutputStreamOwned = true;
            }
        }

        /// <summary>
        /// Runs the processor hook, then flushes and drops the streams that are owned or flagged
        /// for closing. For owned output outside StepRecipients, the written bytes are copied into
        /// OutputBytes from a MemoryBuffer or from a MemoryStream base stream; file output leaves
        /// OutputBytes unchanged.
        /// </summary>
        protected internal void CloseStreams()
        {
            if (UseProcessor() && CurrentOperation != StepRecipients)
            {
                GetProcessor().OnBeforeEncrypt();
            }
            try
            {
                if (InputStreamOwned || CloseInputStream)
                {
                    InputStream.Flush();
                    InputStream = null;
                }
                if (OutputStreamOwned && CurrentOperation != StepRecipients)
                {
                    if (OutputStream != null)
                    {
                        Stream stream = OutputStream.BaseStream;
                        if (stream is MemoryStream)
                            OutputBytes = ((MemoryStream)stream).ToArray();
                    }
                    if (OutputStream is MemoryBuffer)
                        OutputBytes = ((MemoryBuffer)OutputStream).ToArray();
                }
                if (OutputStreamOwned || CloseOutputStream)
                {
                    OutputStream.Flush();
                    OutputStream = null;
                }
            }
            catch (IOException ex)
            {
                throw new EngineException(0, "Error writing data (" + EngineException.Describe(ex, true) + ").");
            }
        }

        /// <summary>
        /// A signer must be set and must report HasStoredKey; one condition checks both.
        /// </summary>
        protected internal void RequireDigitalId()
        {
            if (SignerCertificate == null || !SignerCertificate.HasStoredKey())
                throw new EngineException(10222, "No digital id was specified.");
        }

        /// <summary>
        /// Builds a message in one call, with each stage chosen by the flags, outside RunOperation,
        /// so CurrentOperation and ComputedHash are left untouched. MimeHeaders is embedded as it
        /// stands, without PrepareMimeHeaders or the IncludeInternalHeaders check. ResultHeaders is
        /// filled after the body is copied, and CloseStreams runs in finally even on failure.
        /// </summary>
        public void ProcessWithOptions(bool compress, bool sign, bool encrypt, int flags)
        {
            OpenStreams();
            try
            {
                CmsEncoder encoder = new CmsEncoder(Config);
                encoder.SetIncludeSigningTime(NoBase64Encoding);
                encoder.SetSigner(SignerCertificate);
                encoder.SetSecondSigner(RecipientCertificate);
                encoder.SetDetachedMode(ContentEncodingEnabled);
                encoder.SetCipherAlgorithm(CipherAlgorithm);
                encoder.SetDigestName(DigestAlgorithm);
                encoder.SetRecipients(RecipientCertificates);
                encoder.SetOaepEnabled(UseOaepPadding);
                encoder.SetHashAlgorithm(GetOaepHashAlgorithm());
                encoder.SetRecipientLabel(GetOaepMgf1HashAlgorithm());
                encoder.SetExtraHeaders(GetOaepParameters());
                encoder.SetIncludeSignerInfo(WrapDigestInfo);
                encoder.SetUnbufferedMode(UsePssPadding);
                StreamAdapter encoded = encoder.BuildPipeline(InputStream, encrypt, compress, sign, MimeHeaders, ApplyBase64Encoding, flags);
                try
                {
                    int count = 0;
                    byte[] buffer = new byte[65536];
                    while ((count = encoded.Read(buffer)) > 0)
                    {
                        OutputStream.Write(buffer, 0, count);
                    }
                    encoded.Flush();
                    OutputStream.Flush();
                    ParseResultHeaders(encoder.GetMimeHeaders());
                }
                catch (IOException ex)
                {
                    throw new EngineException(10220, "Unable to encrypt stream(" + EngineException.Describe(ex, true) + ").");
                }
            }
            finally
            {
                CloseStreams();
            }

        }

        /// <summary>
        /// Runs the encoder's SignData on the bytes, using the current signer, recipient, cipher
        /// and digest settings, and returns its output without using the streams.
        /// </summary>
        public byte[] EncryptBytes(byte[] data)
        {
            CmsEncoder encoder = new CmsEncoder(Config);
            encoder.SetIncludeSigningTime(NoBase64Encoding);
            encoder.SetSigner(SignerCertificate);
            encoder.SetSecondSigner(RecipientCertificate);
            encoder.SetDetachedMode(ContentEncodingEnabled);
            encoder.SetCipherAlgorithm(CipherAlgorithm);
            encoder.SetDigestName(DigestAlgorithm);
            encoder.SetRecipients(RecipientCertificates);
            encoder.SetIncludeSignerInfo(WrapDigestInfo);
            encoder.SetUnbufferedMode(UsePssPadding);
            return encoder.SignData(data);
        }

        public void SignMessageWithOptions(bool decrypt, bool verify)
        {
            ProcessSignedMessage(decrypt, verify, false, false);
        }

        /// <summary>
        /// Reads a message with decryption and verification enabled according to the flags, passing
        /// the parsing flags to the reader's constructor. Afterwards, the result headers, signer
        /// certificate and signer list are stored, and the reader's hashed digest is decoded into
        /// ComputedHash. The streams are closed in finally.
        /// </summary>
        public void ProcessSignedMessage(bool decrypt, bool verify, bool strictParsing, bool detachedContent)
        {
            OpenStreams();
            try
            {
                MimeSecurityReader reader = new MimeSecurityReader(Logger, Config, OutputStream, false, strictParsing, detachedContent);
                reader.SetDecryptionActive(decrypt);
                reader.SetVerificationStarted(verify);
                reader.SetLenientDecryption(RequireOaepPadding);
                reader.SetCheckRevocation(RequirePssPadding);
                reader.SetRecipientCertificate(SignerCertificate);
                reader.SetSignerCertificates(BuildTrustedCertificates());
                reader.ProcessMessage(FormatHeaderList(ContentHeaders), InputStream);
                ParseResultHeaders(reader.GetCurrentHeaders());
                VerifiedCertificate = reader.GetSignerCertificate();
                SignerCertificates = reader.GetSignerList();
                ComputedHash = StringHelper.Decode(reader.GetHashedDigest());
            }
            finally
            {
                CloseStreams();
            }
        }

        /// <summary>
        /// Counts the recipients whose encoded certificate is non-empty; at least one is needed. An
        /// empty list, or a list holding only a certificate with an empty encoding, counts 0 and
        /// throws.
        /// </summary>
        protected internal void ValidateRecipients()
        {
            int count = 0;
            for (int i = 0;i < RecipientCertificates.Count;i++)
            {
                if (((Certificate2)RecipientCertificates[i]).GetEncodedCertificate().Length != 0)
                    count++;
            }
            if (count == 0)
                throw new EngineException(10199, "An encryption certificate was not specified.");
        }

        /// <summary>
        /// Forwards errors to the logger captured in the constructor; when there is none, they are
        /// dropped.
        /// </summary>
        public override void OnError(int code, string message)
        {
            if (Logger != null)
                Logger.LogEntry(code, message);
        }

        /// <summary>
        /// Returns one folded line of the name, a colon, a space and the value, ending in
        /// LineEnding. When the name or the value is empty it returns an empty string, so callers
        /// can concatenate optional headers without checks.
        /// </summary>
        public static string FoldHeaderLine(string name, string value, int maxLength)
        {
            if (!value.Equals("") && !name.Equals(""))
                return HeaderFolder.Fold(name + ": ", value, maxLength, "") + LineEnding;
            return "";
        }

        /// <summary>
        /// Passes int.MaxValue as the length limit to HeaderFolder.
        /// </summary>
        public static string FoldHeaderUnlimited(string name, string value)
        {
            return FoldHeaderLine(name, value, int.MaxValue);
        }

        /// <summary>
        /// Looks up a header by name, unfolds its continuation lines and decodes encoded words into
        /// plain text.
        /// </summary>
        public static string FormatHeaderString(ObjectList headers, string name)
        {
            return HeaderFolder.DecodeWords(HeaderList.Unfold(HeaderList.GetHeaderValue(headers, name)));
        }

        public void SetInputFilePath(string path)
        {
            InputFilePath = path;
        }

        public string GetInputFilePath()
        {
            return InputFilePath;
        }

        public void SetInputBytes(byte[] data)
        {
            InputBytes = data;
        }

        public byte[] GetInputBytes()
        {
            return InputBytes;
        }

        public void SetOutputFilePath(string path)
        {
            OutputFilePath = path;
        }

        public string GetOutputFilePath()
        {
            return OutputFilePath;
        }

        public void SetOutputBytes(byte[] data)
        {
            OutputBytes = data;
        }

        public byte[] GetOutputBytes()
        {
            return OutputBytes;
        }

        /// <summary>
        /// Rebuilds MimeHeaders, the inner headers the encoder embeds, from a clone of
        /// ContentHeaders, so the caller's list is left unchanged. Encryption only adds defaults to
        /// an empty list. The signing steps also derive a MIME type from the input file name, add
        /// missing headers and apply InputContentType and InputContentTransferEncoding last. Other
        /// steps just format the clone.
        /// </summary>
        private void PrepareMimeHeaders(int step)
        {
            // Reset on every call so that a value from a previous message never carries over.
            DecodeTransferEncoding = false;
            ObjectList headers = (ObjectList)(ContentHeaders.Clone());
            if (step == StepEncrypt || step == StepSignEncrypt || step == StepEncryptSign)
            {
                var defaults = new[] { new TextPair("Content-Type", "text/plain; charset=\"iso-8859-1\""), new TextPair("Content-Transfer-Encoding", "8bit") };
                if (step == StepEncrypt)
                {
                    if (headers.Count == 0)
                    {
                        headers.Add(defaults[0]);
                        headers.Add(defaults[1]);
                    }
                }
                else
                {
                    string[] mimeType = null;
                    // The file name is consulted only for file input without a stream override. As
                    // used below, mimeType[0] is the content type and mimeType[1] the transfer
                    // encoding.
                    if (ContentEncodingEnabled && InputStreamOverride == null && !StringHelper.IsNullOrEmpty(InputFilePath))
                        mimeType = MimePart.GetMimeTypeForFileName(InputFilePath);
                    if (ContentEncodingEnabled)
                    {
                        // Transfer decoding is requested when a type was found from the file name,
                        // or when a transfer encoding is given by option or by header.
                        if (mimeType != null || !StringHelper.IsNullOrEmpty(InputContentTransferEncoding) || FindHeader(headers, "Content-Transfer-Encoding") >= 0)
                            DecodeTransferEncoding = true;
                    }
                    // With no headers, signing defaults to 7bit, while the encryption branch above
                    // and the add-missing branch below use 8bit. For example, no headers and no
                    // file give Content-Type text/plain with the iso-8859-1 charset and
                    // Content-Transfer-Encoding 7bit.
                    if (headers.Count == 0)
                    {
                        headers.Add(new TextPair("Content-Type", mimeType == null ? "text/plain; charset=\"iso-8859-1\"" : mimeType[0]));
                        headers.Add(new TextPair("Content-Transfer-Encoding", mimeType == null ? "7bit" : mimeType[1]));
                    }
                    else
                    {
                        if (FindHeader(headers, "Content-Transfer-Encoding") < 0)
                            headers.Add(new TextPair("Content-Transfer-Encoding", mimeType == null ? "8bit" : mimeType[1]));
                        if (mimeType != null && FindHeader(headers, "Content-Type") < 0)
                            headers.Add(new TextPair("Content-Type", mimeType[0]));
                    }
                    // The explicit options win over both the defaults and the caller's headers,
                    // overwriting the first matching entry in place.
                    if (!StringHelper.IsNullOrEmpty(InputContentType))
                    {
                        int typeIndex = FindHeader(headers, "Content-Type");
                        if (typeIndex < 0)
                        {
                            headers.Add(new TextPair("Content-Type", InputContentType));
                        }
                        else
                        {
                            ((TextPair)headers[typeIndex]).SetValue(InputContentType);
                        }
                    }
                    if (!StringHelper.IsNullOrEmpty(InputContentTransferEncoding))
                    {
                        int encodingIndex = FindHeader(headers, "Content-Transfer-Encoding");
                        if (encodingIndex < 0)
                        {
                            headers.Add(new TextPair("Content-Transfer-Encoding", InputContentTransferEncoding));
                        }
                        else
                        {
                            ((TextPair)headers[encodingIndex]).SetValue(InputContentTransferEncoding);
                        }
                    }
                }
            }
            MimeHeaders = FormatHeaderList(headers);
        }

        /// <summary>
        /// Returns the index of the first entry whose name matches case-insensitively, skipping
        /// null entries, or -1 when none matches.
        /// </summary>
        private int FindHeader(ObjectList headers, string name)
        {
            for (int i = 0;i < headers.Count;i++)
            {
                TextPair header = (TextPair)headers[i];
                if (header != null && StringHelper.Compare(header.GetName().ToLower(CultureInfo.InvariantCulture), name.ToLower(CultureInfo.InvariantCulture)) == 0)
                    return i;
            }
            return -1;
        }
    }
}

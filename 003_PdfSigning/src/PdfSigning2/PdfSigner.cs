/*
 * Drives signing, encryption, attachment and signature-validation work on an AcroFormSigner
 * document, keeping all configuration in fields that the many Get/Set pairs read and write. Most
 * public operations work directly on a document that is already loaded; otherwise they call
 * OpenDocument, do the work and call CloseDocument in a finally block. OpenDocument picks the
 * input source, authenticates and decrypts encrypted files, and loads the attachment, signature,
 * timestamp, certificate and revocation lists. CloseDocument writes output only when asked to,
 * applies any pending encryption before saving, and always calls CloseInput and CloseOutput. The
 * class also serves as the document's handler factory and as the callback target for chain
 * building and validation, forwarding events to virtual On* hooks whose bodies here are empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace PdfSigning2
{
    /// <summary>
    /// The public forwarding methods near the end of the class (AddValidationEntry, BuildChain,
    /// ValidateChain, FindChainCertificate, GetValidationResult and others) turn callbacks from the
    /// document and validator into calls to the virtual On* hooks. Subclasses override those hooks
    /// to react.
    /// </summary>
    internal class PdfSigner : RecordingSession, IChainValidator, IChainBuilder
    {
        /// <summary>
        /// SaveChanges values as SaveDocument reads saveChangesMode: 1 always saves, 0 never saves,
        /// and any other value (ResetDefaults uses 2) saves only when IsSignatureRequired reports a
        /// change.
        /// </summary>
        public const int SaveChangesNever = 0;
        public const int SaveChangesAlways = 1;
        public const int SaveChangesAuto = 2;
        /// <summary>
        /// UpdateMode values: when updateMode is 1, UpdateSignatureOpened adds a timestamp to an
        /// existing signature instead of re-certifying it.
        /// </summary>
        public const int UpdateModeDefault = 0;
        public const int UpdateModeTimestamp = 1;
        /// <summary>
        /// These match the option argument of SetPageRange. LockSignatures maps 1 to sroKeepField,
        /// 2 to sroKeepAppearance and every other value to sroFull.
        /// </summary>
        public const int SignatureRemovalFull = 0;
        public const int SignatureRemovalKeepField = 1;
        public const int SignatureRemovalKeepAppearance = 2;
        /// <summary>
        /// Signature kinds as PrepareSignature reads them. Kinds 0 and 1 need a signing certificate
        /// unless the format is pkcs7. Kind 1 makes the profile enhanced, and kind 2 needs a
        /// timestamp server and makes a document timestamp. PrepareSignature also treats kind 3 as
        /// an encrypted signature.
        /// </summary>
        public const int SignatureKindBasic = 0;
        public const int SignatureKindEnhanced = 1;
        public const int SignatureKindTimestamp = 2;
        /// <summary>
        /// Caller-supplied streams. When one is set, OpenInput or OpenOutput uses it in place of
        /// inputFile/outputFile and the byte arrays.
        /// </summary>
        private App.CertificateStorage.StreamAdapter inputStream;
        private App.CertificateStorage.StreamAdapter outputStream;
        /// <summary>
        /// A new reader and writer are made for each operation by OpenInput and OpenOutput.
        /// CloseInput and CloseOutput release them when closeInput or closeOutput allows it.
        /// </summary>
        private ByteStreamReader inputReader;
        private ByteStreamAdapter outputWriter;
        private Certificate2 signingCertificate;
        /// <summary>
        /// Store type of the Certificate2 that ConfigureTimestampClient builds for the timestamp
        /// request context. It is exposed through SetPageIndex and GetPageIndex.
        /// </summary>
        private int timestampCertStoreType;
        private int signatureKind;
        private int signatureLevel;
        private bool invisible;
        private SignatureFormat signatureFormat;
        private Certificate2 decryptionCertificate;
        private Certificate2 encryptionCertificate;
        private CertificateValidator certificateValidator;
        private HttpDownloader downloader;
        /// <summary>
        /// trustSource, revocationKind and validationPolicy are handed to the validator by
        /// ConfigureValidator (SetTrustSource, SetRevocationKind, SetValidationPolicy).
        /// ResetDefaults sets them to 3, 6 and 1.
        /// </summary>
        private int trustSource;
        private int revocationKind;
        private int validationPolicy;
        /// <summary>
        /// Index of an existing signature field to fill. PrepareSignature calls ApplySignatureField
        /// only when this is 0 or more, and ResetDefaults sets it to -1.
        /// </summary>
        private int signatureFieldIndex;
        /// <summary>
        /// Permission bits unpacked into each new security handler. Once a document is loaded,
        /// SetPermissionsValue refuses to change it.
        /// </summary>
        private int permissions;
        private int documentFlags;
        private int pdfFlags;
        private int signatureFieldFlags;
        private int developerExtensionLevel;
        /// <summary>
        /// Starting ProfileFlags for signature handlers. Bits 128 and 32 are toggled by
        /// SetFlagNoRotate and SetFlagNoView, and ResetDefaults takes the start value from
        /// PdfSignatureHandler.GetDefaultFlags.
        /// </summary>
        private int profileFlags;
        private int validationStep;
        private int appearanceMode;
        private int updateMode;
        /// <summary>
        /// Read by SaveDocument and compared with the SaveChanges constants above.
        /// </summary>
        private int saveChangesMode;
        private int requestRetries;
        private int requestDelay;
        private int requestTimeout;
        /// <summary>
        /// Signature index that UpdateSignature works on. Any negative value, including the default
        /// -1, selects the last signature.
        /// </summary>
        private int updateSignatureIndex;
        /// <summary>
        /// Cross-reference mode applied in ApplyObjectStreamMode before each save.
        /// </summary>
        private int objectStreamMode;
        private bool overwrite;
        private bool offline;
        private bool useAltEncoding;
        private bool authorized;
        private bool allowSha256;
        private bool showFrame;
        private bool includeRevocationInfo;
        private bool lenientTimestamps;
        private bool alternateSignatureKind;
        /// <summary>
        /// closeInput and closeOutput are decided again for each operation by OpenInput and
        /// OpenOutput. The *AfterProcessing flags affect only caller-supplied streams, because
        /// file, byte-array and in-memory sources are always closed.
        /// </summary>
        private bool closeInput;
        private bool closeOutput;
        private bool closeInputAfterProcessing;
        private bool closeOutputAfterProcessing;
        /// <summary>
        /// Tells CloseDocument to reapply encryption at save time. OpenDocument sets it for
        /// encrypted inputs, and EncryptNow and EncryptOpened clear it.
        /// </summary>
        private bool encryptionPending;
        /// <summary>
        /// Marks that the operation changed the document. IsSignatureRequired returns it, so in
        /// automatic save mode SaveDocument writes only when it is true.
        /// </summary>
        protected internal bool isSigned;
        private bool encryptMetadata;
        private bool useRevision6;
        private bool useEmbeddedRevocation;
        private bool trustSelfSigned;
        private bool requireRevocationData;
        private bool forceFullChain;
        private bool ignoreRevocationErrors;
        private bool useCachedRevocation;
        private bool relaxedChecks;
        private bool relaxedValidation;
        private bool useSystemRoots;
        private bool allowIncompleteChain;
        private bool useTimestampTime;
        /// <summary>
        /// PDF/A settings. enforcePdfA makes Sign add XMP metadata and ApplyOutputIntents add an
        /// output intent, and it is passed to Save along with pdfALevel. pdfAPolicy holds 0, 1
        /// (Preserve) or 2 (Enforce).
        /// </summary>
        protected internal bool enforcePdfA;
        protected internal int pdfAPolicy;
        protected internal int pdfALevel;
        /// <summary>
        /// New MediaBox upper-right values that Sign writes into the built-in document's pages. A
        /// value of 0.0 leaves that entry unchanged.
        /// </summary>
        protected internal double mediaBoxOffsetX;
        protected internal double mediaBoxOffsetY;
        // Width (1/1000 em) given to glyphs a CID font lists no width for: the PDF default for DW.
        private const int DefaultGlyphWidth = 1000;
        /// <summary>
        /// Document that every operation works through. AttachDocument must set it before any other
        /// call, because even ResetDefaults calls document.Reset.
        /// </summary>
        protected internal AcroFormSigner document;
        /// <summary>
        /// Key length used for both KeyBits and MaxKeyBits when the encryption algorithm is RC4.
        /// ResetDefaults sets 128.
        /// </summary>
        private int rc4KeyBits;
        private int networkTimeout;
        private int validationFlags;
        private int levelFlags;
        private int validationLevel;
        /// <summary>
        /// inputBytes is read when neither an input stream nor an input file is set. outputBytes is
        /// filled by CloseOutput when neither an output file nor an output stream is set.
        /// </summary>
        private byte[] inputBytes = PdfConstants.EmptyBytes;
        private byte[] outputBytes = PdfConstants.EmptyBytes;
        private string inputFile = "";
        private string outputFile = "";
        private string encryptionAlgorithm = "";
        private string validationTime = "";
        private string trustedListName = "";
        private string signatureReason = "";
        private string validationBlob = "";
        private string signatureLocation = "";
        private string profileName = "";
        private string profileValue = "";
        private string profileLabel = "";
        private string timestampServer = "";
        /// <summary>
        /// Shared scratch buffer. GetSignatureInfo, GetTimestampXml, GetFontList and the widget
        /// property code fill it and return its text, so each call overwrites the previous result
        /// held in it.
        /// </summary>
        private TextBuilder buffer = new TextBuilder();
        private string fontName = "";
        private string fontFilePath = "";
        private string timestampHashAlgorithm = "";
        private string signatureFilterName = "";
        private string policyName = "";
        private string userPassword = "";
        private string ownerPassword = "";
        private string timestampCertPassword = "";
        private string timestampCertStore = "";
        private string timestampCertSubject = "";
        private string ocspHashName = "";
        private string signerName = "";
        private string hashAlgorithm = "";
        private string signingTime = "";
        private string widgetPages = "";
        private string reason = "";
        private string contactInfo = "";
        private string widgetHeight = "";
        private string widgetWidth = "";
        private string offsetX = "";
        private string offsetY = "";
        private string fullFieldName = "";
        /// <summary>
        /// Hex-encoded signature bytes. When non-empty, PrepareSignature completes the matching
        /// remote signature in the document instead of creating a new one.
        /// </summary>
        private string remoteSignature = "";
        /// <summary>
        /// Template appearance edited by SetWidgetProperty. InitSignature copies it into each new
        /// signature's PageState, so later edits do not change signatures that already exist.
        /// </summary>
        private SignatureAppearance appearance = new SignatureAppearance();
        private FirewallSettings firewallSettings = new FirewallSettings();
        private ProxyCredentials proxyCredentials = new ProxyCredentials();
        /// <summary>
        /// One entry per embedded file. LoadAttachments builds it in document.EmbeddedFiles order,
        /// and SyncAttachments reconciles the two before saving.
        /// </summary>
        private readonly List<SignatureFieldInfo> attachments = new List<SignatureFieldInfo>();
        /// <summary>
        /// Certificates seen in signatures, timestamps and validation data, kept free of duplicates
        /// by AddResourceIfAbsent. Signature and timestamp infos refer to them by index in this
        /// list.
        /// </summary>
        private readonly List<Certificate2> certificates = new List<Certificate2>();
        private readonly List<Certificate2> blockedCertificates = new List<Certificate2>();
        private readonly List<Certificate2> extraCertificates = new List<Certificate2>();
        private readonly List<Certificate2> trustedCertificates = new List<Certificate2>();
        private readonly List<SignatureInfo> signatures = new List<SignatureInfo>();
        private readonly List<TimestampInfo> timestamps = new List<TimestampInfo>();
        /// <summary>
        /// CRL items (kind 0) and OCSP items (kind 1) taken from loaded signatures. AddCrlItem and
        /// AddOcspItem remove duplicates by comparing raw bytes.
        /// </summary>
        private readonly List<SignatureInfo2> revocationItems = new List<SignatureInfo2>();
        /// <summary>
        /// Every handler made by the Create*Handler methods is appended here and stays until
        /// ResetDefaults clears the list.
        /// </summary>
        private IList<SecurityHandler> securityHandlers = new List<SecurityHandler>();
        /// <summary>
        /// fontPaths and fontLoaders are parallel lists that cache loaded fonts by path; entry i of
        /// one matches entry i of the other.
        /// </summary>
        private List<string> fontPaths = new List<string>();
        private List<FontLoader> fontLoaders = new List<FontLoader>();
        /// <summary>
        /// fontNames and fontFiles are parallel lists filled by ScanFontFolders: a face name and
        /// the .ttf path it was read from.
        /// </summary>
        private List<string> fontNames = new List<string>();
        private List<string> fontFiles = new List<string>();
        /// <summary>
        /// Mask image given to the appearance the first time BackgroundMask is set without one.
        /// </summary>
        private ImageXObject maskImage = new ImageXObject();
        /// <summary>
        /// Only passes owner to the base constructor. AttachDocument has to follow before the
        /// object is usable.
        /// </summary>
        public PdfSigner(object owner) : base(owner)
        {
        }
        /// <summary>
        /// Links the document, a new HTTP downloader and a new certificate validator, then restores
        /// every default. Order matters: ResetDefaults calls document.Reset and
        /// certificateValidator.Reset, so both must exist first.
        /// </summary>
        public void AttachDocument(AcroFormSigner signerDocument)
		{
			document = signerDocument;
			document.SetHandlerFactory(this);
			downloader = new HttpDownloader();
			downloader.Initialize(this);
			certificateValidator = new CertificateValidator();
			certificateValidator.Initialize(this, downloader);
			ResetDefaults();
		}
		public string GetEncryptionAlgorithm()
		{
			return encryptionAlgorithm;
		}
		public void SetEncryptionAlgorithm(string value)
		{
			encryptionAlgorithm = value;
		}
		public int GetSignatureFieldIndex()
		{
			return signatureFieldIndex;
		}
		public void SetSignatureFieldIndex(int value)
		{
			signatureFieldIndex = value;
		}
		public string GetInputFile()
		{
			return inputFile;
		}
		public void SetInputFile(string value)
		{
			inputFile = value;
		}
		public byte[] GetInputBytes()
		{
			return inputBytes;
		}
		public void SetInputBytes(byte[] value)
		{
			inputBytes = StringHelper.CloneBytes(value);
		}
		public string GetOutputFile()
		{
			return outputFile;
		}
		public void SetOutputFile(string value)
		{
			outputFile = value;
		}
		public byte[] GetOutputBytes()
		{
			return outputBytes;
		}
		public bool IsOverwrite()
		{
			return overwrite;
		}
		public void SetOverwrite(bool value)
		{
			overwrite = value;
		}
		public string GetTimestampServer()
		{
			return timestampServer;
		}
		public void SetTimestampServer(string value)
		{
			timestampServer = value;
		}
		public string GetTrustedListName()
		{
			return trustedListName;
		}
		public void SetTrustedListName(string value)
		{
			trustedListName = value;
		}
		/// <summary>
		/// Stored in trustSource, which ConfigureValidator passes to the validator's
		/// SetTrustSource.
		/// </summary>
		public int GetPdfVersionLevel()
		{
			return trustSource;
		}
		public void SetPdfVersionLevel(int value)
		{
			trustSource = value;
		}
		public string GetUserPassword()
		{
			return userPassword;
		}
		public void SetUserPassword(string value)
		{
			userPassword = value;
		}
		public string GetOwnerPassword()
		{
			return ownerPassword;
		}
		public void SetOwnerPassword(string value)
		{
			ownerPassword = value;
		}
		public Certificate2 GetDecryptionCertificate()
		{
			return decryptionCertificate;
		}
		/// <summary>
		/// Also sets the certificate as Options on the document's current security handler, if
		/// there is one. When no handler exists yet, SupplyCredentials sets it for public-key
		/// handlers during OpenDocument.
		/// </summary>
		public void SetDecryptionCertificate(Certificate2 value)
		{
			decryptionCertificate = value;
			SecurityHandler handler = document.GetSecurityHandler();
			if(handler != null)
			{
				handler.Options = decryptionCertificate;
			}
		}
		/// <summary>
		/// This accessor and the decryption-certificate accessors below call through
		/// decryptionCertificate, which ResetDefaults sets to null. Calling them before
		/// SetDecryptionCertificate therefore throws NullReferenceException.
		/// </summary>
		public byte[] GetDecryptionCertificateStoreNameBytes()
		{
			return decryptionCertificate.GetStoreNameBytes();
		}
		public string GetDecryptionCertificateStorePassword()
		{
			return decryptionCertificate.GetStorePassword();
		}
		public int GetDecryptionCertificateStoreType()
		{
			return decryptionCertificate.GetStoreType();
		}
		public void SetDecryptionCertificateStoreType(int value)
		{
			decryptionCertificate.SetStoreType(value);
		}
		public void SetDecryptionCertificateStoreNameBytes(byte[] value)
		{
			decryptionCertificate.SetStoreNameBytes(value);
		}
		public void SetDecryptionCertificateStoreNameSegment(byte[] data, int offset, int length)
		{
			decryptionCertificate.SetStoreNameSegment(data, offset, length);
		}
		public void SetDecryptionCertificateStorePassword(string value)
		{
			decryptionCertificate.SetStorePassword(value);
		}
		public void SetDecryptionCertificateSubject(string value)
		{
			decryptionCertificate.SetSubject(value);
		}
		public void SetDecryptionCertificatePrivateKeyBytes(byte[] value)
		{
			decryptionCertificate.SetPrivateKeyBytes(value);
		}
		public void SetDecryptionCertificatePrivateKeySegment(byte[] data, int offset, int length)
		{
			decryptionCertificate.SetPrivateKeySegment(data, offset, length);
		}
		public byte[] GetDecryptionCertificateEncoded()
		{
			return decryptionCertificate.GetEncodedCertificate();
		}
		public string GetDecryptionCertificateSubjectAlternativeNames()
		{
			return decryptionCertificate.GetSubjectAlternativeNames();
		}
		public string GetDecryptionCertificateExtendedKeyUsage()
		{
			return decryptionCertificate.GetExtendedKeyUsage();
		}
		public void SetDecryptionCertificateExtendedKeyUsage(string value)
		{
			decryptionCertificate.SetExtendedKeyUsage(value);
		}
		public string GetDecryptionCertificateValidFrom()
		{
			return decryptionCertificate.GetValidFrom();
		}
		public string GetDecryptionCertificateValidTo()
		{
			return decryptionCertificate.GetValidTo();
		}
		public string GetDecryptionCertificateSubjectDn()
		{
			return decryptionCertificate.GetSubjectDn();
		}
		public string GetDecryptionCertificateIssuerDn()
		{
			return decryptionCertificate.GetIssuerDn();
		}
		public string GetDecryptionCertificateStoreAlias()
		{
			return decryptionCertificate.GetStoreAlias();
		}
		public bool HasDecryptionCertificateStoredKey()
		{
			return decryptionCertificate.HasStoredKey();
		}
		public string GetDecryptionCertificateBase64()
		{
			return decryptionCertificate.GetCertificateBase64();
		}
		public string GetDecryptionCertificateXmlData()
		{
			return decryptionCertificate.GetCertificateXmlData();
		}
		public string GetDecryptionCertificateKeyAlgorithmName()
		{
			return decryptionCertificate.GetKeyAlgorithmName();
		}
		public void SetDecryptionCertificateKeyAlgorithmName(string value)
		{
			decryptionCertificate.SetKeyAlgorithmName(value);
		}
		public int GetDecryptionCertificateKeySizeInBits()
		{
			return decryptionCertificate.GetKeySizeInBits();
		}
		public string GetDecryptionCertificateSerialNumber()
		{
			return decryptionCertificate.GetSerialNumber();
		}
		public string GetDecryptionCertificateSigningAlgorithm()
		{
			return decryptionCertificate.GetSigningAlgorithm();
		}
		public string GetDecryptionCertificateMd5Thumbprint()
		{
			return decryptionCertificate.GetMd5Thumbprint();
		}
		public string GetDecryptionCertificateSha1Thumbprint()
		{
			return decryptionCertificate.GetSha1Thumbprint();
		}
		public string GetDecryptionCertificateSha256Thumbprint()
		{
			return decryptionCertificate.GetSha256Thumbprint();
		}
		public string GetDecryptionCertificateKeyUsageText()
		{
			return decryptionCertificate.GetKeyUsageText();
		}
		public void SetDecryptionCertificateKeyUsageText(string value)
		{
			decryptionCertificate.SetKeyUsageText(value);
		}
		public void ClearSignatureData()
		{
			decryptionCertificate.GetKeyUsageFlags();
		}
		public void SetDecryptionCertificateKeyUsageFlags(int value)
		{
			decryptionCertificate.SetKeyUsageFlags(value);
		}
		public string GetDecryptionCertificateVersionText()
		{
			return decryptionCertificate.GetVersionText();
		}
		public string GetDecryptionCertificateMd5Fingerprint()
		{
			return decryptionCertificate.GetMd5Fingerprint();
		}
		public string GetDecryptionCertificateSha1Fingerprint()
		{
			return decryptionCertificate.GetSha1Fingerprint();
		}
		public string GetDecryptionCertificateSha256Fingerprint()
		{
			return decryptionCertificate.GetSha256Fingerprint();
		}
		/// <summary>
		/// Backed by encryptMetadata, which ConfigureSecurityHandler copies into
		/// handler.EncryptMetadata. Default true.
		/// </summary>
		public bool GetEmbedCertificates()
		{
			return encryptMetadata;
		}
		public void SetEmbedCertificates(bool value)
		{
			encryptMetadata = value;
		}
		/// <summary>
		/// Backed by useRevision6. When true, a standard handler using AES256 is given Revision 6
		/// in ConfigureSecurityHandler. Default true.
		/// </summary>
		public bool GetEmbedRevocation()
		{
			return useRevision6;
		}
		public void SetEmbedRevocation(bool value)
		{
			useRevision6 = value;
		}
		/// <summary>
		/// Backed by rc4KeyBits, which is used only when ConfigureSecurityHandler selects RC4.
		/// </summary>
		public void SetPermissionValue(int value)
		{
			rc4KeyBits = value;
		}
		public int GetPermissionValue()
		{
			return rc4KeyBits;
		}
		/// <summary>
		/// Backed by signatureFieldFlags, which is copied to signature.SignatureFlags when a
		/// signature is created or timestamp-updated.
		/// </summary>
		public void SetSignatureRotation(int value)
		{
			signatureFieldFlags = value;
		}
		public int GetSignatureRotation()
		{
			return signatureFieldFlags;
		}
		/// <summary>
		/// Backed by developerExtensionLevel, which ConfigureSignatureHandler copies to
		/// handler.DeveloperExtensionLevel.
		/// </summary>
		public void SetSignaturePageIndex(int value)
		{
			developerExtensionLevel = value;
		}
		public int GetSignaturePageIndex()
		{
			return developerExtensionLevel;
		}
		/// <summary>
		/// Backed by validationStep, which is copied to signature.ValidationStep in
		/// PrepareSignature and in the timestamp update path.
		/// </summary>
		public void SetSignatureWidth(int value)
		{
			validationStep = value;
		}
		public int GetSignatureWidth()
		{
			return validationStep;
		}
		/// <summary>
		/// Backed by appearanceMode. Only the value 2 matters here: it sets
		/// signature.IsDocumentOpen.
		/// </summary>
		public void SetSignatureAppearance(int value)
		{
			appearanceMode = value;
		}
		public int GetSignatureAppearance()
		{
			return appearanceMode;
		}
		public void SetUpdateMode(int value)
		{
			updateMode = value;
		}
		public int GetUpdateMode()
		{
			return updateMode;
		}
		/// <summary>
		/// Backed by updateSignatureIndex, the index UpdateSignature passes on. A negative value
		/// means the last signature.
		/// </summary>
		public void SetTimestampWait(int value)
		{
			updateSignatureIndex = value;
		}
		public int GetTimestampWait()
		{
			return updateSignatureIndex;
		}
		/// <summary>
		/// Backed by validationLevel, which PrepareSignature copies to handler.ValidationLevel.
		/// </summary>
		public void SetSignatureTimeout(int value)
		{
			validationLevel = value;
		}
		public int GetSignatureTimeout()
		{
			return validationLevel;
		}
		/// <summary>
		/// Backed by levelFlags, which ApplyLevelFlags turns into handler profile bits. Default 1.
		/// </summary>
		public void SetSignatureFlags(int value)
		{
			levelFlags = value;
		}
		public int GetSignatureFlags()
		{
			return levelFlags;
		}
		/// <summary>
		/// Backed by requestRetries, which ConfigureDownloader passes as the retry count.
		/// </summary>
		public void SetSignatureHeight(int value)
		{
			requestRetries = value;
		}
		public int GetSignatureHeight()
		{
			return requestRetries;
		}
		/// <summary>
		/// Backed by requestDelay, which ConfigureDownloader passes as the delay between requests.
		/// </summary>
		public void SetSignatureCounter(int value)
		{
			requestDelay = value;
		}
		public int GetSignatureCounter()
		{
			return requestDelay;
		}
		/// <summary>
		/// Backed by networkTimeout, which ConfigureValidator passes to SetNetworkTimeout.
		/// </summary>
		public void SetSignatureCacheSize(int value)
		{
			networkTimeout = value;
		}
		public int GetSignatureCacheSize()
		{
			return networkTimeout;
		}
		/// <summary>
		/// Backed by timestampCertStoreType, used only when timestampCertStore is non-empty.
		/// </summary>
		public void SetPageIndex(int value)
		{
			timestampCertStoreType = value;
		}
		public int GetPageIndex()
		{
			return timestampCertStoreType;
		}
		/// <summary>
		/// Backed by validationFlags. ConfigureValidator reads bit 4 as allow-unknown-roots and bit
		/// 1 as full-chain validation; for example, 5 turns both on.
		/// </summary>
		public void SetCertificationLevel(int value)
		{
			validationFlags = value;
		}
		public int GetCertificationLevel()
		{
			return validationFlags;
		}
		/// <summary>
		/// Backed by documentFlags, which is written to document.Flags by ApplyOutputIntents and by
		/// the timestamp update path. Default 1.
		/// </summary>
		public void SetSignatureCounterValue(int value)
		{
			documentFlags = value;
		}
		public int GetSignatureCounterValue()
		{
			return documentFlags;
		}
		/// <summary>
		/// Backed by pdfFlags. Bit 1 adds a GTS_PDFA1 output intent and bit 2 a GTS_PDFX one when
		/// signing.
		/// </summary>
		public void SetPdfFlags(int value)
		{
			pdfFlags = value;
		}
		public int GetPdfFlags()
		{
			return pdfFlags;
		}
		public void SetSaveChanges(int value)
		{
			saveChangesMode = value;
		}
		public int GetSaveChanges()
		{
			return saveChangesMode;
		}
		/// <summary>
		/// Backed by useEmbeddedRevocation, which ConfigureValidator passes to
		/// SetUseEmbeddedRevocationData.
		/// </summary>
		public void SetAllowAnnotations(bool value)
		{
			useEmbeddedRevocation = value;
		}
		public bool GetAllowAnnotations()
		{
			return useEmbeddedRevocation;
		}
		/// <summary>
		/// Backed by useAltEncoding, which is copied to a public-key handler's UseAltEncoding.
		/// </summary>
		public void SetAllowFormFill(bool value)
		{
			useAltEncoding = value;
		}
		public bool GetAllowFormFill()
		{
			return useAltEncoding;
		}
		/// <summary>
		/// Backed by authorized, which is copied to IsAuthorized on both public-key and signature
		/// handlers.
		/// </summary>
		public void SetAllowAssembly(bool value)
		{
			authorized = value;
		}
		public bool GetAllowAssembly()
		{
			return authorized;
		}
		/// <summary>
		/// Trims the value and matches it case-insensitively. Anything other than pkcs7 or pkcs1,
		/// including the empty string, becomes None2, which GetSignatureFormat reports as "none". A
		/// null value throws at Trim.
		/// </summary>
		public void SetSignatureFormat(string value)
		{
			value = value.Trim();
			if(StringHelper.EqualsIgnoreCase(value, "pkcs7"))
			{
				signatureFormat = SignatureFormat.Pkcs7;
				return;
			}
			if(StringHelper.EqualsIgnoreCase(value, "pkcs1"))
			{
				signatureFormat = SignatureFormat.Pkcs1;
				return;
			}
			signatureFormat = SignatureFormat.None2;
		}
		public string GetSignatureFormat()
		{
			if(signatureFormat == SignatureFormat.Pkcs7)
			{
				return "pkcs7";
			}
			if(signatureFormat == SignatureFormat.Pkcs1)
			{
				return "pkcs1";
			}
			return "none";
		}
		/// <summary>
		/// Returns the hex text of document.GetOriginalData(). The result is empty when there is no
		/// document or no data.
		/// </summary>
		public string GetCertificateThumbprint()
		{
			if(document != null)
			{
				byte[] data = document.GetOriginalData();
				if(data != null)
				{
					return StringHelper.ToHex(data);
				}
			}
			return "";
		}
		public string GetRemoteSignature()
		{
			return remoteSignature;
		}
		public void SetRemoteSignature(string value)
		{
			remoteSignature = value;
		}
		public void SetUseCache(bool value)
		{
			useCachedRevocation = value;
		}
		public bool GetUseCache()
		{
			return useCachedRevocation;
		}
		/// <summary>
		/// Backed by allowSha256, which PrepareSignature copies to handler.allowSha256.
		/// </summary>
		public void SetAllowModify(bool value)
		{
			allowSha256 = value;
		}
		public bool IsAllowModify()
		{
			return allowSha256;
		}
		/// <summary>
		/// Reads and writes document.IsIncremental directly, so it needs an attached document and
		/// survives ResetDefaults only if document.Reset keeps it.
		/// </summary>
		public void SetCertificationFlag(bool value)
		{
			document.IsIncremental = value;
		}
		public bool GetCertificationFlag()
		{
			return document.IsIncremental;
		}
		/// <summary>
		/// Backed by showFrame, which ConfigureAppearance copies to the widget's ShowFrame.
		/// </summary>
		public void SetAllowPrint(bool value)
		{
			showFrame = value;
		}
		public bool GetAllowPrint()
		{
			return showFrame;
		}
		/// <summary>
		/// Backed by includeRevocationInfo. When true, collected CRL and OCSP items are copied into
		/// the handler's document validation info before signing or updating.
		/// </summary>
		public void SetIncludeCertChain(bool value)
		{
			includeRevocationInfo = value;
		}
		public bool GetIncludeCertChain()
		{
			return includeRevocationInfo;
		}
		/// <summary>
		/// Backed by lenientTimestamps, which is copied to handler.LenientTimestamps.
		/// </summary>
		public void SetAllowSelfSigned(bool value)
		{
			lenientTimestamps = value;
		}
		public bool GetAllowSelfSigned()
		{
			return lenientTimestamps;
		}
		public void SetSignatureFilterName(string value)
		{
			signatureFilterName = value;
		}
		public string GetSignatureFilterName()
		{
			return signatureFilterName;
		}
		/// <summary>
		/// Backed by policyName, which ApplyPolicy rewrites to its canonical BR.* spelling when it
		/// matches one.
		/// </summary>
		public void SetProfileName(string value)
		{
			policyName = value;
		}
		public string GetProfileName()
		{
			return policyName;
		}
		public void SetFontFilePath(string value)
		{
			fontFilePath = value;
		}
		public string GetFontFilePath()
		{
			return fontFilePath;
		}
		public void SetFontName(string value)
		{
			timestampHashAlgorithm = value;
		}
		/// <summary>
		/// Returns the timestamp request hash, held in timestampHashAlgorithm. When that is empty
		/// it falls back to GetDefaultHashAlgorithm; for example, "" with hashAlgorithm "SHA256"
		/// gives "SHA256". SetupTimestampClient passes the result to ConfigureTimestampClient.
		/// </summary>
		public string GetFontName()
		{
			if(timestampHashAlgorithm.Length == 0)
			{
				return GetDefaultHashAlgorithm();
			}
			return timestampHashAlgorithm;
		}
		/// <summary>
		/// Backed by signatureReason, which PrepareSignature copies to handler.SignatureReason.
		/// </summary>
		public void SetSignatureDescription(string value)
		{
			signatureReason = value;
		}
		public string GetSignatureDescription()
		{
			return signatureReason;
		}
		/// <summary>
		/// Backed by validationBlob, a hex string that PrepareSignature decodes with FromHex into
		/// handler.ValidationBlob.
		/// </summary>
		public void SetSignatureContent(string value)
		{
			validationBlob = value;
		}
		public string GetSignatureContent()
		{
			return validationBlob;
		}
		public void SetSignatureHash(string value)
		{
			signatureLocation = value;
		}
		public string GetSignatureHash()
		{
			return signatureLocation;
		}
		/// <summary>
		/// profileName, profileValue and profileLabel are copied to public-key handlers in
		/// ConfigureSecurityHandler. ResetDefaults sets the first two to "SHA256".
		/// </summary>
		public void SetTimestampHash(string value)
		{
			profileName = value;
		}
		public string GetTimestampHash()
		{
			return profileName;
		}
		public void SetDocumentHash(string value)
		{
			profileValue = value;
		}
		public string GetDocumentHash()
		{
			return profileValue;
		}
		public void SetCertificateLabel(string value)
		{
			profileLabel = value;
		}
		public string GetCertificateLabel()
		{
			return profileLabel;
		}
		/// <summary>
		/// Backed by ocspHashName, which ConfigureValidator passes to SetOcspHashName. Default
		/// "SHA1".
		/// </summary>
		public void SetDigestAlgorithm(string value)
		{
			ocspHashName = value;
		}
		public string GetDigestAlgorithm()
		{
			return ocspHashName;
		}
		/// <summary>
		/// The image accessors below hold the password, store and subject that
		/// ConfigureTimestampClient uses to build a timestamp client certificate.
		/// </summary>
		public void SetImageData(string value)
		{
			timestampCertPassword = value;
		}
		public string GetImageData()
		{
			return timestampCertPassword;
		}
		public void SetImageFileName(string value)
		{
			timestampCertStore = value;
		}
		public string GetImageFileName()
		{
			return timestampCertStore;
		}
		public void SetImageDescription(string value)
		{
			timestampCertSubject = value;
		}
		public string GetImageDescription()
		{
			return timestampCertSubject;
		}
		/// <summary>
		/// Backed by encryptionCertificate. A non-null value makes CreateEncryptionHandler choose
		/// public-key encryption with this certificate as the recipient.
		/// </summary>
		public Certificate2 GetRevocationSignature()
		{
			return encryptionCertificate;
		}
		public void SetRevocationSignature(Certificate2 value)
		{
			encryptionCertificate = value;
		}
		/// <summary>
		/// Backed by signingCertificate. Kinds 0 and 1 require it unless the format is pkcs7, and
		/// it is assigned to handler.Options.
		/// </summary>
		public Certificate2 GetSigningCertificate()
		{
			return signingCertificate;
		}
		public void SetSigningCertificate(Certificate2 value)
		{
			signingCertificate = value;
		}
		public FirewallSettings GetPageSettings()
		{
			return firewallSettings;
		}
		public void SetPageSettings(FirewallSettings value)
		{
			firewallSettings = value;
		}
		public ProxyCredentials GetContentSettings()
		{
			return proxyCredentials;
		}
		public void SetContentSettings(ProxyCredentials value)
		{
			proxyCredentials = value;
		}
		/// <summary>
		/// These getters return the live lists, so the caller's changes affect later work.
		/// GetRevocationCertList returns the blocked list and GetTimestampCertList the trusted list
		/// that ConfigureValidator installs.
		/// </summary>
		public List<Certificate2> GetCertificateList()
		{
			return certificates;
		}
		public List<Certificate2> GetRevocationCertList()
		{
			return blockedCertificates;
		}
		public List<Certificate2> GetTimestampCertList()
		{
			return trustedCertificates;
		}
		public List<Certificate2> GetExtraCertList()
		{
			return extraCertificates;
		}
		public List<SignatureFieldInfo> GetSignatureList()
		{
			return attachments;
		}
		public List<SignatureInfo> GetSignatureInfoList()
		{
			return signatures;
		}
		public List<TimestampInfo> GetSignatureTimestampList()
		{
			return timestamps;
		}
		/// <summary>
		/// With a security handler present, the result is the packed PermissionBits of a standard
		/// (kind 1) or public-key (kind 2) handler. It is 255 when the handler is another kind or
		/// supplies no bits. Without a handler, the stored permissions field is returned.
		/// </summary>
		public int GetPermissionsValue()
		{
			SecurityHandler handler = document.GetSecurityHandler();
			if(handler != null)
			{
				int result = 255;
				PermissionBits bits = null;
				if(SecurityHandler.IsSameHandler(handler, 1))
				{
					bits = ((StandardSecurityHandler)handler).PermissionFlags;
				}
				else if(SecurityHandler.IsSameHandler(handler, 2))
				{
					bits = ((PublicKeySecurityHandler)handler).GetDecryptionInfo();
				}
				if(bits != null)
				{
					result = AcroFormSigner.PackFlags(bits);
				}
				return result;
			}
			return permissions;
		}
		public void SetPermissionsValue(int value)
		{
			// A loaded document rejects any different value with error 832. Setting the same value
			// is allowed.
			if(document.IsLoaded() && value != permissions)
			{
				throw new EngineException(832, "Changing permissions is not supported.");
			}
			permissions = value;
		}
		/// <summary>
		/// Bit 128 of profileFlags. SetFlagNoRotate sets or clears it without touching the other
		/// bits.
		/// </summary>
		public bool GetFlagNoRotate()
		{
			return (profileFlags & 128) != 0;
		}
		public void SetFlagNoRotate(bool value)
		{
			if(value)
			{
				profileFlags |= 128;
				return;
			}
			profileFlags &= ~128;
		}
		/// <summary>
		/// Bit 32 of profileFlags, handled the same way as bit 128.
		/// </summary>
		public bool GetFlagNoView()
		{
			return (profileFlags & 32) != 0;
		}
		public void SetFlagNoView(bool value)
		{
			if(value)
			{
				profileFlags |= 32;
				return;
			}
			profileFlags &= ~32;
		}
		/// <summary>
		/// Backed by offline, which ConfigureDownloader passes to SetOfflineMode.
		/// </summary>
		public bool GetIsEncrypted()
		{
			return offline;
		}
		public void SetIsEncrypted(bool value)
		{
			offline = value;
		}
		/// <summary>
		/// Backed by revocationKind, which ConfigureValidator passes to SetRevocationKind. Default
		/// 6.
		/// </summary>
		public int GetEncryptionKeyLength()
		{
			return revocationKind;
		}
		public void SetEncryptionKeyLength(int value)
		{
			revocationKind = value;
		}
		/// <summary>
		/// Backed by validationPolicy. Policy 0 makes validation lenient, and policies 0 and 3 stop
		/// validation info from being collected when signing.
		/// </summary>
		public int GetCertificationLevelValue()
		{
			return validationPolicy;
		}
		public void SetCertificationLevelValue(int value)
		{
			validationPolicy = value;
		}
		/// <summary>
		/// Backed by validationTime. ValidateSignature parses it as a fixed validation date, and
		/// PrepareValidator also sets it as handler.ValidationPolicyOid.
		/// </summary>
		public string GetSignatureFilter()
		{
			return validationTime;
		}
		public void SetSignatureFilter(string value)
		{
			validationTime = value;
		}
		/// <summary>
		/// InitSignature parses this. An empty or unparsable value gives a null date, so the
		/// current time is used.
		/// </summary>
		public string GetClaimedSigningTime()
		{
			return signingTime;
		}
		public void SetClaimedSigningTime(string value)
		{
			signingTime = value;
		}
		/// <summary>
		/// Hash for signatures. ConfigureSignatureHandler rejects names that HashAlgorithmId maps
		/// to -1, and PrepareSignature replaces an empty value with "SHA256".
		/// </summary>
		public string GetDefaultHashAlgorithm()
		{
			return hashAlgorithm;
		}
		public void SetDefaultHashAlgorithm(string value)
		{
			hashAlgorithm = value;
		}
		/// <summary>
		/// Page selection text parsed by ParsePages when a signature is created, for example "all",
		/// "first,last" or "0,2".
		/// </summary>
		public string GetWidgetPages()
		{
			return widgetPages;
		}
		public void SetWidgetPages(string value)
		{
			widgetPages = value;
		}
		public string GetSignatureAuthorName()
		{
			return signerName;
		}
		public void SetSignatureAuthorName(string value)
		{
			signerName = value;
		}
		public string GetReason()
		{
			return reason;
		}
		public void SetReason(string value)
		{
			reason = value;
		}
		public string GetContactInfo()
		{
			return contactInfo;
		}
		public string GetWidgetHeight()
		{
			return widgetHeight;
		}
		public void SetWidgetHeight(string value)
		{
			widgetHeight = value;
		}
		public string GetWidgetWidth()
		{
			return widgetWidth;
		}
		public void SetWidgetWidth(string value)
		{
			widgetWidth = value;
		}
		public string GetOffsetX()
		{
			return offsetX;
		}
		public void SetOffsetX(string value)
		{
			offsetX = value;
		}
		public string GetOffsetY()
		{
			return offsetY;
		}
		public void SetOffsetY(string value)
		{
			offsetY = value;
		}
		public void SetContactInfo(string value)
		{
			contactInfo = value;
		}
		/// <summary>
		/// Stored in signatureKind. CertifyOpened changes it to 2 only for the length of its call.
		/// </summary>
		public int GetSignatureKind()
		{
			return signatureKind;
		}
		public void SetSignatureKind(int value)
		{
			signatureKind = value;
		}
		/// <summary>
		/// Read by ApplyPolicy and UpdateSignatureOpened. Levels 3 and 4 turn on validation-info
		/// collection, and level 4 also sets a default timestamp server when updating.
		/// </summary>
		public int GetSignatureLevel()
		{
			return signatureLevel;
		}
		public void SetSignatureLevel(int value)
		{
			signatureLevel = value;
		}
		public void SetInvisible(bool value)
		{
			invisible = value;
		}
		public bool IsInvisible()
		{
			return invisible;
		}
		/// <summary>
		/// Backed by objectStreamMode, which ApplyObjectStreamMode reads.
		/// </summary>
		public int GetSaveChangesMode()
		{
			return objectStreamMode;
		}
		public void SetSaveChangesMode(int value)
		{
			objectStreamMode = value;
		}
		/// <summary>
		/// Trims and matches case-insensitively: "Enforce" gives 2, "Preserve" gives 1, and
		/// anything else gives 0, which GetPdfAPolicy reports as "Default".
		/// </summary>
		public void SetPdfAPolicy(string value)
		{
			value = value.Trim();
			if(StringHelper.EqualsIgnoreCase(value, "Enforce"))
			{
				pdfAPolicy = 2;
				return;
			}
			if(StringHelper.EqualsIgnoreCase(value, "Preserve"))
			{
				pdfAPolicy = 1;
				return;
			}
			pdfAPolicy = 0;
		}
		public string GetPdfAPolicy()
		{
			if(pdfAPolicy == 2)
			{
				return "Enforce";
			}
			if(pdfAPolicy == 1)
			{
				return "Preserve";
			}
			return "Default";
		}
		/// <summary>
		/// Handles the options this class owns. For a query, each branch returns the current value
		/// as text. Otherwise it stores the new value and falls through to return an empty string.
		/// Names not listed are passed to the base class.
		/// </summary>
		protected internal override string ProcessOption(SettingsReader option)
		{
			if(option.IsName("CloseInputStreamAfterProcessing"))
			{
				if(option.IsQuery())
				{
					return closeInputAfterProcessing.ToString() ?? "";
				}
				closeInputAfterProcessing = option.GetBool();
			}
			else if(option.IsName("CloseOutputStreamAfterProcessing"))
			{
				if(option.IsQuery())
				{
					return closeOutputAfterProcessing.ToString() ?? "";
				}
				closeOutputAfterProcessing = option.GetBool();
			}
			else if(option.IsName("TempPath"))
			{
				// TempPath and the font options below read and write document properties directly
				// rather than fields of this class.
				if(option.IsQuery())
				{
					return document.FilePath;
				}
				document.FilePath = option.GetValue();
			}
			else if(option.IsName("OwnerPassword"))
			{
				if(option.IsQuery())
				{
					return GetOwnerPassword();
				}
				SetOwnerPassword(option.GetValue());
			}
			else if(option.IsName("SaveChanges"))
			{
				if(option.IsQuery())
				{
					return GetSaveChanges().ToString() ?? "";
				}
				SetSaveChanges(option.GetInt());
			}
			else if(option.IsName("AFRelationship"))
			{
				// AFRelationship needs an index or a key to pick an attachment, and FindAttachment
				// searches by name when the index is -1. Without either, both query and set return
				// an empty string.
				if(option.GetIndex() > -1 || option.GetKey().Length > 0)
				{
					if(option.IsQuery())
					{
						return GetAttachmentRelationship(option.GetIndex(), option.GetKey());
					}
					SetAttachmentRelationship(option.GetIndex(), option.GetKey(), option.GetRawValue());
				}
				else
				{
					option.IsQuery();
					return "";
				}
			}
			else if(option.IsName("FontPaths"))
			{
				if(option.IsQuery())
				{
					return document.BuildSearchPath();
				}
				document.SetFontDirectoryList(option.GetValue());
			}
			else if(option.IsName("FallbackFont"))
			{
				if(option.IsQuery())
				{
					return document.DefaultFont;
				}
				document.DefaultFont = option.GetValue();
			}
			else if(option.IsName("EnforcePDFA"))
			{
				if(option.IsQuery())
				{
					return enforcePdfA.ToString() ?? "";
				}
				enforcePdfA = option.GetBool();
			}
			else if(option.IsName("PDFAPolicy"))
			{
				if(option.IsQuery())
				{
					return GetPdfAPolicy();
				}
				SetPdfAPolicy(option.GetValue());
			}
			else if(option.IsName("PDFALevel"))
			{
				if(option.IsQuery())
				{
					return pdfALevel.ToString() ?? "";
				}
				pdfALevel = option.GetInt();
			}
			else
			{
				return base.ProcessOption(option);
			}
			return "";
		}
		public void ResetState4()
		{
			ResetDefaults();
		}
		/// <summary>
		/// Marks the document dirty and interrupts the downloader before the base call. ResetErrors
		/// clears the downloader's interrupt at the start of the next operation.
		/// </summary>
		public override void Interrupt()
		{
			document.MarkDirty();
			downloader.Interrupt();
			base.Interrupt();
		}
		public void SetInputStream(App.CertificateStorage.StreamAdapter stream)
		{
			inputStream = stream;
		}
		public void SetOutputStream(App.CertificateStorage.StreamAdapter stream)
		{
			outputStream = stream;
		}
		/// <summary>
		/// Creates a new document from a fixed byte sequence when none is loaded. It throws 891 if
		/// a document is already open, so it must come before any operation that opens one.
		/// </summary>
		public virtual void Sign()
		{
			if(!document.IsLoaded())
			{
				byte[] blank = StringHelper.FromHex("255044462D312E340A25E2E3CFD30A312030206F626A0A3C3C202F54797065202F436174616C6F670A2F50616765732032203020520A3E3E0A656E646F626A0A0A322030206F626A0A3C3C202F54797065202F50616765730A2F4B696473205B203320302052205D0A2F436F756E7420310A3E3E0A656E646F626A0A0A332030206F626A0A3C3C202F54797065202F506167650A2F506172656E742032203020520A2F4D65646961426F78205B203020203020203631322020373932205D0A2F5265736F7572636573203C3C202F50726F63536574203420302052203E3E0A3E3E0A656E646F626A0A0A342030206F626A0A5B202F504446205D0A656E646F626A0A0A787265660D0A3020350D0A3030303030303030303020363535333520660D0A30303030303030303135203030303030206E0D0A30303030303030303635203030303030206E0D0A30303030303030313235203030303030206E0D0A30303030303030323334203030303030206E0D0A747261696C65720D0A3C3C202F53697A6520350A2F526F6F742031203020520A3E3E0D0A7374617274787265660D0A3235390D0A2525454F460D0A");
				// closeInput is set so that a later CloseInput releases the reader built over the
				// fixed bytes.
				closeInput = true;
				inputReader = ByteStreamReader.FromBytes(blank, 0, blank.Length);
				document.Open(inputReader, false);
				// Replaces MediaBox entries 2 and 3 (upper-right x and y) on each page whose
				// MediaBox has exactly four items. The change applies only when the entry is a
				// real number (type 11). For example, mediaBoxOffsetX 595.0 sets entry 2 to 595.0
				// and leaves entry 3 alone.
				if(mediaBoxOffsetX != 0.0 || mediaBoxOffsetY != 0.0)
				{
					for(int pageIndex = 0; pageIndex < document.Pages.Count; pageIndex++)
					{
						PdfArray mediaBox = document.Pages[pageIndex].Dictionary.GetArray("MediaBox", false);
						if(mediaBox != null && mediaBox.GetCount() == 4)
						{
							if(mediaBoxOffsetX != 0.0)
							{
								PdfObject right = mediaBox.Get(2);
								if(PdfObject.IsType(right, 11))
								{
									((PdfReal)right).SetDouble(mediaBoxOffsetX);
								}
							}
							if(mediaBoxOffsetY != 0.0)
							{
								PdfObject top = mediaBox.Get(3);
								if(PdfObject.IsType(top, 11))
								{
									((PdfReal)top).SetDouble(mediaBoxOffsetY);
								}
							}
							// Marking the array as formatted after the edit affects how it is
							// written out, whether or not any entry changed.
							mediaBox.SetFormatted(true);
						}
					}
				}
				// Builds an XMP packet with pdfaid:part taken from pdfALevel (3 by default) and
				// conformance B. It stores the packet as a Metadata/XML stream and links that
				// stream from the catalog's Metadata key.
				if(enforcePdfA)
				{
					byte[] metadata = StringHelper.ToUtf8Bytes("<x:xmpmeta xmlns:x=\"adobe:ns:meta/\">\n  <rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">\n    <rdf:Description rdf:about=\"\" xmlns:pdfaid=\"http://www.aiim.org/pdfa/ns/id/\">\n      <pdfaid:part>" + pdfALevel.ToString() + "</pdfaid:part>\n      <pdfaid:conformance>B</pdfaid:conformance>\n    </rdf:Description>\n  </rdf:RDF>\n</x:xmpmeta>");
					PdfStream metadataStream = PdfStream.Create(document.Document);
					PdfHelper.InitStreamFromReference(document.Document, metadataStream);
					metadataStream.SetData(metadata);
					metadataStream.GetDictionary().SetName("Type", "Metadata", true);
					metadataStream.GetDictionary().SetName("Subtype", "XML", true);
					PdfReference reference = PdfReference.Create(document.Document);
					PdfHelper.WriteElementReference(document, metadataStream, reference);
					document.GetCatalog().SetReference("Metadata", reference, false);
				}
				document.GetDocumentId();
				// Setting isSigned makes SaveDocument in automatic mode write the newly created
				// document.
				isSigned = true;
				return;
			}
			throw new EngineException(891, "The document is already opened.");
		}
		/// <summary>
		/// Resets the per-document state and opens the input, loading it only if it is not loaded
		/// yet. For an encrypted file it reads the algorithm, authenticates and decrypts (partial
		/// mode, full false) before loading attachments and signatures.
		/// </summary>
		public void OpenDocument()
		{
			encryptionPending = false;
			isSigned = false;
			revocationItems.Clear();
			ResetErrors();
			OpenInput();
			if(!document.IsLoaded())
			{
				document.Open(inputReader, false);
			}
			if(document.IsEncryptedDocument())
			{
				ReadEncryptionAlgorithm();
				Authenticate();
				DecryptContent(false);
				// With this set, CloseDocument reapplies encryption when it saves, so a re-saved
				// encrypted input is encrypted again.
				encryptionPending = true;
			}
			LoadDocumentState();
		}
		public void SaveDocument()
		{
			ResetErrors();
			// SyncAttachments runs first because adding, removing or changing attachments sets
			// isSigned, which the automatic mode below tests.
			SyncAttachments();
			bool save;
			if(saveChangesMode == 1)
			{
				save = true;
			}
			else if(saveChangesMode == 0)
			{
				save = false;
			}
			else
			{
				save = IsSignatureRequired();
			}
			CloseDocument(save);
		}
		/// <summary>
		/// Embeds filePath as a new file with the given keywords. The operation is refused with 893
		/// under PDF/A level 1. It works on the loaded document, or opens the input, adds the file
		/// and saves.
		/// </summary>
		public void AddSignatureField(string filePath, string keywords)
		{
			if(enforcePdfA && pdfALevel == 1)
			{
				throw new EngineException(893, "This operation is not supported for this PDF/A level.");
			}
			ResetErrors();
			if(document.IsLoaded())
			{
				AddAttachmentOpened(filePath, keywords);
				return;
			}
			AddAttachmentAndClose(filePath, keywords);
		}
		/// <summary>
		/// Removes the attachment at index from both the document and the attachment list, saving
		/// afterwards if the document had to be opened.
		/// </summary>
		public void RemoveSignatureField(int index)
		{
			ResetErrors();
			if(document.IsLoaded())
			{
				RemoveAttachmentOpened(index);
				return;
			}
			RemoveAttachmentAndClose(index);
		}
		/// <summary>
		/// Returns IsEncryptedState for a loaded document. Otherwise CheckEncryptedAndClose opens
		/// the input only far enough to decide, and never saves.
		/// </summary>
		public bool IsDocumentSigned()
		{
			ResetErrors();
			if(document.IsLoaded())
			{
				return IsEncryptedState();
			}
			return CheckEncryptedAndClose();
		}
		/// <summary>
		/// Returns document.HasSignatures, opening and closing the input without saving when
		/// nothing is loaded.
		/// </summary>
		public bool IsDocumentEncrypted()
		{
			ResetErrors();
			if(document.IsLoaded())
			{
				return document.HasSignatures();
			}
			return HasSignaturesAndClose();
		}
		/// <summary>
		/// Sets isSigned so the result is saved. EncryptOpened then requires an encrypted input,
		/// decrypts it fully, locks any signatures and clears encryptionPending, so CloseDocument
		/// does not reapply encryption.
		/// </summary>
		public void EncryptDocument()
		{
			ResetErrors();
			isSigned = true;
			if(document.IsLoaded())
			{
				EncryptOpened();
				return;
			}
			EncryptAndClose();
		}
		/// <summary>
		/// On a loaded document this only sets encryptionPending and isSigned. The encryption
		/// itself happens in CloseDocument at the next save.
		/// </summary>
		public void DecryptDocument()
		{
			ResetErrors();
			isSigned = true;
			if(document.IsLoaded())
			{
				encryptionPending = true;
				return;
			}
			DecryptAndClose();
		}
		/// <summary>
		/// Writes the indexed signature to the output through SignWith. The document itself is not
		/// saved afterwards.
		/// </summary>
		public void DeleteSignature(int index)
		{
			ResetErrors();
			if(document.IsLoaded())
			{
				ExtractSignature(index);
				return;
			}
			DeleteSignatureAndClose(index);
		}
		/// <summary>
		/// Reads one widget property of an existing signature. When nothing is loaded, the document
		/// is opened for the call and closed without saving in the finally block. Throws 803 if the
		/// document has no signatures.
		/// </summary>
		public string GetSignatureInfo(int index, string name)
		{
			ResetErrors();
			bool opened = false;
			try
			{
				if(!document.IsLoaded())
				{
					opened = true;
					OpenDocument();
				}
				EnsureSigned();
				GetWidgetProperty(index, name, buffer);
				return buffer.GetText();
			}
			finally
			{
				if(opened)
				{
					CloseDocument(false);
				}
			}
		}
		/// <summary>
		/// Same pattern for page properties. No signature is needed, and the temporary open is
		/// always closed without saving.
		/// </summary>
		public string GetSignatureInfoText(int pageIndex, string name)
		{
			ResetErrors();
			if(document.IsLoaded())
			{
				GetPageProperty(pageIndex, name, buffer);
				return buffer.GetText();
			}
			try
			{
				OpenDocument();
				GetPageProperty(pageIndex, name, buffer);
				return buffer.GetText();
			}
			finally
			{
				CloseDocument(false);
			}
		}
		/// <summary>
		/// Only edits the template appearance and the widget fields. No document has to be open,
		/// and the changes take effect at the next signing.
		/// </summary>
		public void SetWidgetValue(string name, string value)
		{
			ResetErrors();
			SetWidgetProperty(name, value);
		}
		/// <summary>
		/// Sets isSigned before signing so that a later SaveDocument in automatic mode writes the
		/// new signature.
		/// </summary>
		public void SignDocument()
		{
			ResetErrors();
			isSigned = true;
			if(document.IsLoaded())
			{
				SignOpened();
				return;
			}
			SignAndClose();
		}
		/// <summary>
		/// On a loaded document, validation needs the lists built by OpenDocument. ValidateAll
		/// throws 891 if they no longer match the document's counts.
		/// </summary>
		public void ValidateSignatures()
		{
			ResetErrors();
			if(document.IsLoaded())
			{
				EnsureSigned();
				ValidateAll();
				return;
			}
			ValidateAndClose();
		}
		/// <summary>
		/// Uses updateSignatureIndex (SetTimestampWait), not a parameter. A negative value means
		/// the last signature.
		/// </summary>
		public void UpdateSignature()
		{
			ResetErrors();
			if(document.IsLoaded())
			{
				UpdateSignatureOpened(updateSignatureIndex);
				return;
			}
			UpdateSignatureAndClose(updateSignatureIndex);
		}
		/// <summary>
		/// Locks one signature, or all of them when index is negative, with option mapped as in
		/// LockSignatures.
		/// </summary>
		public void SetPageRange(int index, int option)
		{
			ResetErrors();
			if(document.IsLoaded())
			{
				SetPageRangeOpened(index, option);
				return;
			}
			SetPageRangeAndClose(index, option);
		}
		/// <summary>
		/// Extracts embedded file index to path, or to the attachment's stream or memory when path
		/// is empty. A temporary open is closed without saving.
		/// </summary>
		public void SetSignatureAt(int index, string path)
		{
			ResetErrors();
			bool opened = false;
			try
			{
				if(!document.IsLoaded())
				{
					opened = true;
					OpenDocument();
				}
				SaveAttachment(index, path);
			}
			finally
			{
				if(opened)
				{
					CloseDocument(false);
				}
			}
		}
		/// <summary>
		/// Certifies through CertifyOpened, which signs as an invisible document timestamp.
		/// </summary>
		public void CertifyDocument()
		{
			ResetErrors();
			if(document.IsLoaded())
			{
				CertifyOpened();
				return;
			}
			CertifyAndClose();
		}
		/// <summary>
		/// Restores every setting to its default and clears all collected lists, the font caches
		/// excepted. It calls document.Reset and certificateValidator.Reset, so it cannot run
		/// before AttachDocument has set both.
		/// </summary>
		protected internal virtual void ResetDefaults()
		{
			document.Reset();
			appearance.ResetToDefaults();
			inputBytes = PdfConstants.EmptyBytes;
			outputBytes = PdfConstants.EmptyBytes;
			inputFile = "";
			outputFile = "";
			inputStream = null;
			outputStream = null;
			decryptionCertificate = null;
			encryptionCertificate = null;
			inputReader = null;
			outputWriter = null;
			// AES256 is also the fallback ConfigureSecurityHandler uses when the algorithm is
			// empty, for example after ReadEncryptionAlgorithm found an unknown handler version.
			encryptionAlgorithm = "AES256";
			ocspHashName = "SHA1";
			validationTime = "";
			hashAlgorithm = "SHA256";
			signerName = "";
			signingTime = "";
			widgetPages = "";
			reason = "";
			contactInfo = "";
			fullFieldName = "";
			signatureKind = 0;
			signatureLevel = 0;
			invisible = false;
			// The widget size is kept as text, 70 by 70. InitSignature parses it with the same
			// 70.0 fallback when the text is not a number.
			widgetWidth = "70";
			widgetHeight = "70";
			offsetX = "0";
			offsetY = "0";
			signatureReason = "";
			validationBlob = "";
			signatureLocation = "";
			profileName = "SHA256";
			profileValue = "SHA256";
			profileLabel = "";
			timestampServer = "";
			buffer.Clear();
			fontName = "";
			fontFilePath = "";
			timestampHashAlgorithm = "";
			signatureFilterName = "";
			policyName = "";
			ownerPassword = "";
			userPassword = "";
			certificateValidator.Reset();
			timestampCertPassword = "";
			timestampCertStore = "";
			timestampCertStoreType = 0;
			timestampCertSubject = "";
			// Default trusted list name. ConfigureValidator passes it to the validator's
			// SetOcspHashAlgorithm.
			trustedListName = "%EUTL%";
			proxyCredentials.SetUserName("");
			proxyCredentials.SetPassword("");
			proxyCredentials.AuthorizationHeader = "";
			firewallSettings = new FirewallSettings();
			trustSource = 3;
			revocationKind = 6;
			validationPolicy = 1;
			signatureFieldIndex = -1;
			permissions = 0;
			// Automatic save mode: SaveDocument writes only when isSigned was set during the
			// operation.
			saveChangesMode = 2;
			overwrite = false;
			encryptionPending = false;
			isSigned = false;
			offline = false;
			useAltEncoding = false;
			authorized = false;
			encryptMetadata = true;
			useRevision6 = true;
			useEmbeddedRevocation = true;
			closeInputAfterProcessing = true;
			closeOutputAfterProcessing = true;
			allowSha256 = true;
			showFrame = true;
			includeRevocationInfo = false;
			lenientTimestamps = false;
			trustSelfSigned = false;
			requireRevocationData = true;
			forceFullChain = false;
			ignoreRevocationErrors = false;
			relaxedChecks = false;
			relaxedValidation = false;
			useCachedRevocation = true;
			useSystemRoots = true;
			allowIncompleteChain = false;
			useTimestampTime = true;
			alternateSignatureKind = false;
			signatureFormat = SignatureFormat.None2;
			remoteSignature = "";
			enforcePdfA = false;
			pdfAPolicy = 0;
			pdfALevel = 3;
			mediaBoxOffsetX = 0.0;
			mediaBoxOffsetY = 0.0;
			documentFlags = 1;
			signatureFieldFlags = 0;
			developerExtensionLevel = 0;
			profileFlags = PdfSignatureHandler.GetDefaultFlags();
			validationStep = 0;
			appearanceMode = 0;
			updateMode = 0;
			pdfFlags = 0;
			rc4KeyBits = 128;
			requestRetries = 0;
			requestDelay = 0;
			requestTimeout = 60;
			networkTimeout = 0;
			validationFlags = 0;
			// -1 makes UpdateSignature work on the last signature unless SetTimestampWait chooses
			// another.
			updateSignatureIndex = -1;
			levelFlags = 1;
			validationLevel = 1;
			objectStreamMode = 0;
			signingCertificate = null;
			securityHandlers.Clear();
			attachments.Clear();
			certificates.Clear();
			trustedCertificates.Clear();
			extraCertificates.Clear();
			blockedCertificates.Clear();
			signatures.Clear();
			timestamps.Clear();
			revocationItems.Clear();
			// With log level 1, LogTimestamp stays silent, because it needs level 2 or higher.
			SetLogLevel(1);
			ResetErrors();
		}
		public string GetTrustedListData()
		{
			return TrustedListCache.Export();
		}
		/// <summary>
		/// Wraps TrustedListCache.Import and rethrows parse failures as error 834, with the
		/// original message appended.
		/// </summary>
		public void LoadTrustedList(string data)
		{
			try
			{
				TrustedListCache.Import(data);
			}
			catch(EngineException error)
			{
				throw new EngineException(834, "Cannot parse Trusted List data. " + EngineException.GetMessageText(error));
			}
		}
		/// <summary>
		/// Returns the serial number of the collected timestamp at index. Indexes outside
		/// 0..count-1 throw 815.
		/// </summary>
		public string GetTimestampInfo(int index)
		{
			CheckTimestampIndex(index);
			return timestamps[index].GetSerialNumber();
		}
		/// <summary>
		/// Returns the raw timestamp token, appended to the shared buffer as bytes, so the text is
		/// whatever AppendBytes makes of them.
		/// </summary>
		public string GetTimestampXml(int index)
		{
			CheckTimestampIndex(index);
			TimestampInfo timestamp = timestamps[index];
			buffer.Clear();
			buffer.AppendBytes(timestamp.GetTokenData());
			return buffer.GetText();
		}
		public string GetSignatureXml(int index)
		{
			// A negative index returns empty text. CheckSignatureIndex rejects only indexes past
			// the end, which is why each of these callers checks index >= 0 first.
			if(index >= 0)
			{
				CheckSignatureIndex(index);
				SignatureInfo info = signatures[index];
				buffer.Clear();
				buffer.AppendBytes(info.GetTimestampToken());
				return buffer.GetText();
			}
			return "";
		}
		/// <summary>
		/// A negative index refers to the settings for the next signature rather than an existing
		/// one; here that is the configured filter name.
		/// </summary>
		public string GetFilterNameAt(int index)
		{
			if(index >= 0)
			{
				CheckSignatureIndex(index);
				return signatures[index].GetFilter();
			}
			return signatureFilterName;
		}
		public string GetContactInfoAt(int index)
		{
			if(index >= 0)
			{
				CheckSignatureIndex(index);
				return signatures[index].GetSignerContactInfo();
			}
			return GetContactInfo();
		}
		/// <summary>
		/// Only the value for the next signature can be set. Non-negative indexes are ignored
		/// without error.
		/// </summary>
		public void SetContactInfoAt(int index, string value)
		{
			if(index < 0)
			{
				SetContactInfo(value);
			}
		}
		public string GetFullFieldNameAt(int index)
		{
			if(index >= 0)
			{
				CheckSignatureIndex(index);
				return signatures[index].GetFieldName();
			}
			return fullFieldName;
		}
		/// <summary>
		/// Same rule: fullFieldName, later copied into the new signature by InitSignature, changes
		/// only for a negative index.
		/// </summary>
		public void SetFullFieldNameAt(int index, string value)
		{
			if(index < 0)
			{
				fullFieldName = value;
			}
		}
		/// <summary>
		/// Index -1 searches by GetSignerName, case-insensitively, and returns the first match. An
		/// index inside the list returns that entry. Anything else, such as -2 or an index past the
		/// end, gives null.
		/// </summary>
		private SignatureFieldInfo FindAttachment(int index, string name)
		{
			if(index == -1)
			{
				for(int i = 0; i < attachments.Count; i++)
				{
					if(StringHelper.EqualsIgnoreCase(attachments[i].GetSignerName(), name))
					{
						return attachments[i];
					}
				}
			}
			else if(index > -1 && index < attachments.Count)
			{
				return attachments[index];
			}
			return null;
		}
		public string GetAttachmentRelationship(int index, string name)
		{
			SignatureFieldInfo attachment = FindAttachment(index, name);
			if(attachment != null)
			{
				return attachment.GetContactInfo();
			}
			return "";
		}
		public void SetAttachmentRelationship(int index, string name, string value)
		{
			SignatureFieldInfo attachment = FindAttachment(index, name);
			if(attachment != null)
			{
				attachment.SetContactInfo(value);
			}
		}
		/// <summary>
		/// Joins the scanned face names with LineSeparator. The folder scan happens on first use
		/// and is repeated while it finds nothing.
		/// </summary>
		public string GetFontList()
		{
			EnsureFontList();
			int count = fontNames.Count;
			buffer.Clear();
			for(int i = 0; i < count; i++)
			{
				if(i > 0)
				{
					buffer.Append(LineSeparator);
				}
				buffer.Append(fontNames[i]);
			}
			return buffer.GetText();
		}
		private void EnsureOpened()
		{
			if(!document.IsLoaded())
			{
				throw new EngineException(891, "The document is not opened.");
			}
		}
		private void EnsureSigned()
		{
			if(!document.HasSignatures())
			{
				throw new EngineException(803, "The document is not signed.");
			}
		}
		/// <summary>
		/// save starts false and becomes true only after the work succeeds. A throw therefore still
		/// reaches CloseDocument, which releases input and output but writes nothing. The other
		/// *AndClose methods follow the same pattern.
		/// </summary>
		private void SignAndClose()
		{
			bool save = false;
			try
			{
				OpenDocument();
				SignOpened();
				save = true;
			}
			finally
			{
				CloseDocument(save);
			}
		}
		/// <summary>
		/// Validation never changes the document, so CloseDocument is always called with false.
		/// </summary>
		private void ValidateAndClose()
		{
			try
			{
				OpenDocument();
				EnsureSigned();
				ValidateAll();
			}
			finally
			{
				CloseDocument(false);
			}
		}
		/// <summary>
		/// Opens the input and marks encryption as pending, so the save in CloseDocument performs
		/// the encryption.
		/// </summary>
		private void DecryptAndClose()
		{
			bool save = false;
			try
			{
				OpenDocument();
				encryptionPending = true;
				save = true;
			}
			finally
			{
				CloseDocument(save);
			}
		}
		private void EncryptAndClose()
		{
			bool save = false;
			try
			{
				OpenDocument();
				EncryptOpened();
				save = true;
			}
			finally
			{
				CloseDocument(save);
			}
		}
		/// <summary>
		/// Opens with the second argument true, unlike OpenDocument. Error code 849 or 840 from
		/// Open counts as encrypted. Other EngineExceptions from Open are dropped and
		/// IsEncryptedState decides.
		/// </summary>
		private bool CheckEncryptedAndClose()
		{
			try
			{
				OpenInput();
				if(!document.IsLoaded())
				{
					try
					{
						document.Open(inputReader, true);
					}
					catch(EngineException error)
					{
						if(error.GetCode() == 849 || error.GetCode() == 840)
						{
							return true;
						}
					}
				}
				return IsEncryptedState();
			}
			finally
			{
				CloseDocument(false);
			}
		}
		private bool HasSignaturesAndClose()
		{
			try
			{
				OpenDocument();
				return document.HasSignatures();
			}
			finally
			{
				CloseDocument(false);
			}
		}
		private void DeleteSignatureAndClose(int index)
		{
			try
			{
				OpenDocument();
				ExtractSignature(index);
			}
			finally
			{
				CloseDocument(false);
			}
		}
		private void CertifyAndClose()
		{
			bool save = false;
			try
			{
				OpenDocument();
				CertifyOpened();
				save = true;
			}
			finally
			{
				CloseDocument(save);
			}
		}
		private void SetPageRangeAndClose(int index, int option)
		{
			bool save = false;
			try
			{
				OpenDocument();
				SetPageRangeOpened(index, option);
				save = true;
			}
			finally
			{
				CloseDocument(save);
			}
		}
		private void UpdateSignatureAndClose(int index)
		{
			bool save = false;
			try
			{
				OpenDocument();
				UpdateSignatureOpened(index);
				save = true;
			}
			finally
			{
				CloseDocument(save);
			}
		}
		private void AddAttachmentAndClose(string filePath, string keywords)
		{
			bool save = false;
			try
			{
				OpenDocument();
				AddAttachmentOpened(filePath, keywords);
				save = true;
			}
			finally
			{
				CloseDocument(save);
			}
		}
		private void RemoveAttachmentAndClose(int index)
		{
			bool save = false;
			try
			{
				OpenDocument();
				RemoveAttachmentOpened(index);
				save = true;
			}
			finally
			{
				CloseDocument(save);
			}
		}
		/// <summary>
		/// Saves only when save is true and a document is loaded, applying pending encryption
		/// first. It then runs the signature hooks and document cleanup for every loaded document.
		/// The finally block releases input and output even if saving throws.
		/// </summary>
		private void CloseDocument(bool save)
		{
			try
			{
				if(document.IsLoaded())
				{
					if(save)
					{
						// OpenOutput runs only here, so a refused overwrite (814) shows up at save
						// time, after the document work is done.
						OpenOutput();
						OnBeforeSave();
						ApplyObjectStreamMode();
						// A document that was decrypted on open and has no signatures is
						// re-encrypted with its own handler, reconfigured from the current
						// settings. An unencrypted document gets a new handler: with signatures it
						// goes through Encrypt, otherwise through EncryptNow, which refuses signed
						// or signature-updated documents.
						if(encryptionPending)
						{
							if(document.IsDecryptedDocument())
							{
								if(!document.HasSignatures())
								{
									ConfigureSecurityHandler(document.GetSecurityHandler());
									document.ApplyEncryption(userPassword, ownerPassword);
								}
							}
							else if(!document.IsEncryptedDocument())
							{
								if(document.HasSignatures())
								{
									SecurityHandler handler = CreateEncryptionHandler();
									document.SetSecurityHandler(handler);
									document.Encrypt(userPassword, ownerPassword);
								}
								else
								{
									EncryptNow();
								}
							}
						}
						document.Save(outputWriter, enforcePdfA, pdfALevel);
						OnAfterSave();
					}
					// FinishSignatures and CleanupSignatures are empty virtual hooks that run
					// whether or not the document was saved.
					FinishSignatures();
					document.Cleanup();
					CleanupSignatures();
				}
			}
			finally
			{
				CloseInput();
				CloseOutput();
			}
		}
		/// <summary>
		/// Writes embedded file index to path, to the attachment's own stream, or to memory that is
		/// stored back in the attachment. It assumes the attachments list has the same order and
		/// count as EmbeddedFiles, as LoadAttachments builds it.
		/// </summary>
		private void SaveAttachment(int index, string path)
		{
			int count = document.EmbeddedFiles.Count;
			if(index >= count || index < 0)
			{
				throw new EngineException(815, "Index out of bounds.");
			}
			PdfStream2 file = document.EmbeddedFiles[index];
			SignatureFieldInfo attachment = attachments[index];
			ByteStreamAdapter target = null;
			try
			{
				bool inMemory = false;
				if(path != null && StringLength(path) > 0)
				{
					target = ByteStreamAdapter.FromFile(path, false);
				}
				else
				{
					App.CertificateStorage.StreamAdapter stream = attachment.GetIssuerCertificate();
					if(stream != null)
					{
						target = ByteStreamAdapter.FromSource(stream);
					}
					else
					{
						inMemory = true;
						target = ByteStreamAdapter.CreateInMemory();
					}
				}
				file.WriteContent(target);
				if(inMemory)
				{
					byte[] data = target.GetBytes();
					attachment.SetData(data);
				}
			}
			finally
			{
				// Flush errors are swallowed so that Close still runs on the target.
				if(target != null)
				{
					try
					{
						target.Flush();
					}
					catch(Exception)
					{
					}
					target.Close();
				}
			}
		}
		/// <summary>
		/// Brings document.EmbeddedFiles in line with the attachments list in three passes: collect
		/// kept records, drop files no attachment refers to, then add files for new attachments.
		/// Every change sets isSigned so that automatic save mode writes it.
		/// </summary>
		private void SyncAttachments()
		{
			List<PdfStream2> kept = new List<PdfStream2>();
			int attachmentCount = attachments.Count;
			for(int i = 0; i < attachmentCount; i++)
			{
				PdfStream2 record = attachments[i].GetRecord();
				if(record != null)
				{
					if(record.IsDirty)
					{
						isSigned = true;
					}
					kept.Add(record);
				}
			}
			int fileCount = document.EmbeddedFiles.Count;
			int keptCount = kept.Count;
			// Walks the files from the end, so passing fileIndex to HidePage does not shift the
			// indexes still to be visited.
			for(int fileIndex = fileCount - 1; fileIndex >= 0; fileIndex--)
			{
				PdfStream2 file = document.EmbeddedFiles[fileIndex];
				int keptIndex;
				for(keptIndex = 0; keptIndex < keptCount; keptIndex++)
				{
					// Compares references, not contents: an attachment counts as kept only while
					// it holds the same PdfStream2 object the document lists.
					if((object)kept[keptIndex] == (object)file)
					{
						break;
					}
				}
				if(keptIndex == keptCount)
				{
					document.HidePage(fileIndex);
					isSigned = true;
				}
			}
			// An attachment with no record is new. A fresh PdfStream2 is appended and filled from
			// the attachment by ApplyToRecord.
			for(int i = 0; i < attachmentCount; i++)
			{
				SignatureFieldInfo attachment = attachments[i];
				if(attachment.GetRecord() == null)
				{
					document.EmbeddedFiles.Add(new PdfStream2());
					PdfStream2 added = document.EmbeddedFiles[document.EmbeddedFiles.Count - 1];
					attachment.ApplyToRecord(added);
					isSigned = true;
				}
			}
		}
		/// <summary>
		/// Rebuilds the attachment list with one bound entry per embedded file, in the same order.
		/// SaveAttachment and SyncAttachments depend on that order.
		/// </summary>
		private void LoadAttachments()
		{
			attachments.Clear();
			int count = document.EmbeddedFiles.Count;
			for(int i = 0; i < count; i++)
			{
				AddAttachmentRecord(document.EmbeddedFiles[i]);
			}
		}
		private void AddAttachmentRecord(PdfStream2 file)
		{
			SignatureFieldInfo attachment = new SignatureFieldInfo();
			attachments.Add(attachment);
			attachments[attachments.Count - 1].BindRecord(file);
		}
		/// <summary>
		/// Mode 1 forces cross-reference streams and mode 2 turns them off. Any other mode turns
		/// them on only when the loaded document already uses them, and otherwise leaves the
		/// setting as it is.
		/// </summary>
		private void ApplyObjectStreamMode()
		{
			if(objectStreamMode == 1)
			{
				document.Document.UsesXRefStreams = true;
				return;
			}
			if(objectStreamMode == 2)
			{
				document.Document.UsesXRefStreams = false;
				return;
			}
			if(document.Document.IsXRefStreamMode())
			{
				document.Document.UsesXRefStreams = true;
			}
		}
		/// <summary>
		/// Maps the handler's StringVersion 1, 2 or 3 to RC4, AES128 or AES256. With no handler or
		/// another version the name stays empty, which ConfigureSecurityHandler later treats as
		/// AES256.
		/// </summary>
		private void ReadEncryptionAlgorithm()
		{
			encryptionAlgorithm = "";
			SecurityHandler handler = document.GetSecurityHandler();
			if(handler != null)
			{
				if(handler.StringVersion == 1)
				{
					encryptionAlgorithm = "RC4";
					return;
				}
				if(handler.StringVersion == 2)
				{
					encryptionAlgorithm = "AES128";
					return;
				}
				if(handler.StringVersion == 3)
				{
					encryptionAlgorithm = "AES256";
				}
			}
		}
		private void ReportSignatureCount()
		{
			// Passes the page count and signature count, in that order, to the OnSignatureCount
			// hook.
			int signatureCount = document.GetSignatureCount();
			int pageCount = document.Pages.Count;
			OnSignatureCount(pageCount, signatureCount);
		}
		/// <summary>
		/// Encrypts an unsigned, unencrypted document. It refuses a document with a signed
		/// signature (861) or after a signature update (864), and clears encryptionPending so the
		/// work is not repeated.
		/// </summary>
		private void EncryptNow()
		{
			if(document.HasSignedSignature())
			{
				throw new EngineException(861, "Cannot encrypt signed document.");
			}
			if(document.IsSignatureUpdated)
			{
				throw new EngineException(864, "Cannot modify document after signature update.");
			}
			ClearDecryptionIfNeeded();
			SecurityHandler handler = CreateEncryptionHandler();
			document.SetSecurityHandler(handler);
			document.ApplyEncryption(userPassword, ownerPassword);
			encryptionPending = false;
		}
		/// <summary>
		/// With no encryptionCertificate, a standard password handler is made. Otherwise
		/// ExtraObjects is reset to just that certificate and a public-key handler is made;
		/// ConfigureSecurityHandler later passes ExtraObjects to AddRecipient.
		/// </summary>
		private SecurityHandler CreateEncryptionHandler()
		{
			SecurityHandler handler = null;
			bool usePassword = encryptionCertificate == null;
			document.ExtraObjects.Clear();
			if(usePassword)
			{
				handler = CreateStandardHandler();
			}
			else
			{
				document.ExtraObjects.Add(encryptionCertificate);
				handler = CreatePublicKeyHandler();
			}
			handler.Document = document;
			ConfigureSecurityHandler(handler);
			return handler;
		}
		/// <summary>
		/// Copies the metadata flag, chooses the cipher versions from encryptionAlgorithm
		/// (case-insensitive), and applies the permissions. An unknown algorithm throws 852 before
		/// any permissions are set.
		/// </summary>
		private void ConfigureSecurityHandler(SecurityHandler handler)
		{
			bool isStandard = SecurityHandler.IsSameHandler(handler, 1);
			handler.EncryptMetadata = encryptMetadata;
			if(encryptionAlgorithm.Length == 0)
			{
				encryptionAlgorithm = "AES256";
			}
			// RC4 uses version 1 and the rc4KeyBits length, AES128 version 2, and AES256 version
			// 3. For example, "aes256" on a standard handler with useRevision6 gives Revision 6.
			if(StringHelper.EqualsIgnoreCase(encryptionAlgorithm, "rc4"))
			{
				handler.StreamVersion = 1;
				handler.StringVersion = 1;
				handler.KeyBits = rc4KeyBits;
				handler.MaxKeyBits = rc4KeyBits;
			}
			else if(StringHelper.EqualsIgnoreCase(encryptionAlgorithm, "aes128"))
			{
				handler.StreamVersion = 2;
				handler.StringVersion = 2;
			}
			else if(StringHelper.EqualsIgnoreCase(encryptionAlgorithm, "aes256"))
			{
				handler.StreamVersion = 3;
				handler.StringVersion = 3;
				if(isStandard && useRevision6)
				{
					((StandardSecurityHandler)handler).Revision = 6;
				}
			}
			else
			{
				throw new EngineException(852, "Unsupported EncryptionAlgorithm: " + encryptionAlgorithm);
			}
			// Standard handlers receive the unpacked permission bits directly and stop here. The
			// cipher name below is only for public-key recipients.
			if(isStandard)
			{
				StandardSecurityHandler standard = (StandardSecurityHandler)handler;
				AcroFormSigner.UnpackFlags(permissions, standard.PermissionFlags);
				return;
			}
			// Recipient cipher names follow the same choice: "rc4" gives RC4, "aes128" gives
			// AESCBC128, and any other accepted value (AES256) gives AESCBC256.
			string cipher;
			if(StringHelper.EqualsIgnoreCase(encryptionAlgorithm, "rc4"))
			{
				cipher = "RC4";
			}
			else if(StringHelper.EqualsIgnoreCase(encryptionAlgorithm, "aes128"))
			{
				cipher = "AESCBC128";
			}
			else
			{
				cipher = "AESCBC256";
			}
			PublicKeySecurityHandler publicKey = (PublicKeySecurityHandler)handler;
			PermissionBits bits = new PermissionBits();
			AcroFormSigner.UnpackFlags(permissions, bits);
			publicKey.AddRecipient(document.ExtraObjects, bits, cipher);
			publicKey.UseAltEncoding = useAltEncoding;
			publicKey.IsAuthorized = authorized;
			publicKey.ProfileName = profileName;
			publicKey.ProfileValue = profileValue;
			publicKey.ProfileLabel = profileLabel;
		}
		/// <summary>
		/// Profile bit 8 is always cleared. With levelFlags bit 1 set (the default is 1), exactly
		/// one of bits 4 and 2 ends up set: 4 while the profile is still basic, otherwise 2.
		/// Without bit 1, levelFlags bits 4 and 2 are copied across as they are; for example,
		/// levelFlags 6 sets both.
		/// </summary>
		private void ApplyLevelFlags(PdfSignatureHandler handler)
		{
			handler.ProfileFlags &= ~8;
			if((levelFlags & 1) != 0)
			{
				if(handler.CurrentProfile == TimestampArchiveType.pastBasic)
				{
					handler.ProfileFlags |= 4;
					handler.ProfileFlags &= ~2;
					return;
				}
				handler.ProfileFlags |= 2;
				handler.ProfileFlags &= ~4;
				return;
			}
			if((levelFlags & 4) != 0)
			{
				handler.ProfileFlags |= 4;
			}
			else
			{
				handler.ProfileFlags &= ~4;
			}
			if((levelFlags & 2) != 0)
			{
				handler.ProfileFlags |= 2;
				return;
			}
			handler.ProfileFlags &= ~2;
		}
		/// <summary>
		/// Rebuilds signatures and timestamps from the document. Real signatures come first, so
		/// entry i matches document signature i, followed by one entry per signature field.
		/// ValidateAll relies on this layout.
		/// </summary>
		private void CollectSignatures()
		{
			int count = document.GetSignatureCount();
			signatures.Clear();
			timestamps.Clear();
			for(int index = 0; index < count; index++)
			{
				PdfSignature signature = document.GetSignature(index);
				// Every signature's handler is cast to PublicKeySecurityHandler.
				// CollectSignatureInfo then narrows it to PdfSignatureHandler when its kind is 6.
				PublicKeySecurityHandler handler = (PublicKeySecurityHandler)signature.GetSecurityHandler();
				SignatureInfo info = new SignatureInfo();
				info.LoadFromSummary(signature);
				CollectSignatureInfo(info, handler, index);
				signatures.Add(info);
				// When a document timestamp (type 2) follows a signature whose profile is 3,
				// that earlier signature is raised to profile 4.
				if(index > 0 && info.GetSignatureType() == 2)
				{
					SignatureInfo previous = signatures[index - 1];
					if(previous.GetSignatureProfile() == 3)
					{
						previous.SetSignatureProfile(4);
					}
				}
			}
			// Signature fields are appended after the signatures, so their entries start at index
			// count.
			int fieldCount = document.GetSignatureFieldCount();
			for(int fieldIndex = 0; fieldIndex < fieldCount; fieldIndex++)
			{
				CertificateDetails details = document.GetSignatureField(fieldIndex);
				SignatureInfo info = new SignatureInfo();
				info.LoadFromReport(details);
				signatures.Add(info);
			}
		}
		/// <summary>
		/// Adds each certificate to the shared list unless it is already there, keeping earlier
		/// indexes valid.
		/// </summary>
		private void AddCertificates(IList<Certificate2> list)
		{
			for(int count = list.Count, i = 0; i < count; i++)
			{
				PdfHelper.AddResourceIfAbsent(certificates, list[i]);
			}
		}
		/// <summary>
		/// Gathers the signer certificate and its index, the chain certificates, validation data
		/// and revocation items for one signature. It then records every timestamp token found in
		/// the CMS and in the handler. Only kind-6 handlers contribute validation data and
		/// timestamps.
		/// </summary>
		private void CollectSignatureInfo(SignatureInfo info, PublicKeySecurityHandler handler, int signatureIndex)
		{
			PdfSignatureHandler signatureHandler = null;
			if(SecurityHandler.IsSameHandler(handler, 6))
			{
				signatureHandler = (PdfSignatureHandler)handler;
			}
			Certificate2 signer = handler.GetFirstCertificate();
			if(signer != null)
			{
				PdfHelper.AddResourceIfAbsent(certificates, signer);
				info.SetSignerCertIndex(PdfHelper.IndexOfResource(certificates, signer));
			}
			AddCertificates(handler.Certificates);
			CmsMessageHandler engine = null;
			RevocationInfoArchive documentInfo = null;
			if(signatureHandler != null)
			{
				engine = signatureHandler.SignatureEngine;
				documentInfo = signatureHandler.GetDocumentValidationInfo();
				if(documentInfo != null)
				{
					AddCertificates(documentInfo.OtherData);
				}
				if(signatureHandler.DocumentTimestamp.HasToken())
				{
					AddCertificates(signatureHandler.DocumentTimestamp.GetCertificates());
				}
			}
			// documentInfo may be null here, for example for a non-kind-6 handler.
			// AddRevocationData then returns at once.
			AddRevocationData(documentInfo);
			if(signatureHandler != null)
			{
				AddRevocationData(signatureHandler.ChainValidationInfo);
			}
			AddCmsRevocationData(engine);
			// "Timestamped" is set here whenever the signature carries any timestamp, whether from the
			// CMS tokens or from the handler's own timestamp.
			info.SetTimestamped(false);
			if(engine != null)
			{
				List<byte[]> tokens = new List<byte[]>();
				engine.CopySignatureTimestamps(tokens);
				int tokenCount = tokens.Count;
				if(tokenCount > 0)
				{
					info.SetTimestamped(true);
					for(int i = 0; i < tokenCount; i++)
					{
						TimeStampResponse response = new TimeStampResponse();
						byte[] token = tokens[i];
						response.ParseResponse(token);
						AddTimestamp(response.GetPolicyId(), response.GetSigningTime(), response.GetSignerName(), response.GetSignatureBytes(), response.GetCertificate(), response.GetCertificates(), info, token, signatureIndex);
					}
				}
			}
			if(signatureHandler != null && signatureHandler.SignatureTimestamp != null)
			{
				TimeStampResponse timestamp = signatureHandler.SignatureTimestamp;
				AddTimestamp(timestamp.GetPolicyId(), timestamp.GetSigningTime(), timestamp.GetSignerName(), timestamp.GetSignatureBytes(), timestamp.GetCertificate(), timestamp.GetCertificates(), info, timestamp.GetResponseBytes(), signatureIndex);
				info.SetTimestamped(true);
			}
		}
		/// <summary>
		/// Builds one TimestampInfo tied to signatureIndex. When a TSA certificate exists, its
		/// index in certificates goes into both the timestamp (SetLastRevision) and the signature
		/// info, and its subject replaces the TSA name from the token.
		/// </summary>
		private void AddTimestamp(string policyId, DateTimeValue time, string tsaName, byte[] serial, Certificate2 tsaCertificate, IList<Certificate2> chain, SignatureInfo info, byte[] token, int signatureIndex)
		{
			TimestampInfo timestamp = new TimestampInfo();
			timestamp.SetRawTime(policyId);
			timestamp.SetTimestampTime(PdfHelper.FormatDate(time));
			timestamp.SetTsaName(tsaName);
			timestamp.SetSerialNumber(serial);
			timestamp.SetTokenData(token);
			if(tsaCertificate != null)
			{
				PdfHelper.AddResourceIfAbsent(certificates, tsaCertificate);
				int certificateIndex = PdfHelper.IndexOfResource(certificates, tsaCertificate);
				timestamp.SetLastRevision(certificateIndex);
				info.SetTimestampCertIndex(certificateIndex);
				timestamp.SetTsaName(tsaCertificate.GetSubjectDn());
			}
			AddCertificates(chain);
			timestamp.SetSignatureIndex(signatureIndex);
			timestamps.Add(timestamp);
		}
		/// <summary>
		/// Adds each CRL and OCSP entry of the archive. An entry that fails to load is skipped with
		/// warning 829, which includes its raw bytes in hex, and does not stop the remaining
		/// entries.
		/// </summary>
		private void AddRevocationData(RevocationInfoArchive archive)
		{
			if(archive == null)
			{
				return;
			}
			int count = archive.CrlCount();
			for(int i = 0; i < count; i++)
			{
				OcspCertId crl = archive.GetCrl(i);
				try
				{
					AddCrlItem(crl);
				}
				catch(EngineException)
				{
					OnWarning(829, "Ignoring bad CRL responses: " + StringHelper.ToHex(crl.rawBytes));
				}
			}
			count = archive.OcspCount();
			for(int i = 0; i < count; i++)
			{
				OcspSingleResponse ocsp = archive.GetOcspResponse(i);
				try
				{
					AddOcspItem(ocsp);
				}
				catch(EngineException)
				{
					OnWarning(829, "Ignoring bad OCSP responses: " + StringHelper.ToHex(ocsp.rawEncoding));
				}
			}
		}
		/// <summary>
		/// Skips an OCSP response whose raw encoding equals one already held as a kind-1 item. This
		/// keeps the revocation list free of duplicates across signatures.
		/// </summary>
		private void AddOcspItem(OcspSingleResponse ocsp)
		{
			int count = revocationItems.Count;
			for(int i = 0; i < count; i++)
			{
				SignatureInfo2 item = revocationItems[i];
				if(item.GetKind() == 1 && StringHelper.BytesEqual(item.GetContents(), ocsp.rawEncoding))
				{
					return;
				}
			}
			SignatureInfo2 added = new SignatureInfo2();
			added.LoadFromAnnotation(ocsp);
			revocationItems.Add(added);
		}
		/// <summary>
		/// Same duplicate check for CRLs, keyed on kind 0 and the raw bytes.
		/// </summary>
		private void AddCrlItem(OcspCertId crl)
		{
			int count = revocationItems.Count;
			for(int i = 0; i < count; i++)
			{
				SignatureInfo2 item = revocationItems[i];
				if(item.GetKind() == 0 && StringHelper.BytesEqual(item.GetContents(), crl.rawBytes))
				{
					return;
				}
			}
			SignatureInfo2 added = new SignatureInfo2();
			added.LoadFromSource(crl);
			revocationItems.Add(added);
		}
		/// <summary>
		/// Adds revocation data embedded in the CMS message. A CRL failure propagates to the
		/// caller, while an OCSP failure is skipped with warning 837 and the error text.
		/// </summary>
		private void AddCmsRevocationData(CmsMessageHandler engine)
		{
			if(engine == null)
			{
				return;
			}
			List<OcspCertId> crls = new List<OcspCertId>();
			engine.GetCertificates(crls);
			for(int i = 0; i < crls.Count; i++)
			{
				AddCrlItem(crls[i]);
			}
			IList<OcspSingleResponse> responses = new List<OcspSingleResponse>();
			engine.GetOcspResponders(responses);
			for(int i = 0; i < responses.Count; i++)
			{
				OcspSingleResponse ocsp = responses[i];
				try
				{
					AddOcspItem(ocsp);
				}
				catch(EngineException error)
				{
					OnWarning(837, "Ignoring bad OCSP responses: " + StringHelper.ToHex(ocsp.rawEncoding) + ". " + EngineException.GetMessageText(error));
				}
			}
		}
		/// <summary>
		/// An empty or null url clears the TSA client. http, https and virtual URLs
		/// (case-insensitive) get a RequestTransport over the shared downloader. Any other scheme
		/// throws 815.
		/// </summary>
		private void SetupTimestampClient(PdfSignatureHandler handler, string url)
		{
			if(StringHelper.IsNullOrEmpty(url))
			{
				handler.SetTsaClient(null);
				return;
			}
			if(IsHttpUrl(url))
			{
				RequestTransport transport = new RequestTransport(downloader);
				ConfigureTimestampClient(transport, url, GetFontName());
				handler.SetTsaClient(transport);
				return;
			}
			throw new EngineException(815, "Unsupported timestamp type.");
		}
		/// <summary>
		/// Adjusts validation-info collection, profile and timestamp client for the signature level
		/// and policy. The order of the steps matters because later checks override earlier ones.
		/// </summary>
		private void ApplyPolicy(PdfSignatureHandler handler)
		{
			// The stored policy name is replaced in place by the matching BR.* spelling, so later
			// equality checks against the BR.* names work regardless of the case the caller used.
			policyName = CanonicalPolicyName(policyName);
			handler.PolicyName = policyName;
			int level = GetSignatureLevel();
			// Levels 1 and 2, and the RB and RT policies, turn off validation-info collection.
			if(level == 1 || level == 2 || (policyName.Length > 0 && (policyName.Equals("BR.AD_RB_v1_0") || policyName.Equals("BR.AD_RB_v1_1") || policyName.Equals("BR.AD_RT_v1_0") || policyName.Equals("BR.AD_RT_v1_1"))))
			{
				handler.CollectValidationInfo = false;
			}
			// A profile that is still basic becomes enhanced for levels 1 to 4 or for any of the
			// eight known policies.
			if(handler.CurrentProfile == TimestampArchiveType.pastBasic)
			{
				if(level == 1 || level == 2 || level == 3 || level == 4 || (policyName.Length > 0 && (policyName.Equals("BR.AD_RB_v1_0") || policyName.Equals("BR.AD_RB_v1_1") || policyName.Equals("BR.AD_RT_v1_0") || policyName.Equals("BR.AD_RT_v1_1") || policyName.Equals("BR.AD_RC_v1_1") || policyName.Equals("BR.AD_RC_v1_2") || policyName.Equals("BR.AD_RA_v1_1") || policyName.Equals("BR.AD_RA_v1_2"))))
				{
					handler.CurrentProfile = TimestampArchiveType.pastEnhanced;
				}
			}
			// When no server is configured, level 2 and the RT, RC and RA policies get a fixed
			// HTTPS timestamp server.
			if(timestampServer.Length == 0)
			{
				if(level == 2 || policyName.Equals("BR.AD_RT_v1_0") || policyName.Equals("BR.AD_RT_v1_1") || policyName.Equals("BR.AD_RC_v1_1") || policyName.Equals("BR.AD_RC_v1_2") || policyName.Equals("BR.AD_RA_v1_1") || policyName.Equals("BR.AD_RA_v1_2"))
				{
					SetupTimestampClient(handler, "https://freetsa.org/tsr");
				}
			}
			// This runs last, so levels 3 and 4 always end with collection on, even when an RB or
			// RT policy turned it off above.
			if(level == 3 || level == 4)
			{
				handler.CollectValidationInfo = true;
			}
		}
		/// <summary>
		/// Returns the canonical spelling of a known policy name, for example "br.ad_rb_v1_0"
		/// becomes "BR.AD_RB_v1_0". Unknown names come back unchanged.
		/// </summary>
		private static string CanonicalPolicyName(string name)
		{
			string[] known = new string[] { "BR.AD_RB_v1_0", "BR.AD_RB_v1_1", "BR.AD_RT_v1_0", "BR.AD_RT_v1_1", "BR.AD_RC_v1_1", "BR.AD_RC_v1_2", "BR.AD_RA_v1_1", "BR.AD_RA_v1_2" };
			for(int i = 0; i < known.Length; i++)
			{
				if(StringHelper.EqualsIgnoreCase(known[i], name))
				{
					return known[i];
				}
			}
			return name;
		}
		/// <summary>
		/// The RA policies force validation policy 1 no matter what was set. GetValidationResult
		/// uses this value.
		/// </summary>
		private int GetEffectiveValidationPolicy()
		{
			if(policyName.Equals("BR.AD_RA_v1_1") || policyName.Equals("BR.AD_RA_v1_2"))
			{
				return 1;
			}
			return validationPolicy;
		}
		/// <summary>
		/// Sets up the signature that the next save will write. A remote signature only gets the
		/// timestamp client and policy. Otherwise a new handler and a new PdfSignature are made,
		/// the text and appearance settings are copied in, and the result is optionally placed into
		/// an existing field.
		/// </summary>
		private void PrepareSignature()
		{
			int kind;
			// remoteSignature is hex. If the data it loads leads to no remote signature in the
			// document, 816 is thrown.
			if(remoteSignature.Length > 0)
			{
				byte[] data = StringHelper.FromHex(remoteSignature);
				document.SetSignatureData(data);
				PdfSignature remote = document.FindRemoteSignature();
				if(remote == null)
				{
					throw new EngineException(816, "Cannot find remote signature.");
				}
				PdfSignatureHandler remoteHandler = (PdfSignatureHandler)remote.GetSecurityHandler();
				remoteHandler.SetEventSink(this);
				ConfigureDownloader();
				SetupTimestampClient(remoteHandler, timestampServer);
				ApplyPolicy(remoteHandler);
				return;
			}
			kind = GetSignatureKind();
			// Kinds 0 and 1 need signingCertificate unless the format is pkcs7. Kinds 2 and 3 are
			// not checked here.
			if(kind == 0 || kind == 1)
			{
				if(signatureFormat != SignatureFormat.Pkcs7 && signingCertificate == null)
				{
					throw new EngineException(843, "SigningCert must be specified.");
				}
			}
			if(hashAlgorithm.Length == 0)
			{
				hashAlgorithm = "SHA256";
			}
			// The profile starts as basic so that ApplyPolicy can raise it.
			// ConfigureSignatureHandler may already make it enhanced for the PBAD_PAdES filter,
			// and kinds 1 and 2 then override it.
			PdfSignatureHandler handler = (PdfSignatureHandler)CreateSignatureHandler();
			handler.CurrentProfile = TimestampArchiveType.pastBasic;
			ConfigureSignatureHandler(handler);
			if(kind == 1)
			{
				handler.CurrentProfile = TimestampArchiveType.pastEnhanced;
			}
			else if(kind == 2)
			{
				// A document timestamp without a server is refused (815), because
				// SetupTimestampClient would otherwise clear the TSA client.
				if(timestampServer.Length == 0)
				{
					throw new EngineException(815, "No timestamp server specified.");
				}
				handler.CurrentProfile = TimestampArchiveType.pastDocumentTimestamp;
			}
			SetupTimestampClient(handler, timestampServer);
			if(includeRevocationInfo)
			{
				FillRevocationArchive(handler.DocumentValidationInfo);
			}
			handler.SignatureReason = signatureReason;
			handler.ValidationBlob = StringHelper.FromHex(validationBlob);
			handler.SignatureLocation = signatureLocation;
			ApplyOutputIntents(document);
			handler.SignatureMode = 1;
			handler.allowSha256 = allowSha256;
			handler.IsAuthorized = authorized;
			handler.Options = signingCertificate;
			// The handler's certificate list is cleared and refilled with only the extra
			// certificates, so leftovers from an earlier use are dropped.
			handler.Certificates.Clear();
			StringHelper.AddAll(handler.Certificates, extraCertificates);
			handler.ValidationLevel = validationLevel;
			PdfSignature created = new PdfSignature();
			// The new signature is read back as the last one by index, and InitSignature copies
			// the text and widget settings into it before the handler is attached.
			document.AddSignature(created);
			PdfSignature signature = document.GetSignature(document.GetSignatureCount() - 1);
			InitSignature(document, signature);
			signature.SetSecurityHandler(handler);
			signature.ValidationStep = validationStep;
			signature.IsDocumentOpen = appearanceMode == 2;
			ApplyFilterName(handler);
			if(alternateSignatureKind)
			{
				signature.SignatureKind = 1;
			}
			else
			{
				signature.SignatureKind = 0;
			}
			// Only kind 3 marks the signature as encrypted. The kind constants declared above stop
			// at 2.
			signature.IsEncrypted = kind == 3;
			signature.SignatureFlags = signatureFieldFlags;
			ConfigureAppearance(signature);
			// ApplyPolicy and ApplyLevelFlags run after the profile is chosen, because both read
			// CurrentProfile.
			ApplyPolicy(handler);
			ApplyLevelFlags(handler);
			if(signatureFieldIndex >= 0)
			{
				document.ApplySignatureField(signatureFieldIndex, signature);
			}
		}
		/// <summary>
		/// Copies signer name, signing time, reason, contact and field name, and gives the
		/// signature its own copy of the template appearance. The widget size and offset text is
		/// parsed with defaults of 70, 70, 0 and 0.
		/// </summary>
		private void InitSignature(AcroFormSigner signerDocument, PdfSignature signature)
		{
			signature.Document = signerDocument;
			signature.SignerName = signerName;
			// An empty or unparsable signingTime gives a null date, which is replaced by the
			// current time.
			DateTimeValue time = PdfHelper.ParseDate(signingTime);
			if(PdfHelper.IsNullDate(time))
			{
				time = DateTimeValue.CreateNow();
			}
			signature.SigningTime = time;
			signature.Reason = reason;
			signature.ContactInfo = contactInfo;
			signature.FullFieldName = fullFieldName;
			signature.IsWidgetInvisible = invisible;
			signature.PageState = new SignatureAppearance();
			signature.PageState.CopyFrom(appearance);
			signature.PageState.SetDocument(signature);
			signature.PageState.WidgetHeight = PdfHelper.ParseDoubleOrDefault(widgetHeight, 70.0);
			signature.PageState.WidgetWidth = PdfHelper.ParseDoubleOrDefault(widgetWidth, 70.0);
			signature.PageState.Left = PdfHelper.ParseDoubleOrDefault(offsetX, 0.0);
			signature.PageState.Top = PdfHelper.ParseDoubleOrDefault(offsetY, 0.0);
			// ParsePages receives signerDocument.GetAttachmentCount() as its count, which limits
			// the page indexes it accepts and what "last" becomes.
			ParsePages(widgetPages, signerDocument.GetAttachmentCount(), signature.PageState);
		}
		private void ApplyFilterName(SecurityHandler handler)
		{
			if(signatureFilterName.Length > 0)
			{
				handler.SetFilterName(signatureFilterName);
			}
		}
		/// <summary>
		/// Uses SHA256 unless a non-empty algorithm is given. The client certificate is set only
		/// when a timestamp store is configured; otherwise any previous request context is cleared.
		/// </summary>
		private void ConfigureTimestampClient(RequestTransport transport, string url, string algorithm)
		{
			string hash = "SHA256";
			if(StringLength(algorithm) > 0)
			{
				hash = algorithm;
			}
			transport.SetHashAlgorithm(hash);
			transport.SetTsaUrl(url);
			if(timestampCertStore.Length > 0)
			{
				Certificate2 certificate = new Certificate2(timestampCertStoreType, timestampCertStore, timestampCertPassword, timestampCertSubject);
				transport.SetRequestContext(certificate);
				return;
			}
			transport.ClearRequestContext();
		}
		/// <summary>
		/// Only validation policy 0 counts as lenient. Both PrepareValidator and
		/// ConfigureSignatureHandler copy this to LenientValidation.
		/// </summary>
		private bool IsLenientPolicy()
		{
			return validationPolicy == 0;
		}
		/// <summary>
		/// True for a document that is still encrypted. Also true for one decrypted on open, due to
		/// be re-encrypted, and not opened with an empty user password.
		/// </summary>
		private bool IsEncryptedState()
		{
			if(document.IsEncryptedDocument())
			{
				return true;
			}
			return encryptionPending && document.IsDecryptedDocument() && !document.HasEmptyUserPassword();
		}
		/// <summary>
		/// Replaces the archive's contents with the collected items, CRLs for kind 0 and OCSP
		/// responses for kind 1, in list order.
		/// </summary>
		private void FillRevocationArchive(RevocationInfoArchive archive)
		{
			archive.Clear();
			int count = revocationItems.Count;
			for(int i = 0; i < count; i++)
			{
				SignatureInfo2 item = revocationItems[i];
				if(item.GetKind() == 0)
				{
					archive.AddCrl(item.GetSource());
				}
				else if(item.GetKind() == 1)
				{
					archive.AddOcspResponse(item.GetAnnotation());
				}
			}
		}
		/// <summary>
		/// full selects decryption mode 1, otherwise mode 3. When the document is already decrypted
		/// and a full decryption is wanted but it was opened in another mode, the decryption is
		/// cleared instead.
		/// </summary>
		private void DecryptContent(bool full)
		{
			if(document.IsEncryptedDocument())
			{
				document.SetDecryptionMode(full ? 1 : 3);
				SupplyCredentials(document.GetSecurityHandler());
				document.Decrypt();
				ReadEncryptionAlgorithm();
				return;
			}
			if(document.IsDecryptedDocument() & full && document.GetDecryptionMode() != 1)
			{
				document.ClearDecryption();
			}
		}
		/// <summary>
		/// Public-key handlers (kind 2) get the decryption certificate. Every other handler gets
		/// the user and owner passwords.
		/// </summary>
		private void SupplyCredentials(SecurityHandler handler)
		{
			if(handler == null)
			{
				return;
			}
			if(SecurityHandler.IsSameHandler(handler, 2))
			{
				((PublicKeySecurityHandler)handler).Options = decryptionCertificate;
				return;
			}
			handler.OnPasswordSet(userPassword, ownerPassword);
		}
		/// <summary>
		/// Clears decryption only for an unsigned document that was not decrypted in full mode (1).
		/// </summary>
		private void ClearDecryptionIfNeeded()
		{
			if(document.IsDecryptedDocument() && !document.HasSignatures() && document.GetDecryptionMode() != 1)
			{
				document.ClearDecryption();
			}
		}
		/// <summary>
		/// Tries the user password, then the owner password. On success, ResolveSignature is called
		/// once with retry false. On failure it loops: the hook is called with retry true so an
		/// override can set new passwords, the passwords are checked again, and if the override
		/// left retry true without success, 849 is thrown. Clearing retry asks for another round.
		/// </summary>
		private void Authenticate()
		{
			SecurityHandler handler = document.GetSecurityHandler();
			if(SecurityHandler.IsSameHandler(handler, 1))
			{
				StandardSecurityHandler standard = (StandardSecurityHandler)handler;
				bool accepted = false;
				if(standard.CheckUserPassword(userPassword))
				{
					accepted = true;
				}
				if(!accepted && standard.CheckOwnerPassword(ownerPassword))
				{
					accepted = true;
				}
				bool[] retry = new bool[1];
				if(accepted)
				{
					retry[0] = false;
					ResolveSignature(accepted, retry);
					return;
				}
				do
				{
					retry[0] = true;
					ResolveSignature(accepted, retry);
					if(standard.CheckUserPassword(userPassword))
					{
						accepted = true;
					}
					if(!accepted && standard.CheckOwnerPassword(ownerPassword))
					{
						accepted = true;
					}
					if(retry[0] && !accepted)
					{
						throw new EngineException(849, "Invalid password.");
					}
				}
				while(!accepted);
				return;
			}
			// Public-key handlers need no password. Their recipient state is reset so the
			// decryption certificate is matched again.
			if(SecurityHandler.IsSameHandler(handler, 2))
			{
				((PublicKeySecurityHandler)handler).ResetRecipients();
			}
		}
		/// <summary>
		/// Hook, attachments, signature lists and the count event run in this order. LoadSignatures
		/// needs the document state that PrepareSignatures may set up.
		/// </summary>
		private void LoadDocumentState()
		{
			PrepareSignatures();
			LoadAttachments();
			LoadSignatures();
			ReportSignatureCount();
		}
		/// <summary>
		/// Decrypts an encrypted input that is not yet decrypted (partial mode) before preparing
		/// the new signature.
		/// </summary>
		private void SignOpened()
		{
			if(document.IsEncryptedDocument() && !document.IsDecryptedDocument())
			{
				DecryptContent(false);
			}
			PrepareSignature();
		}
		/// <summary>
		/// Needs an encrypted or decrypted input (860 otherwise). It decrypts in full, locks all
		/// signatures with the full option, reloads the lists and clears encryptionPending, so
		/// CloseDocument does not encrypt again.
		/// </summary>
		private void EncryptOpened()
		{
			if(!document.IsEncryptedDocument() && !document.IsDecryptedDocument())
			{
				throw new EngineException(860, "The document is not encrypted.");
			}
			DecryptContent(true);
			if(document.HasSignatures())
			{
				LockSignatures(-1, 0);
			}
			LoadDocumentState();
			encryptionPending = false;
		}
		/// <summary>
		/// Throws 891 when the lists built at open no longer match the document's signature and
		/// field counts. Before each signature it checks for an interrupt, so a long run can stop
		/// between signatures.
		/// </summary>
		private void ValidateAll()
		{
			int count = document.GetSignatureCount();
			if(signatures.Count != count + document.GetSignatureFieldCount())
			{
				throw new EngineException(891, "Invalid signature count.");
			}
			certificateValidator.Reset();
			for(int index = 0; index < count; index++)
			{
				CheckInterrupted();
				ValidateSignature(index);
			}
		}
		/// <summary>
		/// Rethrows the last recorded error only when its code is InterruptedErrorCode. Other
		/// recorded errors do not stop validation.
		/// </summary>
		private void CheckInterrupted()
		{
			EngineException error = GetLastError();
			if(error != null && EngineException.GetErrorCode(error) == InterruptedErrorCode)
			{
				throw error;
			}
		}
		/// <summary>
		/// Signs as an invisible document timestamp (kind 2) and puts kind and visibility back in
		/// the finally block, so a failure cannot leave them changed. SignDocument takes its
		/// loaded-document path here because EnsureOpened has already passed.
		/// </summary>
		private void CertifyOpened()
		{
			EnsureOpened();
			isSigned = true;
			bool savedInvisible = invisible;
			int savedKind = signatureKind;
			try
			{
				signatureKind = 2;
				invisible = true;
				SignDocument();
			}
			finally
			{
				signatureKind = savedKind;
				invisible = savedInvisible;
			}
		}
		/// <summary>
		/// Needs an open, signed document. The change is marked with isSigned so that automatic
		/// save mode writes it.
		/// </summary>
		private void SetPageRangeOpened(int index, int option)
		{
			EnsureOpened();
			EnsureSigned();
			isSigned = true;
			LockSignatures(index, option);
		}
		/// <summary>
		/// Validates one signature and its timestamps, and stores the results in signatures[index]
		/// and timestamps. Signature status codes: 0 not checked, 1 valid, 2 invalid, 3 signer not
		/// found, 4 error. The TSA chain is checked at the timestamp time when useTimestampTime is
		/// set.
		/// </summary>
		private void ValidateSignature(int index)
		{
			PdfSignature signature = document.GetSignature(index);
			SignatureInfo info = signatures[index];
			// Status codes stored through SetValidationStatus: 0 not checked, 1 valid, 2 invalid, 3
			// signer not found, 4 error.
			info.SetValidationStatus(0);
			DateTimeValue validationDate = null;
			// verify and checkChain start as true. The OnCheckStatus hook may clear either one to
			// skip signature verification or the chain check.
			bool[] verify = new bool[] { true };
			bool[] checkChain = new bool[] { true };
			if(SecurityHandler.IsSameHandler(signature.GetSecurityHandler(), 6))
			{
				PdfSignatureHandler handler = (PdfSignatureHandler)signature.GetSecurityHandler();
				CheckSignatureStatus(index, verify, checkChain);
				int chainResult = 0;
				if(verify[0])
				{
					PrepareValidator(handler);
					try
					{
						// A signature is valid only when the cryptographic check and the byte
						// range check both pass.
						bool valid = signature.Verify(true);
						bool rangeValid = signature.IsByteRangeValid();
						AddValidationInfo(handler);
						if(valid && rangeValid)
						{
							info.SetValidationStatus(1);
						}
						else if(handler.ValidationOutcome == SignatureValidationStatus.casvSignerNotFound)
						{
							info.SetValidationStatus(3);
						}
						else if(handler.ValidationOutcome == SignatureValidationStatus.casvSignatureCorrupted)
						{
							info.SetValidationStatus(2);
						}
						else
						{
							info.SetValidationStatus(2);
						}
					}
					catch(EngineException)
					{
						info.SetValidationStatus(4);
					}
					// For a valid document timestamp, the validated signing time is the time
					// carried in the timestamp token.
					if(handler.CurrentProfile == TimestampArchiveType.pastDocumentTimestamp && info.GetValidationStatus() == 1)
					{
						info.SetValidatedSigningTime(PdfHelper.FormatDate(handler.DocumentTimestamp.GetSigningTime()));
					}
					// Timestamps recorded for this signature are matched in order with the CMS
					// tokens. Once the tokens run out, the handler's own SignatureTimestamp fills
					// one more slot, and any further entry throws 891.
					int tokenIndex = 0;
					List<byte[]> tokens = new List<byte[]>();
					handler.SignatureEngine.CopySignatureTimestamps(tokens);
					int tokenCount = tokens.Count;
					TimeStampResponse response = null;
					byte[] token = null;
					TimeStampResponse parsed = new TimeStampResponse();
					// Configured validation time, or null when validationTime is empty or
					// unparsable. It is used for TSA chains when timestamp time is not used.
					DateTimeValue fixedTime = PdfHelper.ParseDate(GetSignatureFilter());
					for(int i = 0; i < timestamps.Count; i++)
					{
						TimestampInfo timestamp = timestamps[i];
						if(timestamp.GetSignatureIndex() == index)
						{
							response = null;
							if(tokenIndex == tokenCount && handler.SignatureTimestamp != null)
							{
								response = handler.SignatureTimestamp;
							}
							else
							{
								if(tokenIndex >= tokenCount)
								{
									throw new EngineException(891, "Inconsistent state.");
								}
								token = tokens[tokenIndex];
							}
							// Timestamp status codes: 0 pending, 1 digest verified, 2 response
							// error or digest mismatch, 3 no TSA certificate, 4 parse or
							// verification failure.
							timestamp.SetTimestampValidationResult(0);
							Certificate2 tsaCertificate = null;
							if(response == null)
							{
								try
								{
									parsed.ParseResponse(token);
									response = parsed;
								}
								catch(EngineException error)
								{
									OnError(2, "Failed to parse CMS timestamp. " + EngineException.GetMessageText(error), "Timestamp");
								}
							}
							DateTimeValue timestampTime;
							if(response != null)
							{
								tsaCertificate = response.GetCertificate();
								timestampTime = response.GetSigningTime();
							}
							else
							{
								timestampTime = null;
							}
							// Fills the certificate index only if CollectSignatureInfo left it
							// negative, for example when the certificate first appears in the
							// parsed response.
							if(tsaCertificate != null && timestamp.GetLastRevision() < 0)
							{
								PdfHelper.AddResourceIfAbsent(certificates, tsaCertificate);
								timestamp.SetLastRevision(PdfHelper.IndexOfResource(certificates, tsaCertificate));
							}
							bool digestValid = false;
							if(response == null)
							{
								timestamp.SetTimestampValidationResult(4);
							}
							else if(tsaCertificate == null)
							{
								timestamp.SetTimestampValidationResult(3);
							}
							else
							{
								try
								{
									if(response.GetErrorMessage().Length > 0)
									{
										timestamp.SetTimestampValidationResult(2);
									}
									else
									{
										digestValid = handler.SignatureEngine.VerifyTimestampDigest(response);
										if(digestValid)
										{
											timestamp.SetTimestampValidationResult(1);
										}
										else
										{
											timestamp.SetTimestampValidationResult(2);
										}
									}
								}
								catch(EngineException)
								{
									digestValid = false;
									timestamp.SetTimestampValidationResult(4);
								}
							}
							int chainStatus = 0;
							if(tsaCertificate != null && digestValid)
							{
								// The TSA chain is checked at the timestamp's own time when
								// useTimestampTime is set and the time is known. Otherwise the
								// configured validation time is used.
								DateTimeValue checkTime;
								if(useTimestampTime && timestampTime != null)
								{
									checkTime = timestampTime;
								}
								else
								{
									checkTime = fixedTime;
								}
								int[] result = new int[1];
								int[] detail = new int[1];
								TextBuilder log = new TextBuilder();
								certificateValidator.ValidateCertificate(tsaCertificate, response.GetCertificates(), checkTime, result, detail, log);
								chainStatus = result[0];
								timestamp.SetChainValidationResult(result[0]);
							}
							// validationDate ends up as the earliest time among timestamps whose
							// digest verified and whose TSA chain result is 1. For example,
							// trusted times of 10:00 and 09:00 leave 09:00.
							if(digestValid && timestampTime != null && chainStatus == 1)
							{
								if(PdfHelper.IsNullDate(validationDate) || PdfHelper.CompareDates(validationDate, timestampTime) > 0)
								{
									validationDate = timestampTime;
								}
							}
							LogTimestamp(timestamp);
							tokenIndex++;
						}
					}
					if(!PdfHelper.IsNullDate(validationDate))
					{
						info.SetValidatedSigningTime(PdfHelper.FormatDate(validationDate));
					}
					// With a configured validation time, useTimestampTime uses it outright, and
					// otherwise the earlier of it and the earliest trusted timestamp is used.
					// Without one and without a trusted timestamp, the claimed signing time is
					// used (or now) when useTimestampTime is set, otherwise now.
					if(checkChain[0])
					{
						DateTimeValue configuredTime = fixedTime;
						if(!PdfHelper.IsNullDate(configuredTime))
						{
							if(useTimestampTime)
							{
								validationDate = configuredTime;
							}
							else if(PdfHelper.IsNullDate(validationDate) || PdfHelper.CompareDates(validationDate, configuredTime) > 0)
							{
								validationDate = configuredTime;
							}
						}
						else if(PdfHelper.IsNullDate(validationDate))
						{
							if(useTimestampTime)
							{
								validationDate = PdfHelper.ParseDate(info.GetSigningTime());
								if(PdfHelper.IsNullDate(validationDate))
								{
									validationDate = DateTimeValue.CreateNow();
								}
							}
							else
							{
								validationDate = DateTimeValue.CreateNow();
							}
						}
						int[] result = new int[1];
						int[] detail = new int[1];
						TextBuilder log = new TextBuilder();
						// The chain result goes to ChainResult, while detail[0] becomes
						// ChainDetails and the last argument of OnSignatureResult.
						certificateValidator.ValidateCertificate(handler.Options, null, validationDate, result, detail, log);
						chainResult = detail[0];
						info.SetChainResult(result[0]);
						info.SetChainDetails(chainResult);
					}
					OnSignatureResult(index, info.GetValidationStatus(), info.GetChainResult(), chainResult);
					return;
				}
				// Verification was skipped by the hook, so the status stays 0 (not checked) and no
				// result event is raised.
				info.SetValidationStatus(0);
				return;
			}
			// Public-key handlers get the same signature check, with no timestamp processing.
			// Their chain date is the configured time, then the claimed signing time, then now.
			if(SecurityHandler.IsSameHandler(signature.GetSecurityHandler(), 2))
			{
				PublicKeySecurityHandler publicKey = (PublicKeySecurityHandler)signature.GetSecurityHandler();
				int chainResult = 0;
				CheckSignatureStatus(index, verify, checkChain);
				if(verify[0])
				{
					try
					{
						bool valid = signature.Verify(true);
						bool rangeValid = signature.IsByteRangeValid();
						AddCertificates(publicKey.Certificates);
						if(valid && rangeValid)
						{
							info.SetValidationStatus(1);
						}
						else
						{
							info.SetValidationStatus(2);
						}
					}
					catch(EngineException)
					{
						info.SetValidationStatus(4);
					}
					validationDate = null;
					if(checkChain[0])
					{
						DateTimeValue configuredTime = PdfHelper.ParseDate(GetSignatureFilter());
						if(!PdfHelper.IsNullDate(configuredTime))
						{
							validationDate = configuredTime;
						}
						else if(PdfHelper.IsNullDate(validationDate))
						{
							validationDate = PdfHelper.ParseDate(info.GetSigningTime());
							if(PdfHelper.IsNullDate(validationDate))
							{
								validationDate = DateTimeValue.CreateNow();
							}
						}
						int[] result = new int[1];
						int[] detail = new int[1];
						TextBuilder log = new TextBuilder();
						certificateValidator.ValidateCertificate(publicKey.Options, null, validationDate, result, detail, log);
						chainResult = detail[0];
						info.SetChainResult(result[0]);
						info.SetChainDetails(chainResult);
					}
					OnSignatureResult(index, info.GetValidationStatus(), info.GetChainResult(), chainResult);
					return;
				}
				info.SetValidationStatus(0);
			}
		}
		/// <summary>
		/// Resets the shared validator's trusted, blocked and extra certificates and its CRLs and
		/// OCSP responses, reapplies the settings, then feeds it the collected revocation items,
		/// the handler's certificates and both validation archives.
		/// </summary>
		private void PrepareValidator(PdfSignatureHandler handler)
		{
			handler.LenientValidation = IsLenientPolicy();
			handler.ValidationPolicyOid = GetSignatureFilter();
			certificateValidator.ClearTrustedCertificates();
			certificateValidator.ClearBlockedCertificates();
			certificateValidator.ClearExtraCertificates();
			certificateValidator.ClearCrls();
			certificateValidator.ClearOcspResponses();
			ConfigureValidator(certificateValidator);
			int count = revocationItems.Count;
			for(int i = 0; i < count; i++)
			{
				SignatureInfo2 item = revocationItems[i];
				if(item.GetKind() == 0)
				{
					certificateValidator.AddCrl(item.GetSource());
				}
				else if(item.GetKind() == 1)
				{
					certificateValidator.AddOcspResponse(item.GetAnnotation());
				}
			}
			certificateValidator.AddExtraCertificates(handler.Certificates);
			AddArchiveToValidator(handler.ChainValidationInfo, certificateValidator);
			AddArchiveToValidator(handler.GetDocumentValidationInfo(), certificateValidator);
		}
		/// <summary>
		/// Accepts a null archive without error. CRLs are added before OCSP responses.
		/// </summary>
		private void AddArchiveToValidator(RevocationInfoArchive archive, CertificateValidator validator)
		{
			if(archive != null)
			{
				int i;
				for(i = 0; i < archive.CrlCount(); i++)
				{
					OcspCertId crl = archive.GetCrl(i);
					validator.AddCrl(crl);
				}
				for(i = 0; i < archive.OcspCount(); i++)
				{
					OcspSingleResponse ocsp = archive.GetOcspResponse(i);
					validator.AddOcspResponse(ocsp);
				}
			}
		}
		/// <summary>
		/// Copies timeout, retry, delay, firewall and proxy settings to the downloader. The value
		/// from GetIsEncrypted becomes offline mode.
		/// </summary>
		private void ConfigureDownloader()
		{
			downloader.ConfigureRequest(requestTimeout, requestRetries, requestDelay, firewallSettings, proxyCredentials);
			downloader.SetOfflineMode(GetIsEncrypted());
		}
		/// <summary>
		/// Applies every validator setting from this object's fields. relaxedChecks or
		/// relaxedValidation sets all nine toggles in the first block to true together; otherwise
		/// all nine are false.
		/// </summary>
		private void ConfigureValidator(CertificateValidator validator)
		{
			ConfigureDownloader();
			validator.SetLogLevel(GetLogLevel());
			validator.AddTrustedCertificates(trustedCertificates);
			validator.AddExtraCertificates(extraCertificates);
			validator.SetBlockedCertificates(blockedCertificates);
			validator.SetNetworkTimeout(networkTimeout);
			validator.SetRevocationKind(GetEncryptionKeyLength());
			validator.SetValidationPolicy(validationPolicy);
			validator.SetUseEmbeddedRevocationData(useEmbeddedRevocation);
			if(relaxedChecks || relaxedValidation)
			{
				validator.SetSkipCertSigningCheck(true);
				validator.SetAllowPartialChains(true);
				validator.SetRequireStrongHash(true);
				validator.SetAllowOcspCache(true);
				validator.SetFollowRedirects(true);
				validator.SetAllowDownloads(true);
				validator.SetSkipBasicConstraints(true);
				validator.SetForceRevocation(true);
				validator.SetStopAtBlockedCertificate(true);
			}
			else
			{
				validator.SetSkipCertSigningCheck(false);
				validator.SetAllowPartialChains(false);
				validator.SetRequireStrongHash(false);
				validator.SetAllowOcspCache(false);
				validator.SetFollowRedirects(false);
				validator.SetAllowDownloads(false);
				validator.SetSkipBasicConstraints(false);
				validator.SetForceRevocation(false);
				validator.SetStopAtBlockedCertificate(false);
			}
			validator.SetUseSystemRoots(useSystemRoots);
			validator.SetTrustSource(trustSource);
			// The trusted list name is what this passes to SetOcspHashAlgorithm, separately from
			// ocspHashName passed to SetOcspHashName below.
			validator.SetOcspHashAlgorithm(trustedListName);
			validator.SetAllowIncompleteChain(allowIncompleteChain);
			validator.SetImplicitlyTrustSelfSigned(trustSelfSigned);
			validator.SetAllowUnknownRoots((validationFlags & 4) != 0);
			validator.SetOcspHashName(ocspHashName);
			validator.SetRequireRevocationData(requireRevocationData);
			validator.SetFullChainValidation((validationFlags & 1) != 0);
			validator.SetUseCachedRevocationData(useCachedRevocation);
			validator.SetForceFullChain(forceFullChain);
			validator.SetIgnoreRevocationErrors(ignoreRevocationErrors);
		}
		/// <summary>
		/// After verification, adds the certificates from the handler's chain validation info to
		/// the collected list and the validator. Both archives' revocation data also goes to the
		/// validator.
		/// </summary>
		private void AddValidationInfo(PdfSignatureHandler handler)
		{
			AddCertificates(handler.ChainValidationInfo.OtherData);
			RevocationInfoArchive documentInfo = handler.GetDocumentValidationInfo();
			certificateValidator.AddExtraCertificates(handler.ChainValidationInfo.OtherData);
			if(documentInfo != null)
			{
				certificateValidator.AddExtraCertificates(documentInfo.OtherData);
			}
			AddArchiveToValidator(handler.ChainValidationInfo, certificateValidator);
			AddArchiveToValidator(handler.GetDocumentValidationInfo(), certificateValidator);
		}
		/// <summary>
		/// Adds to an existing kind-6 signature: with updateMode 1 it requests a timestamp and
		/// recomputes the signature value; otherwise it checks that modification is allowed,
		/// certifies when a server is set, and resets the signing time.
		/// </summary>
		private void UpdateSignatureOpened(int index)
		{
			EnsureOpened();
			EnsureSigned();
			isSigned = true;
			// A negative index selects the last signature. For example, -1 with three signatures
			// gives 2, and with no signatures EnsureSigned has already thrown.
			if(index < 0)
			{
				index = document.GetSignatureCount() - 1;
			}
			if(index >= document.GetSignatureCount() || index < 0)
			{
				throw new EngineException(815, "Index out of bounds.");
			}
			PdfSignature signature = document.GetSignature(index);
			if(!SecurityHandler.IsSameHandler(signature.GetSecurityHandler(), 6))
			{
				throw new EngineException(831, "Cannot update this type of signature.");
			}
			PdfSignatureHandler handler = (PdfSignatureHandler)signature.GetSecurityHandler();
			ConfigureSignatureHandler(handler);
			if(extraCertificates.Count > 0)
			{
				StringHelper.AddAll(handler.Certificates, extraCertificates);
			}
			int level = GetSignatureLevel();
			if(level == 3 || level == 4)
			{
				handler.CollectValidationInfo = true;
			}
			if(includeRevocationInfo)
			{
				FillRevocationArchive(handler.DocumentValidationInfo);
			}
			// Level 4 with no server writes the fixed HTTPS server into timestampServer, so the
			// setting also remains for later operations.
			if(timestampServer.Length == 0 && level == 4)
			{
				timestampServer = "https://freetsa.org/tsr";
			}
			if(updateMode == 1)
			{
				if(timestampServer.Length == 0)
				{
					throw new EngineException(801, "No timestamp server specified.");
				}
				// A signature that already has a timestamp is refused (831) instead of getting a
				// second one.
				if(handler.GetTimestampCount() > 0)
				{
					throw new EngineException(831, "Cannot update this type of signature. The timestamp is already present.");
				}
				SetupTimestampClient(handler, timestampServer);
				document.Flags = documentFlags;
				signature.ValidationStep = validationStep;
				signature.IsDocumentOpen = appearanceMode == 2;
				signature.SignatureFlags = signatureFieldFlags;
				ApplyFilterName(handler);
				signature.ComputeSignatureValue();
				return;
			}
			signature.CheckModificationAllowed();
			if(timestampServer.Length > 0)
			{
				CertifyOpened();
			}
			signature.SigningTime = DateTimeValue.CreateNow();
		}
		/// <summary>
		/// A non-negative index must be below the signature count (815 otherwise). A negative index
		/// locks signature 0 again and again until LockSignature has brought the count to zero.
		/// </summary>
		private void LockSignatures(int index, int option)
		{
			if(index >= 0 && document.GetSignatureCount() <= index)
			{
				throw new EngineException(815, "Index out of bounds.");
			}
			SignatureReplaceOptions replaceOption;
			if(option == 1)
			{
				replaceOption = SignatureReplaceOptions.sroKeepField;
			}
			else if(option == 2)
			{
				replaceOption = SignatureReplaceOptions.sroKeepAppearance;
			}
			else
			{
				replaceOption = SignatureReplaceOptions.sroFull;
			}
			if(index >= 0)
			{
				document.LockSignature(index, replaceOption);
			}
			else
			{
				while(document.GetSignatureCount() > 0)
				{
					document.LockSignature(0, replaceOption);
				}
			}
		}
		/// <summary>
		/// Opens the output just for this write and closes it in the finally block. Bounds are
		/// checked against the document's signature count.
		/// </summary>
		private void ExtractSignature(int index)
		{
			try
			{
				OpenOutput();
				int count = document.GetSignatureCount();
				if(index < 0 || index >= count)
				{
					throw new EngineException(815, "Index out of bounds.");
				}
				document.GetSignature(index).SignWith(outputWriter);
			}
			finally
			{
				CloseOutput();
			}
		}
		/// <summary>
		/// Embeds a file record whose Author and Subject are the file name taken from filePath. It
		/// binds a matching attachment entry so both lists stay in step.
		/// </summary>
		private void AddAttachmentOpened(string filePath, string keywords)
		{
			isSigned = true;
			document.EmbeddedFiles.Add(new PdfStream2());
			PdfStream2 file = document.EmbeddedFiles[document.EmbeddedFiles.Count - 1];
			file.SetFilePath(filePath);
			file.Keywords = keywords;
			file.Author = PdfHelper.GetFileName(filePath);
			file.Subject = file.Author;
			file.Producer = "Data";
			AddAttachmentRecord(file);
		}
		/// <summary>
		/// HidePage runs before RemoveAt, so a bad index reaches document.HidePage first.
		/// List.RemoveAt throws ArgumentOutOfRangeException if execution gets that far.
		/// </summary>
		private void RemoveAttachmentOpened(int index)
		{
			isSigned = true;
			document.HidePage(index);
			attachments.RemoveAt(index);
		}
		private bool IsHttpUrl(string url)
		{
			string lower = url.ToLower(CultureInfo.InvariantCulture);
			return lower.StartsWith("http://", StringComparison.Ordinal) || lower.StartsWith("https://", StringComparison.Ordinal) || lower.StartsWith("virtual://", StringComparison.Ordinal);
		}
		/// <summary>
		/// Sets hash, downloader, profile flags, extension level and validation switches shared by
		/// new and updated signatures. An unknown hash name (HashId -1) throws 815 before anything
		/// else changes.
		/// </summary>
		private void ConfigureSignatureHandler(PdfSignatureHandler handler)
		{
			handler.HashId = PdfHelper.HashAlgorithmId(GetDefaultHashAlgorithm());
			if(handler.HashId == -1)
			{
				throw new EngineException(815, "Unsupported HashAlgorithm.");
			}
			handler.KeepValidationInfo = true;
			ConfigureDownloader();
			handler.ProfileFlags = profileFlags;
			// The PBAD_PAdES filter adds profile bit 256 and forces the enhanced profile.
			if(signatureFilterName.Equals("PBAD_PAdES"))
			{
				handler.ProfileFlags |= 256;
				handler.CurrentProfile = TimestampArchiveType.pastEnhanced;
			}
			handler.DeveloperExtensionLevel = developerExtensionLevel;
			handler.LenientTimestamps = lenientTimestamps;
			// Validation policies 0 and 3 turn validation-info collection off, and every other
			// policy turns it on. ApplyPolicy and UpdateSignatureOpened may change this again
			// later.
			int policy = validationPolicy;
			if(policy == 3 || policy == 0)
			{
				handler.CollectValidationInfo = false;
			}
			else
			{
				handler.CollectValidationInfo = true;
			}
			handler.LenientValidation = IsLenientPolicy();
			handler.SetRequestedFormat(signatureFormat);
		}
		/// <summary>
		/// Clears the recorded error and the downloader's interrupt flag, so an earlier Interrupt
		/// does not cancel the new operation.
		/// </summary>
		private void ResetErrors()
		{
			SetLastError(null);
			downloader.ResetInterrupt();
		}
		/// <summary>
		/// Chooses the input in this order: stream, then file, then bytes. Readers built here over
		/// a file or bytes are always closed. A caller's stream is closed only if
		/// closeInputAfterProcessing is set.
		/// </summary>
		private void OpenInput()
		{
			closeInput = false;
			if(inputStream == null)
			{
				closeInput = true;
				if(inputFile.Length > 0)
				{
					inputReader = ByteStreamReader.FromFile(inputFile, "r");
					return;
				}
				inputReader = ByteStreamReader.FromBytes(inputBytes, 0, inputBytes.Length);
				return;
			}
			inputReader = ByteStreamReader.FromStream(inputStream);
			closeInput = closeInputAfterProcessing;
		}
		private void OpenOutput()
		{
			// Refuses to write outputFile when Overwrite is false and PdfHelper.IsValidFileName
			// accepts the path. The check does not apply when an output stream is set.
			if(outputStream == null && outputFile.Length > 0 && !overwrite && PdfHelper.IsValidFileName(outputFile))
			{
				throw new EngineException(814, "OutputFile already exists and Overwrite is False.");
			}
			closeOutput = false;
			if(outputStream == null)
			{
				closeOutput = true;
				if(outputFile.Length > 0)
				{
					outputWriter = ByteStreamAdapter.FromFile(outputFile, false);
					return;
				}
				outputWriter = ByteStreamAdapter.CreateInMemory();
				return;
			}
			outputWriter = ByteStreamAdapter.FromSource(outputStream);
			closeOutput = closeOutputAfterProcessing;
		}
		/// <summary>
		/// Releases the reader through Flush only when this operation owns it, and drops the
		/// reference.
		/// </summary>
		private void CloseInput()
		{
			if(closeInput && inputReader != null)
			{
				inputReader.Flush();
				inputReader = null;
			}
		}
		/// <summary>
		/// The in-memory result is copied to outputBytes before closing. This happens only when
		/// neither an output file nor a stream was the target.
		/// </summary>
		private void CloseOutput()
		{
			if(closeOutput && outputWriter != null)
			{
				if(outputFile.Length == 0 && outputStream == null)
				{
					outputBytes = outputWriter.GetBytes();
				}
				outputWriter.Flush();
				outputWriter.Close();
				outputWriter = null;
			}
		}
		/// <summary>
		/// Resolves negative offsets against the first page, sets which parts of the widget are
		/// drawn, and picks the font: an embedded font for PDF/A, Helvetica by default, a font file
		/// when a path is set, otherwise a standard font or a loaded TrueType font.
		/// </summary>
		private void ConfigureAppearance(PdfSignature signature)
		{
			SignatureAppearance widget = signature.PageState;
			if(widget.Scaling == PopupPlacement.ppaDefault)
			{
				// Under the default placement, a negative offset is measured back from the page
				// edge. For example, Left -100 on a 612-wide first page gives 512. When
				// GetAttachmentCount is 0, the sign is just dropped.
				if(widget.Left < 0.0)
				{
					if(document.GetAttachmentCount() > 0)
					{
						widget.Left = document.Pages[0].Width + widget.Left;
					}
					else
					{
						widget.Left = -widget.Left;
					}
				}
				if(widget.Top < 0.0)
				{
					if(document.GetAttachmentCount() > 0)
					{
						widget.Top = document.Pages[0].Height + widget.Top;
					}
					else
					{
						widget.Top = -widget.Top;
					}
				}
			}
			if(widget.Left > 0.00001 || widget.Top > 0.00001 || widget.Scaling != PopupPlacement.ppaDefault)
			{
				widget.ShowBackground = false;
			}
			if(widget.WidgetWidth > 0.00001 || widget.WidgetHeight > 0.00001)
			{
				widget.ShowPublicKeyLabel = false;
			}
			if(widget.MarginLeft > 0.00001 || widget.MarginTop > 0.00001 || widget.MarginBottom > 0.00001 || widget.MarginRight > 0.00001)
			{
				widget.ShowTitle = false;
			}
			widget.UseRotation = true;
			widget.IsCertified = false;
			widget.ShowFrame = showFrame;
			if(enforcePdfA)
			{
				fontName = fontName.Trim();
				if(fontName.Length == 0)
				{
					fontName = document.DefaultFont;
				}
				// Documents with at most 120 objects get SetDocumentText("1.6") before a font is
				// embedded here and in the two branches below.
				if(document.GetObjectCount() <= 120)
				{
					document.SetDocumentText("1.6");
				}
				widget.Certificate = LoadFont(fontName);
				return;
			}
			// An invisible widget or an empty font name uses Helvetica and embeds nothing.
			if(fontName.Length == 0 || signature.IsWidgetInvisible)
			{
				widget.FieldKind = StandardFontKind.psfHelvetica;
				return;
			}
			if(fontFilePath.Length > 0)
			{
				if(document.GetObjectCount() <= 120)
				{
					document.SetDocumentText("1.6");
				}
				EmbedFontFile(fontFilePath, fontName, widget);
				return;
			}
			// Names that ParseStandardFont does not recognise are loaded as TrueType fonts through
			// LoadFont.
			widget.FieldKind = AcroFormSigner.ParseStandardFont(fontName);
			if(widget.FieldKind == StandardFontKind.psfUnknown)
			{
				if(document.GetObjectCount() <= 120)
				{
					document.SetDocumentText("1.6");
				}
				fontName = fontName.Trim();
				widget.Certificate = LoadFont(fontName);
			}
		}
		/// <summary>
		/// Builds a Type0 font with a CIDFontType2 descendant from folder/faceName.ttf. Metrics
		/// come from faceName.ufm when that file exists; otherwise only FreeSerif gets built-in
		/// metrics, plus optional .w widths and a .ctg glyph map. Any other face keeps the
		/// descriptor's defaults.
		/// </summary>
		public static void EmbedFontFile(string folder, string faceName, SignatureAppearance target)
		{
			Type0Font type0 = new Type0Font();
			target.AddFont(type0);
			Type0Font font = (Type0Font)target.GetFont(target.FontCount() - 1);
			CidFont cidFontNew = new CidFont();
			target.AddFont(cidFontNew);
			CidFont cidFont = (CidFont)target.GetFont(target.FontCount() - 1);
			CidSystemInfo systemInfoNew = new CidSystemInfo();
			target.AddResource(systemInfoNew);
			CidSystemInfo systemInfo = (CidSystemInfo)target.GetResource(target.ResourceCount() - 1);
			CidFontDescriptor descriptorNew = new CidFontDescriptor();
			target.AddResource(descriptorNew);
			CidFontDescriptor descriptor = (CidFontDescriptor)target.GetResource(target.ResourceCount() - 1);
			TextBuilder directory = new TextBuilder();
			directory.Set(folder);
			// Appends a separator only when the folder is non-empty and lacks one. An empty folder
			// therefore gives bare file names relative to the working directory.
			if(directory.Length() > 0)
			{
				char separator = PdfHelper.GetDirectorySeparator();
				if(directory.CharAt(directory.Length() - 1) != separator)
				{
					directory.AppendChar(separator);
				}
			}
			TextBuilder path = new TextBuilder();
			path.SetFrom(directory);
			path.Append(faceName);
			path.Append(".ttf");
			// The .ttf file is required, and a read failure propagates. The .ufm, .w and .ctg
			// files are optional.
			byte[] data = CertificateHelper.ReadFileBytes(path.GetText());
			descriptor.FontFile2Data.SetBytes(data);
			path.SetFrom(directory);
			path.Append(faceName);
			path.Append(".ufm");
			if(PdfHelper.IsValidFileName(path.GetText()))
			{
				LoadUfm(descriptor, cidFont, path.GetText());
			}
			else if(faceName.Equals("FreeSerif"))
			{
				descriptor.FontName = faceName;
				descriptor.Ascent = 1166;
				descriptor.Descent = -446;
				descriptor.CapHeight = 1166;
				descriptor.Flags = 32;
				descriptor.BBoxLeft = -672;
				descriptor.BBoxBottom = -446;
				descriptor.BBoxRight = 1588;
				descriptor.BBoxTop = 1166;
				descriptor.ItalicAngle = 0.0;
				descriptor.StemV = 70;
				descriptor.MissingWidth = DefaultGlyphWidth;
				cidFont.DefaultWidth = DefaultGlyphWidth;
				path.SetFrom(directory);
				path.Append(faceName);
				path.Append(".w");
				if(PdfHelper.IsValidFileName(path.GetText()))
				{
					// The .ctg map is read only when the .w file exists.
					LoadWidths(cidFont, path.GetText());
					path.SetFrom(directory);
					path.Append(faceName);
					path.Append(".ctg");
					if(PdfHelper.IsValidFileName(path.GetText()))
					{
						data = CertificateHelper.ReadFileBytes(path.GetText());
						cidFont.CidToGidMap = data;
					}
				}
			}
			// BaseFontName comes from the descriptor, so it is set only when the .ufm file or the
			// FreeSerif branch gave a font name.
			font.BaseFontName = descriptor.FontName;
			font.EncodingName = "Identity-H";
			font.Alias = "T1_0";
			// The ToUnicode CMap maps every 2-byte code 0000-FFFF to the same Unicode value,
			// matching the Identity-H encoding set above.
			font.ToUnicodeCMap = "%!PS-Adobe-3.0 Resource-CMap\r\n%%BeginResource: CMap " + faceName + "-Map-Name\r\n%%Title: (" + faceName + "-Map-Name Adobe UCS 0)\r\n%%Version: 1\r\n/CIDInit /ProcSet findresource begin\r\n12 dict begin\r\nbegincmap\r\n/CIDSystemInfo 3 dict dup begin\r\n/Registry (Adobe) def\r\n/Ordering (UCS) def\r\n/Supplement 0 def\r\nend def\r\n/CMapName /" + faceName + "-Map-Name def\r\n/CMapVersion 1 def\r\n/CMapType 0 def\r\n/WMode 0 def\r\n1 begincodespacerange\r\n<0000> <FFFF>\r\nendcodespacerange\r\n1 beginbfrange\r\n<0000> <FFFF> <0000>\r\nendbfrange\r\nendcmap\r\nCMapName currentdict /CMap defineresource pop\r\nend\r\nend\r\n%%EndResource\r\n%%EOF";
			font.DescendantFont = cidFont;
			systemInfo.Registry = "Adobe";
			systemInfo.Ordering = "UCS";
			cidFont.Subtype = "CIDFontType2";
			cidFont.BaseFontName = descriptor.FontName;
			cidFont.SystemInfoRef = systemInfo;
			cidFont.DescriptorRef = descriptor;
		}
		/// <summary>
		/// Checks only the upper bound. Callers handle negative indexes themselves.
		/// </summary>
		private void CheckSignatureIndex(int index)
		{
			if(index >= signatures.Count)
			{
				throw new EngineException(815, "Index out of bounds.");
			}
		}
		private void CheckTimestampIndex(int index)
		{
			if(index >= timestamps.Count || index < 0)
			{
				throw new EngineException(815, "Index out of bounds.");
			}
		}
		/// <summary>
		/// Reads lines of the form "code width", adding one width per code; for example "65 722"
		/// gives code 65 width 722, and "65 722 x" also takes 722. Lines without a space are
		/// skipped. Any exception ends reading quietly, keeping the widths already added.
		/// </summary>
		private static void LoadWidths(CidFont font, string path)
		{
			ByteStreamReader reader = null;
			TextBuilder line = new TextBuilder();
			TextBuilder token = new TextBuilder();
			try
			{
				reader = ByteStreamReader.FromFile(path, "r");
				while(true)
				{
					if(!reader.ReadLine(line))
					{
						break;
					}
					line.Trim();
					if(line.Length() > 0)
					{
						int space = line.IndexOf(' ');
						if(space > 0)
						{
							token.SetSubstring(line.GetText(), space);
							line.RemoveStart(space + 1);
							int code = token.ToInt();
							space = line.IndexOf(' ');
							if(space > 0)
							{
								token.SetSubstring(line.GetText(), space);
								line.RemoveStart(space + 1);
								int width = token.ToInt();
								font.WidthArray.AddCharWidth(code, width);
							}
							else
							{
								int width = line.ToInt();
								font.WidthArray.AddCharWidth(code, width);
							}
						}
					}
				}
			}
			catch(Exception)
			{
			}
			finally
			{
				if(reader != null)
				{
					reader.Flush();
				}
			}
		}
		/// <summary>
		/// Parses a .ufm metrics file into the descriptor and widths and builds a 65536-entry glyph
		/// map of 2-byte big-endian glyph ids per code. Descriptor flags start at 32, and
		/// MissingWidth falls back to 600 when no .notdef width is found.
		/// </summary>
		private static void LoadUfm(CidFontDescriptor descriptor, CidFont font, string path)
		{
			byte[] glyphMap = new byte[131072];
			App.CertificateStorage.ListUtil.Fill<byte>(glyphMap, 0);
			descriptor.Flags = 32;
			TextBuilder key = new TextBuilder();
			TextBuilder line = new TextBuilder();
			ByteStreamReader reader = null;
			try
			{
				reader = ByteStreamReader.FromFile(path, "r");
				int position = 0;
				while(true)
				{
					if(!reader.ReadLine(line))
					{
						break;
					}
					line.Trim();
					if(line.Length() != 0)
					{
						position = line.IndexOf(' ');
						if(position > 0)
						{
							key.SetSubstring(line.GetText(), position);
							line.RemoveStart(position + 1);
							// A glyph line looks like "U 65 ; WX 722 ; N A ; G 36 ;". Code 65 gets
							// width 722, and bytes 130 and 131 of the map become 0 and 36. The G
							// number must be followed by a space, or the line is skipped.
							if(key.EqualsIgnoreCase("U"))
							{
								position = line.IndexOfText(" ; WX ");
								if(position > 0)
								{
									key.SetSubstring(line.GetText(), position);
									line.RemoveStart(position + 6);
									int code = key.ToInt();
									position = line.IndexOfText(" ; N ");
									if(position > 0)
									{
										key.SetSubstring(line.GetText(), position);
										line.RemoveStart(position + 5);
										int width = key.ToInt();
										position = line.IndexOfText(" ; G ");
										if(position > 0)
										{
											key.SetSubstring(line.GetText(), position);
											bool isNotDef = key.EqualsIgnoreCase(".notdef");
											if(code >= 0)
											{
												line.RemoveStart(position + 5);
												position = line.IndexOf(' ');
												if(position <= 0)
												{
													continue;
												}
												key.SetSubstring(line.GetText(), position);
												position = key.ToInt();
												// Only codes below 65535 with a positive glyph id
												// are mapped and given a width. Other codes still
												// supply the .notdef width.
												if(code < 65535 && position > 0)
												{
													glyphMap[code * 2] = (byte)(position >> 8);
													glyphMap[code * 2 + 1] = (byte)(position & 255);
													font.WidthArray.AddCharWidth(code, width);
												}
											}
											if(descriptor.MissingWidth == 0 & isNotDef)
											{
												descriptor.MissingWidth = width;
											}
										}
									}
								}
							}
							else if(key.EqualsIgnoreCase("FontName"))
							{
								descriptor.FontName = line.GetText();
							}
							else if(key.EqualsIgnoreCase("Weight"))
							{
								// StemV is set from Weight only when it is still 0, so a StdVW
								// line read earlier takes priority. Bold or black gives 120 and
								// any other weight 70.
								if(descriptor.StemV == 0)
								{
									line.ToLower();
									if(line.EqualsIgnoreCase("bold") || line.EqualsIgnoreCase("black"))
									{
										descriptor.StemV = 120;
									}
									else
									{
										descriptor.StemV = 70;
									}
								}
							}
							else if(key.EqualsIgnoreCase("ItalicAngle"))
							{
								// A non-zero italic angle sets flag 64. IsFixedPitch true sets
								// flag 1 below.
								descriptor.ItalicAngle = PdfHelper.ParseDoubleOrDefault(line.GetText(), 0.0);
								if(descriptor.ItalicAngle != 0.0)
								{
									descriptor.Flags |= 64;
								}
							}
							else if(key.EqualsIgnoreCase("Ascender"))
							{
								// Ascender also fills CapHeight while that is still 0. A later
								// CapHeight line overwrites it.
								descriptor.Ascent = line.ToInt();
								if(descriptor.CapHeight == 0)
								{
									descriptor.CapHeight = descriptor.Ascent;
								}
							}
							else if(key.EqualsIgnoreCase("Descender"))
							{
								descriptor.Descent = line.ToInt();
							}
							else if(key.EqualsIgnoreCase("IsFixedPitch"))
							{
								if(line.EqualsIgnoreCase("true"))
								{
									descriptor.Flags |= 1;
								}
							}
							else if(key.EqualsIgnoreCase("FontBBox"))
							{
								// FontBBox needs four space-separated numbers: left, bottom,
								// right, top. With fewer, only the leading values are stored.
								position = line.IndexOf(' ');
								if(position > 0)
								{
									key.SetFrom(line);
									key.SetRange(0, position);
									line.RemoveStart(position + 1);
									descriptor.BBoxLeft = key.ToInt();
									position = line.IndexOf(' ');
									if(position > 0)
									{
										key.SetFrom(line);
										key.SetRange(0, position);
										line.RemoveStart(position + 1);
										descriptor.BBoxBottom = key.ToInt();
										position = line.IndexOf(' ');
										if(position > 0)
										{
											key.SetFrom(line);
											key.SetRange(0, position);
											line.RemoveStart(position + 1);
											descriptor.BBoxRight = key.ToInt();
											descriptor.BBoxTop = line.ToInt();
										}
									}
								}
							}
							else if(key.EqualsIgnoreCase("CapHeight"))
							{
								descriptor.CapHeight = line.ToInt();
							}
							else if(key.EqualsIgnoreCase("StdVW"))
							{
								descriptor.StemV = line.ToInt();
							}
						}
					}
				}
				// A read or parse error is passed on to the caller.
				if(descriptor.MissingWidth == 0)
				{
					descriptor.MissingWidth = 600;
				}
				font.CidToGidMap = glyphMap;
			}
			finally
			{
				if(reader != null)
				{
					reader.Flush();
				}
			}
		}
		/// <summary>
		/// Resolves a font name to a loaded font, using the path cache at each step. A "ttf:"
		/// prefix (any case) is removed. A name without an extension is looked up among scanned
		/// face names or given ".ttf". A file not found as is gets searched in the font
		/// directories. Throws 815 for an empty name or a font that cannot be found.
		/// </summary>
		private FontLoader LoadFont(string name)
		{
			if(StringLength(name) == 0)
			{
				throw new EngineException(815, "Font not found: " + name);
			}
			TextBuilder path = new TextBuilder();
			path.Set(name);
			path.ToLower();
			if(path.StartsWith("ttf:"))
			{
				path.Set(name);
				path.RemoveStart(4);
			}
			else
			{
				path.Set(name);
			}
			int loaded = IndexOfFont(path.GetText());
			if(loaded >= 0)
			{
				return GetLoadedFont(loaded);
			}
			TextBuilder candidate = new TextBuilder();
			if(!PdfHelper.IsValidFileName(path.GetText()))
			{
				PdfHelper.ExtractExtension(path.GetText(), candidate);
				if(candidate.Length() == 0)
				{
					EnsureFontList();
					// Face names match exactly, with case significant, through List.IndexOf. For
					// example, "FreeSerif" matches only a face scanned under that exact name.
					int known = fontNames.IndexOf(path.GetText());
					if(known >= 0)
					{
						candidate.Set(fontFiles[known]);
					}
					if(candidate.Length() > 0)
					{
						path.SetFrom(candidate);
					}
					else
					{
						path.Append(".ttf");
					}
					loaded = IndexOfFont(path.GetText());
					if(loaded >= 0)
					{
						return GetLoadedFont(loaded);
					}
				}
				if(!PdfHelper.IsValidFileName(path.GetText()))
				{
					bool found = false;
					// An empty directory list is first filled with the default font directories,
					// so that later lookups reuse them.
					if(document.FontDirectories.Count == 0)
					{
						AcroFormSigner.AddDefaultFontDirectories(document.FontDirectories);
					}
					char separator = PdfHelper.GetDirectorySeparator();
					for(int i = 0; i < document.FontDirectories.Count; i++)
					{
						candidate.Set(document.FontDirectories[i]);
						if(candidate.Length() != 0)
						{
							if(candidate.CharAt(candidate.Length() - 1) != separator)
							{
								candidate.AppendChar(separator);
							}
							candidate.Append(path.GetText());
							if(PdfHelper.IsValidFileName(candidate.GetText()))
							{
								path.SetFrom(candidate);
								found = true;
								break;
							}
						}
					}
					if(!found)
					{
						candidate.Set("Font not found: ");
						candidate.Append(name);
						throw new EngineException(815, candidate.GetText());
					}
					loaded = IndexOfFont(path.GetText());
					if(loaded >= 0)
					{
						return GetLoadedFont(loaded);
					}
				}
			}
			// The path is cached before Load runs, so a load failure still leaves this path in the
			// cache.
			FontLoader loader = AddLoadedFont(path.GetText());
			loader.Load(path.GetText());
			return loader;
		}
		/// <summary>
		/// Scans only while the name list is empty; a scan that finds nothing is repeated on the
		/// next call. Per-file errors are reported together through OnError.
		/// </summary>
		private void EnsureFontList()
		{
			if(fontNames.Count == 0)
			{
				TextBuilder errors = new TextBuilder();
				ScanFontFolders(fontFiles, fontNames, errors);
				if(errors.Length() > 0)
				{
					OnError(2, errors.GetText(), "Font");
				}
			}
		}
		/// <summary>
		/// Looks at the files directly inside each default font folder, without subfolders, and
		/// loads every .ttf (extension matched case-insensitively). Each face name is the full
		/// name, or the family name when that is empty. Unreadable folders are skipped, and each
		/// failing file adds a line to errors.
		/// </summary>
		public static void ScanFontFolders(List<string> files, List<string> names, TextBuilder errors)
		{
			List<string> folders = new List<string>();
			AcroFormSigner.AddDefaultFontDirectories(folders);
			int folderCount = folders.Count;
			for(int i = 0; i < folderCount; i++)
			{
				App.CertificateStorage.TempFile folder = new App.CertificateStorage.TempFile(folders[i]);
				if(folder.Exists() && folder.IsDirectory())
				{
					App.CertificateStorage.TempFile[] entries = null;
					try
					{
						entries = folder.ListFiles();
					}
					catch(Exception)
					{
					}
					if(entries != null)
					{
						for(int entryCount = entries.Length, j = 0; j < entryCount; j++)
						{
							App.CertificateStorage.TempFile entry = entries[j];
							if(entry.IsFile())
							{
								string entryName = entry.GetName();
								if(entryName.ToLower(CultureInfo.InvariantCulture).EndsWith(".ttf", StringComparison.Ordinal))
								{
									try
									{
										FontLoader loader = new FontLoader();
										string entryPath = entry.GetPath();
										loader.Load(entryPath);
										string faceName = loader.GetFullName();
										if(faceName.Length == 0)
										{
											faceName = loader.GetFamilyName();
										}
										if(faceName.Length > 0)
										{
											names.Add(faceName);
											files.Add(entryPath);
										}
									}
									catch(Exception error)
									{
										errors.Append("Failed to load font ");
										errors.Append(entryName);
										errors.Append(": ");
										errors.Append(EngineException.GetMessageText(error));
										errors.Append("\n");
									}
								}
							}
						}
					}
				}
			}
		}
		/// <summary>
		/// fontPaths and fontLoaders share indexes, so the index found here selects the loader in
		/// GetLoadedFont.
		/// </summary>
		private int IndexOfFont(string path)
		{
			return fontPaths.IndexOf(path);
		}
		private FontLoader GetLoadedFont(int index)
		{
			return fontLoaders[index];
		}
		/// <summary>
		/// Appends the path and a new loader at the same position, keeping the two lists parallel.
		/// </summary>
		private FontLoader AddLoadedFont(string path)
		{
			fontPaths.Add(path);
			FontLoader loader = new FontLoader();
			fontLoaders.Add(loader);
			return fontLoaders[fontLoaders.Count - 1];
		}
		/// <summary>
		/// Copies documentFlags to the document. It then adds a GTS_PDFA1 intent under PDF/A or
		/// pdfFlags bit 1, and a GTS_PDFX intent under bit 2.
		/// </summary>
		private void ApplyOutputIntents(AcroFormSigner signerDocument)
		{
			signerDocument.Flags = documentFlags;
			if(enforcePdfA || (pdfFlags & 1) != 0)
			{
				AddOutputIntent("GTS_PDFA1", signerDocument);
			}
			if((pdfFlags & 2) != 0)
			{
				AddOutputIntent("GTS_PDFX", signerDocument);
			}
		}
		/// <summary>
		/// Adds an OutputIntent with subtype intentName unless one is already present, compared
		/// case-insensitively. If the catalog has no OutputIntents array yet, one is created. When
		/// the catalog's parent is an indirect object (type 8), its reference count is raised.
		/// </summary>
		protected internal void AddOutputIntent(string intentName, AcroFormSigner signerDocument)
		{
			PdfDictionary catalog = signerDocument.GetCatalog();
			PdfArray intents = catalog.GetArray("OutputIntents", false);
			if(intents == null)
			{
				intents = PdfArray.Create(signerDocument.Document);
				intents.SetFormatted(true);
				catalog.SetValue("OutputIntents", intents);
				catalog.SetAutoRebuild(true);
				PdfObject parent = catalog.Parent;
				if(PdfObject.IsType(parent, 8))
				{
					((PdfIndirectObject)parent).IncrementRefCount();
				}
			}
			PdfObject profile = null;
			bool found = false;
			PdfDictionary intent = null;
			int count = intents.GetCount();
			for(int i = 0; i < count; i++)
			{
				profile = intents.GetResolved(i, true);
				if(PdfObject.IsType(profile, 4))
				{
					intent = (PdfDictionary)profile;
					profile = intent.GetValue("DestOutputProfile");
					if(CompareText(intentName, intent.GetStringValue("S", "", false)) == 0)
					{
						found = true;
						break;
					}
				}
			}
			// When nothing matched, profile holds the last loop value: the DestOutputProfile of
			// the last dictionary, or the last entry itself if that was not a dictionary. If it is
			// a reference (type 12) that resolves, the new intent points at that object instead of
			// embedding a second profile stream.
			if(!found)
			{
				intent = PdfDictionary.Create(signerDocument.Document);
				intent.SetAutoRebuild(true);
				intents.Add(intent);
				PdfIndirectObject target = null;
				if(PdfObject.IsType(profile, 12))
				{
					target = ((PdfReference)profile).ResolveTarget();
				}
				int objectNumber, generation;
				if(target != null)
				{
					objectNumber = ((PdfReference)profile).GetObjectNumber();
					generation = ((PdfReference)profile).GetGeneration();
				}
				else
				{
					PdfStream stream = PdfStream.Create(signerDocument.Document);
					stream.SetEndPadding(PdfConstants.EndOfLineBytes);
					PdfHelper.InitStreamFromReference(signerDocument.Document, stream);
					stream.GetDictionary().SetInteger("N", 3, false);
					// The profile stream is the four table parts joined in order, marked with
					// three components (N 3) and compressed with Flate.
					byte[] iccData = new byte[CharClassTable.SrgbProfilePart1.Length + CharClassTable.SrgbProfilePart2.Length + CharClassTable.SrgbProfilePart3.Length + CharClassTable.SrgbProfilePart4.Length];
					App.CertificateStorage.ArrayUtil.Copy(CharClassTable.SrgbProfilePart1, 0, iccData, 0, CharClassTable.SrgbProfilePart1.Length);
					App.CertificateStorage.ArrayUtil.Copy(CharClassTable.SrgbProfilePart2, 0, iccData, CharClassTable.SrgbProfilePart1.Length, CharClassTable.SrgbProfilePart2.Length);
					App.CertificateStorage.ArrayUtil.Copy(CharClassTable.SrgbProfilePart3, 0, iccData, CharClassTable.SrgbProfilePart1.Length + CharClassTable.SrgbProfilePart2.Length, CharClassTable.SrgbProfilePart3.Length);
					App.CertificateStorage.ArrayUtil.Copy(CharClassTable.SrgbProfilePart4, 0, iccData, CharClassTable.SrgbProfilePart1.Length + CharClassTable.SrgbProfilePart2.Length + CharClassTable.SrgbProfilePart3.Length, CharClassTable.SrgbProfilePart4.Length);
					stream.SetData(iccData);
					PdfHelper.ApplyFlateFilter(stream, false);
					objectNumber = 0;
					generation = 0;
					PdfIndirectObject written = signerDocument.AddObject(stream, objectNumber, generation);
					objectNumber = written.ObjectNumber;
					generation = written.Generation;
				}
				PdfReference reference = PdfReference.Create(signerDocument.Document);
				PdfHelper.WriteObjectNumbers(signerDocument, objectNumber, generation, reference);
				intent.SetReference("DestOutputProfile", reference, true);
				intent.SetName("Type", "OutputIntent", false);
				intent.SetName("S", intentName, false);
				intent.SetStringBytes("OutputCondition", "sRGB", false);
				intent.SetStringBytes("RegistryName", "http://www.color.org", false);
				intent.SetStringBytes("Info", "sRGB IEC61966-2.1", false);
				intent.SetStringBytes("OutputConditionIdentifier", "Custom", false);
			}
		}
		/// <summary>
		/// Applies one named widget setting to the template appearance or the widget fields,
		/// matching names case-insensitively; unknown names throw 815. Several names map to
		/// appearance members with other names, for example DateFontSize to MarginTop.
		/// </summary>
		private void SetWidgetProperty(string name, string value)
		{
			// The value is put in the shared buffer first, so the numeric properties read it with
			// buffer.ToInt and BackgroundData can test it as hex.
			buffer.Set(value);
			byte[] valueBytes = buffer.GetBytes();
			if(CompareText("Width", name) == 0)
			{
				widgetWidth = value;
				return;
			}
			if(CompareText("Height", name) == 0)
			{
				widgetHeight = value;
				return;
			}
			if(CompareText("BackgroundImageWidth", name) == 0)
			{
				appearance.Graphics.Width = buffer.ToInt();
				return;
			}
			if(CompareText("BackgroundImageHeight", name) == 0)
			{
				appearance.Graphics.Height = buffer.ToInt();
				return;
			}
			// BackgroundData is either a path accepted by IsValidFileName, whose contents replace
			// the image data, or hex text. Any other value throws "Invalid picture".
			if(CompareText("BackgroundData", name) == 0)
			{
				if(PdfHelper.IsValidFileName(buffer.GetText()))
				{
					appearance.Graphics.ImageData.Clear();
					ByteStreamReader reader = ByteStreamReader.FromFile(buffer.GetText(), "r");
					try
					{
						PdfHelper.CopyStreamTo(reader, appearance.Graphics.ImageData);
					}
					finally
					{
						reader.Flush();
					}
				}
				else
				{
					if(StringHelper.IsHex(valueBytes))
					{
						appearance.Graphics.ImageData.SetBytes(StringHelper.FromHex(buffer.GetText()));
						return;
					}
					throw new EngineException(815, "Invalid picture.");
				}
			}
			else
			{
				if(CompareText("BackgroundImageColorSpace", name) == 0)
				{
					appearance.Graphics.SetColorSpace(value);
					return;
				}
				if(CompareText("Pages", name) == 0)
				{
					// The Pages widget property is stored through SetWidgetPages, which writes the
					// widgetPages field that ParsePages reads.
					SetWidgetPages(value);
					return;
				}
				if(CompareText("AlgorithmCaption", name) == 0)
				{
					appearance.PublicKeyLabel = value;
					return;
				}
				if(CompareText("AlgorithmInfo", name) == 0)
				{
					appearance.BackgroundLayerName = value;
					return;
				}
				if(CompareText("BackgroundPosition", name) == 0)
				{
					ParseBackgroundPosition(appearance, buffer);
					return;
				}
				if(CompareText("BackgroundStyle", name) == 0)
				{
					if(CompareText("None", value) == 0)
					{
						appearance.Border = PageBackgroundStyle.pbsNoBackground;
						return;
					}
					if(CompareText("Default", value) == 0)
					{
						appearance.Border = PageBackgroundStyle.pbsDefault;
						return;
					}
					appearance.Border = PageBackgroundStyle.pbsCustom;
					return;
				}
				if(CompareText("BackgroundImageType", name) == 0)
				{
					if(CompareText("JPEG2000", value) == 0)
					{
						appearance.Graphics.SetImageType(PdfImageType.pitJPEG2000);
						return;
					}
					if(CompareText("JPEG", value) == 0)
					{
						appearance.Graphics.SetImageType(PdfImageType.pitJPEG);
						return;
					}
					if(CompareText("PNG", value) == 0)
					{
						appearance.Graphics.SetImageType(PdfImageType.pitMask);
						return;
					}
					appearance.Graphics.SetImageType(PdfImageType.pitCustom);
					return;
				}
				if(CompareText("BackgroundMask", name) == 0)
				{
					if(appearance.Graphics.MaskImage == null)
					{
						appearance.Graphics.MaskImage = maskImage;
					}
					appearance.Graphics.MaskImage.ImageData.SetBytes(StringHelper.FromHex(value));
					return;
				}
				if(CompareText("CompressWidgetData", name) == 0)
				{
					appearance.UseLayerSeparation = IsTrue(value);
					return;
				}
				if(CompareText("CustomAppearance", name) == 0)
				{
					appearance.ImageData = StringHelper.FromHex(value);
					return;
				}
				if(CompareText("CustomBackgroundContentStream", name) == 0)
				{
					appearance.Location = value;
					return;
				}
				if(CompareText("DateFontSize", name) == 0)
				{
					appearance.MarginTop = PdfHelper.ParseDoubleOrDefault(value, 0.0);
					return;
				}
				if(CompareText("DateFormat", name) == 0)
				{
					appearance.Note = value;
					return;
				}
				if(CompareText("FontName", name) == 0)
				{
					fontName = value;
					return;
				}
				if(CompareText("Header", name) == 0)
				{
					appearance.LayerName = value;
					return;
				}
				if(CompareText("HideDefaultText", name) == 0)
				{
					appearance.UseDefaultImage = IsTrue(value);
					return;
				}
				if(CompareText("IgnoreExistingAppearance", name) == 0)
				{
					appearance.IsTextOnly = IsTrue(value);
					return;
				}
				if(CompareText("InvertMask", name) == 0)
				{
					ImageXObject mask = appearance.Graphics.MaskImage;
					if(mask != null)
					{
						mask.SetImageType(IsTrue(value) ? PdfImageType.pitMaskInverted : PdfImageType.pitMask);
						return;
					}
					throw new EngineException(815, "Mask image is not set.");
				}
				if(CompareText("Invisible", name) == 0)
				{
					SetInvisible(IsTrue(value));
					return;
				}
				if(CompareText("OffsetX", name) == 0)
				{
					offsetX = value;
					return;
				}
				if(CompareText("OffsetY", name) == 0)
				{
					offsetY = value;
					return;
				}
				if(CompareText("PositionAnchor", name) == 0)
				{
					if(CompareText("TopRight", value) == 0)
					{
						appearance.Scaling = PopupPlacement.ppaTopRight;
						return;
					}
					if(CompareText("TopLeft", value) == 0)
					{
						appearance.Scaling = PopupPlacement.ppaTopLeft;
						return;
					}
					if(CompareText("BottomRight", value) == 0)
					{
						appearance.Scaling = PopupPlacement.ppaBottomRight;
						return;
					}
					if(CompareText("BottomLeft", value) == 0)
					{
						appearance.Scaling = PopupPlacement.ppaBottomLeft;
						return;
					}
					if(CompareText("Center", value) == 0)
					{
						appearance.Scaling = PopupPlacement.ppaCenter;
						return;
					}
					appearance.Scaling = PopupPlacement.ppaDefault;
					return;
				}
				if(CompareText("RenderOptions", name) == 0)
				{
					ParseRenderOptions(appearance, value);
					return;
				}
				if(CompareText("Rotation", name) == 0)
				{
					appearance.Rotation = buffer.ToInt();
					return;
				}
				if(CompareText("SectionTextFontSize", name) == 0)
				{
					appearance.MarginBottom = PdfHelper.ParseDoubleOrDefault(value, 0.0);
					return;
				}
				if(CompareText("SectionTitleFontSize", name) == 0)
				{
					appearance.MarginRight = PdfHelper.ParseDoubleOrDefault(value, 0.0);
					return;
				}
				if(CompareText("ShowDate", name) == 0)
				{
					appearance.ShowBorder = IsTrue(value);
					return;
				}
				if(CompareText("SignerCaption", name) == 0)
				{
					appearance.SignerLabel = value;
					return;
				}
				if(CompareText("SignerInfo", name) == 0)
				{
					appearance.TextLayerName = value;
					return;
				}
				if(CompareText("TitleFontSize", name) == 0)
				{
					appearance.MarginLeft = PdfHelper.ParseDoubleOrDefault(value, 0.0);
					return;
				}
				if(CompareText("BackgroundWidth", name) == 0)
				{
					appearance.PreviewWidth = PdfHelper.ParseDoubleOrDefault(value, 0.0);
					// ShowCheckmark stays true while either background dimension is 0. For
					// example, width 100 with height 0 keeps it true.
					appearance.ShowCheckmark = appearance.PreviewWidth == 0.0 || appearance.PreviewHeight == 0.0;
					return;
				}
				if(CompareText("BackgroundHeight", name) == 0)
				{
					appearance.PreviewHeight = PdfHelper.ParseDoubleOrDefault(value, 0.0);
					appearance.ShowCheckmark = appearance.PreviewWidth == 0.0 || appearance.PreviewHeight == 0.0;
					return;
				}
				if(CompareText("AddWidgetCustomData", name) == 0)
				{
					AddWidgetCustomData(appearance, value);
					return;
				}
				if(CompareText("AddWidgetText", name) == 0)
				{
					AddWidgetText(appearance, value);
					return;
				}
				if(CompareText("AddImage", name) == 0)
				{
					AddImage(appearance, value);
					return;
				}
				// Grows the custom text list with default entries ("", 1.0, 1.0, 7.0) or shrinks
				// it from the end. An equal count changes nothing.
				if(CompareText("CustomTextCount", name) == 0)
				{
					int current = appearance.Operations.Count;
					int wanted = buffer.ToInt();
					if(wanted > current)
					{
						for(int i = 0; i < wanted - current; i++)
						{
							AppearanceContent content = new AppearanceContent("", 1.0, 1.0, 7.0);
							appearance.Operations.Add(content);
						}
						return;
					}
					if(wanted < current)
					{
						for(int i = 0; i < current - wanted; i++)
						{
							appearance.Operations.RemoveAt(appearance.Operations.Count - 1);
						}
						return;
					}
				}
				else if(CompareTextPrefix("CustomText", name, 10) == 0)
				{
					SetCustomTextProperty(appearance, name, value);
					return;
				}
				else
				{
					throw new EngineException(815, "Unknown widget property \"" + name + "\".");
				}
			}
		}
		/// <summary>
		/// Returns one geometry value of page pageIndex. An index outside 0..count-1 throws 815
		/// before the name is looked at.
		/// </summary>
		protected internal virtual void GetPageProperty(int pageIndex, string name, TextBuilder output)
		{
			output.Clear();
			int count = document.Pages.Count;
			if(pageIndex >= count || pageIndex < 0)
			{
				throw new EngineException(815, "Invalid parameter: Page.");
			}
			AnnotationRef page = document.Pages[pageIndex];
			if(CompareText("Height", name) == 0)
			{
				output.Set(PdfHelper.FormatDoubleValue(page.Height));
				return;
			}
			if(CompareText("Width", name) == 0)
			{
				output.Set(PdfHelper.FormatDoubleValue(page.Width));
				return;
			}
			if(CompareText("Rotation", name) == 0)
			{
				output.AppendInt(page.Rotation);
				return;
			}
			if(CompareText("CropLowerLeftX", name) == 0)
			{
				output.AppendDouble(page.CropLeft);
				return;
			}
			if(CompareText("CropLowerLeftY", name) == 0)
			{
				output.AppendDouble(page.CropBottom);
				return;
			}
			if(CompareText("CropUpperRightX", name) == 0)
			{
				output.AppendDouble(page.CropRight);
				return;
			}
			if(CompareText("CropUpperRightY", name) == 0)
			{
				output.AppendDouble(page.CropTop);
				return;
			}
			if(CompareText("MediaLowerLeftX", name) == 0)
			{
				output.AppendDouble(page.MediaLeft);
				return;
			}
			if(CompareText("MediaLowerLeftY", name) == 0)
			{
				output.AppendDouble(page.MediaBottom);
				return;
			}
			if(CompareText("MediaUpperRightX", name) == 0)
			{
				output.AppendDouble(page.MediaRight);
				return;
			}
			if(CompareText("MediaUpperRightY", name) == 0)
			{
				output.AppendDouble(page.MediaTop);
				return;
			}
			throw new EngineException(815, "Unknown page property \"" + name + "\".");
		}
		/// <summary>
		/// Reads a property from an existing signature's own PageState, not from the template.
		/// Indexes at or past the signature count throw 815.
		/// </summary>
		private void GetWidgetProperty(int index, string name, TextBuilder output)
		{
			int count = document.GetSignatureCount();
			if(index >= count)
			{
				throw new EngineException(815, "Index out of bounds.");
			}
			output.Clear();
			PdfSignature signature = document.GetSignature(index);
			SignatureAppearance widget = signature.PageState;
			if(CompareText("Width", name) == 0)
			{
				output.Set(PdfHelper.FormatDoubleValue(widget.WidgetWidth));
				return;
			}
			if(CompareText("Height", name) == 0)
			{
				output.Set(PdfHelper.FormatDoubleValue(widget.WidgetHeight));
				return;
			}
			if(CompareText("Pages", name) == 0)
			{
				output.Set(SignatureInfo.FormatWidgetPages(widget));
				return;
			}
			if(CompareText("CompressWidgetData", name) == 0)
			{
				output.Set(widget.UseLayerSeparation ? "True" : "False");
				return;
			}
			if(CompareText("CustomAppearance", name) == 0)
			{
				output.AppendBytes(widget.ImageData);
				return;
			}
			if(CompareText("CustomBackgroundContentStream", name) == 0)
			{
				output.Set(widget.Location);
				return;
			}
			if(CompareText("InvertMask", name) == 0)
			{
				ImageXObject mask = widget.Graphics.MaskImage;
				if(mask != null)
				{
					output.Set(mask.GetImageType() == PdfImageType.pitMaskInverted ? "True" : "False");
					return;
				}
				output.Set("False");
				return;
			}
			if(CompareText("Invisible", name) == 0)
			{
				output.Set(signature.IsWidgetInvisible ? "True" : "False");
				return;
			}
			if(CompareText("OffsetX", name) == 0)
			{
				output.Set(PdfHelper.FormatDoubleValue(widget.Left));
				return;
			}
			if(CompareText("OffsetY", name) == 0)
			{
				output.Set(PdfHelper.FormatDoubleValue(widget.Top));
				return;
			}
			if(CompareText("Rotation", name) == 0)
			{
				output.AppendInt(widget.Rotation);
				return;
			}
			if(CompareText("BackgroundWidth", name) == 0)
			{
				PdfHelper.AppendNumber(widget.PreviewWidth, output);
				return;
			}
			if(CompareText("BackgroundHeight", name) == 0)
			{
				PdfHelper.AppendNumber(widget.PreviewHeight, output);
				return;
			}
			if(CompareText("CustomTextCount", name) == 0)
			{
				output.AppendInt(widget.Operations.Count);
				return;
			}
			if(CompareTextPrefix("CustomText", name, 10) == 0)
			{
				GetCustomTextProperty(widget, name, output);
				return;
			}
			throw new EngineException(815, "Unknown widget property \"" + name + "\".");
		}
		/// <summary>
		/// Empty text, "center" or "centre" gives centred placement. Otherwise exactly two
		/// space-separated numbers are needed, for example "10 20" gives OffsetX 10 and OffsetY 20;
		/// any other count throws 815.
		/// </summary>
		private void ParseBackgroundPosition(SignatureAppearance widget, TextBuilder value)
		{
			value.ToLower();
			if(value.Length() == 0 || value.EqualsIgnoreCase("center") || value.EqualsIgnoreCase("centre"))
			{
				widget.Position = BackgroundPosition.pbpCenter;
				return;
			}
			string[] parts = StringHelper.Split(value.GetText(), " ", true, false);
			if(parts.Length != 2)
			{
				throw new EngineException(815, "Invalid BackgroundPosition.");
			}
			try
			{
				widget.OffsetX = PdfHelper.ParseDoubleOrDefault(parts[0], 0.0);
			}
			catch(EngineException)
			{
				widget.OffsetX = 0.0;
			}
			try
			{
				widget.OffsetY = PdfHelper.ParseDoubleOrDefault(parts[1], 0.0);
			}
			catch(EngineException)
			{
				widget.OffsetY = 0.0;
			}
			widget.Position = BackgroundPosition.pbpCustom;
		}
		/// <summary>
		/// Stores the raw text, followed by LineSeparator, as a new content operation.
		/// </summary>
		private void AddWidgetCustomData(SignatureAppearance widget, string value)
		{
			AppearanceContent content = new AppearanceContent();
			content.Content.Set(value);
			content.Content.Append(LineSeparator);
			widget.Operations.Add(content);
		}
		/// <summary>
		/// Parses "key=value" pairs separated by CRLF into one text operation, for example
		/// "Text=Hi\r\nX=10" gives Label "Hi" and X 10. The trailing CR is removed from each value,
		/// and a line ending before any '=' throws.
		/// </summary>
		private void AddWidgetText(SignatureAppearance widget, string value)
		{
			int length = value.Length;
			AppearanceContent content = new AppearanceContent();
			TextBuilder key = new TextBuilder();
			TextBuilder fieldValue = new TextBuilder();
			bool inValue = false;
			char previous = '\0';
			for(int i = 0; i < length; i++)
			{
				char current = value[i];
				if(value[i] == '=')
				{
					inValue = true;
				}
				else if(previous == '\r' && value[i] == '\n')
				{
					if(!inValue)
					{
						throw new EngineException(815, "Invalid WidgetText.");
					}
					if(fieldValue.Length() > 0)
					{
						fieldValue.RemoveCharAt(fieldValue.Length() - 1);
					}
					key.Trim();
					if(key.Length() > 0)
					{
						ApplyWidgetTextField(content, key, fieldValue);
					}
					key.Clear();
					fieldValue.Clear();
					inValue = false;
				}
				else if(inValue)
				{
					fieldValue.AppendChar(current);
				}
				else
				{
					key.AppendChar(current);
				}
				previous = current;
			}
			key.Trim();
			if(key.Length() > 0)
			{
				// The last pair needs no closing CRLF, so it is applied here after the loop.
				ApplyWidgetTextField(content, key, fieldValue);
			}
			widget.Operations.Add(content);
		}
		/// <summary>
		/// Applies one WidgetText key. FontSize "8 10" sets width 8 and height 10, and "9" sets
		/// both to 9. FontName takes a standard font or loads a TrueType font. Any other key throws
		/// "Unsupported WidgetText".
		/// </summary>
		private void ApplyWidgetTextField(AppearanceContent content, TextBuilder key, TextBuilder value)
		{
			if(key.EqualsText("Text"))
			{
				content.Label = value.GetText();
				return;
			}
			if(key.EqualsText("X"))
			{
				content.X = PdfHelper.ParseDoubleOrDefault(value.GetText(), 0.0);
				return;
			}
			if(key.EqualsText("Y"))
			{
				content.Y = PdfHelper.ParseDoubleOrDefault(value.GetText(), 0.0);
				return;
			}
			if(key.EqualsText("FontSize"))
			{
				value.Trim();
				if(value.IndexOf(' ') > 0)
				{
					string[] sizes = StringHelper.Split(value.GetText(), " ", true, false);
					if(sizes.Length == 2)
					{
						content.Width = PdfHelper.ParseDoubleOrDefault(sizes[0], 0.0);
						content.Height = PdfHelper.ParseDoubleOrDefault(sizes[1], 0.0);
						return;
					}
					throw new EngineException(815, "Invalid WidgetText.");
				}
				else
				{
					content.Width = PdfHelper.ParseDoubleOrDefault(value.GetText(), 0.0);
					content.Height = content.Width;
					return;
				}
			}
			else
			{
				if(key.EqualsText("FontSizeX"))
				{
					content.Width = PdfHelper.ParseDoubleOrDefault(value.GetText(), 0.0);
					return;
				}
				if(key.EqualsText("FontSizeY"))
				{
					content.Height = PdfHelper.ParseDoubleOrDefault(value.GetText(), 0.0);
					return;
				}
				if(key.EqualsText("FontName"))
				{
					value.Trim();
					content.Alignment = AcroFormSigner.ParseStandardFont(value.GetText());
					if(content.Alignment == StandardFontKind.psfUnknown)
					{
						content.Outline = LoadFont(value.GetText());
						return;
					}
				}
				else
				{
					throw new EngineException(815, "Unsupported WidgetText.");
				}
			}
		}
		/// <summary>
		/// Sets one field of the custom text entry whose index SettingsReader reads from name. A
		/// missing or out-of-range index, or an unknown field, throws 815 with a message built in
		/// the shared buffer.
		/// </summary>
		private void SetCustomTextProperty(SignatureAppearance widget, string name, string value)
		{
			SettingsReader setting = new SettingsReader(name);
			int index = setting.GetIndex();
			if(index >= 0 && index < widget.Operations.Count)
			{
				AppearanceContent content = widget.Operations[index];
				if(setting.IsName("CustomTextFontResourceName"))
				{
					content.Text = value;
					return;
				}
				if(setting.IsName("CustomTextFontSizeX"))
				{
					content.Width = PdfHelper.ParseDoubleOrDefault(value, 0.0);
					return;
				}
				if(setting.IsName("CustomTextFontSizeY"))
				{
					content.Height = PdfHelper.ParseDoubleOrDefault(value, 0.0);
					return;
				}
				if(setting.IsName("CustomTextX"))
				{
					content.X = PdfHelper.ParseDoubleOrDefault(value, 0.0);
					return;
				}
				if(setting.IsName("CustomTextY"))
				{
					content.Y = PdfHelper.ParseDoubleOrDefault(value, 0.0);
					return;
				}
				if(setting.IsName("CustomText"))
				{
					content.Label = value;
					return;
				}
				buffer.Set("Unknown widget property \"");
				buffer.Append(name + "\".");
			}
			else
			{
				buffer.Set("Invalid Index for widget property \"");
				buffer.Append(name + "\".");
			}
			throw new EngineException(815, buffer.GetText());
		}
		/// <summary>
		/// Read counterpart of SetCustomTextProperty. It uses the same field names and the same 815
		/// errors, writing into output.
		/// </summary>
		private void GetCustomTextProperty(SignatureAppearance widget, string name, TextBuilder output)
		{
			SettingsReader setting = new SettingsReader(name);
			int index = setting.GetIndex();
			output.Clear();
			if(index >= 0 && index < widget.Operations.Count)
			{
				AppearanceContent content = widget.Operations[index];
				if(setting.IsName("CustomTextFontResourceName"))
				{
					output.Set(content.Text);
					return;
				}
				if(setting.IsName("CustomTextFontSizeX"))
				{
					PdfHelper.AppendNumber(content.Width, output);
					return;
				}
				if(setting.IsName("CustomTextFontSizeY"))
				{
					PdfHelper.AppendNumber(content.Height, output);
					return;
				}
				if(setting.IsName("CustomTextX"))
				{
					PdfHelper.AppendNumber(content.X, output);
					return;
				}
				if(setting.IsName("CustomTextY"))
				{
					PdfHelper.AppendNumber(content.Y, output);
					return;
				}
				if(setting.IsName("CustomText"))
				{
					output.Set(content.Label);
					return;
				}
				throw new EngineException(815, "Unknown widget property \"" + name + "\".");
			}
			throw new EngineException(815, "Invalid Index for widget property \"" + name + "\".");
		}
		/// <summary>
		/// Reads LineSeparator-separated "key=value" lines into a new image layer. ImageData is
		/// decoded as base64 when it looks like base64, otherwise as hex. Unknown keys are ignored,
		/// and position and size default to 0.
		/// </summary>
		private void AddImage(SignatureAppearance widget, string value)
		{
			string[] entries = StringHelper.Split(value, LineSeparator, true, false);
			if(entries == null || entries.Length == 0)
			{
				throw new EngineException(815, "Invalid WidgetText.");
			}
			ImageXObject image = new ImageXObject();
			int x = 0;
			int y = 0;
			int width = 0;
			int height = 0;
			for(int i = 0; i < entries.Length; i++)
			{
				// Only the first '=' separates, so base64 padding stays in the value.
				int eq = entries[i].IndexOf('=');
				// A line without '=' is split on "=", produces one part and fails the length check
				// below.
				string[] pair = eq < 0 ? StringHelper.Split(entries[i], "=", true, false) : new string[] { entries[i].Substring(0, eq).Trim(), entries[i].Substring(eq + 1).Trim() };
				if(pair.Length != 2)
				{
					throw new EngineException(815, "Invalid WidgetText.");
				}
				if(CompareText("ImageData", pair[0]) == 0)
				{
					string data = pair[1];
					if(StringHelper.IsBase64(StringHelper.ToBytes(data)))
					{
						image.ImageData.SetBytes(StringHelper.FromBase64(data));
					}
					else
					{
						image.ImageData.SetBytes(StringHelper.FromHex(data));
					}
				}
				else if(CompareText("ImageWidth", pair[0]) == 0)
				{
					image.Width = StringHelper.ParseInt(pair[1]);
				}
				else if(CompareText("ImageHeight", pair[0]) == 0)
				{
					image.Height = StringHelper.ParseInt(pair[1]);
				}
				else if(CompareText("ImageType", pair[0]) == 0)
				{
					if(CompareText("jpeg2000", pair[1]) == 0)
					{
						image.SetImageType(PdfImageType.pitJPEG2000);
					}
					else if(CompareText("jpeg", pair[1]) == 0)
					{
						image.SetImageType(PdfImageType.pitJPEG);
					}
					else if(CompareText("custom", pair[1]) == 0)
					{
						image.SetImageType(PdfImageType.pitCustom);
					}
					else
					{
						// Only jpeg2000, jpeg and custom are accepted as ImageType. Anything else,
						// png included, throws 815.
						throw new EngineException(815, "Invalid ImageType.");
					}
				}
				else if(CompareText("ImageBitsPerComponent", pair[0]) == 0)
				{
					image.BitsPerComponent = StringHelper.ParseInt(pair[1]);
				}
				else if(CompareText("ImageColorSpace", pair[0]) == 0)
				{
					image.SetColorSpace(pair[1]);
				}
				else if(CompareText("ImageInterpolate", pair[0]) == 0)
				{
					image.Interpolate = CompareText(pair[1], "true") == 0 || CompareText(pair[1], "1") == 0;
				}
				else if(CompareText("X", pair[0]) == 0)
				{
					x = StringHelper.ParseInt(pair[1]);
				}
				else if(CompareText("Y", pair[0]) == 0)
				{
					y = StringHelper.ParseInt(pair[1]);
				}
				else if(CompareText("Width", pair[0]) == 0)
				{
					width = StringHelper.ParseInt(pair[1]);
				}
				else if(CompareText("Height", pair[0]) == 0)
				{
					height = StringHelper.ParseInt(pair[1]);
				}
			}
			widget.AddImageLayer(image, x, y, width, height);
		}
		/// <summary>
		/// Accepts only "true", in any case. Unlike ImageInterpolate, "1" counts as false here.
		/// </summary>
		private bool IsTrue(string value)
		{
			return CompareText("true", value) == 0;
		}
		/// <summary>
		/// Case-insensitive ordinal comparison (both sides lowercased with the invariant culture);
		/// 0 means equal. Property and option names are matched with it.
		/// </summary>
		protected internal int CompareText(string first, string second)
		{
			return string.CompareOrdinal(first.ToLowerInvariant(), second.ToLowerInvariant());
		}
		/// <summary>
		/// CompareText over at most the first length characters of each string, e.g. "CustomText"
		/// and "customtext[2].Text" with 10 compare equal.
		/// </summary>
		protected internal int CompareTextPrefix(string first, string second, int length)
		{
			return CompareText(first.Substring(0, Math.Min(first.Length, length)), second.Substring(0, Math.Min(second.Length, length)));
		}
		/// <summary>
		/// Reports each timestamp through OnError with code 2, only at log level 2 or higher.
		/// </summary>
		private void LogTimestamp(TimestampInfo timestamp)
		{
			if(GetLogLevel() >= 2)
			{
				OnError(2, timestamp.ToString(), "Timestamp");
			}
		}
		/// <summary>
		/// Each Create*Handler method appends the new handler to securityHandlers. The signature
		/// and public-key handlers also get this object as event sink; the standard handler does
		/// not.
		/// </summary>
		private SecurityHandler CreateSignatureHandler()
		{
			securityHandlers.Add(new PdfSignatureHandler());
			PdfSignatureHandler handler = (PdfSignatureHandler)securityHandlers[securityHandlers.Count - 1];
			handler.SetEventSink(this);
			return handler;
		}
		private SecurityHandler CreatePublicKeyHandler()
		{
			securityHandlers.Add(new PublicKeySecurityHandler());
			PublicKeySecurityHandler handler = (PublicKeySecurityHandler)securityHandlers[securityHandlers.Count - 1];
			handler.SetEventSink(this);
			return handler;
		}
		private SecurityHandler CreateStandardHandler()
		{
			securityHandlers.Add(new StandardSecurityHandler());
			return securityHandlers[securityHandlers.Count - 1];
		}
		/// <summary>
		/// preferModern first tries the signature handler, then the public-key handler for X509 RSA
		/// SHA1. allowLegacy then tries the standard, PKCS7 and legacy signature filters. With no
		/// match it returns null, and FindChainCertificate turns that into 847.
		/// </summary>
		private SecurityHandler CreateHandlerForSubFilter(string subFilter, bool allowLegacy, bool preferModern)
		{
			if(preferModern)
			{
				if(PdfSignatureHandler.IsSupportedSubFilter(subFilter))
				{
					return CreateSignatureHandler();
				}
				if(PublicKeySecurityHandler.IsX509RsaSha1(subFilter))
				{
					return CreatePublicKeyHandler();
				}
			}
			if(allowLegacy)
			{
				if(StandardSecurityHandler.AcceptsOwnerPassword(subFilter))
				{
					return CreateStandardHandler();
				}
				if(PublicKeySecurityHandler.IsPkcs7Filter(subFilter))
				{
					return CreatePublicKeyHandler();
				}
				if(PdfSignatureHandler.IsLegacyFilter(subFilter))
				{
					return CreateSignatureHandler();
				}
			}
			return null;
		}
		/// <summary>
		/// Each recognised token sets one widget flag and unknown tokens are ignored. Flags are
		/// only set, never cleared, so earlier options stay in effect.
		/// </summary>
		private static void ParseRenderOptions(SignatureAppearance widget, string value)
		{
			LineReader reader = new LineReader();
			reader.SetTrim(true);
			reader.SetText(value);
			while(reader.HasMoreTokens())
			{
				string option = reader.NextToken();
				if(StringHelper.EqualsIgnoreCase(option, "Print"))
				{
					widget.ShowLabels = true;
				}
				else if(StringHelper.EqualsIgnoreCase(option, "ToggleNoView"))
				{
					widget.ShowContact = true;
				}
				else if(StringHelper.EqualsIgnoreCase(option, "NoRotate"))
				{
					widget.ShowSignerName = true;
				}
				else if(StringHelper.EqualsIgnoreCase(option, "NoView"))
				{
					widget.ShowReason = true;
				}
				else if(StringHelper.EqualsIgnoreCase(option, "NoZoom"))
				{
					widget.HideDrawing = true;
				}
				else if(StringHelper.EqualsIgnoreCase(option, "ReadOnly"))
				{
					widget.ShowLocation = true;
				}
			}
		}
		/// <summary>
		/// Writes the enabled options, comma-separated, in a fixed order, or "Unknown" when none is
		/// enabled. It expects output to start empty, because AppendOption adds a comma to any
		/// existing text.
		/// </summary>
		private static void FormatRenderOptions(SignatureAppearance widget, TextBuilder output)
		{
			if(widget.ShowLabels)
			{
				AppendOption("Print", output);
			}
			if(widget.ShowContact)
			{
				AppendOption("ToggleNoView", output);
			}
			if(widget.ShowSignerName)
			{
				AppendOption("NoRotate", output);
			}
			if(widget.ShowReason)
			{
				AppendOption("NoView", output);
			}
			if(widget.HideDrawing)
			{
				AppendOption("NoZoom", output);
			}
			if(widget.ShowLocation)
			{
				AppendOption("ReadOnly", output);
			}
			if(output.Length() == 0)
			{
				output.Set("Unknown");
			}
		}
		private static void AppendOption(string option, TextBuilder output)
		{
			if(output.Length() > 0)
			{
				output.AppendChar(',');
			}
			output.Append(option);
		}
		/// <summary>
		/// "all" or "*" selects every page. Otherwise "first" and "last" become 0 and pageCount-1
		/// and the list is split on commas, so "first,last" with 5 pages gives pages 0 and 4.
		/// Out-of-range numbers are dropped, and an empty result falls back to page 0.
		/// </summary>
		private static void ParsePages(string value, int pageCount, SignatureAppearance widget)
		{
			string text = value.ToLower(CultureInfo.InvariantCulture);
			if(text.Equals("all") || text.Equals("*"))
			{
				widget.SelectPages(true);
				return;
			}
			widget.PageIndexes.Clear();
			text = text.Replace("first", "0");
			text = text.Replace("last", (pageCount - 1).ToString());
			LineReader reader = new LineReader();
			reader.SetTextAndDelimiters(text, ",");
			reader.SetTrim(true);
			TextBuilder token = new TextBuilder();
			while(reader.HasMoreTokens())
			{
				token.Set(reader.NextToken());
				int page = token.ToInt();
				if(page >= 0 && page < pageCount)
				{
					widget.PageIndexes.Add(page);
				}
			}
			if(widget.PageIndexes.Count == 0)
			{
				widget.PageIndexes.Add(0);
			}
		}
		/// <summary>
		/// Virtual so a subclass can change when automatic save mode writes. Here it returns
		/// isSigned.
		/// </summary>
		protected internal virtual bool IsSignatureRequired()
		{
			return isSigned;
		}
		/// <summary>
		/// The hooks below are called at fixed points of opening and closing. The empty ones do
		/// nothing here, so subclasses can add steps around loading and saving.
		/// </summary>
		protected internal virtual void PrepareSignatures()
		{
		}
		/// <summary>
		/// Collects signature information only when the document has signatures or signature
		/// fields. Otherwise the lists keep whatever they held before.
		/// </summary>
		protected internal virtual void LoadSignatures()
		{
			if(document.GetSignatureCount() > 0 || document.GetSignatureFieldCount() > 0)
			{
				CollectSignatures();
			}
		}
		protected internal virtual void FinishSignatures()
		{
		}
		protected internal virtual void CleanupSignatures()
		{
		}
		protected internal virtual void OnBeforeSave()
		{
		}
		protected internal virtual void OnAfterSave()
		{
		}
		/// <summary>
		/// Checks whether the issuer and serial match decryptionCertificate and reports each
		/// attempt through OnProcessSignature. Retry stays true by default, so the loop ends unless
		/// the hook clears retry after supplying a new certificate.
		/// </summary>
		public void AddValidationEntry(string issuer, string serial, string subject, string reserved)
		{
			bool[] retry = new bool[] { true };
			bool matched = RecipientMatcher.IsMatch(issuer, serial, decryptionCertificate);
			if(matched)
			{
				retry[0] = false;
				ProcessSignatureStep(issuer, serial, subject, matched, retry);
				return;
			}
			do
			{
				retry[0] = true;
				ProcessSignatureStep(issuer, serial, subject, matched, retry);
				matched = RecipientMatcher.IsMatch(issuer, serial, decryptionCertificate);
			}
			while(!(matched || retry[0]));
		}
		public virtual void AddValidationData(string issuer, string serial, string subject, byte[] data)
		{
		}
		public void AddChainEntry(int code, string message)
		{
			OnWarning(code, message);
		}
		public void SetChainStatus(int code, string message, string source)
		{
			OnError(code, message, source);
		}
		public void SetChainSource(string message)
		{
			OnMessage(message);
		}
		/// <summary>
		/// BuildChain and ValidateChain pass their arguments unchanged to the matching On* hooks.
		/// Results come back through the handled, result and detail arrays.
		/// </summary>
		public void BuildChain(byte[] data, string issuer, string serial, string subject, bool[] handled)
		{
			OnSignatureData(data, issuer, serial, subject, handled);
		}
		public void ValidateChain(byte[] data, string issuer, string serial, string subject, int[] result, int[] detail)
		{
			OnValidation(data, issuer, serial, subject, result, detail);
		}
		/// <summary>
		/// Filter name "Standard" gives a standard handler. The second name gives a public-key
		/// handler, only with allowLegacy, and the third name gives a signature handler. Other
		/// filter names fall back to the SubFilter, and 847 is thrown when that also fails.
		/// </summary>
		public SecurityHandler FindChainCertificate(string filterName, string subFilter, bool allowLegacy, bool preferModern)
		{
			SecurityHandler handler = null;
			if(CompareText("Standard", filterName) == 0)
			{
				handler = CreateStandardHandler();
			}
			else if(allowLegacy && CompareText("nsoftware.SecurePDF.Encrypt", filterName) == 0)
			{
				handler = CreatePublicKeyHandler();
			}
			else if(CompareText("nsoftware.SecurePDF", filterName) == 0)
			{
				handler = CreateSignatureHandler();
			}
			if(handler == null)
			{
				handler = CreateHandlerForSubFilter(subFilter, allowLegacy, preferModern);
				if(handler == null)
				{
					throw new EngineException(847, "Unsupported SubFilter " + subFilter + " with filter name " + filterName);
				}
			}
			return handler;
		}
		/// <summary>
		/// Resets and reconfigures the shared validator, then overrides its policy with
		/// GetEffectiveValidationPolicy, so the RA policies always validate with policy 1.
		/// </summary>
		public CertificateValidator GetValidationResult()
		{
			certificateValidator.ClearExtraCertificates();
			certificateValidator.ClearBlockedCertificates();
			certificateValidator.ClearTrustedCertificates();
			certificateValidator.ClearCrls();
			certificateValidator.ClearOcspResponses();
			ConfigureValidator(certificateValidator);
			certificateValidator.SetValidationPolicy(GetEffectiveValidationPolicy());
			return certificateValidator;
		}
		public void ResolveSignature(bool accepted, bool[] retry)
		{
			OnResolveSignature(accepted, retry);
		}
		public void CheckSignatureStatus(int index, bool[] verify, bool[] checkChain)
		{
			OnCheckStatus(index, verify, checkChain);
		}
		public void ProcessSignatureStep(string issuer, string serial, string subject, bool matched, bool[] retry)
		{
			OnProcessSignature(issuer, serial, subject, matched, retry);
		}
		/// <summary>
		/// Empty event hooks called by the forwarding methods above. Subclasses override them to
		/// receive events and, through the array arguments, send answers back.
		/// </summary>
		public virtual void OnValidation(byte[] data, string issuer, string serial, string subject, int[] result, int[] detail)
		{
		}
		public override void OnWarning(int code, string message)
		{
		}
		public virtual void OnSignatureCount(int pageCount, int signatureCount)
		{
		}
		public virtual void OnProcessSignature(string issuer, string serial, string subject, bool matched, bool[] retry)
		{
		}
		public virtual void OnResolveSignature(bool accepted, bool[] retry)
		{
		}
		public virtual void OnError(int code, string message, string source)
		{
		}
		public virtual void OnCheckStatus(int index, bool[] verify, bool[] checkChain)
		{
		}
		public virtual void OnSignatureResult(int index, int status, int chainStatus, int chainDetail)
		{
		}
		public virtual void OnMessage(string message)
		{
		}
		public virtual void OnSignatureData(byte[] data, string issuer, string serial, string subject, bool[] handled)
		{
		}
	}
}

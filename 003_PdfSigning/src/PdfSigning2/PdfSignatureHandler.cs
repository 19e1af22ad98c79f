/*
 * Reads and creates PKCS#7/CMS signatures and RFC 3161 document timestamps inside PDF signature
 * dictionaries. When an existing signature is loaded, OnSetKeyVersion puts its Contents into
 * SignatureEngine, picks CurrentProfile from the SubFilter, and gathers certificates, timestamps
 * and DSS data; IsValidUserKey then checks a computed digest against it. When signing,
 * GetPermissions estimates the space to reserve, the dictionary hooks write SubFilter and catalog
 * extensions, OnPasswordHash builds the CMS or timestamp token, and ApplyCryptFlags adds new
 * validation data to the DSS. The four RevocationInfoArchive members are shared state that
 * ValidateAndCollect fills and the size estimate, CMS builder and DSS writer read.
 */
namespace PdfSigning2
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Numerics;

    ///<summary>
    /// Security handler for PKCS#7/CMS based signatures and document timestamps.
    /// </summary> 
    [SuppressMessage("Microsoft.Maintainability", "CA1501", Justification="Required.")]
    [SuppressMessage("Microsoft.Maintainability", "CA1502", Justification="Required.")]
    internal class PdfSignatureHandler : PublicKeySecurityHandler, IDocumentLogger
    {
      #region Public Fields
      /// <summary>
      /// When true, a failed chain validation in ValidateAndCollect and a revocation error while
      /// adding TSA data to a document timestamp are reported through ReportStatus instead of being
      /// thrown. ClearExcludedObjects resets it to false.
      /// </summary>
      public bool LenientValidation;
      #endregion Public Fields
      
      #region Public enums
      /// <summary>
      /// Bit values that are OR-ed into ProfileFlags. Several of them are also used elsewhere in
      /// this class only for their numeric value (64 and 32 in the size estimates, 8 as an object
      /// type code, 1, 2 and 8 in the developer-extension mapping), so changing a value also
      /// changes those computations.
      /// </summary>
      public const int FlagSha256Digest = 1;
      public const int FlagIncludeAllCerts = 2;
      public const int FlagIncludeSignerChain = 4;
      public const int FlagIncludeRevocation = 8;
      public const int FlagEnableLtv = 16;
      public const int FlagPerItemOverhead = 32;
      public const int FlagSkipSignerLookup = 64;
      public const int FlagCompressValidationData = 128;
      public const int FlagPadesBaseline = 256;
      public const int FlagPdfAConformance = 512;
      /// <summary>
      /// Values for ValidationLevel. The code here tests only 0, which drops resolved certificates
      /// and counts only the signer certificate in the size estimate, and LevelFullChain, which
      /// adds every certificate in Certificates. ClearExcludedObjects sets level 1.
      /// </summary>
      public const int LevelNone= 0;
      public const int LevelDefault = 1;
      public const int LevelFullChain = 2;
      public const int LevelExtended = 3;
      public const int LevelMaximum = 4;
      #endregion Public enums
      
      #region Public properties.
      /// <summary>
      /// Set only by IsValidUserKey, which first resets it to casvUnknown and then maps the
      /// verification result to one status.
      /// </summary>
      public SignatureValidationStatus ValidationOutcome {get;set;}
      public bool UsesSha1Digest { get; set; }
      /// <summary>
      /// Selects one of three paths throughout the class: pastBasic, pastEnhanced or
      /// pastDocumentTimestamp. When reading it is derived from the SubFilter; when writing it
      /// decides which SubFilter is written and how the CMS is built.
      /// </summary>
      public TimestampArchiveType CurrentProfile { get; set; } = TimestampArchiveType.pastEnhanced;


      /// <summary>
      /// Combination of the Flag constants. It is reset to GetDefaultFlags (1 | 4 | 128 = 133) by
      /// ClearExcludedObjects.
      /// </summary>
      public int ProfileFlags { get; set; }
      
      /// <summary>
      /// Timestamp read from the TS stream of this signature's VRI entry by ReadDssValidationInfo;
      /// null when there is none.
      /// </summary>
      public TimeStampResponse SignatureTimestamp { get; set; }
      
      /// <summary>
      /// Extra validation data that is embedded in the CMS and written to the DSS together with the
      /// signer's own data; both the size estimate and CollectNewValidationInfo include it.
      /// </summary>
      public RevocationInfoArchive DocumentValidationInfo { get; set; } = new RevocationInfoArchive();

      /// <summary>
      /// Null until ReadDssValidationInfo finds a VRI entry for the loaded signature.
      /// ValidateAndCollect passes it to the validator as already-known revocation data, and
      /// AddKnownRevocationInfo accepts null.
      /// </summary>
      public RevocationInfoArchive DssValidationInfo { get; set; }
      
      public CmsMessageHandler SignatureEngine  { get; set; } = new CmsMessageHandler();

      /// <summary>
      /// Filled from the loaded CMS (Adobe revocation attribute, certificates, access locations)
      /// and, for document timestamps, from the TSA token; ValidateAndCollect passes its CRLs and
      /// OCSP responses to the validator.
      /// </summary>
      public RevocationInfoArchive ChainValidationInfo { get; set; } = new RevocationInfoArchive();

      /// <summary>
      /// Validation data for the signer and timestamp certificates, gathered by ValidateAndCollect.
      /// It is the default target when no archive is passed, and ApplyCryptFlags uses it to decide
      /// what goes into the VRI entry.
      /// </summary>
      private RevocationInfoArchive signerValidationInfo = new RevocationInfoArchive();

      // levels of revocation info reference
      public int ValidationLevel {get;set;}
      /// <summary>
      /// Puts the handler back to its default signing state; the constructor relies on it. The base
      /// class is reset first, then every archive, the CMS engine and the option properties.
      /// SetEventSink(this) follows Reset so that engine events still reach this handler.
      /// </summary>
      public override void ClearExcludedObjects()
      {
        base.ClearExcludedObjects();
        CurrentProfile = TimestampArchiveType.pastEnhanced;
        ValidationLevel = 1;
        ChainValidationInfo.Clear();
        DocumentValidationInfo.Clear();
        signerValidationInfo.Clear();
        signatureTimestamps.Clear();
        CollectValidationInfo = true;
        LenientValidation = false;
        SignatureEngine.Reset();
        SignatureEngine.SetEventSink(this);
        ValidationPolicyOid = "";
        ValidationBlob = PdfConstants.EmptyBytes;

        DocumentTimestamp.Reset();

        // Clears the old DSS archive before the reference is dropped, so the next
        // ReadDssValidationInfo creates a new one bound to the current EventSink.
        if (DssValidationInfo != null)
        {
          DssValidationInfo.Clear();
        }

        DssValidationInfo = null;
        tsaClient = null;
        tsaEnabled = false;
        TimestampPolicy = null;
        SignatureTimestamp = null;
        SignatureReason = "";
        SignatureLocation = "";
        PolicyName = null;
        CommitmentTypeList = "";
        ValidationOutcome = SignatureValidationStatus.casvUnknown;
        UsesSha1Digest = false;
        ProfileFlags = GetDefaultFlags();
        IncludeTsaValidation = false;
        KeepValidationInfo = false;
        LenientTimestamps = false;
        requestedFormat = SignatureFormat.None2;
        SignatureMode = 1;
      }

      /// <summary>
      /// Stays in step with tsaClient through SetTsaClient: true exactly when a client object is
      /// held.
      /// </summary>
      private bool tsaEnabled { get; set; }
     
      private RequestTransport tsaClient { get; set; }
      

      public bool IsTsaConfigured()
      {
        return tsaEnabled;
      }

      public RequestTransport GetTsaClient()
      {
        return tsaClient;
      }
      
      /// <summary>
      /// A null argument disables timestamping; any other client enables it, and CreateSignature
      /// then requests a token from it.
      /// </summary>
      public void SetTsaClient(RequestTransport a)
      {
        if (a == null)
        {
          tsaClient = null;
          tsaEnabled = false;
        }
        else
        {
          tsaClient = a;
          tsaEnabled = true;
        }
      }
      
      public bool IncludeTsaValidation { get; set; }
      public bool KeepValidationInfo { get; set; }
      
      public bool LenientTimestamps { get; set; }
      
      private SignatureFormat requestedFormat { get; set; }
      
      /// <summary>
      /// For CMS signatures (SignatureMode 1) returns the signer certificate found in the loaded
      /// CMS. If parsing fails, event 828 is reported and the base implementation's certificate is
      /// returned instead.
      /// </summary>
      public override Certificate2 GetFirstCertificate()
      {
        if (SignatureMode == 1)
        {
          try
          {
            return SignatureEngine.GetSignerCertificate();
          }
          catch (EngineException)
          {
            ReportEvent(828, "Failed to parse signer certificate from CMS.");
          }
        }
        
        return base.GetFirstCertificate();
      }
      
      /// <summary>
      /// The adbe.x509.rsa_sha1 SubFilter keeps the base class contents; every other SubFilter
      /// returns the current DER encoding of the CMS held by SignatureEngine.
      /// </summary>
      public override byte[] GetContents()
      {
        if (SubFilterName.Equals("adbe.x509.rsa_sha1"))
        {
          return base.GetContents();
        }
        
        return SignatureEngine.GetEncoded();
      }
      #endregion Public properties.
      
      #region Constructors.
      /// <summary>
      /// Base argument 6 is passed unchanged. ClearExcludedObjects then sets every default,
      /// including the event sink on the CMS engine.
      /// </summary>
      public PdfSignatureHandler() :
        base(6)
      {
        ClearExcludedObjects();
      }
      
      /// <summary>
      /// Passes the sink on to the three archives that always exist, so their log output reaches
      /// it. The CMS engine is pointed at this handler, whose Log methods forward to the sink.
      /// </summary>
      public override void SetEventSink(IChainValidator a)
      {
        base.SetEventSink(a);
        ChainValidationInfo.SetLogger(a);
        DocumentValidationInfo.SetLogger(a);
        signerValidationInfo.SetLogger(a);
        SignatureEngine.SetEventSink(this);
      }
      #endregion Constructors.
      
      /// <summary>
      /// IDocumentLogger callbacks from CmsMessageHandler end up here; each one forwards to
      /// EventSink and does nothing when no sink is set.
      /// </summary>
      public void LogEntry(int a, string b)
      {
        if (EventSink != null)
        {
          EventSink.AddChainEntry(a, b);
        }
      }
      
      public void LogDetails(string a, string b, string c, string d)
      {
        if (EventSink != null)
        {
          EventSink.AddValidationEntry(a, b, c, d);
        }
      }

      public void LogBinaryDetails(string a, string b, string c, byte[] d)
      {
        if (EventSink != null)
        {
          EventSink.AddValidationData(a, b, c, d);
        }
      }
      
      public int GetTimestampCount()
      {
        return signatureTimestamps.Count;
      }
      
      public void SetRequestedFormat(SignatureFormat a)
      {
        requestedFormat = a;
      }
      
      public SignatureFormat GetRequestedFormat()
      {
        return requestedFormat;
      }
    
      /// <summary>
      /// False when the DSS supplied no TS timestamp or the CMS has no signer. Otherwise the engine
      /// checks the timestamp against the signature.
      /// </summary>
      public bool HasValidSignatureTimestamp()
      {
        if (SignatureTimestamp == null || SignatureEngine.GetSignerCount() < 1)
        {
          return false;
        }
        
        return SignatureEngine.VerifyTimestampDigest(SignatureTimestamp);
      }
      
      /// <summary>
      /// a[0] reports whether a DSS was written. The object table is written first, then the
      /// DSS/VRI data for this signature is read again and the signer data is gathered again. Only
      /// items not yet in the document or the CMS go into newInfo, and WriteDss adds them, using
      /// signerValidationInfo to decide which items also get VRI references.
      /// </summary>
      public override void ApplyCryptFlags(bool[] a)
      {
        Document3 = Document.Document;
        a[0] = false;
        
        Document.WriteObjectTable();
        ReadDssValidationInfo();
        if (CollectValidationInfo)
        {
          CollectSignerValidationInfo(Options);
        }

        RevocationInfoArchive newInfo = new RevocationInfoArchive();
        newInfo.SetLogger(EventSink);
        CollectNewValidationInfo(newInfo);
        
        if (WriteDss(newInfo, signerValidationInfo))
        {
          a[0] = true;
        }
      }
      
      /// <summary>
      /// Estimates how many bytes to reserve for the signature contents. Document timestamps
      /// reserve 8192, or 20480 with TSA validation data. Plain PKCS#7 reserves 16384, or 32764
      /// with the signer chain. CAdES and basic signatures add up revocation data, certificates,
      /// issuer, serial, key and TSA allowances.
      /// </summary>
      public override int GetPermissions()
      {
        int size;
        bool includeSignerChain = (ProfileFlags & FlagIncludeSignerChain) != 0;
        bool includeRevocation = (ProfileFlags & FlagIncludeRevocation) != 0;
        
        if (CurrentProfile == TimestampArchiveType.pastDocumentTimestamp)
        {
          size = 8192;
          if (IncludeTsaValidation)
          {
            size += 12288;
          }
          
          return size;
        }
        
        if (requestedFormat == SignatureFormat.Pkcs7)
        {
          size = 16384;
          if (includeSignerChain)
          {
            size += 16380;
          }
          
          return size;
        }
        
        // Side effect: signerValidationInfo is rebuilt here, and CreateSignature can reuse it
        // later when KeepValidationInfo is true.
        signerValidationInfo.Clear();
        
        if (CollectValidationInfo)
        {
          CollectSignerValidationInfo(Options);
        }
        
        size = 192;
        // The enhanced profile follows the revocation and signer-chain flags. The basic profile
        // always counts only the Adobe-attribute copy (false, true).
        if (CurrentProfile == TimestampArchiveType.pastEnhanced)
        {
          size += EstimateRevocationSize(signerValidationInfo, includeRevocation, includeSignerChain);
          size += EstimateRevocationSize(DocumentValidationInfo, includeRevocation, includeSignerChain);
        }
        else if (CurrentProfile == TimestampArchiveType.pastBasic)
        {
          size += EstimateRevocationSize(signerValidationInfo, false, true);
          size += EstimateRevocationSize(DocumentValidationInfo, false, true);
        }
        
        int chainSize = EstimateCertificateChainSize();
        size += chainSize;
        
        // Adds 64, the numeric value of FlagSkipSignerLookup, as a fixed allowance.
        size += FlagSkipSignerLookup;
        
        // The signer certificate is parsed from DER so that its issuer name can be encoded and
        // measured. The issuer length plus 24 is counted here and counted again on the 420-byte
        // line.
        Certificate4 certificate = new Certificate4();
        AsnParser parser = new AsnParser(Options.GetDerBytes());
        certificate.ReadFrom(parser);
        AsnBuilder builder = new AsnBuilder();
        certificate.TbsCertificate.Issuer.WriteTo(builder);
        int issuerSize = builder.ToBytes().Length + 24;
        size += issuerSize;
        // Serial number length plus 16 (the value of FlagEnableLtv). For key algorithm 1 the
        // signature size is bits/8 + 1; a 2048-bit key gives 257 + 16 + 24 = 297. Any other
        // algorithm gets a fixed 3072.
        size += certificate.TbsCertificate.SerialNumber.Length + FlagEnableLtv;
        if (Options.GetKeyAlgorithmId() == 1)
        {
          int keySize = Options.GetKeySizeInBits() / 8 + 1;
          size += keySize + FlagEnableLtv;
          size += 24;
        }
        else
        {
          size += 2048 + 1024;
        }
        
        size += 420 + issuerSize;
        // A TSA token adds 8192 and its validation data another 16384. The PDF/A check runs only
        // inside this branch and throws 865 when the total passes 32764.
        if (tsaEnabled)
        {
          size += 8192;
          if (IncludeTsaValidation)
          {
            size += 16384;
          }
          
          if ((FlagPdfAConformance & ProfileFlags) != 0 && size > 32764)
          {
            throw new EngineException(865, "The signing chain is too large to preserve the PDF/A property.");
          }
        }
        
        return size;
      }
      
      /// <summary>
      /// Returns the fixed Filter name that the base class writes for new signatures.
      /// </summary>
      protected internal override string DefaultFilterName()
      {
        return "nsoftware.SecurePDF";
      }
      
      /// <summary>
      /// Always throws 890, so a timestamp is never added to an existing signature through this
      /// path.
      /// </summary>
      public override void FinalizeKeyBuffer(ByteBuffer a)
      {
        throw new EngineException(890, "Add timestamp to existing signature is not supported yet.");
      }
     
      /// <summary>
      /// Only the basic and enhanced profiles defer to the base class. For document timestamps all
      /// three builders are emptied and false is returned.
      /// </summary>
      public override bool CheckRecipientSet(TextBuilder a, TextBuilder b, TextBuilder c)
      {
        if (CurrentProfile == TimestampArchiveType.pastBasic || CurrentProfile == TimestampArchiveType.pastEnhanced)
        {
          return base.CheckRecipientSet(a, b, c);
        }
        
        a.ClearText();
        b.ClearText();
        c.ClearText();
        return false;
      }
      
      /// <summary>
      /// Loads an existing signature dictionary. The CMS in Contents is parsed before the SubFilter
      /// is examined, and ReadDssValidationInfo depends on that because the VRI key is computed
      /// from the encoded CMS. An unsupported SubFilter throws 847. Document timestamps get HashId
      /// from the timestamp itself, while the other profiles take it from the CMS digest algorithm.
      /// </summary>
      public override void OnSetKeyVersion(PdfDictionary a, int b)
      {
        base.OnSetKeyVersion(a, b);
        ClearTimestamps();
        ChainValidationInfo.Clear();

        ByteBuffer contents = new ByteBuffer();
        a.GetBytesInto("Contents", true, contents);
        SignatureEngine.Load(contents.ToByteArray());

        // For both pkcs7 SubFilters, allowSha256 is true only for the detached one, and
        // certificates, Adobe revocation data and timestamps are read at once. These signatures
        // end up as pastBasic, so the later non-basic block skips them.
        if (SubFilterName.Equals("adbe.pkcs7.detached") || SubFilterName.Equals("adbe.pkcs7.sha1"))
        {
          allowSha256 = SubFilterName.Equals("adbe.pkcs7.detached");
          
          SignatureMode = 1;
          HashId = SignatureEngine.GetDigestAlgorithmId();
          SignatureEngine.GetAllCertificates(Certificates);
          SignatureEngine.ReadAdobeRevocationInfo(ChainValidationInfo);
          SignatureEngine.GetSignatureTimestamps(signatureTimestamps);
          Options = SignatureEngine.GetSignerCertificate(); //find the right cert in Contents.
        }

        if (SubFilterName.Equals("adbe.pkcs7.detached"))
        {
          CurrentProfile = TimestampArchiveType.pastBasic;
          UsesSha1Digest = false;
        }
        else if (SubFilterName.Equals("adbe.pkcs7.sha1"))
        {
          CurrentProfile = TimestampArchiveType.pastBasic;
          UsesSha1Digest = true;
        }
        else if (SubFilterName.Equals("ETSI.CAdES.detached") || SubFilterName.Equals("PBAD.PAdES"))
        {
          CurrentProfile = TimestampArchiveType.pastEnhanced;
        }
        else if (SubFilterName.Equals("ETSI.RFC3161"))
        {
          CurrentProfile = TimestampArchiveType.pastDocumentTimestamp;
          ParseDocumentTimestamp();
        }
        else
        {
          throw new EngineException(847, "Unsupported security handler SubFilter: " + SubFilterName);
        }

        ReadDssValidationInfo();
        
        if (CurrentProfile != TimestampArchiveType.pastDocumentTimestamp)
        {
          HashId = SignatureEngine.GetDigestAlgorithmId();
        }
        
        // CAdES, PAdES and document timestamps read certificates and timestamps here and also copy
        // the CMS data into ChainValidationInfo.
        if (CurrentProfile != TimestampArchiveType.pastBasic)
        {
          SignatureEngine.GetAllCertificates(Certificates);
          SignatureEngine.GetSignatureTimestamps(signatureTimestamps);
          SignatureEngine.ReadAdobeRevocationInfo(ChainValidationInfo);
          LoadChainValidationInfo();
          Options = SignatureEngine.GetSignerCertificate(); //find the right cert in Contents.
        }
      }
      
      /// <summary>
      /// Writes SubFilter and, for document timestamps, Type=DocTimeStamp, passing true to SetName.
      /// DeveloperExtensionLevel is mapped as follows: 1 gives ESIC 1.7 level 2, 2 gives ADBE 1.7
      /// level 8, 3 gives ADBE level 8 only when no ADBE entry exists yet, and 4 gives both. Any
      /// other nonzero value creates only the empty Extensions dictionary.
      /// </summary>
      public override void OnReadDictionary(PdfDictionary a)
      {
        string subFilter;
        if (CurrentProfile == TimestampArchiveType.pastBasic)
        {
          subFilter = "adbe.pkcs7.detached";
        }
        else if (CurrentProfile == TimestampArchiveType.pastEnhanced)
        {
          if ((FlagPadesBaseline & ProfileFlags) == FlagPadesBaseline)
          {
            subFilter = "PBAD.PAdES";
          }
          else
          {
            subFilter = "ETSI.CAdES.detached";
          }
        }
        else if (CurrentProfile == TimestampArchiveType.pastDocumentTimestamp)
        {
          subFilter = "ETSI.RFC3161";
          a.SetName("Type", "DocTimeStamp", true);
        }
        else
        {
          subFilter = "UNKNOWN";
        }
        
        a.SetName("SubFilter", subFilter, true);
        
        if (DeveloperExtensionLevel != 0)
        {
          PdfDictionary catalog = Document.GetCatalog();
          PdfDictionary extensions = catalog.GetDictionary("Extensions", false);
          
          // When Extensions has to be created, the indirect object that holds the catalog has its
          // reference count raised (type 8 test) so that the changed catalog is written out.
          if (extensions == null)
          {
            extensions = PdfDictionary.Create(Document3);
            extensions.SetAutoRebuild(true);
            catalog.AddEntry("Extensions", extensions);
            
            if (PdfObject.IsType(catalog.Parent, 8))
            {
              ((PdfIndirectObject)catalog.Parent).IncrementRefCount();
            }
          }
          
          int esicLevel = 2;
          
          if (DeveloperExtensionLevel == FlagSha256Digest)
          {
            SetDeveloperExtension(extensions, "ESIC", "1.7", esicLevel, false);
          }
          else if (DeveloperExtensionLevel == FlagIncludeAllCerts)
          {
            SetDeveloperExtension(extensions, "ADBE", "1.7", FlagIncludeRevocation, false);
          }
          else if (DeveloperExtensionLevel == 3)
          {
            SetDeveloperExtension(extensions, "ADBE", "1.7", FlagIncludeRevocation, true);
          }
          else if (DeveloperExtensionLevel == 4) //ESIC_1.7:2 and ADBE_1.7:8(!cover)
          {
            SetDeveloperExtension(extensions, "ESIC", "1.7", esicLevel, false);
            SetDeveloperExtension(extensions, "ADBE", "1.7", FlagIncludeRevocation, true);
          }
        }
      }
      
      /// <summary>
      /// Runs the same mapping as OnReadDictionary with false passed to SetName. For pastBasic with
      /// a CMS signature, the SubFilter depends on allowSha256: adbe.pkcs7.detached when it is set,
      /// adbe.pkcs7.sha1 otherwise. Non-CMS basic signatures are handled by the base class. The
      /// basic case returns before any extension handling.
      /// </summary>
      public override void OnFinalizeDictionary(PdfDictionary a)
      {
        string subFilter;
        if (CurrentProfile == TimestampArchiveType.pastBasic)
        {
          if (SignatureMode == 1)
          {
            if (allowSha256 == true)
            {
              subFilter = "adbe.pkcs7.detached";
            }
            else
            {
              subFilter = "adbe.pkcs7.sha1";
            }
            
            a.SetName("SubFilter", subFilter, false);
          }
          else
          {
            base.OnFinalizeDictionary(a);
          }
          
          return;
        }
        
        if (CurrentProfile == TimestampArchiveType.pastEnhanced)
        {
          if ((FlagPadesBaseline & ProfileFlags) != 0)
          {
            subFilter = "PBAD.PAdES";
          }
          else
          {
            subFilter = "ETSI.CAdES.detached";
          }
        }
        else if (CurrentProfile == TimestampArchiveType.pastDocumentTimestamp)
        {
          subFilter = "ETSI.RFC3161";
          a.SetName("Type", "DocTimeStamp", false);
        }
        else
        {
          subFilter = "UNKNOWN";
        }
        
        a.SetName("SubFilter", subFilter, false);
        
        if (DeveloperExtensionLevel != 0)
        {
          PdfDictionary catalog = Document.GetCatalog();
          PdfDictionary extensions = catalog.GetDictionary("Extensions", false);
          
          if (extensions == null)
          {
            extensions = PdfDictionary.Create(Document3);
            extensions.SetAutoRebuild(true);
            catalog.AddEntry("Extensions", extensions);
            
            if (PdfObject.IsType(catalog.Parent, 8))
            {
              ((PdfIndirectObject)catalog.Parent).IncrementRefCount();
            }
          }
          
          int esicLevel = 2;
          
          if (DeveloperExtensionLevel == FlagSha256Digest)
          {
            SetDeveloperExtension(extensions, "ESIC", "1.7", esicLevel, false);
          }
          else if (DeveloperExtensionLevel == FlagIncludeAllCerts)
          {
            SetDeveloperExtension(extensions, "ADBE", "1.7", FlagIncludeRevocation, false);
          }
          else if (DeveloperExtensionLevel == 3)
          {
            SetDeveloperExtension(extensions, "ADBE", "1.7", FlagIncludeRevocation, true);
          }
          else if (DeveloperExtensionLevel == 4)
          {
            SetDeveloperExtension(extensions, "ESIC", "1.7", esicLevel, false);
            SetDeveloperExtension(extensions, "ADBE", "1.7", FlagIncludeRevocation, true);
          }
        }
      }
      
      /// <summary>
      /// After the base class has read the dictionary, anything other than a CMS signature
      /// (SignatureMode 1) is rejected with 875.
      /// </summary>
      public override void OnAfterRead(PdfDocument a)
      {
        base.OnAfterRead(a);
        if (SignatureMode != 1)
        {
          throw new EngineException(875, "Bad signature type (only PKCS#7/CMS signatures are supported by this handler).");
        }
      }
      
      /// <summary>
      /// Document-level archive held by the document. CollectNewValidationInfo and
      /// ValidateAndCollect use it to find data the file already has. Returns null when no document
      /// is attached.
      /// </summary>
      public RevocationInfoArchive GetDocumentValidationInfo()
      {
        if (Document != null)
        {
          return Document.ObjectTable;
        }
        return null;
      }
      
      /// <summary>
      /// Signing entry point: a is the document digest and b receives the bytes for Contents.
      /// </summary>
      public override void OnPasswordHash(byte[] a, ByteBuffer b)
      {
        CreateSignature(a, b);
      }
      
      /// <summary>
      /// Checks digest a against the loaded signature. For a document timestamp it is valid only
      /// when parsing left no error and the message imprint equals a byte for byte. For CMS, the
      /// enhanced profile first requires a signer certificate and a matching signing-certificate
      /// attribute unless FlagSkipSignerLookup is set. The CMS digest check is skipped for
      /// adbe.pkcs7.sha1 signatures.
      /// </summary>
      public override bool IsValidUserKey(byte[] a)
      {
        ValidationOutcome = SignatureValidationStatus.casvUnknown;

        if (CurrentProfile == TimestampArchiveType.pastDocumentTimestamp)
        {
          byte[] imprint = DocumentTimestamp.GetMessageImprint();
          string errorMessage = DocumentTimestamp.GetErrorMessage();
          
          if (errorMessage.Length == 0 && StringHelper.BytesMatch(a, imprint))
          {
            ValidationOutcome = SignatureValidationStatus.casvValid;
          }
          else
          {
            ValidationOutcome = SignatureValidationStatus.casvSignatureCorrupted;
            if (errorMessage.Length > 0)
            {
              ReportEvent(816, errorMessage);
            }
            
            return false;
          }
        }
        else
        {
          byte[] signature = SignatureEngine.GetEncoded();
          bool checkDigest;
          
          if (CurrentProfile == TimestampArchiveType.pastEnhanced && (FlagSkipSignerLookup & ProfileFlags) == 0)
          {
            Certificate2 signer = SignatureEngine.GetSignerCertificate();
            
            if (signer == null)
            {
              ValidationOutcome = SignatureValidationStatus.casvSignerNotFound;
              ReportEvent(843, "Cannot find CMS signer certificate.");
              return false;
            }
            
            if (SignatureEngine.ValidateSigningCertificate(signer) == false)
            {
              ValidationOutcome = SignatureValidationStatus.casvSignerNotFound;
              ReportEvent(829, "Bad signing certificate attribute.");
              return false;
            }
          }
          
          checkDigest = !UsesSha1Digest;
          
          try
          {
            SignatureEngine.VerifyCmsSignature(a, signature, checkDigest, false, false);
            ValidationOutcome = SignatureValidationStatus.casvValid;
          }
          catch (EngineException error)
          {
            string details = EngineException.TextOf(error);
            details = details + "\nSignature:" + StringHelper.ToHexText(signature);
            details = details + "\nHash:" + StringHelper.ToHexText(a);
            ReportEvent(816, details);
            
            int errorCode = error.GetCode();
            
            if (errorCode == 10196)
            {
              ValidationOutcome = SignatureValidationStatus.casvSignatureCorrupted;
            }
            else if (errorCode == 10201)
            {
              ValidationOutcome = SignatureValidationStatus.casvSignerNotFound;
            }
            else
            {
              ValidationOutcome = SignatureValidationStatus.casvFailure;
            }
            
            return false;
          }
        }
        
        ValidationOutcome = SignatureValidationStatus.casvValid;
        return true;
      }
      
      /// <summary>
      /// Copies every CMS certificate into ChainValidationInfo.OtherData, then the revocation
      /// access locations and certificate values, so that ValidateAndCollect can find them later.
      /// </summary>
      private void LoadChainValidationInfo()
      {
        SignatureEngine.GetAllCertificates(ChainValidationInfo.OtherData);
        SignatureEngine.CopyRevocationAccessLocations(ChainValidationInfo);
        SignatureEngine.ReadCertificateValues(ChainValidationInfo);
      }
      
      /// <summary>
      /// With e true an existing entry is left as it is (level 3 keeps an existing ADBE entry).
      /// Otherwise BaseVersion and ExtensionLevel are written into the existing entry or a new one.
      /// The dictionary is added to a only when it was created here.
      /// </summary>
      private static void SetDeveloperExtension(PdfDictionary a, string b, string c, int d, bool e)
      {
        PdfDictionary extension = a.GetDictionary(b, false);
        if (extension != null & e == true)
        {
          return;
        }
        
        bool created = false;
        
        if (extension == null)
        {
          extension = PdfDictionary.Create(a.Document);
          extension.SetAutoRebuild(true);
          created = true;
        }
        
        extension.SetName("BaseVersion", c, true);
        extension.SetInteger("ExtensionLevel", d, true);
        
        if (created)
        {
          a.AddEntry(b, extension);
        }
      }

      /// <summary>
      /// 0 writes no catalog extensions. The values 1 to 4 are mapped in OnReadDictionary and
      /// OnFinalizeDictionary.
      /// </summary>
      public int DeveloperExtensionLevel {get;set;}

      public bool CollectValidationInfo { get; set; } = true;

      /// <summary>
      /// A non-empty value is parsed as a date by ValidateAndCollect and used as the validation
      /// time; an empty value means the current time.
      /// </summary>
      public string ValidationPolicyOid { get; set; } = "";

      /// <summary>
      /// Timestamps taken from the loaded CMS. CollectSignerValidationInfo validates each one's
      /// certificate.
      /// </summary>
      private System.Collections.Generic.List<TimeStampResponse> signatureTimestamps = new System.Collections.Generic.List<TimeStampResponse>();

      /// <summary>
      /// Parsed from Contents when the SubFilter is ETSI.RFC3161. Its message imprint is what
      /// IsValidUserKey compares.
      /// </summary>
      public TimeStampResponse DocumentTimestamp { get; set; } = new TimeStampResponse();

      public string SignatureReason {get;set;} = "";

      public string SignatureLocation { get; set; } = "";

      /// <summary>
      /// Passed to AddSignature together with reason and location. Any non-empty value here stops
      /// the policy identifier from being added.
      /// </summary>
      public byte[] ValidationBlob { get; set; } = PdfConstants.EmptyBytes;

      public string PolicyName {get;set;}

      /// <summary>
      /// Comma-separated list. AddSignedAttributes processes it only when it is longer than one
      /// character.
      /// </summary>
      public string CommitmentTypeList { get; set; } = "";

      /// <summary>
      /// Time from the VRI TU entry. ReadDssValidationInfo sets it only when the VRI entry has no
      /// TS stream.
      /// </summary>
      public DateTimeValue TimestampPolicy { get; set; }

      /// <summary>
      /// A fresh TSA nonce is set before either path runs. For signatures, PKCS#7 output only
      /// updates the document digest and leaves b empty; any other format builds a new CMS from
      /// digest a. For document timestamps, the TSA token itself becomes Contents, optionally with
      /// TSA revocation data embedded into it.
      /// </summary>
      private void CreateSignature(byte[] a, ByteBuffer b)
      {
        if (tsaEnabled)
        {
          tsaClient.SetNonce(CryptoProvider.NextRandomInt());
        }

        if (CurrentProfile != TimestampArchiveType.pastDocumentTimestamp)
        {
          if (requestedFormat == SignatureFormat.Pkcs7)
          {
            Document.UpdateDigest(a);
            b.ResetLength();
            return;
          }

          CmsMessageHandler generator = new CmsMessageHandler();
          generator.SetEventSink(this);
          generator.SetCertificateStore(Document);

          // The gathered signer data is reused only when it is non-empty and KeepValidationInfo is
          // set; otherwise it is gathered again so that it matches Options.
          if (signerValidationInfo.IsEmpty() || KeepValidationInfo == false)
          {
            signerValidationInfo.Clear();
          
            if (CollectValidationInfo)
            {
              CollectSignerValidationInfo(Options);
            }
          }

          // The enhanced profile embeds certificates, plus revocation values when
          // FlagIncludeRevocation is set, and adds the Adobe attribute only with
          // FlagIncludeSignerChain. The basic profile always uses the Adobe attribute when there
          // is revocation data.
          if (CurrentProfile == TimestampArchiveType.pastEnhanced)
          {
            AddRevocationValues(signerValidationInfo, generator);
            AddRevocationValues(DocumentValidationInfo, generator);
            
            if ((ProfileFlags & FlagIncludeSignerChain) != 0)
            {
              AddAdobeRevocationInfo(signerValidationInfo, DocumentValidationInfo, generator);
            }
          }
          else if (CurrentProfile == TimestampArchiveType.pastBasic)
          {
            AddAdobeRevocationInfo(signerValidationInfo, DocumentValidationInfo, generator);
          }

          if (CurrentProfile == TimestampArchiveType.pastEnhanced)
          {
            AddSignedAttributes(generator);
          }

          string hashName = PdfHelper.HashAlgorithmName(HashId);

          // Level 0 empties the generator's resolved certificates; level 2 adds every certificate
          // in Certificates. Other levels leave the generator's defaults.
          if (ValidationLevel == 0)
          {
            generator.GetResolvedCertificates().Clear();
          }
          else if (ValidationLevel == LevelFullChain)
          {
            generator.AddCertificates(Certificates);
          }
          
          
          byte[] signedData = generator.GenerateSignedContent(a, allowSha256, Options, hashName, IsAuthorized);
          // Timestamps are requested only for format None2. The CMS is encoded again after the
          // attempt, so signedData contains the token whenever it was added; when
          // LenientTimestamps absorbed an error, the result has no token.
          if (requestedFormat == SignatureFormat.None2 && tsaEnabled)
          {
            try
            {
              generator.AddSignatureTimestamp(tsaClient);

              // TSA certificates and revocation data are embedded into the CMS and merged into
              // signerValidationInfo, so that ApplyCryptFlags also writes them to the DSS.
              if (CollectValidationInfo && IncludeTsaValidation)
              {
                TimeStampResponse timestamp = new TimeStampResponse();
                timestamp.ParseResponse(tsaClient.GetTimestampToken());
                
                RevocationInfoArchive timestampInfo = new RevocationInfoArchive();
                timestampInfo.SetLogger(EventSink);
                ValidateAndCollect(timestamp.GetCertificate(), timestamp.GetCertificates(), timestampInfo);
                AddRevocationValues(timestampInfo, generator);
                signerValidationInfo.MergeFrom(timestampInfo, false);
              }
              
            }
            catch (EngineException timestampError)
            {
              if (!LenientTimestamps)
              {
                throw timestampError;
              }
            }
            signedData = generator.EncodeSignedData();
          }

          b.AssignBytes(signedData);
        }
        else
        {
          // Document timestamps need a TSA; without one 891 is thrown. TSA failures are wrapped as
          // 862 with the original text.
          if (tsaEnabled == false)
          {
            throw new EngineException(891, "TSP client not enabled.");
          }
          tsaClient.SetHashAlgorithm(PdfHelper.HashAlgorithmName(HashId));
          byte[] token;

          try
          {
            tsaClient.WriteBody(a, true);
          }
          catch (EngineException error)
          {
            throw new EngineException(862, "Cannot create timestamp. " + EngineException.TextOf(error));
          }
          token = tsaClient.GetTimestampToken();

          // The token is loaded as CMS to reach the TSA signer certificate. When validation yields
          // new data, it is embedded and the token is encoded again. Errors are ignored, with a
          // status report, when either lenient flag is set.
          if (CollectValidationInfo && IncludeTsaValidation)
          {
            try
            {
              CmsMessageHandler processor = new CmsMessageHandler();
              processor.SetEventSink(this);
              processor.Load(token);
              
              if (processor.GetSignerCount() > 0)
              {
                Certificate2 tsaCertificate = processor.GetSignerCertificate();
                if (tsaCertificate != null)
                {
                  RevocationInfoArchive tsaInfo = new RevocationInfoArchive();
                  tsaInfo.SetLogger(EventSink);

                  processor.ReadCertificateValues(ChainValidationInfo);
                  processor.CopyRevocationAccessLocations(ChainValidationInfo);

                  ValidateAndCollect(tsaCertificate, null, tsaInfo);
                  if (!tsaInfo.IsEmpty())
                  {
                    AddRevocationValues(tsaInfo, processor);
                    token = processor.EncodeSignedData();
                    signerValidationInfo.MergeFrom(tsaInfo, false);
                  }
                }
              }
            }
            catch (EngineException revocationError)
            {
              if (LenientTimestamps || LenientValidation)
              {
                string message = "Ignore TSP revocation error: " + EngineException.TextOf(revocationError);
                ReportStatus(1, message, "");
              } else
              {
                throw revocationError;
              }
            }
          }

          b.AssignBytes(token);
        }
      }
      
      /// <summary>
      /// Adds the signing-certificate attribute, using the SHA-256 form when flag 1 is set, and
      /// forces the name SHA256 when HashId is 23. Reason, location or blob take priority: a policy
      /// identifier is added only when all three are empty and PolicyName is set.
      /// </summary>
      private void AddSignedAttributes(CmsMessageHandler a)
      {
        bool useSha256 = (FlagSha256Digest & ProfileFlags) != 0;
        string hashName = PdfHelper.HashAlgorithmName(HashId);
        
        if (useSha256 && HashId == 23)
        {
          hashName = "SHA256";
        }
        
        a.AddSigningCertificate(useSha256, Options, hashName);
        
        if (SignatureReason.Length > 0 || SignatureLocation.Length > 0 || ValidationBlob.Length != 0)
        {
          a.AddSignature(SignatureReason, SignatureLocation, ValidationBlob, "", "");
        }
        else if (PolicyName != null)
        {
          AddPolicyIdentifier(a);
        }
        
        if (CommitmentTypeList.Length > 1)
        {
          AddCommitmentTypes(a);
        }
      }
      
      /// <summary>
      /// Tokens are trimmed and compared case-sensitively with six known names, each of which only
      /// sets its flag, so duplicates change nothing. Any other token is passed through as given.
      /// For example, "ProofOfOrigin, 1.2.3" sets proofOfOrigin and otherTypes becomes ["1.2.3"].
      /// </summary>
      private void AddCommitmentTypes(CmsMessageHandler a)
      {
        bool proofOfOrigin = false;
        bool proofOfReceipt = false;
        bool proofOfDelivery = false;
        bool proofOfSender = false;
        bool proofOfApproval = false;
        bool proofOfCreation = false;
        
        System.Collections.Generic.List<string> otherTypes = new System.Collections.Generic.List<string>();
        LineReader tokenizer = new LineReader();
        tokenizer.SetTextAndDelimiters(CommitmentTypeList, ",");
        tokenizer.SetSkipEmptyTokens(true);
        
        while (tokenizer.HasMoreTokens())
        {
          string commitmentType = tokenizer.NextToken();
          commitmentType = commitmentType.Trim();
          
          if (commitmentType.Equals("ProofOfOrigin"))
          {
            proofOfOrigin = true;
          }
          else if (commitmentType.Equals("ProofOfReceipt"))
          {
            proofOfReceipt = true;
          }
          else if (commitmentType.Equals("ProofOfDelivery"))
          {
            proofOfDelivery = true;
          }
          else if (commitmentType.Equals("ProofOfSender"))
          {
            proofOfSender = true;
          }
          else if (commitmentType.Equals("ProofOfApproval"))
          {
            proofOfApproval = true;
          }
          else if (commitmentType.Equals("ProofOfCreation"))
          {
            proofOfCreation = true;
          }
          else
          {
            otherTypes.Add(commitmentType);
          }
        }
        
        a.ConfigureValidation(proofOfOrigin, proofOfReceipt, proofOfDelivery, proofOfSender, proofOfApproval, proofOfCreation, otherTypes);
      }
      
      /// <summary>
      /// Clears the signer archive, then validates in turn the given certificate, the certificate
      /// of each CMS timestamp, the CMS signer and the DSS timestamp certificate. Each result is
      /// merged without duplicates, and a validation failure propagates unless LenientValidation is
      /// set.
      /// </summary>
      private void CollectSignerValidationInfo(Certificate2 a)
      {
        signerValidationInfo.Clear();
        if (a != null)
        {
          ValidateAndCollect(a, null, signerValidationInfo);
        }
        
        for (int index = 0; index < signatureTimestamps.Count; index++)
        {
          Certificate2 timestampCertificate = signatureTimestamps[index].GetCertificate();
          if (timestampCertificate != null)
          {
            ValidateAndCollect(timestampCertificate, null, signerValidationInfo);
          }
        }
        
        Certificate2 signer = SignatureEngine.GetSignerOrNull();
        if (signer != null)
        {
          ValidateAndCollect(signer, null, signerValidationInfo);
        }
        
        if (SignatureTimestamp != null)
        {
          Certificate2 timestampSigner = SignatureTimestamp.GetCertificate();
          if (timestampSigner != null)
          {
            ValidateAndCollect(timestampSigner, null, signerValidationInfo);
          }
        }
      }

      /// <summary>
      /// Certificates are always added to the CMS; CRLs and OCSP responses only when
      /// FlagIncludeRevocation is set.
      /// </summary>
      private void AddRevocationValues(RevocationInfoArchive a, CmsMessageHandler b)
      {
        b.AddCertificates(a.OtherData);
        if ((ProfileFlags & FlagIncludeRevocation) != 0)
        {
          b.LoadCertificatesAndCrls(a);
        }
      }

      /// <summary>
      /// Writes one combined revocation attribute with the CRLs and OCSP data of both archives, and
      /// only when either archive holds at least one such item; certificates are not part of it.
      /// </summary>
      private void AddAdobeRevocationInfo(RevocationInfoArchive a, RevocationInfoArchive b, CmsMessageHandler c)
      {
        if (a.CrlCount() > 0 || a.OcspCount() > 0 || a.OtherRevInfoCount() > 0 ||
            b.CrlCount() > 0 || b.OcspCount() > 0 || b.OtherRevInfoCount() > 0)
        {
          OcspMessage revocationData = new OcspMessage();
          CmsMessageHandler.CopyStoreContents(a, revocationData);
          CmsMessageHandler.CopyStoreContents(b, revocationData);
          c.WriteRevocationInfo(revocationData);
        }
      }
      
      /// <summary>
      /// The validator comes from EventSink, so a sink has to be set. It receives as extra
      /// certificates the handler's Certificates, the signer Options and list b, and as known
      /// revocation data the chain, document and DSS archives. A result other than 1 throws 845
      /// unless LenientValidation is set, in which case it is reported and the chain is still
      /// merged.
      /// </summary>
      private void ValidateAndCollect(Certificate2 a, IList<Certificate2> b, RevocationInfoArchive c)
      {
        CertificateValidator validator = EventSink.GetValidationResult();
        for (int i = 0; i < Certificates.Count; i++)
        {
          Certificate2 certificate = Certificates[i];
          validator.AddExtraCertificate(certificate);
        }

        if (Options != null)
        {
          validator.AddExtraCertificate(Options);
        }

        if (b != null)
        {
          for (int i = 0; i < b.Count; i++)
          {
            validator.AddExtraCertificate(b[i]);
          }
        }
        
        RevocationInfoArchive documentInfo = GetDocumentValidationInfo();
        AddKnownRevocationInfo(ChainValidationInfo, validator);
        AddKnownRevocationInfo(documentInfo, validator);
        AddKnownRevocationInfo(DssValidationInfo, validator);
        
        DateTimeValue validationTime;
        if (ValidationPolicyOid.Length > 0)
        {
          validationTime = PdfHelper.ParseDate(ValidationPolicyOid);
        }
        else
        {
          validationTime = DateTimeValue.CreateNow();
        }
        
        int[] result = new int[1];
        int[] reason = new int[1];
        TextBuilder errors = new TextBuilder();
        
        validator.ValidateCertificate(a, null, validationTime, result, reason, errors);
        
        if (result[0] != 1)
        {
          if (LenientValidation)
          {
            string message = "Ignore certificate chain validation error: " + errors.AsString();
            ReportStatus(1, message, "");
          } else
          {
            throw new EngineException(845, errors.AsString());
          }
        }

        // A null target means the signer archive.
        if (c == null)
        {
          c = signerValidationInfo;
        }
        
        // Chain certificates, used CRLs and used OCSP responses are appended only when absent:
        // certificates by ContainsResource, CRLs by NamesEqual and OCSP responses by KeysEqual.
        // Calling this repeatedly for the same archive therefore adds no duplicates.
        for (int i = 0; i < validator.validatedChain.Count; i++)
        {
          Certificate2 chainCertificate = validator.validatedChain[i];
          if (!PdfHelper.ContainsResource(c.OtherData, chainCertificate))
          {
            c.OtherData.Add(chainCertificate);
          }
        }
        
        int count = validator.GetUsedCrlCount();
        for (int i = 0; i < count; i++)
        {
          OcspCertId crl = validator.GetUsedCrl(i);
          bool found = false;
          for (int j = 0; j < c.CrlCount(); j++)
          {
            if (PdfHelper.NamesEqual(c.GetCrl(j), crl, true))
            {
              found = true;
              break;
            }
          }
          
          if (!found)
          {
            c.AddCrl(crl);
          }
        }
        
        count = validator.GetUsedOcspResponseCount();
        for (int i = 0; i < count; i++)
        {
          OcspSingleResponse response = validator.GetUsedOcspResponse(i);
          bool found = false;
          for (int j = 0; j < c.OcspCount(); j++)
          {
            OcspSingleResponse existing = c.GetOcspResponse(j);
            if (PdfHelper.KeysEqual(response, existing))
            {
              found = true;
              break;
            }
          }
          
          if (!found)
          {
            c.AddOcspResponse(response);
          }
        }
      }
      
      /// <summary>
      /// Accepts null, which lets callers pass DssValidationInfo or the document archive even when
      /// they do not exist.
      /// </summary>
      private void AddKnownRevocationInfo(RevocationInfoArchive a, CertificateValidator b)
      {
        if (a != null)
        {
          for (int i = 0; i < a.CrlCount(); i++)
          {
            b.AddCrl(a.GetCrl(i));
          }
          
          for (int i = 0; i < a.OcspCount(); i++)
          {
            b.AddOcspResponse(a.GetOcspResponse(i));
          }
        }
      }
      
      /// <summary>
      /// Empty Contents throws 827. Otherwise the token is parsed and HashId is derived from its
      /// GetPolicyId value.
      /// </summary>
      private void ParseDocumentTimestamp()
      {
        if (SignatureEngine.GetEncodedLength() == 0)
        {
          throw new EngineException(827, "Invalid timestamp data.");
        }
        
        byte[] encoded = SignatureEngine.GetEncoded();
        DocumentTimestamp.ParseResponse(encoded);
        HashId = PdfHelper.HashAlgorithmId(DocumentTimestamp.GetPolicyId());
      }

      /// <summary>
      /// Only the eight names listed here add a policy; any other name, including one without the
      /// prefix, adds nothing. Each entry passes an identifier, a location and a hex digest.
      /// </summary>
      private void AddPolicyIdentifier(CmsMessageHandler a)
      {
        if (PolicyName.StartsWith("BR.AD_R", StringComparison.Ordinal))
        {
          if (PolicyName.Equals("BR.AD_RB_v1_0"))
          {
            AddPolicy(a, "2.16.76.1.7.1.11.1", "http://politicas.icpbrasil.gov.br/PA_PAdES_AD_RB_v1_0.der", "501D69B4B71FC6E57323C2C74131A9C8C62409BE378BA788DC288555611B9E58");
          }
          else if(PolicyName.Equals("BR.AD_RB_v1_1"))
          {
            AddPolicy(a, "2.16.76.1.7.1.11.1.1", "http://politicas.icpbrasil.gov.br/PA_PAdES_AD_RB_v1_1.der", "44FC5816EB2D705D8C8F022A7F93B3FB49EDFAE1A7B9149EF6FAB833E9BB63F8");
          }
          else if (PolicyName.Equals("BR.AD_RT_v1_0"))
          {
            AddPolicy(a, "2.16.76.1.7.1.12.1", "http://politicas.icpbrasil.gov.br/PA_PAdES_AD_RT_v1_0.der", "CEFBBA0147077BD216EB04D2B25C56C3D4AC60DBBE08CDD697D2DCD0029B56E8");
          }
          else if (PolicyName.Equals("BR.AD_RT_v1_1"))
          {
            AddPolicy(a, "2.16.76.1.7.1.12.1.1", "http://politicas.icpbrasil.gov.br/PA_PAdES_AD_RT_v1_1.der", "FA1D44E76AD91E2F6CD471B6987E9C0F1C70D4B70DA0956E7BECF4DC792C0C1F");
          }
          else if (PolicyName.Equals("BR.AD_RC_v1_1"))
          {
            AddPolicy(a, "2.16.76.1.7.1.13.1.1", "http://politicas.icpbrasil.gov.br/PA_PAdES_AD_RC_v1_1.der", "3FE5E1EEEA9F6723568DC9E2C313C0E19C817FAA923AB29B52EA76D1FB53027C");
          }
          else if (PolicyName.Equals("BR.AD_RC_v1_2"))
          {
            AddPolicy(a, "2.16.76.1.7.1.13.1.2", "http://politicas.icpbrasil.gov.br/PA_PAdES_AD_RC_v1_2.der", "9F743696B821E535252C17DF754CD9379FD2D3B6870179248C64A5C80604399D");
          }
          else if (PolicyName.Equals("BR.AD_RA_v1_1"))
          {
            AddPolicy(a, "2.16.76.1.7.1.14.1.1", "http://politicas.icpbrasil.gov.br/PA_PAdES_AD_RA_v1_1.der", "2AC50C5BE4CCDDE5C240A4A304F7021642841642AA0ED8B403E6C518DD9D81B6");
          }
          else if (PolicyName.Equals("BR.AD_RA_v1_2"))
          {
            AddPolicy(a, "2.16.76.1.7.1.14.1.2", "http://politicas.icpbrasil.gov.br/PA_PAdES_AD_RA_v1_2.der", "1F1B8E74BE9626BC1702D40CE1C126EB1C9CAF7BADE6B1FD779C8F60E733DD7C");
          }
        }
      }

      /// <summary>
      /// Decodes the hex digest and adds it with SHA256 as the algorithm name.
      /// </summary>
      private void AddPolicy(CmsMessageHandler a, string b, string c, string d)
      {
        byte[] policyHash = StringHelper.HexDecode(d);
        a.AddSignature(b, "SHA256", policyHash, c, null);
      }
      
      /// <summary>
      /// b means the revocation values are embedded and c means they are written as the Adobe
      /// attribute; copies counts how many times each item appears. With both set, a 1000-byte CRL
      /// and a 1500-byte OCSP give 128 + 1032·2 + 48 + 1532·2 = 5304.
      /// </summary>
      private int EstimateRevocationSize(RevocationInfoArchive a, bool b, bool c)
      {
        int size = 0;
        int copies = 0;
        
        if (c)
        {
          size += 128; //'CRLs:[..]' "/CRLs 129 0 R".Length + suffix
          copies++;
        }
        
        if (b)
        {
          copies++;
        }
        
        if (copies > 0)
        {
          for (int i = 0; i <= a.CrlCount() - 1; i++)
          {
            int crlLength = a.GetCrl(i).rawBytes.Length;
            size += (crlLength + 32) * copies;
          }
          
          if (a.OcspCount() > 0)
          {
            if(b)
            {
              size += 48; //'OCSPs:[..]' "/OCSPs 130 0 R".Length + suffix
            }
            
            for (int i = 0; i <= a.OcspCount() - 1; i++)
            {
              OcspSingleResponse response = a.GetOcspResponse(i);
              size += (response.rawEncoding.Length + 32) * copies;
            }
          }
        }
        
        // Other revocation entries are counted only for the Adobe form: OID length plus value
        // length plus 32 (the value of FlagPerItemOverhead).
        int otherCount = a.OtherRevInfoCount();
        
        if (c && otherCount > 0)
        {
          for (int i = 0; i < otherCount; i++)
          {
            OcspExtension other = a.GetOtherRevInfo(i);
            size += other.oid.Length + other.value.Length + FlagPerItemOverhead;
          }
        }

        return size;
      }
      
      /// <summary>
      /// Each certificate is counted as its DER length plus 32.
      /// </summary>
      private int EstimateCertificatesSize(RevocationInfoArchive a)
      {
        int size = 0;
        for (int i = 0; i <= a.OtherData.Count - 1; i++)
        {
          int certificateLength = a.OtherData[i].GetDerBytes().Length;
          size += (certificateLength + 32);
        }

        return size;
      }
      
      /// <summary>
      /// Level 0 counts only the signer certificate. When the signer archive has no certificates
      /// yet, the chain is built and stored in it, which changes later collection. The certificates
      /// of both archives are counted, then the signer and, at level 2, each handler certificate
      /// that neither archive holds, each at DER length plus 32.
      /// </summary>
      private int EstimateCertificateChainSize()
      {
        int size = 0;
        
        if (ValidationLevel == 0)
        {
          return Options.GetDerBytes().Length + 32;
        }

        if (signerValidationInfo.OtherData.Count == 0)
        {
          CertificateValidator validator = EventSink.GetValidationResult();
          List<Certificate2> chain = new List<Certificate2>();
          validator.BuildCertificateChain(Options, null, chain);
          for (int i = 0; i < chain.Count; i++)
          {
            signerValidationInfo.OtherData.Add(chain[i]);
          }
        }
        
        int partSize = EstimateCertificatesSize(signerValidationInfo);
        size += partSize;
        partSize = EstimateCertificatesSize(DocumentValidationInfo);
        size += partSize;
        
        {
          Certificate2 certificate = Options;
          
          if (!PdfHelper.ContainsResource(signerValidationInfo.OtherData, certificate) && !PdfHelper.ContainsResource(DocumentValidationInfo.OtherData, certificate))
          {
            int signerSize = certificate.GetDerBytes().Length + FlagPerItemOverhead;
            size += signerSize;
          }
          
          if (ValidationLevel == LevelFullChain)
          {
            for (int index = 0; index < Certificates.Count; index++)
            {
              certificate = Certificates[index];
              
              if (!PdfHelper.ContainsResource(signerValidationInfo.OtherData, certificate) && !PdfHelper.ContainsResource(DocumentValidationInfo.OtherData, certificate))
              {
                int certificateSize = certificate.GetDerBytes().Length + FlagPerItemOverhead;
                size += certificateSize;
              }
            }
          }
        }
        return size;
      }
      
      /// <summary>
      /// Resets the timestamp fields and DSS archive, then reads only the VRI entry keyed by this
      /// signature's CMS hash. Certificates go to AddOtherRevInfo and their parse errors are
      /// ignored. OCSP streams are reduced to their DER sequence and CRLs are added raw. Only
      /// entries resolving to type 13 are read as streams.
      /// </summary>
      private void ReadDssValidationInfo()
      {
        TimestampPolicy = null;
        SignatureTimestamp = null;
        if (DssValidationInfo != null)
        {
          DssValidationInfo.Clear();
        }
        
        byte[] data;
        data = PdfConstants.EmptyBytes;
        
        PdfDictionary dss = Document.GetCatalog().GetDictionary("DSS", false);
        if (dss != null)
        {
          PdfDictionary vri = dss.GetDictionary("VRI", false);
          if (vri != null)
          {
            string vriKey = ComputeVriKey(SignatureEngine.GetEncoded());
            PdfDictionary vriEntry = vri.GetDictionary(vriKey, false);
            if (vriEntry != null)
            {
              if (DssValidationInfo == null)
              {
                DssValidationInfo = new RevocationInfoArchive();
                DssValidationInfo.SetLogger(EventSink);
              }
              
              PdfArray items = vriEntry.GetArray("Cert", false);
              
              if (items != null)
              {
                for (int index = 0; index < items.GetCount(); index++)
                {
                  PdfObject item = items.GetResolved(index, true);
                  if (PdfObject.IsType(item, 13))
                  {
                    PdfStream stream = (PdfStream)item;
                    
                    data = stream.GetDecodedData();
                    
                    try
                    {
                      DssValidationInfo.AddOtherRevInfo(data);
                    }
                    catch (EngineException)
                    {
                    }
                  }
                }
              }
              
              items = vriEntry.GetArray("OCSP", false);
              if (items != null)
              {
                for (int index = 0; index < items.GetCount(); index++)
                {
                  PdfObject item = items.GetResolved(index, true);
                  if (PdfObject.IsType(item, 13))
                  {
                    PdfStream stream = (PdfStream)item;

                    data = stream.GetDecodedData();
                    data = PdfHelper.GetDerSequenceBytes(data);
                    
                    DssValidationInfo.AddOcspBytes(data);
                  }
                }
              }
              
              items = vriEntry.GetArray("CRL", false);
              if (items != null)
              {
                for (int index = 0; index < items.GetCount(); index++)
                {
                  PdfObject item = items.GetResolved(index, true);
                  if (PdfObject.IsType(item, 13))
                  {
                    PdfStream stream = (PdfStream)item;

                    data = stream.GetDecodedData();
                    DssValidationInfo.AddCrlBytes(data);
                  }
                }
              }
              
              PdfObject timestampValue = vriEntry.ResolveValue("TS", true);
              if (PdfObject.IsType(timestampValue, 13))
              {
                PdfStream timestampStream = (PdfStream)timestampValue;
                
                data = timestampStream.GetDecodedData();
                SignatureTimestamp = new TimeStampResponse();
                SignatureTimestamp.ParseResponse(data);
              }
              
              // TU is read only when there is no TS stream, so TimestampPolicy and
              // SignatureTimestamp are never both set here.
              if (SignatureTimestamp == null)
              {
                ByteBuffer timeBuffer = new ByteBuffer();
                vriEntry.GetBytesInto("TU", false, timeBuffer);
                string timeText = PdfHelper.ReadTextString(timeBuffer.ToByteArray());
                if (timeText.Length > 0)
                {
                  TimestampPolicy = PdfHelper.ParseDate(timeText);
                }
              }
            }
          }
        }
      }
      
      /// <summary>
      /// Builds the set of data still missing from the file. Signer items already in the document
      /// archive or the CMS certificates are skipped unless FlagIncludeAllCerts is set.
      /// DocumentValidationInfo items are always checked against both the document and a itself;
      /// for example, a signer CRL that the document already holds is added only with that flag.
      /// </summary>
      private void CollectNewValidationInfo(RevocationInfoArchive a)
      {
        RevocationInfoArchive documentInfo = GetDocumentValidationInfo();
        
        a.Clear();
        
        List<Certificate2> embeddedCertificates = SignatureEngine.GetResolvedCertificates();
        
        bool includeAll = (FlagIncludeAllCerts & ProfileFlags) != 0;
        
        for (int i = 0; i < signerValidationInfo.OtherData.Count; i++)
        {
          Certificate2 signerCertificate = signerValidationInfo.OtherData[i];
          if (includeAll || !PdfHelper.ContainsResource(documentInfo.OtherData, signerCertificate) && !PdfHelper.ContainsResource(embeddedCertificates, signerCertificate))
          {
            a.OtherData.Add(signerCertificate);
          }
        }
        
        for (int i = 0; i < DocumentValidationInfo.OtherData.Count; i++)
        {
          Certificate2 documentCertificate = DocumentValidationInfo.OtherData[i];
          if (!PdfHelper.ContainsResource(documentInfo.OtherData, documentCertificate) && !PdfHelper.ContainsResource(a.OtherData, documentCertificate))
          {
            a.OtherData.Add(documentCertificate);
          }
        }
        
        for (int i = 0; i < signerValidationInfo.OcspCount(); i++)
        {
          OcspSingleResponse signerResponse = signerValidationInfo.GetOcspResponse(i);
          if (includeAll || !documentInfo.ContainsOcsp(signerResponse))
          {
            a.AddOcspResponse(signerResponse);
          }
        }
        
        for (int i = 0; i < DocumentValidationInfo.OcspCount(); i++)
        {
          OcspSingleResponse documentResponse = DocumentValidationInfo.GetOcspResponse(i);
          if (!documentInfo.ContainsOcsp(documentResponse) && !a.ContainsOcsp(documentResponse))
          {
            a.AddOcspResponse(documentResponse);
          }
        }
        
        for (int i = 0; i < signerValidationInfo.CrlCount(); i++)
        {
          OcspCertId signerCrl = signerValidationInfo.GetCrl(i);
          if (includeAll || !documentInfo.ContainsCrl(signerCrl))
          {
            a.AddCrl(signerCrl);
          }
        }
        
        for (int i = 0; i < DocumentValidationInfo.CrlCount(); i++)
        {
          OcspCertId documentCrl = DocumentValidationInfo.GetCrl(i);
          if (!documentInfo.ContainsCrl(documentCrl) && !a.ContainsCrl(documentCrl))
          {
            a.AddCrl(documentCrl);
          }
        }
      }

      /// <summary>
      /// Returns false and writes nothing when a is empty. Otherwise it creates DSS, and VRI too
      /// when FlagEnableLtv is set. Each item of a becomes a new stream, compressed when flag 128
      /// is set, and is referenced from Certs, OCSPs or CRLs; items also present in b get a second
      /// reference with the same object number in this signature's VRI entry.
      /// </summary>
      private bool WriteDss(RevocationInfoArchive a, RevocationInfoArchive b)
      {
        PdfArray vriCerts = null;
        PdfArray vriCrls = null;
        PdfArray vriOcsps = null;
        
        bool writeVri = (FlagEnableLtv & ProfileFlags) != 0;
        
        if (a.OtherData.Count > 0 || a.CrlCount() > 0 || a.OcspCount() > 0)
        {
          PdfDictionary catalog = Document.GetCatalog();
          
          bool dssCreated = false;
          PdfDictionary dss = catalog.GetDictionary("DSS", false);
          if (dss == null)
          {
            dss = PdfDictionary.Create(Document3);
            dssCreated = true;
            dss.SetAutoRebuild(true);
            PdfHelper.AddElementReference(catalog, Document, dss, "DSS");
            
            if (PdfObject.IsType(catalog.GetParent(), FlagIncludeRevocation))
            {
              ((PdfIndirectObject)catalog.GetParent()).IncrementRefCount();
            }
          }
          
          bool vriCreated = false;
          bool vriCertsCreated = false;
          bool vriCrlsCreated = false;
          bool vriOcspsCreated = false;
          PdfDictionary vri = null;
          PdfDictionary vriEntry = null;
          
          bool dssChanged, arrayCreated, itemAdded, vriItemAdded;
          
          if (writeVri)
          {
            vri = dss.GetDictionary("VRI", false);
            
            if (vri == null)
            {
              vri = PdfDictionary.Create(Document3);
              vri.SetAutoRebuild(true);
              vriCreated = true;
              PdfHelper.AddElementReference(dss, Document, vri, "VRI");
              
              if (PdfObject.IsType(dss.GetParent(), FlagIncludeRevocation))
              {
                ((PdfIndirectObject)dss.GetParent()).IncrementRefCount();
              }
            }
            
            string vriKey = ComputeVriKey(SignatureEngine.GetEncoded());
            vriEntry = vri.GetDictionary(vriKey, false);
            if (vriEntry == null)
            {
              vriEntry = PdfDictionary.Create(Document3);
              vriEntry.SetAutoRebuild(true);
              vri.AddEntry(vriKey, vriEntry);
              
              if (!vriCreated && PdfObject.IsType(vri.GetParent(), FlagIncludeRevocation))
              {
                ((PdfIndirectObject)vri.GetParent()).IncrementRefCount();
              }
            }
            
            // VRI arrays follow b: a kind b lacks has its key removed, so the entry describes only
            // this signer's data.
            if (b.OtherData.Count > 0)
            {
              vriCerts = vriEntry.GetArray("Cert", false);
              if (vriCerts == null)
              {
                vriCerts = PdfArray.Create(Document3);
                vriCerts.SetFormatted(true);
                vriEntry.AddEntry("Cert", vriCerts);
                vriCertsCreated = true;
                
                if (PdfObject.IsType(vriEntry.GetParent(), FlagIncludeRevocation))
                {
                  ((PdfIndirectObject)vriEntry.GetParent()).IncrementRefCount();
                }
              }
            }
            else
            {
              vriEntry.RemoveKey("Cert");
              vriCerts = null;
            }
            
            if (b.CrlCount() > 0)
            {
              vriCrls = vriEntry.GetArray("CRL", false);
              if (vriCrls == null)
              {
                vriCrls = PdfArray.Create(Document3);
                vriCrls.SetFormatted(true);
                vriEntry.AddEntry("CRL", vriCrls);
                vriCrlsCreated = true;
                
                if (PdfObject.IsType(vriEntry.GetParent(), FlagIncludeRevocation))
                {
                  ((PdfIndirectObject)vriEntry.GetParent()).IncrementRefCount();
                }
              }
            }
            else
            {
              vriEntry.RemoveKey("CRL");
              vriCrls = null;
            }
            
            if (b.OcspCount() > 0)
            {
              vriOcsps = vriEntry.GetArray("OCSP", false);
              if (vriOcsps == null)
              {
                vriOcsps = PdfArray.Create(Document3);
                vriOcsps.SetFormatted(true);
                vriEntry.AddEntry("OCSP", vriOcsps);
                vriOcspsCreated = true;
                
                if (PdfObject.IsType(vriEntry.GetParent(), FlagIncludeRevocation))
                {
                  ((PdfIndirectObject)vriEntry.GetParent()).IncrementRefCount();
                }
              }
            }
            else
            {
              vriEntry.RemoveKey("OCSP");
              vriOcsps = null;
            }
          }
          
          dssChanged = false;
          arrayCreated = false;
          itemAdded = false;
          vriItemAdded = false;

          if (a.OtherData.Count > 0)
          {
            PdfArray certs = dss.GetArray("Certs", false);
            if (certs == null)
            {
              certs = PdfArray.Create(Document3);
              certs.SetFormatted(true);
              dss.AddEntry("Certs", certs);
              dssChanged = true;
              arrayCreated = true;
            }
            
            for (int i = 0; i < a.OtherData.Count; i++)
            {
              Certificate2 certificate = a.OtherData[i];
              
              PdfStream stream = PdfStream.Create(Document3);
              PdfHelper.InitStreamFromReference(Document3, stream);
              stream.GetDictionary().SetAutoRebuild(true);

              byte[] encoded = certificate.GetDerBytes();
              stream.SetData(encoded);
              
              if ((FlagCompressValidationData & ProfileFlags) != 0)
              {
                PdfHelper.ApplyFlateFilter(stream, false);
              }
              
              PdfReference reference = PdfReference.Create(Document3);
              
              PdfHelper.WriteElementReference(Document, stream, reference);
              
              certs.Add(reference);
              itemAdded = true;

              if (writeVri && PdfHelper.ContainsResource(b.OtherData, certificate))
              {
                PdfReference vriReference = PdfReference.Create(Document3);
                
                PdfHelper.WriteObjectNumbers(Document, reference.GetObjectNumber(), reference.GetGeneration(), vriReference);

                vriCerts.Add(vriReference);
                vriItemAdded = true;
              }
            }
            
            // Arrays that existed before have MarkModified called so that their enclosing indirect
            // object is written again; new arrays are written along with their new parent.
            if (!arrayCreated & itemAdded)
            {
              MarkModified(certs);
            }

            if (writeVri && !vriCertsCreated && vriItemAdded)
            {
              MarkModified(vriCerts);
            }
          }
          
          if (a.OcspCount() > 0)
          {
            arrayCreated = false;
            itemAdded = false;
            
            PdfArray ocsps = dss.GetArray("OCSPs", false);
            if (ocsps == null)
            {
              ocsps = PdfArray.Create(Document3);
              ocsps.SetFormatted(true);
              dss.AddEntry("OCSPs", ocsps);
              
              dssChanged = true;
              arrayCreated = true;
            }
            
            vriItemAdded = false;
            for (int i = 0; i < a.OcspCount(); i++)
            {
              OcspSingleResponse response = a.GetOcspResponse(i);
              
              PdfStream stream = PdfStream.Create(Document3);
              PdfHelper.InitStreamFromReference(Document3, stream);
              stream.GetDictionary().SetAutoRebuild(true);
              stream.SetData(response.rawEncoding);

              if ((FlagCompressValidationData & ProfileFlags) != 0)
              {
                PdfHelper.ApplyFlateFilter(stream, false);
              }
              
              PdfReference reference = PdfReference.Create(Document3);
              PdfHelper.WriteElementReference(Document, stream, reference);
              
              ocsps.Add(reference);
              itemAdded = true;
              
              if (writeVri)
              {
                for (int j = 0; j < b.OcspCount(); j++)
                {
                  if (PdfHelper.KeysEqual(b.GetOcspResponse(j), response))
                  {
                    PdfReference vriReference = PdfReference.Create(Document3);
                    PdfHelper.WriteObjectNumbers(Document, reference.GetObjectNumber(), reference.GetGeneration(), vriReference);
                    vriOcsps.Add(vriReference);
                    vriItemAdded = true;
                    break;
                  }
                }
              }
            }
            
            if (!arrayCreated & itemAdded)
            {
              MarkModified(ocsps);
            }
            
            if (writeVri && !vriOcspsCreated && vriItemAdded)
            {
              MarkModified(vriOcsps);
            }
          }
          
          if (a.CrlCount() > 0)
          {
            arrayCreated = false;
            itemAdded = false;
            
            PdfArray crls = dss.GetArray("CRLs", false);
            if (crls == null)
            {
              crls = PdfArray.Create(Document3);
              crls.SetFormatted(true);
              dss.AddEntry("CRLs", crls);
              
              dssChanged = true;
              itemAdded = true;
            }
            
            vriItemAdded = false;
            for (int i = 0; i < a.CrlCount(); i++)
            {
              OcspCertId crl = a.GetCrl(i);
              
              PdfStream stream = PdfStream.Create(Document3);
              PdfHelper.InitStreamFromReference(Document3, stream);
              stream.GetDictionary().SetAutoRebuild(true);
              stream.SetData(crl.rawBytes);
              
              if ((FlagCompressValidationData & ProfileFlags) != 0)
              {
                PdfHelper.ApplyFlateFilter(stream, false);
              }
              
              PdfReference reference = PdfReference.Create(Document3);
              PdfHelper.WriteElementReference(Document, stream, reference);
              
              crls.Add(reference);
              itemAdded = true;

              if (writeVri)
              {
                for (int j = 0; j < b.CrlCount(); j++)
                {
                  if (PdfHelper.NamesEqual(b.GetCrl(j), crl, true))
                  {
                    PdfReference vriReference = PdfReference.Create(Document3);
                    PdfHelper.WriteObjectNumbers(Document, reference.GetObjectNumber(), reference.GetGeneration(), vriReference);
                    vriCrls.Add(vriReference);
                    vriItemAdded = true;
                    break;
                  }
                }
              }
            }
            
            if (!arrayCreated & itemAdded)
            {
              MarkModified(crls);
            }
            
            if (writeVri && !vriCrlsCreated && vriItemAdded)
            {
              MarkModified(vriCrls);
            }
          }
          
          if (!dssCreated && dssChanged && PdfObject.IsType(dss.GetParent(), FlagIncludeRevocation))
          {
            ((PdfIndirectObject)dss.GetParent()).IncrementRefCount();
          }
          return true;
        }
        return false;
      }

      /// <summary>
      /// Walks up the Parent links to the first object of type 8 (the value of
      /// FlagIncludeRevocation) and raises its reference count. It stops at null or at an object
      /// that is its own parent.
      /// </summary>
      private void MarkModified(PdfArray a)
      {
        for (PdfObject current = a; current != null; current = current.Parent)
        {
          if (PdfObject.IsType(current, FlagIncludeRevocation))
          {
            ((PdfIndirectObject)current).IncrementRefCount();
            break;
          }
          if (current == current.Parent)
          {
            break;
          }
        }
      }

      /// <summary>
      /// Upper-case hex SHA-1 of the encoded CMS. Invariant culture keeps the key the same under
      /// every locale, so ReadDssValidationInfo and WriteDss compute the same VRI key; hashing
      /// errors become 838.
      /// </summary>
      private static string ComputeVriKey(byte[] a) //Returns a hex string
      {
        byte[] digest = PdfConstants.EmptyBytes;
        try
        {
          digest = PdfHelper.ComputeHashByName("sha1", a);
        }
        catch (EngineException error)
        {
          throw new EngineException(838, EngineException.TextOf(error));
        }
        
        return StringHelper.ToHexText(digest).ToUpper(CultureInfo.InvariantCulture);
      }

      private void ClearTimestamps()
      {
        signatureTimestamps.Clear();
      }
      
      /// <summary>
      /// Case-sensitive match on the five SubFilters that OnSetKeyVersion accepts.
      /// </summary>
      public static bool IsSupportedSubFilter(string a)
      {
        return a.Equals("adbe.pkcs7.detached") || a.Equals("ETSI.CAdES.detached") || a.Equals("ETSI.RFC3161") || a.Equals("adbe.pkcs7.sha1") || a.Equals("PBAD.PAdES");
      }
      
      /// <summary>
      /// Always returns false, whatever the argument.
      /// </summary>
      public static bool IsLegacyFilter(string a)
      {
        return false;
      }
      
      /// <summary>
      /// 1 | 4 | 128 = 133: SHA-256 signing-certificate attribute, signer chain and compressed DSS
      /// streams.
      /// </summary>
      public static int GetDefaultFlags()
      {
        return (FlagSha256Digest | FlagIncludeSignerChain | FlagCompressValidationData);
      }
      
      }
    
    }

/*
 * Certificate and key utilities. The first group is numeric codes shared with GetFormatName and
 * LoadKeyMaterial. Next come ASN.1 time and name converters, and code that turns a Certificate2's
 * key parts into RSA, DSA, EC or EdDSA parameter objects and XML. The rest loads certificates from
 * Windows stores, CA files and PEM, PFX, DER, PKCS#7 or BCFKS data, validates chains and builds
 * and protects PKCS#8 keys. Key export runs Certificate2 → Get/Build*KeyObject → Make*Parameters →
 * RsaToXml or DsaToXml. Store and file certificate lists are cached in StoreLock, so the first
 * load of a key decides later results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using App.CertificateStorage;

namespace PdfSigning2{




internal partial class CertificateHelper {
/// <summary>
/// 99 is the store type GetFormatName calls "Auto", and IsPrivateKeyCode includes it.
/// </summary>
public const int MaxCode = 99;

/// <summary>
/// Codes 0 to 24 use the numbering of GetFormatName. For example, 21 and 22 both name "BCFKS", and
/// LoadKeyMaterial reports 21 for a BCFKS file and 22 for BCFKS data passed in memory.
/// </summary>
public const int Code0 = 0;
public const int Code1 = 1;
public const int Code2 = 2;
public const int Code3 = 3;
public const int Code4 = 4;
public const int Code5 = 5;
public const int Code6 = 6;
public const int Code7 = 7;
public const int Code8 = 8;
public const int Code9 = 9;
public const int CurveSecp256k1Id = 10;
public const int Code11 = 11;
public const int Code12 = 12;
public const int Code13 = 13;
public const int Code14 = 14;
public const int Code15 = 15;
public const int BlockLength = 16;
public const int Code17 = 17;

public const int Code18 = 18;
public const int Code19 = 19;
public const int Code20 = 20;
public const int BcfksRawFormat = 21;
public const int BcfksTextFormat = 22;
/// <summary>
/// Code23 and Code24 also serve as time tags: FormatUtcTime writes Code23 beside the two-digit-year
/// form and Code24 beside the four-digit-year form, and ParseTimeValue reads them back the same
/// way.
/// </summary>
public const int Code23 = 23;

public const int Code24 = 24;

public const int NoCode = -1;
public const int Level0 = 0;
public const int Level1 = 1;
public const int Level2 = 2;
public const int Level3 = 3;
public const int Level4 = 4;
public const int ByteMask = 255;


  public const int FlagNone = 0;

  /// <summary>
  /// FlagSingle and FlagEnabled have the same value 0x01. Every flag is a single bit, so the flags
  /// combine with | and are tested with &amp;.
  /// </summary>
  public const int FlagSingle = 0x01;
  
  public const int FlagEnabled = 0x01;
  public const int FlagDouble = 0x02;
  public const int FlagQuad = 0x04;
  public const int FlagOctet = 0x08;

  // SSHHostKeyAlgorithm
  public const string EcdsaP256KeyType = "ecdsa-sha2-nistp256";
  /// <summary>
  /// SSH key type identifiers, compared as exact strings.
  /// </summary>
  public const string EcdsaP384KeyType = "ecdsa-sha2-nistp384";
  public const string EcdsaP521KeyType = "ecdsa-sha2-nistp521";
  public const string RsaKeyType = "ssh-rsa";
  public const string DsaKeyType = "ssh-dss";
  public const string Ed25519KeyType = "ssh-ed25519";
  public const string Ed448KeyType = "ssh-ed448";
  /// <summary>
  /// Marker string that the OpenSSH private key format puts at the start of its data.
  /// </summary>
  public const string OpenSshKeyFormatId = "openssh-key-v1";

  // DefaultTrustedCAs
  public const string CaBundlePaths = "/etc/ssl/ca-bundle.pem;/etc/pki/tls/certs/ca-bundle.crt;/etc/ssl/certs/ca-certificates.crt;/etc/pki/tls/cacert.pem";

  private const int PrivateLevel0 = 0;
  private const int PrivateLevel1 = 1;
  private const int PrivateLevel2 = 2;
  private const int PrivateLevel3 = 3;
  private const int PrivateLevel4 = 4;
  private const int PrivateLevel5 = 5;


  private const int PrivateLimit = 100;


 /// <summary>
 /// Matches eleven codes: 99, 21, 4, 18, 11, 6, 2, 14, 8, 13 and 16 (BlockLength stands for 16
 /// here). The set contains every code LoadKeyMaterial reports for file input (2, 6, 8, 11, 21),
 /// plus 4, 13, 14, 16, 18 and 99.
 /// </summary>
 public static bool IsPrivateKeyCode(int code){
  return code==MaxCode  || code==BcfksRawFormat || code==Code4 || code==Code18 || code==Code11 || code==Code6 || code==Code2
     || code==Code14 || code==Code8 || code==Code13
     || code==BlockLength ;}
 
 /// <summary>
 /// A Code23 tag passes true to FromAsn1Time, which pairs with the short form FormatUtcTime writes
 /// under that tag. Any other tag passes false, and the result is converted to UTC.
 /// </summary>
 public static DateTime ParseTimeValue(int tag, string text){return DateTimeValue.FromAsn1Time(text,(tag==Code23)?true:false).ToUtc().GetDateTime();}
  public static DateTime ToLocalTime(DateTime value){return value.ToLocalTime();}
  /// <summary>
  /// The text goes through DistinguishedName.Encode, and the bytes are decoded into a new
  /// RdnSequence. The converters below go the other way through DistinguishedName.Decode.
  /// </summary>
  public static RdnSequence BuildDerFromBase64(string text){RdnSequence sequence=new RdnSequence(); sequence.DecodeExact(DistinguishedName.Encode(text));return sequence;}
  /// <summary>
  /// ToBase64 passes false for both Decode flags. ToBase64Formatted sets only the third flag, while
  /// BytesToBase64 and ToBase64Wrapped set only the second.
  /// </summary>
  public static string ToBase64(RdnSequence sequence){return ToBase64Formatted(sequence,false);}
  public static string ToBase64Formatted(RdnSequence sequence, bool formatted){return DistinguishedName.Decode(sequence.GetEncoded(),false,formatted);}
  public static string BytesToBase64(byte[] data, bool wrap){return DistinguishedName.Decode(data,wrap,false);}
  public static string ToBase64Wrapped(RdnSequence sequence, bool wrap){return DistinguishedName.Decode(sequence.GetEncoded(),wrap,false);}


 private static string DecodeStringValue(Asn1Element element){
  // Tag 30 (ASN.1 BMPString) content is decoded as UTF-16BE. A Code12 tag goes through Latin1Text,
  // and every other tag goes through ToLatin1Text.
  if (element.expectedTag==30) {
   return StringHelper.DecodeString(element.content,"UTF-16BE");
  }
  else
  if (element.expectedTag==Code12) {
   return StringHelper.Latin1Text(element.content);
  }

  return StringHelper.ToLatin1Text(element.content);}

 /// <summary>
 /// Returns the time text and writes the matching tag into tag[0], so the caller must pass an array
 /// of at least one element. The time is formatted as given and is not converted to UTC first.
 /// </summary>
 public static string   FormatUtcTime(DateTime time, int[] tag){
   // YYMMDDHHMMSSZ 
  int limit=2050;
  string shortForm =  time.ToString("yyMMddHHmmss", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "Z";
  // YYYYMMDDHHMMSSZ
  string longForm = time.ToString("yyyyMMddHHmmss", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "Z";
  // Worked example: 2049-03-01 12:00:00 gives "490301120000Z" with tag 23, and 2050-03-01 12:00:00
  // gives "20500301120000Z" with tag 24. Both strings use the invariant culture.
  if(time.Year<limit){tag[0]= Code23; return shortForm;}
  tag[0]= Code24;return longForm;
 }



  /// <summary>
  /// This overload never passes publicOnly, so the private parts are included whenever the
  /// certificate has a stored key.
  /// </summary>
  public static object GetRsaKeyObject(Certificate2 certificate){return BuildRsaKey(certificate,false);}
  public static object         BuildRsaKey(Certificate2 certificate, bool publicOnly){
   // With publicOnly set, GetPrivateKey is not called at all, and only the key from
   // GetPrivateKeyHandle is used.
   IPdfObjectWrapper privateKey=(publicOnly)?(null):((IPdfObjectWrapper)(certificate.GetPrivateKey()));
   ISignatureParts publicKey=(ISignatureParts)(certificate.GetPrivateKeyHandle());
   // The public part is dropped when the certificate has no stored encoding, and the private part
   // is dropped when HasStoredKey is false. If both are dropped, MakeRsaParameters returns null.
   if (certificate.GetStoredCertificate().Length<=0) publicKey=null;
   if (!certificate.HasStoredKey()) privateKey=null;

   return MakeRsaParameters(privateKey,publicKey);
  }


  /// <summary>
  /// Returns null when both parts are null, and otherwise a boxed RSAParameters. The public key
  /// supplies Modulus and Exponent. A private key then overwrites Modulus and adds D.
  /// </summary>
  public static object MakeRsaParameters(IPdfObjectWrapper privateKey, ISignatureParts publicKey){
   if (privateKey==null && publicKey==null) return null;

   System.Security.Cryptography.RSAParameters parameters = new  System.Security.Cryptography.RSAParameters() ;
   if (publicKey!=null) {
    parameters.Modulus=ToByteArray(publicKey.GetResourceHandle());
    parameters.Exponent=ToByteArray(publicKey.GetPartsResult());
   }

   
   if (privateKey!=null) {
    parameters.Modulus           = ToByteArray(privateKey.GetResourceHandle());
    parameters.D            = ToByteArray(privateKey.GetContainerResult());

    // Only a private key that is also an IAnnotationList has the CRT values. It supplies Exponent,
    // P, Q, DP, DQ and InverseQ, replacing the Exponent taken from the public key. A bare private
    // key leaves these fields null.
    if ((object)privateKey is IAnnotationList) {
     IAnnotationList full=(IAnnotationList)privateKey;
     parameters.Exponent     = ToByteArray(full.GetAnnotations());
     parameters.P            = ToByteArray(full.GetFields());
     parameters.Q            = ToByteArray(full.GetPages());
     parameters.DP           = ToByteArray(full.GetBookmarks());
     parameters.DQ           = ToByteArray(full.GetSignatures());
     parameters.InverseQ     = ToByteArray(full.GetAttachments());
    }

    }

   return parameters;
  }


  /// <summary>
  /// Unlike the RSA and EC variants, there is no publicOnly switch here, so a stored private key is
  /// always included.
  /// </summary>
  public static object GetDsaKeyObject(Certificate2 certificate){
   IPdfComposite privateKey=(IPdfComposite)(certificate.GetPrivateKey());
   IPdfDocumentPart publicKey=(IPdfDocumentPart)(certificate.GetPrivateKeyHandle());
   if (certificate.GetStoredCertificate().Length<=0) {publicKey=null;}
   if (!certificate.HasStoredKey()) {privateKey=null;}

   return MakeDsaParameters(privateKey,publicKey);
}

  /// <summary>
  /// Returns null when both parts are null. Y comes from the public key and X from the private key.
  /// J is never set here.
  /// </summary>
  public static object MakeDsaParameters(IPdfComposite privateKey, IPdfDocumentPart publicKey){
   if (privateKey==null && publicKey==null) return null;


   System.Security.Cryptography.DSAParameters parameters = new  System.Security.Cryptography.DSAParameters();
   IColorProfileSource domain=null;
   if (publicKey!=null) {
    parameters.Y=ToByteArray(publicKey.GetPartResult());
    domain=publicKey.GetColorSpace();
   }
   if (privateKey!=null) {
    parameters.X=ToByteArray(privateKey.GetResultHandle());
    // When both keys are present, the domain of the private key replaces that of the public key,
    // so P, G and Q come from the private key.
    domain=privateKey.GetColorSpace();
   }
   if (domain!=null) {
    parameters.P=ToByteArray(domain.GetPrimaryProfile());
    parameters.G=ToByteArray(domain.GetDeviceProfile());
    parameters.Q=ToByteArray(domain.GetSecondaryProfile());
   }

   return parameters;
  }


  public static object        GetEcKeyObject(Certificate2 certificate){
   return BuildEcKeyObject(certificate,false);
  }

  public static object    BuildEcKeyObject(Certificate2 certificate, bool publicOnly){
   ISignatureContext privateKey = (publicOnly)?(null):((ISignatureContext)(certificate.GetPrivateKey()));
   ISignedContent publicKey = (ISignedContent)(certificate.GetPrivateKeyHandle());
   if (certificate.GetStoredCertificate().Length<=0) {publicKey=null;}
   if (!certificate.HasStoredKey()) {privateKey=null;}

   return MakeEcParameters(privateKey,publicKey);
  }

  /// <summary>
  /// Returns null when both parts are null, and otherwise a CurveNames holding the padded private
  /// scalar and/or the X and Y coordinates. Every value is left-padded to the coordinate length of
  /// the detected curve id.
  /// </summary>
  public static object MakeEcParameters(ISignatureContext privateKey, ISignedContent publicKey){
   if (privateKey==null && publicKey==null) return null;

   CurveNames keyData=new CurveNames();

   EcDomainParameters domain=null;
   int curveId=-1;

   if (privateKey!=null) {
    domain=privateKey.GetElement();
    // The curve id comes from the private key's domain first. The public key's domain is used only
    // while the id is still -1.
    curveId=EcKeyData.GetCurveIdFromParams(domain);
    keyData.PrivateBytes=CurveNames.LeftPad(ToByteArray(privateKey.GetContextResult()),CurveNames.GetCoordinateLength(curveId));
   }
   if (publicKey!=null) {
    domain=publicKey.GetElement();
    if (curveId==-1)
     curveId=EcKeyData.GetCurveIdFromParams(domain);
    // X and Y come from the affine coordinates of the public point and get the same padding as the
    // private scalar.
    keyData.X=CurveNames.LeftPad(ToByteArray(publicKey.GetSignedData().GetAffineXCoord()),CurveNames.GetCoordinateLength(curveId));
    keyData.Y =CurveNames.LeftPad(ToByteArray(publicKey.GetSignedData().GetAffineYCoord()),CurveNames.GetCoordinateLength(curveId));
    }
   if (domain!=null) {
    // A domain whose curve GetCurveIdFromParams cannot identify (id -1) ends with error 280
    // instead of returning key data without a curve.
    if (curveId==-1) throw new EngineException(280, "Error decoding key: Unsupported EC algorithm.");
    keyData.Curve=curveId;
   }
   return keyData;
  }


  public static object GetEdKeyObject(Certificate2 certificate){
   EdDsaPrivateKey privateKey=(EdDsaPrivateKey)(certificate.GetPrivateKey());
   EdDsaPublicKey publicKey=(EdDsaPublicKey)(certificate.GetPrivateKeyHandle());
   if (certificate.GetStoredCertificate().Length<=0) {publicKey=null;}
   if (!certificate.HasStoredKey()) {privateKey=null;}

   return MakeEdParameters(privateKey,publicKey);
  }

  /// <summary>
  /// Returns null when both parts are null. The curve id comes from the private key's algorithm
  /// when there is one, and from the public key's otherwise. The raw private and public byte arrays
  /// are stored as they are, without padding.
  /// </summary>
  public static object MakeEdParameters(EdDsaPrivateKey privateKey, EdDsaPublicKey publicKey){
   if (privateKey==null && publicKey==null) return null;


   CurveNames keyData=new CurveNames();
   EdDsaAlgorithm algorithm=null;
   int curveId=-1;
   if (privateKey!=null) {
    algorithm=privateKey.GetAlgorithmParams();
    curveId=algorithm.GetAlgorithmId();
    keyData.PrivateValue=privateKey.GetPrivateKeyBytes();
   }
   if (publicKey!=null) {
    algorithm=publicKey.GetAlgorithmParams();
    if (curveId==-1) curveId=algorithm.GetAlgorithmId();
    keyData.PublicValue=publicKey.GetPublicKeyBytes();
   }

   // Unlike the EC version, this check does not depend on a domain being present. Whenever neither
   // key yields an id, error 280 is raised.
   if (curveId==-1) throw new EngineException(280, "Error decoding key: Unsupported EdDSA algorithm.");
   keyData.Curve=curveId;
   return keyData;
  }




  /// <summary>
  /// Algorithm id 1 gives RSA XML and id 2 gives DSA XML. A null certificate, any other id or a key
  /// object that cannot be built gives "". includePrivate only controls which elements are written.
  /// </summary>
  public static string ToXmlKey(Certificate2 certificate, bool includePrivate){
   if (certificate==null) return "";

   if (certificate.GetKeyAlgorithmId()==1) {
    object key=GetRsaKeyObject(certificate);
    if (key==null) return "";
    return RsaToXml((System.Security.Cryptography.RSAParameters)key,includePrivate);
   } else
   if (certificate.GetKeyAlgorithmId()==2) {
    object key=GetDsaKeyObject(certificate);
    if (key==null) return "";
    return DsaToXml((System.Security.Cryptography.DSAParameters)key,includePrivate);
   }

   return "";
  }


  /// <summary>
  /// The parameters are normalised before any element is written. Modulus and Exponent are always
  /// written, and P, Q, DP, DQ, InverseQ and D are added only with includePrivate, in that order.
  /// </summary>
  public static string RsaToXml(System.Security.Cryptography.RSAParameters parameters, bool includePrivate){
   TextBuilder builder=new TextBuilder();
   CryptoHelpers.NormalizeRsaParameters(ref parameters);
   builder.AppendStr("<RSAKeyValue>");
   WriteXmlElement(builder,"Modulus",parameters.Modulus);
   WriteXmlElement(builder,"Exponent",parameters.Exponent);
   if (includePrivate) {
    WriteXmlElement(builder,"P",parameters.P);
    WriteXmlElement(builder,"Q",parameters.Q);
    WriteXmlElement(builder,"DP",parameters.DP);
    WriteXmlElement(builder,"DQ",parameters.DQ);
    WriteXmlElement(builder,"InverseQ",parameters.InverseQ);
    WriteXmlElement(builder,"D",parameters.D);
   }

   builder.AppendStr("</RSAKeyValue>");

   return builder.GetText();
  }

  public static string DsaToXml(System.Security.Cryptography.DSAParameters parameters, bool includePrivate){
   CryptoHelpers.NormalizeDsaParameters(ref parameters);

   TextBuilder builder=new TextBuilder();

   builder.AppendStr("<DSAKeyValue>");
   // P, Q, G, Y and J are always written when present, and X only with includePrivate. Because
   // MakeDsaParameters never fills J, WriteXmlElement skips it unless normalisation sets it.
   WriteXmlElement(builder,"P",parameters.P);
   WriteXmlElement(builder,"Q",parameters.Q);
   WriteXmlElement(builder,"G",parameters.G);
   WriteXmlElement(builder,"Y",parameters.Y);
   WriteXmlElement(builder,"J",parameters.J);
   if (includePrivate) {
    WriteXmlElement(builder,"X",parameters.X);
   }
   builder.AppendStr("</DSAKeyValue>");

   return builder.GetText();
  }


  /// <summary>
  /// Null or empty values produce no element at all, not an empty tag. Otherwise the element holds
  /// the base64 of the bytes.
  /// </summary>
  private static void WriteXmlElement(TextBuilder builder, string name, byte[] value){
   if (value==null || value.Length==0) return;
   builder.AppendStr("<"+name+">");
   builder.AppendStr(StringHelper.BytesAsText(StringHelper.EncodeBase64All(value,false)));
   builder.AppendStr("</"+name+">");
  }

  /// <summary>
  /// Null passes through as null, so a missing key part becomes an absent field and later an absent
  /// XML element.
  /// </summary>
  private static byte[] ToByteArray(BigNumber value){
   if (value==null) return null;
   return value.ToUnsignedBytes();
  }

  /// <summary>
  /// Copies each certificate in the named store, by its raw DER bytes, into a new Certificate2. The
  /// store is opened read-only and closed in the finally block whether or not loading succeeded.
  /// </summary>
  private static List<Certificate2>  LoadCertsFromStore(string storeName,System.Security.Cryptography.X509Certificates.StoreLocation location){
   System.Security.Cryptography.X509Certificates.X509Store store=null;
   List<Certificate2> result=new List<Certificate2>();

   try {
    store=new System.Security.Cryptography.X509Certificates.X509Store(storeName,location);
    store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadOnly);
    foreach (System.Security.Cryptography.X509Certificates.X509Certificate2 cert in store.Certificates) {
     result.Add(new Certificate2(cert.RawData));
    }
   }
   catch (System.Exception) {
    // Any failure, such as a store that cannot be opened, returns the certificates gathered so far
    // (possibly none) instead of throwing.
    return result;
   }
   finally {
    if (store!=null) store.Close();
   }

   return result;}




  public static List<Certificate2> GetIntermediateCas(bool includeLocalMachine){
   // The list is cached under a fixed key. After the first call, includeLocalMachine no longer
   // changes the result.
   List<Certificate2> certs=StoreLock.Get("WINDOWS_INTERMEDIATE_CAS");
   if (certs!=null) return certs;

   certs=new List<Certificate2>();
   // On macOS no store is read, and the empty list is still cached.
   if (PdfConstants.RunningOnMacOS()==false) {

    certs.AddRange(LoadCertsFromStore("CA",System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser));
    if (includeLocalMachine)
     certs.AddRange(LoadCertsFromStore("CA",System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine));
   }

   StoreLock.Put("WINDOWS_INTERMEDIATE_CAS",certs);
   return certs;}

  public static List<Certificate2> GetTrustedRootCas(bool includeLocalMachine){
   // Same caching as GetIntermediateCas under its own key: the first call decides whether
   // LocalMachine roots are part of the cached list.
   List<Certificate2> certs=StoreLock.Get("WINDOWS_TRUSTED_ROOT_CAS");
   if (certs!=null) return certs;

   certs=new List<Certificate2>();
   if (PdfConstants.RunningOnMacOS()==false) {
    certs.AddRange(LoadCertsFromStore("Root",System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser));

    if (includeLocalMachine)
     certs.AddRange(LoadCertsFromStore("Root",System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine));
   }

   StoreLock.Put("WINDOWS_TRUSTED_ROOT_CAS",certs);
   return certs;
  }



  /// <summary>
  /// Takes a ";"-separated list of PEM bundle paths, such as CaBundlePaths, and returns every
  /// certificate read from the files that exist. The method holds the StoreLock monitor throughout,
  /// so concurrent calls run one at a time.
  /// </summary>
  public static List<Certificate2> LoadCertsFromFiles(string paths){
   lock (StoreLock) {
    List<Certificate2> result=new List<Certificate2>();
    string[] files=StringHelper.Split(paths,";",true,false);
    // The split path list is passed to PruneExcept before any per-file lookup in the cache.
    StoreLock.PruneExcept(files);
    for (int i = 0; i < files.Length; i++) {
     string path = files[i];
     FileInfo info=new FileInfo(path);
     // A symbolic link is followed one level. A relative target is resolved against the link's own
     // directory, while Path.Combine returns an absolute target as it is. The resolved path is
     // then the cache key.
     if (StringHelper.IsNullOrEmptyText(info.LinkTarget)==false) path=Path.GetFullPath(Path.Combine(info.DirectoryName,info.LinkTarget));

     TempFile file=new TempFile(path);
     // Paths that do not exist on disk are skipped without error.
     if (file.ExistsOnDisk()) {

      List<Certificate2> cached=StoreLock.Get(path);
      if (cached!=null) {
       result.AddRange(cached);
      }
      else {
       cached=new List<Certificate2>();
       try {
        CertificateStore store=new CertificateStore();
        store.LoadFromBase64(path);
        ObjectList entries=store.GetAllCertificates();
        for (int j=0; j<entries.ItemCount(); j++) {
         CertificateChoice choice= ((TrustedCertificateEntry)entries.ItemAt(j)).Certificate;
         cached.Add(new Certificate2(choice.GetEncodedForm()));
        }
        // The cache entry is written only after every entry of the file has been converted.
        StoreLock.Put(path,cached);
        result.AddRange(cached);
       }
       catch (Exception ) { }
      }
     }
    }

    return result;
   }
  }



/// <summary>
/// Passes the DER bytes of the chain to the native trust evaluation. ValidateChain treats results 1
/// and 4 as trusted.
/// </summary>
internal static int EvaluateClientTrust(byte[][] chain){
 return nsoftware.Sys.Internal.Public.CFLib.ClientTrustEvaluate(chain);
}
internal static bool IsCfAvailable()
{
 return nsoftware.Sys.Internal.Public.CFLib.IsCFAvailable();
}

/// <summary>
/// Builds the Windows chain of a certificate context and returns its trust status: the error bits
/// in errorStatus (0 when trusted) and the info bits in infoStatus.
/// </summary>
public static void VerifyNativeChain(IntPtr certContext, ref int errorStatus, ref int infoStatus)
{
 // The chain is built from the given context with flag 0. The chain context is released in the
 // finally block even if reading the trust status throws.
 IntPtr chainContext=Apple.NativeInterop.CertEncodingHelper.GetChainContext(certContext,0);
 try {
  nsoftware.Sys.Internal.Public.CERT_TRUST_STATUS status=Apple.NativeInterop.CertEncodingHelper.GetTrustStatus(chainContext);
  errorStatus=status.dwErrorStatus;
  infoStatus=status.dwInfoStatus;
 }
 finally {
  nsoftware.Sys.Internal.Public.WinSSL.CertFreeCertificateChain(chainContext);
 }
}

/// <summary>
/// The decoded body of the "-----BEGIN label-----" block in text; null when the text holds no
/// such block.
/// </summary>
public static byte[] GetPemContent(string text, string label)
{
 // Without the exact BEGIN line for this label, null is returned and DecodePem is never called.
 // The search is ordinal and case-sensitive.
 if (text==null || text.IndexOf("-----BEGIN "+label+"-----",StringComparison.Ordinal)<0) return null;
 return StringHelper.DecodePem(StringHelper.ToBytes(text),label);
}

/// <summary>
/// Index of the first certificate (CertificateChoice or TrustedCertificateEntry) whose subject
/// the given subject contains, as is or normalised; failing that, of the first whose subject
/// contains the given one ignoring case; -1 when none matches. A null, empty or "*" subject takes
/// the first certificate. Null entries are skipped.
/// </summary>
public static int FindIndexBySubject(ObjectList entries, string subject)
{
 int partialMatch=-1;
 for (int i=0; i<entries.Count; i++) {
  // A TrustedCertificateEntry is unwrapped to its CertificateChoice. Any other type of entry
  // becomes null and is skipped.
  CertificateChoice choice=entries[i] is TrustedCertificateEntry ? ((TrustedCertificateEntry)entries[i]).Certificate : entries[i] as CertificateChoice;
  if (choice==null || choice.Certificate==null) continue;
  // The wildcard test is inside the loop, after the null check, so a wildcard subject selects the
  // first usable entry and not just index 0.
  if (subject==null || subject.Length==0 || subject.Equals("*")) return i;
  string name=ToBase64(choice.Certificate.Tbs.Subject.Entries);
  // An exact containment match returns at once. Otherwise only the first case-insensitive match is
  // kept as a fallback, so a later exact match still wins.
  if (ContainsName(name,subject)) return i;
  if (partialMatch<0 && (name.ToLowerInvariant().Contains(subject.ToLowerInvariant()) || NormalizeDn(name).ToLowerInvariant().Contains(NormalizeDn(subject.ToLowerInvariant())))) partialMatch=i;
 }
 return partialMatch;
}

/// <summary>
/// The name of a certificate store type (CertStoreTypes value); the file and blob variants share
/// one name.
/// </summary>
public static string GetFormatName(int storeType)
{
 switch (storeType) {
  case 0: return "User";
  case 1: return "Machine";
  case 2: case 3: return "PFX";
  case 4: case 5: return "JKS";
  case 6: case 7: return "PEM";
  case 8: case 9: return "Public Key";
  case 10: case 13: return "SSH Public Key";
  case 11: case 12: return "P7B";
  case 14: case 15: return "PPK";
  case 16: case 17: return "XML";
  case 18: case 19: return "JWK";
  case 20: return "Security Key";
  case 21: case 22: return "BCFKS";
  case 23: return "PKCS11";
  case 99: return "Auto";
  default: return "Unknown";
 }
}

/// <summary>
/// Splits PEM text into its blocks. For each "-----BEGIN label-----" ... "-----END label-----"
/// block the label goes to tags, its "Name: value" header lines to headers (a Hashtable, or null
/// when it has none) and its base64 body, decoded, to bodies. False when the text holds no block.
/// </summary>
protected internal static bool ParsePemData(string text, ObjectList tags, ObjectList headers, ObjectList bodies)
{
 // position marks where the next BEGIN search starts, so blocks are read in order and text between
 // blocks is ignored.
 int position=0;
 while (true) {
  int begin=text.IndexOf("-----BEGIN ",position,StringComparison.Ordinal);
  if (begin<0) break;
  // 11 is the length of "-----BEGIN ". The label is the trimmed text up to the next "-----", and 5
  // is the length of that dash run.
  int labelEnd=text.IndexOf("-----",begin+11,StringComparison.Ordinal);
  if (labelEnd<0) break;
  string label=text.Substring(begin+11,labelEnd-begin-11).Trim();
  string endLine="-----END "+label+"-----";
  int bodyStart=labelEnd+5;
  int end=text.IndexOf(endLine,bodyStart,StringComparison.Ordinal);
  // A BEGIN line without its END line fails the whole parse with error 280. A BEGIN whose label is
  // never closed by dashes just stops the loop.
  if (end<0) throw new EngineException(280,"Invalid PEM data: missing END "+label+" line.");
  System.Collections.Hashtable header=null;
  System.Text.StringBuilder body=new System.Text.StringBuilder();
  foreach (string rawLine in text.Substring(bodyStart,end-bodyStart).Split('\n')) {
   string line=rawLine.Trim();
   // Every line with a colon after its first character is read as a header. Base64 lines contain
   // no colon, and the trim also drops the '\r' of CRLF text.
   int colon=line.IndexOf(':');
   if (colon>0) {
    if (header==null) header=new System.Collections.Hashtable();
    header[line.Substring(0,colon).Trim()]=line.Substring(colon+1).Trim();
   }
   else body.Append(line);
  }
  tags.Add(label);
  // headers gets an entry (null when there are no headers) for every block, so the three lists
  // stay aligned by index.
  headers.Add(header);
  bodies.Add(StringHelper.FromBase64(body.ToString()));
  // The search resumes after this block's END line. For example, a certificate followed by a key
  // gives two entries in each list.
  position=end+endLine.Length;
 }
 return tags.Count>0;
}

/// <summary>
/// Fills the store from key material, whatever its format: PEM text (certificates, PKCS#7, and
/// private or public keys, each key then paired with its certificate), else binary PFX, DER
/// certificate, PKCS#7 or BCFKS, tried in that order with the password where one is used. With
/// allowText, short printable data that names an existing file is read from that file instead
/// (isText is then set). resultCode receives the CertStoreTypes value found, the blob variant for
/// data given in memory and the file variant for a file; trace gets a line per step. Throws 271
/// when nothing in the data can be read.
/// </summary>
public static void LoadKeyMaterial(CertificateStore store, byte[] data, bool allowText, string password, TextBuilder trace, bool[] isText, int[] resultCode)
{
 // The store is reset and the out values are cleared first, so an exception later leaves them
 // empty.
 store.Reset();
 if (isText!=null) isText[0]=false;
 if (resultCode!=null) resultCode[0]=0;
 bool fromFile=false;
 // Only short (under 1024 bytes), non-binary data is checked as a possible file name. Text that
 // starts with a PEM BEGIN line is never treated as a path.
 if (allowText && data.Length<1024 && !StringHelper.IsBinary(data)) {
  string path=StringHelper.BytesToString(data).Trim();
  if (!path.StartsWith("-----BEGIN ",StringComparison.OrdinalIgnoreCase) && PdfHelper.IsValidFileName(path) && File.Exists(path)) {
   if (trace!=null) trace.Append("Input data is in file format.\r\n");
   data=ReadFileBytes(path);
   fromFile=true;
   if (isText!=null) isText[0]=true;
  }
 }
 ObjectList tags=new ObjectList();
 ObjectList headers=new ObjectList();
 ObjectList bodies=new ObjectList();
 // PEM is tried before any binary format. Once ParsePemData finds a block, the binary attempts
 // below are never made for this input.
 if (!StringHelper.IsBinary(data) && ParsePemData(StringHelper.BytesToString(data),tags,headers,bodies)) {
  if (trace!=null) trace.Append("Parsed PEM input data successfully.\r\n");
  for (int i=0; i<tags.Count; i++) {
   string tag=(string)tags[i];
   byte[] body=(byte[])bodies[i];
   if (trace!=null) trace.Append("current tag: "+tag+"\r\n");
   StoreEntry entry=new StoreEntry();
   entry.RawBytes=body;
   int code;
   if (tag.Equals("PKCS7")) {
    entry.CertPackEntry=new Pkcs7CertificateLoader();
    entry.CertPackEntry.LoadCertificates(body);
    // Every block type reports a file code when the data came from a file and a blob code
    // otherwise, for example 6 or 7 for certificates and encrypted private keys.
    code=fromFile ? 11 : 12;
   }
   else if (tag.Equals("CERTIFICATE") || tag.Equals("X509 CERTIFICATE") || tag.Equals("TRUSTED CERTIFICATE")) {
    entry.CertEntry=new TrustedCertificateEntry(body);
    code=fromFile ? 6 : 7;
   }
   else if (tag.Equals("ENCRYPTED PRIVATE KEY")) {
    entry.KeyEntry=new KeyStore();
    ParsePkcs8Key(entry.KeyEntry,body,false,true,password);
    code=fromFile ? 6 : 7;
   }
   else if (tag.EndsWith("PRIVATE KEY") || tag.EndsWith("PUBLIC KEY")) {
    // A key block with a DEK-Info header (legacy PEM encryption) is refused with 271 rather than
    // decrypted.
    if (headers[i]!=null && ((System.Collections.Hashtable)headers[i]).ContainsKey("DEK-Info")) {
     throw new EngineException(271,"Cannot open certificate store: the "+tag+" is encrypted with a legacy PEM cipher; use PKCS#8 encryption.");
    }
    entry.KeyEntry=new KeyStore();
    // The block is re-armoured with its original label so that LoadKeyText receives PEM text
    // again.
    LoadKeyText(entry.KeyEntry,StringHelper.BytesToString(StringHelper.ToPem(body,tag)));
    code=tag.EndsWith("PUBLIC KEY") ? (fromFile ? 8 : 9) : (fromFile ? 6 : 7);
   }
   else {
    // Unknown labels are skipped, and only the trace records them. A text made only of unknown
    // blocks ends in the empty-store error below.
    if (trace!=null) trace.Append("Unknown PEM tag "+tag+" skipped.\r\n");
    continue;
   }
   store.AddEntry(entry);
   // The first recognised block decides resultCode. For example, a CERTIFICATE followed by a
   // PUBLIC KEY from a file reports 6, not 8.
   if (resultCode!=null && resultCode[0]==0) resultCode[0]=code;
  }
  // Keys are linked to their certificates only after all blocks are added, so the order of key and
  // certificate in the text does not matter.
  store.LinkKeysToCertificates();
  if (store.IsEmpty()) throw new EngineException(271,"Cannot open certificate store: no certificate or key found in the PEM data.");
  return;
 }
 EngineException lastError=null;
 // One StoreEntry is reused for every binary attempt. Each failed attempt resets its own field to
 // null, so only the format that succeeds stays set.
 StoreEntry binary=new StoreEntry();
 binary.RawBytes=data;
 try {
  binary.Pkcs12Bag=new Pkcs12Container();
  binary.Pkcs12Bag.ParseContainer(data,password);
  if (trace!=null) trace.Append("Input data is a PFX store.\r\n");
  store.AddEntry(binary);
  if (resultCode!=null) resultCode[0]=fromFile ? 2 : 3;
  return;
 }
 catch (Exception ex) { binary.Pkcs12Bag=null; lastError=ex as EngineException ?? new EngineException(ex); }
 try {
  binary.CertEntry=new TrustedCertificateEntry(data);
  if (trace!=null) trace.Append("Input data is a DER certificate.\r\n");
  store.AddEntry(binary);
  if (resultCode!=null) resultCode[0]=fromFile ? 6 : 7;
  return;
 }
 catch (Exception) { binary.CertEntry=null; }
 try {
  binary.CertPackEntry=new Pkcs7CertificateLoader();
  binary.CertPackEntry.LoadCertificates(data);
  if (trace!=null) trace.Append("Input data is a PKCS#7 certificate list.\r\n");
  store.AddEntry(binary);
  if (resultCode!=null) resultCode[0]=fromFile ? 11 : 12;
  return;
 }
 catch (Exception) { binary.CertPackEntry=null; }
 try {
  binary.ChainEntry=new BcfksKeyStore();
  binary.ChainEntry.LoadStore(data,password);
  if (trace!=null) trace.Append("Input data is a BCFKS store.\r\n");
  store.AddEntry(binary);
  if (resultCode!=null) resultCode[0]=fromFile ? 21 : 22;
  return;
 }
 catch (Exception) { binary.ChainEntry=null; }
 // Reached only when PFX, DER, PKCS#7 and BCFKS all fail. The error code is 271 in every case.
 throw new EngineException(271,"Cannot open certificate store: "+(lastError==null ? "unknown format." : EngineException.GetMessage(lastError)));
}

/// <summary>
/// Appends every certificate of a PEM text (see SplitPemCertificates) to the list.
/// </summary>
public static void LoadCertificateList(string text, IList<Certificate2> certificates)
{
 // Every certificate from SplitPemCertificates is appended to the list given, and nothing already
 // in it is removed.
 foreach (Certificate2 certificate in SplitPemCertificates(text)) certificates.Add(certificate);
}

  /// <summary>
  /// Returns true only when status[0] ends at 0. Bit 32 starts set and means "not trusted". When no
  /// platform branch applies, such as on Unix without CA files, it stays set and the result is
  /// false.
  /// </summary>
  public static bool   ValidateChain(Certificate2[] chain, bool pinned, bool includeLocalMachine, string caFiles, int[] status, int[] details){
   if (status==null) status=new int[1];
   status[0]=32;

   if (PdfConstants.RunningOnWindows()) {
   if (pinned) {
    if (details==null) details=new int[1];
    // Pinned validation on Windows builds the native chain of the leaf (chain[0]). status[0] is
    // reset to 0 so that it then holds the native error bits directly.
    status[0]=0;VerifyNativeChain(chain[0].GetNativeHandle(),ref status[0],ref details[0]);
    }
   else {
      List<Certificate2> roots=GetTrustedRootCas(includeLocalMachine);
      // Without pinning, only the last certificate of the chain is checked against the root list,
      // so the chain must end at or just below a trusted root.
      CheckCertAgainstList(chain[chain.Length-1].GetDerBytes(),roots,status);
   }


   }
   else if (IsCfAvailable()) {
    byte[][] encoded=new byte[chain.Length][];
    for (int k=0; k<chain.Length; k++) encoded[k]=chain[k].GetDerBytes();
    int result=EvaluateClientTrust(encoded);
    switch(result)
    {
     // Native results 1 and 4 both count as trusted. Any other value is kept in status[0] as it is
     // and makes the call return false.
     case 1: status[0]=0; break;
     case 4: status[0]=0; break;
     default: status[0]=result; break;
    }

   }
   else if (Environment.OSVersion.Platform==PlatformID.Unix && !StringHelper.IsNullOrEmptyText(caFiles)) {
    List<Certificate2> roots=LoadCertsFromFiles(caFiles);
    CheckCertAgainstList(chain[chain.Length-1].GetDerBytes(),roots,status);
   }

   return (status[0]==0);
  }

  /// <summary>
  /// Clears bit 32 of status[0] when the certificate either equals a trusted certificate byte for
  /// byte, or has an issuer DN equal to a trusted subject DN and passes VerifyCertificate against
  /// it. Other bits of status[0] are left unchanged.
  /// </summary>
  public static void CheckCertAgainstList(byte[] certBytes, List<Certificate2> trusted, int[] status){
   for (int i=0; i<trusted.Count; i++) {
    byte[] der=trusted[i].GetDerBytes();
    if (ByteBuffer2.SameBytes(certBytes,der)) {
     status[0]&=~32;
     return;
    }
   }

   Certificate2 cert=new Certificate2(certBytes);
   for (int i=0; i<trusted.Count; i++) {
    // The DN match only selects candidates. Trust needs the signature check to succeed, and an
    // exception there counts as a failed check.
    if (cert.GetIssuerDn().Equals(trusted[i].GetSubjectDn())) {
     bool verified=false;
     try {
      verified=VerifyCertificate(certBytes,trusted[i].GetDerBytes());
     } catch (Exception) { }
     if (verified) {
      status[0]&=~32;
      return;
     }
    }
   }
  }

  /// <summary>
  /// Reads the whole file into an array sized from the file length. An open failure raises
  /// ErrorCannotOpenFile, and a read failure or a short read raises ErrorCannotReadFile.
  /// </summary>
  public static byte[] ReadAllFileBytes(string fileName){
   FileSource stream=null;
   try {
    stream=new FileSource(fileName);
   } catch (IOException) {
    string message="Could not open file ("+fileName+").";
    throw new EngineException(PdfConstants.ErrorCannotOpenFile,message);
   }

   TempFile file=new TempFile(fileName);
   byte[] buffer=new byte[(int)(file.FileSize)];


   int read=0;
   int offset=0;
   try {
   // Reading stops on a 0-byte read or once the buffer is full. An empty file returns an empty
   // array, because the single 0-byte read leaves offset equal to the length 0.
   while ((read=stream.Read(buffer,offset,buffer.Length-offset))>0 && offset<buffer.Length) {
    offset=offset+read;
   }
   } catch (IOException) {
    throw new EngineException(PdfConstants.ErrorCannotReadFile,"Could not read file contents ("+fileName+").");
   } finally {
    try {stream.CloseStream(); } catch (IOException) {}
   }

   // A file that shrinks after its size was taken ends here instead of returning a partly filled
   // buffer.
   if (offset<buffer.Length) {
    string message="Could not read file contents: Reached unexpected EOF ("+fileName+").";
    throw new EngineException(PdfConstants.ErrorCannotReadFile,message);
   }

   return buffer;}

  /// <summary>
  /// Hashes the data with the named algorithm and returns EncodeRange(8, ...) of the hash as
  /// Latin-1 text. Null or empty data and a null hash give "".
  /// </summary>
  public static string DecryptToText(string algorithm, byte[] data){
   if (data==null || data.Length==0) return "";

   byte[] hash=PdfConstants.EmptyBytes;
   try {
   hash=CryptoProvider.ComputeHash(algorithm,data);
   if (hash==null) return "";
   } catch (Exception) {}
   return StringHelper.ToLatin1Text(StringHelper.EncodeRange(8,hash,0,hash.Length));
  }


  /// <summary>
  /// Returns the decoded body of the first PEM block. Data with no PEM block comes back unchanged,
  /// and the labels and headers are ignored.
  /// </summary>
  protected internal static byte[] UnwrapEnvelope(byte[] data){
   ObjectList first=new ObjectList();
   ObjectList second=new ObjectList();
   ObjectList third=new ObjectList();

   string pem=StringHelper.BytesAsText(data);
   bool found=ParsePemData(pem,first,second,third);

   if (found) return (byte[])third[0];
   return data;
  }


  public static byte[] EnsureSignBit(byte[] value){
   // Data that LooksBinary rejects is passed through DecodeByCode(1, ...). Data it accepts is
   // returned as it is.
   if (StringHelper.LooksBinary(value) == false) {
    value = StringHelper.DecodeByCode(1,value);
   }

   return value;}

  /// <summary>
  /// Calls EncryptPkcs8Key with no KDF name, 0 iterations and no explicit IV, so the key always
  /// comes from the PBKDF1 generator.
  /// </summary>
  public static byte[] EncryptPrivateKey(byte[] data, string password, string algorithm, byte[] salt, bool zeroIv){
   return EncryptPkcs8Key(data,password,algorithm,salt,zeroIv,null,0,null);
  }

  /// <summary>
  /// Despite the name, the provider is set up and run with DecryptBlocks. A null or "none"
  /// algorithm returns the data unchanged. Any other name must be one of those listed below, or
  /// error 271 is raised.
  /// </summary>
  public static byte[] EncryptPkcs8Key(byte[] data, string password, string algorithm, byte[] salt, bool zeroIv, string kdf, int iterations, byte[] explicitIv){
   if (algorithm!=null && !StringHelper.EqualsOrdinal(algorithm,"none")) {
    CryptoProvider provider=new CryptoProvider();
    byte[] key=null;
    byte[] emptyIv=null;
    string cipher="";
    int keyLength=0;
    bool splitKey=false;
    System.Security.Cryptography.PaddingMode padding=System.Security.Cryptography.PaddingMode.None;

    // All three 3DES names use a 24-byte key. Only DES-EDE3-CBC uses PKCS#7 padding. The other two
    // keep PaddingMode.None, and the CFB name also switches to CFB mode.
    if (algorithm.Equals("DES-EDE3-CBC") || algorithm.Equals("3des-cbc") || algorithm.Equals("DES-EDE3-CFB")) {
     cipher="3des";
     keyLength=24;
     if (algorithm.Equals("DES-EDE3-CBC")) padding=System.Security.Cryptography.PaddingMode.PKCS7;
    }
    else if (StringHelper.EqualsOrdinal(algorithm,"AES-128-CBC")) {
     cipher="aes";
     keyLength=16;
     padding=System.Security.Cryptography.PaddingMode.PKCS7;
    }
    else if (StringHelper.EqualsOrdinal(algorithm,"AES-256-CBC")) {
     cipher="aes";
     keyLength=32;
     padding=System.Security.Cryptography.PaddingMode.PKCS7;
    }
    else if (StringHelper.EqualsOrdinal(algorithm,"DES-CBC") || StringHelper.EqualsOrdinal(algorithm,"RC2-CBC")) {
     // DES and RC2 derive 16 bytes. Because of splitKey, the first 8 are the key and the last 8
     // the IV.
     cipher=StringHelper.EqualsOrdinal(algorithm,"DES-CBC")?"des":"rc2";
     keyLength=16;
     padding=System.Security.Cryptography.PaddingMode.PKCS7;
     splitKey=true;
    }
    else {
     string message="Cannot open certificate store: Unknown algorithm identifer \""+algorithm+"\".";
     throw new EngineException(271,message);
    }

    key=new byte[keyLength];
    if (zeroIv) emptyIv=new byte[8];

    try {
     byte[] keySalt=salt;
     byte[] iv;
     // A KDF name containing "hmac" selects PBKDF2 with the given iterations and salt. Any other
     // or absent name uses the PBKDF1 generator.
     if (!StringHelper.IsNullOrEmptyText(kdf) && kdf.Contains("hmac")) {
      key=CryptoProvider.DeriveKeyPbkdf2(kdf,StringHelper.GetBytes(password),keySalt,iterations,key.Length);
     }
     else {
      // The PBKDF1 route is blocked in FIPS mode, and that error is rethrown unchanged by the
      // catch below.
      if (PdfConstants.FipsEnabled) throw new EngineException(PdfConstants.FipsNotSupportedError,"PBKDF1 is not supported in FIPS mode");
      // PBKDF1 uses at most the first 8 salt bytes. For example, a 16-byte salt gives keySalt =
      // salt[0..8].
      if (salt!=null && salt.Length>8) keySalt=StringHelper.SliceBytes(salt,0,8);
      Pbkdf1Generator generator=new Pbkdf1Generator();
      if (kdf!=null) generator.SetAlgorithm(kdf);
      generator.SetPassword(password);
      generator.SetSalt(keySalt);
      generator.GenerateInto(iterations,key,null,zeroIv);
     }

     // IV choice, from weakest to strongest: salt, or 8 zero bytes with zeroIv; then a non-empty
     // explicit IV; then, for DES and RC2, the derived key bytes, which override everything else.
     iv=zeroIv?emptyIv:salt;
     if (explicitIv!=null && explicitIv.Length!=0) iv=explicitIv;
     if (splitKey) {
      iv=StringHelper.SliceBytes(key,8,8);
      key=StringHelper.SliceBytes(key,0,8);
     }

     // Cipher setup and decryption on the shared provider run under cipherLock.
     lock (cipherLock) {
      provider.InitializeSymmetric(cipher,key,iv,true,algorithm.EndsWith("CFB",StringComparison.Ordinal)?System.Security.Cryptography.CipherMode.CFB:System.Security.Cryptography.CipherMode.CBC,padding);
      data=provider.DecryptBlocks(data,0,data.Length,true);
     }
    } catch (Exception ex) {
     // Errors other than the FIPS error are wrapped as 271, with the original exception attached
     // as the cause.
     if (ex is EngineException && ((EngineException)ex).GetCode()==PdfConstants.FipsNotSupportedError) throw;
     string message="Cannot open certificate store: Could not decrypt data ("+EngineException.TextOf(ex)+").";
     throw new EngineException(ex,271,message);
    }
   }
   return data;
  }

  /// <summary>
  /// Makes a 24-byte key with the PBKDF1 generator at 0 iterations and the first 8 salt bytes. It
  /// encrypts with 3DES-CBC and PKCS#7 padding, using the salt as IV, or 8 zero bytes with zeroIv.
  /// Any failure becomes error 271.
  /// </summary>
  public static byte[] Encrypt3Des(byte[] data, string password, byte[] salt, bool zeroIv){
   try {
    CryptoProvider provider=new CryptoProvider();
    byte[] key=new byte[24];
    Pbkdf1Generator generator=new Pbkdf1Generator();
    generator.SetPassword(password);
    if (salt!=null && salt.Length>8) generator.SetSalt(StringHelper.SliceBytes(salt,0,8));
    else generator.SetSalt(salt);
    generator.GenerateInto(0,key,null,zeroIv);
    byte[] iv=zeroIv?new byte[8]:salt;
    provider.InitializeSymmetric("3des",key,iv,false,System.Security.Cryptography.CipherMode.CBC,System.Security.Cryptography.PaddingMode.PKCS7);
    data=provider.EncryptBlocks(data,0,data.Length,true);
   } catch (Exception ex) {
    string message="Could not encrypt data ("+EngineException.TextOf(ex)+").";
    throw new EngineException(271,message);
   }
   return data;
  }

  /// <summary>
  /// A random 8-byte salt is used both for the key and as the IV. It is written into the DEK-Info
  /// header through EncodeCased. LoadKeyMaterial refuses key blocks that carry such a DEK-Info
  /// header.
  /// </summary>
  public static byte[] EncodePemEncrypted(byte[] data, string label, string password){
   byte[] salt=CryptoProvider.GenerateRandomBytes(8);
   byte[] encrypted=Encrypt3Des(data,password,salt,false);
   string headers="Proc-Type: 4,ENCRYPTED\r\nDEK-Info: DES-EDE3-CBC,"+StringHelper.BytesAsText(StringHelper.EncodeCased(8,salt,true))+"\r\n\r\n";
   return StringHelper.EncodeArmored(encrypted,label,5,64,headers);
  }

  /// <summary>
  /// Fills an RSAPrivateKey structure (version 0) from the parameters, passing every integer
  /// through PrependZeroByte. It then wraps the structure in a PKCS#8 info with the rsaEncryption
  /// OID.
  /// </summary>
  private static CertificateRequestInfo BuildRsaPkcs8(System.Security.Cryptography.RSAParameters parameters){
   RsaPrivateKey key=new RsaPrivateKey();
   key.version.intValue=0;
   key.modulus.content=PrependZeroByte(parameters.Modulus);
   key.publicExponent.content=PrependZeroByte(parameters.Exponent);
   key.privateExponent.content=PrependZeroByte(parameters.D);
   key.prime1.content=PrependZeroByte(parameters.P);
   key.prime2.content=PrependZeroByte(parameters.Q);
   key.exponent1.content=PrependZeroByte(parameters.DP);
   key.exponent2.content=PrependZeroByte(parameters.DQ);
   key.coefficient.content=PrependZeroByte(parameters.InverseQ);
   // otherPrimeInfos is marked with an unknown length, while attributes is marked with a known
   // length.
   key.otherPrimeInfos.lengthKnown=false;

   CertificateRequestInfo info=new CertificateRequestInfo();
   info.Version.intValue=0;
   info.PrivateKeyAlgorithm.AlgorithmOid.oidString="1.2.840.113549.1.1.1";
   info.PrivateKeyData.content=key.GetEncoded();
   info.attributes.lengthKnown=true;
   return info;
  }

  /// <summary>
  /// The DSA domain (P, Q, G) goes into the algorithm parameters under the id-dsa OID, and the
  /// private key field holds only the encoded integer X.
  /// </summary>
  private static CertificateRequestInfo BuildDsaPkcs8(System.Security.Cryptography.DSAParameters parameters){
   DssParameters domain=new DssParameters();
   domain.generator.content=PrependZeroByte(parameters.G);
   domain.prime.content=PrependZeroByte(parameters.P);
   domain.subPrime.content=PrependZeroByte(parameters.Q);
   ModulusInteger privateValue=new ModulusInteger();
   privateValue.content=PrependZeroByte(parameters.X);

   CertificateRequestInfo info=new CertificateRequestInfo();
   info.Version.intValue=0;
   info.PrivateKeyAlgorithm.AlgorithmOid.oidString="1.2.840.10040.4.1";
   info.PrivateKeyAlgorithm.Parameters=domain;
   info.PrivateKeyData.content=privateValue.GetEncoded();
   info.attributes.lengthKnown=true;
   return info;
  }

  /// <summary>
  /// Raw-curve keys (IsRawKey) store the private value as an OCTET STRING under the key's own OID,
  /// without parameters. Other curves store an ECPrivateKey structure under id-ecPublicKey, with
  /// the curve OID as the parameter.
  /// </summary>
  private static CertificateRequestInfo BuildEcPkcs8(CurveNames key){
   CertificateRequestInfo info=new CertificateRequestInfo();
   info.Version.intValue=0;
   if (key.IsRawKey()) {
    BerCodec codec=new BerCodec();
    codec.WriteOctets(key.PrivateValue);
    info.PrivateKeyData.content=codec.EncodeToBytes();
    info.PrivateKeyAlgorithm.AlgorithmOid.oidString=key.GetOid();
    info.PrivateKeyAlgorithm.Parameters.lengthKnown=false;
    info.attributes.lengthKnown=false;
    // With a public key present, the version becomes 1 and the public value is written with tag
    // 129 (context-specific [1]) into rawAttributes.
    if (key.HasPublicKey()) {
     info.Version.intValue=1;
     BerCodec publicCodec=new BerCodec();
     publicCodec.WriteBytesWithTag(key.PublicValue,129);
     info.rawAttributes=publicCodec.EncodeToBytes();
    }
   }
   else {
    BerCodec codec=new BerCodec();
    codec.BeginSequence();
    codec.WriteIntegerValue(1);
    // The private scalar is padded to the curve's coordinate length before being written as an
    // OCTET STRING (tag 4).
    byte[] privateBytes=CurveNames.LeftPad(key.PrivateBytes,CurveNames.GetCoordinateLength(key.GetCurrentCurveId()));
    codec.WriteBytesWithTag(privateBytes,4);
    byte[] publicBytes=key.GetEncodedPoint(false);
    // Tag 161 opens an explicit [1] holding the uncompressed public point as a BIT STRING (tag 3).
    // The two End calls close the tag and then the outer SEQUENCE, in that order.
    codec.BeginTaggedContent(161);
    codec.WriteUnsignedBytes(publicBytes,3);
    codec.EndExplicitSequence();
    codec.EndSequence();
    info.PrivateKeyData.content=codec.EncodeToBytes();
    Asn1ObjectIdentifierElement curve=new Asn1ObjectIdentifierElement();
    curve.oidString=key.GetOid();
    info.PrivateKeyAlgorithm.AlgorithmOid.oidString="1.2.840.10045.2.1";
    info.PrivateKeyAlgorithm.Parameters=curve;
    info.attributes.lengthKnown=true;
   }
   return info;
  }

  /// <summary>
  /// Creates a new key pair of the chosen algorithm and size, then a certificate signed with it,
  /// and returns the two packed as PFX with the given password, friendly name and PFX algorithm.
  /// </summary>
  public static byte[] ExportPrivateKey(string subject, int serial, string password, int validFrom, int validTo, Certificate2 certificate, Pkcs12Options options, ObjectList extensions, int keySize, string signatureAlgorithm, string keyAlgorithm, string friendlyName, string pfxAlgorithm){
   if (StringHelper.IsNullOrEmptyText(keyAlgorithm)) {
    // With no algorithm given, the default is RSA. The certificate's key algorithm is checked
    // before the options', and DSA, EC and EdDSA map to "DSA", "ECDSA_P256" and "Ed25519". A name
    // given explicitly is used as it is, except that "X957_DSA" becomes "DSA".
    keyAlgorithm="RSA"; // default
    if (certificate!=null && certificate.GetKeyAlgorithmName().Equals("X957_DSA")) keyAlgorithm="DSA";
    else if (certificate!=null && certificate.GetKeyAlgorithmName().Equals("IdEcPublicKey")) keyAlgorithm="ECDSA_P256";
    else if (certificate!=null && certificate.GetKeyAlgorithmName().Equals("EdDSA")) keyAlgorithm="Ed25519";
    else if (options!=null && options.GetPublicKeyAlgorithm().Equals("X957_DSA")) keyAlgorithm="DSA";
    else if (options!=null && options.GetPublicKeyAlgorithm().Equals("IdEcPublicKey")) keyAlgorithm="ECDSA_P256";
    else if (options!=null && options.GetPublicKeyAlgorithm().Equals("EdDSA")) keyAlgorithm="Ed25519";
   }
   else if (StringHelper.EqualsOrdinal(keyAlgorithm,"X957_DSA")) keyAlgorithm="DSA";
   
   // CreateCertificate and EncodePfx get the same key store, so the certificate and the exported
   // private key belong to the same key pair.
   KeyStore store=CreateKeyFromAlgorithm(keyAlgorithm,keySize);
   return EncodePfx(CreateCertificate(store,subject,serial,validFrom,validTo,certificate,extensions,signatureAlgorithm),password,store,certificate,friendlyName,pfxAlgorithm);
  }
}


}

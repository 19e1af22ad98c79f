/*
 * Loads a certificate store from bytes and answers lookups on it. WriteSection records the source
 * and calls LoadStore. LoadStore fills Certificates from a CertificateStore and sets Key,
 * Attributes and sometimes PublicKey from its active key, so it must run before any lookup.
 * GetNode, GetNamed and GetNodeWithData all go through FindCertificate, which picks an entry, may
 * switch the active key, and returns a CertificateInfo. GetLeaf, GetName and Exists then read that
 * key. Other methods export keys as PEM or build a chain by issuer name. The write and signing
 * operations throw.
 */
using System;
using System.Collections;
namespace PdfSigning{
internal class CertificateStoreBase:SecurityProviderBase, IPdfDocument, IDisposable{
protected internal AsymmetricKeyBase Key;
protected internal String SubjectFilter="";
protected internal App.Core.ObjectList Certificates=new App.Core.ObjectList();
protected internal String SelectedSubject="";
protected internal int ProviderType;
protected internal byte[] RawData=EmptyBytes;
protected internal String SourceName="";
protected internal byte[] PublicKey=EmptyBytes;
protected internal byte[] LastFingerprint=EmptyBytes;
protected internal System.Collections.Hashtable Attributes=new System.Collections.Hashtable();
private CertificateStore certificateStore;
protected internal CertificateStoreBase():base(new object())
{}
 /// <summary>
 /// A lone "*" becomes the empty string, so "*" and "" mean the same. LoadStore passes this filter
 /// to BuildKeyRecord, so it only takes effect if set before WriteSection.
 /// </summary>
 public void SetSubjectFilter(String filter)
 {
SubjectFilter=StringUtil.TrimValue(filter);
if(SubjectFilter.Equals("*"))
 {
SubjectFilter="";
}
}
/// <summary>
/// The third argument is kept in SourceName, which LoadStore passes as the password to
/// CertificateStore.LoadBytes. A copy of data is kept in RawData.
/// </summary>
public  virtual void WriteSection(int sourceType,byte[] data,String password)
 {
SourceName=password;
ProviderType=sourceType;
RawData=StringUtil.CopyBytes(data);
LoadStore(sourceType,data);
}
public  virtual void Compact()
 {
}
private void LoadStore(int sourceType,byte[] data)
 {
switch(sourceType)
 {
// For these source types the bytes hold a file name, so the file's contents replace data before
// loading.
case 6:case 8:case 13:case 14:case 16:case 18:case 21:
data=CertificateBuilder.ReadAllFileBytes(StringUtil.BytesToString(data));
break;
}

// Null or empty input returns without loading any certificate or key, and without error.
if(data==null || data.Length==0)
 {
return;
}

String loadMessage="";
try
 {
certificateStore=new CertificateStore();
certificateStore.LoadBytes(data,CertificateBuilder.IsStringTag(sourceType),SourceName);
// A store without an active key is treated as invalid. The load message is captured before
// throwing so that the catch block can tell password and cipher errors apart.
if(certificateStore.GetActiveKey()==null)
 {
loadMessage=certificateStore.GetLoadMessage();
throw new PdfException("Invalid certificate data");
}

App.Core.ObjectList loaded=certificateStore.GetAllCertificates();
for(int index=0;index<loaded.Count;++index)
 {
CertificateParser parser=(CertificateParser)loaded[index];
CertificateEntry entry=new CertificateEntry();
entry.Certificate=parser.Certificate;
entry.SubjectName=CertificateStoreBase.GetSubjectName(parser.Certificate);
Certificates.Add(entry);
}

if(certificateStore.GetActiveKey()!=null)
 {
Key=CertificateBuilder.BuildKeyRecord(certificateStore.GetActiveKey(),SubjectFilter);
Attributes=certificateStore.GetActiveKey().Properties;
// When the active key lacks required values but the store holds a custom key, PublicKey gets its
// PEM body. A nonempty PublicKey later makes FindCertificate describe the bare key instead of a
// certificate.
if(!certificateStore.GetActiveKey().HasRequiredValues() && certificateStore.HasCustomKey())
 {
PublicKey=certificateStore.GetActiveKey().GetPublicKeyPemBody();
if(PublicKey.Length==0)
 {
// If the key gave no PEM body, it is exported and the BEGIN and END PUBLIC KEY lines, ending in
// CRLF, are removed, leaving the base64 body.
String pem=CertificateBuilder.ExportPkcs8Unencrypted(certificateStore.GetActiveKey());
pem=pem.Replace("-----BEGIN PUBLIC KEY-----\r\n","").Replace("-----END PUBLIC KEY-----\r\n","");
PublicKey=StringUtil.ToBytes(pem);
}

}

}

}
catch(PdfException error)
 {
// Errors are mapped in order. A key password message gives code 280. An unavailable cipher gives
// ErrorUnknown with that message. Any other ErrorUnknown exception is rethrown unchanged.
// Everything else becomes code 271 with the original message appended.
if(loadMessage.Contains(CertificateBuilder.KeyPasswordError))
 {
throw new PdfException(280,CertificateBuilder.KeyPasswordError);
}

if(loadMessage.Contains(CertificateBuilder.CipherUnavailableMessage))
 {
throw new PdfException(ErrorUnknown,CertificateBuilder.CipherUnavailableMessage);
}

if(error.GetCode()==ErrorUnknown)
 {
throw error;
}

String message="The certificate store could not be opened: "+PdfException.GetMessage(error);
throw new PdfException(271,message);
}

// A private key with no certificate gets a generated certificate, so that lookups and chain
// building still have an entry. IsGenerated marks it, and FindCertificate matches it for any
// subject.
if(Certificates.Count==0 && Key!=null && Key.GetPrivateKey()!=null)
 {
CertificateEntry generated=new CertificateEntry();
generated.Certificate=CreateGeneratedCertificate(Key);
StringUtil.Validate(GetRawBytes(generated.Certificate));
generated.SubjectName=GetSubjectName(generated.Certificate);
generated.IsGenerated=true;
Certificates.Add(generated);
}

}

/// <summary>
/// The subject is CN=pem_key_ plus a fresh suffix and the signature uses SHA1. A
/// CryptographicException is wrapped in PdfException so that callers see one exception type.
/// </summary>
private static CertificateChoice3 CreateGeneratedCertificate(AsymmetricKeyBase key)
 {
CertificateChoice3 certificate=new CertificateChoice3();
KeyStoreEntry paramsInformation=new KeyStoreEntry();
CertificateBuilder.LoadKeyFromParts(paramsInformation,key);
try
 {
certificate.SequenceOption=CertificateBuilder.IssueCertificate(paramsInformation,"CN=pem_key_"+StringUtil.NewSuffix(),1,0,365,null,null,"SHA1");
}
catch(System.Security.Cryptography.CryptographicException error)
 {
throw new PdfException(error);
}

return certificate;
}

public System.Collections.Hashtable GetTable()
 {
return Attributes;
}

public App.Core.ObjectList GetCertificates()
 {
return Certificates;
}

/// <summary>
/// A nonempty thumbprint decides every entry in FindCertificate, so the empty issuer, subject and
/// encoded arguments are never consulted.
/// </summary>
public virtual CertificateInfo GetNode(String thumbprint)
 {
return FindCertificate("","","",null,thumbprint);
}

/// <summary>
/// When both values are nonempty, the issuer branch decides every entry and the subject and encoded
/// tests are skipped.
/// </summary>
public virtual CertificateInfo GetNamed(String issuer,String serialNumber)
 {
return FindCertificate(issuer,serialNumber,"",null,null);
}

public virtual CertificateInfo GetNodeWithData(String subject,byte[] encoded)
 {
return FindCertificate("","",subject,encoded,null);
}

/// <summary>
/// Which rules apply depends on the arguments set. A thumbprint wins first, then issuer plus
/// serial, then subject and encoded bytes. If no entry matches and PublicKey is empty, code 272 is
/// thrown.
/// </summary>
protected internal virtual CertificateInfo FindCertificate(String issuer,String serialNumber,String subject,byte[] encoded,String thumbprint)
 {
CertificateEntry match=null;
if(thumbprint!=null)
 {
// Lowercased before the case-sensitive Equals below, so that an uppercase hex thumbprint can still
// match.
thumbprint=thumbprint.ToLower(System.Globalization.CultureInfo.InvariantCulture);
}

for(int index=0;index<Certificates.Count;++index)
 {
CertificateEntry entry=(CertificateEntry)Certificates[index];
if(thumbprint!=null && thumbprint.Length>0)
 {
String entryThumbprint="";
// The hex length chooses the hash: 32 characters is the 16-byte MD5, 40 the 20-byte SHA-1, 64 the
// 32-byte SHA-256. Any other nonempty length throws code 272 on the first entry; an empty store
// never reaches this check.
if(thumbprint.Length==32)
 {
entryThumbprint=entry.GetMd5Thumbprint();
}
else if(thumbprint.Length==40)
 {
entryThumbprint=entry.GetSha1Thumbprint();
}
else if(thumbprint.Length==64)
 {
entryThumbprint=entry.GetSha256Thumbprint();
}
else
 {
throw new PdfException(272,"Unsupported thumbprint hash algorithm.");
}

if(!entryThumbprint.Equals(thumbprint))
 {
continue;
}

match=entry;
break;
}

// Unlike the thumbprint case this does not break, so when several entries match, the last one
// wins. The serial is compared case-insensitively.
if(issuer.Length>0 && serialNumber.Length>0)
 {
String entryIssuer=GetIssuerName(entry.Certificate);
String entrySerial=GetSerialNumber(entry.Certificate);
if(entryIssuer.Equals(issuer) && entrySerial.ToUpper(System.Globalization.CultureInfo.InvariantCulture).Equals(serialNumber.ToUpper(System.Globalization.CultureInfo.InvariantCulture)))
 {
match=entry;
}

continue;
}

String entrySubject=GetSubjectName(entry.Certificate);
// "*" takes the first entry and ends the scan. A generated entry also wins at once; it only exists
// when the store had no certificates, so it is the sole entry.
if(subject.Equals("*") || entry.IsGenerated)
{
match=entry;
break;
}

if(StringUtil.EqualsIgnoreCase(entrySubject,subject) || StringUtil.EqualsIgnoreCase(CertificateBuilder.NormalizeDistinguishedName(entrySubject),CertificateBuilder.NormalizeDistinguishedName(subject)))
 {
match=entry;
break;
}
else if(match==null)
 {
// In the substring fallback, the plain or normalized subject is tested. Only the first entry
// containing the requested subject is kept, and a later exact match still replaces it.
if(entrySubject.ToLower(System.Globalization.CultureInfo.InvariantCulture).IndexOf(subject.ToLower(System.Globalization.CultureInfo.InvariantCulture),StringComparison.OrdinalIgnoreCase)>-1 || CertificateBuilder.NormalizeDistinguishedName(entrySubject).ToLower(System.Globalization.CultureInfo.InvariantCulture).IndexOf(CertificateBuilder.NormalizeDistinguishedName(subject.ToLower(System.Globalization.CultureInfo.InvariantCulture)),StringComparison.OrdinalIgnoreCase)>-1)
 {
match=entry;
}

}

// This runs for every entry that was not stopped above. An entry whose raw bytes equal encoded,
// after StripPrivateKeyWrapper, replaces any earlier substring match.
if(StringUtil.BytesEqual(CertificateBuilder.StripPrivateKeyWrapper(encoded),GetRawBytes(entry.Certificate)))
 {
match=entry;
}

}

CertificateInfo info=new CertificateInfo();
// A loaded bare public key takes priority over any match. Key types 1 to 4 pick the algorithm
// name, and the thumbprints are computed over the key bytes after EnsureLeadingZeroByte, not over
// a certificate.
if(PublicKey!=null && PublicKey.Length!=0)
 {
info.SetRawData(PublicKey);
if(Key.GetKeyType()==1)
 {
info.SetKeyAlgorithm("RSA_RSA");
}
else if(Key.GetKeyType()==2)
 {
info.SetKeyAlgorithm("X957_DSA");
}
else if(Key.GetKeyType()==3)
 {
info.SetKeyAlgorithm("IdEcPublicKey");
}
else if(Key.GetKeyType()==4)
 {
info.SetKeyAlgorithm("EdDSA");
}

byte[] keyBytes=CertificateBuilder.EnsureLeadingZeroByte(PublicKey);
info.SetMd5Thumbprint(CertificateBuilder.ComputeHexHash("MD5",keyBytes));
info.SetSha1Thumbprint(CertificateBuilder.ComputeHexHash("SHA1",keyBytes));
info.SetSha256Thumbprint(CertificateBuilder.ComputeHexHash("SHA256",keyBytes));
if(Key!=null)
 {
info.SetKeySize(Key.GetKeySize());
}

// Validity dates come only from the JWK-NotBefore and JWK-NotAfter attributes. When they are
// absent, the dates stay unset.
if(CoreUtilities.SyncContains(Attributes,"JWK-NotBefore"))
 {
info.SetNotBefore((String)CoreUtilities.SyncGet(Attributes,"JWK-NotBefore"));
}

if(CoreUtilities.SyncContains(Attributes,"JWK-NotAfter"))
 {
info.SetNotAfter((String)CoreUtilities.SyncGet(Attributes,"JWK-NotAfter"));
}

}
else if(match!=null)
 {
// Selecting by subject switches the active key in certificateStore, so Key and Attributes now
// follow the found certificate. Later calls to GetLeaf, GetName and Exists use that key.
SelectedSubject=GetSubjectName(match.Certificate);
if(certificateStore!=null)
 {
certificateStore.SelectBySubject(SelectedSubject);
Key=CertificateBuilder.BuildKeyRecord(certificateStore.GetActiveKey(),SubjectFilter);
Attributes=certificateStore.GetActiveKey().Properties;
}

byte[] rawData=GetRawBytes(match.Certificate);
info.SetRawData(rawData);
info.SetNotBefore(GetNotBefore(match.Certificate));
info.SetNotAfter(GetNotAfter(match.Certificate));
info.SetExtensions(GetExtensions(match.Certificate));
info.SetIssuer(GetIssuerName(match.Certificate));
info.SetIssuerHash(GetIssuerNameHash(match.Certificate));
info.SetSubject(match.SubjectName);
info.SetKeyAlgorithm(GetKeyAlgorithm(match.Certificate));
info.SetKeySize(GetKeySize(match.Certificate));
info.SetSerialNumber(GetSerialNumber(match.Certificate));
info.SetSignatureAlgorithm(GetSignatureAlgorithm(match.Certificate));
info.SetSelectedSubject(SelectedSubject);
info.SetSubjectHash(GetSubjectNameHash(match.Certificate));
info.SetMd5Thumbprint(CertificateBuilder.ComputeHexHash("MD5",rawData));
info.SetSha1Thumbprint(CertificateBuilder.ComputeHexHash("SHA1",rawData));
info.SetSha256Thumbprint(CertificateBuilder.ComputeHexHash("SHA256",rawData));
info.SetVersion(GetVersion(match.Certificate));
info.SetFriendlyName(match.FriendlyName);
info.SetGenerated(match.IsGenerated);
}
else
 {
throw new PdfException(272,"Cannot find specified certificate.");
}

// Only a successful lookup reaches this point, so LastFingerprint always belongs to the last
// returned info.
LastFingerprint=info.GetFingerprint();
return info;
}

public virtual void RemoveNode(String name)
 {
throw new PdfException(ErrorPlatformUnavailable,"Not implemented.");
}

protected internal byte[] GetRawBytes(CertificateChoice3 certificate)
 {
return StringUtil.CopyBytes(certificate.GetBytes());
}

protected internal String GetNotBefore(CertificateChoice3 certificate)
 {
// The ASN.1 time is decoded according to its tag, converted to local time and formatted as a
// two-digit day, three-letter month, four-digit year and 24-hour time.
return Asn1Time.FormatDate(CertificateBuilder.ConvertToLocal(CertificateBuilder.DecodeAsn1Time(certificate.SequenceOption.signedBundle.Validity.NotBefore.ExpectedTag,certificate.SequenceOption.signedBundle.Validity.NotBefore.TimeText)),"dd-MMM-yyyy HH:mm:ss");
}

protected internal String GetNotAfter(CertificateChoice3 certificate)
 {
return Asn1Time.FormatDate(CertificateBuilder.ConvertToLocal(CertificateBuilder.DecodeAsn1Time(certificate.SequenceOption.signedBundle.Validity.NotAfter.ExpectedTag,certificate.SequenceOption.signedBundle.Validity.NotAfter.TimeText)),"dd-MMM-yyyy HH:mm:ss");
}

protected internal App.Core.ObjectList GetExtensions(CertificateChoice3 certificate)
 {
// A certificate without an encoded extensions field yields an empty list rather than null.
if(certificate.SequenceOption.signedBundle.Extensions.IsEncoded)
 {
ExtensionSet extensions=new ExtensionSet();
extensions.DecodeComplete(certificate.SequenceOption.signedBundle.Extensions.Content);
return CertificateBuilder.BuildExtensionList(extensions);
}

return new App.Core.ObjectList();
}

protected internal String GetIssuerName(CertificateChoice3 certificate)
 {
return CertificateBuilder.EncodeBuffer(certificate.SequenceOption.signedBundle.Issuer.NameBuffer);
}

protected internal String GetIssuerNameHash(CertificateChoice3 certificate)
 {
return CertificateBuilder.EncodeBufferWrapped(certificate.SequenceOption.signedBundle.Issuer.NameBuffer,true);
}

protected internal static String GetPublicKeyBytes(CertificateChoice3 certificate)
 {
return CertificateBuilder.PublicKeyToPem(certificate.SequenceOption.signedBundle.PublicKeyInfo);
}

protected internal String GetKeyAlgorithm(CertificateChoice3 certificate)
 {
return CertificateBuilder.GetKeyAlgorithmName(certificate.SequenceOption.signedBundle.PublicKeyInfo);
}

protected internal int GetKeySize(CertificateChoice3 certificate)
 {
return CertificateBuilder.GetPublicKeySize(certificate.SequenceOption.signedBundle.PublicKeyInfo);
}

protected internal String GetSerialNumber(CertificateChoice3 certificate)
 {
byte[] serialBytes=certificate.SequenceOption.signedBundle.SerialNumber.Content;
// The serial is read as a positive number in uppercase hex, then left-padded to two characters per
// byte so that leading zero bytes survive. For example, bytes 00 8F give "8F", which is padded to
// "008F".
String serial=new BigNumber(1,serialBytes).ToRadixString(16).ToUpper(System.Globalization.CultureInfo.InvariantCulture);
for(int length=serial.Length;length<serialBytes.Length*2;++length)
 {
serial="0"+serial;
}

return serial;
}

protected internal String GetSignatureAlgorithm(CertificateChoice3 certificate)
 {
return CertificateBuilder.GetSignatureAlgorithmName(certificate.SequenceOption.signerAlgorithm.Algorithm.Oid);
}

protected internal static String GetSubjectName(CertificateChoice3 certificate)
 {
return CertificateBuilder.EncodeBuffer(certificate.SequenceOption.signedBundle.Subject.NameBuffer);
}

protected internal static String GetSubjectNameHash(CertificateChoice3 certificate)
 {
return CertificateBuilder.EncodeBufferWrapped(certificate.SequenceOption.signedBundle.Subject.NameBuffer,true);
}

protected internal String GetVersion(CertificateChoice3 certificate)
 {
// The stored version is zero-based: 0 gives V1, 1 gives V2 and 2 gives V3. Any other value yields
// an empty string.
switch(((VersionInteger)certificate.SequenceOption.signedBundle.VersionTag.content).Value)
 {
case 0:
return "V1";
case 1:
return "V2";
case 2:
return "V3";
default:
 return "";
}
}

/// <summary>
/// The subject is ignored. The key returned is the current Key, which a prior FindCertificate call
/// may have switched to the found certificate.
/// </summary>
public virtual AsymmetricKey GetLeaf(String subject)
 {
if(Key!=null)
 {
return Key.GetPrivateKey();
}

return null;
}

/// <summary>
/// With a Key loaded, its public key is returned without searching. Otherwise the entries are
/// scanned, and neither "*" nor an exact match stops the scan, so the last such entry wins. No
/// match gives null.
/// </summary>
public virtual IPublicKeyInfo GetDatum(String subject,byte[] encoded)
 {
if(Key!=null)
 {
return Key.GetPublicKey();
}

CertificateEntry match=null;
for(int index=0;index<Certificates.Count;++index)
 {
CertificateEntry entry=(CertificateEntry)Certificates[index];
if(subject.Equals("*"))
{
match=entry;
}
else if(GetSubjectName(entry.Certificate).Equals(subject))
 {
match=entry;
}
else if(match==null)
 {
if(GetSubjectName(entry.Certificate).IndexOf(subject,StringComparison.OrdinalIgnoreCase)>-1)
 {
match=entry;
}

}

if(StringUtil.BytesEqual(CertificateBuilder.StripPrivateKeyWrapper(encoded),GetRawBytes(entry.Certificate)))
 {
match=entry;
}

}

if(match==null)
 {
return null;
}

return GetKeyObject(match.Certificate);
}

protected internal IPublicKeyInfo GetKeyObject(CertificateChoice3 certificate)
 {
if(certificate==null)
 {
return null;
}

return CertificateBuilder.ImportPublicKey(certificate.SequenceOption.signedBundle.PublicKeyInfo);
}

public virtual String GetText(String subject,byte[] encoded)
 {
CertificateEntry match=null;
for(int index=0;index<Certificates.Count;++index)
 {
CertificateEntry entry=(CertificateEntry)Certificates[index];
if(subject.Equals("*"))
{
match=entry;
}
else if(GetSubjectName(entry.Certificate).Equals(subject))
 {
match=entry;
}
else if(match==null)
 {
if(GetSubjectName(entry.Certificate).IndexOf(subject,StringComparison.OrdinalIgnoreCase)>-1)
 {
match=entry;
}

}

if(StringUtil.BytesEqual(CertificateBuilder.StripPrivateKeyWrapper(encoded),GetRawBytes(entry.Certificate)))
 {
match=entry;
}

}

byte[] keyBytes=EmptyBytes;
IPublicKeyInfo publicKey=null;
if(match!=null && match.Certificate!=null)
 {
publicKey=GetKeyObject(match.Certificate);
}
else if(Key!=null)
 {
publicKey=Key.GetPublicKey();
}

if(publicKey!=null)
 {
keyBytes=publicKey.GetEncoded();
}

return StringUtil.ToText(StringUtil.ToPem(keyBytes,"PUBLIC KEY"));
}

public virtual String GetName(String subject)
 {
// Provider types 20 and 23 are refused with code 288 outside the try, so that exception reaches
// the caller. A missing Key or any exception inside returns null, while a Key with no private part
// gives a PEM of empty bytes.
if(ProviderType==20 || ProviderType==23)
 {
throw new PdfException(288,"PKCS#11 private key cannot be exported");
}
try
 {
if(Key==null)
 {
return null;
}

AsymmetricKey privateKey=Key.GetPrivateKey();
byte[] keyBytes=EmptyBytes;
if(privateKey!=null)
 {
keyBytes=privateKey.GetEncoded();
}

return StringUtil.ToText(StringUtil.ToPem(keyBytes,"PRIVATE KEY"));
}
catch(Exception)
 {
}

return null;
}

public virtual bool Exists(String subject)
 {
try
 {
if(ProviderType==20 || ProviderType==23)
 {
// A missing handle attribute makes the unboxing throw. The catch then turns that into false.
return ((ulong)CoreUtilities.SyncGet(Attributes,"PKCS11_PRIVATE_KEY_HANDLE")!=0);
}

if(Key==null)
 {
return false;
}

return Key.GetPrivateKey()!=null;
}
catch(Exception)
 {
}

return false;
}

public virtual String GetValue(String subject)
 {
return "";
}

/// <summary>
/// With a key loaded, the result is its key type, the same code FindCertificate maps to an
/// algorithm name. Without one, certificates give -1 and an empty store gives 0.
/// </summary>
public virtual int GetCount()
 {
if(Key==null)
 {
if(Certificates.Count>0)
 {
return -1;
}

return 0;
}

return Key.GetKeyType();
}

public virtual Certificate2[] GetElements(String subject)
 {
App.Core.ObjectList chain=new App.Core.ObjectList();
CertificateChoice3 selected=null;
for(int index=0;index<Certificates.Count;++index)
 {
CertificateEntry entry=(CertificateEntry)Certificates[index];
// The last entry whose SubjectName equals subject exactly is taken. With none, the first entry
// starts the chain, and an empty store yields an empty array.
if(entry.SubjectName.Equals(subject))
 {
selected=entry.Certificate;
}

}

if(selected==null && Certificates.Count>0)
 {
selected=((CertificateEntry)Certificates[0]).Certificate;
}

if(selected!=null)
 {
chain.Add(new Certificate2(StringUtil.ToPem(GetRawBytes(selected),"CERTIFICATE")));
AddIssuers(selected,chain);
}

return (Certificate2[])chain.ToArray(typeof(Certificate2));
}

/// <summary>
/// The walk goes up by issuer name and stops at a certificate whose subject equals its issuer. A
/// candidate is added only if it verifies the certificate's signature. A CryptographicException
/// moves on to the next candidate, and the first verified issuer ends the loop before recursing
/// from it.
/// </summary>
private void AddIssuers(CertificateChoice3 certificate,App.Core.ObjectList chain)
 {
String subjectName=GetSubjectName(certificate);
String issuerName=GetIssuerName(certificate);
if(subjectName.Equals(issuerName))
 {
return;
}

for(int index=0;index<Certificates.Count;++index)
 {
CertificateEntry entry=(CertificateEntry)Certificates[index];
String entrySubject=GetSubjectName(entry.Certificate);
if(issuerName.Equals(entrySubject))
 {
Certificate2 issuerCertificate=new Certificate2(StringUtil.ToPem(GetRawBytes(entry.Certificate),"CERTIFICATE"));
try
 {
if(CertificateBuilder.VerifyCertificateSignature(certificate.SequenceOption,issuerCertificate))
 {
chain.Add(issuerCertificate);
AddIssuers(entry.Certificate,chain);
break;
}

}
catch(System.Security.Cryptography.CryptographicException)
 {
}

}

}

}

public virtual void AddContext(CertificateManager manager)
 {
for(int index=0;index<Certificates.Count;++index)
 {
CertificateChoice3 certificate=((CertificateEntry)Certificates[index]).Certificate;
// Every entry is reported as a PEM CERTIFICATE with its subject, issuer and serial. The last
// argument is always false here.
manager.ReportCertList(StringUtil.ToPem(GetRawBytes(certificate),"CERTIFICATE"),GetSubjectName(certificate),GetIssuerName(certificate),GetSerialNumber(certificate),false);
}

}

/// <summary>
/// This and the following virtual write and signing operations always throw
/// ErrorPlatformUnavailable in this class, apart from GetHandle, which returns zero.
/// </summary>
public virtual void AddSignature(String name,int first,int second,int third,Certificate2 certificate,CertificateInfo info,App.Core.ObjectList items,String algorithm,int flags,String first1,String second1,String third1,String fourth1)
 {
throw new PdfException(ErrorPlatformUnavailable,"Functionality not available");
}

public virtual byte[] GetBytes(String name)
 {
throw new PdfException(ErrorPlatformUnavailable,"Functionality not available");
}

public virtual void WriteHeader(byte[] data,String first,String second,int flags)
 {
throw new PdfException(ErrorPlatformUnavailable,"Functionality not available");
}

public virtual void AddNode(String name,int first,int second,int third,Certificate2 certificate,CertificateInfo info,App.Core.ObjectList items,String algorithm,int flags,String first1,String second1,String third1)
 {
throw new PdfException(ErrorPlatformUnavailable,"Functionality not available");
}

public virtual String FormatBytes(byte[] data,int offset,int length,int flags,String algorithm)
 {
throw new PdfException(ErrorPlatformUnavailable,"Functionality not available");
}

public virtual IntPtr GetHandle()
 {
return IntPtr.Zero;
}

public virtual void SetHandle(IntPtr handle)
 {
throw new PdfException(ErrorPlatformUnavailable,"Functionality not available");
}

}
}

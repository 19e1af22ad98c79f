/*
 * Loads certificates from a PKCS#7 signed-data blob rather than a key store. WriteSection
 * optionally reads a file, strips a PEM or PKCS #7 SIGNED DATA text wrapper, and hands the decoded
 * bytes to ParseContent. ParseContent fills Certificates and SortChain orders them issuer before
 * subject by name links. GetNodeWithData returns certificate details without touching any key, and
 * ExtractLeaf finds the end of the chain. The static CreateEmptyMessage and AddCertificate build a
 * signed-data message from certificate bytes.
 */
namespace PdfSigning{
using System;

internal class Pkcs7Importer : CertificateStoreBase, IPdfDocument, IDisposable{

protected internal Pkcs7Importer(){
}

/// <summary>
/// LoadStore is not called here, so Key stays null and the password argument is unused.
/// </summary>
public override void WriteSection(int sourceType,byte[] data,String password)
 {
byte[] beginMarker;byte[] endMarker;
// Source type 11 means data holds a file name. An ill-formed path and a failed read throw
// different codes, and each message names only the file part.
if(sourceType==11)
 {
String fileName=StringUtil.BytesToString(data);
App.Core.FileInfoWrapper fileInfo=new App.Core.FileInfoWrapper(fileName);
if(!CoreUtilities.IsWellFormedPath(fileName))
 {
throw new PdfException(ErrorInvalidPadding,"Could not open file ("+fileInfo.GetFileName()+").");
}

try
 {
data=CertificateBuilder.ReadFileBytes(fileName);
}
catch(Exception)
 {
throw new PdfException(ErrorBufferTooSmall,"Could not read file ("+fileInfo.GetFileName()+").");
}

}

beginMarker=StringUtil.ToBytes("-----BEGIN PKCS7-----");
endMarker=StringUtil.ToBytes("-----END PKCS7-----");
// The header must start at byte 0. The body runs from after the header and its CR/LF bytes up to
// the byte before the END marker, with trailing CR/LF removed, so a header, \r\n, body, \r\n and
// END marker yields just the body.
if(ByteBuffer.RegionEquals(beginMarker,0,data,0,beginMarker.Length))
 {
int start=beginMarker.Length;
while(start<data.Length && (data[start]==13 || data[start]==10))
{
start+=1;
}

int end=ByteBuffer.IndexOf(data,endMarker);
if(end<0)
 {
throw new PdfException(0,"Cannot find '-----END PKCS7-----' in the P7B file.");
}

end-=1;
while(end>=0 && (data[end]==13 || data[end]==10))
{
end-=1;
}

data=StringUtil.DecodeBase64(StringUtil.SubArray(data,start,end-start+1));
}
else if(StringUtil.IsText(data))
 {
String text=StringUtil.BytesToString(data);
int begin=text.IndexOf("-----BEGIN PKCS #7 SIGNED DATA-----",StringComparison.OrdinalIgnoreCase);
if(begin>=0)
 {
int finish=text.IndexOf("-----END PKCS #7 SIGNED DATA-----",begin,StringComparison.OrdinalIgnoreCase);
if(finish>begin)
 {
begin+="-----BEGIN PKCS #7 SIGNED DATA-----".Length;
text=StringUtil.SubstringBetween(text,begin,finish);
text=text.Replace("\r","").Replace("\n","").Replace("\t","").Replace(" ","");
try
 {
data=StringUtil.FromBase64(text);
}
catch(Exception)
 {
}

}

}

}

ParseContent(data);
}

private void ParseContent(byte[] data)
 {
ContentInfoDecoder decoder=new ContentInfoDecoder();
decoder.DecodeComplete(data);
// Anything other than signed-data content throws code 271, whereas decoder errors propagate
// unchanged.
if(!(decoder.contentTag.content is SignedDataContent2))
 {
throw new PdfException(271,"Blob is not a correct PKCS7 structure.");
}

SignedDataContent2 signedData=(SignedDataContent2)decoder.contentTag.content;
for(int index=0;index<signedData.CertificateSetTag.ChildCount();++index)
 {
CertificateEntry entry=new CertificateEntry();
entry.Certificate=(CertificateChoice3)signedData.CertificateSetTag.GetChild(index);
entry.SubjectName=CertificateStoreBase.GetSubjectName(entry.Certificate);
Certificates.Add(entry);
}

SortChain(Certificates);
}

/// <summary>
/// Starting from the first certificate, issuers found by name are inserted in front until none is
/// left. Then certificates issued by the last element are appended. Entries not linked to this
/// chain are dropped. For example, [B issued by A, A, C issued by B] becomes [A, B, C].
/// </summary>
private void SortChain(App.Core.ObjectList entries)
 {
if(entries.Count<=1)
 {
return;
}

App.Core.ObjectList sorted=new App.Core.ObjectList();
CertificateEntry current=(CertificateEntry)entries[0];

entries.RemoveAt(0);
sorted.Add(current);
while(true)
 {
CertificateEntry issuer=FindLinked(current,entries,true);
if(issuer==null)
 {
break;
}

current=issuer;
sorted.InsertAt(current,0);
}

current=(CertificateEntry)sorted[sorted.Count-1];
while(true)
 {
CertificateEntry subject=FindLinked(current,entries,false);
if(subject==null)
 {
break;
}

current=subject;
sorted.Add(current);
}

entries.Clear();
for(int index=0;index<sorted.Count;++index)
 {
entries.Add(sorted[index]);
}
}

/// <summary>
/// Each candidate found is removed from entries, so that SortChain cannot pick the same certificate
/// twice. Only the first name match counts.
/// </summary>
private CertificateEntry FindLinked(CertificateEntry entry,App.Core.ObjectList entries,bool findIssuer)
 {
String subjectName=CertificateStoreBase.GetSubjectName(entry.Certificate);
String issuerName=GetIssuerName(entry.Certificate);
if(findIssuer)
 {
for(int index=0;index<entries.Count;++index)
 {
CertificateEntry candidate=(CertificateEntry)entries[index];
String candidateSubject=CertificateStoreBase.GetSubjectName(candidate.Certificate);
if(issuerName.Equals(candidateSubject))
 {
entries.RemoveAt(index);
return candidate;
}

}

}
else
 {
for(int index=0;index<entries.Count;++index)
 {
CertificateEntry candidate=(CertificateEntry)entries[index];
String candidateIssuer=GetIssuerName(candidate.Certificate);
if(subjectName.Equals(candidateIssuer))
 {
entries.RemoveAt(index);
return candidate;
}

}

}

return null;
}

/// <summary>
/// The matching is like the base, but neither "*" nor an exact match stops the scan, so the last
/// one wins. No key is switched and the generated flag is not set.
/// </summary>
public override CertificateInfo GetNodeWithData(String subject,byte[] encoded)
 {
CertificateEntry match=null;
for(int index=0;index<Certificates.Count;++index)
 {
CertificateEntry entry=(CertificateEntry)Certificates[index];
String entrySubject=CertificateStoreBase.GetSubjectName(entry.Certificate);
if(subject.Equals("*"))
 {
match=entry;
}
else if(StringUtil.EqualsIgnoreCase(entrySubject,subject) || StringUtil.EqualsIgnoreCase(CertificateBuilder.NormalizeDistinguishedName(entrySubject),CertificateBuilder.NormalizeDistinguishedName(subject)))
 {
match=entry;
}
else if(match==null)
 {
if(entrySubject.ToLower(System.Globalization.CultureInfo.InvariantCulture).IndexOf(subject.ToLower(System.Globalization.CultureInfo.InvariantCulture),StringComparison.OrdinalIgnoreCase)>-1 || CertificateBuilder.NormalizeDistinguishedName(entrySubject).ToLower(System.Globalization.CultureInfo.InvariantCulture).IndexOf(CertificateBuilder.NormalizeDistinguishedName(subject.ToLower(System.Globalization.CultureInfo.InvariantCulture)),StringComparison.OrdinalIgnoreCase)>-1)
 {
match=entry;
}

}

if(StringUtil.BytesEqual(CertificateBuilder.StripPrivateKeyWrapper(encoded),GetRawBytes(entry.Certificate)))
 {
match=entry;
}

}

CertificateInfo info=new CertificateInfo();
if(match!=null)
 {
SelectedSubject=CertificateStoreBase.GetSubjectName(match.Certificate);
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
info.SetSubjectHash(CertificateStoreBase.GetSubjectNameHash(match.Certificate));
info.SetMd5Thumbprint(CertificateBuilder.ComputeHexHash("MD5",rawData));
info.SetSha1Thumbprint(CertificateBuilder.ComputeHexHash("SHA1",rawData));
info.SetSha256Thumbprint(CertificateBuilder.ComputeHexHash("SHA256",rawData));
info.SetVersion(GetVersion(match.Certificate));
info.SetFriendlyName(match.FriendlyName);
}
else
 {
throw new PdfException(272,"Cannot find specified certificate.");
}

LastFingerprint=info.GetFingerprint();
return info;
}

public static ContentInfoDecoder CreateEmptyMessage()
 {
ContentInfoDecoder message=new ContentInfoDecoder();
message.contentTag=new ExplicitTagWrapper();
SignedDataContent2 signedData=new SignedDataContent2();
message.contentTag.content=signedData;
// These are the standard PKCS#7 identifiers: data for the inner content info and signed-data for
// the outer content type.
signedData.ContentInfo.contentTypeOid.Oid="1.2.840.113549.1.7.1";
signedData.ContentInfo.contentTypeOid.SetEncoded(false);
signedData.ContentInfo.contentTag.SetEncoded(false);
message.contentTypeOid.Oid="1.2.840.113549.1.7.2";
return message;
}

/// <summary>
/// The wrapper and signed-data content are created if absent and set up as in CreateEmptyMessage.
/// Content of another type makes the cast throw, and decoding errors in data propagate.
/// </summary>
public static void AddCertificate(ContentInfoDecoder message,byte[] data)
 {
if(message.contentTag==null)
 {
message.contentTag=new ExplicitTagWrapper();
}

SignedDataContent2 signedData=(SignedDataContent2)message.contentTag.content;
if(signedData==null)
 {
signedData=new SignedDataContent2();
message.contentTag.content=signedData;
signedData.ContentInfo.contentTypeOid.Oid="1.2.840.113549.1.7.1";
signedData.ContentInfo.contentTypeOid.SetEncoded(false);
signedData.ContentInfo.contentTag.SetEncoded(false);
}

CertificateChoice3 certificate=new CertificateChoice3();
EncryptedContentInfo certificateData=new EncryptedContentInfo();
certificateData.DecodeComplete(data);
certificate.SequenceOption=certificateData;
signedData.CertificateSetTag.AddChild(certificate);
}

/// <summary>
/// Picks the first certificate whose issuer is another certificate's subject while its own subject
/// issues no other certificate. For [A, B issued by A, C issued by B] that is C. A lone certificate
/// or any exception gives null.
/// </summary>
public byte[] ExtractLeaf()
 {
if(Certificates.Count==0)
 {
return null;
}

try
 {
String[] issuers=new String[Certificates.Count];
String[] subjects=new String[Certificates.Count];
for(int index=0;index<Certificates.Count;++index)
 {
issuers[index]=GetIssuerName(((CertificateEntry)Certificates[index]).Certificate);
subjects[index]=CertificateStoreBase.GetSubjectName(((CertificateEntry)Certificates[index]).Certificate);
}

for(int candidate=0;candidate<Certificates.Count;++candidate)
 {
bool hasIssuer=false;
bool issuesOther=false;
for(int other=0;other<Certificates.Count;++other)
 {
if(other!=candidate)
 {
if(!hasIssuer && issuers[candidate].Equals(subjects[other]))
 {
hasIssuer=true;
}

if(!issuesOther && subjects[candidate].Equals(issuers[other]))
 {
issuesOther=true;
}

}

}

if(hasIssuer && !issuesOther)
 {
return GetRawBytes(((CertificateEntry)Certificates[candidate]).Certificate);
}

}

return null;
}
catch(Exception)
 {
return null;
}
}

}
}

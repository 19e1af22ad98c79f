/*
 * Wraps a CMS/PKCS#7 ContentInfo and lets callers read, verify, build and extend signatures with
 * it. DecodeContent parses raw bytes into _contentInfo, which most readers then walk, usually
 * using only the first SignerInfo; these readers cover signer count, timestamps, revocation data
 * and certificates. ComputeSignature instead fills _contentInfo through SignedDataBuilder, and
 * Encode serialises the result. Before that build, attributes, certificates and pending revocation
 * data are gathered by AddSigningCertificateAttribute, AddSignaturePolicy and
 * ReadCertificatesAndCrls. VerifySignature parses a separate signature blob, accepts it when any
 * one signer verifies, and records the signer certificate and the embedded certificates.
 * Encryption and decryption go through S/MIME helpers that receive this object and the event sink.
 */
namespace PdfSigning {
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
internal class CmsSignedMessage : DocumentBase {
/// <summary>
/// Event sink for signer identification during verification and for status reports; VerifySigner
/// skips the event when it is null.
/// </summary>
private ITextEvents _events;
private IPdfSaver _saver;
/// <summary>
/// Revocation entries collected by ReadCertificatesAndCrls and passed to the builder as its
/// ExtraAttributes; null until the first entry arrives and again after Reset.
/// </summary>
private System.Collections.Generic.List<PdfSigning.OcspSingleRequest> _pendingCrls;
/// <summary>
/// OCSP responses collected by ReadCertificatesAndCrls; ComputeSignature merges them into the first
/// signer's unsigned attributes after the signed data is built.
/// </summary>
private System.Collections.Generic.List<PdfSigning.OcspResponse> _pendingOcspResponses;
/// <summary>
/// Reader over _content, created by DecodeContent only when the trimmed content is non-empty.
/// </summary>
private PdfSigning.Asn1Reader _reader;
/// <summary>
/// Holds the certificate cached by GetSignerCertificate, or the one found by the latest signer
/// lookup in VerifySigner.
/// </summary>
private PdfSigning.Certificate2 _signerCertificate;
/// <summary>
/// Certificates added with AddExtraCertificate; EncryptFileAsync hands them to the encoder as its
/// recipients.
/// </summary>
private App.Core.ObjectList _extraCertificates = new App.Core.ObjectList();
/// <summary>
/// Shared certificate list with several roles. AddMatchedCertificate fills it without duplicates,
/// and LoadSignerCertificates rebuilds it with one entry per signer. VerifySignature replaces it
/// with the signature's embedded certificates, and ComputeSignature passes it to the builder as
/// Recipients.
/// </summary>
private System.Collections.Generic.List<PdfSigning.Certificate2> _certificates = new System.Collections.Generic.List<PdfSigning.Certificate2>();
/// <summary>
/// Attributes queued for the next signature by the signing-certificate, policy and Adobe revocation
/// helpers; ComputeSignature passes them to the builder as Certificates.
/// </summary>
private AttributeSet _attributes = new AttributeSet();
private byte[] _content = SecurityProviderBase.EmptyBytes;
/// <summary>
/// Parsed or built structure that the read helpers walk and Encode serialises; Reset does not
/// replace it.
/// </summary>
private PdfSigning.ContentInfo _contentInfo = new PdfSigning.ContentInfo();

public void SetEventSink(ITextEvents events) { _events = events; }
/// <summary>
/// The saver is later handed to SignedDataBuilder as ExternalSigner in ComputeSignature.
/// </summary>
public void SetOptions(IPdfSaver saver) { _saver = saver; }
/// <summary>
/// Returns gathered state to its starting values so the object can be reused; _contentInfo is kept,
/// so readers still see the last parsed or built structure.
/// </summary>
public void Reset() {
_content = SecurityProviderBase.EmptyBytes; _signerCertificate = null; _certificates.Clear(); _attributes.Reset(); _extraCertificates.Clear(); _reader = null; _pendingCrls = null; _pendingOcspResponses = null;
}
/// <summary>
/// Trims the decoded bytes and parses them as a ContentInfo. Empty input leaves _reader null and
/// _contentInfo unchanged. A parse failure is rethrown with code 828 and the inner message
/// appended.
/// </summary>
public void DecodeContent(byte[] data) { _content = PdfSigning.PdfUtil.TrimDecodedBytes(data);
if (_content.Length != 0) {_reader = new Asn1Reader(_content); try {
_contentInfo.ReadContentInfo(_reader);
}catch(PdfSigning.PdfException e){throw new PdfSigning.PdfException(e, 828, "Invalid PKCS#7 data. " + PdfSigning.PdfException.GetErrorMessage(e));}
}}
	public byte[] GetContent()
	 { return _content; }

	public int GetContentLength()
	 { return _content.Length; }

	/// <summary>
	/// Resolves the signer certificate lazily: a cached value is returned at once. Otherwise, when
	/// content was decoded, LoadSignerCertificates scans the signers and caches the first
	/// certificate it finds. The result is null when no embedded certificate matches any signer.
	/// </summary>
	public PdfSigning.Certificate2 GetSignerCertificate()
	 { if (_signerCertificate != null)
	  return _signerCertificate;
	 if (_content.Length != 0)
	  LoadSignerCertificates();
	 if (_signerCertificate == null) { return null;} 
	return _signerCertificate;}

	public PdfSigning.Certificate2 FindSignerInfo()
	 {  GetPrimarySignerInfo();
	 return null;}

	public void AddExtraCertificate(PdfSigning.Certificate2 certificate) { _extraCertificates.Add(certificate); }
	public int GetExtraCertificateCount() { return _extraCertificates.Count; }
public List<PdfSigning.Certificate2> GetMatchedCertificates() { return _certificates; }

/// <summary>
/// An entry that PdfUtil.ContainsEntry already reports as present is skipped, so adding the same
/// certificate twice leaves one entry.
/// </summary>
public void AddMatchedCertificate(PdfSigning.Certificate2 certificate) { if (!PdfSigning.PdfUtil.ContainsEntry(_certificates, certificate)) { _certificates.Add(certificate); }
}
/// <summary>
/// Adds each certificate in order through AddMatchedCertificate, so duplicates within the list or
/// against existing entries are dropped.
/// </summary>
public void AddMatchedCertificates(List<PdfSigning.Certificate2> certificates) { for (int count = (certificates).Count, i = 0; i < count; i++) { AddMatchedCertificate(certificates[i]); }
}
/// <summary>
/// Feeds the bytes to a CmsEnvelopeDecryptor that reports through the event sink, with lenient
/// recipient matching turned off and an empty name argument.
/// </summary>
public void ProcessStream(byte[] data) {
CmsEnvelopeDecryptor decryptor = new CmsEnvelopeDecryptor(_events);
decryptor.SetLenientRecipientMatch(false);
App.Core.ByteArrayContent input = new App.Core.ByteArrayContent(data);
decryptor.DecodeStream("", input);
}
/// <summary>
/// Asynchronous counterpart of ProcessStream with the same decryptor settings.
/// </summary>
public async Task ProcessStreamAsync(byte[] data) {
CmsEnvelopeDecryptor decryptor = new CmsEnvelopeDecryptor(_events);
decryptor.SetLenientRecipientMatch(false);
App.Core.ByteArrayContent input = new App.Core.ByteArrayContent(data);
await decryptor.DecodeStreamAsync("", input).ConfigureAwait(false);
}

/// <summary>
/// Decrypts for the given recipient certificate through a SecureMimeProcessor that receives this
/// object and writes plain bytes to a buffer. Strict certificate checks are on, the flags can skip
/// the expiry and revocation checks, and no rollover certificate is used. Encodings are decoded and
/// line endings normalised. If the processor reports no successful decryption, a 10192 exception is
/// thrown instead of any partial output being returned.
/// </summary>
public byte[] DecryptContent(PdfSigning.Certificate2 certificate, byte[] data, bool ignoreExpiry, bool ignoreRevocation) {
App.Core.ByteBuffer2 output = new App.Core.ByteBuffer2();
App.Core.ByteArrayContent input = new App.Core.ByteArrayContent(data);
SecureMimeProcessor processor = new SecureMimeProcessor(_events, this, output);
processor.SetStrictCertChecks(true);
processor.SetIsEncrypted(true);
processor.SetIgnoreExpiry(ignoreExpiry);
processor.SetIgnoreRevocation(ignoreRevocation);
processor.SetRecipientCertificate(certificate);
processor.SetRolloverCertificate(null);
processor.SetAutoDecodeEncodings(true);
processor.SetNormalizeLineEndings(true);
processor.ProcessHeadersAndContent("", input);
if (!processor.GetDecryptionSucceeded()) { throw new PdfSigning.PdfException(10192, "Unable to decrypt message."); }
return output.ToArray();
}
/// <summary>
/// Asynchronous twin of DecryptContent; the processor settings of the two methods must stay
/// identical.
/// </summary>
public async Task<byte[]> DecryptContentAsync(PdfSigning.Certificate2 certificate, byte[] data, bool ignoreExpiry, bool ignoreRevocation) {
App.Core.ByteBuffer2 output = new App.Core.ByteBuffer2();
App.Core.ByteArrayContent input = new App.Core.ByteArrayContent(data);
SecureMimeProcessor processor = new SecureMimeProcessor(_events, this, output);
processor.SetStrictCertChecks(true);
processor.SetIsEncrypted(true);
processor.SetIgnoreExpiry(ignoreExpiry);
processor.SetIgnoreRevocation(ignoreRevocation);
processor.SetRecipientCertificate(certificate);
processor.SetRolloverCertificate(null);
processor.SetAutoDecodeEncodings(true);
processor.SetNormalizeLineEndings(true);
await processor.ProcessHeadersAndContentAsync("", input).ConfigureAwait(false);
if (!processor.GetDecryptionSucceeded()) { throw new PdfSigning.PdfException(10192, "Unable to decrypt message."); }
return output.ToArray();
}

/// <summary>
/// Builds an S/MIME encoding stream addressed to the certificates from AddExtraCertificate. The
/// stream is copied into a buffer in 64 KiB chunks until ReadAsync returns 0. Only an IOException
/// during the copy is turned into a 10220 PdfException; other exceptions pass through unchanged.
/// </summary>
public async Task<byte[]> EncryptFileAsync(byte[] data, string algorithm, bool useOaep, string hashAlgorithm, string signerIdentity, string recipientIdentity) {
App.Core.ByteBuffer2 output = new App.Core.ByteBuffer2();
App.Core.ByteArrayContent input = new App.Core.ByteArrayContent(data);
App.Core.ByteStream encoded;
SmimeEncoder encoder = new SmimeEncoder(this);
encoder.SetAlgorithm(algorithm);
encoder.SetRecipients(_extraCertificates);
encoder.SetUseOaep(useOaep);
encoder.SetHashAlgorithm(hashAlgorithm);
encoder.SetSignerIdentity(signerIdentity);
encoder.SetRecipientIdentity(recipientIdentity);
encoded = encoder.CreateEncodingStream(input, true, false, false, "", false, 0);
try {
byte[] buffer = new byte[65536];
int count;
while ((count = await encoded.ReadAsync(buffer).ConfigureAwait(false)) > 0) {
await output.WriteAsync(buffer, 0, count).ConfigureAwait(false);
}
buffer = null;
}
 catch(System.IO.IOException ex) {
throw new PdfException(10220, "Unable to encrypt stream (" + PdfException.GetExceptionMessage(ex, true) + ").");
}
return output.ToArray();
}

/// <summary>
/// Parses a CMS signature and accepts it when any one signer verifies. The structure must hold
/// SignedData, at least one SignerInfo and exactly one digest algorithm, or a 10196 error is thrown
/// before any signer is tried.
/// </summary>
public void VerifySignature(byte[] data, byte[] signature, bool isHash, bool requirePss, bool flag) { ContentInfo contentInfo = new ContentInfo();
Asn1Reader reader = new Asn1Reader(signature);
try {
contentInfo.ReadContentInfo(reader);
}catch(PdfSigning.PdfException ex) {
throw new PdfSigning.PdfException(10196, "Failed to parse CMS signature. " + PdfSigning.PdfException.GetErrorMessage(ex));
}
PdfSigning.SignedData2 signedData = contentInfo.SignedPayload;
if (signedData == null) { throw new PdfSigning.PdfException(10196, "Not a correct CMS signature."); }
int signerCount = signedData.SignerInfos.Count;
if (signerCount <= 0) { throw new PdfSigning.PdfException(10196, "No signers in CMS signature."); }
if (signedData.DigestAlgorithms.Count != 1) { throw new PdfSigning.PdfException(10196, "CMS signature contains more than one digest algorithm or no digest algorithm."); }
// Empty or null data means the content should come from inside the signature. That fallback
// applies only when isHash is false and encapsulated content exists; otherwise data goes on
// unchanged.
if (data == null || (data).Length == 0) {
if (!isHash && signedData.EncapContent.Content != null) { data = signedData.EncapContent.ContentBytes; }
}
string errorMessage = "";
int errorCode = 0;
// Signers are tried in order, and the first success ends the loop with the message cleared. Only
// the first failure's message and code are kept. Example: signers 0 and 1 fail and signer 2
// succeeds, so nothing is thrown; if all three fail, signer 0's error is thrown.
for (int i = 0; i < signerCount; i++) {
try {
VerifySigner(data, isHash, contentInfo, i, requirePss);
errorMessage = "";
break;
}catch(Exception ex) {
if (errorMessage.Length == 0) { errorMessage = "Unable to verify signature: " + PdfSigning.PdfException.GetErrorMessage(ex);
errorCode = PdfSigning.PdfException.GetErrorCode(ex); }
continue;
}
}
// Check for error.
if (errorMessage.Length > 0) { throw new PdfSigning.PdfException(errorCode, errorMessage);
}
// After success, the shared list is replaced by every certificate embedded in the signature, in
// stored order.
_certificates.Clear();
if (signedData.Certificates != null) AddAllCertificates(signedData.Certificates, _certificates);
}
/// <summary>
/// Verifies one signer. Its digest algorithm must equal the single SignedData digest algorithm, PSS
/// is enforced when required, and its certificate must be found. The content digest is then
/// recomputed and the signature value checked with the certificate's key. Every failure throws;
/// success returns normally. _signerCertificate is set before the signature check.
/// </summary>
private void VerifySigner(byte[] data, bool isHash, PdfSigning.ContentInfo contentInfo, int index, bool requirePss) { PdfSigning.SignerInfo signer = contentInfo.SignedPayload.SignerInfos[index];
PdfSigning.AlgorithmIdentifier digestAlgorithm = contentInfo.SignedPayload.DigestAlgorithms[0];
string hashName = PdfSigning.AlgorithmNameNormalizer.FromOid(digestAlgorithm.AlgorithmOid);
if (!digestAlgorithm.AlgorithmOid.Equals(signer.DigestAlgorithm.AlgorithmOid)) { throw new PdfSigning.PdfException(10196, "CMS signature contains different digest algorithms."); }
// 1.2.840.113549.1.1.10 identifies RSASSA-PSS; any other signature algorithm is treated as
// non-PSS.
bool usesPss = signer.SignatureAlgorithm.AlgorithmOid.Equals("1.2.840.113549.1.1.10");

if (requirePss && !usesPss) { throw new PdfSigning.PdfException(10196, "CMS signature was not signed with RSA-PSS."); }
// Issuer, hex serial and the optional subject key id feed the event and the error text; keyId
// stays empty when the identifier carries no subject key id.
string issuer = signer.Sid.IssuerAndSerial.Issuer.ToString();
string serial = PdfSigning.StringUtil.ToHex(signer.Sid.IssuerAndSerial.SerialNumber);
string keyId = "";
if (signer.Sid.SubjectKeyId != null) {
keyId = PdfSigning.StringUtil.ToHex(signer.Sid.SubjectKeyId);
}
// Embedded certificates are searched first, then _certificates as candidates, so certificates
// matched beforehand can supply a signer certificate the signature itself does not carry.
PdfSigning.Certificate2 certificate = FindSignerCertificate(contentInfo, index, _certificates);
// Invoke event.
if (_events != null) {
byte[] rawData = ProtocolConstants.EmptyBytes;
if (certificate != null) { rawData = certificate.GetRawData(); }
_events.SetBinary(issuer, serial, keyId, rawData);
}
if (certificate == null) { certificate = FindSignerCertificate(contentInfo, index, _certificates); }
if (certificate == null) {
string message = "Cannot find the signer certificate with issuer [" + issuer + "] and serial number [" + serial + "].";
throw new PdfSigning.PdfException(10201, message);
}
_signerCertificate = certificate;
byte[] digest;
// With isHash set, the caller's data already is the content digest; otherwise it is hashed with
// the algorithm named by the SignedData.
if (isHash) {
digest = data;
} else {
digest = PdfSigning.CryptoEngine.ComputeHash(hashName, data);
}

byte[] signedBytes = data;
byte[] signedHash;
// With signed attributes present, the signature covers the encoded attributes rather than the
// content. The content digest must then appear in the messageDigest attribute.
if (signer.SignedAttributes != null) {
byte[] attributeBytes = PdfSigning.StringUtil.CopyBytes(signer.SignedAttributesRaw);
// The attributes are stored under an implicit [0] tag, but CMS signs them encoded as a SET OF,
// whose tag byte is 0x31. The copy keeps the stored bytes intact.
attributeBytes[0] = 49; // 0x31
signedBytes = attributeBytes;
signedHash = PdfSigning.CryptoEngine.ComputeHash(hashName, attributeBytes);
int attributeCount = signer.SignedAttributes.GetAttributeCount();
bool digestFound = false;
for (int i = 0; i < attributeCount; i++) {
PdfSigning.Attribute attribute = signer.SignedAttributes.GetAttribute(i);
// 1.2.840.113549.1.9.4 is messageDigest. Each such attribute must hold exactly one value whose
// contents equal the computed digest, and at least one must be present.
if (attribute.Oid.Equals("1.2.840.113549.1.9.4")) {
if (attribute.Values.Count != 1) { throw new PdfSigning.PdfException(10196, "Invalid message digest attribute."); }
PdfSigning.Asn1Reader digestReader = new PdfSigning.Asn1Reader(attribute.Values[0]);
if (!PdfSigning.StringUtil.BytesEqual(digestReader.ReadRawContent(), digest)) { throw new PdfSigning.PdfException(10196, "Message digest attribute does not match."); }
digestFound = true;
}
}
if (!digestFound) { throw new PdfSigning.PdfException(10196, "Message digest attribute is missing."); }
} else {
signedHash = digest;
}
// saltLength stays -1 for non-PSS signatures; for PSS it is taken from the parsed algorithm
// parameters.
int saltLength = -1;
if (usesPss) {
saltLength = ((PdfSigning.OptionalTagged)signer.SignatureAlgorithm.ParsedParameters).Level;
}
// Key kind 4 is checked over the signed bytes themselves, every other kind over the precomputed
// hash. For kind 1, a failed check is retried with the last option false. Helper exceptions become
// a 10196 error, and a plain false result throws as well.
int keyKind = certificate.GetKeyAlgorithmKind();
bool verified;
try {
if (keyKind == 4) {
verified = PdfSigning.SignatureHelper.VerifyDataWithOptions(certificate, signer.Signature, signedBytes, hashName, usesPss, saltLength, true);
} else {
verified = PdfSigning.SignatureHelper.VerifyHashWithOptions(certificate, signer.Signature, signedHash, hashName, usesPss, saltLength, true);
if (!verified && keyKind == 1) {
verified = PdfSigning.SignatureHelper.VerifyHashWithOptions(certificate, signer.Signature, signedHash, hashName, usesPss, saltLength, false);
}
}
}catch(PdfSigning.PdfException ex) {
throw new PdfSigning.PdfException(10196, "Failed to verify CMS signature. " + PdfSigning.PdfException.GetErrorMessage(ex));
}
if (!verified) { throw new PdfSigning.PdfException(10196, "CMS signature verification failed."); }
}
public void ApplyVerificationOptions(bool option1, bool option2, bool option3, bool option4, bool option5, bool option6, List<string> names) {}
/// <summary>
/// Checks whether a certificate is the one bound into the first signer's signed attributes. Version
/// 2 attributes use the hash algorithm they name, and version 1 attributes always use SHA1. Only
/// the first entry of each attribute's first value is compared, and the first match returns true.
/// </summary>
public bool MatchesSigningCertificate(PdfSigning.Certificate2 certificate) {
PdfSigning.SignerInfo signer = GetPrimarySignerInfo(); // first signer
if (signer == null) { return false; }
int attributeCount = signer.SignedAttributes.GetAttributeCount();
for (int i = 0; i < attributeCount; i++) {
PdfSigning.Attribute attr = signer.SignedAttributes.GetAttribute(i);
if (attr.Oid.Equals("1.2.840.113549.1.9.16.2.47")) {
// 1.2.840.113549.1.9.16.2.47 signing-certificate-v2
if (attr.Values.Count == 0) { continue; }
PdfSigning.SignerInfoSet entrySet = new PdfSigning.SignerInfoSet();
PdfSigning.Asn1Reader reader = new PdfSigning.Asn1Reader(attr.Values[0]);
entrySet.ReadSet(reader);
if (entrySet.Entries.Count > 0) {
PdfSigning.SignerEntry entry = entrySet.Entries[0];
string hashName = PdfSigning.AlgorithmOid.OidToName(entry.DigestAlgorithm.AlgorithmOid);
if (MatchesCertificateHash(certificate, entry.SignerParameters, hashName,  entry.SignatureValue)) { return true; }
}
} else if (attr.Oid.Equals("1.2.840.113549.1.9.16.2.12")) {
// 1.2.840.113549.1.9.16.2.12 signing-cert
if (attr.Values.Count == 0) { continue; }
PdfSigning.DigestAlgorithmSet2 digestSet = new PdfSigning.DigestAlgorithmSet2();
PdfSigning.Asn1Reader reader = new PdfSigning.Asn1Reader(attr.Values[0]);
digestSet.ReadSet(reader);
if (digestSet.Entries.Count == 0) { continue; }
PdfSigning.DigestEntry entry = digestSet.Entries[0];
if (MatchesCertificateHash(certificate, entry.Parameters, "SHA1", entry.Digest)) { return true; }
}
}
return false;
}

/// <summary>
/// When issuer and serial are given, both must match before the hash counts. The serial bytes must
/// be equal, and the first issuer general name must be a directory name equal to the certificate's
/// issuer. Then PdfUtil.ComputeHmac over the encoded certificate under hashName must equal the
/// stored hash. A null issuerSerial goes straight to the hash comparison.
/// </summary>
private bool MatchesCertificateHash(PdfSigning.Certificate2 certificate, PdfSigning.IssuerSerial issuerSerial, string hashName, byte[] hash) {
byte[] encoded = certificate.GetEncodedData();
if (issuerSerial != null) {
PdfSigning.SignedCertificate parsed = new PdfSigning.SignedCertificate();
PdfSigning.Asn1Reader reader = new PdfSigning.Asn1Reader(encoded);
parsed.Read(reader);
if (!PdfSigning.StringUtil.BytesEqual(parsed.TbsCertificate.SerialNumber, issuerSerial.Serial)) {
return false;
}
if (issuerSerial.Issuer.Count == 0) { return false; }
PdfSigning.DistinguishedName issuerName = issuerSerial.Issuer[0].DirectoryName;
if (issuerName == null) { return false; }
if (!issuerName.Equals(parsed.TbsCertificate.Issuer)) {
return false;
}
}
return PdfSigning.StringUtil.BytesEqual(PdfSigning.PdfUtil.ComputeHmac(hashName, encoded), hash);
}

/// <summary>
/// Queues a signing-certificate attribute for the next ComputeSignature. It binds the certificate
/// by issuer name, serial and issuer unique id, plus a hash of its encoded form. Version 2 uses the
/// given algorithm and records its OID; version 1 always uses SHA1, which is what
/// MatchesSigningCertificate expects when reading it back.
/// </summary>
public void AddSigningCertificateAttribute(bool useVersion2, PdfSigning.Certificate2 certificate, string hashAlgorithm) {
PdfSigning.Asn1Writer writer = new PdfSigning.Asn1Writer();
byte[] encoded = certificate.GetEncodedData();
PdfSigning.SignedCertificate parsed = new PdfSigning.SignedCertificate();
PdfSigning.Asn1Reader reader = new PdfSigning.Asn1Reader(encoded);
parsed.Read(reader);
PdfSigning.IssuerSerial issuerSerial = new PdfSigning.IssuerSerial();
issuerSerial.Serial = parsed.TbsCertificate.SerialNumber;
issuerSerial.IssuerUid = parsed.TbsCertificate.IssuerUniqueId;
issuerSerial.AddDirectoryName(parsed.TbsCertificate.Issuer.Entries);
if (useVersion2) {
PdfSigning.SignerInfoSet entrySet = new PdfSigning.SignerInfoSet();
PdfSigning.SignerEntry entry = new PdfSigning.SignerEntry();
// The same algorithm name drives both the recorded OID and the hash, so the two always agree.
string oid = PdfSigning.AlgorithmOid.NameToOid(hashAlgorithm);
entry.DigestAlgorithm.AlgorithmOid = oid;
entry.SignatureValue = PdfSigning.PdfUtil.ComputeHmac(hashAlgorithm, encoded);
entry.SignerParameters = issuerSerial;
entrySet.Entries.Add(entry);
entrySet.WriteSet(writer);
_attributes.AddAttribute("1.2.840.113549.1.9.16.2.47", writer.ToArray());
} else {
PdfSigning.DigestAlgorithmSet2 digestSet = new PdfSigning.DigestAlgorithmSet2();
PdfSigning.DigestEntry entry = new PdfSigning.DigestEntry();
entry.Digest = PdfSigning.PdfUtil.ComputeHmac("SHA1", encoded);
entry.Parameters = issuerSerial;
digestSet.Entries.Add(entry);
digestSet.WriteSet(writer);
_attributes.AddAttribute("1.2.840.113549.1.9.16.2.12", writer.ToArray());
}
}

/// <summary>
/// Queues a signature policy identifier attribute (1.2.840.113549.1.9.16.2.15) holding the policy
/// OID and the policy hash with its algorithm. Qualifiers are added only for non-empty inputs: a
/// URI written as IA5String, and a user notice with display text. Example: a URI with a null notice
/// gives one qualifier, and two empty inputs give none.
/// </summary>
public void AddSignaturePolicy(string policyOid, string hashAlgorithm, byte[] policyHash, string policyUri, string userNotice) {
PdfSigning.CertificateChoice choice = new PdfSigning.CertificateChoice();
PdfSigning.ExtensionSet2 policy = new PdfSigning.ExtensionSet2();
policy.Oid = policyOid;
string hashOid = PdfSigning.AlgorithmOid.NameToOid(hashAlgorithm);
policy.SerialBinding.HashAlgorithm.AlgorithmOid = hashOid;
policy.SerialBinding.HashValue = policyHash;
PdfSigning.Asn1Writer writer = new PdfSigning.Asn1Writer();
if ((policyUri != null && policyUri.Length > 0) || (userNotice != null && userNotice.Length > 0)) {
if (policy.Extensions == null) { policy.Extensions = new System.Collections.Generic.List<PdfSigning.Extension3>(); }
if (policyUri != null && policyUri.Length > 0) {
PdfSigning.Extension3 uriQualifier = new PdfSigning.Extension3();
uriQualifier.Oid = "1.2.840.113549.1.9.16.5.1";
writer.WriteIA5String(policyUri);
uriQualifier.Value = writer.ToArray();
policy.Extensions.Add(uriQualifier);
}
if (userNotice != null && userNotice.Length > 0) {
// The shared writer still holds the URI encoding, so it is reset here and again before the final
// choice is written.
writer.Reset();
PdfSigning.Extension3 noticeQualifier = new PdfSigning.Extension3();
noticeQualifier.Oid = "1.2.840.113549.1.9.16.5.2";
PdfSigning.UserNotice notice = new PdfSigning.UserNotice();
notice.NoticeDisplayText = new PdfSigning.DisplayText();
notice.NoticeDisplayText.Choice = 12;
notice.NoticeDisplayText.Text = userNotice;
notice.WriteUserNotice(writer);
noticeQualifier.Value = writer.ToArray();
policy.Extensions.Add(noticeQualifier);
}
}
choice.ExtensionSetValue = policy;
writer.Reset();
choice.WriteCertificateChoice(writer);
_attributes.AddAttribute("1.2.840.113549.1.9.16.2.15", writer.ToArray());
}

/// <summary>
/// Builds SignedData for the certificate into _contentInfo, with the data either embedded or
/// detached. The build uses the queued attributes, the shared certificate list, pending revocation
/// entries and the saver as ExternalSigner. Pending OCSP responses are then merged into the first
/// signer, and the ContentInfo is encoded. The merge reads _contentInfo, so it must follow the
/// build.
/// </summary>
public byte[] ComputeSignature(byte[] data, bool attached, PdfSigning.Certificate2 certificate, string hashAlgorithm, bool usePss) {
PdfSigning.SignedDataBuilder builder = new PdfSigning.SignedDataBuilder();
builder.ExternalSigner = _saver;
builder.Signer = certificate;
builder.HashAlgorithm = hashAlgorithm;
builder.UsePss = usePss;
builder.ExtraAttributes = _pendingCrls;
builder.Certificates = _attributes;
builder.Recipients = _certificates;
if (attached) {
builder.BuildSignedData(data, _contentInfo);
} else {
builder.BuildDetachedSignedData(data, _contentInfo);
}
AddOcspResponses(_pendingOcspResponses); // add timestamps
return Encode();
}

/// <summary>
/// Copies the revocation data of info into the pending lists used by ComputeSignature, creating
/// each list only when there is something to add. When _contentInfo already holds a signer, the
/// OCSP responses are also merged into it at once.
/// </summary>
public void ReadCertificatesAndCrls(PdfSigning.RevocationInfo info) {
int i, count = info.GetCrlCount();
if (count > 0 && _pendingCrls == null) { _pendingCrls = new System.Collections.Generic.List<PdfSigning.OcspSingleRequest>(); }
for(i = 0; i < count; ++i) {
_pendingCrls.Add(info.GetCrl(i));
}
count = info.GetOcspCount();
if (count > 0 && _pendingOcspResponses == null) { _pendingOcspResponses = new System.Collections.Generic.List<PdfSigning.OcspResponse>(); }
for(i = 0; i < count; ++i) {
_pendingOcspResponses.Add(info.GetOcsp(i));
}
count = info.GetOcspCount();
PdfSigning.SignedData2 signedData = _contentInfo.SignedPayload;
if (count > 0 && signedData != null && signedData.SignerInfos.Count > 0) {
System.Collections.Generic.List<PdfSigning.OcspResponse> responses = new System.Collections.Generic.List<PdfSigning.OcspResponse>();
for(i = 0; i < count; ++i) {
responses.Add(info.GetOcsp(i));
}
AddOcspResponses(responses);
}
}

/// <summary>
/// Copies revocation data stored in the SignedData into info. Plain entries go to AddCrl, and
/// other-format entries tagged 1.3.6.1.5.5.7.16.2 are rebuilt as OCSP responses; any other format
/// is ignored.
/// </summary>
public void ReadTimestampCertificates(PdfSigning.RevocationInfo info) {
PdfSigning.SignedData2 signedData = _contentInfo.SignedPayload;
if (signedData == null) { return; }
if (signedData.RevocationInfos != null) {
for (int count = signedData.RevocationInfos.Count, i = 0; i < count; i++) {
PdfSigning.CertificateChoice2 choice = signedData.RevocationInfos[i];
if (choice.Certificate != null) {
info.AddCrl(choice.Certificate);
} else if (choice.Other != null && choice.Other.Format.Equals("1.3.6.1.5.5.7.16.2")) {      
PdfSigning.OcspResponse response = PdfSigning.PdfUtil.CreateFromBytes(choice.Other.Info);
info.AddOcsp(response);
}
}
}
}

/// <summary>
/// Appends the entries of info to the request data, creating each target list only when an item
/// arrives; with zero items that list stays as it was.
/// </summary>
public static void CopyCertificateData(PdfSigning.RevocationInfo info, PdfSigning.OcspRequestData data) {
int i, count = info.GetCrlCount();
for(i = 0; i < count; ++i) {
PdfSigning.OcspSingleRequest crl = info.GetCrl(i);
if (data.Requests == null) { data.Requests = new System.Collections.Generic.List<PdfSigning.OcspSingleRequest>(); }
data.Requests.Add(crl);
}
count = info.GetOcspCount();
for(i = 0; i < count; ++i) {
PdfSigning.OcspResponse response = info.GetOcsp(i);
if (data.Responses == null) { data.Responses = new System.Collections.Generic.List<PdfSigning.OcspResponse>(); }
data.Responses.Add(response);
}
count = info.GetOtherInfoCount();
if (count > 0 && data.Extensions == null) {data.Extensions = new System.Collections.Generic.List<PdfSigning.OcspExtension>(); }
for(i = 0; i < count; ++i) {
data.Extensions.Add(info.GetOtherInfo(i));
}
}
/// <summary>
/// Encodes the data and queues it as a signed attribute under the Adobe OID for the next
/// ComputeSignature.
/// </summary>
public void AddAdobeRevocationInfo(PdfSigning.OcspRequestData data) {
PdfSigning.Asn1Writer writer = new PdfSigning.Asn1Writer();
data.WriteTo(writer);
_attributes.AddAttribute("1.2.840.113583.1.1.8", writer.ToArray());
}
/// <summary>
/// Reads Adobe revocation data of the first signer from the signed attribute, then from the
/// unsigned one, so both sources end up in info; only each attribute's first value is parsed.
/// </summary>
public void ReadAdobeRevocationInfo(PdfSigning.RevocationInfo info) {
PdfSigning.SignerInfo signer = GetPrimarySignerInfo(); // first signer
if (signer == null) { return; }
PdfSigning.Attribute attribute = signer.GetSignedAttribute("1.2.840.113583.1.1.8");
if (attribute != null) { // Adobe revocation
byte[] value = attribute.Values[0]; ReadAdobeRevocation(value, info); }
attribute = signer.GetUnsignedAttribute("1.2.840.113583.1.1.8");
if (attribute != null) { // Adobe revocation
byte[] value = attribute.Values[0]; ReadAdobeRevocation(value, info); }
}
/// <summary>
/// Only the first value of the first signer's unsigned revocation-values attribute is read.
/// </summary>
public void ReadRevocationReferences(PdfSigning.RevocationInfo info) {
PdfSigning.SignerInfo signer = GetPrimarySignerInfo(); // first signer
if (signer == null) { return; }
PdfSigning.Attribute attribute = signer.GetUnsignedAttribute("1.2.840.113549.1.9.16.2.24");
if (attribute != null) { // RFC5126 revocation
byte[] value = attribute.Values[0]; ReadRevocationValues(value, info); }
}

/// <summary>
/// Zero when nothing has been parsed or built yet.
/// </summary>
public int GetSignerCount() {
if (_contentInfo.SignedPayload == null) { return 0; }
return _contentInfo.SignedPayload.SignerInfos.Count;
}
/// <summary>
/// Unlike most readers, this one walks every signer. It parses the first value of each signer's
/// signature timestamp attribute (1.2.840.113549.1.9.16.2.14) and appends one token per signer that
/// has one.
/// </summary>
public void GetSignatureTimestamps(System.Collections.Generic.List<PdfSigning.TimestampToken> tokens) {
if (_contentInfo.SignedPayload == null) { return; }
for (int count = _contentInfo.SignedPayload.SignerInfos.Count, i = 0; i < count; i++) {
PdfSigning.SignerInfo signer = _contentInfo.SignedPayload.SignerInfos[i];
if (signer.UnsignedAttributes != null) {
PdfSigning.Attribute attribute = signer.GetUnsignedAttribute("1.2.840.113549.1.9.16.2.14");
if (attribute != null) {
byte[] value = attribute.Values[0];
PdfSigning.TimestampToken token = new PdfSigning.TimestampToken(); token.Parse(value); tokens.Add(token); }
}
}
}
/// <summary>
/// Returns -1 without a signer; otherwise the first signer's digest OID is turned into a name and
/// mapped to the id PdfUtil uses.
/// </summary>
public int GetDigestAlgorithmId() {
PdfSigning.SignerInfo signer = GetPrimarySignerInfo(); // first signer
if (signer == null) { return -1; }
return PdfSigning.PdfUtil.DigestAlgorithmId(PdfSigning.AlgorithmNameNormalizer.FromOid(signer.DigestAlgorithm.AlgorithmOid));
}

/// <summary>
/// Appends the plain revocation entries of the SignedData to items and skips other-format ones;
/// CollectCrls handles those.
/// </summary>
public void CollectCertificates(System.Collections.Generic.IList<PdfSigning.OcspSingleRequest> items) {
if (_contentInfo.SignedPayload == null) { return; }
System.Collections.Generic.List<PdfSigning.CertificateChoice2> choices = _contentInfo.SignedPayload.RevocationInfos;
if (choices == null) { return; }
for (int count = choices.Count, i = 0; i < count; i++) {
PdfSigning.CertificateChoice2 choice = choices[i];
if (choice.Certificate != null) {
items.Add(choice.Certificate);
}
}
}
/// <summary>
/// Appends only the entries stored as other-format 1.3.6.1.5.5.7.16.2 data, each rebuilt into an
/// OcspResponse.
/// </summary>
public void CollectCrls(System.Collections.Generic.IList<PdfSigning.OcspResponse> items) {
if (_contentInfo.SignedPayload == null) { return; }
System.Collections.Generic.List<PdfSigning.CertificateChoice2> choices = _contentInfo.SignedPayload.RevocationInfos;
if (choices == null) { return; }
for (int count = choices.Count, i = 0; i < count; i++) {
PdfSigning.CertificateChoice2 choice = choices[i];
if (choice.Other != null && choice.Other.Format.Equals("1.3.6.1.5.5.7.16.2")) {
PdfSigning.OcspResponse response = PdfSigning.PdfUtil.CreateFromBytes(choice.Other.Info);
items.Add(response);
}
}
}

/// <summary>
/// Gathers certificates reachable from the SignedData, appending them without duplicate checks.
/// Sources are the embedded certificates, timestamp tokens in each signer's unsigned attributes and
/// its 1.2.840.113549.1.9.16.2.20 signed attribute, and responses inside revocation-values
/// attributes.
/// </summary>
public void CollectAllCertificates(List<PdfSigning.Certificate2> certificates) {
if (_contentInfo.SignedPayload == null) { return; }
PdfSigning.SignedData2 signedData = _contentInfo.SignedPayload;
if (signedData.Certificates == null) { return; }
AddAllCertificates(signedData.Certificates, certificates);
PdfSigning.Attribute attribute = null;
for (int signerCount = signedData.SignerInfos.Count, i = 0; i < signerCount; i++) {
PdfSigning.SignerInfo signer = signedData.SignerInfos[i];
if (signer.UnsignedAttributes != null) {
for (int attributeCount = signer.UnsignedAttributes.GetAttributeCount(), j = 0; j < attributeCount; j++) {
attribute = signer.UnsignedAttributes.GetAttribute(j);
if (attribute != null) {
// These OIDs are timestamp attributes; the first value of each is a CMS token whose embedded
// certificates are added.
if (attribute.Oid.Equals("1.2.840.113549.1.9.16.2.14") 
|| attribute.Oid.Equals("1.2.840.113549.1.9.16.2.25")
|| attribute.Oid.Equals("1.2.840.113549.1.9.16.2.26")
|| attribute.Oid.Equals("1.2.840.113549.1.9.16.2.27")
|| attribute.Oid.Equals("1.2.840.113549.1.9.16.2.48")
|| attribute.Oid.Equals("0.4.0.1733.2.4")
) {
CollectTimestampCertificates(attribute.Values[0], certificates);
} else if (attribute.Oid.Equals("1.2.840.113549.1.9.16.2.24")) {
PdfSigning.OptionalChoice values = new PdfSigning.OptionalChoice();
PdfSigning.Asn1Reader reader = new PdfSigning.Asn1Reader(attribute.Values[0]);
values.ReadOptionalChoice(reader);
if (values.RevocationItems != null) {
for (int itemCount = values.RevocationItems.Count, k = 0; k < itemCount; k++) { PdfSigning.BasicOcspResponse response = values.RevocationItems[k];
if (response.Responses != null) {
AddCertificates(response.Responses, certificates);
}
}
}
}
}
}
}
attribute = signer.GetSignedAttribute("1.2.840.113549.1.9.16.2.20");
if (attribute != null) {
CollectTimestampCertificates(attribute.Values[0], certificates);
}
}
}

/// <summary>
/// Parses the token as a ContentInfo and adds its embedded certificates. A token without SignedData
/// adds nothing, and nothing here catches parse errors.
/// </summary>
private void CollectTimestampCertificates(byte[] data, System.Collections.Generic.List<PdfSigning.Certificate2> certificates) {
PdfSigning.IndefiniteContentInfo contentInfo = new PdfSigning.IndefiniteContentInfo();
PdfSigning.Asn1Reader reader = new PdfSigning.Asn1Reader(data);
contentInfo.ReadContentInfo(reader);
if (contentInfo.SignedPayload != null) {
AddAllCertificates(contentInfo.SignedPayload.Certificates, certificates);
}
}

/// <summary>
/// Rebuilds the shared list with one entry per signer, in signer order, searching only embedded
/// certificates. An entry is null where a signer's certificate is absent, and _signerCertificate
/// becomes the first non-null one. Example: signer 0 unmatched and signer 1 matched gives [null,
/// cert1], with cert1 as signer certificate.
/// </summary>
private void LoadSignerCertificates() {   _signerCertificate = null;
_certificates.Clear();
if (_contentInfo == null || _contentInfo.SignedPayload == null) { return; }
for (int count = _contentInfo.SignedPayload.SignerInfos.Count, i = 0; i < count; i++) {
PdfSigning.Certificate2 certificate = FindSignerCertificate(_contentInfo, i, null);
_certificates.Add(certificate);
if (_signerCertificate == null) { _signerCertificate = certificate;
}
}
}
/// <summary>
/// Looks up the signer's certificate by issuer and serial. Embedded certificates come first,
/// compared by serial bytes and issuer name; when candidates is given, those are checked next by
/// their string forms. Signers without an issuer-and-serial identifier always yield null.
/// </summary>
private static PdfSigning.Certificate2 FindSignerCertificate(PdfSigning.ContentInfo contentInfo, int index, System.Collections.Generic.List<PdfSigning.Certificate2> candidates) { PdfSigning.SignedData2 signedData = contentInfo.SignedPayload;
PdfSigning.SignerInfo signer = signedData.SignerInfos[index];
if (signer.Sid.IssuerAndSerial != null) {
if (signedData.Certificates != null) {
for (int count = signedData.Certificates.Count, i = 0; i < count; i++) {
PdfSigning.CertificateChoices choice = signedData.Certificates[i];
if (choice.Certificate != null
&& PdfSigning.StringUtil.BytesEqual(choice.Certificate.TbsCertificate.SerialNumber, signer.Sid.IssuerAndSerial.SerialNumber)
&& choice.Certificate.TbsCertificate.Issuer.Equals(signer.Sid.IssuerAndSerial.Issuer)) {
return ToCertificate(choice.Certificate);
}
}
}
if (candidates != null) {
string serial = PdfSigning.StringUtil.ToHex(signer.Sid.IssuerAndSerial.SerialNumber);
string issuer = signer.Sid.IssuerAndSerial.Issuer.ToString();
for (int count = candidates.Count, i = 0; i < count; i++) {
PdfSigning.Certificate2 candidate = candidates[i];
if (PdfSigning.CertificateBuilder.HexStringsEqual(candidate.GetSignatureAlgorithmName(), serial) && PdfSigning.CertificateBuilder.DnEquals(candidate.GetIssuerIdentifier(), issuer)) {
return candidate;
}
}
}
}
// Not found.
return null;
}

/// <summary>
/// Re-encodes a parsed certificate so it can be wrapped as a Certificate2.
/// </summary>
private static PdfSigning.Certificate2 ToCertificate(PdfSigning.SignedCertificate certificate) {
PdfSigning.Asn1Writer writer = new PdfSigning.Asn1Writer();
certificate.Write(writer);
return new PdfSigning.Certificate2(writer.ToArray());
}
/// <summary>
/// Re-encodes each parsed certificate and appends it, ignoring a null source. The writer is reset
/// for each item so every encoding holds a single certificate.
/// </summary>
private static void AddCertificates(System.Collections.Generic.List<PdfSigning.SignedCertificate> source, System.Collections.Generic.List<PdfSigning.Certificate2> target) {
if (source == null) { return; }
PdfSigning.Asn1Writer writer = new PdfSigning.Asn1Writer();
for (int count = source.Count, i = 0; i < count; i++) {
writer.Reset();
source[i].Write(writer);
PdfSigning.Certificate2 certificate = new PdfSigning.Certificate2(writer.ToArray());
target.Add(certificate);
}
}
/// <summary>
/// Plain certificates and the certificate inside an extended certificate are added; any other
/// choice kind is skipped.
/// </summary>
private static void AddAllCertificates(System.Collections.Generic.List<PdfSigning.CertificateChoices> source, System.Collections.Generic.List<PdfSigning.Certificate2> target) {
if (source == null) { return; }
PdfSigning.Asn1Writer writer = new PdfSigning.Asn1Writer();
for (int count = source.Count, i = 0; i < count; i++) {
PdfSigning.CertificateChoices choice = source[i];
if (choice.Certificate != null) {
writer.Reset();
choice.Certificate.Write(writer);
PdfSigning.Certificate2 certificate = new PdfSigning.Certificate2(writer.ToArray());
target.Add(certificate);
} else if (choice.ExtendedCertificate != null) {
writer.Reset();
choice.ExtendedCertificate.Info.Certificate.Write(writer);
PdfSigning.Certificate2 certificate = new PdfSigning.Certificate2(writer.ToArray());
target.Add(certificate);
}
}
}
/// <summary>
/// Most readers act only on this first signer; the result is null when there is no SignedData or no
/// signer.
/// </summary>
public PdfSigning.SignerInfo GetPrimarySignerInfo() { PdfSigning.SignedData2 signedData = _contentInfo.SignedPayload;
if (signedData == null || signedData.SignerInfos.Count == 0) { return null; }
return signedData.SignerInfos[0];
}
/// <summary>
/// Merges OCSP responses into the first signer's unsigned revocation-values attribute
/// (1.2.840.113549.1.9.16.2.24). Missing sets or attributes are created and any existing first
/// value is decoded. The basic response of each OCSP response that has response bytes is appended,
/// and the values are replaced by one re-encoded value, so earlier entries survive.
/// </summary>
private void AddOcspResponses(System.Collections.Generic.List<PdfSigning.OcspResponse> responses) {
if (responses == null || responses.Count == 0) { return; }
int count = responses.Count;
PdfSigning.SignedData2 signedData = _contentInfo.SignedPayload;
if (signedData != null && signedData.SignerInfos.Count > 0) {
PdfSigning.SignerInfo signer = signedData.SignerInfos[0]; // Only add to first signer.
if (signer.UnsignedAttributes == null) signer.UnsignedAttributes = new PdfSigning.AttributeSet();
PdfSigning.Attribute attribute = signer.UnsignedAttributes.FindAttribute("1.2.840.113549.1.9.16.2.24");
if (attribute == null) {
PdfSigning.Attribute newAttribute = new PdfSigning.Attribute();
signer.UnsignedAttributes.AddAttributeEntry(newAttribute);
// The new entry is last in the set, so it is fetched back by index to set its OID.
attribute = signer.UnsignedAttributes.GetAttribute(signer.UnsignedAttributes.GetAttributeCount() - 1);
attribute.Oid = "1.2.840.113549.1.9.16.2.24";
}
// Looked up again so that the existing and the newly created case both continue with the attribute
// as stored in the set.
attribute = signer.UnsignedAttributes.FindAttribute("1.2.840.113549.1.9.16.2.24");
PdfSigning.OptionalChoice values = new PdfSigning.OptionalChoice();
if (attribute.Values.Count > 0) {
PdfSigning.Asn1Reader reader = new PdfSigning.Asn1Reader(attribute.Values[0]);
values.ReadOptionalChoice(reader);
}
PdfSigning.Asn1Writer writer = new PdfSigning.Asn1Writer();
if (values.RevocationItems == null) { values.RevocationItems = new System.Collections.Generic.List<PdfSigning.BasicOcspResponse>(); }
for (int j = 0; j < count; j++) {
PdfSigning.OcspResponse response = responses[j];
if (response.ResponseBytes != null) {
values.RevocationItems.Add(response.ResponseBytes.Response);
}
}
values.WriteOptionalChoice(writer);
// overwrite old
attribute.Values.Clear();
attribute.Values.Add(writer.ToArray());
}
}
/// <summary>
/// Decodes a revocation-values attribute and hands one kind of content to info, checked in order.
/// Revocation entries come first, else basic responses wrapped as full OCSP responses with status 0
/// and the basic type, else other data. Only the first kind present is used.
/// </summary>
private void ReadRevocationValues(byte[] data, PdfSigning.RevocationInfo info) {
PdfSigning.OptionalChoice values = new PdfSigning.OptionalChoice();
PdfSigning.Asn1Reader reader = new PdfSigning.Asn1Reader(data);
values.ReadOptionalChoice(reader);
int count;
if (values.CertificateItems != null) {
count = values.CertificateItems.Count;
for (int j = 0; j < count; j++) {
PdfSigning.OcspSingleRequest crl = values.CertificateItems[j];
info.AddCrl(crl);
}
} else if (values.RevocationItems != null) {
count = values.RevocationItems.Count;
for (int j = 0; j < count; j++) {
PdfSigning.OcspResponse response = new PdfSigning.OcspResponse();
response.Status = 0; // good.
response.ResponseBytes = new PdfSigning.OcspResponseBytes();
response.ResponseBytes.ResponseType = "1.3.6.1.5.5.7.48.1.1"; // id_pkix_ocsp_basic
response.ResponseBytes.Response = values.RevocationItems[j];
info.AddOcsp(response);
}
} else if (values.RecordValue != null) {
info.AddOtherRevInfo(values.RecordValue.Data);
}
}
/// <summary>
/// Decodes Adobe revocation data and passes its entries, OCSP responses and re-encoded extensions
/// to info. A parse failure is reported as status 829 with the hex of the data instead of being
/// thrown.
/// </summary>
private void ReadAdobeRevocation(byte[] data, PdfSigning.RevocationInfo info) {
PdfSigning.OcspRequestData revocation = new PdfSigning.OcspRequestData();
PdfSigning.Asn1Reader reader = new PdfSigning.Asn1Reader(data);
try {
revocation.ReadFrom(reader);
int count;
if (revocation.Requests != null) {
count = revocation.Requests.Count;
for (int j = 0; j < count; j++) {
PdfSigning.OcspSingleRequest crl = revocation.Requests[j];
info.AddCrl(crl);
}
}
if (revocation.Responses != null) {
count = revocation.Responses.Count;
for (int j = 0; j < count; j++) {
PdfSigning.OcspResponse response = revocation.Responses[j];
info.AddOcsp(response);
}
}
if (revocation.Extensions != null) {
count = revocation.Extensions.Count; PdfSigning.Asn1Writer writer = new PdfSigning.Asn1Writer();
for (int j = 0; j < count; j++) {
PdfSigning.OcspExtension extension = revocation.Extensions[j];
writer.Reset();
extension.WriteTo(writer);
info.AddOtherRevInfo(writer.ToArray());
}
}
}catch(PdfSigning.PdfException e){ ReportStatus(829, "Failed to parse revocation info: \"" + PdfSigning.StringUtil.ToHex(data) + "\" Error: " + PdfSigning.PdfException.GetErrorMessage(e));
}
}
/// <summary>
/// Checks that a token covers the first signer's signature value. The token's hash bytes are
/// compared with PdfUtil.ComputeHmac over the signature under the name GetPolicyName returns. A
/// null token returns false, and a missing signer throws 803.
/// </summary>
public bool VerifyTimestamp(PdfSigning.TimestampToken token)
{
if (token == null) { return false; }
PdfSigning.SignerInfo signer = GetPrimarySignerInfo(); // first signer
if (signer == null) { throw new PdfSigning.PdfException(803, "No signature."); }
byte[] signature = signer.Signature; // signature value
string hashName = token.GetPolicyName();
byte[] expected = token.GetHashBytes();
byte[] actual = PdfSigning.PdfUtil.ComputeHmac(hashName, signature);
return PdfSigning.StringUtil.BytesEqual(expected, actual);
}
/// <summary>
/// Sends the first signer's signature value through the transport and stores the returned token as
/// an unsigned timestamp attribute, creating the set if needed. Without a signer nothing is sent,
/// and Encode must run afterwards to get bytes that include the token.
/// </summary>
public async Task AddSignatureTimestampAsync(PdfSigning.RequestTransport transport)
{
PdfSigning.SignerInfo signer = GetPrimarySignerInfo();
if (signer != null) { // first signer
byte[] signature = signer.Signature;
await transport.SendAsync(signature, false).ConfigureAwait(false);
byte[] token = transport.GetTimeStampToken();
if (signer.UnsignedAttributes == null) { signer.UnsignedAttributes = new PdfSigning.AttributeSet(); }
signer.UnsignedAttributes.AddAttribute("1.2.840.113549.1.9.16.2.14", token);
}
}
/// <summary>
/// Appends every raw value of the first signer's timestamp attribute, unlike
/// GetSignatureTimestamps, which parses one value per signer.
/// </summary>
public void GetTimestampTokens(System.Collections.Generic.IList<byte[]> tokens)
{
PdfSigning.SignerInfo signer = GetPrimarySignerInfo();
PdfSigning.Attribute attribute;
if (signer != null) {
attribute = signer.GetUnsignedAttribute("1.2.840.113549.1.9.16.2.14");
if (attribute != null) {
for (int i = 0; i < attribute.Values.Count; i++) {
byte[] value = attribute.Values[i];
tokens.Add(value);
}
}
}
}
/// <summary>
/// Serialises the current _contentInfo, including changes made after ComputeSignature, such as
/// added timestamps.
/// </summary>
public byte[] Encode()
{
PdfSigning.Asn1Writer writer = new PdfSigning.Asn1Writer();
_contentInfo.WriteContentInfo(writer);
return writer.ToArray();
}
/// <summary>
/// Forwards a status code and message to the event sink.
/// </summary>
private void ReportStatus(int code, string message) { _events.SetStatus(code, message); }
}
}

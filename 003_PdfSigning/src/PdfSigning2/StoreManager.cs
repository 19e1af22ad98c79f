/*
 * Wraps one certificate store chosen by name and location, finds certificates in it by thumbprint,
 * issuer and serial, subject or raw bytes, and hands their properties, keys and issuer chains to
 * the rest of the signing code. WriteDocumentPage must run first, because it records the store
 * name, location and password and opens the read-only store that most lookups enumerate. Methods
 * that write open their own ReadWrite store on the same name and location each time.
 * SelectCertificate fills selectedOptions and remembers subjectName and publicKeyData.
 * ExtractDocumentText reads those three fields back to issue a certificate from a request and sign
 * it with the selected RSA key.
 */
#pragma warning disable
using System;
using System.Collections;
using System.ComponentModel;
using System.Security.Principal;
using System.Net.Sockets;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using App.CertificateStorage;

#pragma warning restore

namespace PdfSigning2{
	/// <summary>
	/// Name-based lookups in this class scan the whole store and keep the last match, so when two
	/// certificates share a friendly name or subject, the later one in store order is used.
	/// </summary>
	internal class StoreManager:PdfConstants, IPdfDocumentHandle, IDisposable{
		/// <summary>
		/// Replaced on every SelectCertificate call and read by ExtractDocumentText; it stays null
		/// until the first selection.
		/// </summary>
		private Pkcs12Options selectedOptions = null;
		/// <summary>
		/// Opened read-only by WriteDocumentPage and closed and set to null by CloseDocument;
		/// methods that enumerate it or read store.Location need it open.
		/// </summary>
		private X509Store store = null;
		/// <summary>
		/// Holds the subject passed to SelectCertificate, or the reversed subject of the found
		/// certificate when none was passed; ReadDocumentData and ExtractDocumentText match on it.
		/// </summary>
		private String subjectName = "";
		/// <summary>
		/// Password given for the PFX data built or imported into the store; an empty value means
		/// the PFX is loaded with a null password.
		/// </summary>
		private String storePassword = "";
		private String storeName = "";
		private StoreLocation storeLocation = StoreLocation.CurrentUser;
		/// <summary>
		/// Copy of the key bytes passed to SelectCertificate, later used to find the public key in
		/// ExtractDocumentText.
		/// </summary>
		private byte[] publicKeyData = PdfConstants.EmptyBytes;
		protected internal StoreManager():base(new object()){}
		/// <summary>
		/// The store is closed only on an explicit dispose (disposing true), and the base class is
		/// disposed in both cases.
		/// </summary>
		override public void Dispose(bool disposing){
if(disposing){
			CloseDocument();
}
			base.Dispose(disposing);
		}
		/// <summary>
		/// Location 0 selects the current user store and any other value the local machine store;
		/// the name bytes are read as Latin-1 text, for example the bytes of "My".
		/// </summary>
		virtual public void WriteDocumentPage(int location, byte[] name, String password){
			storePassword = password;
			storeLocation = (location == 0)? StoreLocation.CurrentUser : StoreLocation.LocalMachine;
			storeName =  StringHelper.Latin1Text(name);
			store = new X509Store(storeName,storeLocation);
			// The kept store is read-only, which is why AddToStore and OpenDocument open a second
			// ReadWrite store instead of using it.
			store.Open(OpenFlags.ReadOnly);
		}
		/// <summary>
		/// The null check and reset let Dispose and callers close more than once without error.
		/// </summary>
		virtual public void CloseDocument(){
if(store != null){
				store.Close();
				store = null;
}
		}
		/// <summary>
		/// Lookup by thumbprint only; the empty issuer, serial and subject leave the thumbprint
		/// branch as the only one taken.
		/// </summary>
		virtual public Pkcs12Options LoadDocument(String thumbprint){
			return this.SelectCertificate("", "", "", null, thumbprint);
		}
		/// <summary>
		/// Lookup by subject, falling back to raw certificate bytes; no thumbprint is given, so the
		/// thumbprint branch is never taken.
		/// </summary>
		virtual public Pkcs12Options LoadDocumentBytes(String subject, byte[] keyData){
			return this.SelectCertificate("", "", subject, keyData, null);
		}
		/// <summary>
		/// Lookup by issuer and serial number; when both are non-empty every certificate goes
		/// through the issuer branch.
		/// </summary>
		virtual public Pkcs12Options LoadDocumentWithPassword(String issuer, String serialNumber){
			return this.SelectCertificate(issuer, serialNumber, "", null, null);
		}
		/// <summary>
		/// The first non-empty criterion decides the mode for every certificate: thumbprint, then
		/// issuer with serial, then exact subject, then subject containment, then raw bytes.
		/// </summary>
		virtual public Pkcs12Options SelectCertificate(String issuer, String serialNumber, String subject, byte[] keyData, String thumbprint){
			X509Certificate2 found = null;
			subjectName = subject;
			publicKeyData =  StringHelper.DuplicateBytes(keyData);
			String hashAlgorithm = null;
			// The hex length picks the digest, because 32, 40 and 64 hex characters are the sizes
			// of MD5, SHA-1 and SHA-256 digests; any other length throws before the store is read.
			if(thumbprint != null && thumbprint.Length > 0){
				thumbprint = thumbprint.ToLower();
				if(thumbprint.Length == 32)
				    hashAlgorithm="MD5"; //$NON-NLS-1$
				else if(thumbprint.Length == 40)
				    hashAlgorithm="SHA1"; //$NON-NLS-1$
				else if(thumbprint.Length == 64)
				    hashAlgorithm="SHA256"; //$NON-NLS-1$
				else
				    throw new EngineException(272, "Unsupported thumbprint hash algorithm."); //$NON-NLS-1$
			}
			IEnumerator certificates = store.Certificates.GetEnumerator();
			while(certificates.MoveNext()){
				X509Certificate2 certificate = (X509Certificate2)certificates.Current;
// In SHA-1 mode the platform thumbprint is compared first in lower case. Otherwise the text
// CertificateHelper.DecryptToText gives for the chosen algorithm over the raw bytes must equal the
// lower-cased thumbprint.
if(thumbprint != null && thumbprint.Length > 0){ //thumbprint
					if(hashAlgorithm.Equals("SHA1") && certificate.Thumbprint.ToLower().Equals(thumbprint)) //$NON-NLS-1$
					    found = certificate;
					else if(CertificateHelper.DecryptToText(hashAlgorithm,certificate.RawData).Equals(thumbprint))
					    found = certificate;
}
else if(issuer.Length > 0 && serialNumber.Length > 0){ //issuer & serial
					// Both strings must match the platform's Issuer and SerialNumber exactly and
					// case-sensitively.
					if(issuer.Equals(certificate.Issuer) && serialNumber.Equals(certificate.SerialNumber))
                        found = certificate;
}
else if(subject.Length > 0 && subject.Equals(certificate.Subject)){ //get by dn
					 // An exact subject match always replaces an earlier match, including one
					 // found by containment.
					 found = certificate;
}
else if(found == null && subject.Length > 0 && CertificateHelper.ContainsName(subject,certificate.Subject)){ //contains dn
					 // Containment only counts while nothing has been found, so the first
					 // containing certificate is kept unless a later one matches exactly.
					 found = certificate;
}
else if( StringHelper.BytesMatch(CertificateHelper.UnwrapEnvelope(keyData), certificate.RawData)){ //get by raw data
					 // Reached when the earlier tests did not apply, including a subject that
					 // matched nothing; the unwrapped keyData must equal the whole DER
					 // certificate.
					 found = certificate;
}
			}
			// Fresh options are created even when nothing is found, so a failed lookup returns
			// empty options, while subjectName and publicKeyData still hold the new inputs.
			selectedOptions = new Pkcs12Options();
if(found == null)
				return selectedOptions;
			selectedOptions.SetPayload( StringHelper.DuplicateBytes(found.RawData));
			selectedOptions.SetEffectiveDate( this.GetNotBeforeText(found));
			selectedOptions.SetExpirationDate( this.GetNotAfterText(found));
			selectedOptions.SetExtensions( this.GetExtensions(found));
			// Names are reversed by ReverseDistinguishedName, so "CN=A, O=B" is stored as "O=B,
			// CN=A".
			selectedOptions.SetIssuer( this.ReverseDistinguishedName(found.Issuer));
			selectedOptions.SetIssuerAsn( CertificateHelper.BytesToBase64(found.IssuerName.RawData, true));
			selectedOptions.SetCertificateName( this.GetDisplayName(found));
			selectedOptions.SetPublicKeyAlgorithm( this.GetKeyAlgorithmName(found));
			selectedOptions.SetPublicKeyLength( this.GetPublicKeyLength(found));
			selectedOptions.SetSerialNumber(found.SerialNumber);
			selectedOptions.SetSignatureAlgorithm( this.GetSignatureAlgorithmName(found));
			// The subject slot holds the subject name in reversed order; ExtractDocumentText
			// reads it back as the new certificate's issuer.
			selectedOptions.SetSubject( this.ReverseDistinguishedName(found.Subject));
			selectedOptions.SetSubjectAsn( CertificateHelper.BytesToBase64(found.SubjectName.RawData, true));
			// Three digests are stored so callers can compare whichever thumbprint form they hold.
			selectedOptions.SetMd5Thumbprint( CertificateHelper.DecryptToText("MD5",found.RawData));
			selectedOptions.SetSha1Thumbprint( CertificateHelper.DecryptToText("SHA1",found.RawData));
			selectedOptions.SetSha256Thumbprint( CertificateHelper.DecryptToText("SHA256",found.RawData));
			selectedOptions.SetCertificateVersion( this.GetVersionName(found));
			selectedOptions.SetFriendlyName(found.FriendlyName);
			// After a thumbprint or issuer lookup, subjectName takes the reversed subject, so
			// later matching by subject still has a name.
			if( string.IsNullOrEmpty(subjectName))
			    subjectName = selectedOptions.GetSubject();
			return selectedOptions;
		}
		/// <summary>
		/// Splits on ", ", trims stray commas and rebuilds the parts in reverse: "CN=A, O=B, C=US"
		/// gives "C=US, O=B, CN=A". An empty name returns "".
		/// </summary>
		private String ReverseDistinguishedName(String name){
			String[] parts = name.Split(new string[] {", "}, StringSplitOptions.RemoveEmptyEntries);
			name = "";
			int index = 0;
			int count = parts.Length;
			while(index < count){
				name = name.Length > 0 ? parts[index].Trim(',')+", "+name : parts[index].Trim(',');
				index = index + 1;
			}
			return name;
		}
		/// <summary>
		/// Deletes from a separate ReadWrite store every certificate whose friendly name or subject
		/// equals name, so duplicates are all removed. It needs storeName and storeLocation from
		/// WriteDocumentPage.
		/// </summary>
		virtual public void OpenDocument(String name){
			X509Store writableStore = new X509Store(storeName,storeLocation);
			writableStore.Open(OpenFlags.ReadWrite);
			IEnumerator certificates = writableStore.Certificates.GetEnumerator();
			while(certificates.MoveNext()){
				X509Certificate2 certificate = (X509Certificate2)certificates.Current;
if(name.Equals(certificate.FriendlyName) || name.Equals(certificate.Subject))
					writableStore.Remove(certificate);
			}
			writableStore.Close();
		}
		/// <summary>
		/// Uses the platform's NotBefore value, formatted as two-digit day, abbreviated month,
		/// four-digit year and 24-hour time.
		/// </summary>
		protected internal String GetNotBeforeText(X509Certificate2 certificate){
			return DateTimeValue.FormatDateTime(certificate.NotBefore,"dd-MMM-yyyy HH:mm:ss");
		}
		protected internal String GetNotAfterText(X509Certificate2 certificate){
			return DateTimeValue.FormatDateTime(certificate.NotAfter,"dd-MMM-yyyy HH:mm:ss");
		}
		/// <summary>
		/// Keeps the certificate's extension order and gives one record per extension with its OID,
		/// raw DER value and critical flag.
		/// </summary>
		protected internal ObjectList GetExtensions(X509Certificate2 certificate){
			ObjectList extensions = new ObjectList();
			IEnumerator enumerator = certificate.Extensions.GetEnumerator();
			while(enumerator.MoveNext()){
				X509Extension extension = (X509Extension)enumerator.Current;
				extensions.Add(new PayloadRecord(extension.Oid.Value,extension.RawData,extension.Critical));
			}
			return extensions;
		}
		/// <summary>
		/// Returns the friendly name, or the subject when the friendly name is empty.
		/// SelectCertificate stores this as the certificate name, which the lookups in
		/// ExtractDocumentText search by friendly name or subject.
		/// </summary>
		protected internal String GetDisplayName(X509Certificate2 certificate){
if(certificate.FriendlyName.Length <= 0)
				return certificate.Subject;
			return certificate.FriendlyName;
		}
		/// <summary>
		/// RSA is tried before DSA; a certificate with any other key type, or no private key, gives
		/// null.
		/// </summary>
		private static AsymmetricAlgorithm GetPrivateKeyAlgorithm(X509Certificate2 certificate){
			if(certificate.GetRSAPrivateKey() != null) 
				return certificate.GetRSAPrivateKey();
			else if(certificate.GetDSAPrivateKey() != null)
				return certificate.GetDSAPrivateKey();
			else
				return null;
		}
		/// <summary>
		/// Returns null for keys that are neither RSA nor DSA. AddDocumentBlob passes an RSA
		/// container key, so it takes the RSA branch.
		/// </summary>
		private static X509Certificate2 CopyWithKey(X509Certificate2 certificate, AsymmetricAlgorithm key){
			if(key is RSA)
				return certificate.CopyWithPrivateKey((RSA)key);
			else if(key is DSA)
				return certificate.CopyWithPrivateKey((DSA)key);
			else
				return null;
		}
		/// <summary>
		/// Same order as the private-key variant, applied to the certificate's public key.
		/// </summary>
		private static AsymmetricAlgorithm GetPublicKeyAlgorithm(X509Certificate2 certificate){
			if(certificate.GetRSAPublicKey() != null) 
				return certificate.GetRSAPublicKey();
			else if(certificate.GetDSAPublicKey() != null)
				return certificate.GetDSAPublicKey();
			else
				return null;
		}
		/// <summary>
		/// Writes the matched certificate's private key as PEM "PRIVATE KEY". RSA keys are encoded
		/// as an RsaPrivateKey inside a version-0 key structure with the rsaEncryption OID, and DSA
		/// keys carry their domain parameters. Returns "" when nothing matches or the key is
		/// another type.
		/// </summary>
		public String GetDocumentTag(String name){
			X509Certificate2 match = null;
			IEnumerator certificates = store.Certificates.GetEnumerator();
			while(certificates.MoveNext()){
				X509Certificate2 certificate = (X509Certificate2)certificates.Current;
if(name.Equals(certificate.FriendlyName) || name.Equals(certificate.Subject))
					match = certificate;
			}
if(match != null){
				AsymmetricAlgorithm key = StoreManager.GetPrivateKeyAlgorithm(match);
// ExportParameters(true) needs an exportable private key. BigNumber(1, …) reads each big-endian
// parameter as a positive value before its unsigned bytes are stored.
if(key is RSA){
					RSAParameters rsaParameters = ((RSA)key).ExportParameters(true);
					RsaPrivateKey privateKey = new RsaPrivateKey();
					privateKey.version.intValue=0; //version
					privateKey.modulus.content=new BigNumber(1,rsaParameters.Modulus).ToUnsignedBytes();
					privateKey.publicExponent.content=new BigNumber(1,rsaParameters.Exponent).ToUnsignedBytes();
					privateKey.privateExponent.content=new BigNumber(1,rsaParameters.D).ToUnsignedBytes();
					privateKey.prime1.content=new BigNumber(1,rsaParameters.P).ToUnsignedBytes();
					privateKey.prime2.content=new BigNumber(1,rsaParameters.Q).ToUnsignedBytes();
					privateKey.exponent1.content=new BigNumber(1,rsaParameters.DP).ToUnsignedBytes();
					privateKey.exponent2.content=new BigNumber(1,rsaParameters.DQ).ToUnsignedBytes();
					privateKey.coefficient.content=new BigNumber(1,rsaParameters.InverseQ).ToUnsignedBytes();
					privateKey.otherPrimeInfos.lengthKnown=false;
					return StringHelper.ToLatin1Text( StringHelper.ToPemBytes(new CertificateRequestInfo(){Version = {
	intValue=0}, //version
					PrivateKeyAlgorithm = {
	AlgorithmOid = {
	oidString="1.2.840.113549.1.1.1"}}, //rsaEncryption
					PrivateKeyData = {
	content=privateKey.GetEncoded()}, //privateKey
					attributes = {
	lengthKnown=false}}.GetEncoded(), "PRIVATE KEY"));
}//RSA pkey
else if(key is DSA){
					// For DSA the key data holds only the private value X; P, Q and G go into the
					// algorithm parameters below.
					DSAParameters dsaParameters = ((DSA)key).ExportParameters(true);
					DssParameters domain = new DssParameters();
					domain.prime.content=new BigNumber(1,dsaParameters.P).ToUnsignedBytes();
					domain.subPrime.content=new BigNumber(1,dsaParameters.Q).ToUnsignedBytes();
					domain.generator.content=new BigNumber(1,dsaParameters.G).ToUnsignedBytes();
					ModulusInteger privateValue = new ModulusInteger();
					privateValue.content=new BigNumber(1,dsaParameters.X).ToUnsignedBytes();
					CertificateRequestInfo keyInfo = new CertificateRequestInfo(){Version = {
	intValue=0}, //version
					PrivateKeyAlgorithm = {
	AlgorithmOid = {
	oidString="1.2.840.10040.4.1"}}, //dsa
					PrivateKeyData = {
	content=privateValue.GetEncoded()},
					attributes = {
	lengthKnown=false}};
					keyInfo.PrivateKeyAlgorithm.Parameters.SetConstructed(true);
					// Replaces the algorithm parameters with the DSS domain (P, Q, G) built above,
					// so the PEM carries what is needed to use X.
					keyInfo.PrivateKeyAlgorithm.Parameters = domain;
					keyInfo.PrivateKeyData.content=privateValue.GetEncoded(); //privateKey wrapped into octet string
					return StringHelper.ToLatin1Text( StringHelper.ToPemBytes(keyInfo.GetEncoded(), "PRIVATE KEY"));
}//DSA pkey
}
			return "";
		}
		/// <summary>
		/// True only when the last certificate matched by friendly name or subject holds a private
		/// key; false when nothing matches.
		/// </summary>
		public bool HasDocumentTag(String name){
			X509Certificate2 match = null;
			IEnumerator certificates = store.Certificates.GetEnumerator();
			while(certificates.MoveNext()){
				X509Certificate2 certificate = (X509Certificate2)certificates.Current;
if(name.Equals(certificate.FriendlyName) || name.Equals(certificate.Subject))
					match = certificate;
			}
if(match != null)
				return match.HasPrivateKey;
			return false;
		}
		/// <summary>
		/// Returns the key container name of a CSP-backed private key, or the CNG key name for
		/// RSACng. It returns "" for other keys or when nothing matches.
		/// </summary>
		public String GetDocumentValue(String name){
			X509Certificate2 match = null;
			IEnumerator certificates = store.Certificates.GetEnumerator();
			while(certificates.MoveNext()){
				X509Certificate2 certificate = (X509Certificate2)certificates.Current;
if(name.Equals(certificate.FriendlyName) || name.Equals(certificate.Subject))
					match = certificate;
			}
if(match != null){
				AsymmetricAlgorithm key = StoreManager.GetPrivateKeyAlgorithm(match);
if(key is ICspAsymmetricAlgorithm)
					return ((ICspAsymmetricAlgorithm)key).CspKeyContainerInfo.KeyContainerName;
if(key is RSACng)
					return ((RSACng)key).Key.KeyName;
}
			return "";
		}
		/// <summary>
		/// Exports the matched certificate's public key as PEM "PUBLIC KEY". Matching uses exact
		/// subject, then subject containment, then equality of keyData with the raw public-key
		/// bytes. ExtractDocumentText only checks whether the result is non-empty.
		/// </summary>
		public String HashDocumentData(String subject, byte[] keyData){
			X509Certificate2 match = null;
			IEnumerator certificates = store.Certificates.GetEnumerator();
			while(certificates.MoveNext()){
				X509Certificate2 certificate = (X509Certificate2)certificates.Current;
if(subject.Equals(certificate.Subject))
					match = certificate;
else if(match == null && CertificateHelper.ContainsName(subject, certificate.Subject))
					match = certificate;
else if(StringHelper.BytesMatch(keyData, certificate.PublicKey.EncodedKeyValue.RawData))
					match = certificate;
			}
if(match != null){
// The key bytes get one leading zero, the unused-bits count of the BIT STRING. A 270-byte key
// becomes 271 bytes of content starting with 0x00.
if(match.PublicKey.Oid.Value.Equals("1.2.840.113549.1.1.1")){ //rsaEN_3_1
					byte[] keyBytes = match.GetPublicKey();
					byte[] bitString = new byte[keyBytes.Length+1];
					Array.Copy(keyBytes,0,bitString,1,keyBytes.Length);
return StringHelper.ToLatin1Text( StringHelper.ToPemBytes(new SubjectPublicKeyInfo2(){Algorithm = {
	AlgorithmOid = {
	oidString="1.2.840.113549.1.1.1"}}, //rsaEncryption
					KeyBitString = {
	content=bitString}}.GetEncoded(), "PUBLIC KEY"));
}
else if(match.PublicKey.Oid.Value.Equals("1.2.840.10040.4.1")){ //dsa_4_1
					// Tag 48 is DER SEQUENCE; the certificate's encoded DSA parameters are decoded
					// as that sequence and put in place of the default parameters.
					Asn1Element domainParameters = new Asn1Element();
					domainParameters.SetTag(48); //sequence
					domainParameters.DecodeExact(match.PublicKey.EncodedParameters.RawData);
					byte[] dsaKeyBytes = match.GetPublicKey();
					byte[] dsaBitString = new byte[dsaKeyBytes.Length+1];
					Array.Copy(dsaKeyBytes,0,dsaBitString,1,dsaKeyBytes.Length);
					SubjectPublicKeyInfo2 dsaKeyInfo = new SubjectPublicKeyInfo2(){Algorithm = {
	AlgorithmOid = {
	oidString="1.2.840.10040.4.1"}, //dsa
					Parameters = {
	lengthKnown = true, //exists
					expectedTag = 48}}, //sequence
					KeyBitString = {
	content=dsaBitString}};
					dsaKeyInfo.Algorithm.Parameters = domainParameters;
return StringHelper.ToLatin1Text( StringHelper.ToPemBytes(dsaKeyInfo.GetEncoded(),"PUBLIC KEY"));
}
}
			return "";
		}
		/// <summary>
		/// GetKeyAlgorithm returns the key algorithm's OID string; only RSA and DSA have names
		/// here, and other keys give "".
		/// </summary>
		protected internal String GetKeyAlgorithmName(X509Certificate2 certificate){
			String algorithm = certificate.GetKeyAlgorithm();
if(algorithm.Equals("1.2.840.113549.1.1.1"))
				return "RSA_RSA";
else if(algorithm.Equals("1.2.840.10040.4.1"))
				return "X957_DSA";
			return "";
		}
		/// <summary>
		/// Any failure to parse the certificate or read its key size gives 0 instead of an
		/// exception.
		/// </summary>
		protected internal int GetPublicKeyLength(X509Certificate2 certificate){
			try{
				TrustedCertificateEntry entry = new TrustedCertificateEntry(certificate.RawData);
				return entry.X509Certificate.GetKeySizeInBits();
}catch(Exception){ // Handle any exception.
}
			return 0;
		}
		protected internal String GetSignatureAlgorithmName(X509Certificate2 certificate){
			return CertificateHelper.GetSignatureAlgorithmName(certificate.SignatureAlgorithm.Value);
		}
		/// <summary>
		/// Maps the platform's version number 1 to 3 to "V1" to "V3"; any other value gives "".
		/// </summary>
		protected internal String GetVersionName(X509Certificate2 certificate){
			int version = certificate.Version;
			switch(version){
				case 1:
					return "V1"; //$NON-NLS-1$
				case 2:
					return "V2"; //$NON-NLS-1$
				case 3:
					return "V3"; //$NON-NLS-1$
			}
			return "";
		}
		/// <summary>
		/// Passes every certificate in the open store, in store order, to WriteCertList as PEM with
		/// its subject, issuer, serial and private-key flag.
		/// </summary>
		virtual public void SetDocumentHandler(CertificateManager manager){
			int index;
            for (index = 0; index < store.Certificates.Count; index++)
            {
                byte[] encoded = StringHelper.ToPemBytes(store.Certificates[index].RawData, "CERTIFICATE");
                Certificate2 certificate = new Certificate2(encoded);
                Boolean hasPrivateKey = store.Certificates[index].HasPrivateKey;
                manager.WriteCertList(encoded, certificate.GetSubjectDn(), certificate.GetIssuerDn(), certificate.GetSerialNumber(), hasPrivateKey);
            }
		}
		/// <summary>
		/// Builds a private-key object through KeyFactory from the matched certificate's exported
		/// key. It returns null when nothing matches or the key is neither RSA nor DSA.
		/// </summary>
		public IPdfObject GetNamedItem(String name){
			X509Certificate2 match = null;
			IEnumerator certificates = store.Certificates.GetEnumerator();
			while(certificates.MoveNext()){
				X509Certificate2 certificate = (X509Certificate2)certificates.Current;
if(name.Equals(certificate.FriendlyName) || name.Equals(certificate.Subject))
					match = certificate;
			}
if(match != null){
				AsymmetricAlgorithm key = StoreManager.GetPrivateKeyAlgorithm(match);
// RsaKeyParameters2 takes the full CRT set in this order: modulus, public exponent, D, P, Q, DP,
// DQ and InverseQ.
if(key is RSA){
					RSAParameters rsaParameters = ((RSA)key).ExportParameters(true);
					AsymmetricKeyParameter keyParameter = new RsaKeyParameters2(new BigNumber(1,rsaParameters.Modulus), new BigNumber(1,rsaParameters.Exponent),
					new BigNumber(1,rsaParameters.D), new BigNumber(1,rsaParameters.P), new BigNumber(1,rsaParameters.Q), 
					new BigNumber(1,rsaParameters.DP), new BigNumber(1,rsaParameters.DQ), new BigNumber(1,rsaParameters.InverseQ));
					var rsaFactory = KeyFactory.ForAlgorithm("RSA");
					return rsaFactory.BuildPrivateKey(keyParameter);	
}
else if(key is DSA){
					DSAParameters dsaParameters = ((DSA)key).ExportParameters(true);
					AsymmetricKeyParameter dsaKeyParameter = new DsaPrivateKeySpec(new BigNumber(1,dsaParameters.X),
						new BigNumber(1,dsaParameters.P),new BigNumber(1,dsaParameters.Q),new BigNumber(1,dsaParameters.G));
					var dsaFactory = KeyFactory.ForAlgorithm("DSA");
					return dsaFactory.BuildPrivateKey(dsaKeyParameter);		
}
}
			return null;
		}
		/// <summary>
		/// Builds a public-key object for the certificate found with the same subject and key-bytes
		/// rules as HashDocumentData; returns null when nothing matches or the key type is
		/// unsupported.
		/// </summary>
		public EcParameters CreateDocumentPart(String subject, byte[] keyData){
			X509Certificate2 match = null;
			IEnumerator certificates = store.Certificates.GetEnumerator();
			while(certificates.MoveNext()){
				X509Certificate2 certificate = (X509Certificate2)certificates.Current;
if(subject.Equals(certificate.Subject))
					match = certificate;
else if(match == null && CertificateHelper.ContainsName(subject, certificate.Subject))
					match = certificate;
else if( StringHelper.BytesMatch(keyData, certificate.PublicKey.EncodedKeyValue.RawData))
					match = certificate;
			}
if(match != null){
				AsymmetricAlgorithm key = StoreManager.GetPublicKeyAlgorithm(match);
// Only the public half is exported (false), so no exportable private key is needed.
if(key is RSA){
					RSAParameters rsaParameters = ((RSA)key).ExportParameters(false);
					BigNumber modulus = new BigNumber(1,rsaParameters.Modulus);
					BigNumber exponent = new BigNumber(1,rsaParameters.Exponent);
					AsymmetricKeyParameter keyParameter = new AsymmetricKeyPair(modulus, exponent);
					var rsaFactory = KeyFactory.ForAlgorithm("RSA");
					return rsaFactory.BuildPublicKey(keyParameter);
}
else if(key is DSA){
					DSAParameters dsaParameters = ((DSA)key).ExportParameters(false);
					BigNumber y = new BigNumber(1,dsaParameters.Y);
					BigNumber p = new BigNumber(1,dsaParameters.P);
					BigNumber q = new BigNumber(1,dsaParameters.Q);
					BigNumber g = new BigNumber(1,dsaParameters.G);
					AsymmetricKeyParameter dsaKeyParameter = new DsaPublicKeySpec(y, p, q, g);
					var dsaFactory = KeyFactory.ForAlgorithm("DSA");
					return dsaFactory.BuildPublicKey(dsaKeyParameter);
}
}
return null;
		}
		/// <summary>
		/// No native handle is kept for this store, so IntPtr.Zero is returned.
		/// </summary>
		public IntPtr GetDocumentHandle(){
			return IntPtr.Zero;
		}
		/// <summary>
		/// Always throws with ErrorNotAvailable, whatever handle is passed.
		/// </summary>
		public void ReleaseDocument(IntPtr handle){
			throw new EngineException(ErrorNotAvailable, "Functionality not available");
		}
		/// <summary>
		/// Returns -1 regardless of the store's contents.
		/// </summary>
		public int GetPageCount(){
			return -1;
		}
		/// <summary>
		/// Returns the matched certificate first, followed by the issuers AddIssuerChain finds; the
		/// array is empty when nothing matches.
		/// </summary>
		public Certificate2[] GetPageList(String name){
			ObjectList chain = new ObjectList();
			X509Certificate2 match = null;
			IEnumerator certificates = store.Certificates.GetEnumerator();
			while(certificates.MoveNext()){
				X509Certificate2 certificate = (X509Certificate2)certificates.Current;
if(name.Equals(certificate.FriendlyName) || name.Equals(certificate.Subject))
					match = certificate;
			}
if(match != null){
				byte[] encoded = StringHelper.ToPemBytes(match.RawData, "CERTIFICATE");
				chain.Add(new Certificate2(encoded));
				this.AddIssuerChain(match, chain);
			}
			return (Certificate2[])chain.ToArray(typeof(Certificate2));
		}
		/// <summary>
		/// Walks up the chain by matching each issuer name to a store subject, searching
		/// current-user stores before local-machine stores.
		/// </summary>
		private void AddIssuerChain(X509Certificate2 certificate, ObjectList chain){
			String subject = certificate.Subject;
			String issuer = certificate.Issuer;
// A certificate whose subject equals its issuer ends the recursion, so self-signed roots stop the
// walk.
if(subject.Equals(issuer))
				return;
			CertificateManager manager = new CertificateManager(null, new Object());
			String[] userStores = null;
// On Windows the store names come from the manager's CRLF-separated list; elsewhere a fixed list
// of common store names is searched.
if(PdfConstants.RunningOnWindows())
				userStores = StringHelper.Split(manager.ListCurrentUserStores(), CrLfText, true, false);
else
				userStores = new string[] {"My", "AddressBook", "AuthRoot", "CertificateAuthority", "TrustedPeople", "TrustedPublisher", "Root", "Intermediate"};
			for(int i = 0; i < userStores.Length; i++){
				X509Store userStore = new X509Store(userStores[i],StoreLocation.CurrentUser);
				userStore.Open(OpenFlags.ReadOnly);
				IEnumerator candidates = userStore.Certificates.GetEnumerator();
				while(candidates.MoveNext()){
					X509Certificate2 candidate = (X509Certificate2)candidates.Current;
if(issuer.Equals(candidate.Subject)){
						byte[] encoded = StringHelper.ToPemBytes(candidate.RawData, "CERTIFICATE");
						userStore.Close();
// A candidate is added only when CertificateHelper.VerifyCertificate accepts it against the child;
// otherwise the scan moves on to the next candidate with the same subject.
if(CertificateHelper.VerifyCertificate(certificate.RawData, encoded)){
							chain.Add(new Certificate2(encoded));
							this.AddIssuerChain(candidate, chain);
							return;
}
}
				}
				userStore.Close();
			}
			// Machine stores are searched only when no user store gave an accepted issuer. If
			// neither does, the chain simply ends.
			String[] machineStores = null;
if(PdfConstants.RunningOnWindows())
				machineStores = StringHelper.Split(manager.ListLocalMachineStores(), CrLfText, true, false);
else
				machineStores = new string[] {"Root"};
			for(int i = 0; i < machineStores.Length; i++){
				X509Store machineStore = new X509Store(machineStores[i],StoreLocation.LocalMachine);
				machineStore.Open(OpenFlags.ReadOnly);
				IEnumerator candidates = machineStore.Certificates.GetEnumerator();
				while(candidates.MoveNext()){
					X509Certificate2 candidate = (X509Certificate2)candidates.Current;
if(issuer.Equals(candidate.Subject)){
						byte[] encoded = StringHelper.ToPemBytes(candidate.RawData, "CERTIFICATE");
						machineStore.Close();
if(CertificateHelper.VerifyCertificate(certificate.RawData, encoded)){
							chain.Add(new Certificate2(encoded));
							this.AddIssuerChain(candidate, chain);
							return;
}
}
				}
				machineStore.Close();
			}
		}
		/// <summary>
		/// Builds new certificate PFX data with CertificateHelper.ExportPrivateKey under
		/// storePassword, loads it with a persisted, exportable key and adds it through AddToStore.
		/// </summary>
		public void CreateFormField(String subject, int keyType, int startDays, int validityDays, Certificate2 issuer, Pkcs12Options issuerOptions, ObjectList extensions, String name, int serialNumber, String signatureAlgorithm, String usage, String extendedUsage, String friendlyName){
			byte[] pfxData = CertificateHelper.ExportPrivateKey(subject,keyType,storePassword,startDays,validityDays,issuer,issuerOptions,extensions,serialNumber,signatureAlgorithm,usage,extendedUsage,friendlyName);
			X509Certificate2 certificate = null;
// The key set follows the open store's location, so a current-user store keeps the key in the user
// key set and a machine store in the machine key set.
if(storePassword.Length > 0)
				certificate = new X509Certificate2(pfxData, storePassword, X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable | ((store.Location == StoreLocation.CurrentUser)? X509KeyStorageFlags.UserKeySet : X509KeyStorageFlags.MachineKeySet));
else
				certificate = new X509Certificate2(pfxData, (String)null, X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable | ((store.Location == StoreLocation.CurrentUser)? X509KeyStorageFlags.UserKeySet : X509KeyStorageFlags.MachineKeySet));
			this.AddToStore(certificate);
		}
		/// <summary>
		/// Exports the first certificate in store order whose subject contains subjectName, or the
		/// first certificate of all when subjectName is "*"; returns an empty array when nothing
		/// matches.
		/// </summary>
		public byte[] ReadDocumentData(String password){
			byte[] exported = PdfConstants.EmptyBytes;
			X509Store readStore = new X509Store(storeName, storeLocation);
			readStore.Open(OpenFlags.ReadOnly);
			IEnumerator certificates = readStore.Certificates.GetEnumerator();
			while(certificates.MoveNext()){
				X509Certificate2 certificate = (X509Certificate2)certificates.Current;
if(subjectName.Equals("*") || CertificateHelper.ContainsName(subjectName, certificate.Subject)){
					try{
						// PFX export needs an exportable private key; if it throws, the
						// certificate alone is exported instead.
						exported = certificate.Export(X509ContentType.Pfx, ((password.Length > 0)? password : null));
						break;
}catch{
						exported = certificate.Export(X509ContentType.Cert, ((password.Length > 0)? password : null));
						break;
					}
}
			}
			readStore.Close();
			return exported;
		}
        /// <summary>
        /// Same steps as CreateFormField, but with an empty key-usage value passed to
        /// ExportPrivateKey.
        /// </summary>
        public void CreateSignatureField(String subject, int keyType, int startDays, int validityDays, Certificate2 issuer, Pkcs12Options issuerOptions,
                 ObjectList extensions, String name, int serialNumber, String signatureAlgorithm, String extendedUsage, String friendlyName)
        {
            byte[] pfxData = CertificateHelper.ExportPrivateKey(subject, keyType, storePassword, startDays, validityDays, issuer, issuerOptions, extensions, serialNumber, signatureAlgorithm, "", extendedUsage, friendlyName);
            X509Certificate2 certificate = null;
            if (storePassword.Length > 0)
                certificate = new X509Certificate2(pfxData, storePassword, X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable | ((store.Location == StoreLocation.CurrentUser) ? X509KeyStorageFlags.UserKeySet : X509KeyStorageFlags.MachineKeySet));
            else
                certificate = new X509Certificate2(pfxData, (String)null, X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable | ((store.Location == StoreLocation.CurrentUser) ? X509KeyStorageFlags.UserKeySet : X509KeyStorageFlags.MachineKeySet));
            this.AddToStore(certificate);
        }
		public void ImportPfxData(byte[] data, String password, String name){
			String text = StringHelper.BytesAsText(data); //PEM handling
// When the bytes, read as text, pass IsBase64, the decoded text replaces them; otherwise they are
// loaded as binary PFX or certificate data.
if(StringHelper.IsBase64(StringHelper.ToBytes(text)))
				data = StringHelper.DecodeBase64Text(text);
			X509Certificate2 certificate = new X509Certificate2(data, (password.Length>0)? password : null, X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable | ((store.Location == StoreLocation.CurrentUser)? X509KeyStorageFlags.UserKeySet : X509KeyStorageFlags.MachineKeySet));
			this.AddToStore(certificate);
		}
		/// <summary>
		/// Issues a certificate from a PEM certificate request. The issuer comes from the
		/// certificate picked by SelectCertificate, and the result is signed with that
		/// certificate's RSA key and hashAlgorithm. SelectCertificate must have run, or
		/// selectedOptions is null.
		/// </summary>
		public String ExtractDocumentText(byte[] request, int serialNumber, int startDays, int validityDays, String hashAlgorithm){
			byte[] requestBytes = StringHelper.FromPemBytes(request, "NEW CERTIFICATE REQUEST");
			ExchangeBlock certificateRequest = new ExchangeBlock();
			certificateRequest.DecodeExact(requestBytes);
			Asn1IntegerElement version = new Asn1IntegerElement();
			// The encoded version number is one less than the version, so 2 marks a v3
			// certificate.
			version.intValue = 2; //v3
			X509Certificate3 certificate = new X509Certificate3();
			certificate.Tbs.Version.Inner = version;
			certificate.Tbs.Serial.content=new BigNumber(1,StringHelper.Int32ToBytes(serialNumber)).ToUnsignedBytes();
			certificate.Tbs.SignatureAlgorithm.AlgorithmOid.oidString=CertificateHelper.OidFromAlgorithmName(hashAlgorithm);
			// The issuer name is built from the reversed subject that SelectCertificate stored.
			certificate.Tbs.Issuer.Entries=CertificateHelper.BuildDerFromBase64(selectedOptions.GetSubject());
			// FormatUtcTime writes the time tag it chose into timeTag[0], which then sets the
			// expected tag of each time field.
			int[] timeTag = new int[]{0};
			Asn1TimeElement notBefore = certificate.Tbs.ValidityPeriod.NotBefore;
			DateTime now = DateTime.UtcNow;
			notBefore.timeString=CertificateHelper.FormatUtcTime(now.AddDays(startDays), timeTag);
			certificate.Tbs.ValidityPeriod.NotBefore.expectedTag=timeTag[0];
			Asn1TimeElement notAfter = certificate.Tbs.ValidityPeriod.NotAfter;
			// NotAfter counts from the start date: with startDays 2 and validityDays 365, the
			// certificate is valid from two days ahead until 367 days ahead.
			now = DateTime.UtcNow;
			now = now.AddDays(startDays);
			notAfter.timeString=CertificateHelper.FormatUtcTime(now.AddDays(validityDays), timeTag);
			certificate.Tbs.ValidityPeriod.NotAfter.expectedTag=timeTag[0];
			// Subject and public-key bits come from the request, while the key algorithm is always
			// set to rsaEncryption.
			certificate.Tbs.Subject=certificateRequest.first.second;
			certificate.Tbs.SubjectPublicKey.Algorithm.AlgorithmOid.oidString="1.2.840.113549.1.1.1"; //rsa
			certificate.Tbs.SubjectPublicKey.KeyBitString=certificateRequest.first.third.KeyBitString;
			certificate.SignatureAlgorithm.AlgorithmOid.oidString=certificate.Tbs.SignatureAlgorithm.AlgorithmOid.oidString;
			AttributeSet attributes = certificateRequest.first.fourth;
// Extensions are added only when the request has attributes, and they are read as extension
// requests.
if(attributes != null && attributes.ChildCount() > 0){
				certificate.Tbs.Extensions.lengthKnown=true;
				ExtensionSequence extensions = CertificateHelper.ReadExtensionRequests(attributes);
				certificate.Tbs.Extensions.content=extensions.GetEncoded();
}
			// The private key is found by the selected certificate's name and the public key by
			// subjectName and publicKeyData. Null is returned only when both are missing.
			IPdfObjectWrapper privateKey = (IPdfObjectWrapper)((IPdfDocumentHandle)this).GetNamedItem(selectedOptions.GetCertificateName());
			ISignatureParts publicKey = (ISignatureParts)((IPdfDocumentHandle)this).CreateDocumentPart(subjectName, publicKeyData);
if(privateKey == null && publicKey == null)
				return null;
			RSAParameters rsaParameters = new RSAParameters();
// Public key fields are filled first; when the certificate also holds a private key, the block
// below overwrites the modulus and adds the private fields.
if(this.HashDocumentData(subjectName,publicKeyData).Length > 0){ //public key
				rsaParameters.Modulus = ToByteArray(publicKey.GetResourceHandle());
				rsaParameters.Exponent = ToByteArray(publicKey.GetPartsResult());
}
if(this.HasDocumentTag(selectedOptions.GetCertificateName())){ //private key
				rsaParameters.Modulus = ToByteArray(privateKey.GetResourceHandle());
				rsaParameters.D = ToByteArray(privateKey.GetContainerResult());
if(privateKey is IAnnotationList){
					IAnnotationList keyParts = (IAnnotationList)privateKey;
					rsaParameters.Exponent = ToByteArray(keyParts.GetAnnotations());
					rsaParameters.P = ToByteArray(keyParts.GetFields());
					rsaParameters.Q = ToByteArray(keyParts.GetPages());
					rsaParameters.DP = ToByteArray(keyParts.GetBookmarks());
					rsaParameters.DQ = ToByteArray(keyParts.GetSignatures());
					rsaParameters.InverseQ = ToByteArray(keyParts.GetAttachments());
}
}
			// The hash of the encoded TBS part is signed with hashAlgorithm; the same algorithm
			// sets the certificate's signature OID above.
			CryptoProvider provider = new CryptoProvider();
			provider.ImportRsaParameters(rsaParameters);
			byte[] signature = provider.SignRsaHash(CryptoProvider.ComputeHash(hashAlgorithm, certificate.Tbs.GetEncoded()), hashAlgorithm);
// One zero byte, the unused-bits count, is put in front of the signature.
if(signature != null && signature.Length != 0){
				byte[] padded = new byte[signature.Length + 1];
				ArrayUtil.CopyElements(signature,0,padded,1,signature.Length);
				certificate.Signature.content = padded;
}
else
				certificate.Signature.content = signature;
			return StringHelper.ToLatin1Text( StringHelper.ToPemBytes(certificate.GetEncoded(), "CERTIFICATE"));
		}
		public void AddDocumentBlob(byte[] certificateData, String containerName, String providerName, int keyNumber){
			// May remove a ":type" suffix from providerName before the name is passed to
			// CspParameters.
			uint providerType = ParseProviderType(ref providerName);
			CspParameters parameters = new CspParameters((int)providerType, providerName, containerName);
			CspKeyContainerInfo containerInfo = new CspKeyContainerInfo(parameters);
			// A missing or inaccessible key container stops the import before any key is opened.
			if(!containerInfo.Accessible)
			{
				String message = "Could not find key: a key with that name does not exist."; //Can not find key container: Could not find key
				throw new EngineException(221, message);
			}
			// The key number is set only after the accessibility check and before the RSA provider
			// opens the container.
			parameters.KeyNumber = keyNumber;
			System.Security.Cryptography.RSACryptoServiceProvider containerKey = new System.Security.Cryptography.RSACryptoServiceProvider(parameters);
			X509Certificate2 certificate = new X509Certificate2(StringHelper.FromPemBytes(certificateData, "CERTIFICATE"));
// When a container name is given, the container's public modulus and exponent must equal the
// certificate's, or the import throws.
if(!StringHelper.IsNullOrEmptyText(containerName)){
				RSA certificateKey = GetPublicKeyAlgorithm(certificate) as RSA;
				RSAParameters certificateParameters = certificateKey.ExportParameters(false);
				RSAParameters containerParameters = containerKey.ExportParameters(false);
				if(!StringHelper.BytesMatch(certificateParameters.Modulus, containerParameters.Modulus) || !StringHelper.BytesMatch(certificateParameters.Exponent, containerParameters.Exponent))
				    throw new EngineException(282, "The public key doesn't match!"); //The public key doesn't match!
}
			// Attaches the container key to the certificate before it is stored, so the stored
			// certificate is paired with that key.
			certificate = CopyWithKey(certificate, containerKey);
			this.AddToStore(certificate);
		}
		/// <summary>
		/// Opens, writes and closes a separate ReadWrite store on each call, because the kept store
		/// is read-only.
		/// </summary>
		private void AddToStore(X509Certificate2 certificate){
			X509Store writableStore =  new X509Store(storeName, storeLocation);
			writableStore.Open(OpenFlags.ReadWrite);
			writableStore.Add(certificate);
			writableStore.Close();
		}
		/// <summary>
		/// Passes null through, so unset key parts stay null in RSAParameters.
		/// </summary>
		private static byte[] ToByteArray(BigNumber value){
if(value == null)
				return null;
			return value.ToUnsignedBytes();
		}
		/// <summary>
		/// Returns a new empty table on each call.
		/// </summary>
		public Hashtable GetDocumentProperties(){
			return new Hashtable();
		}
		/// <summary>
		/// Reads the provider type either from a ":number" suffix or from the provider name; an
		/// empty name and any unknown name give 1.
		/// </summary>
		public static uint ParseProviderType(ref string providerName){
if (string.IsNullOrEmpty(providerName))
				return 1;
			int separator = providerName.IndexOf(':');
// The colon must come after the first character: "Name:24" sets providerName to "Name" and returns
// 24, while ":24" is not split.
if (separator > 0)
{
				try
				{
					// A suffix that is not an unsigned number is ignored, so the full name, colon
					// included, goes on to the name comparisons.
					uint providerType = UInt32.Parse(providerName.Substring(separator + 1));
					providerName = providerName.Substring(0, separator);
					return providerType;
}
				catch (Exception) 
				{
}
}
			// Names are compared case-insensitively with the invariant culture, and each known
			// name returns its provider type number.
			if (string.Compare(providerName, "Microsoft Base DSS and Diffie-Hellman Cryptographic Provider", true, System.Globalization.CultureInfo.InvariantCulture) == 0)
				return 13;
			if (string.Compare(providerName, "Microsoft Base DSS Cryptographic Provider", true, System.Globalization.CultureInfo.InvariantCulture) == 0)
				return 3;
			if (string.Compare(providerName, "Microsoft DH SChannel Cryptographic Provider", true, System.Globalization.CultureInfo.InvariantCulture) == 0)
				return 18;
			if (string.Compare(providerName, "Microsoft Enhanced DSS and Diffie-Hellman Cryptographic Provider", true, System.Globalization.CultureInfo.InvariantCulture) == 0)
				return 13;
			if (string.Compare(providerName, "Microsoft Enhanced RSA and AES Cryptographic Provider", true, System.Globalization.CultureInfo.InvariantCulture) == 0)
				return 24;
			if (string.Compare(providerName, "Microsoft RSA SChannel Cryptographic Provider", true, System.Globalization.CultureInfo.InvariantCulture) == 0)
				return 12;
			// Names that match none of the entries above fall back to type 1.
			return 1;
		}
	}
}

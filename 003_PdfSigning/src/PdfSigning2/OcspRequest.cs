/*
 * Builds DER-encoded OCSP requests for one issuer and a list of certificates, then parses and
 * checks the reply. A caller sets the issuer certificate, the request items, an optional nonce and
 * an optional signing certificate, calls EncodeRequest, and later passes the reply bytes to
 * LoadResponse. Both steps derive each CertID through CreateCertId from the stored issuer bytes
 * and the request certificates, so those must not change between the two calls. LoadResponse
 * checks the status and response type, the nonce, the responder certificate and signature, and
 * finally that each single response matches the request item at the same index.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography.X509Certificates;

using App.CertificateStorage;

namespace PdfSigning2
{
	/// <summary>
	/// Class to process OCSP request/response
	/// </summary>
	class OcspRequest {
		/// <summary>
		/// Used both when adding the nonce to the request and when looking it up in the response
		/// extensions.
		/// </summary>
		public const string NonceOid = "1.3.6.1.5.5.7.48.1.2";

		public void SetSigningCertificate(Certificate2 certificate) {
			if (certificate.HasStoredKey() && certificate.GetBase64Certificate().Length <= 0) {
				throw new EngineException (223, "Signing Certificate must have a private key ");
			}
			signingCertificate = certificate;
		}

		public Certificate2 GetSigningCertificate() {
			return signingCertificate;
		}

		public void SetHashAlgorithm(string algorithm) {
			hashAlgorithm = algorithm;
		}

		public string GetHashAlgorithm () {
			return hashAlgorithm;
		}

		public List<SingleResponse> GetSingleResponses () {
			return singleResponses;
		}

		/// <summary>
		/// Restores every request setting to its default and clears the response state, so one
		/// instance can be reused for a new request.
		/// </summary>
		public void Reset() {
			issuerCertificate = PdfConstants.EmptyBytes;

			requestCertificates.Clear ();
			extraItems.Clear ();
			requestExtensions = new List<Extension3> ();

			hashAlgorithm = "sha1";
			requestorName = "";
			signingCertificate = null;
			
			ResetResponse();
		}

		/// <summary>
		/// LoadResponse calls this before parsing, so results from an earlier load never mix with a
		/// new one; singleResponses stays empty unless the response signature later verifies.
		/// </summary>
		void ResetResponse() {
			responderId = "";
			producedAt = "";
			singleResponses = new List<SingleResponse> ();
			responseExtensions = new List<Extension3> ();
		}

		/// <summary>
		/// The stored bytes are treated as the whole issuer certificate: CreateCertId and
		/// VerifyResponderCertificate parse them as DER, not as a hash. A copy is kept so later
		/// changes to the caller's array have no effect.
		/// </summary>
		public void SetIssuerKeyHash(byte[] data) {
			issuerCertificate = StringHelper.CopyBytes(data);
		}

		/// <summary>
		/// Each item is a DER certificate; its position in the list is the index LoadResponse uses
		/// to pair it with a single response.
		/// </summary>
		public void AddRequestItem(byte[] certificate) {
			requestCertificates.Add(certificate);
		}

		/// <summary>
		/// The nonce is wrapped in an OCTET STRING (tag 4) before being stored as the extension
		/// value; SetExtension replaces an earlier nonce, so only one is sent, and
		/// ProcessBasicResponse compares these encoded bytes with the responder's.
		/// </summary>
		public void AddNonceExtension(byte[] nonce) {
			Extension3 extension = new Extension3();
			extension.ExtnId = NonceOid;
			BerCodec codec = new BerCodec ();
			codec.WriteBytesWithTag (nonce, 4);
			extension.ExtnValue = codec.EncodeToBytes ();
			SetExtension (requestExtensions, extension);
		}

		/// <summary>
		/// Builds the TBSRequest: an optional requestorName under context tag [1] (161), the
		/// requestList with one Request SEQUENCE wrapping each CertID, and optional
		/// requestExtensions under [2] (162); no version is written, so the default applies. That
		/// sequence is then wrapped in the outer OCSPRequest, with an optionalSignature under [0]
		/// (160) when a signing certificate is set.
		/// </summary>
		public byte[] EncodeRequest() {
			BerCodec tbs = new BerCodec();
			tbs.BeginSequence ();

			// requestorName
			if (!StringHelper.IsNullOrEmpty (requestorName)) {
				tbs.BeginTaggedContent (161);
				WriteRequestorName (tbs, requestorName);
				tbs.EndExplicitSequence ();
			}

			tbs.BeginSequence ();
			for (int i = 0; i < requestCertificates.Count; i++) {
				tbs.BeginSequence();
				CertId certId = CreateCertId (hashAlgorithm, issuerCertificate, ((byte[]) requestCertificates[i]));
				AsnBuilder builder = new AsnBuilder();
				certId.WriteTo (builder);
				tbs.WriteRaw (builder.ToBytes());
				tbs.EndSequence ();
			}
			tbs.EndSequence ();

			if (requestExtensions.Count > 0) {
				tbs.BeginTaggedContent (162);
				WriteExtensions (tbs, requestExtensions);
				tbs.EndExplicitSequence ();
			}
			tbs.EndSequence ();

			BerCodec request = new BerCodec();
			request.BeginSequence ();
			// The same encoded bytes are embedded and signed, so the signature covers exactly what
			// is sent.
			byte[] tbsBytes = tbs.EncodeToBytes ();
			request.WriteRaw (tbsBytes);

			if (signingCertificate != null) {
				request.BeginTaggedContent (160);
				WriteSignature (request, tbsBytes, signingCertificate);
				request.EndExplicitSequence();
			}

			request.EndSequence ();
			return request.EncodeToBytes ();
		}

		/// <summary>
		/// Walks the response entries in order and recomputes the CertID with each entry's own hash
		/// algorithm; the first match appends its thisUpdate and nextUpdate to the builders and
		/// returns true, and on false the builders are left untouched.
		/// </summary>
		public static bool TryFindMatchingResponse(OcspSingleResponse response, Certificate2 certificate, Certificate2 issuer, TextBuilder thisUpdate, TextBuilder nextUpdate) {

			for (int count = response.ResponseBytes.BasicResponse.ResponseContent.Responses.Count, i = 0; i<count; i++) {
				SingleResponse single = response.ResponseBytes.BasicResponse.ResponseContent.Responses[i];

				if(CertIdsEqual(CreateCertId (ObjectIdentifiers.HashNameFromOid (single.CertId.HashAlgorithm.Algorithm), issuer.GetDerBytes(), certificate.GetDerBytes()), single.CertId)) {
					thisUpdate.Append (single.ThisUpdate);
					nextUpdate.Append (single.NextUpdate);
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Expects "kind:value" with the kind lowercased and matched by prefix; for example
		/// "URI:value" gives kind "uri", tag 6, written as context tag 6|128 = 134. A name without
		/// a colon, or with any other kind, throws code 202.
		/// </summary>
		static void WriteRequestorName(BerCodec codec, string name) {
			if (StringHelper.IsNullOrEmpty (name)) {
				return;
			}
			int colon = name.IndexOf (':');
			if (colon < 0) {
				throw new EngineException (202, "Bad format in RequestorName");
			}
			string kind = StringHelper.Substring (name, 0, colon).ToLower (CultureInfo.InvariantCulture);
			string value = StringHelper.SubstringFrom (name, colon + 1);
			int tag = 0;
			GeneralName generalName = new GeneralName();
			generalName.nameValue = value;
			if (kind.StartsWith ("email", StringComparison.Ordinal)) {
				tag = 1;
			} else if (kind.StartsWith ("uri", StringComparison.Ordinal)) {
				tag = 6;
			} else if (kind.StartsWith ("dns", StringComparison.Ordinal)) {
				tag = 2;
			} else if (kind.StartsWith ("rid", StringComparison.Ordinal)) {
				tag = 8;
			} else if (kind.StartsWith ("ip", StringComparison.Ordinal)) {
				tag = 7;
			} else if (kind.StartsWith ("dirname", StringComparison.Ordinal)) {
				throw new EngineException (202, kind + " not supported.");
			} else {
				throw new EngineException (202, kind + " not supported.");
			}
			generalName.SetTag (tag | 128);
			codec.WriteRaw (generalName.GetEncoded ());
		}

		/// <summary>
		/// Writes the Signature SEQUENCE: the algorithm identifier, the signature as a BIT STRING
		/// (tag 3), and the signer's certificate inside an explicit [0] SEQUENCE. Engine exceptions
		/// pass through; any other failure is wrapped.
		/// </summary>
		static void WriteSignature(BerCodec codec, byte[] data, Certificate2 certificate) {
			try {
				AlgorithmIdentifier2 algorithm = new AlgorithmIdentifier2();
				algorithm.AlgorithmOid.oidString = "1.3.14.3.2.26";

				byte[] signature = SignatureHelper.SignDataWithOptions (certificate, data, "SHA1", false, true, 1);
				codec.BeginSequence();
				codec.WriteRaw (algorithm.GetEncoded ());

				codec.WriteUnsignedBytes (signature, 3);
				codec.BeginTaggedContent (160);
				codec.BeginSequence();
				codec.WriteRaw (certificate.GetDerBytes ());
				codec.EndSequence ();
				codec.EndExplicitSequence ();
				codec.EndSequence ();
			} catch (EngineException) { 
				throw;
			} catch (Exception ex) {
				throw new EngineException (ex);
			}
		}

		/// <summary>
		/// Copies each id and value into an Extension2 and writes them all as one encoded sequence;
		/// an empty list writes nothing.
		/// </summary>
		static void WriteExtensions(BerCodec codec, List<Extension3> extensions) {
			if (extensions.Count == 0) {
				return;
			}
			ExtensionSequence sequence = new ExtensionSequence();

			for (int i = 0; i< extensions.Count; i++) {
				Extension3 extension = extensions[i];
				string id = extension.ExtnId;
				Extension2 encoded = new Extension2 ();
				encoded.extensionId.oidString = id;
				encoded.extensionValue.content = extension.ExtnValue;
				encoded.critical.lengthKnown = false;
				sequence.AddChild(encoded);
			}

			codec.WriteRaw (sequence.GetEncoded ());
		}

		/// <summary>
		/// Builds an OCSP CertID: the name hash covers the issuer's raw subject DER, the key hash
		/// covers the contents of the issuer's public-key BIT STRING (ReadBitString strips its tag
		/// and length), and the serial comes from the certificate. The same algorithm name drives
		/// both hashes and is mapped to its OID.
		/// </summary>
		static CertId CreateCertId (string algorithm, byte[] issuerData, byte[] certificateData) {
			TrustedCertificateEntry issuerEntry = new TrustedCertificateEntry(issuerData);
			byte[] nameHash, keyHash;
			TrustedCertificateEntry certificateEntry = new TrustedCertificateEntry(certificateData);

			TbsCertificate issuerTbs = issuerEntry.Certificate.Certificate.Tbs;
			TbsCertificate certificateTbs = certificateEntry.Certificate.Certificate.Tbs;

			try {
				nameHash = CryptoProvider.ComputeHash(algorithm, issuerTbs.Subject.RawBytes);

				BerCodec keyCodec = new BerCodec(issuerTbs.SubjectPublicKey.KeyBitString.GetEncoded());
				keyHash = CryptoProvider.ComputeHash(algorithm, keyCodec.ReadBitString());
			} catch (EngineException) {
				throw;
			} catch (Exception ex) {
				throw new EngineException(ex);
			}
			return new CertId() {
				HashAlgorithm = {
					Algorithm = ObjectIdentifiers.HashOidFromName(algorithm)
				},
				IssuerKeyHash = keyHash,
				IssuerNameHash = nameHash,
				SerialNumber = certificateTbs.Serial.content
			};
		}

		/// <summary>
		/// Rejects a non-zero response status, missing response bytes or a type other than the
		/// basic response, before any signature or content checks.
		/// </summary>
		public void LoadResponse(byte[] data) {
			ResetResponse();

			OcspSingleResponse response = new OcspSingleResponse();
			response.DecodeFrom (new AsnParser (data));
			if (response.status != 0) {
				throw new EngineException (280, response.GetStatusMessage ());
			}

			if (response.ResponseBytes == null) {
				throw new EngineException (280, "ResponseTypes field is missed");
			}
			if (!response.ResponseBytes.responseType.Equals ("1.3.6.1.5.5.7.48.1.1")) {
				throw new EngineException (280, "Unknown ResponseType: " + response.ResponseBytes.responseType);
			}
			ProcessBasicResponse (response.ResponseBytes.BasicResponse);

			// The counts must be equal and entry i must match request item i, so a reply whose
			// entries come in another order is rejected even if every ID is present.
			if (singleResponses.Count != requestCertificates.Count) {
				throw new EngineException (280, "Invalid response");
			}

			for (int i = 0; i<singleResponses.Count; i++) {
				SingleResponse single = singleResponses[i];

				CertId expected = CreateCertId (ObjectIdentifiers.HashNameFromOid (single.CertId.HashAlgorithm.Algorithm), issuerCertificate, (byte[]) requestCertificates[i]);
				if (!CertIdsEqual (single.CertId, expected)) {
					throw new EngineException (280, "Invalid response");
				}
			}
		}

		/// <summary>
		/// Records the responder as a name or as the hex of its key hash, then checks the nonce,
		/// picks the signer and verifies the signature over TbsResponseBytes.
		/// </summary>
		void ProcessBasicResponse(BasicOcspResponse response) {
			if (response.ResponseContent.ResponderName != null) {
				responderId = response.ResponseContent.ResponderName.ToString();
			} else {
				responderId = StringHelper.ToHex (response.ResponseContent.ResponderKeyHash);
			}
			producedAt = response.ResponseContent.ProducedAt;
			responseExtensions = response.ResponseContent.Extensions;

			Extension3 requestNonce = FindExtension (requestExtensions, NonceOid);
			if (requestNonce != null) {
				Extension3 responseNonce = FindExtension (responseExtensions, NonceOid);
				if (responseNonce == null || !StringHelper.BytesEqual (requestNonce.ExtnValue, responseNonce.ExtnValue)) {
					throw new EngineException (280, "Invalid response Nonce");
				}
			}
			byte[] signerData = null;
			for (int i = 0; response.Certificates != null && i < response.Certificates.Count; i++) {
				try {
					Certificate4 candidate = response.Certificates[i];

					// A 40-character id is the hex of a 20-byte SHA-1 key hash, so the candidate's
					// public key is hashed and compared; otherwise the id is a name the
					// candidate's subject must contain. A candidate that throws is skipped.
					if (responderId.Length == 40) {
						if (!StringHelper.ToHex (CryptoProvider.ComputeHash ("SHA1", candidate.TbsCertificate.SubjectPublicKeyInfo.PublicKey)).Equals (responderId)) {
							continue;
						}
					} else {
						if (!CertificateHelper.ContainsName (response.Certificates[i].TbsCertificate.Subject.ToString (), responderId)) {
							continue;
						}
					}

					AsnBuilder builder = new AsnBuilder();
					candidate.WriteTo (builder);
					signerData = builder.ToBytes ();
					break;
				} catch (Exception) {
					continue;
				}
			}

			// An embedded responder certificate must pass VerifyResponderCertificate against the
			// issuer; when none matches, the issuer certificate itself verifies the signature.
			if (signerData != null) {
				VerifyResponderCertificate (signerData, issuerCertificate);
			} else {
				signerData = issuerCertificate;
			}
			if (signerData == null) {
				throw new EngineException (280, "No certificate founded to verify the signature of the response");
			}
			Certificate2 signer = new Certificate2 (signerData);
			try {
				if (!CertificateHelper.VerifySignatureData (signer, response.Signature, response.TbsResponseBytes, response.SignatureAlgorithm)) {
					throw new EngineException (280, "Invalid signature");
				}
			} catch (EngineException) {
				throw;
			} catch (Exception) {
				throw new EngineException (280, "Invalid signature value");
			}
			// Results are published only after the signature check passes.
			singleResponses = response.ResponseContent.Responses;
		}

		/// <summary>
		/// Accepts the issuer itself as signer; otherwise requires the OCSP-signing extended key
		/// usage, an issuer DN naming the issuer's subject, and a passing IsIssuedBy check. Any
		/// failure that is not an EngineException is reported as a generic verification error.
		/// </summary>
		static void VerifyResponderCertificate(byte[] signerData, byte[] issuerData) {
			try {
				Certificate2 signer = new Certificate2(signerData);
				Certificate2 issuer = new Certificate2(issuerData);
				if (StringHelper.BytesEqual (signer.GetDerBytes (), issuer.GetDerBytes ())) {	//issuer certificate
					return;
				}
				if (!signer.GetExtendedKeyUsage ().Contains ("1.3.6.1.5.5.7.3.9")) {	//PKIXOCSPSigning
					throw new EngineException (280, "Untrusted certificate is used to sign the response");
				}
				if (!CertificateHelper.ContainsName (signer.GetIssuerDn (), issuer.GetSubjectDn ())) {
					throw new EngineException (280, "Untrusted certificate is used to sign the response");
				}
				if (!IsIssuedBy (signer.GetDerBytes (), issuer.GetDerBytes ())) {
					throw new EngineException (280, "Untrusted certificate is used to sign the response");
				}
			} catch (EngineException) {
				throw;
			} catch (Exception) {
				throw new EngineException (280, "Failed to verify the signing certificate");
			}
		}

		/// <summary>
		/// Builds a chain with the issuer in the extra store, revocation checks off and unknown
		/// roots allowed; returns true only when the second chain element is exactly the issuer and
		/// the leaf's status has no NotSignatureValid flag.
		/// </summary>
		static bool IsIssuedBy(byte[] certificateData, byte[] issuerData) {
			X509Certificate2 certificate = new X509Certificate2 (certificateData);
			X509Certificate2 issuer = new X509Certificate2 (issuerData);
			X509Chain chain = new X509Chain ();
			chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
			chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
			chain.ChainPolicy.ExtraStore.Add (issuer);
			chain.Build (certificate);
			if (chain.ChainElements.Count < 2 || !StringHelper.BytesEqual (chain.ChainElements[1].Certificate.RawData, issuer.RawData)) {
				return false;
			}
			foreach (X509ChainStatus status in chain.ChainElements[0].ChainElementStatus) {
				if ((status.Status & X509ChainStatusFlags.NotSignatureValid) != 0) {
					return false;
				}
			}
			return true;
		}

		static string FormatTime(byte[] data) {
			Asn1TimeElement element = new Asn1TimeElement();
			element.DecodeExact (data);
			return element.ToFullTimeString ();
		}

		Extension3 FindExtension(List<Extension3> extensions, string id) {
			for (int i = 0; i < extensions.Count; i++) {
				if (extensions[i].ExtnId.Equals (id)) {
					return extensions[i];
				}
			}
			return null;
		}

		/// <summary>
		/// Replaces an entry with the same id in place, keeping its position, or appends a new one.
		/// </summary>
		static void SetExtension(List<Extension3> extensions, Extension3 extension) {
			for (int i = 0; i < extensions.Count; i++) {
				if (extensions[i].ExtnId.Equals (extension.ExtnId)) {
					extensions[i] = extension;
					return;
				}
			}
			extensions.Add (extension);
		}

		/// <summary>
		/// All four CertID fields must match; the algorithm is compared by OID string and the
		/// serial by its raw content bytes.
		/// </summary>
		static bool CertIdsEqual(CertId first, CertId second) {
			return 
				first.HashAlgorithm.Algorithm.Equals (second.HashAlgorithm.Algorithm) &&
				StringHelper.BytesEqual (first.IssuerNameHash, second.IssuerNameHash) &&
					StringHelper.BytesEqual (first.IssuerKeyHash, second.IssuerKeyHash) &&
					StringHelper.BytesEqual (first.SerialNumber, second.SerialNumber);
		}

		/// <summary>
		/// DER of the issuer certificate, used for every CertID and as the fallback response
		/// signer.
		/// </summary>
		byte[] issuerCertificate = PdfConstants.EmptyBytes;

		/// <summary>
		/// Holds byte[] DER certificates; readers cast each item back to byte[].
		/// </summary>
		ObjectList requestCertificates = new ObjectList ();
		ObjectList extraItems = new ObjectList ();

		List<Extension3> requestExtensions = new List<Extension3>();

		string hashAlgorithm = "sha1";
		string requestorName = "";

		string responderId = "";
		string producedAt = "";
		List<SingleResponse> singleResponses = new List<SingleResponse>();
		List<Extension3> responseExtensions = new List<Extension3>();

		//signer
		Certificate2 signingCertificate;
	}
}

/*
 * Builds and checks X.509 material: PKCS#12 export of a certificate with its optional key and
 * chain, creation of certificates and PKCS#10 requests, signing of received requests, signature
 * verification, distinguished-name parsing and comparison, and an allowed-algorithm check.
 * Certificate paths meet in CreateCertificate: CreateSelfSignedCertificate calls it directly, and
 * SignCertificateRequest calls it after decoding a request. EncodePfx relies on
 * DeriveAndEncryptKey or BuildPbeParameters with EncryptWithPbe for each encrypted part, on
 * AddCertificateBag for certificate entries, and on ComputeKeyMac for the integrity MAC.
 * Verification runs VerifyCertificate, then VerifyCertificateSignature, then VerifySignatureData.
 * Name comparison in SameName and ContainsName goes through NormalizeDn, which reads tokens with
 * ReadDnToken.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using App.CertificateStorage;
namespace PdfSigning2
{
	internal partial class CertificateHelper
	{
		/// <summary>
		/// Produces PKCS#12 bytes. When key is given, its PKCS#8 form is encrypted into a shrouded
		/// key bag inside a plain data ContentInfo. The certificate, plus the issuer's store chain
		/// when issuer is given, goes into certificate bags that are encrypted together as an
		/// encryptedData ContentInfo. Outside FIPS mode, both parts are covered by an HMAC-SHA1
		/// keyed from password. Each algorithm argument must be one of the six PKCS#12 PBE OIDs or
		/// AES-256-CBC, AES-128-CBC or DES-EDE3-CBC; anything else throws 271. keyAlgorithm is only
		/// checked when key is non-null.
		/// </summary>
		public static byte[] EncodePfx(X509Certificate3 certificate, string password, KeyStore key, Certificate2 issuer, string keyAlgorithm, string certAlgorithm)
		{
			// The salt is 16 bytes in FIPS mode and 8 otherwise. This one array is filled once for
			// the key section and again for the certificate section.
			byte[] salt = new byte[(PdfConstants.FipsEnabled ? 16 : 8)];
			ContentInfo2 keyContentInfo = null;
			PkcsAttribute localKeyId = null;
			if (key != null)
			{
				CertificateRequestInfo privateKeyInfo = null;
				if (key.IsRsa())
				{
					privateKeyInfo = BuildRsaPkcs8(key.ExportRsaPrivateParameters());
				}
				else if (key.IsDsa())
				{
					privateKeyInfo = BuildDsaPkcs8(key.ExportDsaPrivateParameters());
				}
				else if (key.IsEcdsa() || key.IsEdDsa())
				{
					privateKeyInfo = BuildEcPkcs8((key.IsEcdsa() ? key.ExportEcdsaPrivateParameters() : key.ExportEdDsaPrivateParameters()));
				}
				bool keyUsesPkcs12Pbe;
				// The OIDs 1.2.840.113549.1.12.1.1 to .6 are the PKCS#12 PBE schemes, whose key
				// comes from the PKCS#12 KDF in DeriveAndEncryptKey. The AES and DES-EDE3 OIDs
				// below take the PBES2/PBKDF2 path instead.
				if (keyAlgorithm.Equals("1.2.840.113549.1.12.1.1") || keyAlgorithm.Equals("1.2.840.113549.1.12.1.2") || keyAlgorithm.Equals("1.2.840.113549.1.12.1.3") || keyAlgorithm.Equals("1.2.840.113549.1.12.1.4") || keyAlgorithm.Equals("1.2.840.113549.1.12.1.5") || keyAlgorithm.Equals("1.2.840.113549.1.12.1.6"))
				{
					keyUsesPkcs12Pbe = true;
				}
				else if (keyAlgorithm.Equals("2.16.840.1.101.3.4.1.42") || keyAlgorithm.Equals("2.16.840.1.101.3.4.1.2") || keyAlgorithm.Equals("1.2.840.113549.3.7"))
				{
					keyUsesPkcs12Pbe = false;
				}
				else
				{
					throw new EngineException(271, "The PFX key encrypt algorithm " + keyAlgorithm + " is not supported.");
				}
				CryptoProvider.FillRandomBytes(salt, 0, salt.Length);
				ShroudedKeyBag keyBag = new ShroudedKeyBag();
				if (keyUsesPkcs12Pbe)
				{
					// These PKCS#12 PBE parameters record the salt and the count of 2000
					// iterations. The same fields are passed to DeriveAndEncryptKey, so the stored
					// parameters always match the values used to derive the key.
					EncryptedData pbeParams = new EncryptedData();
					pbeParams.algorithm.content = salt;
					pbeParams.encryptedValue.intValue = 2000;
					keyBag.oidHolder.AlgorithmOid.oidString = keyAlgorithm;
					
					keyBag.oidHolder.Parameters = pbeParams;
					keyBag.parameterValue.content = DeriveAndEncryptKey(privateKeyInfo.GetEncoded(), keyAlgorithm, pbeParams.algorithm.content, pbeParams.encryptedValue.intValue, password);
				}
				else
				{
					// Key and IV sizes come from the cipher OID: AES-256-CBC needs 32+16 bytes,
					// AES-128-CBC 16+16 and DES-EDE3-CBC 24+8.
					int keyLength = 0;
					int ivLength = 0;
					if (keyAlgorithm.Equals("2.16.840.1.101.3.4.1.42"))
					{
						keyLength = 32;
						ivLength = 16;
					}
					else if (keyAlgorithm.Equals("2.16.840.1.101.3.4.1.2"))
					{
						keyLength = 16;
						ivLength = 16;
					}
					else if (keyAlgorithm.Equals("1.2.840.113549.3.7"))
					{
						keyLength = 24;
						ivLength = 8;
					}
					byte[] derivedKey = new byte[keyLength];
					byte[] iv = new byte[ivLength];
					byte[] derived;
					try
					{
						// A single PBKDF2-HMAC-SHA256 call yields keyLength+ivLength bytes. The
						// first part becomes the key and the rest the IV. For AES-256 that is 48
						// bytes: bytes 0 to 31 form the key and bytes 32 to 47 the IV.
						derived = CryptoProvider.DeriveKeyPbkdf2("hmacsha256", StringHelper.GetBytes(password), salt, 2000, keyLength + ivLength);
					}
					catch (Exception ex)
					{
						// Any failure during derivation is reported as error 9999 with the
						// original message.
						throw new EngineException(9999, ex.Message);
					}
					ArrayUtil.CopyElements(derived, 0, derivedKey, 0, keyLength);
					ArrayUtil.CopyElements(derived, keyLength, iv, 0, ivLength);
					// The PBES2 parameters must repeat the PRF (hmacWithSHA256), salt and
					// iteration count used just above, or a reader would derive a different key.
					// The IV is stored in them too, so a reader does not need to derive it again.
					PbeParameters pbes2 = BuildPbeParameters(keyAlgorithm, "1.2.840.113549.2.9", salt, 2000, iv);
					AsnBuilder builder = new AsnBuilder();
					pbes2.WriteTo(builder);
					// The identifier switches to the PBES2 OID. Its Parameters element is then
					// filled by decoding the serialized PBES2 structure into it.
					keyBag.oidHolder.AlgorithmOid.oidString = "1.2.840.113549.1.5.13";
					keyBag.oidHolder.Parameters.DecodeContents(builder.ToBytes());
					keyBag.parameterValue.content = EncryptWithPbe(privateKeyInfo.GetEncoded(), keyAlgorithm, derivedKey, iv);
				}
				// localKeyId (1.2.840.113549.1.9.21) holds the fixed bytes from Int32ToBytes. The
				// same attribute object is attached to the leaf certificate bag, so a reader can
				// pair this key with that certificate.
				localKeyId = new PkcsAttribute();
				localKeyId.Oid.oidString = "1.2.840.113549.1.9.21";
				Asn1OctetStringElement keyIdValue = new Asn1OctetStringElement();
				keyIdValue.content = StringHelper.Int32ToBytes(16777216);
				localKeyId.Values.AddChild(keyIdValue);
				// friendlyName (1.2.840.113549.1.9.20) is 18 digits from NextRandomBounded(9),
				// stored as a BMPString (universal tag 30) and encoded in UTF-16BE.
				PkcsAttribute friendlyName = new PkcsAttribute();
				friendlyName.Oid.oidString = "1.2.840.113549.1.9.20";
				string name = "";
				for (int i = 0; i < 18; i++)
				{
					name += CryptoProvider.NextRandomBounded(9).ToString();
				}
				Asn1Element nameValue = new Asn1Element();
				nameValue.SetTag(30);
				nameValue.content = StringHelper.EncodeString(name, "UTF-16BE");
				friendlyName.Values.AddChild(nameValue);
				SafeContents keyBagEntry = new SafeContents();
				// The bag type is pkcs8ShroudedKeyBag. Its value is the encrypted key together
				// with its algorithm identifier.
				keyBagEntry.bagId.oidString = "1.2.840.113549.1.12.10.1.2";
				keyBagEntry.bagValue.Inner = keyBag;
				keyBagEntry.bagAttributes.AddChild(localKeyId);
				keyBagEntry.bagAttributes.AddChild(friendlyName);
				SafeContentsSequence keyBags = new SafeContentsSequence();
				keyBags.AddChild(keyBagEntry);
				DataContentParser keyData = new DataContentParser();
				// The key bags are serialized here into a plain data ContentInfo, because the key
				// inside them is already encrypted. Serializing happens before the salt array is
				// refilled below.
				keyData.content = keyBags.GetEncoded();
				keyContentInfo = new ContentInfo2();
				keyContentInfo.ContentTypeHeader.oidString = "1.2.840.113549.1.7.1";
				keyContentInfo.ExplicitContent.Inner = keyData;
			}
			// The leaf certificate goes in first and carries localKeyId. Without a key, localKeyId
			// is null and AddCertificateBag adds no attribute.
			X509CertificateBag certBag = new X509CertificateBag();
			certBag.content = certificate.GetEncoded();
			SafeContentsSequence certBags = new SafeContentsSequence();
			AddCertificateBag(certBags, localKeyId, certBag);
			// Each chain member taken from the issuer's store is added as its DER bytes, without
			// attributes.
			if (issuer != null)
			{
				Certificate2[] chain = issuer.GetChainFromStore();
				for (int i = 0; i < chain.Length; i++)
				{
					X509CertificateBag chainBag = new X509CertificateBag();
					chainBag.content = chain[i].GetDerBytes();
					AddCertificateBag(certBags, null, chainBag);
				}
			}
			bool certUsesPkcs12Pbe;
			if (certAlgorithm.Equals("1.2.840.113549.1.12.1.1") || certAlgorithm.Equals("1.2.840.113549.1.12.1.2") || certAlgorithm.Equals("1.2.840.113549.1.12.1.3") || certAlgorithm.Equals("1.2.840.113549.1.12.1.4") || certAlgorithm.Equals("1.2.840.113549.1.12.1.5") || certAlgorithm.Equals("1.2.840.113549.1.12.1.6"))
			{
				certUsesPkcs12Pbe = true;
			}
			else if (certAlgorithm.Equals("2.16.840.1.101.3.4.1.42") || certAlgorithm.Equals("2.16.840.1.101.3.4.1.2") || certAlgorithm.Equals("1.2.840.113549.3.7"))
			{
				certUsesPkcs12Pbe = false;
			}
			else
			{
				throw new EngineException(271, "The PFX cert encrypt algorithm " + certAlgorithm + " is not supported.");
			}
			// The shared salt array is refilled for the certificate encryption. The key section
			// was already encoded to bytes, so the new salt affects only the certificates.
			CryptoProvider.FillRandomBytes(salt, 0, salt.Length);
			// The EncryptedData uses version 0 and content type data. The algorithm identifier
			// starts as certAlgorithm and is replaced by the PBES2 OID on the PBES2 path.
			VersionedKeyHeader encryptedCerts = new VersionedKeyHeader();
			encryptedCerts.versionNumber.intValue = 0;
			encryptedCerts.keyValue.Header.oidString = "1.2.840.113549.1.7.1";
			encryptedCerts.keyValue.Digest.AlgorithmOid.oidString = certAlgorithm;
			if (certUsesPkcs12Pbe)
			{
				EncryptedData pbeParams = new EncryptedData();
				pbeParams.algorithm.content = salt;
				pbeParams.encryptedValue.intValue = 2000;
				encryptedCerts.keyValue.Digest.Parameters = pbeParams;
				encryptedCerts.keyValue.TaggedValue.content = DeriveAndEncryptKey(certBags.GetEncoded(), certAlgorithm, pbeParams.algorithm.content, pbeParams.encryptedValue.intValue, password);
			}
			else
			{
				int keyLength = 0;
				int ivLength = 0;
				// Same key and IV sizing and PBKDF2 split as in the key section, this time applied
				// to the encoded certificate bags.
				if (certAlgorithm.Equals("2.16.840.1.101.3.4.1.42"))
				{
					keyLength = 32;
					ivLength = 16;
				}
				else if (certAlgorithm.Equals("2.16.840.1.101.3.4.1.2"))
				{
					keyLength = 16;
					ivLength = 16;
				}
				else if (certAlgorithm.Equals("1.2.840.113549.3.7"))
				{
					keyLength = 24;
					ivLength = 8;
				}
				byte[] derivedKey = new byte[keyLength];
				byte[] iv = new byte[ivLength];
				byte[] derived;
				try
				{
					derived = CryptoProvider.DeriveKeyPbkdf2("hmacsha256", StringHelper.GetBytes(password), salt, 2000, keyLength + ivLength);
				}
				catch (Exception ex)
				{
					throw new EngineException(9999, ex.Message);
				}
				ArrayUtil.CopyElements(derived, 0, derivedKey, 0, keyLength);
				ArrayUtil.CopyElements(derived, keyLength, iv, 0, ivLength);
				PbeParameters pbes2 = BuildPbeParameters(certAlgorithm, "1.2.840.113549.2.9", salt, 2000, iv);
				AsnBuilder builder = new AsnBuilder();
				pbes2.WriteTo(builder);
				encryptedCerts.keyValue.Digest.AlgorithmOid.oidString = "1.2.840.113549.1.5.13";
				encryptedCerts.keyValue.Digest.Parameters.DecodeContents(builder.ToBytes());
				encryptedCerts.keyValue.TaggedValue.content = EncryptWithPbe(certBags.GetEncoded(), certAlgorithm, derivedKey, iv);
			}
			ContentInfo2 certContentInfo = new ContentInfo2();
			// The encrypted certificate bags are wrapped as an encryptedData ContentInfo
			// (1.2.840.113549.1.7.6).
			certContentInfo.ContentTypeHeader.oidString = "1.2.840.113549.1.7.6";
			certContentInfo.ExplicitContent.Inner = encryptedCerts;
			// The authenticated safe holds the key ContentInfo first when present, then the
			// certificates.
			ContentInfoSequence authSafe = new ContentInfoSequence();
			if (keyContentInfo != null)
			{
				authSafe.AddChild(keyContentInfo);
			}
			authSafe.AddChild(certContentInfo);
			EncryptedContentInfo2 macData = new EncryptedContentInfo2();
			// In FIPS mode no HMAC is computed, and the MAC element only gets
			// SetConstructed(false).
			if (PdfConstants.FipsEnabled)
			{
				macData.SetConstructed(false);
			}
			else
			{
				// The MAC digest is SHA-1, and a new 20-byte salt replaces the earlier one. The
				// MAC covers authSafe.GetEncoded(), the same bytes wrapped below, so authSafe must
				// not change between the two.
				macData.algorithmId.algorithmOid.AlgorithmOid.oidString = "1.3.14.3.2.26";
				macData.algorithmId.algorithmOid.Parameters.SetConstructed(false);
				salt = CryptoProvider.GenerateRandomBytes(20);
				macData.parameters.content = salt;
				macData.algorithmId.algorithmParameters.content = ComputeKeyMac(authSafe.GetEncoded(), salt, password);
				macData.data.SetConstructed(false);
			}
			// PFX version 3. The encoded authenticated safe is wrapped in an OCTET STRING inside a
			// data ContentInfo, followed by the MAC data.
			return new Pkcs12Pfx()
			{
				version = { intValue = 3 },
				contentInfo =
				{
					ContentTypeHeader = { oidString = "1.2.840.113549.1.7.1" },
					ExplicitContent = { Inner = new Asn1OctetStringElement(authSafe.GetEncoded())
				}
				},
				safeContents = macData
			}.GetEncoded();
		}

		/// <summary>
		/// Self-signs with serial 1, valid from now for 365 days, using SHA256. A key without
		/// private material and any exception from creation both end in error 291, and the inner
		/// exception is dropped.
		/// </summary>
		public static X509Certificate3 CreateSelfSignedCertificate(KeyStore key, string subject)
		{
			try
			{
				if (key.HasPrivateKeyMaterial())
				{
					return CreateCertificate(key, subject, 1, 0, 365, null, null, "SHA256");
				}
			}
			catch (Exception)
			{
			}
			throw new EngineException(291, "Cannot create certficate.");
		}

		/// <summary>
		/// Fills an X.509 v3 TBS structure and signs it: with the issuer's key when issuer is
		/// given, otherwise with key itself. subject must be base64 of a DER name, not a text DN.
		/// </summary>
		public static X509Certificate3 CreateCertificate(KeyStore key, string subject, int serialNumber, int startOffsetDays, int validityDays, Certificate2 issuer, ObjectList extensions, string hashAlgorithm)
		{
			string signatureOid = "";
			// When issuer is given, the signature OID follows the issuer's key type. Type 1 takes
			// an RSA OID from hashAlgorithm, type 2 gets dsa-with-SHA1, type 3 gets an ECDSA OID
			// from key's curve, and type 4 uses the EdDSA key's OID. Any other type leaves the OID
			// empty.
			int keyType = ((issuer == null) ? key.KeyType : issuer.GetKeyAlgorithmId());
			if (keyType == 1)
			{
				signatureOid = OidFromAlgorithmName(hashAlgorithm);
			}
			else if (keyType == 2)
			{
				signatureOid = "1.2.840.10040.4.3";
			}
			else if (keyType == 3)
			{
				signatureOid = SignatureOidFromKeyType(key.EcdsaKey.Curve);
			}
			else if (keyType == 4)
			{
				signatureOid = key.EdDsaKey.GetOid();
			}
			VersionNumber version = new VersionNumber();
			// An INTEGER value of 2 marks an X.509 v3 certificate, the version that permits
			// extensions.
			version.intValue = 2;
			X509Certificate3 certificate = new X509Certificate3();
			certificate.Tbs.Version.Inner = version;
			// The serial number is the four bytes from Int32ToBytes, read as a positive BigNumber
			// and written as unsigned bytes.
			certificate.Tbs.Serial.content = new BigNumber(1, StringHelper.Int32ToBytes(serialNumber)).ToUnsignedBytes();
			if (issuer == null)
			{
				// For a self-signed certificate, the issuer name is the subject name itself.
				certificate.Tbs.Issuer.Entries = BuildDerFromBase64(subject);
			}
			else
			{
				// The issuer certificate's subject name becomes this certificate's issuer name,
				// which links the two in a chain.
				X509Certificate3 issuerCertificate = new X509Certificate3();
				issuerCertificate.DecodeExact(issuer.GetDerBytes());
				certificate.Tbs.Issuer.Entries = issuerCertificate.Tbs.Subject.Entries;
			}
			// FormatUtcTime reports in tagHolder the tag it chose for each time. That tag is
			// copied into expectedTag so the element is encoded with the matching tag.
			int[] tagHolder = new int[1];
			Asn1TimeElement notBefore = certificate.Tbs.ValidityPeriod.NotBefore;
			DateTime now = DateTime.UtcNow;
			notBefore.timeString = FormatUtcTime(now.AddDays((double)startOffsetDays), tagHolder);
			certificate.Tbs.ValidityPeriod.NotBefore.expectedTag = tagHolder[0];
			Asn1TimeElement notAfter = certificate.Tbs.ValidityPeriod.NotAfter;
			// NotAfter reads UtcNow again and adds startOffsetDays plus validityDays. For example,
			// offset -1 with validity 30 gives NotBefore one day ago and NotAfter 29 days ahead.
			now = DateTime.UtcNow;
			now = now.AddDays((double)startOffsetDays);
			notAfter.timeString = FormatUtcTime(now.AddDays((double)validityDays), tagHolder);
			certificate.Tbs.ValidityPeriod.NotAfter.expectedTag = tagHolder[0];
			certificate.Tbs.Subject.Entries = BuildDerFromBase64(subject);
			byte[] signature = null;
			certificate.Tbs.SubjectPublicKey = LoadPublicKey(key);
			certificate.Tbs.SignatureAlgorithm.AlgorithmOid.oidString = signatureOid;
			// For each PayloadRecord, the label gives the extension OID and the payload gives
			// extnValue. When GetIsActive is true, critical is written as DER TRUE (0xFF);
			// otherwise the field is omitted. A null or empty list leaves Extensions unset.
			if (extensions != null && extensions.Count > 0)
			{
				certificate.Tbs.Extensions.lengthKnown = true;
				ExtensionSequence extensionList = new ExtensionSequence();
				for (int i = 0; i < extensions.Count; i++)
				{
					PayloadRecord record = (PayloadRecord)extensions[i];
					string extensionOid = record.GetLabel();
					Extension2 extension = new Extension2();
					extension.extensionId.oidString = extensionOid;
					extension.extensionValue.content = record.GetPayload();
					if (record.GetIsActive())
					{
						extension.critical.lengthKnown = true;
						extension.critical.content = new byte[1]
						{
							255
						};
					}
					else
					{
						extension.critical.lengthKnown = false;
					}
					extensionList.AddChild(extension);
				}
				certificate.Tbs.Extensions.content = extensionList.GetEncoded();
			}
			// The outer signatureAlgorithm must equal the one inside the TBS, so both are set to
			// signatureOid.
			certificate.SignatureAlgorithm.AlgorithmOid.oidString = signatureOid;
			if (issuer != null)
			{
				// An RSA issuer signs the TBS with the hash named by signatureOid, and a DSA
				// issuer always uses SHA1. ECDSA and EdDSA issuers throw.
				if (issuer.GetKeyAlgorithmId() == 1)
				{
					signature = SignatureHelper.SignData(issuer, certificate.Tbs.GetEncoded(), HashAlgorithmFromOid(signatureOid));
				}
				else if (issuer.GetKeyAlgorithmId() == 2)
				{
					signature = SignatureHelper.SignDataWithOptions(issuer, certificate.Tbs.GetEncoded(), "SHA1", false, true, 1);
				}
				else
				{
					if (issuer.GetKeyAlgorithmId() == 3)
					{
						throw new EngineException("ECDSA issuing certificates are not supported.");
					}
					if (issuer.GetKeyAlgorithmId() == 4)
					{
						throw new EngineException("EdDSA issuing certificates are not supported.");
					}
				}
			}
			else
			{
				certificate.SignatureAlgorithm.AlgorithmOid.oidString = signatureOid;
				// For self-signing, RSA and ECDSA keys take their hash from the signature OID. DSA
				// keys keep SHA1, and EdDSA keys keep the SHA1 name but get unconstructed
				// algorithm parameters.
				string hashName = "SHA1";
				if (key.IsRsa())
				{
					hashName = HashAlgorithmFromOid(signatureOid);
				}
				else if (key.IsEcdsa())
				{
					hashName = EcdsaHashFromOid(signatureOid);
				}
				else if (key.IsEdDsa())
				{
					certificate.SignatureAlgorithm.Parameters.SetConstructed(false);
				}
				signature = SignatureHelper.SignDataWithKey(key, certificate.Tbs.GetEncoded(), hashName, false, true, 1);
			}
			// BIT STRING content is a leading byte giving the count of unused bits (0 here)
			// followed by the signature. VerifyCertificateSignature strips that byte again.
			byte[] bitString = new byte[signature.Length + 1];
			ArrayUtil.CopyElements(signature, 0, bitString, 1, signature.Length);
			certificate.Signature.content = bitString;
			return certificate;
		}

		/// <summary>
		/// Builds and signs a PKCS#10 request with version 0, the subject from base64 DER, the
		/// public key of key, and extensions as the attribute set when non-empty.
		/// </summary>
		public static ExchangeBlock CreateCertificateRequest(KeyStore key, string subject, string hashAlgorithm, ObjectList extensions)
		{
			ExchangeBlock request = new ExchangeBlock();
			request.first.first.intValue = 0;
			request.first.second.Entries = BuildDerFromBase64(subject);
			request.first.third = LoadPublicKey(key);
			// The default OID is an RSA signature OID from hashAlgorithm; null or empty gives
			// sha1WithRSA. DSA, ECDSA and EdDSA keys then override it with their own OIDs.
			request.second.AlgorithmOid.oidString = OidFromAlgorithmName(hashAlgorithm);
			if (extensions != null && extensions.Count > 0)
			{
				request.first.fourth.lengthKnown = true;
				request.first.fourth.children = extensions;
			}
			if (key.IsDsa())
			{
				request.second.AlgorithmOid.oidString = "1.2.840.10040.4.3";
				request.second.Parameters.SetConstructed(false);
			}
			if (key.IsEcdsa())
			{
				request.second.AlgorithmOid.oidString = SignatureOidFromKeyType(key.EcdsaKey.Curve);
				request.second.Parameters.SetConstructed(false);
			}
			else if (key.IsEdDsa())
			{
				request.second.AlgorithmOid.oidString = key.EdDsaKey.GetOid();
				request.second.Parameters.SetConstructed(false);
			}
			byte[] signature = null;
			// The hash name comes from the final OID. DSA and EdDSA keys keep the SHA1 name.
			string hashName = "SHA1";
			if (key.IsRsa())
			{
				hashName = HashAlgorithmFromOid(request.second.AlgorithmOid.oidString);
			}
			else if (key.IsEcdsa())
			{
				hashName = EcdsaHashFromOid(request.second.AlgorithmOid.oidString);
			}
			signature = SignatureHelper.SignDataWithKey(key, request.first.GetEncoded(), hashName, false, true, 1);
			byte[] bitString = new byte[signature.Length + 1];
			ArrayUtil.CopyElements(signature, 0, bitString, 1, signature.Length);
			request.third.content = bitString;
			return request;
		}

		/// <summary>
		/// Accepts PEM labelled "NEW CERTIFICATE REQUEST" or "CERTIFICATE REQUEST", or raw DER when
		/// neither label is found. A decode failure throws 271 and any creation failure throws 288.
		/// The result is a PEM text with the CERTIFICATE label.
		/// </summary>
		public static string SignCertificateRequest(byte[] requestData, int serialNumber, int startOffsetDays, int validityDays, Certificate2 issuer, string hashAlgorithm)
		{
			string text = StringHelper.BytesAsText(requestData);
			byte[] der = GetPemContent(text, "NEW CERTIFICATE REQUEST");
			if (der == null)
			{
				der = GetPemContent(text, "CERTIFICATE REQUEST");
			}
			if (der == null)
			{
				der = requestData;
			}
			ExchangeBlock request = new ExchangeBlock();
			try
			{
				request.DecodeExact(der);
			}
			catch (EngineException ex)
			{
				throw new EngineException(271, "Invalid CSR. " + EngineException.TextOf(ex));
			}
			// key holds only the request's public key. It becomes SubjectPublicKey, and it is also
			// the signer when issuer is null.
			KeyStore key = new KeyStore();
			SetPublicKey(key, request.first.third);
			// The subject DER goes back to base64 because CreateCertificate expects that form. The
			// request's attribute set passes through ReadExtensionRequests and BuildExtensionList
			// to become the extension list.
			string subject = ToBase64(request.first.second.Entries);
			ObjectList extensions = BuildExtensionList(ReadExtensionRequests(request.first.fourth));
			try
			{
				byte[] encoded = CreateCertificate(key, subject, serialNumber, startOffsetDays, validityDays, issuer, extensions, hashAlgorithm).GetEncoded();
				return StringHelper.BytesAsText(StringHelper.ToPemBytes(encoded, "CERTIFICATE"));
			}
			catch (Exception ex)
			{
				throw new EngineException(288, "Sign CSR failed. " + EngineException.TextOf(ex));
			}
		}

		/// <summary>
		/// Accepts the certificate as PEM (detected by "BEGIN CERTIFICATE") or DER. Decode errors
		/// here propagate, while verification errors below turn into false.
		/// </summary>
		public static bool VerifyCertificate(byte[] certificateData, byte[] issuerData)
		{
			string text = StringHelper.BytesAsText(certificateData);
			if (text.Contains("BEGIN CERTIFICATE"))
			{
				certificateData = GetPemContent(text, "CERTIFICATE");
			}
			CertificateChoice choice = new CertificateChoice();
			choice.DecodeExact(certificateData);
			return VerifyCertificateSignature(choice.Certificate, new Certificate2(issuerData));
		}

		public static bool VerifyCertificateSignature(X509Certificate3 certificate, Certificate2 issuer)
		{
			AlgorithmIdentifier algorithm = new AlgorithmIdentifier();
			// Read whole, so RSA-PSS keeps its parameters.
			algorithm.ReadFrom(new AsnParser(certificate.SignatureAlgorithm.GetEncoded()));
			// The first byte of the signature BIT STRING is the unused-bits count and is dropped,
			// leaving the raw signature.
			byte[] signature = StringHelper.SliceBytes(certificate.Signature.content, 1, certificate.Signature.content.Length - 1);
			return VerifySignatureData(issuer, signature, certificate.Tbs.GetEncoded(), algorithm);
		}

		/// <summary>
		/// Returns false on any exception, including unsupported OIDs. Non-PSS RSA takes the hash
		/// from the OID, an ECDSA issuer (type 3) takes it from the ECDSA OID, and other key types
		/// pass SHA1.
		/// </summary>
		public static bool VerifySignatureData(Certificate2 issuer, byte[] signature, byte[] data, AlgorithmIdentifier algorithm)
		{
			try
			{
				string text = "SHA1";
				if (issuer.GetKeyAlgorithmId() == 1)
				{
					if (!algorithm.Algorithm.Equals("1.2.840.113549.1.1.10"))
					{
						text = HashAlgorithmFromOid(algorithm.Algorithm);
					}
					// RSASSA-PSS (1.2.840.113549.1.1.10) is checked here, with the issuer's RSA
					// parameters imported into a local provider.
					if (algorithm.Algorithm.Equals("1.2.840.113549.1.1.10"))
					{
						CryptoProvider provider = new CryptoProvider();
						provider.ImportRsaParameters((RSAParameters)GetRsaKeyObject(issuer));
						ContextTaggedOptions pssParameters = (ContextTaggedOptions)algorithm.ParsedParameters;
						// The parameters name the hash and, inside the MGF1 identifier, the mask
						// hash; each is SHA1 when left out.
						AlgorithmIdentifier mgfHash = new AlgorithmIdentifier();
						mgfHash.Algorithm = "1.3.14.3.2.26";
						if (pssParameters.FirstElement != null) text = ObjectIdentifiers.HashNameFromOid(pssParameters.FirstElement.Algorithm);
						if (pssParameters.SecondElement != null) mgfHash.ReadFrom(new AsnParser(pssParameters.SecondElement.Parameters));
						// The data is hashed here, and the hash is passed with the MGF1 hash name
						// and pssParameters.Number to the core verifier.
						byte[] hash = CryptoProvider.ComputeHash(text, data);
						return provider.VerifyRsaSignatureCore(signature, hash, text, true, ObjectIdentifiers.HashNameFromOid(mgfHash.Algorithm), pssParameters.Number, true);
					}
				}
				else if (issuer.GetKeyAlgorithmId() == 3)
				{
					text = EcdsaHashFromOid(algorithm.Algorithm);
				}
				return SignatureHelper.VerifyData(issuer, signature, data, text);
			}
			catch (Exception)
			{
			}
			return false;
		}

		/// <summary>
		/// Maps RSA signature OIDs to hash names, plus 1.3.14.3.2.29 and the bare SHA-256 digest
		/// OID. ECDSA, DSA and unknown OIDs throw CryptographicException.
		/// </summary>
		public static string HashAlgorithmFromOid(string oid)
		{
			if (oid.Equals("1.2.840.113549.1.1.2"))
			{
				return "MD2";
			}
			if (oid.Equals("1.2.840.113549.1.1.4"))
			{
				return "MD5";
			}
			if (oid.Equals("1.2.840.113549.1.1.5") || oid.Equals("1.3.14.3.2.29"))
			{
				return "SHA1";
			}
			if (oid.Equals("1.2.840.113549.1.1.11") || oid.Equals("2.16.840.1.101.3.4.2.1"))
			{
				return "SHA256";
			}
			if (oid.Equals("1.2.840.113549.1.1.12"))
			{
				return "SHA384";
			}
			if (oid.Equals("1.2.840.113549.1.1.13"))
			{
				return "SHA512";
			}
			if (oid.Equals("1.2.840.113549.1.1.14"))
			{
				return "SHA224";
			}
			throw new CryptographicException("Unsupported hash.");
		}

		/// <summary>
		/// Maps the ecdsa-with-SHA1/224/256/384/512 OIDs to hash names. Anything else throws.
		/// </summary>
		private static string EcdsaHashFromOid(string oid)
		{
			if (oid.Equals("1.2.840.10045.4.1"))
			{
				return "SHA1";
			}
			if (oid.Equals("1.2.840.10045.4.3.2"))
			{
				return "SHA256";
			}
			if (oid.Equals("1.2.840.10045.4.3.3"))
			{
				return "SHA384";
			}
			if (oid.Equals("1.2.840.10045.4.3.4"))
			{
				return "SHA512";
			}
			if (oid.Equals("1.2.840.10045.4.3.1"))
			{
				return "SHA224";
			}
			throw new CryptographicException("Unsupported hash.");
		}

		/// <summary>
		/// Groups curve codes into ecdsa-with-SHA256, SHA384 or SHA512. Any unlisted code throws.
		/// </summary>
		private static string SignatureOidFromKeyType(int curve)
		{
			switch (curve)
			{
				case 0:
				case 7:
				case 8:
				case 9:
				case 10:
				case Code11:
				case Code12:
				case Code13:
				case Code14:
				case Code18:
				case Code19:
				case Code20:
				case BcfksRawFormat:
					return "1.2.840.10045.4.3.2";
				case 1:
				case 15:
				case BlockLength:
				case 22:
				case Code23:
					return "1.2.840.10045.4.3.3";
				case 2:
				case 17:
				case Code24:
					return "1.2.840.10045.4.3.4";
			}
			throw new CryptographicException("Unsupported algorithm.");
		}

		/// <summary>
		/// Matches names by substring after upper-casing, and the first hit wins in the order MD2,
		/// MD5, SHA1, SHA256, SHA384, SHA512, SHA224. For example, "sha-384" becomes "SHA-384" and
		/// returns 1.2.840.113549.1.1.12. Null or empty returns sha1WithRSA, and an unmatched name
		/// is returned unchanged, so a caller may pass an OID.
		/// </summary>
		public static string OidFromAlgorithmName(string name)
		{
			if (name == null || name.Length <= 0)
			{
				return "1.2.840.113549.1.1.5";
			}
			string text = name.ToUpper(CultureInfo.InvariantCulture);
			if (text.IndexOf("MD2", StringComparison.Ordinal) >= 0)
			{
				return "1.2.840.113549.1.1.2";
			}
			if (text.IndexOf("MD5", StringComparison.Ordinal) >= 0)
			{
				return "1.2.840.113549.1.1.4";
			}
			if (text.IndexOf("SHA1", StringComparison.Ordinal) >= 0 || text.IndexOf("SHA-1", StringComparison.Ordinal) >= 0)
			{
				return "1.2.840.113549.1.1.5";
			}
			if (text.IndexOf("SHA256", StringComparison.Ordinal) >= 0 || text.IndexOf("SHA-256", StringComparison.Ordinal) >= 0)
			{
				return "1.2.840.113549.1.1.11";
			}
			if (text.IndexOf("SHA384", StringComparison.Ordinal) >= 0 || text.IndexOf("SHA-384", StringComparison.Ordinal) >= 0)
			{
				return "1.2.840.113549.1.1.12";
			}
			if (text.IndexOf("SHA512", StringComparison.Ordinal) >= 0 || text.IndexOf("SHA-512", StringComparison.Ordinal) >= 0)
			{
				return "1.2.840.113549.1.1.13";
			}
			if (text.IndexOf("SHA224", StringComparison.Ordinal) >= 0 || text.IndexOf("SHA-224", StringComparison.Ordinal) >= 0)
			{
				return "1.2.840.113549.1.1.14";
			}
			return name;
		}

		/// <summary>
		/// Builds PBES2 parameters naming PBKDF2 (1.2.840.113549.1.5.12) with the given PRF, salt
		/// and count. The PRF parameters are EmptyBytes, and the IV is wrapped as an OCTET STRING
		/// (tag 4) in the encryption scheme parameters.
		/// </summary>
		private static PbeParameters BuildPbeParameters(string encryptionOid, string prfOid, byte[] salt, int iterations, byte[] iv)
		{
			PbeParameters result = new PbeParameters
			{
				KeyDerivationFunc = 
				{
					Algorithm = "1.2.840.113549.1.5.12"
				},
				KdfParameters = new Pbkdf2Parameters
				{
					Salt = salt,
					IterationCount = iterations,
					Prf = 
					{
						Algorithm = prfOid,
						Parameters = PdfConstants.EmptyBytes
					}
				},
				EncryptionScheme = { Algorithm = encryptionOid }
			};
			AsnBuilder builder = new AsnBuilder();
			builder.BeginElement(4);
			builder.WriteRaw(iv);
			builder.EndElement();
			result.EncryptionScheme.Parameters = builder.ToBytes();
			return result;
		}

		/// <summary>
		/// Both AES OIDs map to "aes", with the key size set by the key array; DES-EDE3-CBC maps to
		/// "3des". Encryption uses CBC with PKCS7 padding. Other OIDs and cipher failures throw
		/// 271.
		/// </summary>
		private static byte[] EncryptWithPbe(byte[] data, string algorithmOid, byte[] key, byte[] iv)
		{
			string cipher = "";
			CryptoProvider provider = new CryptoProvider();
			if (algorithmOid.Equals("2.16.840.1.101.3.4.1.42") || algorithmOid.Equals("2.16.840.1.101.3.4.1.2"))
			{
				cipher = "aes";
			}
			else
			{
				if (!algorithmOid.Equals("1.2.840.113549.3.7"))
				{
					throw new EngineException(271, "The encrypt algorithm " + algorithmOid + " is not supported.");
				}
				cipher = "3des";
			}
			try
			{
				provider.InitializeSymmetric(cipher, key, iv, false, CipherMode.CBC, PaddingMode.PKCS7);
				return provider.EncryptBlocks(data, 0, data.Length, true);
			}
			catch (Exception ex)
			{
				throw new EngineException(271, ex.Message);
			}
		}

		private static byte[] DeriveAndEncryptKey(byte[] data, string algorithmOid, byte[] salt, int iterations, string password)
		{
			// The OIDs .1 to .6 set key bits to 128, 40, 192, 128, 128 and 40. An unknown OID
			// keeps 40 bits but later returns an empty array; EncodePfx only passes known OIDs.
			int keyBits = 40;
			if (algorithmOid.Equals("1.2.840.113549.1.12.1.1"))
			{
				keyBits = 128;
			}
			else if (algorithmOid.Equals("1.2.840.113549.1.12.1.2"))
			{
				keyBits = 40;
			}
			else if (algorithmOid.Equals("1.2.840.113549.1.12.1.3"))
			{
				keyBits = 192;
			}
			else if (algorithmOid.Equals("1.2.840.113549.1.12.1.4"))
			{
				keyBits = 128;
			}
			else if (algorithmOid.Equals("1.2.840.113549.1.12.1.5"))
			{
				keyBits = 128;
			}
			else if (algorithmOid.Equals("1.2.840.113549.1.12.1.6"))
			{
				keyBits = 40;
			}
			Pkcs12KeyGenerator generator = new Pkcs12KeyGenerator();
			generator.SetSalt(salt);
			generator.SetHashName("SHA1");
			generator.SetPassword(password);
			try
			{
				// The key and an 8-byte IV are derived separately by the PKCS#12 KDF with SHA1
				// from the same password, salt and iteration count.
				byte[] key = generator.DeriveKeyMaterial(iterations, keyBits / 8);
				byte[] iv = generator.DeriveIVMaterial(iterations, 8);
				CryptoProvider provider = new CryptoProvider();
				string text = "";
				if (algorithmOid.Equals("1.2.840.113549.1.12.1.1") || algorithmOid.Equals("1.2.840.113549.1.12.1.2"))
				{
					text = "rc4";
				}
				else if (algorithmOid.Equals("1.2.840.113549.1.12.1.3") || algorithmOid.Equals("1.2.840.113549.1.12.1.4"))
				{
					text = "tripledes";
				}
				else
				{
					if (!algorithmOid.Equals("1.2.840.113549.1.12.1.5") && !algorithmOid.Equals("1.2.840.113549.1.12.1.6"))
					{
						return PdfConstants.EmptyBytes;
					}
					text = "rc2";
				}
				provider.InitializeSymmetric(text, key, iv, false, CipherMode.CBC, PaddingMode.PKCS7);
				return provider.EncryptBlocks(data, 0, data.Length, true);
			}
			catch (EngineException ex)
			{
				throw new EngineException(271, ex.GetText());
			}
			catch (Exception)
			{
				throw new EngineException(271, "Cannot open certificate store: The specified password is not correct.");
			}
		}

		/// <summary>
		/// Adds a leading zero when the high bit is set, so a DER INTEGER stays positive. For
		/// example, {0x80,0x01} becomes {0x00,0x80,0x01}; otherwise the same array is returned. An
		/// empty array fails at value[0].
		/// </summary>
		private static byte[] PrependZeroByte(byte[] value)
		{
			if (value[0] >= 128)
			{
				byte[] array = new byte[value.Length + 1];
				ArrayUtil.CopyElements(value, 0, array, 1, value.Length);
				return array;
			}
			return value;
		}

		/// <summary>
		/// Wraps a certificate as an x509Certificate CertBag inside a certBag SafeBag. The
		/// attribute is added only when non-null.
		/// </summary>
		private static void AddCertificateBag(SafeContentsSequence bags, PkcsAttribute attribute, X509CertificateBag certificateBag)
		{
			CertBag certBag = new CertBag();
			certBag.certBagId.oidString = "1.2.840.113549.1.9.22.1";
			certBag.certValue.Inner = certificateBag;
			SafeContents entry = new SafeContents();
			entry.bagId.oidString = "1.2.840.113549.1.12.10.1.3";
			entry.bagValue.Inner = certBag;
			if (attribute != null)
			{
				entry.bagAttributes.AddChild(attribute);
			}
			bags.AddChild(entry);
		}

		/// <summary>
		/// Derives a 20-byte MAC key with the PKCS#12 KDF (SHA1, 1 iteration) and returns HMAC-SHA1
		/// over data. Any failure throws 222.
		/// </summary>
		private static byte[] ComputeKeyMac(byte[] data, byte[] salt, string password)
		{
			Pkcs12KeyGenerator generator = new Pkcs12KeyGenerator();
			generator.SetSalt(salt);
			generator.SetHashName("SHA1");
			generator.SetPassword(password);
			try
			{
				byte[] key = generator.DeriveMacMaterial(1, 20);
				return CryptoProvider.ComputeHmac("HMACSHA1", key, data);
			}
			catch (Exception)
			{
				throw new EngineException(222, "The specified password is not correct.");
			}
		}

		/// <summary>
		/// Trims the text, then removes and returns one token: a single '=' or ','; a quoted string
		/// including its quotes; or text up to the next unescaped '=' or ','. A backslash skips the
		/// next character. Empty text returns null, and so does an unclosed quote, which consumes
		/// nothing. For example, "CN=Test,O=Org" yields "CN", "=", "Test", ",", "O", "=", "Org".
		/// </summary>
		private static string ReadDnToken(TextBuilder reader)
		{
			reader.TrimText();
			if (reader.TextLength() == 0)
			{
				return null;
			}
			if (reader.GetChar(0) == '=' || reader.GetChar(0) == ',')
			{
				string result = reader.GetChar(0).ToString() ?? "";
				reader.RemoveLeading(1);
				return result;
			}
			if (reader.GetChar(0) == '"')
			{
				for (int i = 1; i < reader.TextLength(); i++)
				{
					if (reader.GetChar(i) == '\\')
					{
						i++;
						continue;
					}
					if (reader.GetChar(i) == '"')
					{
						string result = StringHelper.SubstringBetween(reader.AsString(), 0, i + 1);
						reader.RemoveLeading(i + 1);
						return result;
					}
				}
				return null;
			}
			for (int j = 0; j < reader.TextLength(); j++)
			{
				if (reader.GetChar(j) == '\\')
				{
					j++;
				}
				else if (reader.GetChar(j) == ',' || reader.GetChar(j) == '=')
				{
					string result = StringHelper.SubstringBetween(reader.AsString(), 0, j);
					reader.RemoveLeading(j);
					return result;
				}
			}
			string rest = reader.AsString();
			reader.ClearText();
			return rest;
		}

		/// <summary>
		/// Returns the first value whose name exactly matches attribute, with case counting. Quoted
		/// values keep their quotes. Malformed input or no match returns "".
		/// </summary>
		public static string GetDnValue(string dn, string attribute)
		{
			TextBuilder reader = new TextBuilder();
			reader.AssignText(dn);
			while (reader.TextLength() > 0)
			{
				string name = ReadDnToken(reader);
				string text = ReadDnToken(reader);
				if (text == null || !text.Equals("="))
				{
					return "";
				}
				text = ReadDnToken(reader);
				if (name.Equals(attribute))
				{
					return text;
				}
				string separator = ReadDnToken(reader);
				if (separator == null && reader.TextLength() == 0)
				{
					break;
				}
				if (!separator.Equals(","))
				{
					return "";
				}
			}
			return "";
		}

		/// <summary>
		/// Puts a DN in a canonical form. It strips an "OID." prefix and maps known OIDs to names,
		/// upper-cases names, applies aliases, decodes '#' hex values, sorts by name then value,
		/// and joins with commas and no spaces. For example, "o=Org, CN=Test" becomes
		/// "CN=Test,O=Org". Malformed input or any exception returns dn unchanged.
		/// </summary>
		public static string NormalizeDn(string dn)
		{
			string text = "";
			try
			{
				ObjectList names = new ObjectList();
				ObjectList values = new ObjectList();
				TextBuilder reader = new TextBuilder();
				reader.AssignText(dn);
				while (reader.TextLength() > 0)
				{
					string name = ReadDnToken(reader);
					string token = ReadDnToken(reader);
					if (token == null || !token.Equals("="))
					{
						return dn;
					}
					token = ReadDnToken(reader);
					// "OID.2.5.4.3" loses its prefix only when the rest is an OID string, and it
					// is then renamed if Asn1Element.OidNames knows it.
					if (name.ToUpper(CultureInfo.InvariantCulture).StartsWith("OID.", StringComparison.Ordinal) && IsOidString(StringHelper.RestFrom(name, 4)))
					{
						name = StringHelper.RestFrom(name, 4);
					}
					if (IsOidString(name) && Asn1Element.OidNames.ContainsKey(name))
					{
						name = Asn1Element.LookupOidName(name);
					}
					// A missing value, or a comma read where the value should be, is recorded as
					// an empty value.
					if (token == null || token.Equals(","))
					{
						names.Add(name.ToUpper(CultureInfo.InvariantCulture));
						values.Add("");
						continue;
					}
					names.Add(name.ToUpper(CultureInfo.InvariantCulture));
					values.Add(token);
					token = ReadDnToken(reader);
					if (token == null && reader.TextLength() == 0)
					{
						break;
					}
					if (!token.Equals(","))
					{
						return dn;
					}
				}
				// S becomes ST, EMAIL and EMAILADDRESS become E, and TITLE becomes T, so spelling
				// variants compare equal.
				for (int i = 0; i < names.Count; i++)
				{
					string name = (string)names[i];
					if (name.Equals("S"))
					{
						names.SetItem("ST", i);
					}
					if (((string)names[i]).Equals("EMAIL") || ((string)names[i]).Equals("EMAILADDRESS"))
					{
						names.SetItem("E", i);
					}
					if (((string)names[i]).Equals("TITLE"))
					{
						names.SetItem("T", i);
					}
					string value = (string)values[i];
					// A '#' value is hex of a DER element. It is decoded without a tag check and
					// replaced by its string form.
					if (value.StartsWith("#", StringComparison.Ordinal))
					{
						Asn1Element element = new Asn1Element();
						element.SetCheckTag(false);
						element.DecodeExact(StringHelper.HexDecode(StringHelper.RestFrom(value, 1)));
						values.SetItem(DecodeStringValue(element), i);
					}
				}
				// A bubble sort on ordinal order, by name then by value, makes the original
				// attribute order irrelevant.
				for (int i = 0; i < names.Count; i++)
				{
					for (int j = names.Count - 1; j > i; j--)
					{
						string previousName = (string)names[j - 1];
						string currentName = (string)names[j];
						string previousValue = (string)values[j - 1];
						string currentValue = (string)values[j];
						int order = string.Compare(previousName, currentName, StringComparison.Ordinal);
						if (order > 0 || (order == 0 && string.Compare(previousValue, currentValue, StringComparison.Ordinal) > 0))
						{
							names.SetItem(currentName, j - 1);
							values.SetItem(currentValue, j - 1);
							names.SetItem(previousName, j);
							values.SetItem(previousValue, j);
						}
					}
				}
				for (int i = 0; i < names.Count; i++)
				{
					if (text.Length > 0)
					{
						text += ",";
					}
					text = text + names[i]?.ToString() + "=" + values[i]?.ToString();
				}
			}
			catch (Exception)
			{
				text = dn;
			}
			return text;
		}

		/// <summary>
		/// Tries a raw substring match first, then a substring match between the normalized forms
		/// of both names.
		/// </summary>
		public static bool ContainsName(string name, string dn)
		{
			if (dn.IndexOf(name, StringComparison.Ordinal) >= 0)
			{
				return true;
			}
			name = NormalizeDn(name);
			dn = NormalizeDn(dn);
			return dn.IndexOf(name, StringComparison.Ordinal) >= 0;
		}

		/// <summary>
		/// Exact equality wins at once; otherwise both names are normalized, so attribute order,
		/// case of names and aliases do not matter.
		/// </summary>
		public static bool SameName(string first, string second)
		{
			if (first.Equals(second))
			{
				return true;
			}
			first = NormalizeDn(first);
			second = NormalizeDn(second);
			return first.Equals(second);
		}

		/// <summary>
		/// An empty allowed list returns ValidationOk. Otherwise the certificate's
		/// signing-algorithm name is mapped to a hash/key pair that HasMatchingAlgorithmPair must
		/// find in allowed. Unrecognized names and disallowed pairs return 280 with a message in
		/// error[0], so error needs at least one element.
		/// </summary>
		public static uint ValidateSignatureAlgorithm(string allowed, Certificate2 certificate, string[] error)
		{
			if (StringHelper.IsNullOrEmptyText(allowed))
			{
				return TlsConstants.ValidationOk;
			}
			string text = certificate.GetSigningAlgorithm().Trim();
			bool flag = true;
			if (StringHelper.EqualsOrdinal(text, "sha1RSA"))
			{
				flag = HasMatchingAlgorithmPair(allowed, "sha1", "rsa");
			}
			else if (StringHelper.EqualsOrdinal(text, "DATA_STRUCTURE"))
			{
				flag = HasMatchingAlgorithmPair(allowed, "sha1", "dsa");
			}
			else if (StringHelper.EqualsOrdinal(text, "dsa-with-sha256"))
			{
				flag = HasMatchingAlgorithmPair(allowed, "sha256", "dsa");
			}
			else if (StringHelper.EqualsOrdinal(text, "RSA_MD5"))
			{
				flag = HasMatchingAlgorithmPair(allowed, "md5", "rsa");
			}
			else if (StringHelper.EqualsOrdinal(text, "RSA_MD5RSA"))
			{
				flag = HasMatchingAlgorithmPair(allowed, "md5", "rsa");
			}
			else if (StringHelper.EqualsOrdinal(text, "RSA_SHA1RSA"))
			{
				flag = HasMatchingAlgorithmPair(allowed, "sha1", "rsa");
			}
			else if (StringHelper.EqualsOrdinal(text, "RSA_SHA256RSA"))
			{
				flag = HasMatchingAlgorithmPair(allowed, "sha256", "rsa");
			}
			else if (StringHelper.EqualsOrdinal(text, "RSA_SHA384RSA"))
			{
				flag = HasMatchingAlgorithmPair(allowed, "sha384", "rsa");
			}
			else if (StringHelper.EqualsOrdinal(text, "RSA_SHA512RSA"))
			{
				flag = HasMatchingAlgorithmPair(allowed, "sha512", "rsa");
			}
			else if (StringHelper.EqualsOrdinal(text, "RSA_SHA224RSA"))
			{
				flag = HasMatchingAlgorithmPair(allowed, "sha224", "rsa");
			}
			else if (StringHelper.EqualsOrdinal(text, "ECDSA_SHA1"))
			{
				flag = HasMatchingAlgorithmPair(allowed, "sha1", "ecdsa");
			}
			else if (StringHelper.EqualsOrdinal(text, "ECDSA_SHA224"))
			{
				flag = HasMatchingAlgorithmPair(allowed, "sha224", "ecdsa");
			}
			else if (StringHelper.EqualsOrdinal(text, "ECDSA_SHA256"))
			{
				flag = HasMatchingAlgorithmPair(allowed, "sha256", "ecdsa");
			}
			else if (StringHelper.EqualsOrdinal(text, "ECDSA_SHA384"))
			{
				flag = HasMatchingAlgorithmPair(allowed, "sha384", "ecdsa");
			}
			else
			{
				if (!StringHelper.EqualsOrdinal(text, "ECDSA_SHA512"))
				{
					error[0] = "Unrecognized server certificate signature algorithm (" + text + ").";
					return 280u;
				}
				flag = HasMatchingAlgorithmPair(allowed, "sha512", "ecdsa");
			}
			if (!flag)
			{
				error[0] = "Unsupported certificate signature algorithm (" + text + "). Supported signature algorithms: " + allowed;
				return 280u;
			}
			return TlsConstants.ValidationOk;
		}
	}
}

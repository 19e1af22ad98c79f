/*
 * Builds and checks X.509 and PKCS#12 material. ExportPfx packs a certificate, an optional private
 * key and an optional chain into a password-protected PFX. IssueCertificate creates self-signed or
 * issuer-signed X.509 v3 certificates and is reached from CreateSelfSignedCertificate and
 * SignCertificateRequest. CreateCertificateRequest builds signed PKCS#10 requests, and the Verify
 * methods check certificate signatures, including RSA-PSS. The remaining helpers map between
 * signature OIDs and hash names, and parse, look up and normalize distinguished names through the
 * shared ReadDnToken tokenizer. The methods here write no fields; the only outside switch read is
 * SecurityProviderBase.UseFipsCompliantApi, which sets the salt size and decides whether a MAC is
 * written.
 */
using System;
using System.Security.Cryptography;

namespace PdfSigning
{
	internal partial class CertificateBuilder
	{
		/// <summary>
		/// Each algorithm argument takes either a PKCS#12 PBE OID (1.2.840.113549.1.12.1.1 to .6)
		/// or one of the PBES2 ciphers AES-256-CBC, AES-128-CBC or DES-EDE3-CBC; any other OID
		/// throws PdfException 271. With a null key, only the certificate content is written. The
		/// key goes into a shrouded key bag inside a plain data ContentInfo, and the certificates
		/// go into an encryptedData ContentInfo. Both are joined into one authenticated safe, which
		/// is MACed unless FIPS mode is on.
		/// </summary>
		public static byte[] ExportPfx(EncryptedContentInfo certificate,System.String password,KeyStoreEntry key,Certificate2 chainSource,System.String keyAlgorithm,System.String certAlgorithm)
		{
			ContentInfoDecoder keyContent = null;
			Attribute localKeyIdAttribute = null;
			// One salt array serves the key and the certificate encryption in turn and is refilled
			// with random bytes before each use; its length depends on the FIPS flag.
			byte[] salt = new byte[SecurityProviderBase.UseFipsCompliantApi ? BrainpoolP384CurveId : 8];

			// When the key is null, keyContent and localKeyIdAttribute stay null, so the leaf
			// certificate bag gets no localKeyId and the authenticated safe holds only the
			// certificate content.
			if (key != null)
			{
				SignatureBlock privateKeyInfo = null;
				// The private key is encoded by a helper chosen by key type; EC and EdDSA share
				// one builder but supply different exported parameters.
				if (key.IsRsa())
				{
					privateKeyInfo = BuildRsaPrivateKeyInfo(key.ExportRsaPrivateParameters());
				}
				else if (key.IsDsa())
				{
					privateKeyInfo = BuildDsaPrivateKeyInfo(key.ExportDsaPrivateParameters());
				}
				else if (key.IsEc() || key.IsEdDsa())
				{
					privateKeyInfo = BuildEcPrivateKeyInfo(key.IsEc() ? key.ExportEcPrivateParameters() : key.ExportEdPrivateParameters());
				}
				bool usePkcs12Pbe;
				// The key algorithm is checked before any encryption work, so an unsupported OID
				// fails before random salt is drawn or the key is encoded.
				if (keyAlgorithm.Equals("1.2.840.113549.1.12.1.1") || keyAlgorithm.Equals("1.2.840.113549.1.12.1.2") || keyAlgorithm.Equals("1.2.840.113549.1.12.1.3") || keyAlgorithm.Equals("1.2.840.113549.1.12.1.4") || keyAlgorithm.Equals("1.2.840.113549.1.12.1.5") || keyAlgorithm.Equals("1.2.840.113549.1.12.1.6"))
				{
					usePkcs12Pbe = true;
				}
				else if (keyAlgorithm.Equals("2.16.840.1.101.3.4.1.42") || keyAlgorithm.Equals("2.16.840.1.101.3.4.1.2") || keyAlgorithm.Equals("1.2.840.113549.3.7"))
				{
					usePkcs12Pbe = false;
				}
				else
				{
					throw new PdfException(271, "The PFX key encrypt algorithm " + keyAlgorithm + " is not supported.");
				}
				CryptoEngine.FillRandom(salt, 0, salt.Length);
				EncryptedContent encryptedKey = new EncryptedContent();
				Asn1OctetString localKeyId;
				Attribute friendlyNameAttribute;
				System.String friendlyName;
				Asn1Element2 friendlyNameValue;
				SafeBag keyBag;
				SafeBagList keyBags;
				IndefiniteOctetStream keyBagsContent;
				if (usePkcs12Pbe)
				{
					PbeParameters pbeParameters = new PbeParameters();
					pbeParameters.Salt.Content = salt;
					// The iteration count of 2000 is written into the parameters so a reader can
					// repeat the derivation; the PBES2 branches and the certificate part use the
					// same count.
					pbeParameters.IterationCount.Value = 2000;
					encryptedKey.EncryptionAlgorithm.AlgorithmId.Value = keyAlgorithm;
					encryptedKey.EncryptionAlgorithm.Parameters = pbeParameters;
					encryptedKey.EncryptedData.Content = EncryptSafeContents(privateKeyInfo.GetEncodedBytes(), keyAlgorithm, pbeParameters.Salt.Content, pbeParameters.IterationCount.Value, password);
				}
				else
				{
					// Key and IV sizes follow the cipher OID: AES-256 takes 32 key bytes, AES-128
					// takes BrainpoolP384CurveId key bytes, and DES-EDE3 takes
					// CurveBrainpoolP512t1. Both AES variants use an IV of BrainpoolP384CurveId
					// bytes, and DES-EDE3 uses 8.
					int keyLength = 0;
					int ivLength = 0;
					if (keyAlgorithm.Equals("2.16.840.1.101.3.4.1.42"))
					{
						keyLength = 32;
						ivLength = BrainpoolP384CurveId;
					}
					else if (keyAlgorithm.Equals("2.16.840.1.101.3.4.1.2"))
					{
						keyLength = BrainpoolP384CurveId;
						ivLength = BrainpoolP384CurveId;
					}
					else if (keyAlgorithm.Equals("1.2.840.113549.3.7"))
					{
						keyLength = CurveBrainpoolP512t1;
						ivLength = 8;
					}
					byte[] derivedKey = new byte[keyLength];
					byte[] iv = new byte[ivLength];
					byte[] keyMaterial;
					Asn1Writer schemeWriter;
					try
					{
						// A single PBKDF2-HMAC-SHA256 call yields keyLength + ivLength bytes,
						// which are split in order below. For AES-256, bytes 0–31 become the key
						// and the rest become the IV. Any failure here is rethrown as PdfException
						// 9999 carrying the original message.
						keyMaterial = CryptoEngine.DerivePbkdf2("hmacsha256", StringUtil.GetBytes(password), salt, 2000, keyLength + ivLength);

					}
					catch (System.Exception ex)
					{
						throw new PdfException(9999, ex.Message);
					}
					System.Array.Copy(keyMaterial, 0, derivedKey, 0, keyLength);
					System.Array.Copy(keyMaterial, keyLength, iv, 0, ivLength);
					// The PBES2 parameters carry the salt, the iteration count, the HMAC-SHA256
					// PRF OID and the IV, which is all a reader needs to rebuild the same key and
					// decrypt.
					Pbkdf2AlgorithmIdentifier scheme = CreatePbkdf2Scheme(keyAlgorithm, "1.2.840.113549.2.9", salt, 2000, iv);
					schemeWriter = new Asn1Writer();
					scheme.Encode(schemeWriter);
					// The outer algorithm is PBES2 (1.2.840.113549.1.5.13). Its parameters are the
					// DER bytes of the scheme encoded just above, loaded through DecodeHeader.
					encryptedKey.EncryptionAlgorithm.AlgorithmId.Value = "1.2.840.113549.1.5.13";
					encryptedKey.EncryptionAlgorithm.Parameters.DecodeHeader(schemeWriter.ToArray());
					encryptedKey.EncryptedData.Content = EncryptPrivateKeyBag(privateKeyInfo.GetEncodedBytes(), keyAlgorithm, derivedKey, iv);
				}
				// This localKeyId attribute object is also attached to the leaf certificate's bag,
				// and that shared attribute is what pairs key and certificate. Its value is a
				// fixed constant, so every exported file uses the same id.
				localKeyIdAttribute = new Attribute();
				localKeyIdAttribute.AttributeId.Value = "1.2.840.113549.1.9.21";
				localKeyId = new Asn1OctetString();
				localKeyId.Content = StringUtil.IntToBytes(16777216);
				localKeyIdAttribute.Values.AddChild(localKeyId);
				friendlyNameAttribute = new Attribute();
				friendlyNameAttribute.AttributeId.Value = "1.2.840.113549.1.9.20";
				friendlyName = System.String.Empty;
				// The friendly name is CurveBrainpoolP160t1 random decimal digits, each drawn by
				// NextRandomBounded(9).
				for (int i = 0; i < CurveBrainpoolP160t1; i++)
				{
					friendlyName += CryptoEngine.NextRandomBounded(9).ToString();
				}
				friendlyNameValue = new Asn1Element2();
				// Universal tag 30 is the ASN.1 BMPString, whose content is UTF-16 big-endian,
				// which matches the encoding used on the next line.
				friendlyNameValue.SetTag(30);
				friendlyNameValue.Content = StringUtil.EncodeString(friendlyName, "UTF-16BE");
				friendlyNameAttribute.Values.AddChild(friendlyNameValue);
				keyBag = new SafeBag();
				// pkcs8ShroudedKeyBag: the bag value is the encrypted key built above, so the
				// surrounding data ContentInfo needs no further encryption.
				keyBag.BagId.Value = "1.2.840.113549.1.12.10.1.2";
				keyBag.BagValue.Inner = encryptedKey;
				keyBag.Attributes.AddChild(localKeyIdAttribute);
				keyBag.Attributes.AddChild(friendlyNameAttribute);
				keyBags = new SafeBagList();
				keyBags.AddChild(keyBag);
				keyBagsContent = new IndefiniteOctetStream();
				keyBagsContent.Content = keyBags.GetEncodedBytes();
				keyContent = new ContentInfoDecoder();
				keyContent.contentTypeOid.Value = "1.2.840.113549.1.7.1";
				keyContent.contentTag.Inner = keyBagsContent;
			}
			CertificateBag certBag;
			certBag = new CertificateBag();
			certBag.Content = certificate.GetEncodedBytes();
			SafeBagList certBags;
			certBags = new SafeBagList();
			// The leaf certificate bag comes first and is the only one given the key's localKeyId.
			AddCertificateBag(certBags, localKeyIdAttribute, certBag);
			if (chainSource != null)
			{
				// Chain certificates are added after the leaf, in the order GetChain returns them,
				// and carry no localKeyId.
				Certificate2[] chain = chainSource.GetChain();
				for (int i = 0; i < chain.Length; i++)
				{
					CertificateBag chainBag = new CertificateBag();
					chainBag.Content = chain[i].GetEncodedData();
					AddCertificateBag(certBags, null, chainBag);
				}
			}
			bool useCertPkcs12Pbe;
			// The certificate algorithm is checked on its own, even when no key is given, so key
			// and certificates may use different schemes.
			if (certAlgorithm.Equals("1.2.840.113549.1.12.1.1") || certAlgorithm.Equals("1.2.840.113549.1.12.1.2") || certAlgorithm.Equals("1.2.840.113549.1.12.1.3") || certAlgorithm.Equals("1.2.840.113549.1.12.1.4") || certAlgorithm.Equals("1.2.840.113549.1.12.1.5") || certAlgorithm.Equals("1.2.840.113549.1.12.1.6"))
			{
				useCertPkcs12Pbe = true;
			}
			else if (certAlgorithm.Equals("2.16.840.1.101.3.4.1.42") || certAlgorithm.Equals("2.16.840.1.101.3.4.1.2") || certAlgorithm.Equals("1.2.840.113549.3.7"))
			{
				useCertPkcs12Pbe = false;
			}
			else
			{
				throw new PdfException(271, "The PFX cert encrypt algorithm " + certAlgorithm + " is not supported.");
			}
			// The key bags were encoded before this point, while the key's PBE or PBES2 parameters
			// still hold this same salt array. Keep the key encoding ahead of this refill.
			CryptoEngine.FillRandom(salt, 0, salt.Length);
			AttributePair encryptedData;
			encryptedData = new AttributePair();
			// The EncryptedData version is 0, and the type of the encrypted content is plain data
			// (1.2.840.113549.1.7.1).
			encryptedData.AttributeType.Value = 0;
			encryptedData.AttributeValues.ContentType.Value = "1.2.840.113549.1.7.1";
			encryptedData.AttributeValues.EncryptionAlgorithm.AlgorithmId.Value = certAlgorithm;
			// This mirrors the key branch, but it encrypts the whole encoded SafeContents of
			// certificate bags instead of a single key.
			if (useCertPkcs12Pbe)
			{
				PbeParameters pbeParameters = new PbeParameters();
				pbeParameters.Salt.Content = salt;
				pbeParameters.IterationCount.Value = 2000;
				encryptedData.AttributeValues.EncryptionAlgorithm.Parameters = pbeParameters;
				encryptedData.AttributeValues.EncryptedData.Content = EncryptSafeContents(certBags.GetEncodedBytes(), certAlgorithm, pbeParameters.Salt.Content, pbeParameters.IterationCount.Value, password);
			}
			else
			{
				int keyLength = 0;
				int ivLength = 0;
				if (certAlgorithm.Equals("2.16.840.1.101.3.4.1.42"))
				{
					keyLength = 32;
					ivLength = BrainpoolP384CurveId;
				}
				else if (certAlgorithm.Equals("2.16.840.1.101.3.4.1.2"))
				{
					keyLength = BrainpoolP384CurveId;
					ivLength = BrainpoolP384CurveId;
				}
				else if (certAlgorithm.Equals("1.2.840.113549.3.7"))
				{
					keyLength = CurveBrainpoolP512t1;
					ivLength = 8;
				}
				byte[] derivedKey = new byte[keyLength];
				byte[] iv = new byte[ivLength];
				byte[] keyMaterial;
				Asn1Writer schemeWriter;
				try
				{
					// Same PBKDF2 derivation as for the key, but with the refilled salt, so the
					// certificate key and IV differ from the key's.
					keyMaterial = CryptoEngine.DerivePbkdf2("hmacsha256", StringUtil.GetBytes(password), salt, 2000, keyLength + ivLength);

				}
				catch (System.Exception ex)
				{
					throw new PdfException(9999, ex.Message);
				}
				System.Array.Copy(keyMaterial, 0, derivedKey, 0, keyLength);
				System.Array.Copy(keyMaterial, keyLength, iv, 0, ivLength);
				Pbkdf2AlgorithmIdentifier scheme = CreatePbkdf2Scheme(certAlgorithm, "1.2.840.113549.2.9", salt, 2000, iv);
				schemeWriter = new Asn1Writer();
				scheme.Encode(schemeWriter);
				encryptedData.AttributeValues.EncryptionAlgorithm.AlgorithmId.Value = "1.2.840.113549.1.5.13";
				encryptedData.AttributeValues.EncryptionAlgorithm.Parameters.DecodeHeader(schemeWriter.ToArray());
				encryptedData.AttributeValues.EncryptedData.Content = EncryptPrivateKeyBag(certBags.GetEncodedBytes(), certAlgorithm, derivedKey, iv);
			}
			ContentInfoDecoder certContent = new ContentInfoDecoder();
			// 1.2.840.113549.1.7.6 marks this ContentInfo as encryptedData, unlike the key's,
			// which is plain data.
			certContent.contentTypeOid.Value = "1.2.840.113549.1.7.6";
			certContent.contentTag.Inner = encryptedData;
			AuthenticatedSafe authenticatedSafe = new AuthenticatedSafe();
			// The key content, when present, precedes the certificate content in the authenticated
			// safe.
			if (keyContent != null)
			{
				authenticatedSafe.AddChild(keyContent);
			}
			authenticatedSafe.AddChild(certContent);
			PfxPackage macData;
			macData = new PfxPackage();
			// In FIPS mode the whole MacData is left out of the encoding. Otherwise it holds an
			// HMAC-SHA1 keyed from the password, with the SHA-1 digest OID.
			if (SecurityProviderBase.UseFipsCompliantApi)
			{
				macData.SetEncoded(false);
			}
			else
			{
				macData.Digest.DigestAlgorithm.AlgorithmId.Value = "1.3.14.3.2.26";
				// The NULL parameters of the SHA-1 digest identifier are omitted from the
				// encoding.
				macData.Digest.DigestAlgorithm.Parameters.SetEncoded(false);
				// The MAC gets its own fresh salt of CurveBrainpoolP224t1 bytes, the same count
				// DeriveMacKey uses for the MAC key length.
				salt = CryptoEngine.GenerateRandomBytes(CurveBrainpoolP224t1);
				macData.MacSalt.Content = salt;
				// The MAC covers the encoded authenticated safe, and those same bytes are wrapped
				// as AuthSafe below. Any change to the safe after this point would make the MAC
				// fail.
				macData.Digest.DigestValue.Content = DeriveMacKey(authenticatedSafe.GetEncodedBytes(), salt, password);
				// The iteration count is left out, which in PKCS#12 means 1; that matches the
				// single iteration DeriveMacKey asks for.
				macData.Iterations.SetEncoded(false);
			}
			PfxDocument document;
			// PFX version 3. The AuthSafe is a data ContentInfo whose OCTET STRING holds the
			// encoded authenticated safe.
			document = new PfxDocument()
			{
				Version = 
				{
					Value = 3
				}
				,
				AuthSafe = 
				{
					contentTypeOid = 
					{
						Value = "1.2.840.113549.1.7.1"
					},
					contentTag = 
					{
						Inner = new Asn1OctetString(authenticatedSafe.GetEncodedBytes())
					}
				},
				MacData = macData
			}
			;
			return document.GetEncodedBytes();
		}

		/// <summary>
		/// Signs with the key's own private key: serial 1, valid from now for 365 days, no
		/// extensions, SHA256. Any exception is swallowed, and it or a false HasRequiredValues ends
		/// in PdfException 291.
		/// </summary>
		public static EncryptedContentInfo CreateSelfSignedCertificate(KeyStoreEntry key,System.String subject)
		{
			try
			{
				if (key.HasRequiredValues())
				{
					return IssueCertificate(key, subject, 1, 0, 365, null, null, "SHA256");
				}
			}
			catch (System.Exception)
			{
			}
			throw new PdfException(291, "Cannot create certficate.");
		}

		/// <summary>
		/// Builds the to-be-signed part, then signs it with the issuer when one is given, otherwise
		/// with the subject key. startOffsetDays may be negative to backdate. The signature
		/// algorithm named inside the signed part and the outer one are both set from one OID, so
		/// they always agree.
		/// </summary>
		public static EncryptedContentInfo IssueCertificate(KeyStoreEntry key,System.String subject,int serialNumber,int startOffsetDays,int validDays,Certificate2 issuer,App.Core.ObjectList extensions,System.String signatureAlgorithm)
		{
			var result = default(EncryptedContentInfo);
			var signatureOid = System.String.Empty;
			// The algorithm follows the signer's key kind. Kind 1 maps signatureAlgorithm through
			// GetSignatureOidFromName, kind 2 uses DSA with SHA-1, kind 3 picks an ECDSA OID from
			// the curve, and kind 4 asks the EdDSA parameters for their OID.
			int keyKind = issuer == null ? key.KeyType : issuer.GetKeyAlgorithmKind();
			if (keyKind == 1)
			{
				signatureOid = GetSignatureOidFromName(signatureAlgorithm);
			}
			else if (keyKind == 2)
			{
				signatureOid = "1.2.840.10040.4.3";
			}
			else if (keyKind == 3)
			{
				signatureOid = GetEcdsaSignatureOid(key.EcParameters.CurveId);
			}
			else if (keyKind == 4)
			{
				signatureOid = key.EdParameters.GetAlgorithmOid();
			}
			VersionInteger version = new VersionInteger();
			// Version value 2 encodes X.509 v3, the version that allows the extensions field.
			version.Value = 2;
			EncryptedContentInfo certificate = new EncryptedContentInfo();
			certificate.signedBundle.VersionTag.Inner = version;
			// Sign 1 makes the BigNumber positive, so serialNumber 1 encodes as a positive
			// INTEGER.
			certificate.signedBundle.SerialNumber.Content = new BigNumber(1, StringUtil.IntToBytes(serialNumber)).ToByteArray();
			if (issuer == null)
			{
				// A self-signed certificate uses its own subject as issuer name.
				certificate.signedBundle.Issuer.NameData = ToSshBuffer(subject);
			}
			else
			{
				var issuerCertificate = new EncryptedContentInfo();
				issuerCertificate.DecodeComplete(issuer.GetEncodedData());
				// The issuer name is copied as encoded bytes from the issuer's subject, not
				// rebuilt from text, so it matches the issuer exactly.
				certificate.signedBundle.Issuer.NameData = issuerCertificate.signedBundle.Subject.NameData;
			}
			// FormatAsn1Time reports through timeTag[0] which ASN.1 time type its text needs, and
			// that tag is stored as ExpectedTag so the encoder writes the matching type.
			int[] timeTag = new int[1];
			Asn1Time2 notBefore = certificate.signedBundle.Validity.NotBefore;
			DateTime now = System.DateTime.UtcNow;
			notBefore.TimeText = FormatAsn1Time(now.AddDays((double)startOffsetDays), timeTag);
			certificate.signedBundle.Validity.NotBefore.ExpectedTag = timeTag[0];
			Asn1Time2 notAfter = certificate.signedBundle.Validity.NotAfter;
			// notAfter is counted from the shifted start. With startOffsetDays -1 and validDays
			// 30, notBefore is yesterday and notAfter is 29 days from now.
			now = System.DateTime.UtcNow;
			now = now.AddDays((double)startOffsetDays);
			notAfter.TimeText = FormatAsn1Time(now.AddDays((double)validDays), timeTag);
			certificate.signedBundle.Validity.NotAfter.ExpectedTag = timeTag[0];
			certificate.signedBundle.Subject.NameData = ToSshBuffer(subject);
			byte[] signature;
			signature = null;
			certificate.signedBundle.SubjectPublicKeyInfo = ExtractPublicKey(key);
			certificate.signedBundle.SignatureAlgorithm.AlgorithmId.Value = signatureOid;
			// The extensions field is encoded only when the list has entries; otherwise it is
			// absent.
			if (extensions != null && extensions.Count > 0)
			{
				certificate.signedBundle.Extensions.IsEncoded = true;
				ExtensionSet extensionSet = new ExtensionSet();
				for (int i = 0; i < extensions.Count; i++)
				{
					X509Extension source = (X509Extension)extensions[i];
					System.String oid = source.GetOid();
					Extension4 extension = new Extension4();
					extension.ExtensionId.Value = oid;
					extension.ExtensionValue.Content = source.GetValue();
					// Critical is written only when true, as a single CertificateBuilder.ByteMask
					// byte; false is left out as the DER default.
					if (source.IsCritical())
					{
						extension.Critical.IsEncoded = true;
						extension.Critical.Content = new byte[]
						{
							CertificateBuilder.ByteMask
						}
						;
					}
					else
					{
						extension.Critical.IsEncoded = false;
					}
					extensionSet.AddChild(extension);
				}
				certificate.signedBundle.Extensions.Content = extensionSet.GetEncodedBytes();
			}
			certificate.signerAlgorithm.AlgorithmId.Value = signatureOid;
			// With an issuer, RSA hashes by the signature OID and DSA uses SHA1. ECDSA and EdDSA
			// issuers throw PdfException, after the signed part has been built.
			if (issuer != null)
			{
				if (issuer.GetKeyAlgorithmKind() == 1)
				{
					signature = SignatureHelper.SignData(issuer, certificate.signedBundle.GetEncodedBytes(), GetHashNameFromRsaOid(signatureOid));
				}
				else if (issuer.GetKeyAlgorithmKind() == 2)
				{
					signature = SignatureHelper.SignDataWithOptions(issuer, certificate.signedBundle.GetEncodedBytes(), "SHA1", false, true, 1);
				}
				else if (issuer.GetKeyAlgorithmKind() == 3)
				{
					throw new PdfException("ECDSA issuing certificates are not supported.");
				}
				else if (issuer.GetKeyAlgorithmKind() == 4)
				{
					throw new PdfException("EdDSA issuing certificates are not supported.");
				}
			}
			else
			{
				certificate.signerAlgorithm.AlgorithmId.Value = signatureOid;
				// SHA1 stays as the hash name for subject keys other than RSA and EC. EdDSA
				// identifiers carry no parameters, so that field is left out.
				string hashName = "SHA1";
				if (key.IsRsa())
				{
					hashName = GetHashNameFromRsaOid(signatureOid);
				}
				else if (key.IsEc())
				{
					hashName = GetHashNameFromEcdsaOid(signatureOid);
				}
				else if (key.IsEdDsa())
				{
					certificate.signerAlgorithm.Parameters.SetEncoded(false);
				}
				// The signature covers the encoded signed part, so signedBundle must not change
				// after this call.
				signature = SignatureHelper.SignDataWithKey(key, certificate.signedBundle.GetEncodedBytes(), hashName, false, true, 1);
			}
			// BIT STRING content is a leading unused-bits byte of 0 followed by the signature; a
			// 256-byte signature gives 257 bytes. The publicKey field receives it.
			byte[] bitString = new byte[signature.Length + 1];
			System.Array.Copy(signature, 0, bitString, 1, signature.Length);
			certificate.publicKey.Content = bitString;
			result = certificate;
			return result;
		}

		/// <summary>
		/// Builds and signs a PKCS#10 request with the given key. Request version is 0. Attributes
		/// are used as given, already built.
		/// </summary>
		public static CertificateRequest CreateCertificateRequest(KeyStoreEntry key,System.String subject,System.String signatureAlgorithm,App.Core.ObjectList attributes)
		{
			CertificateRequest request = new CertificateRequest();
			request.RequestInfo.Version.Value = 0;
			request.RequestInfo.Subject.NameData = ToSshBuffer(subject);
			request.RequestInfo.SubjectPublicKeyInfo = ExtractPublicKey(key);
			// The name-derived OID is the RSA choice. DSA, EC and EdDSA keys overwrite it below
			// and omit the parameters.
			request.SignatureAlgorithm.AlgorithmId.Value = GetSignatureOidFromName(signatureAlgorithm);
			if (attributes != null && attributes.Count > 0)
			{
				request.RequestInfo.Attributes.IsEncoded = true;
				request.RequestInfo.Attributes.Children = attributes;
			}
			if (key.IsDsa())
			{
				request.SignatureAlgorithm.AlgorithmId.Value = "1.2.840.10040.4.3";
				request.SignatureAlgorithm.Parameters.SetEncoded(false);
			}
			if (key.IsEc())
			{
				request.SignatureAlgorithm.AlgorithmId.Value = GetEcdsaSignatureOid(key.EcParameters.CurveId);
				request.SignatureAlgorithm.Parameters.SetEncoded(false);
			}
			else if (key.IsEdDsa())
			{
				request.SignatureAlgorithm.AlgorithmId.Value = key.EdParameters.GetAlgorithmOid();
				request.SignatureAlgorithm.Parameters.SetEncoded(false);
			}
			byte[] signature = null;
			string hashName = "SHA1";
			// If GetSignatureOidFromName returned the name unchanged because no hash matched,
			// GetHashNameFromRsaOid throws CryptographicException for RSA keys. For "SHA256" the
			// OID is 1.2.840.113549.1.1.11 and the hash is "SHA256".
			if (key.IsRsa())
			{
				hashName = GetHashNameFromRsaOid(request.SignatureAlgorithm.AlgorithmId.Value);
			}
			else if (key.IsEc())
			{
				hashName = GetHashNameFromEcdsaOid(request.SignatureAlgorithm.AlgorithmId.Value);
			}
			signature = SignatureHelper.SignDataWithKey(key, request.RequestInfo.GetEncodedBytes(), hashName, false, true, 1);
			// Same BIT STRING framing as in IssueCertificate: a zero unused-bits byte, then the
			// signature.
			byte[] bitString = new byte[signature.Length + 1];
			System.Array.Copy(signature, 0, bitString, 1, signature.Length);
			request.Signature.Content = bitString;
			return request;
		}

		/// <summary>
		/// Accepts a CSR as PEM or DER and returns the issued certificate as PEM text labelled
		/// CERTIFICATE. Decoding failures throw PdfException 271, and any failure while issuing
		/// throws PdfException 288.
		/// </summary>
		public static string SignCertificateRequest(byte[] requestData,int serialNumber,int startOffsetDays,int validDays,Certificate2 issuer,System.String signatureAlgorithm)
		{
			string text = StringUtil.BytesToString(requestData);
			// The "NEW CERTIFICATE REQUEST" PEM label is tried first, then "CERTIFICATE REQUEST";
			// if neither is found, the input bytes are decoded as DER.
			byte[] encoded = GetPemPayload(text, "NEW CERTIFICATE REQUEST");
			if (encoded == null)
			{
				encoded = GetPemPayload(text, "CERTIFICATE REQUEST");
			}
			if (encoded == null)
			{
				encoded = requestData;
			}
			CertificateRequest request = new CertificateRequest();
			try
			{
				request.DecodeComplete(encoded);
			}
			catch (PdfException ex)
			{
				throw new PdfException(271, "Invalid CSR. " + PdfException.FormatMessage(ex));
			}
			KeyStoreEntry key = new KeyStoreEntry();
			// The new KeyStoreEntry receives only the public key from the request, which
			// IssueCertificate places in the certificate.
			StorePublicKey(key, request.RequestInfo.SubjectPublicKeyInfo);
			// The subject is turned back into text here and re-encoded by IssueCertificate through
			// ToSshBuffer.
			string subject = EncodeBuffer(request.RequestInfo.Subject.NameData);
			// Request attributes are turned into the extension list passed to IssueCertificate.
			App.Core.ObjectList extensions = BuildExtensionList(GetCertificateAttributes(request.RequestInfo.Attributes));
			try
			{
				return StringUtil.BytesToString(StringUtil.ToPem(IssueCertificate(key, subject, serialNumber, startOffsetDays, validDays, issuer, extensions, signatureAlgorithm).GetEncodedBytes(), "CERTIFICATE"));
			}
			catch (System.Exception ex)
			{
				throw new PdfException(288, "Sign CSR failed. " + PdfException.FormatMessage(ex));
			}
		}

		public static bool VerifyPemCertificateSignature(byte[] certificateData,byte[] issuerData)
		{
			string text = StringUtil.BytesToString(certificateData);
			// Only input containing "BEGIN CERTIFICATE" is unwrapped from PEM; anything else is
			// decoded as DER.
			if (text.Contains("BEGIN CERTIFICATE"))
			{
				certificateData = GetPemPayload(text, "CERTIFICATE");
			}
			CertificateChoice3 choice = new CertificateChoice3();
			choice.DecodeComplete(certificateData);
			return VerifyCertificateSignature(choice.SequenceOption, new Certificate2(issuerData));
		}

		/// <summary>
		/// The signature is checked against the issuer's public key over the encoding of
		/// signedBundle.
		/// </summary>
		public static bool VerifyCertificateSignature(EncryptedContentInfo certificate,Certificate2 issuer)
		{
			AlgorithmIdentifier algorithm = new AlgorithmIdentifier();
			// Read whole, so RSA-PSS keeps its parameters.
			algorithm.ReadFrom(new Asn1Reader(certificate.signerAlgorithm.GetEncodedBytes()));
			// Drops the leading unused-bits byte, undoing the framing IssueCertificate adds.
			byte[] signature = StringUtil.CopyRange(certificate.publicKey.Content, 1, certificate.publicKey.Content.Length - 1);
			return VerifySignatureWithKey(issuer, signature, certificate.signedBundle.GetEncodedBytes(), algorithm);
		}

		/// <summary>
		/// Any exception, including an unsupported OID, returns false, so false does not tell a bad
		/// signature from an unsupported algorithm. Key kinds other than 1 and 3 verify with SHA1.
		/// </summary>
		public static bool VerifySignatureWithKey(Certificate2 certificate,byte[] signature,byte[] data,AlgorithmIdentifier algorithm)
		{
			try
			{
				var hashName = "SHA1";
				if (certificate.GetKeyAlgorithmKind() == 1)
				{
					// The RSA-PSS OID is kept out of the name mapping because
					// GetHashNameFromRsaOid throws for it.
					if (!algorithm.AlgorithmOid.Equals("1.2.840.113549.1.1.10"))
					{
						hashName = GetHashNameFromRsaOid(algorithm.AlgorithmOid);
					}
					// RSASSA-PSS verification uses the PSS parameters parsed from the algorithm
					// identifier for the hash, the mask function's hash and the salt length.
					if (algorithm.AlgorithmOid.Equals("1.2.840.113549.1.1.10"))
					{
						CryptoEngine engine = new CryptoEngine();
						engine.ImportRsaParameters((RSAParameters)ExportRsaParameters(certificate));
						OptionalTagged pssParameters = (OptionalTagged)algorithm.ParsedParameters;
						// The MGF1 hash sits inside the mask function's identifier; each hash is
						// SHA1 when left out.
						AlgorithmIdentifier mgfHash = new AlgorithmIdentifier();
						mgfHash.AlgorithmOid = "1.3.14.3.2.26";
						if (pssParameters.Primary != null) hashName = AlgorithmNameNormalizer.HashNameFromOid(pssParameters.Primary.AlgorithmOid);
						if (pssParameters.Secondary != null) mgfHash.ReadFrom(new Asn1Reader(pssParameters.Secondary.Parameters));
						byte[] hash = CryptoEngine.ComputeHash(hashName, data);
						return engine.VerifyHashInternal(signature, hash, hashName, true, AlgorithmNameNormalizer.HashNameFromOid(mgfHash.AlgorithmOid), pssParameters.Level, true);
					}
				}
				else if (certificate.GetKeyAlgorithmKind() == 3)
				{
					// For kind 3 the hash comes from the ECDSA signature OID, for example
					// 1.2.840.10045.4.3.2 gives SHA256.
					hashName = GetHashNameFromEcdsaOid(algorithm.AlgorithmOid);
				}
				return SignatureHelper.VerifyData(certificate, signature, data, hashName);
			}
			catch (System.Exception)
			{
			}
			return false;
		}

		/// <summary>
		/// Maps RSA signature OIDs to hash names. It also accepts the OIW SHA-1 RSA OID and the
		/// bare SHA-256 digest OID. Any other OID, RSA-PSS included, throws CryptographicException.
		/// </summary>
		public static string GetHashNameFromRsaOid(string oid)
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
			throw new System.Security.Cryptography.CryptographicException("Unsupported hash.");
		}

		/// <summary>
		/// Maps the ECDSA-with-SHA1/224/256/384/512 OIDs to hash names; any other OID throws
		/// CryptographicException.
		/// </summary>
		private static string GetHashNameFromEcdsaOid(string oid)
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
			throw new System.Security.Cryptography.CryptographicException("Unsupported hash.");
		}

		/// <summary>
		/// Sorts curve ids into three groups, paired with the ECDSA SHA-256, SHA-384 and SHA-512
		/// OIDs; an unlisted id throws CryptographicException.
		/// </summary>
		private static string GetEcdsaSignatureOid(int curve)
		{
			if (curve == 0 || curve == 10 || curve == 9 || curve == 8 || curve == 7 || curve == CurveBrainpoolP160r1 || curve == CurveBrainpoolP192r1 || curve == CurveBrainpoolP224r1 || curve == BrainpoolP256CurveId || curve == CurveBrainpoolP160t1 || curve == CurveBrainpoolP192t1 || curve == CurveBrainpoolP224t1 || curve == BcfksBinary)
			{
				return "1.2.840.10045.4.3.2";
			}
			if (curve == 1 || curve == 15 || curve == 22 || curve == BrainpoolP384CurveId || curve == CurveBrainpoolP384t1)
			{
				return "1.2.840.10045.4.3.3";
			}
			if (curve == 2 || curve == 17 || curve == CurveBrainpoolP512t1)
			{
				return "1.2.840.10045.4.3.4";
			}
			throw new System.Security.Cryptography.CryptographicException("Unsupported algorithm.");
		}

		/// <summary>
		/// Matches the upper-cased name by ordinal substring in the order MD2, MD5, SHA1, SHA256,
		/// SHA384, SHA512, SHA224, and the first hit wins. "sha384WithRSA" gives
		/// 1.2.840.113549.1.1.12. Null or empty gives the SHA-1 RSA OID, and an unmatched name
		/// comes back unchanged, so an OID passes straight through.
		/// </summary>
		public static string GetSignatureOidFromName(string name)
		{
			if (name == null || name.Length <= 0)
			{
				return "1.2.840.113549.1.1.5";
			}
			string upperName = name.ToUpper(System.Globalization.CultureInfo.InvariantCulture);
			if (upperName.IndexOf("MD2", System.StringComparison.Ordinal) >= 0)
			{
				return "1.2.840.113549.1.1.2";
			}
			if (upperName.IndexOf("MD5", System.StringComparison.Ordinal) >= 0)
			{
				return "1.2.840.113549.1.1.4";
			}
			if (upperName.IndexOf("SHA1", System.StringComparison.Ordinal) >= 0 || upperName.IndexOf("SHA-1", System.StringComparison.Ordinal) >= 0)
			{
				return "1.2.840.113549.1.1.5";
			}
			if (upperName.IndexOf("SHA256", System.StringComparison.Ordinal) >= 0 || upperName.IndexOf("SHA-256", System.StringComparison.Ordinal) >= 0)
			{
				return "1.2.840.113549.1.1.11";
			}
			if (upperName.IndexOf("SHA384", System.StringComparison.Ordinal) >= 0 || upperName.IndexOf("SHA-384", System.StringComparison.Ordinal) >= 0)
			{
				return "1.2.840.113549.1.1.12";
			}
			if (upperName.IndexOf("SHA512", System.StringComparison.Ordinal) >= 0 || upperName.IndexOf("SHA-512", System.StringComparison.Ordinal) >= 0)
			{
				return "1.2.840.113549.1.1.13";
			}
			if (upperName.IndexOf("SHA224", System.StringComparison.Ordinal) >= 0 || upperName.IndexOf("SHA-224", System.StringComparison.Ordinal) >= 0)
			{
				return "1.2.840.113549.1.1.14";
			}
			return name;
		}

		/// <summary>
		/// Builds the PBES2 parameters. The key derivation is PBKDF2 (1.2.840.113549.1.5.12) with
		/// salt, iteration count and PRF, and the encryption scheme is encryptionOid with the IV as
		/// its parameter.
		/// </summary>
		private static Pbkdf2AlgorithmIdentifier CreatePbkdf2Scheme(string encryptionOid,string prfOid,byte[] salt,int iterations,byte[] iv)
		{
			Pbkdf2Params kdfParams = new Pbkdf2Params();
			kdfParams.Salt = salt;
			kdfParams.IterationCount = iterations;
			kdfParams.PrfAlgorithm.AlgorithmOid = prfOid;
			kdfParams.PrfAlgorithm.Parameters = SecurityProviderBase.EmptyBytes;
			
			Pbkdf2AlgorithmIdentifier scheme = new Pbkdf2AlgorithmIdentifier()
			{
				Algorithm = 
				{
					AlgorithmOid = "1.2.840.113549.1.5.12"
				}
				,
				Parameters = kdfParams,
				Trailer = 
				{
					AlgorithmOid = encryptionOid
				}
			}
			;
			Asn1Writer writer = new Asn1Writer();
			// Tag 4 wraps the IV in an OCTET STRING, the parameter form the CBC ciphers expect.
			writer.BeginElement(4);
			writer.WriteRaw(iv);
			writer.EndElement();
			scheme.Trailer.Parameters = writer.ToArray();
			return scheme;
		}

		/// <summary>
		/// Used for both the key bag and the certificate SafeContents in the PBES2 path. Both AES
		/// OIDs map to "aes", so the AES key size comes from the length of the key array.
		/// Encryption is CBC with PKCS7 padding, and failures become PdfException 271.
		/// </summary>
		private static byte[] EncryptPrivateKeyBag(byte[] data,string algorithmOid,byte[] key,byte[] iv)
		{
			var result = default(byte[]);
			var cipherName = System.String.Empty;
			CryptoEngine engine = new CryptoEngine();
			if (algorithmOid.Equals("2.16.840.1.101.3.4.1.42") || algorithmOid.Equals("2.16.840.1.101.3.4.1.2"))
			{
				cipherName = "aes";
			}
			else if (algorithmOid.Equals("1.2.840.113549.3.7"))
			{
				cipherName = "3des";
			}
			else
			{
				throw new PdfException(271, "The encrypt algorithm " + algorithmOid + " is not supported.");
			}
			try
			{
				engine.InitializeSymmetric(cipherName, key, iv, false, System.Security.Cryptography.CipherMode.CBC, System.Security.Cryptography.PaddingMode.PKCS7);
				result = engine.EncryptBlocks(data, 0, data.Length, true);
				return result;
			}
			catch (System.Exception ex)
			{
				throw new PdfException(271, ex.Message);
			}
		}

		/// <summary>
		/// PKCS#12 password-based encryption: the key and IV come from the password through the
		/// PKCS#12 SHA-1 derivation. Key size follows the OID; for example, 1.2.840.113549.1.12.1.3
		/// gives 192 bits, so a 24-byte key.
		/// </summary>
		private static byte[] EncryptSafeContents(byte[] data,string algorithmOid,byte[] salt,int iterations,string password)
		{
			var result = default(byte[]);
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
			Pkcs12KeyDerivation derivation = new Pkcs12KeyDerivation();
			derivation.SetSalt(salt);
			derivation.SetHashName("SHA1");
			derivation.SetPassword(password);
			try
			{
				byte[] key = derivation.DeriveKey(iterations, keyBits / 8);
				// The IV is always 8 bytes, whichever of the three ciphers is chosen.
				byte[] iv = derivation.DeriveIV(iterations, 8);
				CryptoEngine engine = new CryptoEngine();
				string cipherName = System.String.Empty;
				if (algorithmOid.Equals("1.2.840.113549.1.12.1.1") || algorithmOid.Equals("1.2.840.113549.1.12.1.2"))
				{
					cipherName = "rc4";
				}
				else if (algorithmOid.Equals("1.2.840.113549.1.12.1.3") || algorithmOid.Equals("1.2.840.113549.1.12.1.4"))
				{
					cipherName = "tripledes";
				}
				else if (algorithmOid.Equals("1.2.840.113549.1.12.1.5") || algorithmOid.Equals("1.2.840.113549.1.12.1.6"))
				{
					cipherName = "rc2";
				}
				else
				{
					// An unlisted OID returns SecurityProviderBase.EmptyBytes without encrypting;
					// ExportPfx filters algorithms before calling.
					return SecurityProviderBase.EmptyBytes;
				}
				engine.InitializeSymmetric(cipherName, key, iv, false, System.Security.Cryptography.CipherMode.CBC, System.Security.Cryptography.PaddingMode.PKCS7);
				result = engine.EncryptBlocks(data, 0, data.Length, true);
				return result;

			}
			catch (PdfException ex)
			{
				throw new PdfException(271, ex.GetMessageText());
			}
			catch (System.Exception)
			{
				// Failures that are not PdfException are reported as an incorrect password.
				throw new PdfException(271, "Cannot open certificate store: The specified password is not correct.");
			}
		}

		/// <summary>
		/// If the top bit of the first byte is set, a zero byte is prepended so a DER INTEGER reads
		/// as positive. {0x80, 0x01} becomes {0x00, 0x80, 0x01}. An empty array throws
		/// IndexOutOfRangeException.
		/// </summary>
		private static byte[] EnsurePositiveInteger(byte[] value)
		{
			if (value[0] >= 128)
			{
				byte[] padded = new byte[value.Length + 1];
				System.Array.Copy(value, 0, padded, 1, value.Length);
				return padded;
			}
			return value;
		}

		/// <summary>
		/// Wraps the certificate as an x509Certificate CertBag inside a certBag SafeBag and appends
		/// it. localKeyId is added only when one is given.
		/// </summary>
		private static void AddCertificateBag(SafeBagList bags,Attribute localKeyIdAttribute,CertificateBag certBag)
		{
			SafeBagAttribute certValue;
			certValue = new SafeBagAttribute();
			certValue.CertId.Value = "1.2.840.113549.1.9.22.1";
			certValue.CertValue.Inner = certBag;
			SafeBag bag;
			bag = new SafeBag();
			bag.BagId.Value = "1.2.840.113549.1.12.10.1.3";
			bag.BagValue.Inner = certValue;
			if (localKeyIdAttribute != null)
			{
				bag.Attributes.AddChild(localKeyIdAttribute);
			}
			bags.AddChild(bag);
		}

		/// <summary>
		/// Derives a MAC key of CurveBrainpoolP224t1 bytes with the PKCS#12 SHA-1 derivation at one
		/// iteration, then returns HMAC-SHA1 of data under that key. Any failure is reported as
		/// PdfException 222.
		/// </summary>
		private static byte[] DeriveMacKey(byte[] data,byte[] salt,string password)
		{
			Pkcs12KeyDerivation derivation;
			derivation = new Pkcs12KeyDerivation();
			derivation.SetSalt(salt);
			derivation.SetHashName("SHA1");
			derivation.SetPassword(password);
			try
			{
				byte[] macKey = derivation.DeriveMac(1, CurveBrainpoolP224t1);
				return CryptoEngine.ComputeHmac("HMACSHA1", macKey, data);
			}
			catch (System.Exception)
			{
				throw new PdfException(222, "The specified password is not correct.");
			}
		}

		/// <summary>
		/// Consumes one distinguished-name token from the front of text after trimming leading
		/// space: a lone '=' or ',', a quoted string with its quotes, or a bare run. It returns
		/// null when nothing is left or a quote is never closed. "CN=Bob, O=X" yields "CN", "=",
		/// "Bob", ",", "O", "=", "X".
		/// </summary>
		private static string ReadDnToken(TextBuilder text)
		{
			text.TrimStart();
			if (text.GetLength() == 0)
			{
				return null;
			}
			if (text.CharAt(0) == '=' || text.CharAt(0) == ',')
			{
				string token = text.CharAt(0).ToString();
				if (token == null) token = System.String.Empty;
				text.RemoveStart(1);
				return token;
			}
			if (text.CharAt(0) == '"')
			{
				for (int i = 1; i < text.GetLength(); i++)
				{
					// A backslash skips the following character, so an escaped quote or comma does
					// not end the token; the escape stays in the returned text.
					if (text.CharAt(i) == '\\')
					{
						i++;
					}
					else if (text.CharAt(i) == '"')
					{
						string quoted = StringUtil.Substring(text.GetText(), 0, i + 1);
						text.RemoveStart(i + 1);
						return quoted;
					}
				}
				// An unterminated quoted value returns null and leaves the text unconsumed.
				return null;
			}
			// A bare token stops before ',' or '=' and leaves that delimiter for the next call;
			// trailing spaces before the delimiter stay in the token.
			for (int i = 0; i < text.GetLength(); i++)
			{
				if (text.CharAt(i) == '\\')
				{
					i++;
				}
				else if (text.CharAt(i) == ',' || text.CharAt(i) == '=')
				{
					string token = StringUtil.Substring(text.GetText(), 0, i);
					text.RemoveStart(i);
					return token;
				}
			}
			string rest = text.GetText();
			text.Clear();
			return rest;
		}

		/// <summary>
		/// Walks name=value pairs and returns the value of the first name that equals
		/// componentName. Malformed input or no match gives String.Empty.
		/// </summary>
		public static string GetDnComponentValue(string distinguishedName,string componentName)
		{
			TextBuilder text = new TextBuilder();
			text.Append(distinguishedName);
			while (text.GetLength() > 0)
			{
				string name = ReadDnToken(text);
				string value = ReadDnToken(text);
				if (value == null || !value.Equals("="))
				{
					return System.String.Empty;
				}
				value = ReadDnToken(text);
				// The comparison is exact and case-sensitive, so "cn" does not match "CN"; a
				// quoted value is returned with its quotes.
				if (name.Equals(componentName))
				{
					return value;
				}
				string separator = ReadDnToken(text);
				if (separator == null && text.GetLength() == 0)
				{
					break;
				}
				if (!separator.Equals(","))
				{
					return System.String.Empty;
				}
			}
			return System.String.Empty;
		}

		/// <summary>
		/// Produces a canonical, order-independent form of a distinguished name for comparison.
		/// Malformed input, or any exception, returns the input unchanged.
		/// </summary>
		public static string NormalizeDistinguishedName(string distinguishedName)
		{
			string result = System.String.Empty;
			try
			{
				App.Core.ObjectList names = new App.Core.ObjectList();
				App.Core.ObjectList values = new App.Core.ObjectList();
				TextBuilder text = new TextBuilder();
				text.Append(distinguishedName);
				while (text.GetLength() > 0)
				{
					string name = ReadDnToken(text);
					string value = ReadDnToken(text);
					if (value == null || !value.Equals("="))
					{
						return distinguishedName;
					}
					value = ReadDnToken(text);
					if (name.ToUpper(System.Globalization.CultureInfo.InvariantCulture).StartsWith("OID.", System.StringComparison.Ordinal) && IsNumericDotted(StringUtil.SubstringFrom(name, 4)))
					{
						name = StringUtil.SubstringFrom(name, 4);
					}
					if (IsNumericDotted(name) && Asn1Element2.OidNames.ContainsKey(name))
					{
						name = Asn1Element2.LookupOidName(name);
					}
					// In "CN=,O=X" the comma is read as the value token and also serves as the
					// separator, so the attribute gets an empty value and no separator is read.
					if (value == null || value.Equals(","))
					{
						names.Add(name.ToUpper(System.Globalization.CultureInfo.InvariantCulture));
						values.Add(System.String.Empty);
					}
					else
					{
						names.Add(name.ToUpper(System.Globalization.CultureInfo.InvariantCulture));
						values.Add(value);
						string separator = ReadDnToken(text);
						if (separator == null && text.GetLength() == 0)
						{
							break;
						}
						if (!separator.Equals(","))
						{
							return distinguishedName;
						}
					}
				}
				// Alias names are unified: S becomes ST, EMAIL and EMAILADDRESS become E, and
				// TITLE becomes T.
				for (int i = 0; i < names.Count; i++)
				{
					if (((string)names[i]).Equals("S"))
					{
						names.SetAt("ST", i);
					}
					if (((string)names[i]).Equals("EMAIL"))
					{
						names.SetAt("E", i);
					}
					if (((string)names[i]).Equals("EMAILADDRESS"))
					{
						names.SetAt("E", i);
					}
					if (((string)names[i]).Equals("TITLE"))
					{
						names.SetAt("T", i);
					}
					// A value starting with '#' is hex-encoded DER; it is decoded and replaced by
					// its string content.
					if (((string)values[i]).StartsWith("#", System.StringComparison.Ordinal))
					{
						string decoded = StringUtil.SubstringFrom((string)values[i], 1);
						Asn1Element2 element = new Asn1Element2();
						element.SetCheckTag(false);
						element.DecodeComplete(StringUtil.HexToBytes(decoded));
						decoded = DecodeAsn1String(element);
						values.SetAt(decoded, i);
					}
				}
				// A bubble sort orders pairs by name, then by value, both ordinal, so the same
				// attributes given in a different order normalize alike.
				for (int i = 0; i < names.Count; i++)
				{
					for (int j = names.Count - 1; j > i; j--)
					{
						string previousName = (string)names[j - 1];
						string currentName = (string)names[j];
						string previousValue = (string)values[j - 1];
						string currentValue = (string)values[j];
						if (string.Compare(previousName, currentName, System.StringComparison.Ordinal) > 0 || string.Compare(previousName, currentName, System.StringComparison.Ordinal) == 0 && string.Compare(previousValue, currentValue, System.StringComparison.Ordinal) > 0)
						{
							names.SetAt(currentName, j - 1);
							values.SetAt(currentValue, j - 1);
							names.SetAt(previousName, j);
							values.SetAt(previousValue, j);
						}
					}
				}
				// Pairs are joined with "," and no spaces: "o=Acme, CN=Bob" becomes
				// "CN=Bob,O=Acme".
				for (int i = 0; i < names.Count; i++)
				{
					if (result.Length > 0)
					{
						result += ",";
					}
					result = result + names[i] + "=" + values[i];
				}

			}
			catch (System.Exception)
			{
				result = distinguishedName;
			}
			return result;
		}

		/// <summary>
		/// Tries a plain ordinal substring match first, and only then compares the normalized
		/// forms.
		/// </summary>
		public static bool DnContains(string part,string distinguishedName)
		{
			if (distinguishedName.IndexOf(part, System.StringComparison.Ordinal) >= 0)
			{
				return true;
			}
			part = NormalizeDistinguishedName(part);
			distinguishedName = NormalizeDistinguishedName(distinguishedName);
			return distinguishedName.IndexOf(part, System.StringComparison.Ordinal) >= 0;
		}

		/// <summary>
		/// Exact equality short-circuits; otherwise both names are normalized and compared
		/// ordinally.
		/// </summary>
		public static bool DnEquals(string first,string second)
		{
			if (first.Equals(second))
			{
				return true;
			}
			first = NormalizeDistinguishedName(first);
			second = NormalizeDistinguishedName(second);
			return first.Equals(second);
		}

		/// <summary>
		/// Returns TlsConstants.ErrorCodeNone when allowedAlgorithms is null or empty, or when
		/// CheckCertificateAlgorithms accepts the certificate's hash and key pair. Otherwise it
		/// returns 280 with a message in errorMessage[0], so the caller must pass an array with at
		/// least one slot.
		/// </summary>
		public static uint ValidateSignatureAlgorithm(
			string allowedAlgorithms,
			Certificate2 certificate,
			string[] errorMessage)
		{
			if (StringUtil.IsNullOrEmpty(allowedAlgorithms))
			{
				return TlsConstants.ErrorCodeNone;
			}
			// The name from GetPublicKeyHash is trimmed and matched case-insensitively against the
			// names below, each of which maps to a hash and key-type pair.
			string algorithmName = certificate.GetPublicKeyHash().Trim();
			var supported = true;
			if (StringUtil.EqualsIgnoreCase(algorithmName, "sha1RSA"))
			{
				supported = CheckCertificateAlgorithms(allowedAlgorithms, "sha1", "rsa");
			}
			else if (StringUtil.EqualsIgnoreCase(algorithmName, "DATA_STRUCTURE"))
			{
				supported = CheckCertificateAlgorithms(allowedAlgorithms, "sha1", "dsa");
			}
			else if (StringUtil.EqualsIgnoreCase(algorithmName, "dsa-with-sha256"))
			{
				supported = CheckCertificateAlgorithms(allowedAlgorithms, "sha256", "dsa");
			}
			else if (StringUtil.EqualsIgnoreCase(algorithmName, "RSA_MD5"))
			{
				supported = CheckCertificateAlgorithms(allowedAlgorithms, "md5", "rsa");
			}
			else if (StringUtil.EqualsIgnoreCase(algorithmName, "RSA_MD5RSA"))
			{
				supported = CheckCertificateAlgorithms(allowedAlgorithms, "md5", "rsa");
			}
			else if (StringUtil.EqualsIgnoreCase(algorithmName, "RSA_SHA1RSA"))
			{
				supported = CheckCertificateAlgorithms(allowedAlgorithms, "sha1", "rsa");
			}
			else if (StringUtil.EqualsIgnoreCase(algorithmName, "RSA_SHA256RSA"))
			{
				supported = CheckCertificateAlgorithms(allowedAlgorithms, "sha256", "rsa");
			}
			else if (StringUtil.EqualsIgnoreCase(algorithmName, "RSA_SHA384RSA"))
			{
				supported = CheckCertificateAlgorithms(allowedAlgorithms, "sha384", "rsa");
			}
			else if (StringUtil.EqualsIgnoreCase(algorithmName, "RSA_SHA512RSA"))
			{
				supported = CheckCertificateAlgorithms(allowedAlgorithms, "sha512", "rsa");
			}
			else if (StringUtil.EqualsIgnoreCase(algorithmName, "RSA_SHA224RSA"))
			{
				supported = CheckCertificateAlgorithms(allowedAlgorithms, "sha224", "rsa");
			}
			else if (StringUtil.EqualsIgnoreCase(algorithmName, "ECDSA_SHA1"))
			{
				supported = CheckCertificateAlgorithms(allowedAlgorithms, "sha1", "ecdsa");
			}
			else if (StringUtil.EqualsIgnoreCase(algorithmName, "ECDSA_SHA224"))
			{
				supported = CheckCertificateAlgorithms(allowedAlgorithms, "sha224", "ecdsa");
			}
			else if (StringUtil.EqualsIgnoreCase(algorithmName, "ECDSA_SHA256"))
			{
				supported = CheckCertificateAlgorithms(allowedAlgorithms, "sha256", "ecdsa");
			}
			else if (StringUtil.EqualsIgnoreCase(algorithmName, "ECDSA_SHA384"))
			{
				supported = CheckCertificateAlgorithms(allowedAlgorithms, "sha384", "ecdsa");
			}
			else if (StringUtil.EqualsIgnoreCase(algorithmName, "ECDSA_SHA512"))
			{
				supported = CheckCertificateAlgorithms(allowedAlgorithms, "sha512", "ecdsa");
			}
			else
			{
				// A name not in the table is rejected even when allowedAlgorithms might have
				// listed it.
				errorMessage[0] = "Unrecognized server certificate signature algorithm (" + algorithmName + ").";
				return 280u;
			}
			if (!supported)
			{
				errorMessage[0] = "Unsupported certificate signature algorithm (" + algorithmName + "). Supported signature algorithms: " + allowedAlgorithms;
				return 280u;
			}

			return TlsConstants.ErrorCodeNone;
		}
	}
}

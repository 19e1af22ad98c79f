/*
 * Loads a PKCS#12 store from inline bytes or from a file, decrypts its password-protected parts,
 * and serves certificates and private keys from it. WriteSection keeps the password in SourceName,
 * then walks the PFX content infos down to safe bags, filling the inherited Certificates list and
 * the private keyEntries list; later lookups read only those lists. Key lookups go through
 * FindKeyEntry by local key id, and GetName, GetCount and GetLeaf decrypt shrouded keys on demand
 * with the stored password. keyAlgorithmOid is shared state overwritten by ExportPrivateKeyInfo,
 * GetCount and GetLeaf, so GetName reads it right after its own export call.
 */
using System;
using App.Core;

namespace PdfSigning
{

	internal class Pkcs12KeyStore : CertificateStoreBase
	{
		/// <summary>
		/// When set, a key lookup that finds no exact local key id returns the first key loaded
		/// instead of nothing.
		/// </summary>
		public bool AllowFirstKeyFallback;
		/// <summary>
		/// Algorithm OID of the key most recently decoded; each decoding method overwrites it
		/// before branching on it.
		/// </summary>
		private string keyAlgorithmOid = "";
		/// <summary>
		/// KeyEntry items in bag order, one per shrouded or plain key bag.
		/// </summary>
		private ObjectList keyEntries = new ObjectList();

		protected internal Pkcs12KeyStore() : base()
		{
		}

		protected internal Pkcs12KeyStore(bool allowFirstKeyFallback) : base()
		{
			AllowFirstKeyFallback = allowFirstKeyFallback;
		}

		/// <summary>
		/// Provider type 2 means data holds a file path as Latin-1 text, and RawData keeps that
		/// path for AddSignature. A null or empty file read returns without loading anything, and
		/// so does empty inline data. Input that doesn't look binary goes through
		/// StringUtil.DecodeData(1, ...) before parsing.
		/// </summary>
		public override void WriteSection(int providerType, byte[] data, string password)
		{
			SourceName = password;
			RawData = StringUtil._ecb(data);
			ProviderType = providerType;
			if (providerType == 2)
			{
				byte[] fileBytes = CertificateBuilder.ReadFileBytes(StringUtil.Latin1Text(data));
				if (fileBytes == null || fileBytes.Length == 0)
				{
					return;
				}
				data = fileBytes;
			}
			else
			{
				if (data.Length == 0)
				{
					return;
				}
			}
			if (!StringUtil.LooksBinary(data))
			{
				data = StringUtil.DecodeData(1, data);
			}
			try
			{
				ParsePfx(data);
			}
			catch (PdfException ex)
			{
				// Errors coded ErrorUnknown, such as the FIPS refusal of PBES1, pass through
				// unchanged. Every other PdfException is wrapped in the generic format-or-password
				// message. Exceptions of other types are not caught here.
				if (ex.GetCode() == ErrorUnknown)
				{
					throw ex;
				}
				throw new PdfException(ex, "Cannot open certificate store: Invalid format or the specified password is not correct.");
			}
		}

		private void ParsePfx(byte[] pfxBytes)
		{
			PfxDocument pfx = new PfxDocument();
			pfx.DecodeComplete(pfxBytes);
			ContentInfoSequence contents = new ContentInfoSequence();
			// Content infos are read only when the authenticated safe arrives as an indefinite
			// octet stream; otherwise the list stays empty and nothing is loaded.
			if (pfx.contentInfo.ExplicitContent.Inner is IndefiniteOctetStream)
			{
				Asn1Reader reader = new Asn1Reader(((IndefiniteOctetStream)pfx.contentInfo.ExplicitContent.Inner).Content);
				contents.ReadContentInfos(reader);
			}
			for (int i = 0; i < contents.Items.Count; i++)
			{
				ContentInfo info = (ContentInfo)contents.Items[i];
				// Plain data content is parsed directly, encrypted content is decrypted with the
				// store password first, and an item with neither is skipped.
				if (info.RawContent != null)
				{
					ParseSafeContents(info.RawContent);
				}
				else
				{
					if (info.DigestedDataValue != null)
					{
						VersionedContentInfo encrypted = info.DigestedDataValue;
						byte[] decrypted = DecryptData(encrypted.Content.Values.ToByteArray(), encrypted.Content.Parameters);
						ParseSafeContents(decrypted);
					}
				}
			}
		}
		private void ParseSafeContents(byte[] data)
		{
			SafeBagList bags = new SafeBagList();
			bags.DecodeComplete(data);
			for (int i = 0; i < bags.ChildCount(); i++)
			{
				SafeBag bag = (SafeBag)bags.GetChild(i);
				// Only certificate bags of type x509Certificate are kept. Shrouded key bags and
				// plain key bags go to keyEntries, and every other bag type is ignored.
				if (bag.bagValue.Inner is SafeBagAttribute)
				{
					SafeBagAttribute certBag = (SafeBagAttribute)bag.bagValue.Inner;
					if (certBag.certBagId.ObjectId.Equals("1.2.840.113549.1.9.22.1"))
					{
						CertificateChoice3 certificate = new CertificateChoice3();
						certificate.DecodeComplete(((CertificateBag)certBag.certValue.Inner).Content);
						CertificateEntry entry = new CertificateEntry();
						// The localKeyId attribute fills SubjectName here, and AddContext later
						// passes that value to Exists to pair a certificate with a key.
						entry.SubjectName = FindBagAttribute(bag.bagAttributes.children, "1.2.840.113549.1.9.21");
						entry.FriendlyName = FindBagAttribute(bag.bagAttributes.children, "1.2.840.113549.1.9.20");
						entry.Certificate = certificate;
						Certificates.Add(entry);
					}
				}
				else
				{
					if (bag.bagValue.Inner is global::EncryptedContent)
					{
						KeyEntry keyEntry = new KeyEntry();
						keyEntry.LocalKeyId = FindBagAttribute(bag.bagAttributes.children, "1.2.840.113549.1.9.21");
						keyEntry.FriendlyName = FindBagAttribute(bag.bagAttributes.children, "1.2.840.113549.1.9.20");
						keyEntry.shroudedKey = (global::EncryptedContent)bag.bagValue.Inner;
						keyEntries.Add(keyEntry);
					}
					else
					{
						if (bag.bagValue.Inner is KeyBag)
						{
							KeyEntry keyBagEntry = new KeyEntry();
							keyBagEntry.LocalKeyId = FindBagAttribute(bag.bagAttributes.children, "1.2.840.113549.1.9.21");
							keyBagEntry.FriendlyName = FindBagAttribute(bag.bagAttributes.children, "1.2.840.113549.1.9.20");
							keyBagEntry.keyBag = (KeyBag)bag.bagValue.Inner;
							keyEntries.Add(keyBagEntry);
						}
					}
				}
			}
		}
		/// <summary>
		/// Returns the first value of the first attribute that has the given OID and the expected
		/// tag, or an empty string when there is none. A localKeyId must be an OCTET STRING (tag 4)
		/// and is turned into decimal text through BytesToInt. A friendlyName must be a BMPString
		/// (tag 30) and is decoded as UTF-16BE. An attribute with the right OID but another tag is
		/// passed over, and the scan continues.
		/// </summary>
		private string FindBagAttribute(ObjectList attributes, string oid)
		{
			for (int i = 0; i < attributes.Count; i++)
			{
				global::Attribute attribute = (global::Attribute)attributes[i];
				if (attribute.Type.ObjectId.Equals(oid))
				{
					Asn1Element2 value = attribute.Values.GetChild(0);
					byte[] content = value.Content;
					if (oid.Equals("1.2.840.113549.1.9.21") && value.ExpectedTag == 4)
					{
						return StringUtil.BytesToInt(content, 0, content.Length).ToString() ?? "";
					}
					if (oid.Equals("1.2.840.113549.1.9.20") && value.ExpectedTag == 30)
					{
						string name = StringUtil.DecodeString(content, "UTF-16BE");
						// Strips trailing NUL characters, so "Key\0\0" becomes "Key"; the loop
						// body is empty because the work is done in its update clause.
						for (; name.Length > 0 && name[name.Length - 1] == 0; name = StringUtil.SubstringRange(name, 0, name.Length - 1))
						{
						}
						return name;
					}
				}
			}
			return "";
		}

		/// <summary>
		/// Every certificate is checked and a later match replaces an earlier one, so "*" yields
		/// the last certificate. A subject matches when its normalized form occurs inside the
		/// certificate's normalized subject name, and an exact raw-byte match also selects the
		/// entry. Returns the public key text of the chosen certificate, or an empty string when
		/// nothing matches.
		/// </summary>
		public override string GetText(string subject, byte[] rawCertificate)
		{
			CertificateEntry found = null;
			for (int i = 0; i < Certificates.Count; i++)
			{
				CertificateEntry entry = (CertificateEntry)Certificates[i];
				if (subject.Equals("*"))
				{
					found = entry;
				}
				else
				{
					if (CertificateBuilder.NormalizeDistinguishedName(CertificateStoreBase.GetSubjectName(entry.Certificate)).IndexOf(CertificateBuilder.NormalizeDistinguishedName(subject), StringComparison.Ordinal) > -1)
					{
						found = entry;
					}
				}
				if (StringUtil.BytesMatch(rawCertificate, GetRawBytes(entry.Certificate)))
				{
					found = entry;
				}
			}
			if (found == null)
			{
				return "";
			}
			return CertificateStoreBase.GetPublicKeyBytes(found.Certificate);
		}

		/// <summary>
		/// Handles the two spellings of an empty PKCS#12 password around DecryptWithAlgorithm. With
		/// "" or "\0", a first failure is swallowed. If the result is then missing or not a
		/// complete DER encoding, the other spelling is tried, and the retry is kept only when it
		/// decodes completely; for example, a failure with "" leads to a retry with "\0". Any other
		/// password rethrows the first error. The result can be null when both attempts fail.
		/// </summary>
		private byte[] DecryptData(byte[] data, AlgorithmIdentifier algorithm)
		{
			byte[] result = null;
			try
			{
				result = DecryptWithAlgorithm(data, algorithm);
			}
			catch (Exception ex)
			{
				if (!SourceName.Equals("") && !SourceName.Equals("\0"))
				{
					throw ex;
				}
			}
			if (SourceName.Equals("") || SourceName.Equals("\0"))
			{
				if (result == null || !DerStream.IsCompleteEncoding(result))
				{
					string savedPassword = SourceName;
					try
					{
						SourceName = SourceName.Equals("") ? "\0" : "";
						byte[] retry = DecryptWithAlgorithm(data, algorithm);
						if (DerStream.IsCompleteEncoding(retry))
						{
							result = retry;
						}
					}
					catch (Exception)
					{
					}
					finally
					{
						// SourceName is the password that DecryptWithAlgorithm reads, so it must
						// be restored even when the retry throws.
						SourceName = savedPassword;
					}
				}
			}
			return result;
		}
		private byte[] DecryptWithAlgorithm(byte[] data, AlgorithmIdentifier algorithm)
		{
			string oid = algorithm.AlgorithmOid;
			// PBES2: salt, iteration count, PRF and cipher come from the parameters, and the IV is
			// the cipher parameter read as a DER octet string. Only HMAC-SHA256 as the PRF and
			// AES-256-CBC, AES-128-CBC or DES-EDE3-CBC as the cipher are accepted. Any other
			// choice raises 271 outside the try below, so DecryptData and WriteSection decide how
			// it surfaces.
			if (oid.Equals("1.2.840.113549.1.5.13"))
			{
				Pbkdf2AlgorithmIdentifier pbes2 = (Pbkdf2AlgorithmIdentifier)algorithm.ParsedParameters;
				byte[] salt = pbes2.Parameters.Salt;
				int iterations = pbes2.Parameters.IterationCount;
				string prf = pbes2.Parameters.PrfAlgorithm.AlgorithmOid;
				string cipher = pbes2.Trailer.AlgorithmOid;
				DerStream ivStream = new DerStream(pbes2.Trailer.Parameters);
				byte[] iv = ivStream.ReadBytes();
				if (prf.Equals("1.2.840.113549.2.9"))
				{
					prf = "hmacsha256";
				}
				else
				{
					throw new PdfException(271, "Cannot open certificate store: The specified hash algorithm is not supported for PBES2, oid=" + prf);
				}
				if (cipher.Equals("2.16.840.1.101.3.4.1.42"))
				{
					cipher = "AES-256-CBC";
				}
				else
				{
					if (cipher.Equals("2.16.840.1.101.3.4.1.2"))
					{
						cipher = "AES-128-CBC";
					}
					else
					{
						if (cipher.Equals("1.2.840.113549.3.7"))
						{
							cipher = "DES-EDE3-CBC";
						}
						else
						{
							throw new PdfException(271, "Cannot open certificate store: The specified encryption algorithm is not supported for PBES2, oid=" + cipher);
						}
					}
				}
				return CertificateBuilder.EncryptWithPassword(data, SourceName, cipher, salt, false, prf, iterations, iv);
			}
			// PBES1 schemes are refused in FIPS mode with ErrorUnknown, which WriteSection
			// rethrows unchanged rather than wrapping.
			if (SecurityProviderBase.UseFipsCompliantApi)
			{
				throw new PdfException(ErrorUnknown, "PBES1 algorithm " + oid + " is not supported in FIPS mode.");
			}
			// Key length per PKCS#12 PBE OID, in order: 128-bit RC4, 40-bit RC4, 3-key triple DES
			// (192), 2-key triple DES (128), 128-bit RC2 and 40-bit RC2. An unknown OID leaves 0
			// and ends in empty bytes below.
			int keyBits = 0;
			if (oid.Equals("1.2.840.113549.1.12.1.1"))
			{
				keyBits = 128;
			}
			else
			{
				if (oid.Equals("1.2.840.113549.1.12.1.2"))
				{
					keyBits = 40;
				}
				else
				{
					if (oid.Equals("1.2.840.113549.1.12.1.3"))
					{
						keyBits = 192;
					}
					else
					{
						if (oid.Equals("1.2.840.113549.1.12.1.4"))
						{
							keyBits = 128;
						}
						else
						{
							if (oid.Equals("1.2.840.113549.1.12.1.5"))
							{
								keyBits = 128;
							}
							else
							{
								if (oid.Equals("1.2.840.113549.1.12.1.6"))
								{
									keyBits = 40;
								}
							}
						}
					}
				}
			}
			SaltAndIterations pbeParams = (SaltAndIterations)algorithm.ParsedParameters;
			// PKCS#12 key derivation over SHA-1 with the store password yields keyBits/8 bytes of
			// key, so 192 gives 24 and 40 gives 5, plus an 8-byte IV.
			Pkcs12KeyDerivation derivation = new Pkcs12KeyDerivation();
			derivation.SetSalt(pbeParams.Salt);
			derivation.SetHashName("SHA1");
			derivation.SetPassword(SourceName);
			try
			{
				byte[] key = derivation.DeriveKey(pbeParams.IterationCount, keyBits / 8);
				byte[] iv = derivation.DeriveIV(pbeParams.IterationCount, 8);
				CryptoEngine engine = new CryptoEngine();
				string cipherName = "";
				if (oid.Equals("1.2.840.113549.1.12.1.1") || oid.Equals("1.2.840.113549.1.12.1.2"))
				{
					cipherName = "rc4";
				}
				else
				{
					if (oid.Equals("1.2.840.113549.1.12.1.3") || oid.Equals("1.2.840.113549.1.12.1.4"))
					{
						cipherName = "tripledes";
					}
					else
					{
						if (oid.Equals("1.2.840.113549.1.12.1.5") || oid.Equals("1.2.840.113549.1.12.1.6"))
						{
							cipherName = "rc2";
						}
						else
						{
							return SecurityProviderBase.EmptyBytes;
						}
					}
				}
				engine.InitializeSymmetric(cipherName, key, iv, true, System.Security.Cryptography.CipherMode.CBC, System.Security.Cryptography.PaddingMode.PKCS7);
				return engine.DecryptBlocks(data, 0, data.Length, true);
			}
			catch (Exception ex)
			{
				// ErrorUnknown passes through; any other failure during derivation or decryption
				// becomes 271 with the wrong-password message.
				if (ex is PdfException && ((PdfException)ex).GetCode() == ErrorUnknown)
				{
					throw (PdfException)ex;
				}
				throw new PdfException(ex, 271, "Cannot open certificate store: The specified password is not correct.");
			}
		}

		public override void RemoveNode(string name)
		{
			throw new PdfException(ErrorPlatformUnavailable, "Not implemented.");
		}
		/// <summary>
		/// Tries an exact LocalKeyId match first. With AllowFirstKeyFallback set and at least one
		/// key loaded, the first key stands in for any unmatched id, so Exists is then true for
		/// every id. Returns null otherwise.
		/// </summary>
		private KeyEntry FindKeyEntry(string localKeyId)
		{
			for (int i = 0; i < keyEntries.Count; i++)
			{
				KeyEntry entry = (KeyEntry)keyEntries[i];
				if (entry.LocalKeyId.Equals(localKeyId))
				{
					return entry;
				}
			}
			if (AllowFirstKeyFallback && keyEntries.Count > 0)
			{
				return (KeyEntry)keyEntries[0];
			}
			return null;
		}
		/// <summary>
		/// Exports the shrouded key as PEM "PRIVATE KEY" text. Returns an empty string for
		/// algorithms other than RSA, DSA, EC, Ed25519 and Ed448, and reports any failure,
		/// including a missing entry, as 289.
		/// </summary>
		public override string GetName(string localKeyId)
		{
			KeyEntry entry = FindKeyEntry(localKeyId);
			if (entry == null)
			{
				throw new PdfException(289, "Unable to parse private key");
			}
			try
			{
				byte[] keyInfo = ExportPrivateKeyInfo(entry.shroudedKey.GetEncodedBytes());
				// keyAlgorithmOid was set by the ExportPrivateKeyInfo call just above.
				if (keyAlgorithmOid.Equals("1.2.840.113549.1.1.1") || keyAlgorithmOid.Equals("1.2.840.10040.4.1") || keyAlgorithmOid.Equals("1.2.840.10045.2.1") || keyAlgorithmOid.Equals("1.3.101.112") || keyAlgorithmOid.Equals("1.3.101.113"))
				{
					return StringUtil.ToLatin1Text(StringUtil.ToPem(keyInfo, "PRIVATE KEY"));
				}
				else
				{
					return "";
				}
			}
			catch (Exception)
			{
				throw new PdfException(289, "Unable to parse private key");
			}
		}
		/// <summary>
		/// Decrypts and decodes a PKCS#8 private key info, records its algorithm OID, and
		/// re-encodes it per algorithm. RSA is rebuilt with version 0 and only the algorithm OID,
		/// so any algorithm parameters are dropped. DSA and EC keep the whole algorithm identifier
		/// with its parameters. Returns null for other algorithms.
		/// </summary>
		private byte[] ExportPrivateKeyInfo(byte[] encrypted)
		{
			byte[] decrypted = null;
			if (encrypted != null)
			{
				decrypted = DecryptEncryptedContent(encrypted);
			}
			SignatureBlock keyInfo = new SignatureBlock();
			keyInfo.DecodeComplete(decrypted);
			keyAlgorithmOid = keyInfo.Body.algorithmId.ObjectId;
			if (keyAlgorithmOid.Equals("1.2.840.113549.1.1.1"))
			{
				byte[] rsaKey = StringUtil._ecb(keyInfo.Footer.Content);
				keyInfo = new SignatureBlock();
				keyInfo.Algorithm.Value = 0;
				keyInfo.Body.algorithmId.ObjectId = keyAlgorithmOid;
				keyInfo.Footer.Content = rsaKey;
				return StringUtil._ecb(keyInfo.GetEncodedBytes());
			}
			if (keyAlgorithmOid.Equals("1.2.840.10040.4.1"))
			{
				byte[] dsaKey = StringUtil._ecb(keyInfo.Footer.Content);
				return StringUtil._ecb(new SignatureBlock
				{
					Algorithm = { Value = 0 },
					Body = keyInfo.Body,
					Footer = { Content = dsaKey }
				}.GetEncodedBytes());
			}
			if (keyAlgorithmOid.Equals("1.2.840.10045.2.1"))
			{
				byte[] ecKey = StringUtil._ecb(keyInfo.Footer.Content);
				return StringUtil._ecb(new SignatureBlock
				{
					Algorithm = { Value = 0 },
					Body = keyInfo.Body,
					Footer = { Content = ecKey }
				}.GetEncodedBytes());
			}
			// Ed25519 and Ed448 are written as version 1 with a public key. If the source carries
			// no public key, one is computed from the private key, which is the octet string
			// inside the key field, and stored under context tag [1] (129).
			if (keyAlgorithmOid.Equals("1.3.101.112") || keyAlgorithmOid.Equals("1.3.101.113"))
			{
				byte[] edKey = StringUtil._ecb(keyInfo.Footer.Content);
				SignatureBlock result = new SignatureBlock
				{
					Algorithm = { Value = 1 },
					Body = keyInfo.Body,
					Footer = { Content = edKey }
				};
				if (keyInfo.Signature == null || keyInfo.Signature.Length == 0)
				{
					EccCurveParams curve = new EccCurveParams();
					curve.SetCurveOid(keyInfo.Body.algorithmId.ObjectId);
					DerStream keyStream = new DerStream(edKey);
					curve.PrivateKey = keyStream.ReadBytes();
					curve.ComputePublicKey();
					DerStream publicKeyStream = new DerStream();
					publicKeyStream.WriteTaggedBytes(curve.PublicKey, 129);
					keyInfo.Signature = publicKeyStream.GetEncodedBytes();
				}
				result.Signature = keyInfo.Signature;
				return StringUtil._ecb(result.GetEncodedBytes());
			}
			return null;
		}
		/// <summary>
		/// Parses the encrypted private key info and decrypts its data through DecryptData, so the
		/// empty-password retry applies here too.
		/// </summary>
		private byte[] DecryptEncryptedContent(byte[] data)
		{
			EncryptedContent content = new EncryptedContent();
			content.ReadEncrypted(new Asn1Reader(data));
			return DecryptData(content.Data, content.Algorithm);
		}
		public override bool Exists(string localKeyId)
		{
			return FindKeyEntry(localKeyId) != null;
		}
		/// <summary>
		/// Friendly name of the key FindKeyEntry returns, or an empty string when it returns none.
		/// </summary>
		public override string GetValue(string localKeyId)
		{
			KeyEntry entry = FindKeyEntry(localKeyId);
			if (entry != null)
			{
				return entry.FriendlyName;
			}
			else
			{
				return "";
			}
		}
		/// <summary>
		/// Reads only the first key bag, decrypting a shrouded one, and returns 1 for RSA, 2 for
		/// DSA, 3 for EC, 4 for Edwards keys and -1 when there is no key or the algorithm is unknown.
		/// </summary>
		public override int GetCount()
		{
			if (keyEntries.Count > 0)
			{
				global::EncryptedContent encrypted = ((KeyEntry)keyEntries[0]).shroudedKey;
				SignatureBlock keyInfo = ((KeyEntry)keyEntries[0]).keyBag;
				// A shrouded key is decrypted and decoded, while a plain key bag is used as it is;
				// either way keyAlgorithmOid is overwritten.
				if (encrypted != null)
				{
					byte[] decrypted = DecryptEncryptedContent(encrypted.GetEncodedBytes());
					keyInfo = new SignatureBlock();
					keyInfo.DecodeComplete(decrypted);
				}
				keyAlgorithmOid = keyInfo.Body.algorithmId.ObjectId;
				if (keyAlgorithmOid.Equals("1.2.840.113549.1.1.1"))
				{
					return 1;
				}
				if (keyAlgorithmOid.Equals("1.2.840.10040.4.1"))
				{
					return 2;
				}
				if (keyAlgorithmOid.Equals("1.2.840.10045.2.1"))
				{
					return 3;
				}
				if (keyAlgorithmOid.Equals("1.3.101.112") || keyAlgorithmOid.Equals("1.3.101.113"))
				{
					return 4;
				}
			}
			return -1;
		}

		/// <summary>
		/// Builds a usable private key from a plain or shrouded bag. Curve keys are imported from
		/// the encoded key info of either bag. Returns null for an unknown algorithm, and any error
		/// becomes 289.
		/// </summary>
		public override AsymmetricKey GetLeaf(string localKeyId)
		{
			KeyEntry entry = FindKeyEntry(localKeyId);
			if (entry == null)
			{
				throw new PdfException(289, "Unable to parse private key");
			}
			try
			{
				byte[] keyBytes = null;
				SignatureBlock keyInfo = null;
				// keyBytes holds the encoded key info in both cases, because the EC and Edwards
				// branches import from bytes rather than from the decoded object.
				if (entry.shroudedKey != null)
				{
					keyBytes = DecryptEncryptedContent(entry.shroudedKey.GetEncodedBytes());
				}
				else
				{
					if (entry.keyBag != null)
					{
						keyInfo = entry.keyBag;
						keyBytes = keyInfo.GetEncodedBytes();
					}
				}
				if (keyInfo == null)
				{
					keyInfo = new SignatureBlock();
					keyInfo.DecodeComplete(keyBytes);
				}
				keyAlgorithmOid = keyInfo.Body.algorithmId.ObjectId;
				// RSA is built from the eight CRT fields of the inner key, each read as a positive
				// number (sign 1).
				if (keyAlgorithmOid.Equals("1.2.840.113549.1.1.1"))
				{
					PrivateKeyInfoBuilder rsaKey = new PrivateKeyInfoBuilder();
					rsaKey.DecodeComplete(keyInfo.Footer.Content);
					BigNumber modulus = new BigNumber(1, rsaKey.modulus.Content);
					BigNumber publicExponent = new BigNumber(1, rsaKey.publicExponent.Content);
					BigNumber privateExponent = new BigNumber(1, rsaKey.privateExponent.Content);
					BigNumber prime1 = new BigNumber(1, rsaKey.prime1.Content);
					BigNumber prime2 = new BigNumber(1, rsaKey.prime2.Content);
					BigNumber exponent1 = new BigNumber(1, rsaKey.exponent1.Content);
					BigNumber exponent2 = new BigNumber(1, rsaKey.exponent2.Content);
					BigNumber coefficient = new BigNumber(1, rsaKey.coefficient.Content);
					KeyParameters rsaParameters = new RsaPrivateCrtKeySpec(modulus, publicExponent, privateExponent, prime1, prime2, exponent1, exponent2, coefficient);
					return CertificateBuilder.GetHashAlgorithmInstance("RSA").CreateKey(rsaParameters);
				}
				else
				{
					// DSA takes p, q and g from the algorithm parameters and the private value x
					// from the key field.
					if (keyAlgorithmOid.Equals("1.2.840.10040.4.1"))
					{
						DerReaderHelper dsaParams = new DerReaderHelper();
						dsaParams.DecodeComplete(keyInfo.Body.parameters.GetEncodedBytes());
						DsaPrivateKeyAsn dsaKey = new DsaPrivateKeyAsn();
						dsaKey.DecodeComplete(keyInfo.Footer.Content);
						BigNumber x = new BigNumber(1, dsaKey.Content);
						BigNumber p = new BigNumber(1, dsaParams.DomainPrime.Content);
						BigNumber q = new BigNumber(1, dsaParams.DomainSubPrime.Content);
						BigNumber g = new BigNumber(1, dsaParams.DomainGenerator.Content);
						KeyParameters dsaParameters = new DsaPrivateKeySpec(x, p, q, g);
						return CertificateBuilder.GetHashAlgorithmInstance("DSA").CreateKey(dsaParameters);
					}
					else
					{
						if (keyAlgorithmOid.Equals("1.2.840.10045.2.1"))
						{
							KeyStoreEntry ecRecord = new KeyStoreEntry();
							CertificateBuilder.ImportKeyBytes(ecRecord, 3, keyBytes);
							return CertificateBuilder.BuildKeyRecord(ecRecord, SubjectFilter).GetPrivateKey();
						}
						else
						{
							if (keyAlgorithmOid.Equals("1.3.101.112") || keyAlgorithmOid.Equals("1.3.101.113"))
							{
								KeyStoreEntry edRecord = new KeyStoreEntry();
								CertificateBuilder.ImportKeyBytes(edRecord, 4, keyBytes);
								return CertificateBuilder.BuildKeyRecord(edRecord, SubjectFilter).GetPrivateKey();
							}
							else
							{
								// X25519 and X448 are imported with the same key type 4 as the
								// Edwards keys; GetCount and GetName don't recognize these OIDs.
								if (keyAlgorithmOid.Equals("1.3.101.110") || keyAlgorithmOid.Equals("1.3.101.111"))
								{
									KeyStoreEntry xRecord = new KeyStoreEntry();
									CertificateBuilder.ImportKeyBytes(xRecord, 4, keyBytes);
									return CertificateBuilder.BuildKeyRecord(xRecord, SubjectFilter).GetPrivateKey();
								}
								else
								{
									return null;
								}
							}
						}
					}
				}
			}
			catch (Exception)
			{
				throw new PdfException(289, "Unable to parse private key");
			}
		}
		/// <summary>
		/// Reports every certificate as PEM with its subject, issuer and serial. It also flags
		/// whether a key exists for the entry's SubjectName, which holds the bag's local key id.
		/// With AllowFirstKeyFallback set, the flag is true for all certificates whenever any key
		/// is loaded.
		/// </summary>
		public override void AddContext(CertificateManager manager)
		{
			for (int i = 0; i < Certificates.Count; i++)
			{
				CertificateChoice3 certificate = ((CertificateEntry)Certificates[i]).Certificate;
				manager.ReportCertList(
					StringUtil.ToPem(GetRawBytes(certificate), "CERTIFICATE"),
					CertificateStoreBase.GetSubjectName(certificate),
					GetIssuerName(certificate),
					GetSerialNumber(certificate),
					Exists(((CertificateEntry)Certificates[i]).SubjectName)
				);
			}
		}
		/// <summary>
		/// Uses the same matching as GetText, with the last match winning, but
		/// CertificateBuilder.SortItemsByKey is applied to Certificates first, so the winner
		/// depends on that order. Returns the key object of the match, or null.
		/// </summary>
		public override IPublicKeyInfo GetDatum(string subject, byte[] rawCertificate)
		{
			CertificateEntry found = null;
			CertificateBuilder.SortItemsByKey(Certificates);
			for (int i = 0; i < Certificates.Count; i++)
			{
				CertificateEntry entry = (CertificateEntry)Certificates[i];
				if (subject.Equals("*"))
				{
					found = entry;
				}
				else
				{
					if (CertificateBuilder.NormalizeDistinguishedName(CertificateStoreBase.GetSubjectName(entry.Certificate)).IndexOf(CertificateBuilder.NormalizeDistinguishedName(subject), StringComparison.Ordinal) > -1)
					{
						found = entry;
					}
				}
				if (StringUtil.BytesMatch(rawCertificate, GetRawBytes(entry.Certificate)))
				{
					found = entry;
				}
			}
			if (found == null)
			{
				return null;
			}
			return GetKeyObject(found.Certificate);
		}

		/// <summary>
		/// Creates a fresh store with CertificateBuilder.CreateKeyBytes, protected by the current
		/// password. For provider type 2 the bytes go to the file whose path WriteSection kept in
		/// RawData; otherwise they replace RawData. The loaded lists are not re-read, and any error
		/// becomes 291 carrying the original message.
		/// </summary>
		public override void AddSignature(string subject, int keyType, int keySize, int validity, Certificate2 issuer, CertificateInfo info, ObjectList items, string label, int serial, string option1, string option2, string option3, string option4)
		{
			try
			{
				byte[] storeBytes = CertificateBuilder.CreateKeyBytes(subject, keyType, SourceName, keySize, validity, issuer, info, items, serial, option1, option2, option3, option4);
				if (ProviderType == 2)
				{
					CertFileWriter writer = new CertFileWriter(StringUtil.Latin1Text(RawData));
					writer.WriteBuffer(storeBytes);
					writer.Close();
				}
				else
				{
					RawData = StringUtil._ecb(storeBytes);
				}
			}
			catch (Exception ex)
			{
				throw new PdfException(291, PdfException.GetMessage(ex));
			}
		}
	}

	/// <summary>
	/// One key bag from the store. ParseSafeContents sets either shroudedKey or keyBag, never both.
	/// The two names stay empty when their attributes are missing or carry an unexpected tag.
	/// </summary>
	internal class KeyEntry
	{
		internal global::EncryptedContent shroudedKey;
		internal KeyBag keyBag;
		internal string LocalKeyId = "";
		internal string FriendlyName = "";
	}
}

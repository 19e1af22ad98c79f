/*
 * Loads a PKCS#12 store from bytes, encoded text or a file. It keeps the store's X.509
 * certificates and private keys and answers lookups by subject, by certificate bytes or by local
 * key id. WriteDocumentPage decodes the outer PFX, LoadPfx walks its content items and decrypts
 * the encrypted ones, and LoadSafeContents sorts the bags into the inherited Certificates list and
 * the private keyEntries list. Keys stay encrypted until a key method needs them; DecryptData then
 * uses the stored Password, and it retries an empty password as a single NUL character and the
 * reverse. Key lookups share FindKeyEntry and leave the last decoded key algorithm in
 * keyAlgorithmOid.
 */
using System;
using App.CertificateStorage;
using PdfSigning2;
namespace PdfSigning2
{
	internal class Pkcs12Store:CertificateStoreBase
	{
		/// <summary>
		/// When set, FindKeyEntry returns the first key for any local key id that matches none, so
		/// HasDocumentTag is true for every id once the store holds at least one key.
		/// </summary>
		public bool UseFirstKeyFallback;
		/// <summary>
		/// Algorithm OID of the most recently decoded private key. BuildPrivateKeyInfo,
		/// GetPageCount and GetNamedItem overwrite it, and GetDocumentTag reads it right after
		/// BuildPrivateKeyInfo has set it.
		/// </summary>
		private String keyAlgorithmOid = "";
		/// <summary>
		/// KeyEntry objects in the order their bags appear in the store; GetPageCount and the
		/// fallback lookup use index 0.
		/// </summary>
		private ObjectList keyEntries = new ObjectList();
		
		protected internal Pkcs12Store():base()
		{
			
		}
		
		/// <summary>
		/// The parameterless constructor leaves the fallback off.
		/// </summary>
		protected internal Pkcs12Store(bool useFirstKeyFallback):base()
		{
			UseFirstKeyFallback = useFirstKeyFallback;
		}
		
		/// <summary> Initialize certificate store from base64 encoded string, binary data or a file name.
		/// 
		/// </summary>
		/// <param name="type">Store type.
		/// </param>
		/// <param name="data">Store data bytes, string or binary.
		/// </param>
		/// <param name="password">Store password.
		/// </param>
		/// <throws>  EngineException  On error. </throws>
		public override void  WriteDocumentPage(int type, byte[] data, String password)
		{
			// The password is stored before decoding because DecryptData reads it for every
			// encrypted item now and for every key decrypted later.
			Password = password;
			// RawData keeps the input as given, so for type 2 it holds the file name that
			// CreateFormField later writes the exported store to.
			RawData = StringHelper.CopyBytes(data);
			ContentType = type;
			// Type 2 means data holds a file name as text, and the file's bytes replace it.
			if (type == 2)
			{
				byte[] fileData = CertificateHelper.ReadFileBytes(StringHelper.BytesToString(data));
				if (fileData == null || fileData.Length == 0)
				{
					// A missing or empty file leaves the store empty without an error; empty data
					// of any other type below does the same.
					return ;
				}
				data = fileData;
			}
			else
			{
                if (data.Length == 0)
				{
					return ;
				}
			}
			// Input that isn't binary is taken as text and decoded with StringHelper.DecodeData
			// mode 1 before parsing.
			if (!StringHelper.IsBinaryData(data))
			{
				data = StringHelper.DecodeData(1, data);
			}
			
			// Only EngineException is caught here. A FIPS error passes unchanged so callers can
			// tell it apart, and any other engine failure, including a wrong password, is
			// rewrapped with one generic message.
			try
			{
				LoadPfx(data);
			}
			catch (EngineException e)
			{
				if (e.GetCode() == FipsNotSupportedError)
				{
					throw e;
				}
				throw new EngineException(e, "Cannot open certificate store: Invalid format or the specified password is not correct.");
			}
		}

		/// <summary>
		/// Parses the outer PFX and reads the inner sequence of content items only when its content
		/// is a data content; any other content type leaves the sequence empty and loads nothing.
		/// </summary>
		private void LoadPfx(byte[] data)
		{
			Pkcs12Pfx pfx = new Pkcs12Pfx();
			pfx.DecodeExact(data);
			ContentInfoSequence2 sequence = new ContentInfoSequence2();
			if (pfx.contentInfo.Content is DataContentParser)
			{
				AsnParser parser = new AsnParser(((DataContentParser) pfx.contentInfo.Content).content);
				sequence.ReadContentInfoSequence(parser);
			}
			for (int i = 0; i < sequence.Items.Count; i++)
			{
				ContentInfo info = sequence.Items[i];
				// Plain items go straight to bag parsing, and encrypted items are first decrypted
				// with the algorithm they carry. Items with neither are skipped.
				if (info.RawData != null)
				{
					LoadSafeContents(info.RawData);
					continue;
				}
				if (info.EncryptedDataValue != null)
				{
					VersionedData encrypted = info.EncryptedDataValue;
					byte[] decrypted = DecryptData(encrypted.Payload.PathValues.GetOctets(), encrypted.Payload.PathAlgorithm);
					LoadSafeContents(decrypted);
					continue;
				}
			}
		}

		/// <summary>
		/// Only X.509 certificate bags are kept, under certificate type OID ...9.22.1. Shrouded key
		/// bags go to ShroudedKey and plain key bags to PlainKey. Any other bag type is
		/// skipped.
		/// </summary>
		private void LoadSafeContents(byte[] data)
		{
			SafeContentsSequence sequence = new SafeContentsSequence();
			sequence.DecodeExact(data);
			for (int i = 0; i < sequence.ChildCount(); i++)
			{
				SafeContents bag = (SafeContents) sequence.GetChild(i);
				if (bag.bagValue.Inner is CertBag)
				{
					CertBag certBag = (CertBag) bag.bagValue.Inner;
					if (certBag.certBagId.oidString.Equals("1.2.840.113549.1.9.22.1"))
					{
						CertificateChoice certificate = new CertificateChoice();
						certificate.DecodeExact(((X509CertificateBag) certBag.certValue.Inner).content);
						CertificateEntry entry = new CertificateEntry();
						// The attribute with the OID ending 9.21 goes into SubjectName here and
						// into LocalKeyId for keys, so SetDocumentHandler can pair a certificate
						// with its key through HasDocumentTag.
						entry.SubjectName = GetAttributeValue(bag.bagAttributes.children, "1.2.840.113549.1.9.21");
						entry.FriendlyName = GetAttributeValue(bag.bagAttributes.children, "1.2.840.113549.1.9.20");
						entry.Certificate = certificate;
						Certificates.Add(entry);
					}
				}
				else if (bag.bagValue.Inner is ShroudedKeyBag)
				{
					KeyEntry keyEntry = new KeyEntry();
					keyEntry.LocalKeyId = GetAttributeValue(bag.bagAttributes.children, "1.2.840.113549.1.9.21");
					keyEntry.FriendlyName = GetAttributeValue(bag.bagAttributes.children, "1.2.840.113549.1.9.20");
					keyEntry.ShroudedKey = (ShroudedKeyBag) bag.bagValue.Inner;
					keyEntries.Add(keyEntry);
				}
				else if (bag.bagValue.Inner is KeyBag)
				{
					KeyEntry keyEntry = new KeyEntry();
					keyEntry.LocalKeyId = GetAttributeValue(bag.bagAttributes.children, "1.2.840.113549.1.9.21");
					keyEntry.FriendlyName = GetAttributeValue(bag.bagAttributes.children, "1.2.840.113549.1.9.20");
					keyEntry.PlainKey = (KeyBag) bag.bagValue.Inner;
					keyEntries.Add(keyEntry);
				}
			}
		}

		/// <summary>
		/// Returns the first attribute with the given OID whose first value has the expected tag,
		/// decoded to text, or "" when none fits. For the 9.21 OID only a tag 4 value counts, and
		/// its bytes become a decimal string through StringHelper.BytesToInt. For the 9.20 OID only
		/// a tag 30 value counts, and it is read as UTF-16BE. A matching OID with any other tag is
		/// passed over and the search goes on.
		/// </summary>
		private String GetAttributeValue(ObjectList attributes, String oid)
		{
			for (int i = 0; i < attributes.Count; i++)
			{
				PkcsAttribute attribute = (PkcsAttribute) attributes[i];
				if (attribute.Oid.oidString.Equals(oid))
				{
					Asn1Element element = attribute.Values.GetChild(0);
					byte[] value = element.content;
					if (oid.Equals("1.2.840.113549.1.9.21") && element.expectedTag == 4)
					{
						return StringHelper.BytesToInt(value, 0, value.Length) + "";
					}
					else if (oid.Equals("1.2.840.113549.1.9.20") && element.expectedTag == 30)
					{
						String name = StringHelper.DecodeString(value, "UTF-16BE");
						// Trailing NUL characters are stripped, so "Key\0\0" becomes "Key" and a
						// name made only of NULs becomes "".
						while (name.Length > 0 && name[name.Length - 1] == '\x0000')
						{
							name = StringHelper.Substring(name, 0, name.Length - 1);
						}
						return name;
					}
				}
			}
			return "";
		}


		/// <summary> Returns the key algorithm parameters of the matching certificate in the store,
		/// or "" when nothing matches.
		/// </summary>
		/// <param name="subject">Certificate subject.
		/// </param>
		/// <param name="data">Certificate data.
		/// </param>
		/// <throws>  EngineException   On exception. </throws>
		public override System.String HashDocumentData(System.String subject, byte[] data)
		{
			// Every entry is tested and a later match replaces an earlier one, so the last
			// matching certificate wins; "*" matches each entry and so selects the last
			// certificate in the list.
			CertificateEntry match = null;
			for (int i = 0; i < Certificates.Count; i++)
			{
				CertificateEntry entry = (CertificateEntry) Certificates[i];
				if (subject.Equals("*"))
				{
					match = entry;
				}
				else if (CertificateHelper.NormalizeDn(CertificateStoreBase.GetSubjectName(entry.Certificate)).IndexOf(CertificateHelper.NormalizeDn(subject), System.StringComparison.OrdinalIgnoreCase) > -1)
				{
					match = entry;
				}
				// Besides the case-insensitive substring test on normalized DNs above, an exact
				// byte match between data and the raw certificate also selects the entry.
				if (StringHelper.ArraysEqual(data, GetRawData(entry.Certificate)))
				{
					match = entry;
				}
			}
			if (match == null)
			{
				return "";
			}
			return CertificateStoreBase.GetKeyAlgorithmParameters(match.Certificate);
		}

		/// <summary>
		/// Decrypts with the current Password. When that password is empty or a single NUL
		/// character, it also tries the other of those two. With any other password a failure is
		/// rethrown; with those two a failure is swallowed and the retry decides.
		/// </summary>
		private byte[] DecryptData(byte[] data, AlgorithmIdentifier algorithm)
		{
			byte[] result = null;
			try
			{
				result = DecryptWithPassword(data, algorithm);
			}
			catch (System.Exception e)
			{
				if (!Password.Equals("") && !Password.Equals("\x0000"))
				{
					throw e;
				}
			}
			
			if (Password.Equals("") || Password.Equals("\x0000"))
			{
				// The retry runs when the first attempt failed or gave bytes that are not a
				// complete BER encoding, and it replaces the result only if its own output is
				// complete. Example: Password "" fails, the retry with "\x0000" yields a complete
				// structure, and that is returned. If both fail, the result is null or the
				// incomplete first output.
				if (result == null || !BerCodec.IsComplete(result))
				{
					System.String savedPassword = Password;
					try
					{
						Password = Password.Equals("")?"\x0000":"";
						byte[] retry = DecryptWithPassword(data, algorithm);
						if (BerCodec.IsComplete(retry))
						{
							result = retry;
						}
					}
					catch (System.Exception)
					{
					}
					finally
					{
						// Password is restored in finally so later key calls and CreateFormField
						// see the value the caller gave.
						Password = savedPassword;
					}
				}
			}
			
			return result;
		}
		
		/// <summary>
		/// Handles the OID ending 1.5.13 through its KDF and encryption-scheme parameters and
		/// CertificateHelper.EncryptPkcs8Key. Every other OID goes through a SHA1
		/// Pkcs12KeyGenerator and a block or stream cipher.
		/// </summary>
		private byte[] DecryptWithPassword(byte[] data, AlgorithmIdentifier algorithm)
		{
			System.String algorithmOid = algorithm.Algorithm;
			if (algorithmOid.Equals("1.2.840.113549.1.5.13"))
			{
				PbeParameters pbeParameters = (PbeParameters) algorithm.ParsedParameters;
				byte[] salt = pbeParameters.KdfParameters.Salt;
				int iterations = pbeParameters.KdfParameters.IterationCount;
				System.String hashName = pbeParameters.KdfParameters.Prf.Algorithm;
				System.String cipherName = pbeParameters.EncryptionScheme.Algorithm;
				BerCodec codec = new BerCodec(pbeParameters.EncryptionScheme.Parameters);
				// The IV is the content of the encryption scheme's parameters.
				byte[] iv = codec.ReadContent();
				// Only this one PRF OID is accepted and becomes "hmacsha256"; any other throws
				// code 271 before a cipher is chosen.
				if (hashName.Equals("1.2.840.113549.2.9"))
				{
					hashName = "hmacsha256";
				}
				else
				{
					throw new EngineException(271, "Cannot open certificate store: The specified hash algorithm is not supported for PBES2, oid=" + hashName);
				}
				if (cipherName.Equals("2.16.840.1.101.3.4.1.42"))
				{
					cipherName = "AES-256-CBC";
				}
				else if (cipherName.Equals("2.16.840.1.101.3.4.1.2"))
				{
					cipherName = "AES-128-CBC";
				}
				else if (cipherName.Equals("1.2.840.113549.3.7"))
				{
					cipherName = "DES-EDE3-CBC";
				}
				else
				{
					throw new EngineException(271, "Cannot open certificate store: The specified encryption algorithm is not supported for PBES2, oid=" + cipherName);
				}
				
				return CertificateHelper.EncryptPkcs8Key(data, Password, cipherName, salt, false, hashName, iterations, iv);
			}
			
			// The FIPS check comes after the branch above, so stores using OID 1.5.13 still open
			// in FIPS mode while every other algorithm fails with the FIPS error code.
			if (PdfConstants.FipsMode)
			{
				throw new EngineException(FipsNotSupportedError, "PBES1 algorithm " + algorithmOid + " is not supported in FIPS mode.");
			}
			
			// Key length in bits for each of the six OIDs; any other OID leaves keyBits at 0 and
			// reaches the empty-array return below.
			int keyBits = 0;
			if (algorithmOid.Equals("1.2.840.113549.1.12.1.1"))
				keyBits = 128;
			else if (algorithmOid.Equals("1.2.840.113549.1.12.1.2"))
				keyBits = 40;
			else if (algorithmOid.Equals("1.2.840.113549.1.12.1.3"))
				keyBits = 192;
			else if (algorithmOid.Equals("1.2.840.113549.1.12.1.4"))
				keyBits = 128;
			else if (algorithmOid.Equals("1.2.840.113549.1.12.1.5"))
				keyBits = 128;
			else if (algorithmOid.Equals("1.2.840.113549.1.12.1.6"))
				keyBits = 40;
			
			SaltAndIterations pbeParams = (SaltAndIterations) algorithm.ParsedParameters;
			Pkcs12KeyGenerator generator = new Pkcs12KeyGenerator();
			generator.SetSalt(pbeParams.Salt);
			generator.SetHashName("SHA1");
			generator.SetPassword(Password);
			try
			{
				// Key and IV come from the same salt, password and iteration count. keyBits / 8
				// gives 16 bytes for 128, 5 for 40 and 24 for 192, and the IV here is always 8
				// bytes.
				byte[] key = generator.DeriveKeyMaterial(pbeParams.Iterations, keyBits / 8);
				byte[] iv = generator.DeriveIVMaterial(pbeParams.Iterations, 8);
				CryptoProvider provider = new CryptoProvider();
				System.String cipher = "";
				// Ciphers follow the OIDs in pairs: ...12.1.1 and .2 use rc4, .3 and .4 use
				// tripledes, and .5 and .6 use rc2. So ...12.1.3 gets a 24-byte tripledes key. An
				// unknown OID returns an empty array instead of throwing.
				if (algorithmOid.Equals("1.2.840.113549.1.12.1.1") || algorithmOid.Equals("1.2.840.113549.1.12.1.2"))
					cipher = "rc4";
				else if (algorithmOid.Equals("1.2.840.113549.1.12.1.3") || algorithmOid.Equals("1.2.840.113549.1.12.1.4"))
					cipher = "tripledes";
				else if (algorithmOid.Equals("1.2.840.113549.1.12.1.5") || algorithmOid.Equals("1.2.840.113549.1.12.1.6"))
					cipher = "rc2";
				else
					return PdfConstants.EmptyBytes;
				provider.InitializeSymmetric(cipher, key, iv, true, System.Security.Cryptography.CipherMode.CBC, System.Security.Cryptography.PaddingMode.PKCS7);
				return provider.DecryptBlocks(data, 0, data.Length, true);
			}
			catch (System.Exception e)
			{
				// FIPS errors keep their code; every other failure, including one from the cipher,
				// becomes code 271 with the wrong-password message.
				if (e is EngineException && ((EngineException)e).GetCode() == FipsNotSupportedError)
				{
					throw (EngineException)e;
				}
				throw new EngineException(e, 271, "Cannot open certificate store: The specified password is not correct.");
			}
		}
		
		/// <summary> Sets current certificate subject.
		/// 
		/// </summary>
		/// <param name="subject">Certificate subject.
		/// </param>
		/// <throws>  EngineException   On exception. </throws>
		public override void  OpenDocument(System.String subject)
		{
			throw new EngineException(NotImplementedError, "Not implemented.");
		}
		
		/// <summary> Return first private key info matching the local key id.</summary>
		/// <param name="localKeyId">The local key id
		/// </param>
		/// <returns> The private key info
		/// </returns>
		private KeyEntry FindKeyEntry(System.String localKeyId)
		{
			// The comparison is exact and case-sensitive. Keys without the 9.21 attribute have
			// LocalKeyId "", so an empty id finds the first such key.
			for (int i = 0; i < keyEntries.Count; i++)
			{
				KeyEntry entry = (KeyEntry) keyEntries[i];
				if (entry.LocalKeyId.Equals(localKeyId))
				{
					return entry;
				}
			}
			if (UseFirstKeyFallback && keyEntries.Count > 0)
			{
				return (KeyEntry) keyEntries[0];
			}
			return null;
		}

        /// <summary>
        /// Returns the key as a PEM block labelled PRIVATE KEY for the algorithms GetPageCount maps
        /// to 1 through 4, returns "" for any other algorithm, and throws code 289 when no key is
        /// found or building fails.
        /// </summary>
        public override System.String GetDocumentTag(System.String localKeyId)
		{
			KeyEntry entry = FindKeyEntry(localKeyId);
			if (entry == null)
			{
				throw new EngineException(289, "Unable to parse private key");
			}
			try
			{
				// Only shrouded keys are handled here. An entry loaded from a plain KeyBag has
				// ShroudedKey set to null, so this line throws and the catch reports code 289.
				byte[] keyInfo = BuildPrivateKeyInfo(entry.ShroudedKey.GetEncoded());
				// This reads keyAlgorithmOid only because BuildPrivateKeyInfo has just set it;
				// moved before that call, it would test the previous key's algorithm.
				if (keyAlgorithmOid.Equals("1.2.840.113549.1.1.1") || keyAlgorithmOid.Equals("1.2.840.10040.4.1") || keyAlgorithmOid.Equals("1.2.840.10045.2.1") || keyAlgorithmOid.Equals("1.3.101.112") || keyAlgorithmOid.Equals("1.3.101.113"))
				{
					return StringHelper.AsciiToString(StringHelper.PemEncode(keyInfo, "PRIVATE KEY"));
				}
				return "";
			}
			catch (System.Exception)
			{
				throw new EngineException(289, "Unable to parse private key");
			}
		}

		/// <summary>
		/// Decrypts the shrouded bag and re-encodes the private key structure: version 0 for the
		/// RSA, DSA and EC OIDs and version 1 for the two Edwards OIDs. Any other algorithm returns
		/// null, but its OID is still recorded in keyAlgorithmOid.
		/// </summary>
		private byte[] BuildPrivateKeyInfo(byte[] data)
		{
			byte[] decrypted = null;
			if (data != null)
			{
				decrypted = DecryptShroudedKey(data);
			}
			CertificateRequestInfo info = new CertificateRequestInfo();
			info.DecodeExact(decrypted);
            keyAlgorithmOid = info.PrivateKeyAlgorithm.AlgorithmOid.oidString;
			// The RSA branch builds a fresh structure and sets only the algorithm OID, while the
			// DSA and EC branches copy the whole algorithm identifier.
			if (keyAlgorithmOid.Equals("1.2.840.113549.1.1.1"))
			{
				byte[] keyData = StringHelper.CopyBytes(info.PrivateKeyData.content);
				info = new CertificateRequestInfo();
				info.Version.intValue = 0;
				info.PrivateKeyAlgorithm.AlgorithmOid.oidString = keyAlgorithmOid;
				info.PrivateKeyData.content = keyData;
				return StringHelper.CopyBytes(info.GetEncoded());
			}
			else if (keyAlgorithmOid.Equals("1.2.840.10040.4.1"))
			{
				byte[] keyData = StringHelper.CopyBytes(info.PrivateKeyData.content);
				return StringHelper.CopyBytes(new CertificateRequestInfo { Version = { intValue = 0 }, PrivateKeyAlgorithm = info.PrivateKeyAlgorithm, PrivateKeyData = { content = keyData } }.GetEncoded());
			}
			else if (keyAlgorithmOid.Equals("1.2.840.10045.2.1"))
			{
				byte[] keyData = StringHelper.CopyBytes(info.PrivateKeyData.content);
				return StringHelper.CopyBytes(new CertificateRequestInfo { Version = { intValue = 0 }, PrivateKeyAlgorithm = info.PrivateKeyAlgorithm, PrivateKeyData = { content = keyData } }.GetEncoded());
			}
			else if (keyAlgorithmOid.Equals("1.3.101.112") || keyAlgorithmOid.Equals("1.3.101.113"))
			{
				byte[] keyData = StringHelper.CopyBytes(info.PrivateKeyData.content);
				CertificateRequestInfo result = new CertificateRequestInfo { Version = { intValue = 1 }, PrivateKeyAlgorithm = info.PrivateKeyAlgorithm, PrivateKeyData = { content = keyData } };
				// When the decoded key has no extra fields, the public key is computed from the
				// private key bytes read out of keyData and written under tag 129. The result
				// therefore carries that field either from the input or from this computation.
				if (info.rawAttributes == null || info.rawAttributes.Length == 0)
				{
					CurveNames curve = new CurveNames();
					curve.SetCurve(info.PrivateKeyAlgorithm.AlgorithmOid.oidString);
					BerCodec keyCodec = new BerCodec(keyData);
					curve.PrivateKeyBytes = keyCodec.ReadContent();
					curve.ComputePublicKey();
					BerCodec publicKeyCodec = new BerCodec();
					publicKeyCodec.WriteBytesWithTag(curve.PublicKeyBytes, 129);
					info.rawAttributes = publicKeyCodec.EncodeToBytes();
				}
				result.rawAttributes = info.rawAttributes;
				return StringHelper.CopyBytes(result.GetEncoded());
			}
			return null;
		}

		/// <summary>
		/// The shrouded bag encoding is split into its encrypted bytes and its algorithm and passed
		/// to DecryptData, so the same empty-password retry applies to keys.
		/// </summary>
		private byte[] DecryptShroudedKey(byte[] data)
		{
			EncryptedPayload payload = new EncryptedPayload();
			payload.MergeFrom(new AsnParser(data));
			return DecryptData(payload.Payload, payload.Fields);
		}
		
		/// <summary> Return true if the local key id has a private key associated.
		/// 
		/// </summary>
		/// <param name="localKeyId">Local key id.
		/// </param>
		/// <returns>     True if the local key id has a private key associated.
		/// </returns>
		/// <throws>  EngineException    On exception. </throws>
		public override bool HasDocumentTag(System.String localKeyId)
		{
			// With UseFirstKeyFallback set, this is true for any id once a key exists.
			return FindKeyEntry(localKeyId) != null;
		}

        public override System.String GetDocumentValue(System.String localKeyId)
		{
			// Gives the matching key's friendly name, or "" when no key is found; with the
			// fallback, the name of the first key.
			KeyEntry entry = FindKeyEntry(localKeyId);
			if (entry != null)
			{
				return entry.FriendlyName;
			}
			return "";
		}

		/// <summary> Returns the key type from the first private key.  1=RSA, 2=DSA, 3=EC, 4=EdDSA, -1=Unknown.
		/// 
		/// </summary>
		/// <returns>     The key type.
		/// </returns>
		public override int GetPageCount()
		{
			if (keyEntries.Count > 0)
			{
				ShroudedKeyBag keyBag = ((KeyEntry) keyEntries[0]).ShroudedKey;
				CertificateRequestInfo info = ((KeyEntry) keyEntries[0]).PlainKey;
				// A shrouded key is decrypted here, and any decryption error propagates because
				// this method has no catch.
				if (keyBag != null)
				{
					byte[] decrypted = DecryptShroudedKey(keyBag.GetEncoded());
					info = new CertificateRequestInfo();
					info.DecodeExact(decrypted);
				}
                keyAlgorithmOid = info.PrivateKeyAlgorithm.AlgorithmOid.oidString;
				if (keyAlgorithmOid.Equals("1.2.840.113549.1.1.1"))
				{
					return 1;
				}
				else if (keyAlgorithmOid.Equals("1.2.840.10040.4.1"))
				{
					return 2;
				}
				else if (keyAlgorithmOid.Equals("1.2.840.10045.2.1"))
				{
					return 3;
				}
				else if (keyAlgorithmOid.Equals("1.3.101.112") || keyAlgorithmOid.Equals("1.3.101.113"))
				{
					return 4;
				}
			}
			return -1;
		}
		
		/// <summary> Return the private key object matching the local key id</summary>
		/// <param name="localKeyId">The local key id
		/// </param>
		/// <returns> The private key object
		/// </returns>
		public override IPdfObject GetNamedItem(System.String localKeyId)
		{
			KeyEntry entry = FindKeyEntry(localKeyId);
			if (entry == null)
			{
				throw new EngineException(289, "Unable to parse private key");
			}
			try
			{
				byte[] keyData = null;
				CertificateRequestInfo keyInfo = null;
				// A shrouded key is decrypted to bytes and decoded below. A plain key is used as
				// is and also encoded, because the EC and Edwards branches load from bytes while
				// the RSA and DSA branches read decoded fields.
				if (entry.ShroudedKey != null)
				{
					keyData = DecryptShroudedKey(entry.ShroudedKey.GetEncoded());
				}
				else if (entry.PlainKey != null)
				{
					keyInfo = entry.PlainKey;
					keyData = keyInfo.GetEncoded();
				}
				if (keyInfo == null)
				{
					keyInfo = new CertificateRequestInfo();
					keyInfo.DecodeExact(keyData);
				}
				keyAlgorithmOid = keyInfo.PrivateKeyAlgorithm.AlgorithmOid.oidString;
				
				// The RSA key is built from the eight integers of the inner key structure, each
				// read with sign argument 1.
				if (keyAlgorithmOid.Equals("1.2.840.113549.1.1.1"))
				{
					RsaPrivateKey rsaKey = new RsaPrivateKey();
					rsaKey.DecodeExact(keyInfo.PrivateKeyData.content);
					
					BigNumber modulus = new BigNumber(1, rsaKey.modulus.content);
					
					BigNumber publicExponent = new BigNumber(1, rsaKey.publicExponent.content);
					BigNumber privateExponent = new BigNumber(1, rsaKey.privateExponent.content);
					BigNumber prime1 = new BigNumber(1, rsaKey.prime1.content);
					BigNumber prime2 = new BigNumber(1, rsaKey.prime2.content);
					BigNumber exponent1 = new BigNumber(1, rsaKey.exponent1.content);
					BigNumber exponent2 = new BigNumber(1, rsaKey.exponent2.content);
					BigNumber coefficient = new BigNumber(1, rsaKey.coefficient.content);
					AsymmetricKeyParameter rsaParameters = new RsaKeyParameters2(modulus, publicExponent, privateExponent, prime1, prime2, exponent1, exponent2, coefficient);

					return CertificateHelper.CreateDigest("RSA").CreateKey(rsaParameters);
				}
				else if (keyAlgorithmOid.Equals("1.2.840.10040.4.1"))
				{
					// For DSA, p, q and g come from the algorithm parameters and x comes from the
					// key data.
					DssParameters dssParameters = new DssParameters();
					dssParameters.DecodeExact(keyInfo.PrivateKeyAlgorithm.Parameters.GetEncoded());
					ModulusInteger privateValue = new ModulusInteger();
					privateValue.DecodeExact(keyInfo.PrivateKeyData.content);
					BigNumber x = new BigNumber(1, privateValue.content);
					BigNumber p = new BigNumber(1, dssParameters.prime.content);
					BigNumber q = new BigNumber(1, dssParameters.subPrime.content);
					BigNumber g = new BigNumber(1, dssParameters.generator.content);

					AsymmetricKeyParameter dsaParameters = new DsaPrivateKeySpec(x, p, q, g);
					return CertificateHelper.CreateDigest("DSA").CreateKey(dsaParameters);
				}
				else if (keyAlgorithmOid.Equals("1.2.840.10045.2.1"))
				{
					KeyStore store = new KeyStore();
					// The EC and Edwards branches use keyData, the encoded PrivateKeyInfo of
					// either bag type.
					CertificateHelper.LoadKeyOfType(store, 3, keyData);
					return CertificateHelper.CreateKeyFromState(store, Alias).GetPrivateKey();
				}
				else if (keyAlgorithmOid.Equals("1.3.101.112") || keyAlgorithmOid.Equals("1.3.101.113"))
				{
					KeyStore store = new KeyStore();
					CertificateHelper.LoadKeyOfType(store, 4, keyData);
					return CertificateHelper.CreateKeyFromState(store, Alias).GetPrivateKey();
				}
				else if (keyAlgorithmOid.Equals("1.3.101.110") || keyAlgorithmOid.Equals("1.3.101.111"))
				{
					// The OIDs ending 101.110 and 101.111 load with the same type 4 as the Edwards
					// branch. GetPageCount and GetDocumentTag don't list them, so only this method
					// accepts them.
					KeyStore store = new KeyStore();
					CertificateHelper.LoadKeyOfType(store, 4, keyData);
					return CertificateHelper.CreateKeyFromState(store, Alias).GetPrivateKey();
				}
				// Unknown algorithms return null rather than throwing, while any exception raised
				// inside the try becomes code 289.
				return null;
			}
			catch (System.Exception)
			{
				throw new EngineException(289, "Unable to parse private key");
			}
		}
		
		
		
		/// <summary> Writes all certs to the specified CertificateManager object.
		/// 
		/// </summary>
		/// <param name="manager">The CertificateManager object to write the certificates to.
		/// </param>
		/// <throws>  EngineException On exception. </throws>
		public override void  SetDocumentHandler(CertificateManager manager)
		{
			// The last argument for each certificate asks whether a key shares the id in its
			// SubjectName field, which holds the certificate bag's 9.21 attribute.
			for (int i = 0; i < Certificates.Count; i++)
			{
				CertificateChoice certificate = ((CertificateEntry) Certificates[i]).Certificate;
				manager.WriteCertList(StringHelper.PemEncode(GetRawData(certificate), "CERTIFICATE"), CertificateStoreBase.GetSubjectName(certificate), GetIssuerName(certificate), GetSerialNumber(certificate), HasDocumentTag(((CertificateEntry) Certificates[i]).SubjectName));
			}
		}
		
		
		/// <summary> Returns the public key of the last matching certificate in the store.
		/// 
		/// </summary>
		/// <param name="subject">Certificate subject.
		/// </param>
		/// <param name="data">Certificate data.
		/// </param>
		/// <returns> The public key object.
		/// </returns>
		/// <throws>  EngineException   On exception. </throws>
		public override EcParameters CreateDocumentPart(System.String subject, byte[] data)
		{
			CertificateEntry match = null;
			// SortChainOrder runs on Certificates before matching, so the last match is counted in
			// the order that call leaves.
			CertificateHelper.SortChainOrder(Certificates);
			for (int i = 0; i < Certificates.Count; i++)
			{
				CertificateEntry entry = (CertificateEntry) Certificates[i];
				if (subject.Equals("*"))
				{
					match = entry;
				}
				else if (CertificateHelper.NormalizeDn(CertificateStoreBase.GetSubjectName(entry.Certificate)).IndexOf(CertificateHelper.NormalizeDn(subject), System.StringComparison.OrdinalIgnoreCase) > -1)
				{
					match = entry;
				}
				if (StringHelper.ArraysEqual(data, GetRawData(entry.Certificate)))
				{
					match = entry;
				}
			}
			if (match == null)
			{
				return null;
			}
			return GetPublicKeyOf(match.Certificate);
		}
		
		
		/// <summary> Exports the private key and stores the result in the store file or the raw data.</summary>
		public override void CreateFormField(System.String subject, int exportFormat, int keyType, int flags, Certificate2 certificate, Pkcs12Options options, ObjectList chain, System.String label, int encoding, System.String cipher, System.String hashAlgorithm, System.String friendlyName, System.String extra)
		{
			try
			{
				// The store's current Password is passed to the export along with all the caller's
				// options.
				byte[] exported = CertificateHelper.ExportPrivateKey(subject, exportFormat, Password, keyType, flags, certificate, options, chain, encoding, cipher, hashAlgorithm, friendlyName, extra);
				// ContentType 2 means the store came from a file whose name is still in RawData,
				// and the export overwrites that file; otherwise RawData is replaced with the
				// exported bytes. Any failure becomes code 291 carrying the original message.
				if (ContentType == 2)
				{
                    FileHandleStream stream = new FileHandleStream(StringHelper.BytesToString(RawData));
                    stream.Write(exported);
					stream.Close();
				}
				else
				{
					RawData = StringHelper.CopyBytes(exported);
				}
			}
			catch (System.Exception e)
			{
				throw new EngineException(291, EngineException.GetMessage(e));
			}
		
		}
	}
	
	/// <summary>
	/// One private key from the store. Only one of ShroudedKey or PlainKey is set, depending
	/// on the bag type it came from.
	/// </summary>
	internal class KeyEntry
	{
		internal ShroudedKeyBag ShroudedKey;
		internal KeyBag PlainKey;
		/// <summary>
		/// The key bag's 9.21 attribute as GetAttributeValue returns it, or "" when the bag has
		/// none.
		/// </summary>
		internal System.String LocalKeyId = "";
		internal System.String FriendlyName = "";
	}
}

/*
 * Loads certificate stores into a list of CertificateEntry objects, picks one certificate from
 * that list, and reports its details as a Pkcs12Options. CertificateStoreBase handles key-bearing
 * stores through a CertificateStore and can keep a PrimaryKey, a public-key-only blob or a
 * generated self-signed certificate. Pkcs7Store reads a PKCS#7 blob instead, either armored text
 * or binary, and orders its certificates into an issuer chain. Both classes share the Certificates
 * list and the SelectedId and LastResult fields. WriteDocumentPage must run first, because the
 * selection, key and chain methods only read what it loaded.
 */
namespace PdfSigning2
{
	/// <summary>
	/// Certificate store backed by a PKCS#7 signed-data blob; it has no private key, so PrimaryKey
	/// stays null unless set elsewhere.
	/// </summary>
	internal class Pkcs7Store : CertificateStoreBase, IPdfDocumentHandle, System.IDisposable
	{
		protected internal Pkcs7Store() : base()
		{
		}

		/// <summary>
		/// Unlike the base version, this override does not set Password, ContentType or RawData; it
		/// only unwraps the input and hands the bytes to LoadPkcs7.
		/// </summary>
		public override void WriteDocumentPage(int storeType, byte[] data, string password)
		{
			// With storeType 11, data holds a UTF path rather than the blob, so the file contents
			// replace data before unwrapping.
			if (storeType == 11)
			{
				string fileName = StringHelper.GetString(data);
				App.CertificateStorage.TempFile file = new App.CertificateStorage.TempFile(fileName);
				// The existence check runs before the read so that a missing file and an
				// unreadable file give different error codes.
				if (!SystemUtilities.PathExists(fileName))
				{
					throw new EngineException(ErrorCannotOpenFile, "Could not open file (" + file.GetName() + ").");
				}
				try
				{
					data = CertificateHelper.ReadFileBytes(fileName);
				}
				catch (System.Exception)
				{
					throw new EngineException(ErrorCannotReadFile, "Could not read file (" + file.GetName() + ").");
				}
			}
			byte[] beginMarker = StringHelper.GetBytes("-----BEGIN PKCS7-----");
			byte[] endMarker = StringHelper.GetBytes("-----END PKCS7-----");
			// Armored form: the data must start with the begin marker. Leading CR/LF after the
			// marker and trailing CR/LF before the end marker are skipped, and the span between
			// them is base64-decoded.
			if (ByteBuffer2.RegionMatches(beginMarker, 0, data, 0, beginMarker.Length))
			{
				int start = beginMarker.Length;
				for (; start < data.Length && (data[start] == 13 || data[start] == 10); start++)
				{
					;
				}
				// The end marker is searched from the start of data. For "-----BEGIN
				// PKCS7-----\r\nABCD\r\n-----END PKCS7-----", start becomes 23 and the marker is
				// at 29. end then steps back to 26, so the four bytes "ABCD" are decoded.
				int end = ByteBuffer2.IndexOf(data, endMarker);
				if (end < 0)
				{
					throw new EngineException(0, "Cannot find \'-----END PKCS7-----\' in the P7B file.");
				}
				end--;
				for (; end >= 0 && (data[end] == 13 || data[end] == 10); end--)
				{
					;
				}
				// The length passed is end - start + 1, so the byte at index end is included.
				data = StringHelper.DecodeBase64Bytes(StringHelper.CopyRange(data, start, end - start + 1));
			}
			else if (StringHelper.IsText(data))
			{
				string text = StringHelper.GetString(data);
				int beginIndex = text.IndexOf("-----BEGIN PKCS #7 SIGNED DATA-----", System.StringComparison.OrdinalIgnoreCase);
				if (beginIndex >= 0)
				{
					int endIndex = text.IndexOf("-----END PKCS #7 SIGNED DATA-----", beginIndex, System.StringComparison.OrdinalIgnoreCase);
					// The end marker is searched only from beginIndex on, so a stray end marker
					// earlier in the text is ignored.
					if (endIndex > beginIndex)
					{
						beginIndex += "-----BEGIN PKCS #7 SIGNED DATA-----".Length;
						text = StringHelper.SubstringRange(text, beginIndex, endIndex);
						text = text.Replace("\r", "").Replace("\n", "").Replace("\t", "").Replace(" ", "");
						try
						{
							data = StringHelper.DecodeBase64(text);
						}
						catch (System.Exception)
						{
						}
					}
				}
			}
			// Binary input, and text without either marker, goes straight to the DER parser.
			this.LoadPkcs7(data);
		}

		/// <summary>
		/// DecodeExact parses the ContentInfo. Every child of optionalFieldZero in the signed data
		/// becomes one CertificateEntry, appended to any existing entries, and the whole list is
		/// then reordered.
		/// </summary>
		private void LoadPkcs7(byte[] data)
		{
			ContentInfo2 contentInfo = new ContentInfo2();
			contentInfo.DecodeExact(data);
			// Any other inner type is rejected with code 271, the same code the base class uses
			// when a store cannot be opened.
			if (!(contentInfo.ExplicitContent.Inner is TbsCertificate3))
			{
				throw new EngineException(271, "Blob is not a correct PKCS7 structure.");
			}
			else
			{
				TbsCertificate3 signedData = (TbsCertificate3)contentInfo.ExplicitContent.Inner;
				for (int i = 0; i < signedData.optionalFieldZero.ChildCount(); i++)
				{
					CertificateEntry entry = new CertificateEntry();
					entry.Certificate = (CertificateChoice)signedData.optionalFieldZero.GetChild(i);
					entry.SubjectName = GetSubjectName(entry.Certificate);
					this.Certificates.Add(entry);
				}
				this.SortChain(this.Certificates);
                return;
			}
		}

		/// <summary>
		/// Rebuilds entries as one chain, starting from whichever certificate happens to be first.
		/// Issuers are walked upward and added through Insert with index 0. The original last
		/// element is then used to walk down through certificates it issued, appending each one.
		/// FindLinked removes every match from entries, and entries is cleared at the end, so
		/// certificates that do not link into this chain are not kept.
		/// </summary>
		private void SortChain(App.CertificateStorage.ObjectList entries)
		{
			// Zero or one entry is already in chain order.
			if (entries.Count <= 1)
			{
				return;
			}
			else
			{
				App.CertificateStorage.ObjectList sorted = new App.CertificateStorage.ObjectList();
				CertificateEntry current = (CertificateEntry)entries[0];
				entries.RemoveAt(0);
				sorted.Add(current);
				CertificateEntry issuerEntry;
				for (; (issuerEntry = this.FindLinked(current, entries, true)) != null; sorted.Insert(current, 0))
				{
					current = issuerEntry;
				}
				// After the upward walk, the last element of sorted is the starting certificate,
				// so the downward walk continues from it.
				current = (CertificateEntry)sorted[sorted.Count - 1];
				CertificateEntry subjectEntry;
				while ((subjectEntry = this.FindLinked(current, entries, false)) != null)
				{
					current = subjectEntry;
					sorted.Add(current);
				}
				entries.Clear();
				for (int i = 0; i < sorted.Count; i++)
				{
					entries.Add((CertificateEntry)sorted[i]);
				}
                return;
			}
		}

		/// <summary>
		/// With findIssuer true, it returns the first candidate whose subject equals entry's
		/// issuer; otherwise it returns the first candidate whose issuer equals entry's subject.
		/// The match is removed from candidates, which stops SortChain from using it twice. Names
		/// are compared as the exact strings from GetSubjectName and GetIssuerName.
		/// </summary>
		private CertificateEntry FindLinked(CertificateEntry entry, App.CertificateStorage.ObjectList candidates, bool findIssuer)
		{
			string subject = GetSubjectName(entry.Certificate);
			string issuer = this.GetIssuerName(entry.Certificate);
			if (findIssuer)
			{
				for (int i = 0; i < candidates.Count; i++)
				{
					CertificateEntry candidate = (CertificateEntry)candidates[i];
					string candidateSubject = GetSubjectName(candidate.Certificate);
					if (issuer.Equals(candidateSubject))
					{
						candidates.RemoveAt(i);
						return candidate;
					}
				}
			}
			else
			{
				for (int i = 0; i < candidates.Count; i++)
				{
					CertificateEntry candidate = (CertificateEntry)candidates[i];
					string candidateIssuer = this.GetIssuerName(candidate.Certificate);
					if (subject.Equals(candidateIssuer))
					{
						candidates.RemoveAt(i);
						return candidate;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Selection mirrors the subject branch of SelectCertificate but never stops early. "*"
		/// ends on the last entry, a later exact or normalized match replaces an earlier one, and a
		/// substring match counts only while nothing is selected yet. A byte-for-byte match with
		/// encoded overrides all of these.
		/// </summary>
		public override Pkcs12Options LoadDocumentBytes(string subject, byte[] encoded)
		{
			CertificateEntry selected = null;
			for (int i = 0; i < this.Certificates.Count; i++)
			{
				CertificateEntry entry = (CertificateEntry)this.Certificates[i];
				string entrySubject = GetSubjectName(entry.Certificate);
				// With "*" every entry is assigned in turn, so the last certificate in chain order
				// wins.
				if (subject.Equals("*"))
				{
					selected = entry;
				}
				else if (StringHelper.EqualsIgnoreCase(entrySubject, subject) || StringHelper.EqualsIgnoreCase(CertificateHelper.NormalizeDn(entrySubject), CertificateHelper.NormalizeDn(subject)))
				{
					selected = entry;
				}
				else if (selected == null)
				{
					if (entrySubject.ToLower(System.Globalization.CultureInfo.InvariantCulture).IndexOf(subject.ToLower(System.Globalization.CultureInfo.InvariantCulture), System.StringComparison.OrdinalIgnoreCase) > -1 || CertificateHelper.NormalizeDn(entrySubject).ToLower(System.Globalization.CultureInfo.InvariantCulture).IndexOf(CertificateHelper.NormalizeDn(subject.ToLower(System.Globalization.CultureInfo.InvariantCulture)), System.StringComparison.OrdinalIgnoreCase) > -1)
					{
						selected = entry;
					}
				}
				// The comparison runs on every entry, so the unwrapped encoded certificate wins
				// over any subject match found before or after it.
				if (StringHelper.BytesEqual(CertificateHelper.UnwrapEnvelope(encoded), GetRawData(entry.Certificate)))
				{
					selected = entry;
				}
			}
			Pkcs12Options options = new Pkcs12Options();
			// No match of any kind throws 272; there is no public-key-only fallback here.
			if (selected != null)
			{
				this.SelectedId = GetSubjectName(selected.Certificate);
				byte[] raw = GetRawData(selected.Certificate);
				options.SetPayload(raw);
				options.SetEffectiveDate(GetValidFrom(selected.Certificate));
				options.SetExpirationDate(GetValidTo(selected.Certificate));
				options.SetExtensions(this.GetExtensions(selected.Certificate));
				options.SetIssuer(GetIssuerName(selected.Certificate));
				options.SetIssuerAsn(this.GetIssuerNameEncoded(selected.Certificate));
				options.SetCertificateName(selected.SubjectName);
				options.SetPublicKeyAlgorithm(this.GetKeyAlgorithm(selected.Certificate));
				options.SetPublicKeyLength(this.GetKeySize(selected.Certificate));
				options.SetSerialNumber(GetSerialNumber(selected.Certificate));
				options.SetSignatureAlgorithm(GetSignatureAlgorithm(selected.Certificate));
				options.SetSubject(SelectedId);
				options.SetSubjectAsn(CertificateStoreBase.GetSubjectNameEncoded(selected.Certificate));
				// Thumbprints are computed over the DER bytes of the certificate itself.
				options.SetMd5Thumbprint(CertificateHelper.DecryptToText("MD5", raw));
				options.SetSha1Thumbprint(CertificateHelper.DecryptToText("SHA1", raw));
				options.SetSha256Thumbprint(CertificateHelper.DecryptToText("SHA256", raw));
				options.SetCertificateVersion(GetVersion(selected.Certificate));
				options.SetFriendlyName(selected.FriendlyName);
			}
			else
			{
				throw new EngineException(272, "Cannot find specified certificate.");
			}
			// LastResult keeps the raw certificate bytes of the last successful selection.
			this.LastResult = options.GetPayload();
			return options;
		}

		/// <summary>
		/// Builds an empty PKCS#7 ContentInfo. The outer content type is 1.2.840.113549.1.7.2,
		/// signedData, and the inner content type is 1.2.840.113549.1.7.1, data, with both marked
		/// primitive, ready for AppendCertificate.
		/// </summary>
		public static ContentInfo2 CreateSignedData()
		{
			ContentInfo2 contentInfo = new ContentInfo2();
			contentInfo.ExplicitContent = new TaggedElement();
			TbsCertificate3 signedData = new TbsCertificate3();
			contentInfo.ExplicitContent.Inner = signedData;
			signedData.issuer.ContentTypeHeader.oidString = "1.2.840.113549.1.7.1";
			signedData.issuer.ContentTypeHeader.SetConstructed(false);
			signedData.issuer.ExplicitContent.SetConstructed(false);
			contentInfo.ContentTypeHeader.oidString = "1.2.840.113549.1.7.2";
			return contentInfo;
		}

		/// <summary>
		/// Missing layers are created first, so a bare ContentInfo2 can also be passed in. The
		/// certificate bytes are strictly decoded as X.509 and added to the signed data's
		/// certificate set.
		/// </summary>
		public static void AppendCertificate(ContentInfo2 contentInfo, byte[] certificateData)
		{
			if (contentInfo.ExplicitContent == null)
			{
				contentInfo.ExplicitContent = new TaggedElement();
			}

			// The cast accepts null but throws if Inner holds some other type.
			TbsCertificate3 signedData = (TbsCertificate3)contentInfo.ExplicitContent.Inner;
			if (signedData == null)
			{
				signedData = new TbsCertificate3();
				contentInfo.ExplicitContent.Inner = signedData;
				signedData.issuer.ContentTypeHeader.oidString = "1.2.840.113549.1.7.1";
				signedData.issuer.ContentTypeHeader.SetConstructed(false);
				signedData.issuer.ExplicitContent.SetConstructed(false);
			}

			CertificateChoice choice = new CertificateChoice();
			X509Certificate3 certificate = new X509Certificate3();
			certificate.DecodeExact(certificateData);
			choice.Certificate = certificate;
			signedData.optionalFieldZero.AddChild(choice);
            return;
		}

		public byte[] FindLeafCertificate()
		{
			if (this.Certificates.Count == 0)
			{
				return null;
			}
			else
			{
				try
				{
					// Names are computed once up front to avoid re-deriving them in the quadratic
					// loop.
					string[] issuers = new string[this.Certificates.Count];
					string[] subjects = new string[this.Certificates.Count];
					for (int i = 0; i < this.Certificates.Count; i++)
					{
						issuers[i] = this.GetIssuerName(((CertificateEntry)this.Certificates[i]).Certificate);
						subjects[i] = GetSubjectName(((CertificateEntry)this.Certificates[i]).Certificate);
					}
					for (int i = 0; i < this.Certificates.Count; i++)
					{
						bool hasIssuer = false;
						bool issuesOther = false;
						for (int j = 0; j < this.Certificates.Count; j++)
						{
							if (j != i)
							{
								if (!hasIssuer && issuers[i].Equals(subjects[j]))
								{
									hasIssuer = true;
								}
								if (!issuesOther && subjects[i].Equals(issuers[j]))
								{
									issuesOther = true;
								}
							}
						}
						if (hasIssuer && !issuesOther)
						{
							return this.GetRawData(((CertificateEntry)this.Certificates[i]).Certificate);
						}
					}
					return null;
				}
				catch (System.Exception)
				{
				}
				return null;
			}
		}
	}

	/// <summary>
	/// Base store. WriteDocumentPage loads the data into Certificates and, when the store has a
	/// key, into PrimaryKey, Attributes and possibly PublicKeyBlob. The selection methods then read
	/// these fields.
	/// </summary>
	internal class CertificateStoreBase : PdfConstants, IPdfDocumentHandle, System.IDisposable
	{
		/// <summary>
		/// Key taken from the store's active key; SelectCertificate refreshes it when another
		/// certificate is chosen.
		/// </summary>
		protected internal KeyDataBase PrimaryKey;
		protected internal int ContentType;
		/// <summary>
		/// Kept after loading so that SelectCertificate can switch the active key to the chosen
		/// subject.
		/// </summary>
		private CertificateStore store;
		protected internal string Alias = "";
		protected internal App.CertificateStorage.ObjectList Certificates = new App.CertificateStorage.ObjectList();
		protected internal string SelectedId = "";
		protected internal byte[] RawData = PdfConstants.EmptyBytes;
		protected internal string Password = "";
		/// <summary>
		/// Non-empty only for a store whose active key has no private material; its presence
		/// switches SelectCertificate into key-only output.
		/// </summary>
		protected internal byte[] PublicKeyBlob = PdfConstants.EmptyBytes;
		protected internal byte[] LastResult = PdfConstants.EmptyBytes;
		protected internal System.Collections.Hashtable Attributes = new System.Collections.Hashtable();

		protected internal CertificateStoreBase() : base(new object())
		{
		}

		/// <summary>
		/// "*" is turned into an empty alias; the alias is passed to CreateKeyFromState, so it must
		/// be set before WriteDocumentPage to take effect.
		/// </summary>
		public void SetAlias(string alias)
		{
			this.Alias = StringHelper.Normalize(alias);
			if (this.Alias.Equals("*"))
			{
				this.Alias = "";
			}
            return;
		}

		/// <summary>
		/// A copy of data is kept in RawData before loading, so later changes to the caller's array
		/// do not reach it.
		/// </summary>
		public virtual void WriteDocumentPage(int storeType, byte[] data, string password)
		{
			this.Password = password;
			this.ContentType = storeType;
			this.RawData = StringHelper.CloneBytes(data);
			this.LoadStore(storeType, data);
            return;
		}

		public virtual void CloseDocument()
		{
            return;
		}

		/// <summary>
		/// For the listed store types, data holds a file name and is replaced by the file's bytes.
		/// Null or empty data loads nothing and raises no error. If a private key exists but no
		/// certificate was found, a self-signed certificate is generated so selection still has an
		/// entry.
		/// </summary>
		private void LoadStore(int storeType, byte[] data)
		{
			if (storeType == 6 || storeType == 8 || storeType == 13 || storeType == 14 || storeType == 16 || storeType == 18 || storeType == 21)
			{
				data = CertificateHelper.ReadAllFileBytes(StringHelper.GetString(data));
			}

			if (data != null && data.Length != 0)
			{
				string traceText = "";
				try
				{
					store = new CertificateStore();
					// The second argument tells the store whether this storeType carries a private
					// key.
					store.LoadBytes(data, CertificateHelper.IsPrivateKeyCode(storeType), this.Password);
					// The trace text is captured only in this case, so the decryption and Argon2
					// checks in the catch block apply only when no active key was produced.
					if (store.ActiveKey() == null)
					{
						traceText = store.GetTraceText();
						throw new EngineException("Invalid certificate data");
					}

					App.CertificateStorage.ObjectList storedCertificates = store.GetAllCertificates();
					for (int i = 0; i < storedCertificates.Count; i++)
					{
						TrustedCertificateEntry stored = (TrustedCertificateEntry)storedCertificates[i];
						CertificateEntry entry = new CertificateEntry();
						entry.Certificate = stored.Certificate;
						entry.SubjectName = GetSubjectName(stored.Certificate);
						this.Certificates.Add(entry);
					}

					if (store.ActiveKey() != null)
					{
						this.PrimaryKey = CertificateHelper.CreateKeyFromState(store.ActiveKey(), this.Alias);
						this.Attributes = store.ActiveKey().Attributes;
						// For a public-key-only entry, the PEM body is used, or failing that an
						// export with its BEGIN and END lines stripped, so PublicKeyBlob holds
						// base64 text without armor.
						if (!store.ActiveKey().HasPrivateKeyMaterial() && store.HasKeyEntry())
						{
							this.PublicKeyBlob = store.ActiveKey().GetPublicKeyPemBody();
							if (this.PublicKeyBlob.Length == 0)
							{
								string pem = CertificateHelper.ExportUnencryptedPkcs8(store.ActiveKey());
								pem = pem.Replace("-----BEGIN PUBLIC KEY-----\r\n", "").Replace("-----END PUBLIC KEY-----\r\n", "");
								this.PublicKeyBlob = StringHelper.GetBytes(pem);
							}
						}
					}
				}
				catch (EngineException ex)
				{
					if (traceText.Contains(CertificateHelper.DecryptionFailureMessage))
					{
						throw new EngineException(280, CertificateHelper.DecryptionFailureMessage);
					}
					if (traceText.Contains(CertificateHelper.Argon2UnavailableMessage))
					{
						throw new EngineException(ErrorUnavailable, CertificateHelper.Argon2UnavailableMessage);
					}
					if (ex.GetCode() == ErrorUnavailable)
					{
						throw ex;
					}
					string message = "The certificate store could not be opened: " + EngineException.GetMessage(ex);
					throw new EngineException(271, message);
				}

				// The generated entry is flagged IsGenerated, which makes the subject branch of
				// SelectCertificate choose it at once.
				if (this.Certificates.Count == 0 && this.PrimaryKey != null && this.PrimaryKey.GetPrivateKey() != null)
				{
					CertificateEntry generated = new CertificateEntry();
					generated.Certificate = CreateSelfSignedEntry(this.PrimaryKey);
					StringHelper.Process(this.GetRawData(generated.Certificate));
					generated.SubjectName = GetSubjectName(generated.Certificate);
					generated.IsGenerated = true;
					this.Certificates.Add(generated);
                    return;
				}
			}
            return;
		}

		/// <summary>
		/// The key is copied into a fresh KeyStore to sign a certificate whose subject is
		/// "CN=pem_key_" followed by a new id, using SHA1. Crypto failures surface as
		/// EngineException.
		/// </summary>
		private static CertificateChoice CreateSelfSignedEntry(KeyDataBase key)
		{
			CertificateChoice choice = new CertificateChoice();
			KeyStore keyStore = new KeyStore();
			CertificateHelper.ImportKeyData(keyStore, key);
			try
			{
				choice.Certificate = CertificateHelper.CreateCertificate(keyStore, "CN=pem_key_" + StringHelper.NewId(), 1, 0, 365, null, null, "SHA1");
			}
			catch (System.Security.Cryptography.CryptographicException ex)
			{
				throw new EngineException(ex);
			}
			return choice;
		}

		public System.Collections.Hashtable GetDocumentProperties()
		{
			return this.Attributes;
		}

		public App.CertificateStorage.ObjectList GetCertificateList()
		{
			return this.Certificates;
		}

		/// <summary>
		/// Thumbprint-only selection.
		/// </summary>
		public virtual Pkcs12Options LoadDocument(string thumbprint)
		{
			return this.SelectCertificate("", "", "", null, thumbprint);
		}

		/// <summary>
		/// Selection by issuer and serial number; both must be non-empty or the subject branch runs
		/// with an empty subject.
		/// </summary>
		public virtual Pkcs12Options LoadDocumentWithPassword(string issuer, string serialNumber)
		{
			return this.SelectCertificate(issuer, serialNumber, "", null, null);
		}

		public virtual Pkcs12Options LoadDocumentBytes(string subject, byte[] encoded)
		{
			return this.SelectCertificate("", "", subject, encoded, null);
		}

		/// <summary>
		/// The mode is chosen per entry in this order: a non-empty thumbprint, then issuer plus
		/// serial, then subject and encoded bytes. If PublicKeyBlob is set, the output describes
		/// that key whatever was selected, and no error is raised when nothing matched.
		/// </summary>
		protected internal virtual Pkcs12Options SelectCertificate(string issuer, string serialNumber, string subject, byte[] encoded, string thumbprint)
		{
			CertificateEntry selected = null;
			if (thumbprint != null)
			{
				// The thumbprint is lowercased once, and each entry's cached thumbprint is
				// compared to it with Equals.
				thumbprint = thumbprint.ToLower(System.Globalization.CultureInfo.InvariantCulture);
			}

			for (int i = 0; i < this.Certificates.Count; i++)
			{
				CertificateEntry entry = (CertificateEntry)this.Certificates[i];
				if (thumbprint != null && thumbprint.Length > 0)
				{
					string entryThumbprint = "";
					// The hash is chosen by hex length: 32 characters means MD5, 40 means SHA1 and
					// 64 means SHA256. Any other length throws 272 on the first entry.
					if (thumbprint.Length == 32)
					{
						entryThumbprint = entry.GetMd5Thumbprint();
					}
					else if (thumbprint.Length == 40)
					{
						entryThumbprint = entry.GetSha1Thumbprint();
					}
					else if (thumbprint.Length == 64)
					{
						entryThumbprint = entry.GetSha256Thumbprint();
					}
					else
					{
						throw new EngineException(272, "Unsupported thumbprint hash algorithm.");
					}

					if (!entryThumbprint.Equals(thumbprint))
					{
						continue;
					}

					// The first thumbprint match wins.
					selected = entry;
					break;
				}
				else if (issuer.Length > 0 && serialNumber.Length > 0)
				{
					string entryIssuer = this.GetIssuerName(entry.Certificate);
					string entrySerial = this.GetSerialNumber(entry.Certificate);
					// The issuer must match exactly, while the serial is compared
					// case-insensitively. There is no break, so the last matching entry wins.
					if (entryIssuer.Equals(issuer) && entrySerial.ToUpper(System.Globalization.CultureInfo.InvariantCulture).Equals(serialNumber.ToUpper(System.Globalization.CultureInfo.InvariantCulture)))
					{
						selected = entry;
					}
				}
				else
				{
					string entrySubject = GetSubjectName(entry.Certificate);
					// "*" or a generated certificate selects the current entry and stops.
					if (subject.Equals("*") || entry.IsGenerated)
					{
						selected = entry;
						break;
					}

					if (StringHelper.EqualsIgnoreCase(entrySubject, subject) || StringHelper.EqualsIgnoreCase(CertificateHelper.NormalizeDn(entrySubject), CertificateHelper.NormalizeDn(subject)))
					{
						selected = entry;
						break;
					}
					else if (selected == null)
					{
						// Substring fallback: the subject is searched both raw and normalized, but
						// only while no earlier entry has been selected.
						if (entrySubject.ToLower(System.Globalization.CultureInfo.InvariantCulture).IndexOf(subject.ToLower(System.Globalization.CultureInfo.InvariantCulture), System.StringComparison.OrdinalIgnoreCase) > -1 || CertificateHelper.NormalizeDn(entrySubject).ToLower(System.Globalization.CultureInfo.InvariantCulture).IndexOf(CertificateHelper.NormalizeDn(subject.ToLower(System.Globalization.CultureInfo.InvariantCulture)), System.StringComparison.OrdinalIgnoreCase) > -1)
						{
							selected = entry;
						}
					}

					// An exact match with the unwrapped encoded bytes replaces any substring pick
					// made so far.
					if (StringHelper.BytesEqual(CertificateHelper.UnwrapEnvelope(encoded), this.GetRawData(entry.Certificate)))
					{
						selected = entry;
					}
				}
			}

			Pkcs12Options options = new Pkcs12Options();
			if (this.PublicKeyBlob != null && this.PublicKeyBlob.Length != 0)
			{
				options.SetPayload(this.PublicKeyBlob);
				// Key type codes 1 to 4 map to algorithm names; any other code leaves the
				// algorithm unset.
				if (this.PrimaryKey.GetKeyType() == 1)
				{
					options.SetPublicKeyAlgorithm("RSA_RSA");
				}
				else if (this.PrimaryKey.GetKeyType() == 2)
				{
					options.SetPublicKeyAlgorithm("X957_DSA");
				}
				else if (this.PrimaryKey.GetKeyType() == 3)
				{
					options.SetPublicKeyAlgorithm("IdEcPublicKey");
				}
				else if (this.PrimaryKey.GetKeyType() == 4)
				{
					options.SetPublicKeyAlgorithm("EdDSA");
				}

				// Thumbprints here are taken over the public key blob after EnsureSignBit, not
				// over a certificate.
				byte[] keyData = CertificateHelper.EnsureSignBit(this.PublicKeyBlob);
				options.SetMd5Thumbprint(CertificateHelper.DecryptToText("MD5", keyData));
				options.SetSha1Thumbprint(CertificateHelper.DecryptToText("SHA1", keyData));
				options.SetSha256Thumbprint(CertificateHelper.DecryptToText("SHA256", keyData));
				if (this.PrimaryKey != null)
				{
					options.SetPublicKeyLength(this.PrimaryKey.GetKeySize());
				}

				// Validity dates come from JWK attributes when the key store supplied them.
				if (SystemUtilities.ContainsSynchronized(this.Attributes, "JWK-NotBefore"))
				{
					options.SetEffectiveDate((string)SystemUtilities.GetSynchronized(this.Attributes, "JWK-NotBefore"));
				}

				if (SystemUtilities.ContainsSynchronized(this.Attributes, "JWK-NotAfter"))
				{
					options.SetExpirationDate((string)SystemUtilities.GetSynchronized(this.Attributes, "JWK-NotAfter"));
				}
			}
			else
			{
				if (selected != null)
				{
					this.SelectedId = GetSubjectName(selected.Certificate);
					// Selecting by subject in the store moves its active key to the chosen
					// certificate, so PrimaryKey and Attributes follow the selection.
					if (this.store != null)
					{
						this.store.SelectBySubject(this.SelectedId);
						this.PrimaryKey = CertificateHelper.CreateKeyFromState(this.store.ActiveKey(), this.Alias);
						this.Attributes = this.store.ActiveKey().Attributes;
					}

					byte[] raw = this.GetRawData(selected.Certificate);
					options.SetPayload(raw);
					options.SetEffectiveDate(GetValidFrom(selected.Certificate));
					options.SetExpirationDate(GetValidTo(selected.Certificate));
					options.SetExtensions(this.GetExtensions(selected.Certificate));
					options.SetIssuer(this.GetIssuerName(selected.Certificate));
					options.SetIssuerAsn(this.GetIssuerNameEncoded(selected.Certificate));
					options.SetCertificateName(selected.SubjectName);
					options.SetPublicKeyAlgorithm(this.GetKeyAlgorithm(selected.Certificate));
					options.SetPublicKeyLength(this.GetKeySize(selected.Certificate));
					options.SetSerialNumber(GetSerialNumber(selected.Certificate));
					options.SetSignatureAlgorithm(GetSignatureAlgorithm(selected.Certificate));
					options.SetSubject(this.SelectedId);
					options.SetSubjectAsn(GetSubjectNameEncoded(selected.Certificate));
					options.SetMd5Thumbprint(CertificateHelper.DecryptToText("MD5", raw));
					options.SetSha1Thumbprint(CertificateHelper.DecryptToText("SHA1", raw));
					options.SetSha256Thumbprint(CertificateHelper.DecryptToText("SHA256", raw));
					options.SetCertificateVersion(this.GetVersion(selected.Certificate));
					options.SetFriendlyName(selected.FriendlyName);
					// IsEnabled reports whether the chosen certificate was generated by LoadStore.
					options.SetIsEnabled(selected.IsGenerated);
                }
                else
				{
					throw new EngineException(272, "Cannot find specified certificate.");
				}
			}

			// LastResult holds the payload: the public key blob in key-only mode, otherwise the
			// certificate bytes.
			this.LastResult = options.GetPayload();
			return options;
		}

		public virtual void OpenDocument(string name)
		{
			throw new EngineException(ErrorNotSupported, "Not implemented.");
		}

		/// <summary>
		/// A copy of the DER encoding is returned, so callers may change it.
		/// </summary>
		protected internal byte[] GetRawData(CertificateChoice certificate)
		{
			return StringHelper.CloneBytes(certificate.GetEncodedForm());
		}

		/// <summary>
		/// NotBefore is parsed according to its time tag, converted to local time and formatted as
		/// dd-MMM-yyyy HH:mm:ss; GetValidTo does the same with NotAfter.
		/// </summary>
		protected internal string GetValidFrom(CertificateChoice certificate)
		{
			return DateTimeValue.FormatDateTime(CertificateHelper.ToLocalTime(CertificateHelper.ParseTimeValue(certificate.Certificate.Tbs.ValidityPeriod.NotBefore.expectedTag, certificate.Certificate.Tbs.ValidityPeriod.NotBefore.timeString)), "dd-MMM-yyyy HH:mm:ss");
		}

		protected internal string GetValidTo(CertificateChoice certificate)
		{
			return DateTimeValue.FormatDateTime(CertificateHelper.ToLocalTime(CertificateHelper.ParseTimeValue(certificate.Certificate.Tbs.ValidityPeriod.NotAfter.expectedTag, certificate.Certificate.Tbs.ValidityPeriod.NotAfter.timeString)), "dd-MMM-yyyy HH:mm:ss");
		}

		protected internal App.CertificateStorage.ObjectList GetExtensions(CertificateChoice certificate)
		{
			// Extensions are decoded only when their length is known; otherwise an empty list is
			// returned.
			if (certificate.Certificate.Tbs.Extensions.lengthKnown)
			{
				ExtensionSequence extensions = new ExtensionSequence();
				extensions.DecodeExact(certificate.Certificate.Tbs.Extensions.content);
				return CertificateHelper.BuildExtensionList(extensions);
			}
			else
			{
				return new App.CertificateStorage.ObjectList();
			}
		}

		protected internal string GetIssuerName(CertificateChoice certificate)
		{
			return CertificateHelper.ToBase64(certificate.Certificate.Tbs.Issuer.Entries);
		}

		protected internal string GetIssuerNameEncoded(CertificateChoice certificate)
		{
			return CertificateHelper.ToBase64Wrapped(certificate.Certificate.Tbs.Issuer.Entries, true);
		}

		protected internal static string GetKeyAlgorithmParameters(CertificateChoice certificate)
		{
			return CertificateHelper.ToPemPublicKey(certificate.Certificate.Tbs.SubjectPublicKey);
		}

		protected internal string GetKeyAlgorithm(CertificateChoice certificate)
		{
			return CertificateHelper.GetPublicKeyAlgorithmName(certificate.Certificate.Tbs.SubjectPublicKey);
		}

		protected internal int GetKeySize(CertificateChoice certificate)
		{
			return CertificateHelper.GetKeySizeInBits(certificate.Certificate.Tbs.SubjectPublicKey);
		}

		/// <summary>
		/// The unsigned serial is rendered in upper-case hex and left-padded to two digits per
		/// content byte. For example, bytes 00 1A give "1A", which is padded to "001A".
		/// </summary>
		protected internal string GetSerialNumber(CertificateChoice certificate)
		{
			byte[] serial = certificate.Certificate.Tbs.Serial.content;
			string hex = (new BigNumber(1, serial)).ToRadixString(16).ToUpper(System.Globalization.CultureInfo.InvariantCulture);
			for (int i = hex.Length; i < serial.Length * 2; i++)
			{
				hex = "0" + hex;
			}
			return hex;
		}

		protected internal string GetSignatureAlgorithm(CertificateChoice certificate)
		{
			return CertificateHelper.GetSignatureAlgorithmName(certificate.Certificate.SignatureAlgorithm.AlgorithmOid.oidString);
		}

		protected internal static string GetSubjectName(CertificateChoice certificate)
		{
			return CertificateHelper.ToBase64(certificate.Certificate.Tbs.Subject.Entries);
		}

		protected internal static string GetSubjectNameEncoded(CertificateChoice certificate)
		{
			return CertificateHelper.ToBase64Wrapped(certificate.Certificate.Tbs.Subject.Entries, true);
		}

		protected internal string GetVersion(CertificateChoice certificate)
		{
			// The X.509 version field is zero-based, so 0 gives V1 and 2 gives V3; unknown values
			// give an empty string.
			switch (((VersionNumber)certificate.Certificate.Tbs.Version.Inner).intValue)
			{
				case 0:
				{
					return "V1";
				}
				case 1:
				{
					return "V2";
				}
				case 2:
				{
					return "V3";
				}
				default:
				{
					return "";
				}
			}
		}

		/// <summary>
		/// The name argument is ignored; the store's private key is returned, or null when no key
		/// was loaded.
		/// </summary>
		public virtual IPdfObject GetNamedItem(string name)
		{
			if (this.PrimaryKey != null)
			{
				return this.PrimaryKey.GetPrivateKey();
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// PrimaryKey takes priority. Otherwise the same selection rules as LoadDocumentBytes are
		/// used, except that subject equality here is case-sensitive and not normalized. The result
		/// is null when nothing matched.
		/// </summary>
		public virtual EcParameters CreateDocumentPart(string subject, byte[] encoded)
		{
			if (this.PrimaryKey != null)
			{
				return this.PrimaryKey.GetPublicKey();
			}
			else
			{
				CertificateEntry selected = null;
				for (int i = 0; i < this.Certificates.Count; i++)
				{
					CertificateEntry entry = (CertificateEntry)this.Certificates[i];
					if (subject.Equals("*"))
					{
						selected = entry;
					}
					else if (GetSubjectName(entry.Certificate).Equals(subject))
					{
						selected = entry;
					}
					else if (selected == null && GetSubjectName(entry.Certificate).IndexOf(subject, System.StringComparison.OrdinalIgnoreCase) > -1)
					{
						selected = entry;
					}

					if (StringHelper.BytesEqual(CertificateHelper.UnwrapEnvelope(encoded), this.GetRawData(entry.Certificate)))
					{
						selected = entry;
					}
				}

				if (selected == null)
				{
					return null;
				}

				return this.GetPublicKeyOf(selected.Certificate);
			}
		}

		protected internal EcParameters GetPublicKeyOf(CertificateChoice certificate)
		{
			if (certificate == null)
			{
				return null;
			}
			else
			{
				return CertificateHelper.CreatePublicKeyParameter(certificate.Certificate.Tbs.SubjectPublicKey);
			}
		}

		/// <summary>
		/// Returns a "PUBLIC KEY" PEM for the selected certificate's key, falling back to
		/// PrimaryKey. With neither, empty key bytes are armored.
		/// </summary>
		public virtual string HashDocumentData(string subject, byte[] encoded)
		{
			CertificateEntry selected = null;
			for (int i = 0; i < this.Certificates.Count; i++)
			{
				CertificateEntry entry = (CertificateEntry)this.Certificates[i];
				if (subject.Equals("*"))
				{
					selected = entry;
				}
				else if (GetSubjectName(entry.Certificate).Equals(subject))
				{
					selected = entry;
				}
				else if (selected == null && GetSubjectName(entry.Certificate).IndexOf(subject, System.StringComparison.OrdinalIgnoreCase) > -1)
				{
					selected = entry;
				}

				if (StringHelper.BytesEqual(CertificateHelper.UnwrapEnvelope(encoded), this.GetRawData(entry.Certificate)))
				{
					selected = entry;
				}
			}

			byte[] keyData = PdfConstants.EmptyBytes;
			EcParameters publicKey = null;
			if (selected != null && selected.Certificate != null)
			{
				publicKey = this.GetPublicKeyOf(selected.Certificate);
				this.GetKeyAlgorithm(selected.Certificate);
			}
			else if (this.PrimaryKey != null)
			{
				publicKey = this.PrimaryKey.GetPublicKey();
				if (this.PrimaryKey.GetKeyType() != 1 && this.PrimaryKey.GetKeyType() != 2 && this.PrimaryKey.GetKeyType() != 3 && this.PrimaryKey.GetKeyType() == 4)
				{
					;
				}
			}

			if (publicKey != null)
			{
				keyData = publicKey.GetEncoded();
			}

			return StringHelper.ToAsciiString(StringHelper.ToPem(keyData, "PUBLIC KEY"));
		}

		public virtual string GetDocumentTag(string name)
		{
			// Content types 20 and 23 always throw 288. For other types, the private key is
			// exported as a "PRIVATE KEY" PEM, and any failure gives null.
			if (this.ContentType != 20 && this.ContentType != 23)
			{
				try
				{
					if (this.PrimaryKey == null)
					{
						return null;
					}
					else
					{
						IPdfObject privateKey = this.PrimaryKey.GetPrivateKey();
						byte[] keyData = PdfConstants.EmptyBytes;
						if (privateKey != null)
						{
							keyData = privateKey.GetEncoded();
						}

						return StringHelper.ToAsciiString(StringHelper.ToPem(keyData, "PRIVATE KEY"));
					}
				}
				catch (System.Exception)
				{
				}
				return null;
			}
			else
			{
				throw new EngineException(288, "PKCS#11 private key cannot be exported");
			}
		}

		public virtual bool HasDocumentTag(string name)
		{
			try
			{
				if (this.ContentType != 20 && this.ContentType != 23)
				{
					if (this.PrimaryKey == null)
					{
						return false;
					}
					else
					{
						return this.PrimaryKey.GetPrivateKey() != null;
					}
				}
				else
				{
					// For types 20 and 23, a missing or non-ulong handle attribute throws inside
					// the try and yields false.
					return (ulong)SystemUtilities.GetSynchronized(this.Attributes, "PKCS11_PRIVATE_KEY_HANDLE") != 0;
				}
			}
			catch (System.Exception)
			{
			}
			return false;
		}

		public virtual string GetDocumentValue(string name)
		{
			return "";
		}

		/// <summary>
		/// Returns the key type when a key is loaded, 0 for an empty store, and -1 for certificates
		/// without a key.
		/// </summary>
		public virtual int GetPageCount()
		{
			if (this.PrimaryKey == null)
			{
				if (this.Certificates.Count <= 0)
				{
					return 0;
				}
				else
				{
					return -1;
				}
			}
			else
			{
				return this.PrimaryKey.GetKeyType();
			}
		}

		/// <summary>
		/// The last entry whose stored SubjectName equals subjectName is used, falling back to the
		/// first entry. The certificate comes first in the list, followed by the issuers BuildChain
		/// finds.
		/// </summary>
		public virtual Certificate2[] GetPageList(string subjectName)
		{
			App.CertificateStorage.ObjectList chain = new App.CertificateStorage.ObjectList();
			CertificateChoice selected = null;
			for (int i = 0; i < this.Certificates.Count; i++)
			{
				CertificateEntry entry = (CertificateEntry)this.Certificates[i];
				if (entry.SubjectName.Equals(subjectName))
				{
					selected = entry.Certificate;
				}
			}

			if (selected == null && this.Certificates.Count > 0)
			{
				selected = ((CertificateEntry)this.Certificates[0]).Certificate;
			}

			if (selected != null)
			{
				chain.Add(new Certificate2(StringHelper.ToPem(this.GetRawData(selected), "CERTIFICATE")));
				this.BuildChain(selected, chain);
			}

			return (Certificate2[])chain.ToArray(typeof(Certificate2));
		}

		/// <summary>
		/// The recursion stops at a self-issued certificate. An issuer candidate is added only if
		/// it verifies the certificate's signature; candidates that fail, or that throw
		/// CryptographicException, are skipped and the search continues. The first verified issuer
		/// is followed and the rest are ignored.
		/// </summary>
		private void BuildChain(CertificateChoice certificate, App.CertificateStorage.ObjectList chain)
		{
			string subject = GetSubjectName(certificate);
			string issuer = this.GetIssuerName(certificate);
			if (subject.Equals(issuer))
			{
				return;
			}
			else
			{
				for (int i = 0; i < this.Certificates.Count; i++)
				{
					CertificateEntry entry = (CertificateEntry)this.Certificates[i];
					string entrySubject = GetSubjectName(entry.Certificate);
					if (issuer.Equals(entrySubject))
					{
						Certificate2 issuerCertificate = new Certificate2(StringHelper.ToPem(this.GetRawData(entry.Certificate), "CERTIFICATE"));
						try
						{
							if (CertificateHelper.VerifyCertificateSignature(certificate.Certificate, issuerCertificate))
							{
								chain.Add(issuerCertificate);
								this.BuildChain(entry.Certificate, chain);
								break;
							}
						}
						catch (System.Security.Cryptography.CryptographicException)
						{
						}
					}
				}
                return;
			}
		}

		/// <summary>
		/// Every loaded certificate is passed to the manager as PEM with its subject, issuer and
		/// serial; the last argument is always false here.
		/// </summary>
		public virtual void SetDocumentHandler(CertificateManager manager)
		{
			for (int i = 0; i < this.Certificates.Count; i++)
			{
				CertificateChoice certificate = ((CertificateEntry)this.Certificates[i]).Certificate;
				manager.WriteCertList(StringHelper.ToPem(this.GetRawData(certificate), "CERTIFICATE"), GetSubjectName(certificate), this.GetIssuerName(certificate), GetSerialNumber(certificate), false);
			}
            return;
		}

		/// <summary>
		/// This and the following document operations are not supported by certificate stores and
		/// always throw ErrorNotSupported.
		/// </summary>
		public virtual void CreateFormField(string name, int page, int x, int y, Certificate2 certificate, Pkcs12Options options, App.CertificateStorage.ObjectList items, string reason, int flags, string location, string contact, string signer, string extra)
		{
			throw new EngineException(ErrorNotSupported, "Functionality not available");
		}

		public virtual byte[] ReadDocumentData(string name)
		{
			throw new EngineException(ErrorNotSupported, "Functionality not available");
		}

		public virtual void AddDocumentBlob(byte[] data, string name, string type, int flags)
		{
			throw new EngineException(ErrorNotSupported, "Functionality not available");
		}

		public virtual void CreateSignatureField(string name, int page, int x, int y, Certificate2 certificate, Pkcs12Options options, App.CertificateStorage.ObjectList items, string reason, int flags, string location, string contact, string signer)
		{
			throw new EngineException(ErrorNotSupported, "Functionality not available");
		}

		public virtual string ExtractDocumentText(byte[] data, int page, int offset, int length, string format)
		{
			throw new EngineException(ErrorNotSupported, "Functionality not available");
		}

		/// <summary>
		/// No native handle exists, so zero is returned.
		/// </summary>
		public virtual nint GetDocumentHandle()
		{
			return System.IntPtr.Zero;
		}

		public virtual void ReleaseDocument(nint handle)
		{
			throw new EngineException(ErrorNotSupported, "Functionality not available");
		}
	}

	/// <summary>
	/// One loaded certificate plus cached display data. Each thumbprint is computed lazily from the
	/// DER encoding on first request and then reused.
	/// </summary>
	internal class CertificateEntry
	{
		internal CertificateChoice Certificate;
		internal string SubjectName = "";
		internal string FriendlyName = "";
		/// <summary>
		/// True only for the self-signed certificate made by LoadStore.
		/// </summary>
		internal bool IsGenerated;
		internal string Md5Thumbprint = "";

		public string GetMd5Thumbprint()
		{
			// An empty string means not yet computed. With no certificate, the getter keeps
			// returning an empty string.
			if (this.Md5Thumbprint.Length == 0 && this.Certificate != null)
			{
				this.Md5Thumbprint = CertificateHelper.DecryptToText("MD5", this.Certificate.GetEncodedForm());
			}

			return this.Md5Thumbprint;
		}

		internal string Sha1Thumbprint = "";

		public string GetSha1Thumbprint()
		{
			if (this.Sha1Thumbprint.Length == 0 && this.Certificate != null)
			{
				this.Sha1Thumbprint = CertificateHelper.DecryptToText("SHA1", this.Certificate.GetEncodedForm());
			}

			return this.Sha1Thumbprint;
		}

		internal string Sha256Thumbprint = "";

		public string GetSha256Thumbprint()
		{
			if (this.Sha256Thumbprint.Length == 0 && this.Certificate != null)
			{
				this.Sha256Thumbprint = CertificateHelper.DecryptToText("SHA256", this.Certificate.GetEncodedForm());
			}

			return this.Sha256Thumbprint;
		}
	}
}

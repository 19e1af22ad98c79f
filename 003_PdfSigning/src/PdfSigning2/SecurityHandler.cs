namespace PdfSigning2 {
	using System;
	using App.CertificateStorage;
	using System.Collections;
	using System.Collections.Generic;
	using System.Security.Cryptography;
	
	/// <summary>
	/// Holds the cipher providers, the crypt settings read from or chosen for the encryption
	/// dictionary, and three object lists that decide which objects the encrypt, decrypt and
	/// hashing paths touch.
	/// </summary>
	internal class SecurityHandler : CloneableBase
	{
		// constants
		public const int LegacyAlgorithm = 1;
		public const int Rc4Algorithm = 2;
		public const int MaxCompatibleVersion = 6;
		
		// internal variables
		private CryptoProvider _rc4Cipher;
		/// <summary>
		/// _rc4Cipher and _aesCipher are rebuilt by InitializeRc4 and InitializeAes for each
		/// object, because each object gets its own key and, with AES, its own IV, so no cipher
		/// state carries from one object to the next.
		/// </summary>
		private CryptoProvider _aesCipher;
		/// <summary>
		/// Set by ApplySignatureTransform for DocMDP; false when the permission level is 3, which
		/// makes the page walk hash widget annotations but skip every other annotation.
		/// </summary>
		private bool _includeAnnotations;
		private int _handlerId;
		/// <summary>
		/// The signer whose Document, catalog, info dictionary, ID array and signature contents
		/// feed almost every method here; it must be set before reading, writing or hashing.
		/// </summary>
		public AcroFormSigner Document;
		/// <summary>
		/// The catalog's Metadata stream found by PrepareForReading or PrepareEncryptionDictionary,
		/// or null; streams are compared to it by reference so that EncryptMetadata can leave it in
		/// plain form.
		/// </summary>
		protected internal PdfStream MetadataStream;
		public Certificate2 Options;
		
		/// <summary>
		/// Strings and streams that the encrypt and decrypt paths leave as they are: the two
		/// document ID strings and whatever ReadSecurityDictionary collects from the encryption
		/// dictionary. ClearExcludedObjects empties it.
		/// </summary>
		private List<PdfObject> _excludedObjects = new List<PdfObject>();
		/// <summary>
		/// Objects whose extra data holds a cached digest from HashObject or HashPage;
		/// ApplySignatureTransform clears those caches in its finally block, while
		/// ClearPendingObjects empties the list itself.
		/// </summary>
		private List<PdfObject> _hashedObjects = new List<PdfObject>();
		/// <summary>
		/// Strings that DecryptString returns untouched; PrepareForReading fills the list through
		/// Document.GetSignatureContents.
		/// </summary>
		protected internal List<PdfObject> PassThroughObjects = new List<PdfObject>();
		/// <summary>
		/// Crypt method per data kind, coded as ReadCryptMethod returns it: 0 for no filter or CFM
		/// None, 1 for V2, 2 for AESV2, 3 for AESV3 and 4 for any other name. Together with
		/// CryptMethod these pick the cipher branch in every encrypt and decrypt path.
		/// </summary>
		private int _streamCryptMethod = 4;
		private int _stringCryptMethod = 4;
		/// <summary>
		/// Text of the Filter entry; when empty, WriteFilterEntries and WriteFilterName write
		/// DefaultFilterName instead.
		/// </summary>
		protected internal string FilterName = "";
		/// <summary>
		/// When false the metadata stream is neither encrypted nor decrypted;
		/// PrepareEncryptionDictionary forces it back to true when the catalog has no Metadata
		/// stream.
		/// </summary>
		public bool EncryptMetadata = true;
		/// <summary>
		/// StreamVersion drives PrepareEncryptionDictionary's choice of method and is passed to
		/// ComputeObjectKey for streams, StringVersion for strings; a version of 2 adds four fixed
		/// bytes to the MD5 input of the object key.
		/// </summary>
		public int StreamVersion = 1;
		public int StringVersion = 1;
		/// <summary>
		/// KeyBits is read only by PrepareEncryptionDictionary, where 40 selects CryptMethod 1 with
		/// a 40-bit key and any other value gives 128 bits.
		/// </summary>
		public int KeyBits = 128;
		public int MaxKeyBits = 128;
		/// <summary>
		/// CryptMethod mirrors the dictionary's V entry: 1 and 2 select RC4 for all data, 4 defers
		/// to the per-kind crypt methods, and 5 selects the AESV3 branch with a key that
		/// ComputeObjectKey takes unchanged from AppendKeyPrefix.
		/// </summary>
		protected internal int CryptMethod = 2;
		/// <summary>
		/// Key length in bits, read from Length with 40 as default, or set by
		/// PrepareEncryptionDictionary to 40, 128, 256 or 0.
		/// </summary>
		protected internal int KeyLength = 128;
		
		/// <summary>
		/// Only the handler id is stored; IsSameHandler compares against it.
		/// </summary>
		public SecurityHandler(int handlerId)
		{
			_handlerId = handlerId;
			return;
		}
		
		public int GetHandlerId()
		{
			return _handlerId;
		}
		
		public virtual void ClearExcludedObjects()
		{
			// clear the list of excluded objects
			_excludedObjects.Clear();
			return;
		}
		
		/// <summary>
		/// Sends a stream to DecryptStream and a string to DecryptString; any other object type is
		/// rejected with error 868. Only CryptographicException is rewrapped here, so
		/// EngineExceptions from the cipher helpers, which already turn other failures into error
		/// 838, reach the caller as they are.
		/// </summary>
		public void DecryptObject(PdfObject value)
		{
			try {
				if (!(PdfObject.IsType(value, 13))) {
					if (!(PdfObject.IsType(value, 14))) {
						throw new EngineException(868, "Cannot decrypt object " + value.ToString());
					}
					DecryptString((PdfString) value);
				} else {
					DecryptStream((PdfStream) value);
				}
			} catch (CryptographicException ex) {
				// The decrypt failure message keeps the underlying text from
				// EngineException.TextOf, whereas the encrypt path below reports only the object.
				string message = "Failed to decrypt object " + value.ToString() + ". " + EngineException.TextOf(ex);
				throw new EngineException(868, message);
			}
			return;
		}
		
		/// <summary>
		/// Write-side counterpart of DecryptObject; which strings and streams are skipped is
		/// decided inside EncryptString and EncryptStream.
		/// </summary>
		public void EncryptObject(PdfObject value)
		{
			try {
				if (!(PdfObject.IsType(value, 13))) {
					if (!(PdfObject.IsType(value, 14))) {
						throw new EngineException(868, "Cannot encrypt object " + value.ToString());
					}
					EncryptString((PdfString) value);
				} else {
					EncryptStream((PdfStream) value);
				}
			} catch (CryptographicException) {
				throw new EngineException(868, "Failed to encrypt object " + value.ToString());
			}
			return;
		}
		
		/// <summary>
		/// Fills digest with the modification-detection hash the reference's transform asks for,
		/// using the hash algorithm named by DigestCode. For tmIdentity, and for any transform kind
		/// other than DocMDP or FieldMDP, digest is left as it was passed in.
		/// </summary>
		public void ApplySignatureTransform(SignatureDictionaryReference reference, ByteBuffer digest)
		{
			int digestCode = reference.DigestCode;
			// visited guards the recursive walk against reference cycles; it is created here so
			// each signature starts with an empty path.
			IList<PdfObject> visited = (IList<PdfObject>) new List<PdfObject>();
			try {
				if (reference.TransformKind != TransformMethod.tmIdentity) {
					if (reference.TransformKind == TransformMethod.tmDocMDP) {
						// Permission level 3 is the only level that sets _includeAnnotations to
						// false; any other level makes the DocMDP walk hash every annotation, not
						// only widgets.
						_includeAnnotations = (!(reference.PermissionLevel == 3));
						ComputeDocMdpDigest(Document, digestCode, _includeAnnotations, visited, (IList<PdfObject>) _hashedObjects, digest);
					} else if (reference.TransformKind == TransformMethod.tmFieldMDP) {
						ComputeFieldMdpDigest(Document, digestCode, reference, visited, (IList<PdfObject>) _hashedObjects, digest);
					}
				}
			} catch (CryptographicException ex) {
				// Hashing failures surface as error 890 carrying the provider's message.
				throw new EngineException(890, EngineException.TextOf(ex));
			} finally {
				// Runs even after a failure: cached digests live in each object's extra data and
				// HashObject reuses any non-empty cache, so leaving them would let a later
				// signature hash stale values. The list itself is kept; ClearPendingObjects
				// empties it.
				int count = _hashedObjects.Count;
				for (int i = 0; i < count; i++) {
					PdfObject hashed = _hashedObjects[i];
					if (hashed.GetExtraData().Length != 0) {
						hashed.SetExtraData(PdfConstants.EmptyBytes);
					}
				}
			}
			return;
		}
		
		public void SetFilterName(string name)
		{
			FilterName = name;
			return;
		}
		
		/// <summary>
		/// Loads V, Filter and Length from the encryption dictionary, then marks the strings and
		/// streams that CollectEncryptableObjects finds inside it as excluded so they are never
		/// passed through a cipher. Any EngineException raised while reading becomes error 869.
		/// </summary>
		public void ReadSecurityDictionary(PdfDictionary dictionary)
		{
			try {
				// V defaults to 0, which none of the cipher branches accepts, so decrypting under
				// a dictionary without V ends in error 852.
				CryptMethod = dictionary.GetInteger("V", 0, false);
				FilterName = dictionary.GetStringValue("Filter", "", false);
				KeyLength = dictionary.GetInteger("Length", 40, false);
				List<PdfObject> pending = new List<PdfObject>();
				List<PdfObject> found = new List<PdfObject>();
				// The search starts from the dictionary itself, and the found objects are appended
				// to the excluded list rather than replacing earlier exclusions such as the ID
				// strings.
				pending.Add((PdfObject) dictionary);
				CollectEncryptableObjects(pending, found);
				int i = 0;
				while (i < found.Count) {
					_excludedObjects.Add(found[i]);
					i++;
				}
			} catch (EngineException) {
				throw new EngineException(869, "Invalid security handler information.");
			}
			return;
		}
		
		/// <summary>
		/// Must run before decrypting: it resolves the catalog's Metadata stream so the
		/// EncryptMetadata check can recognise it, records the signature contents as pass-through,
		/// and excludes the two ID strings.
		/// </summary>
		public void PrepareForReading(PdfDocument document)
		{
			MetadataStream = null;
			PdfObject value = document.Trailer.ResolveValue("Root", true);
			if (PdfObject.IsType(value, 4)) {
				value = ((PdfDictionary) value).ResolveValue("Metadata", true);
				if (PdfObject.IsType(value, 13)) {
					MetadataStream = (PdfStream) value;
				}
			}
			Document.GetSignatureContents(PassThroughObjects);
			PdfArray id = Document.GetDocumentId();
			// Only an ID array with exactly two entries is excluded; any other shape leaves its
			// strings subject to decryption.
			if (id != null && id.GetCount() == 2) {
				_excludedObjects.Add(id.Get(0));
				_excludedObjects.Add(id.Get(1));
			}
			return;
		}
		
		public void CryptFilterHook(PdfDictionary dictionary, int kind)
		{
			return;
		}
		
		/// <summary>
		/// Looks up the crypt filter dictionaries named by streamFilter and stringFilter, codes
		/// their CFM with ReadCryptMethod, and maps the codes to versions. A name with no
		/// dictionary gives method 0 and version 0, and an unknown CFM gives method 4, which
		/// MapCryptMethodToVersion also turns into version 0.
		/// </summary>
		public void ReadStreamAndStringFilters(PdfDictionary dictionary, string streamFilter, string stringFilter)
		{
			try {
				PdfDictionary filter = dictionary.GetDictionary(streamFilter, false);
				_streamCryptMethod = ReadCryptMethod(filter);
				filter = dictionary.GetDictionary(stringFilter, false);
				_stringCryptMethod = ReadCryptMethod(filter);
				StreamVersion = MapCryptMethodToVersion(_streamCryptMethod);
				StringVersion = MapCryptMethodToVersion(_stringCryptMethod);
			} catch (EngineException) {
				throw new EngineException(869, "Invalid security handler information.");
			}
			return;
		}
		
		/// <summary>
		/// Adds Filter only when the dictionary lacks it, then, for CryptMethod 4 or 5 only, writes
		/// StmF, StrF and the CF dictionary describing the stream and string crypt filters. For
		/// CryptMethod 1 or 2 only Filter is touched.
		/// </summary>
		public void WriteFilterEntries(PdfDictionary dictionary)
		{
			PdfObject value = dictionary.GetValue("Filter");
			if (value == null) {
				PdfName filterName = PdfName.Create(Document.Document);
				if (FilterName.Length == 0) {
					filterName.SetName(DefaultFilterName());
				} else {
					filterName.SetName(FilterName);
				}
				dictionary.AddEntry("Filter", filterName);
			}
			// FillCryptParams may write a filter name into each ByteBuffer; in this class it
			// writes nothing, so both names fall back to StdCF.
			if ((CryptMethod == 4) || (CryptMethod == 5)) {
				PdfDictionary stringFilter = PdfDictionary.Create(Document.Document);
				stringFilter.SetAutoRebuild(true);
				PdfDictionary streamFilter = PdfDictionary.Create(Document.Document);
				streamFilter.SetAutoRebuild(true);
				ByteBuffer stringFilterName = new ByteBuffer();
				ByteBuffer streamFilterName = new ByteBuffer();
				FillCryptParams(stringFilter, 2, stringFilterName);
				FillCryptParams(streamFilter, 1, streamFilterName);
				if ((stringFilterName.ByteCount() == 0)) {
					stringFilterName.PutString("StdCF");
				}
				if ((streamFilterName.ByteCount() == 0)) {
					streamFilterName.PutString("StdCF");
				}
				// Existing StmF and StrF name objects are reused, but their text is overwritten
				// with the chosen names.
				value = dictionary.GetValue("StmF");
				if ((value == null)) {
					value = PdfName.Create(Document.Document);
					dictionary.AddEntry("StmF", value);
				}
				((PdfName) value).SetName(streamFilterName.ToText());
				value = dictionary.GetValue("StrF");
				if ((value == null)) {
					value = PdfName.Create(Document.Document);
					dictionary.AddEntry("StrF", value);
				}
				((PdfName) value).SetName(stringFilterName.ToText());
				PdfDictionary cryptFilters = dictionary.GetDictionary("CF", false);
				if ((cryptFilters == null)) {
					cryptFilters = PdfDictionary.Create(Document.Document);
					cryptFilters.SetAutoRebuild(true);
					dictionary.AddEntry("CF", cryptFilters);
				}
				// WriteCryptFilter throws error 852 for method code 4, so an unrecognised CFM read
				// earlier stops the write here.
				WriteCryptFilter(streamFilter, _streamCryptMethod);
				WriteCryptFilter(stringFilter, _stringCryptMethod);
				cryptFilters.AddEntry(streamFilterName.ToText(), streamFilter);
				// When the stream and string filter names match, for example both StdCF, only the
				// stream filter dictionary is stored under that name, and the string method
				// written into stringFilter is not added to CF.
				if (!(stringFilterName.EqualsText(streamFilterName.ToText()))) {
					cryptFilters.AddEntry(stringFilterName.ToText(), stringFilter);
				}
			}
			return;
		}
		
		/// <summary>
		/// Unlike WriteFilterEntries, this overwrites an existing Filter entry.
		/// </summary>
		public void WriteFilterName(PdfDictionary dictionary)
		{
			if (FilterName.Length == 0) {
				dictionary.SetName("Filter", DefaultFilterName(), true);
			} else {
				dictionary.SetName("Filter", FilterName, true);
			}
			return;
		}
		
		/// <summary>
		/// The base value is empty, so a handler that neither sets FilterName nor overrides this
		/// writes an empty Filter name.
		/// </summary>
		protected internal virtual string DefaultFilterName()
		{
			return "";
		}
		
		protected internal virtual string DefaultCryptFilterName()
		{
			return "";
		}
		
		/// <summary>
		/// When true, WriteCryptFilter leaves the Length entry out of each crypt filter dictionary.
		/// </summary>
		public virtual bool HasNoKeyLength()
		{
			return false;
		}
		
		public virtual void OnPasswordSet(string first, string second)
		{
			return;
		}
		
		public virtual void ApplyDictionaryExtras(PdfDictionary dictionary)
		{
			return;
		}
		
		public virtual void OnSetKeyVersion(PdfDictionary dictionary, int version)
		{
			return;
		}
		
		public virtual void OnSetFilters(PdfDictionary dictionary, string streamFilter, string stringFilter)
		{
			return;
		}
		
		public virtual void OnPrepareWriter(PdfDocument document)
		{
			return;
		}
		
		public virtual void OnReadDictionary(PdfDictionary dictionary)
		{
			return;
		}
		
		public virtual void OnFinalizeDictionary(PdfDictionary dictionary)
		{
			return;
		}
		
		/// <summary>
		/// Called by WriteFilterEntries with kind 2 for the string filter and 1 for the stream
		/// filter; an override may add entries and write a filter name into name, which otherwise
		/// stays empty and becomes StdCF.
		/// </summary>
		protected internal virtual void FillCryptParams(PdfDictionary filter, int kind, ByteBuffer name)
		{
			return;
		}
		
		/// <summary>
		/// Returns 3 only when StreamVersion is 3; PrepareEncryptionDictionary writes an extension
		/// entry only for a positive level.
		/// </summary>
		protected internal virtual int GetExtensionLevel()
		{
			if ((StreamVersion == 3)) {
				return 3;
			}
			return -1;
		}
		
		/// <summary>
		/// Chooses CryptMethod, KeyLength and both per-kind crypt methods from StreamVersion,
		/// EncryptMetadata and KeyBits, raises the document version to match, and for version 3
		/// records an extension level in the catalog. Example: StreamVersion 1 with EncryptMetadata
		/// true and KeyBits 128 gives CryptMethod 2, KeyLength 128 and RC4 for both kinds; the same
		/// with EncryptMetadata false gives CryptMethod 4 with crypt filter method 1, so
		/// WriteFilterEntries writes crypt filters and EncryptStream marks the metadata with a
		/// Crypt filter.
		/// </summary>
		public virtual void PrepareEncryptionDictionary(PdfDocument document)
		{
			MetadataStream = null;
			PdfDictionary catalog = null;
			// The catalog is taken from Document.Document, not from the document argument, which
			// is used only for version upgrades and for creating extension dictionaries.
			PdfObject value = Document.Document.Trailer.ResolveValue("Root", true);
			if (PdfObject.IsType(value, 4)) {
				catalog = (PdfDictionary) value;
				value = catalog.ResolveValue("Metadata", true);
				if (PdfObject.IsType(value, 13)) {
					MetadataStream = (PdfStream) value;
				}
			}
			// Without a Metadata stream there is nothing to leave unencrypted, so EncryptMetadata
			// is reset and the plain RC4 choice below applies.
			if ((MetadataStream == null)) {
				EncryptMetadata = true;
			}
			if (StreamVersion == 1) {
				if (EncryptMetadata) {
					if (KeyBits == 40) {
						CryptMethod = 1;
						KeyLength = 40;
					} else {
						CryptMethod = 2;
						KeyLength = 128;
					}
				} else {
					CryptMethod = 4;
					KeyLength = 128;
				}
				_streamCryptMethod = 1;
				_stringCryptMethod = 1;
				// Cross-reference stream mode asks UpgradeVersion for 1.5; otherwise 1.4 is
				// requested.
				if (document.IsXRefStreamMode()) {
					document.UpgradeVersion(150, "1.5");
				} else {
					document.UpgradeVersion(140, "1.4");
				}
			} else if (StreamVersion == 2) {
				CryptMethod = 4;
				KeyLength = 128;
				_streamCryptMethod = 2;
				_stringCryptMethod = 2;
				document.UpgradeVersion(160, "1.6");
			} else if (StreamVersion == 3) {
				CryptMethod = 5;
				KeyLength = 256;
				_streamCryptMethod = 3;
				_stringCryptMethod = 3;
				document.UpgradeVersion(170, "1.7");
				int level = GetExtensionLevel();
				// catalog is null when Root did not resolve to a dictionary, and then no extension
				// is written.
				if (level > 0 && catalog != null) {
					PdfDictionary extension = catalog.GetDictionary("Extensions", false);
					if (extension == null) {
						extension = PdfDictionary.Create(document);
						extension.SetAutoRebuild(true);
						catalog.AddEntry("Extensions", extension);
					}
					PdfDictionary extensions = extension;
					extension = extensions.GetDictionary("ADBE", false);
					if (extension == null) {
						extension = PdfDictionary.Create(document);
						extension.SetAutoRebuild(true);
						extensions.AddEntry("ADBE", extension);
					}
					string baseVersion = extension.GetStringValue("BaseVersion", "", false);
					// A new ADBE entry gets BaseVersion 1.7 and the computed level; an existing
					// 1.7 entry keeps the higher of its level and ours, so an existing 5 against
					// our 3 stays 5. An entry with any other BaseVersion is left unchanged.
					if (baseVersion.Length == 0) {
						extension.SetName("BaseVersion", "1.7", false);
						extension.SetInteger("ExtensionLevel", level, true);
					} else if (baseVersion.Equals("1.7")) {
						int existingLevel = extension.GetInteger("ExtensionLevel", 0, false);
						if (existingLevel > level) {
							level = existingLevel;
						}
						extension.SetInteger("ExtensionLevel", level, true);
					}
				}
			} else {
				// Any other StreamVersion selects CryptMethod 4 with method 0 for both kinds and
				// no version upgrade; WriteCryptFilter then writes a Length of 0 and an empty CFM
				// name.
				CryptMethod = 4;
				KeyLength = 0;
				_streamCryptMethod = 0;
				_stringCryptMethod = 0;
			}
			// The ID strings are excluded so they are not encrypted; a repeated call adds them
			// again, which does not change the IndexOf checks that read the list.
			PdfArray id = Document.GetDocumentId();
			if (id != null && id.GetCount() == 2) {
				_excludedObjects.Add(id.Get(0));
				_excludedObjects.Add(id.Get(1));
			}
			return;
		}
		
		/// <summary>
		/// Turns any exception from the provider, not only cryptographic ones, into error 838;
		/// final marks the last call for the given data.
		/// </summary>
		protected internal byte[] RunCipherEncrypt(CryptoProvider cipher, byte[] data, int offset, int count, bool final)
		{
			try {
				return cipher.EncryptBlocks(data, offset, count, final);
			} catch (Exception ex) {
				throw new EngineException(838, EngineException.TextOf(ex));
			}
		}
		
		protected internal byte[] RunCipherDecrypt(CryptoProvider cipher, byte[] data, int offset, int count, bool final)
		{
			try {
				return cipher.DecryptBlocks(data, offset, count, final);
			} catch (Exception ex) {
				throw new EngineException(838, EngineException.TextOf(ex));
			}
		}
		
		protected internal virtual void OnBeforeWrite(PdfDocument document)
		{
			return;
		}
		
		public virtual void OnAfterRead(PdfDocument document)
		{
			return;
		}
		
		public virtual void OnSignatureStart(PdfDocument document)
		{
			return;
		}
		
		public virtual void OnSignatureEnd(PdfDocument document)
		{
			return;
		}
		
		/// <summary>
		/// ComputeObjectKey calls this first on an empty buffer; the base adds nothing, so without
		/// an override the object key comes only from the object and generation numbers, and for
		/// CryptMethod 5 it is empty.
		/// </summary>
		protected internal virtual void AppendKeyPrefix(ByteBuffer key)
		{
			return;
		}
		
		/// <summary>
		/// The base throws, so CryptMethod 4 with a per-kind method outside 1 to 3, including 0,
		/// fails to encrypt unless a derived handler overrides the three custom hooks.
		/// </summary>
		protected internal virtual void PrepareCustomEncrypt(PdfObject value)
		{
			throw new EngineException("not supported.");
		}
		
		/// <summary>
		/// The callers ignore the results of the custom block and finish calls; only the bytes
		/// written into output are used.
		/// </summary>
		protected internal virtual bool CustomEncryptBlock(byte[] data, int offset, int count, ByteBuffer output)
		{
			return false;
		}
		
		protected internal virtual bool FinishCustomEncrypt(ByteBuffer output)
		{
			return false;
		}
		
		/// <summary>
		/// Decrypt-side counterpart of PrepareCustomEncrypt, throwing in the same cases.
		/// </summary>
		protected internal virtual void PrepareCustomDecrypt(PdfObject value)
		{
			throw new EngineException("not supported.");
		}
		
		protected internal virtual bool CustomDecryptBlock(byte[] data, int offset, int count, ByteBuffer output)
		{
			return false;
		}
		
		protected internal virtual bool FinishCustomDecrypt(ByteBuffer output)
		{
			return false;
		}
		
		public virtual void ResetState()
		{
			return;
		}
		
		public virtual bool CanPassThroughBytes(byte[] data, int offset, int count)
		{
			return false;
		}
		
		public virtual void OnKeyDerived(ByteBuffer key)
		{
			return;
		}
		
		public virtual void OnPasswordHash(byte[] password, ByteBuffer hash)
		{
			return;
		}
		
		public virtual bool IsValidUserKey(byte[] key)
		{
			return false;
		}
		
		public virtual int GetPermissions()
		{
			return 0;
		}
		
		/// <summary>
		/// Empties the list of hashed objects whatever value is passed; the digests cached in the
		/// objects' extra data are not cleared here.
		/// </summary>
		public virtual void ClearPendingObjects(PdfObject value)
		{
			_hashedObjects.Clear();
			return;
		}
		
		public virtual bool CheckRecipientSet(TextBuilder first, TextBuilder second, TextBuilder third)
		{
			return false;
		}
		
		public virtual void ApplyCryptFlags(bool[] flags)
		{
			return;
		}
		
		public virtual void FinalizeKeyBuffer(ByteBuffer key)
		{
			return;
		}
		
		/// <summary>
		/// Writes Length in bytes, AuthEvent DocOpen and CFM for one crypt filter: method 1 gives
		/// 16 and V2, 2 gives 16 and AESV2, 3 gives 32 and AESV3, and 0 gives 0 with an empty CFM
		/// name. Any other code, such as the 4 that ReadCryptMethod returns for an unknown CFM,
		/// raises error 852.
		/// </summary>
		private void WriteCryptFilter(PdfDictionary filter, int method)
		{
			int length;
			string cfm = "";
			if (method == 1) {
				length = 16;
				cfm = "V2";
			} else if (method == 2) {
				length = 16;
				cfm = "AESV2";
			} else if (method == 3) {
				length = 32;
				cfm = "AESV3";
			} else if (method == 0) {
				length = 0;
			} else {
				throw new EngineException(852, "Unsupported encryption algorithm: " + method.ToString());
			}
			// The length is stored through PdfReal.SetInt, the same way other integers in this
			// file are written.
			PdfReal lengthValue = PdfReal.Create(Document.Document);
			lengthValue.SetInt(length);
			PdfName authEvent = PdfName.Create(Document.Document);
			authEvent.SetName("DocOpen");
			PdfName cfmName = PdfName.Create(Document.Document);
			cfmName.SetName(cfm);
			if (!(HasNoKeyLength())) {
				filter.AddEntry("Length", lengthValue);
			}
			filter.AddEntry("AuthEvent", authEvent);
			filter.AddEntry("CFM", cfmName);
			return;
		}
		
		/// <summary>
		/// Codes 1 to 3 map to themselves; 0, 4 and anything else become version 0.
		/// </summary>
		private int MapCryptMethodToVersion(int method)
		{
			if (method == 1) {
				return 1;
			} else if (method == 2) {
				return 2;
			} else if (method == 3) {
				return 3;
			} else {
				return 0;
			}
			
		}
		
		/// <summary>
		/// A missing dictionary and an absent or None CFM both give 0; names are matched exactly
		/// and case-sensitively.
		/// </summary>
		private int ReadCryptMethod(PdfDictionary filter)
		{
			if (filter == null) {
				return 0;
			}
			string cfm = filter.GetStringValue("CFM", "None", false);
			if (cfm.Equals("None")) {
				return 0;
			}
			if (cfm.Equals("V2")) {
				return 1;
			}
			if (cfm.Equals("AESV2")) {
				return 2;
			}
			if (cfm.Equals("AESV3")) {
				return 3;
			}
			return 4;
		}
		
		/// <summary>
		/// Treats pending as a queue: the front container is scanned, nested dictionaries and
		/// arrays are queued at the back, and each string or stream met, whether a container's
		/// child or a pending item itself, is added to found. The outer while runs until pending is
		/// empty, so the nesting is visited level by level; no visited set is kept, so a container
		/// reached through two paths is scanned twice.
		/// </summary>
		private void CollectEncryptableObjects(List<PdfObject> pending, List<PdfObject> found)
		{
			while (pending.Count > 0) {
				for (int i = 0; i < pending.Count; i++) {
					PdfObject current = pending[0];
					int count;
					if ((PdfObject.IsType(current, 1)) || (PdfObject.IsType(current, 4))) {
						PdfDictionary dictionary = null;
						PdfArray array = null;
						if (PdfObject.IsType(current, 4)) {
							dictionary = (PdfDictionary) current;
							count = dictionary.GetCount();
						} else {
							array = (PdfArray) current;
							count = array.GetCount();
						}
						for (int j = 0; j < count; j++) {
							if (dictionary != null) {
								current = dictionary.GetObjectAt(j);
							} else {
								current = array.Get(j);
							}
							if ((PdfObject.IsType(current, 13)) || (PdfObject.IsType(current, 14))) {
								found.Add(current);
							} else if ((PdfObject.IsType(current, 4)) || (PdfObject.IsType(current, 1))) {
								pending.Add(current);
							}
						}
					} else if ((PdfObject.IsType(current, 14)) || (PdfObject.IsType(current, 13))) {
						found.Add(current);
					}
					// Each pass reads pending[0], so removing index 0 advances the queue whatever
					// the for counter is.
					pending.RemoveAt(0);
				}
			}
			return;
		}
		
		/// <summary>
		/// Cross-reference streams are left as they are. Otherwise the decoded data is taken and
		/// the pending data cleared, then the stream is either marked with a Crypt filter when it
		/// is unencrypted metadata, returned unchanged when excluded, or encrypted with the cipher
		/// that CryptMethod and _streamCryptMethod select.
		/// </summary>
		private void EncryptStream(PdfStream stream)
		{
			PdfDictionary dictionary = stream.GetDictionary();
			if (dictionary.GetStringValue("Type", "", false).Equals("XRef")) {
				return;
			}
			byte[] data = stream.ExtractData();
			stream.SetPendingData(PdfConstants.EmptyBytes);
			// Unencrypted metadata gets a Crypt name appended to its Filter, turning a single name
			// into an array first, and no bytes are encrypted. A Filter that is neither a name nor
			// an array raises error 820.
			if (((stream == MetadataStream) && !(EncryptMetadata))) {
				dictionary.SetAutoRebuild(true);
				PdfObject filter = dictionary.GetValue("Filter");
				PdfArray filters = null;
				if (filter == null) {
					filters = PdfArray.Create(Document.Document);
					dictionary.AddEntry("Filter", filters);
				} else if (PdfObject.IsType(filter, 9)) {
					filters = PdfArray.Create(Document.Document);
					dictionary.RemoveValue(filter);
					filters.Add(filter);
					dictionary.AddEntry("Filter", filters);
				} else if (PdfObject.IsType(filter, 1)) {
					filters = (PdfArray) filter;
				} else {
					throw new EngineException(820, "Invalid stream dictionary.");
				}
				filters.SetFormatted(true);
				PdfName cryptName = PdfName.Create(Document.Document);
				cryptName.SetName("Crypt");
				filters.Add(cryptName);
				return;
			}
			// In an incremental update PdfHelper.ApplyFlateFilter runs first and the data is
			// extracted again, so the bytes encrypted are those that call leaves in the stream.
			if (Document.IsIncremental) {
				PdfHelper.ApplyFlateFilter(stream, false);
				data = stream.ExtractData();
			}
			// The padding is set before the exclusion check, so excluded streams get it too.
			stream.SetEndPadding(PdfConstants.CrLf);
			if (_excludedObjects.IndexOf(stream) >= 0) {
				return;
			}
			// RC4 covers CryptMethod 1 and 2 and crypt filter method 1; any output beyond the
			// input length is cut off, so the stream keeps its length.
			if ((CryptMethod == 1) || (CryptMethod == 2) || (CryptMethod == 4 && _streamCryptMethod == 1)) {
				InitializeRc4(stream, true);
				byte[] encrypted = RunCipherEncrypt(_rc4Cipher, data, 0, data.Length, true);
				if (encrypted.Length > data.Length) {
					encrypted = StringHelper.SliceBytes(encrypted, 0, data.Length);
				}
				stream.SetData(encrypted);
			} else if ((CryptMethod == 4 && _streamCryptMethod == 2) || (CryptMethod == 5 && _streamCryptMethod == 3)) {
				byte[] iv = new byte[16];
				CryptoProvider.FillRandomBytes(iv, 0, iv.Length);
				InitializeAes(stream, iv, true);
				byte[] encrypted = RunAes(data, 0, data.Length, true);
				ByteBuffer output = new ByteBuffer();
				output.AssignFirstBytes(iv, 16);
				output.PutBytes(encrypted);
				stream.SetData(output.ToByteArray());
			} else if (CryptMethod == 4) {
				ByteBuffer output = new ByteBuffer();
				PrepareCustomEncrypt(stream);
				CustomEncryptBlock(data, 0, data.Length, output);
				FinishCustomEncrypt(output);
				stream.SetData(output.ToByteArray());
			} else {
				throw new EngineException(852, "Unsupported encryption algorithm: " + CryptMethod.ToString());
			}
			return;
		}
		
		/// <summary>
		/// Reverses EncryptStream for one stream: cross-reference streams are skipped, a leading
		/// Crypt filter is handled first, unencrypted metadata and excluded streams are left alone,
		/// and the rest is decrypted with the cipher chosen as on the write side. After a
		/// successful decrypt the pending data holds the ciphertext as it was read.
		/// </summary>
		private void DecryptStream(PdfStream stream)
		{
			PdfDictionary dictionary = stream.GetDictionary();
			string name = dictionary.GetStringValue("Type", "", false);
			if (name.Equals("XRef")) {
				return;
			}
			// Only the first filter of an array is checked, so Crypt is acted on only when it is
			// the first decoder.
			PdfObject filter = dictionary.ResolveValue("Filter", true);
			if (filter != null) {
				name = "";
				if (PdfObject.IsType(filter, 9)) {
					name = ((PdfName) filter).GetName();
				} else if (PdfObject.IsType(filter, 1)) {
					PdfArray filters = (PdfArray) filter;
					if (filters.GetCount() > 0) {
						PdfObject firstFilter = filters.Get(0);
						if (PdfObject.IsType(firstFilter, 9)) {
							name = ((PdfName) firstFilter).GetName();
						}
					}
				}
				if (name.Equals("Crypt")) {
					// Parameters come from DecodeParms, or from DP when DecodeParms is absent; in
					// an array only the first entry is used, matching the first filter.
					PdfObject decodeParms = dictionary.ResolveValue("DecodeParms", true);
					if (decodeParms == null) {
						decodeParms = dictionary.ResolveValue("DP", true);
					}
					PdfDictionary cryptParms = null;
					if (PdfObject.IsType(decodeParms, 4)) {
						cryptParms = (PdfDictionary) decodeParms;
					} else if (PdfObject.IsType(decodeParms, 1)) {
						PdfArray parmsArray = (PdfArray) decodeParms;
						if (parmsArray.GetCount() > 0) {
							PdfObject firstParms = parmsArray.Get(0);
							if (PdfObject.IsType(firstParms, 4)) {
								cryptParms = (PdfDictionary) firstParms;
							}
						}
					}
					name = "";
					if (cryptParms != null) {
						// A parameter dictionary without Type counts as CryptFilterDecodeParms,
						// while no usable parameters at all leave name empty and take the else
						// branch below.
						name = cryptParms.GetStringValue("Type", "CryptFilterDecodeParms", false);
					}
					if (name.Equals("CryptFilterDecodeParms")) {
						name = cryptParms.GetStringValue("Name", "Identity", false);
						// An Identity crypt filter, which is also the default when Name is absent,
						// means the data is stored plain: the Crypt filter and its parameters are
						// removed and nothing is decrypted. A single filter or a one-element array
						// drops the whole key; a longer array loses only its first element.
						if (name.Equals("Identity")) {
							if ((PdfObject.IsType(filter, 9)) || (PdfObject.IsType(filter, 1) && ((PdfArray) filter).GetCount() == 1)) {
								dictionary.RemoveKey("Filter");
							} else if (PdfObject.IsType(filter, 1)) {
								((PdfArray) filter).Remove(((PdfArray) filter).Get(0));
							}
							if ((PdfObject.IsType(decodeParms, 4)) || (PdfObject.IsType(decodeParms, 1) && ((PdfArray) decodeParms).GetCount() == 1)) {
								dictionary.RemoveKey("DecodeParms");
							} else if (PdfObject.IsType(decodeParms, 1)) {
								((PdfArray) decodeParms).Remove(cryptParms);
							}
							return;
						}
					} else {
						// Crypt parameters of another Type, or none, also strip the Crypt filter
						// and skip decryption; a named crypt filter other than Identity instead
						// falls through to normal decryption with the Crypt filter left in place.
						if ((PdfObject.IsType(filter, 9)) || (PdfObject.IsType(filter, 1) && ((PdfArray) filter).GetCount() == 1)) {
							dictionary.RemoveKey("Filter");
						} else if (PdfObject.IsType(filter, 1)) {
							((PdfArray) filter).Remove(((PdfArray) filter).Get(0));
						}
						return;
					}
				}
			}
			// Checked only after the Crypt filter handling, so an unencrypted metadata stream
			// still has an Identity Crypt filter removed.
			if ((stream == MetadataStream) && !(EncryptMetadata)) {
				return;
			}
			if (_excludedObjects.IndexOf(stream) >= 0) {
				return;
			}
			byte[] data = stream.ExtractData();
			int length = data.Length;
			stream.SetEndPadding(PdfConstants.CrLf);
			if ((CryptMethod == 1) || (CryptMethod == 2) || (CryptMethod == 4 && _streamCryptMethod == 1)) {
				// For RC4 the pending data is set to the ciphertext before decrypting.
				stream.SetPendingData(data);
				InitializeRc4(stream, false);
				byte[] decrypted = RunCipherDecrypt(_rc4Cipher, data, 0, length, true);
				if (decrypted.Length > length) {
					decrypted = StringHelper.SliceBytes(decrypted, 0, length);
				}
				stream.SetData(decrypted);
			} else if ((CryptMethod == 4 && _streamCryptMethod == 2) || (CryptMethod == 5 && _streamCryptMethod == 3)) {
				// AES data must hold the IV plus whole blocks: 16, 32 and 48 bytes pass, while 0
				// or 20 raise error 870. Exactly 16 bytes is an IV with no ciphertext and gives
				// empty content.
				if (length < 16 || length % 16 != 0) {
					throw new EngineException(870, "Invalid encrypted data.");
				}
				try {
					if (length > 16) {
						InitializeAes(stream, data, false);
						byte[] decrypted = RunAes(data, 16, length - 16, false);
						stream.SetData(decrypted);
					} else {
						stream.SetData(PdfConstants.EmptyBytes);
					}
					stream.SetPendingData(data);
				} catch (EngineException ex) {
					// A metadata stream that fails AES decryption while EncryptMetadata is true
					// keeps its raw bytes as both data and pending data; any other stream rethrows
					// the error.
					if (EncryptMetadata && stream == MetadataStream) {
						stream.SetData(data);
						stream.SetPendingData(data);
					} else {
						throw ex;
					}
				}
			} else if (CryptMethod == 4) {
				ByteBuffer output = new ByteBuffer();
				PrepareCustomDecrypt(stream);
				CustomDecryptBlock(data, 0, length, output);
				FinishCustomDecrypt(output);
				stream.SetData(output.ToByteArray());
				stream.SetPendingData(data);
			} else {
				throw new EngineException(852, "Unsupported encryption algorithm: " + CryptMethod.ToString());
			}
			return;
		}
		
		/// <summary>
		/// True for strings in the excluded list, strings held directly by a dictionary of Type
		/// XRef, and the elements of a two-element ID array held directly by a dictionary whose
		/// Size exceeds 1 and which has a Root entry or Type XRef.
		/// </summary>
		private bool IsExcludedString(PdfString value)
		{
			if (_excludedObjects.Contains(value)) {
				return true;
			}
			PdfObject parent = value.Parent;
			if (PdfObject.IsType(parent, 4)) {
				string type = ((PdfDictionary) parent).GetStringValue("Type", "", false);
				if (type.Equals("XRef")) {
					return true;
				}
			}
			if (PdfObject.IsType(parent, 1) && ((PdfArray) parent).GetCount() == 2 && PdfObject.IsType(parent.Parent, 4)) {
				PdfDictionary trailer = (PdfDictionary) parent.Parent;
				string type = trailer.GetStringValue("Type", "", false);
				PdfArray id = trailer.GetArray("ID", false);
				// ReferenceEquals checks that the parent array is that dictionary's own ID entry
				// and not some other two-element array.
				if (object.ReferenceEquals(parent, id) && trailer.GetInteger("Size", 0, false) > 1) {
					return (trailer.GetValue("Root") != null || type.Equals("XRef"));
				}
			}
			return false;
		}
		
		/// <summary>
		/// Excluded strings are left alone. SetContent records the decoded plain bytes on the
		/// string before SetValue replaces its value with ciphertext; HashObject reads GetContent
		/// before falling back to DecodeString.
		/// </summary>
		private void EncryptString(PdfString value)
		{
			if (IsExcludedString(value)) {
				return;
			}
			byte[] data = value.DecodeString();
			int length = data.Length;
			value.SetContent(data, length);
			if ((CryptMethod == 1) || (CryptMethod == 2) || (CryptMethod == 4 && _stringCryptMethod == 1)) {
				InitializeRc4(value, true);
				byte[] encrypted = RunCipherEncrypt(_rc4Cipher, data, 0, length, true);
				value.SetValue(encrypted);
			} else if ((CryptMethod == 4 && _stringCryptMethod == 2) || (CryptMethod == 5 && _stringCryptMethod == 3)) {
				byte[] iv = new byte[16];
				CryptoProvider.FillRandomBytes(iv, 0, iv.Length);
				InitializeAes(value, iv, true);
				byte[] encrypted = RunAes(data, 0, length, true);
				ByteBuffer output = new ByteBuffer();
				output.AssignFirstBytes(iv, 16);
				output.PutBytes(encrypted);
				value.SetValue(output.ToByteArray());
			} else if (CryptMethod == 4) {
				ByteBuffer output = new ByteBuffer();
				PrepareCustomEncrypt(value);
				CustomEncryptBlock(data, 0, length, output);
				FinishCustomEncrypt(output);
				value.SetValue(output.ToByteArray());
			} else {
				throw new EngineException(852, "Unsupported encryption algorithm: " + CryptMethod.ToString());
			}
			return;
		}
		
		/// <summary>
		/// Skips pass-through strings such as signature contents, excluded strings, and strings
		/// held by a dictionary whose Filter, StmF and StrF values are all non-empty, which is how
		/// the encryption dictionary's own strings are recognised here.
		/// </summary>
		private void DecryptString(PdfString value)
		{
			if (PassThroughObjects.Contains(value)) {
				return;
			}
			if (IsExcludedString(value)) {
				return;
			}
			PdfDictionary dictionary = null;
			PdfObject parent = value.Parent;
			if (PdfObject.IsType(parent, 4)) {
				dictionary = (PdfDictionary) parent;
				if (dictionary.GetStringValue("Filter", "", false).Length > 0 && dictionary.GetStringValue("StmF", "", false).Length > 0 && dictionary.GetStringValue("StrF", "", false).Length > 0) {
					return;
				}
			}
			byte[] data = value.DecodeString();
			int length = data.Length;
			// RC4 output is not trimmed here, unlike the stream path.
			if ((CryptMethod == 1) || (CryptMethod == 2) || (CryptMethod == 4 && _stringCryptMethod == 1)) {
				InitializeRc4(value, false);
				byte[] decrypted = RunCipherDecrypt(_rc4Cipher, data, 0, length, true);
				value.SetValue(decrypted);
			} else if ((CryptMethod == 4 && _stringCryptMethod == 2) || (CryptMethod == 5 && _stringCryptMethod == 3)) {
				// Data that fails the block-size check is still accepted when StringHelper.IsEmptyData
				// approves it.
				if ((length < 16 || length % 16 != 0) && !(StringHelper.IsEmptyData(data))) {
					throw new EngineException(870, "Invalid encrypted data.");
				}
				// Data of 16 bytes or fewer, including short data that IsEmptyData accepted,
				// yields an empty string.
				if (length > 16) {
					InitializeAes(value, data, false);
					byte[] decrypted = RunAes(data, 16, length - 16, false);
					value.SetValue(decrypted);
				} else {
					value.SetValue(PdfConstants.EmptyBytes);
				}
			} else if (CryptMethod == 4) {
				ByteBuffer output = new ByteBuffer();
				PrepareCustomDecrypt(value);
				CustomDecryptBlock(data, 0, length, output);
				FinishCustomDecrypt(output);
				value.SetValue(output.ToByteArray());
			} else {
				throw new EngineException(852, "Unsupported encryption algorithm: " + CryptMethod.ToString());
			}
			return;
		}
		
		/// <summary>
		/// Creates a fresh RC4 provider keyed by ComputeObjectKey; strings use StringVersion and
		/// everything else StreamVersion. An eight-byte IV array is passed along with CBC and no
		/// padding, and the encrypt flag is inverted into the provider's decrypt argument.
		/// </summary>
		private void InitializeRc4(PdfObject value, bool encrypt)
		{
			ByteBuffer key = new ByteBuffer();
			int version = StreamVersion;
			if (PdfObject.IsType(value, 14)) {
				version = StringVersion;
			}
			ComputeObjectKey(value, version, key);
			byte[] iv = new byte[8];
			_rc4Cipher = new CryptoProvider();
			_rc4Cipher.InitializeSymmetric("rc4", key.ToByteArray(), iv, (!encrypt), CipherMode.CBC, PaddingMode.None);
			return;
		}
		
		/// <summary>
		/// The IV is the first 16 bytes of ivSource: the fresh random IV when encrypting and the
		/// start of the stored data when decrypting. Objects other than streams and strings raise
		/// error 873.
		/// </summary>
		private void InitializeAes(PdfObject value, byte[] ivSource, bool encrypt)
		{
			int version;
			if (PdfObject.IsType(value, 13)) {
				version = StreamVersion;
			} else if (PdfObject.IsType(value, 14)) {
				version = StringVersion;
			} else {
				throw new EngineException(873, "Object is not encrypted.");
			}
			ByteBuffer key = new ByteBuffer();
			ComputeObjectKey(value, version, key);
			byte[] iv = new byte[16];
			ArrayUtil.CopyElements(ivSource, 0, iv, 0, 16);
			_aesCipher = new CryptoProvider();
			_aesCipher.InitializeSymmetric("aes", key.ToByteArray(), iv, (!encrypt), CipherMode.CBC, PaddingMode.PKCS7);
			return;
		}
		
		/// <summary>
		/// Decryption input must be whole 16-byte blocks or error 871 is raised; encryption input
		/// may have any length because PKCS7 pads it.
		/// </summary>
		private byte[] RunAes(byte[] data, int offset, int count, bool encrypt)
		{
			if (!encrypt && count % 16 != 0) {
				throw new EngineException(871, "Invalid block cipher padding.");
			}
			if (encrypt) {
				return RunCipherEncrypt(_aesCipher, data, offset, count, true);
			}
			return RunCipherDecrypt(_aesCipher, data, offset, count, true);
		}
		
		/// <summary>
		/// For CryptMethod 5 the key is just the bytes from AppendKeyPrefix. Otherwise it is the
		/// MD5 of that prefix, the three low bytes of the object number, the two low bytes of the
		/// generation and, for version 2, four fixed bytes, cut to the prefix length plus 5 and
		/// capped at 16. Example: object 300, generation 0 appends 44, 1, 0, 0, 0; a 5-byte prefix
		/// gives a 10-byte key, and a 16-byte prefix is capped at 16.
		/// </summary>
		private void ComputeObjectKey(PdfObject value, int version, ByteBuffer key)
		{
			if (CryptMethod == 5) {
				if (!(PdfObject.IsType(value, 13)) && !(PdfObject.IsType(value, 14))) {
					throw new EngineException(873, "Object is not encrypted.");
				}
				AppendKeyPrefix(key);
			} else {
				int objectNumber = 0;
				int generation = 0;
				PdfObject current;
				// The numbers come from the nearest enclosing indirect object, found by walking
				// Parent links; an object without one uses 0 and 0.
				for (current = value; current != null; current = current.Parent) {
					if (PdfObject.IsType(current, 8)) {
						objectNumber = ((PdfIndirectObject) current).ObjectNumber;
						generation = ((PdfIndirectObject) current).Generation;
						break;
					}
				}
				AppendKeyPrefix(key);
				int keySize = key.ByteCount();
				key.PutByte((byte)((uint)objectNumber & (uint)255));
				key.PutByte((byte)((uint)(objectNumber >> 8) & (uint)255));
				key.PutByte((byte)((uint)(objectNumber >> 16) & (uint)255));
				key.PutByte((byte)((uint)generation & (uint)255));
				key.PutByte((byte)((uint)(generation >> 8) & (uint)255));
				if (version == 2) {
					key.PutByte(115);
					key.PutByte(65);
					key.PutByte(108);
					key.PutByte(84);
				}
				byte[] hash = PdfHelper.ComputeMd5(key.ToByteArray());
				key.AssignBytes(hash);
				keySize += 5;
				if (keySize > 16) {
					keySize = 16;
				}
				// The buffer now holds the MD5 digest alone; truncating keeps its first keySize
				// bytes as the object key.
				key.TruncateTo(keySize);
			}
			return;
		}
		
		/// <summary>
		/// Hashes each top-level entry of the AcroForm Fields array whose T matches a name in
		/// reference.FieldNames, in the order of those names, as a nested field digest, then closes
		/// with the digest of empty input. Field kids are not searched, and a field matching two
		/// listed names is hashed twice. If Root, AcroForm or Fields is absent the output stays
		/// empty after ResetLength.
		/// </summary>
		private static void ComputeFieldMdpDigest(AcroFormSigner signer, int digestCode, SignatureDictionaryReference reference, IList<PdfObject> visited, IList<PdfObject> hashed, ByteBuffer output)
		{
			PdfObject value = null;
			PdfObject title = null;
			output.ResetLength();
			CryptoProvider fieldsHash = new CryptoProvider();
			string algorithmName = PdfHelper.HashAlgorithmName(digestCode);
			fieldsHash.InitializeHash(algorithmName);
			value = signer.Document.Trailer.ResolveValue("Root", true);
			if (PdfObject.IsType(value, 4)) {
				value = ((PdfDictionary) value).ResolveValue("AcroForm", true);
				if (PdfObject.IsType(value, 4)) {
					value = ((PdfDictionary) value).ResolveValue("Fields", true);
					if (PdfObject.IsType(value, 1)) {
						PdfArray fields = (PdfArray) value;
						ByteBuffer fieldName = new ByteBuffer();
						int nameCount = reference.FieldNames.Count;
						for (int i = 0; i < nameCount; i++) {
							int fieldCount = fields.GetCount();
							for (int j = 0; j < fieldCount; j++) {
								PdfObject field = fields.GetResolved(j, true);
								if (PdfObject.IsType(field, 4)) {
									fieldName.ResetLength();
									title = ((PdfDictionary) field).GetValue("T");
									// The title comes from the string's stored content; when that
									// is empty the string writes itself into the buffer instead.
									if (PdfObject.IsType(title, 14)) {
										fieldName.AssignBytes(((PdfString) title).GetContent());
										if (fieldName.ByteCount() == 0) {
											((PdfString) title).WriteString(fieldName);
										}
									}
									if (fieldName.EqualsText(reference.FieldNames[i])) {
										HashFormField(signer.Document, fieldsHash, (PdfDictionary) field, visited, hashed);
									}
								}
							}
						}
						CryptoProvider emptyHash = new CryptoProvider();
						emptyHash.InitializeHash(algorithmName);
						// The digest of empty input is folded in as a closing element before the
						// final digest is taken.
						emptyHash.AppendHashData(PdfConstants.EmptyBytes, true);
						byte[] emptyDigest = emptyHash.FinishHash();
						fieldsHash.AppendHashDataRange(emptyDigest, 0, emptyDigest.Length, true);
						output.AssignBytes(fieldsHash.FinishHash());
					}
				}
			}
			return;
		}
		
		/// <summary>
		/// Builds one digest per field from T and FT (both inherited), DV or null, the value when
		/// allowed, the A action, Ff with bit 0 cleared, F keeping its low seven bits and a Lock
		/// dictionary, then appends that digest to hash. A missing Ff or F is hashed as 0, so
		/// absence and zero hash alike.
		/// </summary>
		private static void HashFormField(PdfDocument document, CryptoProvider hash, PdfDictionary field, IList<PdfObject> visited, IList<PdfObject> hashed)
		{
			PdfObject value = null;
			PdfDictionary valueDictionary = null;
			CryptoProvider fieldHash = new CryptoProvider();
			// The nested hash uses the same algorithm as the outer one, looked up from its
			// algorithm id.
			fieldHash.InitializeHash(PdfHelper.HashAlgorithmName(hash.GetAlgorithmId()));
			value = GetInheritedValue(field, "T");
			if (PdfObject.IsType(value, 14)) {
				HashObject(fieldHash, value, visited, hashed, false);
			}
			value = GetInheritedValue(field, "FT");
			if (PdfObject.IsType(value, 9)) {
				HashObject(fieldHash, value, visited, hashed, false);
			}
			value = GetInheritedValue(field, "DV");
			if (value == null) {
				value = PdfNull.Create(document);
			}
			HashObject(fieldHash, value, visited, hashed, false);
			// The field value is considered only when the field has no Lock entry; V falls back to
			// AS and then to null, and it is hashed only when V is a dictionary whose P is 1, P
			// defaulting to 2.
			value = field.GetValue("Lock");
			if (value == null) {
				value = GetInheritedValue(field, "V");
				if (PdfObject.IsType(value, 12)) {
					value = ((PdfReference) value).ResolveValue(true);
				}
				if (value == null) {
					value = GetInheritedValue(field, "AS");
					if (PdfObject.IsType(value, 12)) {
						value = ((PdfReference) value).ResolveValue(true);
					}
				}
				if (value == null) {
					value = PdfNull.Create(document);
				}
				valueDictionary = field.GetDictionary("V", false);
				if (valueDictionary != null && valueDictionary.GetInteger("P", 2, false) == 1) {
					HashObject(fieldHash, value, visited, hashed, false);
				}
			}
			value = GetInheritedValue(field, "A");
			if (PdfObject.IsType(value, 12)) {
				value = ((PdfReference) value).GetResolvedValue();
			}
			if (PdfObject.IsType(value, 4)) {
				HashAction(fieldHash, (PdfDictionary) value, visited, hashed);
			}
			// Bit 0 of Ff is masked off before hashing, so changing only that flag does not alter
			// the field digest. The masked value is a new object, so the stored field value stays.
			value = GetInheritedValue(field, "Ff");
			// An absent or non-numeric Ff is hashed as 0.
			if (!(PdfObject.IsType(value, 11))) {
				value = PdfReal.Create(document);
				((PdfReal) value).SetInt(0);
			} else {
				PdfReal masked = PdfReal.Create(document);
				masked.SetInt((int)(((PdfReal) value).GetInt() & 4294967294L));
				value = masked;
			}
			HashObject(fieldHash, value, visited, hashed, false);
			value = field.GetValue("F");
			if (!(PdfObject.IsType(value, 11))) {
				value = PdfReal.Create(document);
				((PdfReal) value).SetInt(0);
			} else {
				PdfReal masked = PdfReal.Create(document);
				// Masking with 127 keeps only the low seven flag bits; for example F of 132 hashes
				// as 4.
				masked.SetInt(((PdfReal) value).GetInt() & 127);
				value = masked;
			}
			HashObject(fieldHash, value, visited, hashed, false);
			value = field.ResolveValue("Lock", true);
			if (PdfObject.IsType(value, 4)) {
				HashObject(fieldHash, value, visited, hashed, false);
			}
			fieldHash.AppendHashData(PdfConstants.EmptyBytes, true);
			byte[] digest = fieldHash.FinishHash();
			hash.AppendHashDataRange(digest, 0, digest.Length, false);
			return;
		}
		
		/// <summary>
		/// Returns the first value for key on the dictionary or its Parent chain without resolving
		/// it, so a reference may come back; the walk stops at the first Parent that is not a
		/// dictionary.
		/// </summary>
		private static PdfObject GetInheritedValue(PdfDictionary dictionary, string key)
		{
			PdfObject parent = null;
			PdfDictionary current = null;
			PdfObject value = null;
			current = dictionary;
			while (current != null) {
				value = current.GetValue(key);
				if (value != null) {
					break;
				}
				parent = current.ResolveValue("Parent", true);
				if (!(PdfObject.IsType(parent, 4))) {
					break;
				}
				current = (PdfDictionary) parent;
			}
			return value;
		}
		
		/// <summary>
		/// Appends an encoding of value to hash. References are resolved, a cached digest in extra
		/// data is reused, an unvisited Page dictionary goes to HashPage, scalars are written as a
		/// tag byte plus fixed-width data, and strings, dictionaries, arrays and streams follow the
		/// rules below. Each container hashes its children into a fresh provider of the same
		/// algorithm and appends only that digest, so nesting shows up as digests of digests.
		/// </summary>
		private static void HashObject(CryptoProvider hash, PdfObject value, IList<PdfObject> visited, IList<PdfObject> hashed, bool stripWhitespace)
		{
			if (PdfObject.IsType(value, 12)) {
				value = ((PdfReference) value).GetResolvedValue();
			}
			byte[] cached = value.GetExtraData();
			int count;
			byte[] digest;
			if (cached.Length != 0) {
				hash.AppendHashDataRange(cached, 0, cached.Length, false);
			} else if (PdfObject.IsType(value, 4) && ((PdfDictionary) value).GetStringValue("Type", "", false).Equals("Page") && visited.IndexOf(value) < 0) {
				HashPage(hash, (PdfDictionary) value, visited, hashed);
			} else {
				byte[] intBytes = new byte[4];
				// Null, number, boolean and name values each start with a one-byte CharClassTable
				// tag; numbers add the four-byte form from WriteInt32WithEndian, and names add a
				// four-byte length followed by their Latin-1 bytes.
				if (PdfObject.IsType(value, 10)) {
					hash.AppendHashDataRange(CharClassTable.NullTag, 0, 1, false);
				} else if (PdfObject.IsType(value, 11)) {
					if (((PdfReal) value).IsNumeric()) {
						hash.AppendHashDataRange(CharClassTable.IntegerTag, 0, 1, false);
					} else {
						hash.AppendHashDataRange(CharClassTable.RealTag, 0, 1, false);
					}
					PdfHelper.WriteInt32WithEndian(((PdfReal) value).GetInt(), false, intBytes, 0);
					hash.AppendHashDataRange(intBytes, 0, 4, false);
				} else if (PdfObject.IsType(value, 2)) {
					hash.AppendHashDataRange(CharClassTable.BooleanTag, 0, 1, false);
					if (((PdfBoolean) value).IsTrue()) {
						hash.AppendHashDataRange(CharClassTable.TrueTag, 0, 1, false);
					} else {
						hash.AppendHashDataRange(CharClassTable.FalseTag, 0, 1, false);
					}
				} else if (PdfObject.IsType(value, 9)) {
					hash.AppendHashDataRange(CharClassTable.NameTag, 0, 1, false);
					byte[] nameBytes = StringHelper.Latin1Bytes(((PdfName) value).GetName());
					PdfHelper.WriteInt32WithEndian(nameBytes.Length, false, intBytes, 0);
					hash.AppendHashDataRange(intBytes, 0, 4, false);
					hash.AppendHashDataRange(nameBytes, 0, nameBytes.Length, false);
				} else {
					// Strings hash their stored content, or their decoded value when the content
					// is empty. With stripWhitespace, tab, space, CR and LF are dropped, so "A B"
					// and "AB" hash alike, and a string that ends up empty adds nothing at all.
					if (PdfObject.IsType(value, 14)) {
						PdfString text = (PdfString) value;
						byte[] content = text.GetContent();
						byte[] bytes;
						if (content.Length != 0) {
							bytes = content;
						} else {
							bytes = text.DecodeString();
						}
						ByteBuffer buffer = new ByteBuffer();
						if (stripWhitespace) {
							for (int i = 0; i < bytes.Length; i++) {
								char ch = (char) bytes[i];
								switch (ch)
								{
									case '\t':
									case ' ':
									case '\r':
									case '\n':
										continue;
								}
								buffer.PutChar(ch);
							}
						} else {
							buffer.AssignBytes(bytes);
						}
						if (buffer.ByteCount() > 0) {
							PdfHelper.WriteInt32WithEndian(buffer.ByteCount(), false, intBytes, 0);
							hash.AppendHashDataRange(CharClassTable.StringTag, 0, 1, false);
							hash.AppendHashDataRange(intBytes, 0, 4, false);
							hash.AppendHashDataRange(buffer.ToByteArray(), 0, buffer.ByteCount(), false);
						}
					} else if (PdfObject.IsType(value, 4)) {
						// A dictionary already on the visited path hashes as its tag plus a
						// revisit marker, which stops cycles; otherwise its entries are sorted by
						// key and hashed as name plus value into a separate digest.
						PdfDictionary dictionary = (PdfDictionary) value;
						CryptoProvider objectHash = new CryptoProvider();
						objectHash.InitializeHash(PdfHelper.HashAlgorithmName(hash.GetAlgorithmId()));
						objectHash.AppendHashDataRange(CharClassTable.DictionaryTag, 0, 1, false);
						if (visited.IndexOf(value) >= 0) {
							objectHash.AppendHashDataRange(CharClassTable.RevisitMarker, 0, 4, false);
						} else {
							visited.Add(value);
							CryptoProvider entriesHash = new CryptoProvider();
							entriesHash.InitializeHash(PdfHelper.HashAlgorithmName(hash.GetAlgorithmId()));
							IList<PdfKeyValue> entries = new List<PdfKeyValue>();
							count = dictionary.GetCount();
							int index = 0;
							while (index < count) {
								entries.Add(dictionary.GetEntryAt(index));
								index++;
							}
							// Sorting by ordinal key makes the digest independent of entry order;
							// equal keys keep their input order, so after sorting duplicates sit
							// together and the first one is kept.
							SortEntries(entries);
							index = 1;
							while (index < entries.Count) {
								PdfKeyValue previous = entries[index - 1];
								PdfKeyValue current = entries[index];
								if (previous.Key.Equals(current.Key)) {
									entries.RemoveAt(index);
								} else {
									index++;
								}
							}
							count = entries.Count;
							// The count written is the number of entries after duplicates are
							// dropped.
							PdfHelper.WriteInt32WithEndian(count, false, intBytes, 0);
							objectHash.AppendHashDataRange(intBytes, 0, 4, false);
							index = 0;
							while (index < count) {
								entriesHash.AppendHashDataRange(CharClassTable.NameTag, 0, 1, false);
								PdfKeyValue entry = entries[index];
								int keyLength = entry.Key.Length;
								PdfHelper.WriteInt32WithEndian(keyLength, false, intBytes, 0);
								entriesHash.AppendHashDataRange(intBytes, 0, 4, false);
								byte[] keyBytes = StringHelper.GetBytes(entry.Key);
								entriesHash.AppendHashDataRange(keyBytes, 0, keyBytes.Length, false);
								HashObject(entriesHash, entry.GetValue(), visited, hashed, false);
								index++;
							}
							entriesHash.AppendHashDataRange(PdfConstants.EmptyBytes, 0, 0, true);
							digest = entriesHash.FinishHash();
							objectHash.AppendHashDataRange(digest, 0, digest.Length, false);
							visited.Remove(value);
						}
						objectHash.AppendHashDataRange(PdfConstants.EmptyBytes, 0, 0, true);
						digest = objectHash.FinishHash();
						hash.AppendHashDataRange(digest, 0, digest.Length, false);
						// The digest is cached in extra data and the dictionary added to hashed in
						// both branches, including the revisit one, so later meetings reuse it
						// until ApplySignatureTransform clears the caches.
						value.SetExtraData(digest);
						hashed.Add(value);
					} else if (PdfObject.IsType(value, 1)) {
						CryptoProvider arrayHash = new CryptoProvider();
						arrayHash.InitializeHash(PdfHelper.HashAlgorithmName(hash.GetAlgorithmId()));
						arrayHash.AppendHashDataRange(CharClassTable.ArrayTag, 0, 1, false);
						if (visited.IndexOf(value) >= 0) {
							arrayHash.AppendHashDataRange(CharClassTable.RevisitMarker, 0, 4, false);
						} else {
							PdfArray array = (PdfArray) value;
							count = array.GetCount();
							PdfHelper.WriteInt32WithEndian(count, false, intBytes, 0);
							arrayHash.AppendHashDataRange(intBytes, 0, 4, false);
							visited.Add(value);
							CryptoProvider elementsHash = new CryptoProvider();
							elementsHash.InitializeHash(PdfHelper.HashAlgorithmName(hash.GetAlgorithmId()));
							int index = 0;
							for (; index < count; index++) {
								HashObject(elementsHash, array.Get(index), visited, hashed, false);
							}
							elementsHash.AppendHashDataRange(PdfConstants.EmptyBytes, 0, 0, true);
							digest = elementsHash.FinishHash();
							arrayHash.AppendHashDataRange(digest, 0, digest.Length, false);
							visited.Remove(value);
						}
						arrayHash.AppendHashDataRange(PdfConstants.EmptyBytes, 0, 0, true);
						digest = arrayHash.FinishHash();
						hash.AppendHashDataRange(digest, 0, digest.Length, false);
					} else if (PdfObject.IsType(value, 13)) {
						PdfStream stream = (PdfStream) value;
						CryptoProvider streamHash = new CryptoProvider();
						streamHash.InitializeHash(PdfHelper.HashAlgorithmName(hash.GetAlgorithmId()));
						streamHash.AppendHashDataRange(CharClassTable.StreamTag, 0, 1, false);
						if (visited.IndexOf(value) >= 0) {
							streamHash.AppendHashDataRange(CharClassTable.RevisitMarker, 0, 4, false);
						} else {
							visited.Add(value);
							CryptoProvider entriesHash = new CryptoProvider();
							entriesHash.InitializeHash(PdfHelper.HashAlgorithmName(hash.GetAlgorithmId()));
							count = 0;
							PdfDictionary streamDictionary = stream.GetDictionary();
							if (HashStreamEntry(entriesHash, streamDictionary, "F", visited, hashed)) {
								count++;
							}
							if (HashStreamEntry(entriesHash, streamDictionary, "FFilter", visited, hashed)) {
								count++;
							}
							if (HashStreamEntry(entriesHash, streamDictionary, "Filter", visited, hashed)) {
								count++;
							}
							if (HashStreamEntry(entriesHash, streamDictionary, "Length", visited, hashed)) {
								count++;
							}
							PdfHelper.WriteInt32WithEndian(count, false, intBytes, 0);
							streamHash.AppendHashDataRange(intBytes, 0, 4, false);
							entriesHash.AppendHashDataRange(PdfConstants.EmptyBytes, 0, 0, true);
							digest = entriesHash.FinishHash();
							streamHash.AppendHashDataRange(digest, 0, digest.Length, false);
							// The length hashed is that of the decoded data even when the raw
							// bytes are what gets hashed next.
							byte[] content = stream.ExtractData();
							PdfHelper.WriteInt32WithEndian(content.Length, false, intBytes, 0);
							streamHash.AppendHashDataRange(intBytes, 0, 4, false);
							content = stream.GetRawData();
							if (content.Length == 0) {
								content = stream.ExtractData();
							}
							streamHash.AppendHashDataRange(content, 0, content.Length, false);
							visited.Remove(value);
							streamHash.AppendHashDataRange(PdfConstants.EmptyBytes, 0, 0, true);
							digest = streamHash.FinishHash();
							hash.AppendHashDataRange(digest, 0, digest.Length, false);
							// The stream's Resources are appended to the outer hash after the
							// stream digest, not inside it; a revisited stream skips this step.
							HashEntry(hash, streamDictionary, "Resources", false, visited, hashed, false, false);
						}
					}
				}
			}
			return;
		}
		
		/// <summary>
		/// Hashes the value under key, walking Parent links when inherit is true, and reports
		/// whether one was found. With writeNullIfMissing an absent entry adds the null tag, so
		/// absence still changes the digest.
		/// </summary>
		private static bool HashEntry(CryptoProvider hash, PdfDictionary dictionary, string key, bool inherit, IList<PdfObject> visited, IList<PdfObject> hashed, bool writeNullIfMissing, bool stripWhitespace)
		{
			PdfObject value = null;
			bool found = false;
			while (dictionary != null) {
				value = dictionary.ResolveValue(key, true);
				if (value != null) {
					found = true;
					HashObject(hash, value, visited, hashed, stripWhitespace);
					break;
				}
				if (!(inherit)) {
					break;
				}
				value = dictionary.ResolveValue("Parent", true);
				if (PdfObject.IsType(value, 4)) {
					dictionary = (PdfDictionary) value;
				} else {
					dictionary = null;
				}
			}
			if (!(found) && writeNullIfMissing) {
				hash.AppendHashDataRange(CharClassTable.NullTag, 0, 1, false);
			}
			return found;
		}
		
		/// <summary>
		/// Uses the direct entry only, prefixed with a name tag, the four-byte key length and the
		/// key's Latin-1 bytes.
		/// </summary>
		private static bool HashStreamEntry(CryptoProvider hash, PdfDictionary dictionary, string key, IList<PdfObject> visited, IList<PdfObject> hashed)
		{
			PdfObject value = dictionary.GetValue(key);
			if (value != null) {
				hash.AppendHashDataRange(CharClassTable.NameTag, 0, 1, false);
				byte[] bytes = new byte[4];
				PdfHelper.WriteInt32WithEndian(key.Length, false, bytes, 0);
				hash.AppendHashDataRange(bytes, 0, bytes.Length, false);
				bytes = StringHelper.Latin1Bytes(key);
				hash.AppendHashDataRange(bytes, 0, bytes.Length, false);
				if (PdfObject.IsType(value, 12)) {
					value = ((PdfReference) value).GetResolvedValue();
				}
				HashObject(hash, value, visited, hashed, false);
				return true;
			}
			return false;
		}
		
		/// <summary>
		/// Hashes a fixed list of action keys, none inherited, into a nested digest; keys the
		/// action lacks add nothing, so an action with none of them still contributes the digest of
		/// empty input.
		/// </summary>
		private static void HashAction(CryptoProvider hash, PdfDictionary action, IList<PdfObject> visited, IList<PdfObject> hashed)
		{
			CryptoProvider actionHash = new CryptoProvider();
			actionHash.InitializeHash(PdfHelper.HashAlgorithmName(hash.GetAlgorithmId()));
			HashEntry(actionHash, action, "S", false, visited, hashed, false, false);
			HashEntry(actionHash, action, "D", false, visited, hashed, false, false);
			HashEntry(actionHash, action, "F", false, visited, hashed, false, false);
			HashEntry(actionHash, action, "NewWindow", false, visited, hashed, false, false);
			HashEntry(actionHash, action, "O", false, visited, hashed, false, false);
			HashEntry(actionHash, action, "P", false, visited, hashed, false, false);
			HashEntry(actionHash, action, "B", false, visited, hashed, false, false);
			HashEntry(actionHash, action, "Base", false, visited, hashed, false, false);
			HashEntry(actionHash, action, "Sound", false, visited, hashed, false, false);
			HashEntry(actionHash, action, "Vol", false, visited, hashed, false, false);
			HashEntry(actionHash, action, "Annot", false, visited, hashed, false, false);
			HashEntry(actionHash, action, "T", false, visited, hashed, false, false);
			HashEntry(actionHash, action, "H", false, visited, hashed, false, false);
			HashEntry(actionHash, action, "N", false, visited, hashed, false, false);
			HashEntry(actionHash, action, "JS", false, visited, hashed, false, false);
			HashEntry(actionHash, action, "URI", false, visited, hashed, false, false);
			actionHash.AppendHashDataRange(PdfConstants.EmptyBytes, 0, 0, true);
			byte[] digest = actionHash.FinishHash();
			hash.AppendHashDataRange(digest, 0, digest.Length, false);
			return;
		}
		
		/// <summary>
		/// Marks the page visited while hashing MediaBox, CropBox (or MediaBox a second time when
		/// there is no CropBox), Resources, Contents, Rotate and AA, then appends the page digest,
		/// caches it in extra data and lists the page in hashed. The visited entry keeps objects
		/// reached from the page from sending HashObject back into this page.
		/// </summary>
		private static void HashPage(CryptoProvider hash, PdfDictionary page, IList<PdfObject> visited, IList<PdfObject> hashed)
		{
			CryptoProvider pageHash = new CryptoProvider();
			pageHash.InitializeHash(PdfHelper.HashAlgorithmName(hash.GetAlgorithmId()));
			visited.Add(page);
			HashEntry(pageHash, page, "MediaBox", true, visited, hashed, false, false);
			if (!(HashEntry(pageHash, page, "CropBox", true, visited, hashed, false, false))) {
				HashEntry(pageHash, page, "MediaBox", true, visited, hashed, false, false);
			}
			// Resources inherited from an ancestor are replaced by a block of zero bytes as long
			// as the hash size, so they do not enter the page digest; resources on the page itself
			// are hashed, or the null tag when there are none.
			if (HasInheritedEntry(page, "Resources")) {
				HashEmptyEntry(pageHash);
			} else {
				HashEntry(pageHash, page, "Resources", true, visited, hashed, true, false);
			}
			HashEntry(pageHash, page, "Contents", false, visited, hashed, true, false);
			HashEntry(pageHash, page, "Rotate", true, visited, hashed, true, false);
			HashEntry(pageHash, page, "AA", false, visited, hashed, false, false);
			pageHash.AppendHashDataRange(PdfConstants.EmptyBytes, 0, 0, true);
			byte[] digest = pageHash.FinishHash();
			hash.AppendHashDataRange(digest, 0, digest.Length, false);
			page.SetExtraData(digest);
			hashed.Add(page);
			visited.Remove(page);
			return;
		}
		
		/// <summary>
		/// True only when the dictionary lacks key and some Parent ancestor has it; the walk ends
		/// at the first ancestor that is not a dictionary.
		/// </summary>
		private static bool HasInheritedEntry(PdfDictionary dictionary, string key)
		{
			PdfObject parent = null;
			bool found = false;
			if (dictionary.GetValue(key) == null) {
				parent = dictionary.GetValue("Parent");
				PdfDictionary parentDictionary;
				for (; parent != null; parent = parentDictionary.GetValue("Parent")) {
					if (PdfObject.IsType(parent, 12)) {
						parent = ((PdfReference) parent).GetResolvedValue();
					}
					if (!(PdfObject.IsType(parent, 4))) {
						break;
					}
					parentDictionary = (PdfDictionary) parent;
					if (parentDictionary.GetValue(key) != null) {
						found = true;
						break;
					}
				}
			}
			return found;
		}
		
		private static void HashEmptyEntry(CryptoProvider hash)
		{
			// The zero block's length comes from GetHashSize, so its size follows the hash
			// algorithm in use.
			int size = hash.GetHashSize();
			byte[] zeros = new byte[size];
			ListUtil.FillAll<byte>(zeros, 0);
			hash.AppendHashDataRange(zeros, 0, size, false);
			return;
		}
		
		/// <summary>
		/// Combines, in this order, the digest of the catalog's AA and Legal entries plus a fixed
		/// marker, the digest of the info Title, Author, Keywords and Subject with whitespace
		/// stripped, then pages with their annotations, then embedded files, with the digest of
		/// empty input placed as a separator before and after the pages. partHash is reused across
		/// the first parts after each FinalizeProvider call.
		/// </summary>
		private static void ComputeDocMdpDigest(AcroFormSigner signer, int digestCode, bool includeAnnotations, IList<PdfObject> visited, IList<PdfObject> hashed, ByteBuffer output)
		{
			CryptoProvider documentHash = new CryptoProvider();
			documentHash.InitializeHash(PdfHelper.HashAlgorithmName(digestCode));
			CryptoProvider partHash = new CryptoProvider();
			partHash.InitializeHash(PdfHelper.HashAlgorithmName(digestCode));
			PdfDictionary catalog = signer.GetCatalog();
			HashEntry(partHash, catalog, "AA", false, visited, hashed, false, false);
			HashEntry(partHash, catalog, "Legal", false, visited, hashed, false, false);
			// A fixed byte sequence closes the catalog part and finishes that hash.
			byte[] marker = new byte[]{4, 0, 0, 6, 68, 111, 99, 77, 68, 80};
			partHash.AppendHashDataRange(marker, 0, marker.Length, true);
			byte[] partDigest = partHash.FinishHash();
			documentHash.AppendHashDataRange(partDigest, 0, partDigest.Length, false);
			partHash.FinalizeProvider();
			PdfDictionary info = signer.GetInfoDictionary();
			// Without an info dictionary the second part is the digest of empty input.
			if (info != null) {
				HashEntry(partHash, info, "Title", false, visited, hashed, false, true);
				HashEntry(partHash, info, "Author", false, visited, hashed, false, true);
				HashEntry(partHash, info, "Keywords", false, visited, hashed, false, true);
				HashEntry(partHash, info, "Subject", false, visited, hashed, false, true);
			}
			partHash.AppendHashDataRange(PdfConstants.EmptyBytes, 0, 0, true);
			partDigest = partHash.FinishHash();
			documentHash.AppendHashDataRange(partDigest, 0, partDigest.Length, false);
			partHash.FinalizeProvider();
			partHash.AppendHashDataRange(PdfConstants.EmptyBytes, 0, 0, true);
			byte[] emptyDigest = partHash.FinishHash();
			documentHash.AppendHashDataRange(emptyDigest, 0, emptyDigest.Length, false);
			HashPages(signer, documentHash, includeAnnotations, visited, hashed);
			documentHash.AppendHashDataRange(emptyDigest, 0, emptyDigest.Length, false);
			HashEmbeddedFiles(signer, documentHash, visited, hashed);
			documentHash.AppendHashDataRange(emptyDigest, 0, emptyDigest.Length, true);
			byte[] result = documentHash.FinishHash();
			output.AssignBytes(result);
			return;
		}
		
		/// <summary>
		/// Hashes T, F, the A and AA actions and a fixed set of further keys, none inherited, into
		/// a nested digest. When F is absent, the first four bytes of defaultFlags are hashed in
		/// its place.
		/// </summary>
		private static void HashAnnotation(CryptoProvider hash, PdfDictionary annotation, IList<PdfObject> visited, IList<PdfObject> hashed)
		{
			visited.Add(annotation);
			CryptoProvider annotationHash = new CryptoProvider();
			annotationHash.InitializeHash(PdfHelper.HashAlgorithmName(hash.GetAlgorithmId()));
			HashEntry(annotationHash, annotation, "T", false, visited, hashed, false, false);
			if (!(HashEntry(annotationHash, annotation, "F", false, visited, hashed, false, false))) {
				byte[] defaultFlags = new byte[]{1, 0, 0, 0, 0};
				annotationHash.AppendHashDataRange(defaultFlags, 0, 4, false);
			}
			PdfObject action = annotation.ResolveValue("A", true);
			if (PdfObject.IsType(action, 4)) {
				HashAction(annotationHash, (PdfDictionary) action, visited, hashed);
			}
			action = annotation.ResolveValue("AA", true);
			if (PdfObject.IsType(action, 4)) {
				HashAction(annotationHash, (PdfDictionary) action, visited, hashed);
			}
			HashEntry(annotationHash, annotation, "Dest", false, visited, hashed, false, false);
			HashEntry(annotationHash, annotation, "QuadPoints", false, visited, hashed, false, false);
			HashEntry(annotationHash, annotation, "Inklist", false, visited, hashed, false, false);
			HashEntry(annotationHash, annotation, "Name", false, visited, hashed, false, false);
			HashEntry(annotationHash, annotation, "FS", false, visited, hashed, false, false);
			HashEntry(annotationHash, annotation, "Sound", false, visited, hashed, false, false);
			HashEntry(annotationHash, annotation, "AP", false, visited, hashed, false, false);
			annotationHash.AppendHashDataRange(PdfConstants.EmptyBytes, 0, 0, true);
			byte[] digest = annotationHash.FinishHash();
			hash.AppendHashDataRange(digest, 0, digest.Length, false);
			visited.Remove(annotation);
			return;
		}
		
		/// <summary>
		/// Appends the resolved annotation dictionaries of a page; an Annots value that is not an
		/// array, or an entry that is not a dictionary, raises error 823, while a page without
		/// Annots adds nothing.
		/// </summary>
		public static void CollectAnnotations(PdfDictionary page, IList<PdfDictionary> annotations)
		{
			PdfObject value = page.ResolveValue("Annots", true);
			if (value != null) {
				if (!(PdfObject.IsType(value, 1))) {
					throw new EngineException(823, "Invalid annotation.");
				}
				PdfArray array = (PdfArray) value;
				int i = 0;
				int count = array.GetCount();
				while (i < count) {
					PdfObject annotation = array.GetResolved(i, true);
					if (!(PdfObject.IsType(annotation, 4))) {
						throw new EngineException(823, "Invalid annotation.");
					}
					annotations.Add((PdfDictionary) annotation);
					i++;
				}
			}
			return;
		}
		
		/// <summary>
		/// Annotations are sorted with CompareAnnotations before hashing. Widgets are hashed as
		/// form fields whatever includeAnnotations is, and other annotations only when it is true.
		/// </summary>
		private static void HashPageAnnotations(PdfDocument document, CryptoProvider hash, PdfDictionary page, bool includeAnnotations, IList<PdfObject> visited, IList<PdfObject> hashed)
		{
			IList<PdfDictionary> annotations = new List<PdfDictionary>();
			CollectAnnotations(page, annotations);
			if (annotations.Count > 1) {
				SortAnnotations(annotations);
			}
			int count = annotations.Count;
			for (int i = 0; i < count; i++) {
				PdfDictionary annotation = annotations[i];
				if (annotation.GetStringValue("Subtype", "", false).Equals("Widget")) {
					HashFormField(document, hash, annotation, visited, hashed);
				} else if (includeAnnotations) {
					HashAnnotation(hash, annotation, visited, hashed);
				}
			}
			return;
		}
		
		/// <summary>
		/// Example: a root Pages node with Kids A and a Pages node B whose Kids are C and D becomes
		/// root, then A B, then A C D.
		/// </summary>
		public static void FlattenPageTree(PdfDictionary node, IList<PdfDictionary> pages)
		{
			// Pages nodes are replaced in place by their dictionary kids and the scan restarts,
			// which keeps document order, until a full pass finds no Pages node. A Pages node
			// without Kids is simply dropped.
			pages.Add(node);
			bool expanded = true;
			while (expanded) {
				expanded = false;
				int count = pages.Count;
				for (int i = 0; i < count; i++) {
					node = pages[i];
					if (node.GetStringValue("Type", "", false).Equals("Pages")) {
						PdfObject value = node.ResolveValue("Kids", true);
						if (PdfObject.IsType(value, 1)) {
							PdfArray kids = (PdfArray) value;
							int insertAt = i + 1;
							int kidCount = kids.GetCount();
							for (int j = 0; j < kidCount; j++) {
								value = kids.GetResolved(j, true);
								if (PdfObject.IsType(value, 4)) {
									pages.Insert(insertAt, (PdfDictionary) value);
									insertAt++;
								}
							}
						}
						pages.RemoveAt(i);
						expanded = true;
						break;
					}
				}
			}
			return;
		}
		
		/// <summary>
		/// Each page's digest is followed directly by its annotations' digests, in page order; a
		/// catalog without a Pages dictionary adds nothing.
		/// </summary>
		private static void HashPages(AcroFormSigner signer, CryptoProvider hash, bool includeAnnotations, IList<PdfObject> visited, IList<PdfObject> hashed)
		{
			IList<PdfDictionary> pages = new List<PdfDictionary>();
			PdfDictionary catalog = signer.GetCatalog();
			if (catalog != null) {
				PdfObject pageTree = catalog.ResolveValue("Pages", true);
				if (PdfObject.IsType(pageTree, 4)) {
					FlattenPageTree((PdfDictionary) pageTree, pages);
				}
				int count = pages.Count;
				for (int i = 0; i < count; i++) {
					HashPage(hash, pages[i], visited, hashed);
					HashPageAnnotations(signer.Document, hash, pages[i], includeAnnotations, visited, hashed);
				}
			}
			return;
		}
		
		/// <summary>
		/// Lists root and every dictionary descendant reachable through Kids into nodes, which is
		/// cleared first. Example: root with Kids X and Y, where X has Kids Z, gives root, X, Z, Y.
		/// </summary>
		private static void FlattenNameTree(PdfDictionary root, IList<PdfDictionary> nodes)
		{
			IList<PdfDictionary> pending = new List<PdfDictionary>();
			pending.Add(root);
			nodes.Clear();
			while (pending.Count > 0) {
				PdfDictionary node = pending[0];
				PdfObject value = node.ResolveValue("Kids", true);
				if (PdfObject.IsType(value, 1)) {
					PdfArray kids = (PdfArray) value;
					int count = kids.GetCount();
					int insertAt = 1;
					for (int i = 0; i < count; i++) {
						value = kids.GetResolved(i, true);
						if (PdfObject.IsType(value, 4)) {
							// Kids are inserted one after another right after the current node,
							// so the tree is listed in pre-order; a skipped kid takes no slot.
							pending.Insert(insertAt++, (PdfDictionary) value);
						}
					}
				}
				nodes.Add(node);
				pending.RemoveAt(0);
			}
			return;
		}
		
		/// <summary>
		/// Gathers name and value pairs from each node's Names array, sorts them by name bytes, and
		/// hashes each pair whose value resolves to a dictionary as a nested digest of name and
		/// file specification. The files digest is appended even when there are no files, as the
		/// digest of empty input.
		/// </summary>
		private static void HashEmbeddedFiles(AcroFormSigner signer, CryptoProvider hash, IList<PdfObject> visited, IList<PdfObject> hashed)
		{
			CryptoProvider filesHash = new CryptoProvider();
			filesHash.InitializeHash(PdfHelper.HashAlgorithmName(hash.GetAlgorithmId()));
			IList<PdfDictionary> nodes = new List<PdfDictionary>();
			PdfDictionary catalog = signer.GetCatalog();
			if (catalog != null) {
				PdfObject value = catalog.ResolveValue("Names", true);
				if (PdfObject.IsType(value, 4)) {
					value = ((PdfDictionary) value).ResolveValue("EmbeddedFiles", true);
					if (PdfObject.IsType(value, 4)) {
						FlattenNameTree((PdfDictionary) value, nodes);
						IList<CertificateChainLink> files = new List<CertificateChainLink>();
						int nodeCount = nodes.Count;
						for (int i = 0; i < nodeCount; i++) {
							value = nodes[i].ResolveValue("Names", true);
							if (PdfObject.IsType(value, 1)) {
								PdfArray names = (PdfArray) value;
								// Pairs are counted by halving, so an odd trailing element is
								// ignored; 5 entries give 2 pairs.
								int pairCount = names.GetCount() >> 1;
								for (int j = 0; j < pairCount; j++) {
									PdfObject name = names.Get(j << 1);
									if (PdfObject.IsType(name, 14)) {
										// CertificateChainLink holds each pair here: Certificate
										// carries the name string and Issuer the unresolved value.
										CertificateChainLink file = new CertificateChainLink();
										file.Certificate = (PdfString) name;
										file.Issuer = names.Get((j << 1) + 1);
										files.Add(file);
									}
								}
							}
						}
						SortEmbeddedFiles(files);
						int fileCount = files.Count;
						for (int i = 0; i < fileCount; i++) {
							CertificateChainLink file = files[i];
							PdfObject specification = file.Issuer;
							if (PdfObject.IsType(specification, 12)) {
								specification = ((PdfReference) specification).GetResolvedValue();
							}
							if (PdfObject.IsType(specification, 4)) {
								CryptoProvider fileHash = new CryptoProvider();
								fileHash.InitializeHash(PdfHelper.HashAlgorithmName(hash.GetAlgorithmId()));
								HashObject(fileHash, file.Certificate, visited, hashed, false);
								HashObject(fileHash, specification, visited, hashed, false);
								fileHash.AppendHashDataRange(PdfConstants.EmptyBytes, 0, 0, true);
								byte[] fileDigest = fileHash.FinishHash();
								filesHash.AppendHashDataRange(fileDigest, 0, fileDigest.Length, false);
							}
						}
					}
				}
			}
			filesHash.AppendHashDataRange(PdfConstants.EmptyBytes, 0, 0, true);
			byte[] digest = filesHash.FinishHash();
			hash.AppendHashDataRange(digest, 0, digest.Length, false);
			return;
		}
		
		/// <summary>
		/// Bubble sort that carries the smallest remaining key to the front on each pass, using
		/// ordinal string comparison, and stops after a pass without swaps. Equal keys are never
		/// swapped, which keeps their input order.
		/// </summary>
		private static void SortEntries(IList<PdfKeyValue> entries)
		{
			if (entries.Count <= 1) {
				return;
			}
			int last = entries.Count - 1;
			for (int i = 0; i < last; i++) {
				bool swapped = false;
				int j = last;
				while (j > i) {
					PdfKeyValue current = entries[j];
					PdfKeyValue previous = entries[j - 1];
					if (string.Compare(current.Key, previous.Key, StringComparison.Ordinal) < 0) {
						PdfKeyValue moved = current;
						entries.RemoveAt(j);
						entries.Insert(j - 1, moved);
						swapped = true;
					}
					j--;
				}
				if (!(swapped)) {
					break;
				}
			}
			return;
		}
		
		/// <summary>
		/// Same bubble sort as SortEntries, ordered by CompareAnnotations.
		/// </summary>
		private static void SortAnnotations(IList<PdfDictionary> annotations)
		{
			if (annotations.Count <= 1) {
				return;
			}
			int last = annotations.Count - 1;
			int i = 0;
			bool swapped;
			for (; i < last; i++) {
				swapped = false;
				int j = last;
				while (j > i) {
					PdfDictionary current = annotations[j];
					PdfDictionary previous = annotations[j - 1];
					if (CompareAnnotations(current, previous) < 0) {
						PdfDictionary moved = current;
						annotations.RemoveAt(j);
						annotations.Insert(j - 1, moved);
						swapped = true;
					}
					j--;
				}
				if (!(swapped)) {
					break;
				}
			}
			return;
		}
		
		/// <summary>
		/// Orders by the bytes AppendFullFieldName leaves, then on a tie by NM read with
		/// GetBytesInto; if the first buffer is then empty the first sorts after, otherwise if the
		/// second is empty the second sorts after.
		/// </summary>
		private static int CompareAnnotations(PdfDictionary first, PdfDictionary second)
		{
			if (object.ReferenceEquals(first, second)) {
				return 0;
			}
			ByteBuffer firstName = new ByteBuffer();
			ByteBuffer secondName = new ByteBuffer();
			AppendFullFieldName(first, firstName);
			AppendFullFieldName(second, secondName);
			int result = PdfHelper.CompareBytes(firstName.ToByteArray(), secondName.ToByteArray());
			if (result == 0) {
				first.GetBytesInto("NM", false, firstName);
				second.GetBytesInto("NM", false, secondName);
				if (firstName.ByteCount() == 0) {
					return 1;
				}
				if (secondName.ByteCount() == 0) {
					return -1;
				}
				return PdfHelper.CompareBytes(firstName.ToByteArray(), secondName.ToByteArray());
			}
			return result;
		}
		
		/// <summary>
		/// Walks from the field up its Parent chain, replacing the buffer with each non-empty T it
		/// meets, so the buffer ends with the title of the highest ancestor that has one, or stays
		/// as it was when none has.
		/// </summary>
		private static void AppendFullFieldName(PdfDictionary field, ByteBuffer name)
		{
			PdfDictionary current = field;
			while (current != null) {
				PdfObject value = current.GetValue("T");
				if (PdfObject.IsType(value, 14)) {
					byte[] title = ((PdfString) value).DecodeString();
					if (title.Length != 0) {
						name.AssignBytes(title);
					}
				}
				value = current.ResolveValue("Parent", true);
				if (PdfObject.IsType(value, 4)) {
					current = (PdfDictionary) value;
				} else {
					current = null;
				}
			}
			return;
		}
		
		/// <summary>
		/// Same bubble sort, comparing the bytes each name string writes into two buffers that are
		/// reused on every comparison.
		/// </summary>
		private static void SortEmbeddedFiles(IList<CertificateChainLink> files)
		{
			if (files.Count <= 1) {
				return;
			}
			int last = files.Count - 1;
			bool swapped;
			ByteBuffer currentName = new ByteBuffer();
			ByteBuffer previousName = new ByteBuffer();
			for (int i = 0; i < last; i++) {
				swapped = false;
				for (int j = last; j > i; j--) {
					CertificateChainLink current = files[j];
					CertificateChainLink previous = files[j - 1];
					current.Certificate.WriteString(currentName);
					previous.Certificate.WriteString(previousName);
					if (PdfHelper.CompareBytes(currentName.ToByteArray(), previousName.ToByteArray()) < 0) {
						files.RemoveAt(j);
						files.Insert(j - 1, current);
						swapped = true;
					}
				}
				if (!(swapped)) {
					break;
				}
			}
			return;
		}
		
		public static bool IsSupportedCryptName(string name)
		{
			return false;
		}
		
		public static bool IsLegacyCryptName(string name)
		{
			return false;
		}
		
		/// <summary>
		/// False for a null handler.
		/// </summary>
		public static bool IsSameHandler(SecurityHandler handler, int handlerId)
		{
			return ((handler != null) && (handler.GetHandlerId() == handlerId));
		}
	}
}

/*
 * Handles password-based PDF encryption: it reads and writes the encryption dictionary entries,
 * checks user and owner passwords, and derives the file key. Revisions 2 to 4 use MD5 and RC4
 * (PadPassword, ComputeEncryptionKey, ComputeOwnerValue, ComputeUserValue). Revisions 5 and 6 use
 * SHA-based hashes and AES-wrapped keys (ComputeHashR5/R6, ComputeAesValues, DecryptFileKey,
 * ComputePerms). For reading, ApplyDictionaryExtras loads the stored values, and AppendKeyPrefix
 * then authenticates and caches the key in _encryptionKey. For writing,
 * PrepareEncryptionDictionary picks a revision and generates keys, and OnReadDictionary fills the
 * dictionary from the passwords stored by OnPasswordSet.
 */
namespace PdfSigning2
{
	using App.CertificateStorage;
	using System;
	using System.Security.Cryptography;
	internal class StandardSecurityHandler : SecurityHandler
	{
		/// <summary>
		/// The raw P entry. On write, GenerateKeys recomputes it from PermissionFlags; it also
		/// feeds the key hash and Perms.
		/// </summary>
		private int _permissions;
		private PdfDocument _document;
		private ByteBuffer _userPassword = new ByteBuffer();
		private ByteBuffer _ownerPassword = new ByteBuffer();
		/// <summary>
		/// The padded user password recovered by decrypting O with an owner password.
		/// AppendKeyPrefix uses it when only the owner password matches.
		/// </summary>
		private ByteBuffer _recoveredUserPassword = new ByteBuffer();
		private ByteBuffer _ownerValue = new ByteBuffer();
		private ByteBuffer _userValue = new ByteBuffer();
		/// <summary>
		/// The O and U values computed by GenerateKeys for revisions below 5. ComputeEncryptionKey
		/// falls back to the owner value when _ownerValue is empty.
		/// </summary>
		private ByteBuffer _generatedOwnerValue = new ByteBuffer();
		private ByteBuffer _generatedUserValue = new ByteBuffer();
		private ByteBuffer _userEncryptedKey = new ByteBuffer();
		private ByteBuffer _ownerEncryptedKey = new ByteBuffer();
		/// <summary>
		/// The cached file key. Once it is non-empty, AppendKeyPrefix returns it without
		/// authenticating again.
		/// </summary>
		private ByteBuffer _encryptionKey = new ByteBuffer();
		private ByteBuffer _permsValue = new ByteBuffer();
		public int Revision = 3;
		/// <summary>
		/// The key length in bits. It is divided by 8 to get bytes, e.g. 128 gives 16.
		/// </summary>
		private int _keyLength = 128;
		private int _version = 2;
		public PermissionBits PermissionFlags = new PermissionBits();
		public StandardSecurityHandler() : base(1)
		{
			// Resets the handler-specific state to its defaults of revision 3, 128 bits and V 2.
			this.ClearExcludedObjects();
		}

		public bool UserPasswordMatches()
		{
			return this.AuthenticateUser(this._userPassword);
		}

		public bool CheckUserPassword(string passwd)
		{
			ByteBuffer buffer = new ByteBuffer();
			buffer.PutString(passwd);
			return this.AuthenticateUser(buffer);
		}

		public bool OwnerPasswordMatches()
		{
			return this.AuthenticateOwner(this._ownerPassword);
		}

		public bool CheckOwnerPassword(string passwd)
		{
			ByteBuffer buffer = new ByteBuffer();
			buffer.PutString(passwd);
			return this.AuthenticateOwner(buffer);
		}

		public string GetOwnerPassword()
		{
			return this._ownerPassword.ToText();
		}

		public string GetUserPassword()
		{
			return this._userPassword.ToText();
		}

		/// <summary>
		/// Returns true when no O or U value is loaded. Otherwise, for each given password whose
		/// text differs from the stored one, it returns true if the stored password authenticates
		/// or the given one does not. Matching texts skip the check.
		/// </summary>
		public bool ArePasswordsInvalid(string userPassword, string ownerPassword)
		{
			if (this._ownerValue.ByteCount() > 0 || this._userValue.ByteCount() > 0)
			{
				if (!this._userPassword.EqualsText(userPassword))
				{
					if (this.AuthenticateUser(this._userPassword))
					{
						return true;
					}
					if (!this.CheckUserPassword(userPassword))
					{
						return true;
					}
				}
				if (!this._ownerPassword.EqualsText(ownerPassword))
				{
					if (this.OwnerPasswordMatches())
					{
						return true;
					}
					if (!this.CheckOwnerPassword(ownerPassword))
					{
						return true;
					}
				}
			}
			else
			{
				return true;
			}
			return false;
		}

		public override void ClearExcludedObjects()
		{
			// The constructor also calls this, so it resets every handler value along with the
			// base state, including EncryptMetadata back to true.
			base.ClearExcludedObjects();
			this.Revision = 3;
			this._ownerValue.ResetLength();
			this._userValue.ResetLength();
			this._ownerEncryptedKey.ResetLength();
			this._userEncryptedKey.ResetLength();
			this._encryptionKey.ResetLength();
			this._permsValue.ResetLength();
			this._generatedOwnerValue.ResetLength();
			this._generatedUserValue.ResetLength();
			this._permissions = 0;
			this._keyLength = 128;
			this._version = 2;
			this.PermissionFlags.ClearAll();
			this._userPassword.ResetLength();
			this._ownerPassword.ResetLength();
			this._recoveredUserPassword.ResetLength();
			this.EncryptMetadata = true;
		}

		protected internal override string DefaultFilterName()
		{
			return "Standard";
		}

		protected internal override string DefaultCryptFilterName()
		{
			return "Adobe password-based encryption";
		}

		/// <summary>
		/// Stores the two passwords that later authentication and key generation read.
		/// </summary>
		public override void OnPasswordSet(string userPassword, string ownerPassword)
		{
			this._userPassword.PutString(userPassword);
			this._ownerPassword.PutString(ownerPassword);
		}

		public override void ApplyDictionaryExtras(PdfDictionary dictionary)
		{
			try
			{
				// R and P are read as required. Length defaults to 40 and V to 0. A failed lookup
				// is rethrown as error 869.
				this.Revision = dictionary.GetInteger("R", 0, true);
				// Revisions 5 and 6 also carry OE, UE and Perms, which DecryptFileKey and
				// VerifyPerms need.
				if (this.Revision != 5 && this.Revision != 6)
				{
					dictionary.GetBytesInto("O", true, this._ownerValue);
					dictionary.GetBytesInto("U", true, this._userValue);
				}
				else
				{
					dictionary.GetBytesInto("O", true, this._ownerValue);
					dictionary.GetBytesInto("U", true, this._userValue);
					dictionary.GetBytesInto("OE", true, this._ownerEncryptedKey);
					dictionary.GetBytesInto("UE", true, this._userEncryptedKey);
					dictionary.GetBytesInto("Perms", true, this._permsValue);
				}
				this._permissions = dictionary.GetInteger("P", 0, true);
				this._keyLength = dictionary.GetInteger("Length", 40, false);
				this._version = dictionary.GetInteger("V", 0, false);
				if (this._version == 4 || this._version == 5)
				{
					this.EncryptMetadata = dictionary.GetBoolean("EncryptMetadata", true, false);
				}
			}
			catch (EngineException)
			{
				throw new EngineException(869, "Invalid security handler information.");
			}
			// Flags are decoded after the reads succeed, using the non-extended layout.
			this.PermissionFlags.LoadFromValue(this._permissions, this.Revision, false);
		}

		public override void OnSetFilters(PdfDictionary dictionary, string streamFilter, string stringFilter)
		{
			// Crypt filters only exist from V 4 onward, so earlier versions reject them.
			if (this._version < 4)
			{
				throw new EngineException(874, "Unexpected cipher information.");
			}
		}

		public override void OnPrepareWriter(PdfDocument document)
		{
			this._document = document;
		}

		public override void OnReadDictionary(PdfDictionary dictionary)
		{
			// Rebuilds the dictionary from scratch using the current passwords and keys.
			dictionary.ClearEntries();
			dictionary.SetInteger("R", this.Revision, false);
			ByteBuffer password = new ByteBuffer();
			if (this.Revision != 5 && this.Revision != 6)
			{
				// O must be computed into _ownerValue first, because ComputeEncryptionKey hashes
				// that buffer when it derives the key for U.
				this.ComputeOwnerValue(this._ownerValue);
				dictionary.SetBytes("O", this._ownerValue.ToByteArray(), 0, false);
				this.PadPassword(this._userPassword, password);
				this.ComputeUserValue(password, this._userValue);
				dictionary.SetBytes("U", this._userValue.ToByteArray(), 0, false);
			}
			else
			{
				// U is hashed without a user value, while O's hash covers the new 48-byte U, so U
				// has to be built first.
				ByteBuffer noUserValue = new ByteBuffer();
				this.NormalizePassword(this._userPassword, password);
				this.ComputeAesValues(password, noUserValue, this._userEncryptedKey, this._userValue);
				dictionary.SetBuffer("U", this._userValue, false);
				dictionary.SetBuffer("UE", this._userEncryptedKey, false);
				this.NormalizePassword(this._ownerPassword, password);
				this.ComputeAesValues(password, this._userValue, this._ownerEncryptedKey, this._ownerValue);
				dictionary.SetBuffer("O", this._ownerValue, false);
				dictionary.SetBuffer("OE", this._ownerEncryptedKey, false);
				// Perms encrypts P under the random file key that GenerateKeys drew.
				this.ComputePerms(this._permsValue);
				dictionary.SetBuffer("Perms", this._permsValue, false);
			}
			dictionary.SetInteger("P", this._permissions, false);
			dictionary.SetInteger("Length", this._keyLength, false);
			dictionary.SetInteger("V", this._version, false);
			// EncryptMetadata is written only for crypt methods 4 and 5.
			if (CryptMethod == 4 || CryptMethod == 5)
			{
				PdfBoolean encryptMetadata = PdfBoolean.Create(this._document);
				encryptMetadata.SetValue(this.EncryptMetadata);
				dictionary.AddEntry("EncryptMetadata", encryptMetadata);
			}
		}

		protected internal override int GetExtensionLevel()
		{
			// Returns a level only when StreamVersion is 3: 8 for revision 6 and 3 otherwise.
			// Other stream versions give -1.
			if (StreamVersion == 3)
			{
				if (this.Revision == 6)
				{
					return 8;
				}
				return 3;
			}
			else
			{
				return -1;
			}
		}

		protected internal override void AppendKeyPrefix(ByteBuffer key)
		{
			// The key is derived once per document state; later calls reuse the cache.
			if (this._encryptionKey.ByteCount() > 0)
			{
				key.AssignBytes(this._encryptionKey.ToByteArray());
				return;
			}
			ByteBuffer password = new ByteBuffer();
			if (this.Revision != 5 && this.Revision != 6)
			{
				// For revisions below 5, the user password is tried first. If it fails, a
				// successful owner check has already stored the recovered user password, which
				// then derives the key.
				if (this.UserPasswordMatches())
				{
					this.PadPassword(this._userPassword, password);
					this.ComputeEncryptionKey(password, key);
				}
				else
				{
					if (this.OwnerPasswordMatches())
					{
						this.PadPassword(this._recoveredUserPassword, password);
						this.ComputeEncryptionKey(password, key);
					}
					else
					{
						throw new EngineException(849, "Invalid password.");
					}
				}
				// Cache the key so later objects skip the MD5 rounds.
				this._encryptionKey.AssignBytes(key.ToByteArray());
				return;
			}
			// For revisions 5 and 6, DecryptFileKey writes straight into _encryptionKey, which is
			// copied into key at the end.
			if (this.UserPasswordMatches())
			{
				ByteBuffer noUserValue = new ByteBuffer();
				this.NormalizePassword(this._userPassword, password);
				this.DecryptFileKey(password, this._userValue, this._userEncryptedKey, noUserValue);
			}
			else
			{
				if (this.OwnerPasswordMatches())
				{
					this.NormalizePassword(this._ownerPassword, password);
					// The owner path passes _userValue, because owner hashes cover the 48-byte U.
					this.DecryptFileKey(password, this._ownerValue, this._ownerEncryptedKey, this._userValue);
				}
				else
				{
					throw new EngineException(849, "Invalid password.");
				}
			}
			if (!this.VerifyPerms())
			{
				// Clearing the cache makes a later call derive again instead of reusing a key that
				// failed verification.
				this._encryptionKey.ResetLength();
				throw new EngineException(848, "Failed to verify permissions.");
			}
			key.AssignBytes(this._encryptionKey.ToByteArray());
		}

		public override void PrepareEncryptionDictionary(PdfDocument document)
		{
			base.PrepareEncryptionDictionary(document);
			this._document = document;
			// Maps V to R: 1 gives 2, 2 gives 3, 4 gives 4, and 5 gives 5 unless 6 was already
			// chosen. Other V values keep the current revision.
			this._version = CryptMethod;
			this._keyLength = KeyLength;
			if (this._version == 1)
			{
				this.Revision = 2;
			}
			else if (this._version == 2)
			{
				this.Revision = 3;
			}
			else if (this._version == 4)
			{
				if (StreamVersion != 2 && StreamVersion != 1)
				{
					throw new EngineException(852, "Unsupported key encryption algorithm: " + StreamVersion.ToString());
				}
				if (StringVersion != 2 && StringVersion != 1)
				{
					throw new EngineException(852, "Unsupported algorithm: " + StringVersion.ToString());
				}
				this.Revision = 4;
			}
			else if (this._version == 5)
			{
				if (StreamVersion != 3)
				{
					throw new EngineException(852, "Unsupported algorithm: " + StreamVersion.ToString());
				}
				if (StringVersion != 3)
				{
					throw new EngineException(852, "Unsupported algorithm: " + StringVersion.ToString());
				}
				if (this.Revision != 6)
				{
					this.Revision = 5;
				}
			}
			// Stored O, U and the cached key are cleared, so key derivation uses the newly
			// generated owner value.
			this._encryptionKey.ResetLength();
			this._userValue.ResetLength();
			this._recoveredUserPassword.ResetLength();
			this._ownerValue.ResetLength();
			this.GenerateKeys();
		}

		private bool AuthenticateUser(ByteBuffer userPassword)
		{
			ByteBuffer computed = new ByteBuffer();
			// For revisions 5 and 6, the normalized password is hashed with U's validation salt
			// and compared with U's first 32 bytes.
			if (this.Revision == 5 || this.Revision == 6)
			{
				ByteBuffer normalized = new ByteBuffer();
				this.NormalizePassword(userPassword, normalized);
				return this.ValidateAesPassword(normalized.ToByteArray(), this._userValue.ToByteArray(), computed);
			}
			else if (this._userValue.ByteCount() > 0)
			{
				ByteBuffer padded = new ByteBuffer();
				this.PadPassword(userPassword, padded);
				this.ComputeUserValue(padded, computed);
				// padded is reused to hold the stored U prefix for the comparison.
				padded.AssignFirstBytes(this._userValue.ToByteArray(), 16);
				computed.TruncateTo(16);
				return computed.EqualsBytes(padded.ToByteArray());
			}
			else
			{
				return true;
			}
		}

		private bool AuthenticateOwner(ByteBuffer ownerPassword)
		{
			// With no O value there is nothing to check against, so any owner password passes.
			if (this._ownerValue.ByteCount() == 0)
			{
				return true;
			}
			// An empty owner password is refused when a user password is set.
			if (this._userPassword.ByteCount() > 0 && ownerPassword.ByteCount() == 0)
			{
				return false;
			}
			ByteBuffer key = new ByteBuffer();
			if (this.Revision == 5 || this.Revision == 6)
			{
				this.NormalizePassword(ownerPassword, key);
				// Owner validation for revisions 5 and 6 hashes the full 48-byte U together with
				// the password.
				return this.ValidateAesPassword(key.ToByteArray(), this._ownerValue.ToByteArray(), this._userValue);
			}
			try
			{
				// Builds the RC4 key from the owner password, or from the user password when the
				// owner password is empty, then decrypts O to recover the user password.
				this.ComputeOwnerRc4Key(ownerPassword, this._userPassword, key);
				int keyLength = key.ByteCount();
				byte[] rc4Key = new byte[keyLength];
				byte[] iv = new byte[8];
				ArrayUtil.CopyElements(key.ToByteArray(), 0, rc4Key, 0, keyLength);
				CryptoProvider rc4 = new CryptoProvider();
				byte[] recovered = new byte[this._ownerValue.ByteCount()];
				if (this.Revision == 2)
				{
					rc4.InitializeSymmetric("rc4", rc4Key, iv, true, CipherMode.CBC, PaddingMode.None);
					recovered = this.RunCipherDecrypt(rc4, this._ownerValue.ToByteArray(), 0, this._ownerValue.ByteCount(), true);
				}
				else
				{
					if (this.Revision >= 3)
					{
						ArrayUtil.CopyElements(this._ownerValue.ToByteArray(), 0, recovered, 0, this._ownerValue.ByteCount());
						byte[] roundKey = new byte[keyLength];
						// This reverses ComputeOwnerValue. It encrypted with the plain key, then
						// with the key XOR 1 through 19, so decryption runs from 19 down to 0 (XOR
						// 0 is the plain key).
						for (int round = 19; round >= 0; round--)
						{
							for (int i = 0; i < keyLength; i++)
							{
								roundKey[i] = (byte)(rc4Key[i] ^ round);
							}
							rc4.InitializeSymmetric("rc4", roundKey, iv, true, CipherMode.CBC, PaddingMode.None);
							recovered = this.RunCipherDecrypt(rc4, recovered, 0, recovered.Length, true);
						}
					}
					else
					{
						return false;
					}
				}
				// The decrypted O is the 32-byte padded user password. It is kept for
				// AppendKeyPrefix and confirmed through the user check.
				this._recoveredUserPassword.AssignBytes(recovered);
				return this.AuthenticateUser(this._recoveredUserPassword);
			}
			catch (CryptographicException ex)
			{
				throw new EngineException(838, EngineException.TextOf(ex));
			}
		}

		private void GenerateKeys()
		{
			// P is recomputed from the flags first, because both the MD5 key and Perms include it.
			this._permissions = this.PermissionFlags.ToValue(this.Revision, false);
			// Revisions below 5 compute O before U, since U's key hash reads the generated O.
			if (this.Revision != 5 && this.Revision != 6)
			{
				ByteBuffer padded = new ByteBuffer();
				this.PadPassword(this._userPassword, padded);
				this.ComputeOwnerValue(this._generatedOwnerValue);
				this.ComputeUserValue(padded, this._generatedUserValue);
			}
			else
			{
				// Revisions 5 and 6 only draw a random 32-byte file key here. OnReadDictionary
				// later wraps it into U, UE, O, OE and Perms.
				byte[] fileKey = new byte[32];
				CryptoProvider.FillRandomBytes(fileKey, 0, fileKey.Length);
				this._encryptionKey.AssignFirstBytes(fileKey, 32);
			}
		}

		private void ComputeOwnerRc4Key(ByteBuffer ownerOrUserPassword, ByteBuffer userPassword, ByteBuffer output)
		{
			ByteBuffer digest = new ByteBuffer();
			CryptoProvider md5 = new CryptoProvider();
			md5.InitializeHash("md5");
			if (ownerOrUserPassword.ByteCount() > 0)
			{
				this.PadPassword(ownerOrUserPassword, digest);
			}
			else
			{
				this.PadPassword(userPassword, digest);
			}
			// The first digest is MD5 of the 32 padded bytes.
			digest.AssignBytes(PdfHelper.ComputeHashWith(md5, digest.ToByteArray(), 0, digest.ByteCount()));
			// Revision 3+ rehashes the first n bytes 50 times, with n being the key bytes capped
			// at 16; e.g. 40 bits gives n = 5.
			int length = this._keyLength >> 3;
			if (this.Revision >= 3)
			{
				if (length > 16)
				{
					length = 16;
				}
				for (int round = 0; round <= 49; round++)
				{
					md5.FinalizeProvider();
					digest.AssignBytes(PdfHelper.ComputeHashWith(md5, digest.ToByteArray(), 0, length));
				}
			}
			// The output is 5 bytes for revision 2 and _keyLength/8 otherwise.
			if (this.Revision == 2)
			{
				length = 5;
			}
			else
			{
				length = this._keyLength >> 3;
			}
			output.AssignFirstBytes(digest.ToByteArray(), length);
		}

		private void ComputeOwnerValue(ByteBuffer output)
		{
			ByteBuffer buffer = new ByteBuffer();
			try
			{
				// RC4-encrypts the padded user password with the owner key, giving 32 bytes.
				this.ComputeOwnerRc4Key(this._ownerPassword, this._userPassword, buffer);
				int keyLength = buffer.ByteCount();
				byte[] rc4Key = new byte[keyLength];
				byte[] iv = new byte[8];
				ArrayUtil.CopyElements(buffer.ToByteArray(), 0, rc4Key, 0, keyLength);
				CryptoProvider rc4 = new CryptoProvider();
				rc4.InitializeSymmetric("rc4", rc4Key, iv, true, CipherMode.CBC, PaddingMode.None);
				// buffer, which held the key, is reused for the padded user password; the key was
				// already copied into rc4Key.
				this.PadPassword(this._userPassword, buffer);
				int dataLength = buffer.ByteCount();
				byte[] encrypted = this.RunCipherEncrypt(rc4, buffer.ToByteArray(), 0, buffer.ByteCount(), true);
				if (this.Revision >= 3)
				{
					byte[] roundKey = new byte[keyLength];
					// Revision 3+ adds 19 more passes, each keyed with every key byte XORed with
					// the pass number.
					for (int round = 1; round <= 19; round++)
					{
						for (int i = 0; i < rc4Key.Length; i++)
						{
							roundKey[i] = (byte)(rc4Key[i] ^ round);
						}
						rc4.InitializeSymmetric("rc4", roundKey, iv, true, CipherMode.CBC, PaddingMode.None);
						encrypted = this.RunCipherEncrypt(rc4, encrypted, 0, dataLength, true);
					}
				}
				output.AssignFirstBytes(encrypted, dataLength);
			}
			catch (CryptographicException ex)
			{
				throw new EngineException(838, EngineException.TextOf(ex));
			}
		}

		private void ComputeUserValue(ByteBuffer paddedPassword, ByteBuffer output)
		{
			ByteBuffer key = new ByteBuffer();
			this.ComputeEncryptionKey(paddedPassword, key);
			try
			{
				byte[] iv = new byte[8];
				byte[] keyBytes = key.ToByteArray();
				CryptoProvider rc4 = new CryptoProvider();
				rc4.InitializeSymmetric("rc4", keyBytes, iv, false, CipherMode.CBC, PaddingMode.None);
				// Revision 2 encrypts the 32-byte padding constant with the file key.
				if (this.Revision == 2)
				{
					byte[] encrypted = this.RunCipherEncrypt(rc4, CharClassTable.PasswordPadding, 0, 32, true);
					output.AssignFirstBytes(encrypted, 32);
				}
				else
				{
					// Revision 3+ hashes the padding plus the first document ID, encrypts the
					// 16-byte digest, then re-encrypts it 19 times with XORed keys.
					if (this.Revision >= 3)
					{
						ByteBuffer digest = new ByteBuffer();
						CryptoProvider md5 = new CryptoProvider();
						md5.InitializeHash("md5");
						md5.AppendHashData(CharClassTable.PasswordPadding, false);
						this.GetFirstDocumentId(digest);
						md5.AppendHashData(digest.ToByteArray(), true);
						digest.AssignBytes(md5.FinishHash());
						byte[] encrypted = this.RunCipherEncrypt(rc4, digest.ToByteArray(), 0, 16, true);
						byte[] roundKey = new byte[key.ByteCount()];
						for (int round = 1; round <= 19; round++)
						{
							for (int i = 0; i < roundKey.Length; i++)
							{
								roundKey[i] = (byte)(keyBytes[i] ^ round);
							}
							rc4.InitializeSymmetric("rc4", roundKey, iv, false, CipherMode.CBC, PaddingMode.None);
							encrypted = this.RunCipherEncrypt(rc4, encrypted, 0, 16, true);
						}
						output.AssignFirstBytes(encrypted, 16);
						// The 16-byte tail is random. This is harmless because AuthenticateUser
						// compares only the first 16 bytes.
						CryptoProvider.FillRandomBytes(encrypted, 0, 16);
						output.PutRange(encrypted, 0, 16);
					}
					else
					{
						// Revisions below 2 raise error 846.
						throw new EngineException(846, "Unsupported revision: " + this.Revision.ToString());
					}
				}
			}
			catch (CryptographicException ex)
			{
				throw new EngineException(838, EngineException.TextOf(ex));
			}
		}

		private void GetFirstDocumentId(ByteBuffer output)
		{
			PdfArray ids = Document.GetDocumentId();
			// The output is cleared first, so a missing or empty ID array leaves it empty.
			output.ResetLength();
			if (ids != null && ids.GetCount() > 0)
			{
				PdfObject first = ids.Get(0);
				// A type-14 object contributes its decoded bytes. Anything else contributes its
				// written body.
				if (PdfObject.IsType(first, 14))
				{
					output.AssignBytes(((PdfString)first).DecodeString());
					return;
				}
				first.WriteBody(output);
			}
		}

		private void ComputeEncryptionKey(ByteBuffer paddedPassword, ByteBuffer output)
		{
			if (this.Document == null)
			{
				throw new EngineException(891, "Security handler is not bound to PDF document.");
			}
			ByteBuffer buffer = new ByteBuffer();
			// The stored O is used when present; otherwise the generated O is used.
			if (this._ownerValue.ByteCount() != 0)
			{
				buffer.AssignBytes(this._ownerValue.ToByteArray());
			}
			else
			{
				if (this._generatedOwnerValue.ByteCount() == 0)
				{
					// GenerateKeys calls ComputeUserValue, which returns here. By then
					// _generatedOwnerValue is filled, so this does not recurse again.
					this.GenerateKeys();
				}
				buffer.AssignBytes(this._generatedOwnerValue.ToByteArray());
			}
			int length;
			try
			{
				CryptoProvider md5 = new CryptoProvider();
				md5.InitializeHash("md5");
				// The MD5 input is the padded password, O, P as four bytes and the first document
				// ID.
				md5.AppendHashData(paddedPassword.ToByteArray(), false);
				md5.AppendHashData(buffer.ToByteArray(), false);
				byte[] permissionBytes = new byte[4];
				PdfHelper.WriteInt32WithEndian(this._permissions, true, permissionBytes, 0);
				md5.AppendHashData(permissionBytes, false);
				this.GetFirstDocumentId(buffer);
				md5.AppendHashData(buffer.ToByteArray(), false);
				// Revision 3+ appends four 0xFF bytes when metadata is left unencrypted, so the
				// key differs from the encrypted-metadata case.
				if (this.Revision >= 3 && !this.EncryptMetadata)
				{
					permissionBytes[0] = byte.MaxValue;
					permissionBytes[1] = byte.MaxValue;
					permissionBytes[2] = byte.MaxValue;
					permissionBytes[3] = byte.MaxValue;
					md5.AppendHashData(permissionBytes, false);
				}
				md5.AppendHashData(PdfConstants.EmptyBytes, true);
				buffer.AssignBytes(md5.FinishHash());
				if (this.Revision >= 3)
				{
					length = this._keyLength >> 3;
					if (length > 16)
					{
						length = 16;
					}
					// Fifty extra MD5 rounds over the first n bytes, with n capped at 16.
					for (int round = 0; round <= 49; round++)
					{
						md5.FinalizeProvider();
						md5.AppendHashDataRange(buffer.ToByteArray(), 0, length, true);
						buffer.AssignBytes(md5.FinishHash());
					}
				}
			}
			catch (CryptographicException ex)
			{
				throw new EngineException(838, EngineException.TextOf(ex));
			}
			// The key is 5 bytes for revision 2; otherwise it is _keyLength/8, e.g. 128 gives 16.
			if (this.Revision == 2)
			{
				length = 5;
			}
			else
			{
				length = this._keyLength >> 3;
			}
			output.AssignFirstBytes(buffer.ToByteArray(), length);
		}

		private void PadPassword(ByteBuffer password, ByteBuffer output)
		{
			int length = password.ByteCount();
			// Longer passwords are cut to 32 bytes. Shorter ones get the first 32-n bytes of the
			// padding constant, e.g. 5 bytes plus 27, for 32 bytes.
			if (length > 32)
			{
				output.AssignFirstBytes(password.ToByteArray(), 32);
			}
			else
			{
				output.AssignFirstBytes(password.ToByteArray(), length);
				output.PutRange(CharClassTable.PasswordPadding, 0, 32 - length);
			}
		}

		private void NormalizePassword(ByteBuffer input, ByteBuffer output)
		{
			// Reads the bytes as Latin-1 text and writes them back through PutString, then caps
			// the result at 127 bytes.
			if (input.ByteCount() > 0)
			{
				string text = StringHelper.Latin1Text(input.ToByteArray());
				output.PutString(text);
			}
			if (output.ByteCount() > 127)
			{
				output.TruncateTo(127);
			}
		}

		private void ComputeAesValues(ByteBuffer password, ByteBuffer userValue, ByteBuffer encryptedKey, ByteBuffer value)
		{
			if (this.Document == null)
			{
				throw new EngineException(891, "Security handler is not bound to PDF document.");
			}
			if (this.Revision != 5 && this.Revision != 6)
			{
				throw new EngineException(846, "Unsupported revision: " + this.Revision.ToString());
			}
			ByteBuffer intermediateKey = new ByteBuffer();
			byte[] validationSalt = new byte[8];
			byte[] keySalt = new byte[8];
			// Random 8-byte validation and key salts are drawn on each call, so the output differs
			// every time.
			CryptoProvider.FillRandomBytes(validationSalt, 0, validationSalt.Length);
			CryptoProvider.FillRandomBytes(keySalt, 0, keySalt.Length);
			try
			{
				if (this.Revision == 5)
				{
					// The 32-byte hash uses the validation salt and, for the owner, the 48-byte U.
					this.ComputeHashR5(password.ToByteArray(), validationSalt, 0, 8, userValue, value);
				}
				else
				{
					this.ComputeHashR6(password.ToByteArray(), validationSalt, 0, 8, userValue, value);
				}
				// The result is the hash plus the validation salt and key salt, 48 bytes in all.
				value.PutRange(validationSalt, 0, 8);
				value.PutRange(keySalt, 0, 8);
				if (this.Revision == 5)
				{
					// A second hash, over the key salt, becomes the AES key that wraps the 32-byte
					// file key using a zero IV and no padding.
					this.ComputeHashR5(password.ToByteArray(), keySalt, 0, 8, userValue, intermediateKey);
				}
				else
				{
					this.ComputeHashR6(password.ToByteArray(), keySalt, 0, 8, userValue, intermediateKey);
				}
				byte[] iv = new byte[16];
				ListUtil.FillAll(iv, 0);
				CryptoProvider aes = new CryptoProvider();
				aes.InitializeSymmetricCore("aes", intermediateKey.ToByteArray(), iv, false, CipherMode.CBC, PaddingMode.None, "");
				try
				{
					byte[] encrypted = this.RunCipherEncrypt(aes, this._encryptionKey.ToByteArray(), 0, this._encryptionKey.ByteCount(), true);
					encryptedKey.AssignBytes(encrypted);
				}
				catch (Exception ex)
				{
					throw new EngineException(849, EngineException.TextOf(ex));
				}
			}
			catch (CryptographicException ex)
			{
				throw new EngineException(849, EngineException.TextOf(ex));
			}
		}

		private bool ValidateAesPassword(byte[] password, byte[] storedValue, ByteBuffer userValue)
		{
			ByteBuffer hash = new ByteBuffer();
			if (this.Revision != 5 && this.Revision != 6)
			{
				throw new EngineException(846, "Unsupported revision: " + this.Revision.ToString());
			}
			// Values shorter than 48 bytes fail, as does a non-empty user value under 48 bytes.
			if (storedValue.Length < 48 || userValue.ByteCount() > 0 && userValue.ByteCount() < 48)
			{
				return false;
			}
			byte[] storedHash;
			try
			{
				if (this.Revision == 5)
				{
					// Bytes 32 to 39 of the stored value are the validation salt. The stored
					// length is passed only for the bounds check.
					this.ComputeHashR5(password, storedValue, 32, storedValue.Length, userValue, hash);
				}
				else
				{
					this.ComputeHashR6(password, storedValue, 32, storedValue.Length, userValue, hash);
				}
			}
			catch (CryptographicException ex)
			{
				throw new EngineException(849, EngineException.TextOf(ex));
			}
			// The comparison is against the stored value's first 32 bytes.
			storedHash = StringHelper.SliceBytes(storedValue, 0, 32);
			return hash.EqualsBytes(storedHash);
		}

		private void ComputeHashR5(byte[] password, byte[] salt, int offset, int length, ByteBuffer userValue, ByteBuffer output)
		{
			// length is only used to check that offset+8 fits; e.g. offset 40 with a 48-byte value
			// passes.
			if (length < offset + 8 || userValue.ByteCount() > 0 && userValue.ByteCount() < 48)
			{
				throw new EngineException(850, "Invalid password information.");
			}
			CryptoProvider sha256 = new CryptoProvider();
			sha256.InitializeHash("sha256");
			// SHA-256 of the password, 8 salt bytes and, when present, the first 48 bytes of the
			// user value.
			sha256.AppendHashData(password, false);
			sha256.AppendHashDataRange(salt, offset, 8, false);
			if (userValue.ByteCount() > 0)
			{
				sha256.AppendHashDataRange(userValue.ToByteArray(), 0, 48, false);
			}
			sha256.AppendHashData(PdfConstants.EmptyBytes, true);
			output.AssignBytes(sha256.FinishHash());
		}

		private void ComputeHashR6(byte[] password, byte[] salt, int offset, int length, ByteBuffer userValue, ByteBuffer output)
		{
			if (length < offset + 8 || userValue.ByteCount() > 0 && userValue.ByteCount() < 48)
			{
				throw new EngineException(850, "Invalid password information.");
			}
			// Starts from the R5 hash. Its first 16 bytes are the AES key and the next 16 the IV
			// for round 0.
			this.ComputeHashR5(password, salt, offset, length, userValue, output);
			byte[] initialHash = output.ToByteArray();
			int hashLength = 32;
			byte[] aesKey = new byte[16];
			byte[] aesIv = new byte[16];
			ArrayUtil.CopyElements(initialHash, 0, aesKey, 0, 16);
			ArrayUtil.CopyElements(initialHash, 16, aesIv, 0, 16);
			int userValueLength = 0;
			if (userValue.ByteCount() > 0)
			{
				userValueLength = 48;
			}
			// The shift binds after the additions, so the buffer fits 64 copies of the longest
			// block, since a hash is at most 64 bytes.
			byte[] data = new byte[password.Length + 64 + userValueLength << 6];
			int dataLength = hashLength;
			CryptoProvider sha256 = new CryptoProvider();
			sha256.InitializeHash("sha256");
			CryptoProvider sha384 = new CryptoProvider();
			sha384.InitializeHash("sha384");
			CryptoProvider sha512 = new CryptoProvider();
			sha512.InitializeHash("sha512");
			CryptoProvider selected = null;
			CryptoProvider aes = new CryptoProvider();
			// The loop runs at least 64 rounds, then continues while the round number is below the
			// last encrypted byte plus 32. In round 0, data is zero and dataLength is 32, so the
			// test reduces to round < 64.
			for (int round = 0; round < 64 || round < (data[dataLength - 1] & 255) + 32; round++)
			{
				hashLength = output.ByteCount();
				aes.InitializeSymmetric("aes", aesKey, aesIv, false, CipherMode.CBC, PaddingMode.None);
				int i;
				int position = 0;
				if (password.Length != 0)
				{
					ArrayUtil.CopyElements(password, 0, data, position, password.Length);
					position += password.Length;
				}
				ArrayUtil.CopyElements(output.ToByteArray(), 0, data, position, hashLength);
				position += hashLength;
				if (userValueLength > 0)
				{
					ArrayUtil.CopyElements(userValue.ToByteArray(), 0, data, position, userValueLength);
					position += userValueLength;
				}
				// Six doublings make 64 copies; e.g. a 5-byte password, a 32-byte hash and no U
				// give 37 bytes, then 2368.
				for (i = 0; i <= 5; i++)
				{
					ArrayUtil.CopyElements(data, 0, data, position, position);
					position <<= 1;
				}
				dataLength = position;
				// The whole repeated block is AES-CBC encrypted under the previous hash's key and
				// IV.
				ArrayUtil.CopyElements(this.RunCipherEncrypt(aes, data, 0, dataLength, true), 0, data, 0, dataLength);
				position = 0;
				for (i = 0; i < 16; i++)
				{
					position += data[i] & 255;
				}
				// The byte sum of the first 16 encrypted bytes mod 3 picks the hash; e.g. a sum of
				// 100 gives 1, which selects SHA-384.
				int remainder = position % 3;
				if (remainder == 0)
				{
					selected = sha256;
				}
				else
				{
					if (remainder == 1)
					{
						selected = sha384;
					}
					else
					{
						selected = sha512;
					}
				}
				selected.FinalizeProvider();
				selected.AppendHashDataRange(data, 0, dataLength, true);
				output.AssignBytes(selected.FinishHash());
				byte[] current = output.ToByteArray();
				// The new hash supplies the next round's AES key and IV.
				ArrayUtil.CopyElements(current, 0, aesKey, 0, 16);
				ArrayUtil.CopyElements(current, 16, aesIv, 0, 16);
			}
			// SHA-384 and SHA-512 results are cut to 32 bytes.
			output.TruncateTo(32);
		}

		private void ComputePerms(ByteBuffer output)
		{
			byte[] block = new byte[16];
			byte[] random = new byte[4];
			CryptoProvider.FillRandomBytes(random, 0, random.Length);
			// The 16-byte block holds P, four 0xFF bytes, a marker byte of 84 or 70 set by
			// EncryptMetadata, three fixed bytes and four random bytes.
			PdfHelper.WriteInt32WithEndian(this._permissions, true, block, 0);
			block[4] = byte.MaxValue;
			block[5] = byte.MaxValue;
			block[6] = byte.MaxValue;
			block[7] = byte.MaxValue;
			block[8] = (byte)(this.EncryptMetadata ? 84 : 70);
			block[9] = 97;
			block[10] = 100;
			block[11] = 98;
			for (int i = 0; i < 4; i++)
			{
				block[12 + i] = random[i];
			}
			try
			{
				byte[] iv = new byte[16];
				ListUtil.FillAll(iv, 0);
				CryptoProvider aes = new CryptoProvider();
				// The block is AES-ECB encrypted under the 32-byte file key. VerifyPerms checks
				// the same layout.
				aes.InitializeSymmetric("aes", this._encryptionKey.ToByteArray(), iv, false, CipherMode.ECB, PaddingMode.None);
				byte[] encrypted = this.RunCipherEncrypt(aes, block, 0, 16, true);
				output.AssignBytes(encrypted);
			}
			catch (Exception ex)
			{
				throw new EngineException(838, EngineException.TextOf(ex));
			}
		}

		private bool VerifyPerms()
		{
			if (this._permsValue.ByteCount() != 16 && this._encryptionKey.ByteCount() != 32)
			{
				return false;
			}
			byte[] iv = new byte[16];
			ListUtil.FillAll(iv, 0);
			byte[] decrypted;
			try
			{
				CryptoProvider aes = new CryptoProvider();
				// Perms is decrypted with the file key just recovered from UE or OE.
				aes.InitializeSymmetric("aes", this._encryptionKey.ToByteArray(), iv, true, CipherMode.ECB, PaddingMode.None);
				decrypted = this.RunCipherDecrypt(aes, this._permsValue.ToByteArray(), 0, this._permsValue.ByteCount(), true);
			}
			catch (CryptographicException ex)
			{
				throw new EngineException(838, EngineException.TextOf(ex));
			}
			if (this.MetadataStream != null && this.EncryptMetadata && decrypted[8] != 84 || !this.EncryptMetadata && decrypted[8] != 70)
			{
				return false;
			}
			// Bytes 9 to 11 must equal the fixed bytes ComputePerms writes.
			if (decrypted[9] != 97 || decrypted[10] != 100 || decrypted[11] != 98)
			{
				return false;
			}
			// Bytes 0 to 3 must equal P encoded the same way as in ComputePerms.
			byte[] permissionBytes = new byte[4];
			PdfHelper.WriteInt32WithEndian(this._permissions, true, permissionBytes, 0);
			return decrypted[0] == permissionBytes[0] && decrypted[1] == permissionBytes[1] && decrypted[2] == permissionBytes[2] && decrypted[3] == permissionBytes[3];
		}

		private void DecryptFileKey(ByteBuffer password, ByteBuffer storedValue, ByteBuffer encryptedKey, ByteBuffer userValue)
		{
			if (this.Revision != 5 && this.Revision != 6)
			{
				throw new EngineException(846, "Unsupported revision: " + this.Revision.ToString());
			}
			// The stored value must have at least 48 bytes, and the encrypted key exactly 32.
			if (storedValue.ByteCount() < 48 || encryptedKey.ByteCount() != 32 || userValue.ByteCount() > 0 && userValue.ByteCount() < 48)
			{
				throw new EngineException(850, "Invalid password information.");
			}
			ByteBuffer intermediateKey = new ByteBuffer();
			try
			{
				if (this.Revision == 5)
				{
					// Bytes 40 to 47 are the key salt. The hash becomes the AES key that decrypts
					// the file key with a zero IV into _encryptionKey.
					this.ComputeHashR5(password.ToByteArray(), storedValue.ToByteArray(), 40, storedValue.ByteCount(), userValue, intermediateKey);
				}
				else
				{
					this.ComputeHashR6(password.ToByteArray(), storedValue.ToByteArray(), 40, storedValue.ByteCount(), userValue, intermediateKey);
				}
				byte[] iv = new byte[16];
				ListUtil.FillAll(iv, 0);
				CryptoProvider aes = new CryptoProvider();
				aes.InitializeSymmetric("aes", intermediateKey.ToByteArray(), iv, true, CipherMode.CBC, PaddingMode.None);
				byte[] fileKey = this.RunCipherDecrypt(aes, encryptedKey.ToByteArray(), 0, encryptedKey.ByteCount(), true);
				this._encryptionKey.AssignBytes(fileKey);
			}
			catch (Exception ex)
			{
				throw new EngineException(838, EngineException.TextOf(ex));
			}
		}

		public static bool AcceptsUserPassword(string password)
		{
			return false;
		}

		public static bool AcceptsOwnerPassword(string password)
		{
			return false;
		}
	}
}

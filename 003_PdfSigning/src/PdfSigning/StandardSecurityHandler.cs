/*
 * Implements password-based encryption for a PDF document. It reads and writes the encryption
 * dictionary entries (R, O, U, OE, UE, Perms, P, Length, V), checks user and owner passwords, and
 * derives the file key that content encryption uses. For revisions below 5, keys come from MD5
 * hashing and repeated RC4 passes over a 32-byte padded password. For revisions 5 and 6, a random
 * 32-byte file key is wrapped with AES under a salted SHA-256 hash, or an iterated SHA-256/384/512
 * hash for revision 6. On open, a Perms block encrypted under that key is checked.
 * ReadEncryptDictAsync or ProcessStreamAsync fill the revision and key fields, and OnPasswordSet
 * supplies the passwords. InitKeyBuffer or FinalizeBufferAsync then cache the derived key in
 * fileKey, which ClearDecryptedCache and ProcessStreamAsync reset.
 */
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;
using App.Core;

namespace PdfSigning
{
    // Handler implementing RC4 and AES encryption.
    internal class StandardSecurityHandler : AnnotationWriter
    {
        /// <summary>
        /// The P value. It is hashed into the RC4 file key, written into the Perms block, and
        /// converted to and from KeyGenerator flags.
        /// </summary>
        private int permissions;
        private PdfDocument document;
        /// <summary>
        /// Raw bytes of the user password as last given to OnPasswordSet. An empty buffer means no
        /// user password.
        /// </summary>
        private ByteBuffer2 userPassword = new ByteBuffer2();
        private ByteBuffer2 ownerPassword = new ByteBuffer2();
        /// <summary>
        /// User password recovered by decrypting O during an RC4-revision owner check. When only
        /// the owner password matches, the file key is derived from these bytes.
        /// </summary>
        private ByteBuffer2 recoveredUserPassword = new ByteBuffer2();
        /// <summary>
        /// Holds the O entry, whether read from the dictionary or computed for writing. For
        /// revisions 5 and 6 it is at least 48 bytes: a 32-byte hash, an 8-byte validation salt at
        /// offset 32 and an 8-byte key salt at offset 40.
        /// </summary>
        private ByteBuffer2 ownerKey = new ByteBuffer2();
        /// <summary>
        /// Holds the U entry, laid out the same way as ownerKey for revisions 5 and 6. For lower
        /// revisions it holds 32 bytes, of which only the first 16 are compared.
        /// </summary>
        private ByteBuffer2 userKey = new ByteBuffer2();
        /// <summary>
        /// Owner and user values made by GenerateKeys when no O entry was read. ComputeFileKey
        /// falls back to generatedOwnerKey while ownerKey is empty.
        /// </summary>
        private ByteBuffer2 generatedOwnerKey = new ByteBuffer2();
        private ByteBuffer2 generatedUserKey = new ByteBuffer2();
        /// <summary>
        /// UE and OE entries: the file key AES-encrypted under a key derived from the user or owner
        /// password and the key salt.
        /// </summary>
        private ByteBuffer2 userEncryptionKey = new ByteBuffer2();
        private ByteBuffer2 ownerEncryptionKey = new ByteBuffer2();
        /// <summary>
        /// Cached file key. Once it is non-empty, InitKeyBuffer and FinalizeBufferAsync return it
        /// without re-checking passwords.
        /// </summary>
        private ByteBuffer2 fileKey = new ByteBuffer2();
        /// <summary>
        /// The 16-byte Perms entry. ComputePerms creates it and VerifyPerms checks it against
        /// fileKey.
        /// </summary>
        private ByteBuffer2 permsValue = new ByteBuffer2();
        /// <summary>
        /// Revision number (R). Most branches test for 5 or 6 (AES-based) versus the rest
        /// (RC4-based).
        /// </summary>
        public int Revision = 3;
        /// <summary>
        /// Key length in bits. Shifting right by 3 gives bytes, so 128 gives 16 and 40 gives 5.
        /// </summary>
        private int keyLength = 128;
        private int version = 2;
        /// <summary>
        /// Permission flags that SetFlags fills from P after reading and that GetFlags turns back
        /// into P when keys are generated.
        /// </summary>
        public FlagSet KeyGenerator = new FlagSet();

        /// <summary>
        /// Calls ClearDecryptedCache so a new handler starts with the same defaults a reset
        /// produces: revision 3, 128-bit key, V 2, metadata encrypted.
        /// </summary>
        public StandardSecurityHandler()
            : base(1)
        {
            ClearDecryptedCache();
        }

        /// <summary>
        /// Checks the stored user password against U, using the rules of CheckUserPassword.
        /// </summary>
        public bool IsUserPassword()
        {
            return CheckUserPassword(userPassword);
        }

        /// <summary>
        /// Awaitable form of IsUserPassword; it reaches the document ID asynchronously for RC4
        /// revisions.
        /// </summary>
        public async Task<bool> IsUserPasswordAsync()
        {
            return await CheckUserPasswordAsync(userPassword);
        }

        /// <summary>
        /// Converts the string to bytes with AssignString and checks it against U without storing
        /// it.
        /// </summary>
        public bool ValidateUserPassword(string password)
        {
            ByteBuffer2 buffer = new ByteBuffer2();
            buffer.AssignString(password);
            return CheckUserPassword(buffer);
        }

        public async Task<bool> ValidateUserPasswordAsync(string password)
        {
            ByteBuffer2 buffer = new ByteBuffer2();
            buffer.AssignString(password);
            return await CheckUserPasswordAsync(buffer);
        }

        /// <summary>
        /// Checks the stored owner password. For RC4 revisions this also overwrites
        /// recoveredUserPassword.
        /// </summary>
        public bool IsOwnerPassword()
        {
            return CheckOwnerPassword(ownerPassword);
        }

        public async Task<bool> IsOwnerPasswordAsync()
        {
            return await CheckOwnerPasswordAsync(ownerPassword);
        }

        /// <summary>
        /// Checks a candidate owner password without storing it, though for RC4 revisions
        /// recoveredUserPassword is still overwritten.
        /// </summary>
        public bool ValidateOwnerPassword(string password)
        {
            ByteBuffer2 buffer = new ByteBuffer2();
            buffer.AssignString(password);
            return CheckOwnerPassword(buffer);
        }

        public async Task<bool> ValidateOwnerPasswordAsync(string password)
        {
            ByteBuffer2 buffer = new ByteBuffer2();
            buffer.AssignString(password);
            return await CheckOwnerPasswordAsync(buffer);
        }

        /// <summary>
        /// Returns the stored owner password bytes as text.
        /// </summary>
        public string GetOwnerPassword()
        {
            return ownerPassword.ToText();
        }

        public string GetUserPassword()
        {
            return userPassword.ToText();
        }

        /// <summary>
        /// Compares new passwords with the stored ones when an O or U entry exists; with neither
        /// entry it returns true. The user branch runs only when the user password changes, and it
        /// returns true if the stored user password still verifies or the new one fails. After
        /// that, the result is false when the owner password is unchanged or when the new owner
        /// password verifies while the stored one does not; otherwise it is true.
        /// </summary>
        public async Task<bool> ValidatePasswordsAsync(string newUserPassword, string newOwnerPassword)
        {
            if (ownerKey.ByteCount() > 0 || userKey.ByteCount() > 0)
            {
                // A stored user password that still verifies ends the check with true before any
                // owner test runs.
                if (!userPassword.EqualsString(newUserPassword))
                {
                    if (await CheckUserPasswordAsync(userPassword))
                    {
                        return true;
                    }
                    if (!await ValidateUserPasswordAsync(newUserPassword))
                    {
                        return true;
                    }
                }
                if (ownerPassword.EqualsString(newOwnerPassword))
                {
                    return false;
                }
                // Checking the stored owner password first means a stored owner password that
                // verifies decides the result before the new one is tried.
                if (await IsOwnerPasswordAsync())
                {
                    return true;
                }
                if (await ValidateOwnerPasswordAsync(newOwnerPassword))
                {
                    return false;
                }
                return true;
            }
            return true;
        }

        /// <summary>
        /// Resets every derived and read value to the defaults the constructor relies on. Passwords
        /// and the cached fileKey are emptied, so the next key request must verify again.
        /// </summary>
        public override void ClearDecryptedCache()
        {
            base.ClearDecryptedCache();
            Revision = 3;
            ownerKey.ResetLength();
            userKey.ResetLength();
            ownerEncryptionKey.ResetLength();
            userEncryptionKey.ResetLength();
            fileKey.ResetLength();
            permsValue.ResetLength();
            generatedOwnerKey.ResetLength();
            generatedUserKey.ResetLength();
            permissions = 0;
            keyLength = 128;
            version = 2;
            KeyGenerator.ClearAll();
            userPassword.ResetLength();
            ownerPassword.ResetLength();
            recoveredUserPassword.ResetLength();
            // Metadata is treated as encrypted unless a V 4 or 5 dictionary says otherwise.
            encryptMetadata = true;
        }

        protected internal override string GetStreamFilterName()
        {
            return "Standard";
        }

        protected internal override string GetStringFilterName()
        {
            return "Adobe password-based encryption";
        }

        /// <summary>
        /// Only stores the password bytes; verification and key derivation read them later.
        /// </summary>
        public override void OnPasswordSet(string user, string owner)
        {
            userPassword.AssignString(user);
            ownerPassword.AssignString(owner);
        }

        /// <summary>
        /// Fills the fields from an encryption dictionary. R, O, U and P are requested with the
        /// required flag set, and OE, UE and Perms are added for revisions 5 and 6. Any
        /// PdfException raised while reading is replaced by error 869. Length defaults to 40 bits
        /// and V to 0 when absent. P is finally turned into KeyGenerator flags for the read
        /// revision.
        /// </summary>
        public override async Task ReadEncryptDictAsync(ConfigNode dictionary)
        {
            try
            {
                Revision = await dictionary.GetIntAsync("R", 0, true);
                if (Revision != 5 && Revision != 6)
                {
                    await dictionary.WriteToAsync("O", true, ownerKey);
                    await dictionary.WriteToAsync("U", true, userKey);
                }
                else
                {
                    await dictionary.WriteToAsync("O", true, ownerKey);
                    await dictionary.WriteToAsync("U", true, userKey);
                    await dictionary.WriteToAsync("OE", true, ownerEncryptionKey);
                    await dictionary.WriteToAsync("UE", true, userEncryptionKey);
                    await dictionary.WriteToAsync("Perms", true, permsValue);
                }
                permissions = await dictionary.GetIntAsync("P", 0, true);
                keyLength = await dictionary.GetIntAsync("Length", 40, false);
                version = await dictionary.GetIntAsync("V", 0, false);
                // EncryptMetadata is read only for V 4 or 5; for other versions the current value,
                // true after a reset, stays.
                if (version == 4 || version == 5)
                {
                    encryptMetadata = await dictionary.GetBoolAsync("EncryptMetadata", true, false);
                }
            }
            catch (PdfException)
            {
                throw new PdfException(869, "Invalid security handler information.");
            }
            KeyGenerator.SetFlags(permissions, Revision, false);
        }

        /// <summary>
        /// Rejects V below 4 with error 874; for V 4 and above it does nothing with the entry.
        /// </summary>
        public override async Task WriteEntryAsync(ConfigNode dictionary, string name, string value)
        {
            if (version < 4)
            {
                throw new PdfException(874, "Unexpected cipher information.");
            }
        }

        /// <summary>
        /// Keeps the document so LoadTrailerAsync can create the EncryptMetadata boolean object in
        /// it.
        /// </summary>
        public override void OnContentRead(PdfDocument doc)
        {
            document = doc;
        }

        /// <summary>
        /// Empties the dictionary and writes a fresh set of entries. For RC4 revisions O is
        /// computed before U, because ComputeUserValueAsync derives the file key by hashing
        /// ownerKey. For revisions 5 and 6, U and UE are computed first with no user value mixed
        /// in. O and OE then hash U into the owner password check, and Perms is encrypted under the
        /// random fileKey from GenerateKeys.
        /// </summary>
        public override async Task LoadTrailerAsync(ConfigNode dictionary)
        {
            await dictionary.ClearAsync();
            await dictionary.SetIntAsync("R", Revision, false);
            ByteBuffer2 password = new ByteBuffer2();
            if (Revision != 5 && Revision != 6)
            {
                ComputeOwnerValue(ownerKey);
                await dictionary.SetBytesAsync("O", ownerKey.ToByteArray(), 0, false);
                // The padded user password is at most 32 bytes because PadPassword truncates
                // longer input.
                PadPassword(userPassword, password);
                await ComputeUserValueAsync(password, userKey);
                await dictionary.SetBytesAsync("U", userKey.ToByteArray(), 0, false);
            }
            else
            {
                ByteBuffer2 noUserValue = new ByteBuffer2();
                // The same password buffer is reused for the owner step; PreparePassword leaves it
                // unchanged when the owner password is empty.
                PreparePassword(userPassword, password);
                ComputeAesPasswordEntries(password, noUserValue, userEncryptionKey, userKey);
                await dictionary.SetFromWriterAsync("U", userKey, false);
                await dictionary.SetFromWriterAsync("UE", userEncryptionKey, false);
                PreparePassword(ownerPassword, password);
                ComputeAesPasswordEntries(password, userKey, ownerEncryptionKey, ownerKey);
                await dictionary.SetFromWriterAsync("O", ownerKey, false);
                await dictionary.SetFromWriterAsync("OE", ownerEncryptionKey, false);
                ComputePerms(permsValue);
                await dictionary.SetFromWriterAsync("Perms", permsValue, false);
            }
            await dictionary.SetIntAsync("P", permissions, false);
            await dictionary.SetIntAsync("Length", keyLength, false);
            await dictionary.SetIntAsync("V", version, false);
            // Tests the base class encryptionAlgorithm, not the version field, when deciding
            // whether to add EncryptMetadata.
            if (encryptionAlgorithm == 4 || encryptionAlgorithm == 5)
            {
                PdfBoolean metadataFlag = PdfBoolean.Read(document);
                await metadataFlag.WriteBoolAsync(encryptMetadata);
                await dictionary.AddEntryAsync("EncryptMetadata", metadataFlag);
            }
        }

        /// <summary>
        /// Returns 8 for key variant 3 under revision 6, 3 for key variant 3 under any other
        /// revision, and -1 for every other variant.
        /// </summary>
        protected internal override int GetKeyVariant()
        {
            if (streamKeyVariant == 3)
            {
                if (Revision == 6)
                {
                    return 8;
                }
                return 3;
            }
            return -1;
        }

        /// <summary>
        /// Gives the file key for content encryption, returning the cached copy when one exists.
        /// Otherwise the user password is tried before the owner password, and error 849 is raised
        /// when neither verifies. For RC4 revisions the owner check must run before
        /// recoveredUserPassword is padded, because that check is what fills it. For revisions 5
        /// and 6 the key is unwrapped from UE or OE and accepted only if Perms decrypts to matching
        /// content.
        /// </summary>
        protected internal override void InitKeyBuffer(ByteBuffer2 key)
        {
            if (fileKey.ByteCount() > 0)
            {
                key.Assign(fileKey.ToByteArray());
                return;
            }
            ByteBuffer2 password = new ByteBuffer2();
            if (Revision != 5 && Revision != 6)
            {
                if (IsUserPassword())
                {
                    PadPassword(userPassword, password);
                    ComputeFileKey(password, key);
                }
                else
                {
                    if (!IsOwnerPassword())
                    {
                        throw new PdfException(849, "Invalid password.");
                    }
                    PadPassword(recoveredUserPassword, password);
                    ComputeFileKey(password, key);
                }
                // Caches the RC4-derived key so later calls skip the MD5 rounds.
                fileKey.Assign(key.ToByteArray());
            }
            else
            {
                if (IsUserPassword())
                {
                    ByteBuffer2 noUserValue = new ByteBuffer2();
                    PreparePassword(userPassword, password);
                    // The user path passes an empty user value, matching how U was hashed when
                    // written.
                    DecryptFileKey(password, userKey, userEncryptionKey, noUserValue);
                }
                else
                {
                    if (!IsOwnerPassword())
                    {
                        throw new PdfException(849, "Invalid password.");
                    }
                    PreparePassword(ownerPassword, password);
                    // The owner path mixes U into the hash, because O was computed with U as its
                    // user value.
                    DecryptFileKey(password, ownerKey, ownerEncryptionKey, userKey);
                }
                if (!VerifyPerms())
                {
                    // Clears the key that DecryptFileKey just stored, so a key that fails the
                    // Perms check is never returned from the cache.
                    fileKey.ResetLength();
                    throw new PdfException(848, "Failed to verify permissions.");
                }
                key.Assign(fileKey.ToByteArray());
            }
        }

        /// <summary>
        /// Awaitable version of InitKeyBuffer with the same order of checks, caching and error
        /// codes.
        /// </summary>
        protected internal override async Task FinalizeBufferAsync(ByteBuffer2 key)
        {
            if (fileKey.ByteCount() > 0)
            {
                key.Assign(fileKey.ToByteArray());
                return;
            }
            ByteBuffer2 password = new ByteBuffer2();
            if (Revision != 5 && Revision != 6)
            {
                if (await IsUserPasswordAsync())
                {
                    PadPassword(userPassword, password);
                    await ComputeFileKeyAsync(password, key);
                }
                else
                {
                    if (!await IsOwnerPasswordAsync())
                    {
                        throw new PdfException(849, "Invalid password.");
                    }
                    PadPassword(recoveredUserPassword, password);
                    await ComputeFileKeyAsync(password, key);
                }
                fileKey.Assign(key.ToByteArray());
            }
            else
            {
                if (await IsUserPasswordAsync())
                {
                    PreparePassword(userPassword, password);
                    ByteBuffer2 noUserValue = new ByteBuffer2();
                    DecryptFileKey(password, userKey, userEncryptionKey, noUserValue);
                }
                else
                {
                    if (!await IsOwnerPasswordAsync())
                    {
                        throw new PdfException(849, "Invalid password.");
                    }
                    PreparePassword(ownerPassword, password);
                    DecryptFileKey(password, ownerKey, ownerEncryptionKey, userKey);
                }
                if (!VerifyPerms())
                {
                    fileKey.ResetLength();
                    throw new PdfException(848, "Failed to verify permissions.");
                }
                key.Assign(fileKey.ToByteArray());
            }
        }

        /// <summary>
        /// For revisions 5 and 6, the prepared password is hashed with U's validation salt and
        /// compared with U's first 32 bytes. For lower revisions an empty U accepts any password.
        /// Otherwise U is recomputed from the padded candidate.
        /// </summary>
        private bool CheckUserPassword(ByteBuffer2 password)
        {
            ByteBuffer2 computed = new ByteBuffer2();
            if (Revision == 5 || Revision == 6)
            {
                ByteBuffer2 prepared = new ByteBuffer2();
                PreparePassword(password, prepared);
                return VerifyPasswordHash(prepared.ToByteArray(), userKey.ToByteArray(), computed);
            }
            if (userKey.ByteCount() > 0)
            {
                ByteBuffer2 padded = new ByteBuffer2();
                PadPassword(password, padded);
                ComputeUserValue(padded, computed);
                // Reuses the padded buffer to hold U's first 16 bytes. Only 16 bytes are compared
                // because revision 3 and later append 16 random bytes to U.
                padded.AssignFirstBytes(userKey.ToByteArray(), 16);
                computed.Truncate(16);
                return computed.EqualsBytes(padded.ToByteArray());
            }
            // With no U entry there is nothing to check against, so any password passes.
            return true;
        }

        /// <summary>
        /// Awaitable version of CheckUserPassword; U is recomputed through ComputeUserValueAsync.
        /// </summary>
        private async Task<bool> CheckUserPasswordAsync(ByteBuffer2 password)
        {
            ByteBuffer2 computed = new ByteBuffer2();
            if (Revision == 5 || Revision == 6)
            {
                ByteBuffer2 prepared = new ByteBuffer2();
                PreparePassword(password, prepared);
                return VerifyPasswordHash(prepared.ToByteArray(), userKey.ToByteArray(), computed);
            }
            if (userKey.ByteCount() > 0)
            {
                ByteBuffer2 padded = new ByteBuffer2();
                PadPassword(password, padded);
                await ComputeUserValueAsync(padded, computed);
                padded.AssignFirstBytes(userKey.ToByteArray(), 16);
                computed.Truncate(16);
                return computed.EqualsBytes(padded.ToByteArray());
            }
            return true;
        }

        /// <summary>
        /// An empty O accepts any candidate. An empty candidate is rejected while a user password
        /// is stored. For RC4 revisions the owner key decrypts O back to a user password, which
        /// must then pass the user check. For revisions 5 and 6 the prepared candidate is hashed
        /// with O's validation salt and U, then compared with O's first 32 bytes. Cryptographic
        /// failures become error 838.
        /// </summary>
        private bool CheckOwnerPassword(ByteBuffer2 password)
        {
            if (ownerKey.ByteCount() == 0)
            {
                return true;
            }
            if (userPassword.ByteCount() > 0 && password.ByteCount() == 0)
            {
                return false;
            }
            ByteBuffer2 key = new ByteBuffer2();
            if (Revision != 5 && Revision != 6)
            {
                try
                {
                    // When the candidate is empty, ComputeOwnerRc4Key hashes the stored user
                    // password instead.
                    ComputeOwnerRc4Key(password, userPassword, key);
                    int keySize = key.ByteCount();
                    byte[] rc4Key = new byte[keySize];
                    byte[] iv = new byte[8];
                    Array.Copy(key.ToByteArray(), 0, rc4Key, 0, keySize);
                    CryptoEngine rc4 = new CryptoEngine();
                    byte[] decrypted = new byte[ownerKey.ByteCount()];
                    if (Revision == 2)
                    {
                        rc4.InitializeSymmetric("rc4", rc4Key, iv, true, CipherMode.CBC, PaddingMode.None);
                        decrypted = DecryptBlock(rc4, ownerKey.ToByteArray(), 0, ownerKey.ByteCount(), true);
                    }
                    else
                    {
                        if (Revision < 3)
                        {
                            return false;
                        }
                        Array.Copy(ownerKey.ToByteArray(), 0, decrypted, 0, ownerKey.ByteCount());
                        byte[] roundKey = new byte[keySize];
                        // Undoes the 20 encryption passes of ComputeOwnerValue in reverse order:
                        // the key XORed with 19 first, and the plain key (XOR 0) last.
                        for (int round = 19; round >= 0; round--)
                        {
                            for (int i = 0; i < keySize; i++)
                            {
                                roundKey[i] = (byte)(rc4Key[i] ^ round);
                            }
                            rc4.InitializeSymmetric("rc4", roundKey, iv, true, CipherMode.CBC, PaddingMode.None);
                            decrypted = DecryptBlock(rc4, decrypted, 0, decrypted.Length, true);
                        }
                    }
                    // Stores the decrypted bytes so key derivation can use them after an
                    // owner-only login.
                    recoveredUserPassword.Assign(decrypted);
                    return CheckUserPassword(recoveredUserPassword);
                }
                catch (CryptographicException ex)
                {
                    throw new PdfException(838, PdfException.GetMessage(ex));
                }
            }
            // The revision 5 and 6 path reuses key as the prepared password buffer.
            PreparePassword(password, key);
            return VerifyPasswordHash(key.ToByteArray(), ownerKey.ToByteArray(), userKey);
        }

        /// <summary>
        /// Awaitable version of CheckOwnerPassword; only the final user check is awaited.
        /// </summary>
        private async Task<bool> CheckOwnerPasswordAsync(ByteBuffer2 password)
        {
            if (ownerKey.ByteCount() == 0)
            {
                return true;
            }
            if (userPassword.ByteCount() > 0 && password.ByteCount() == 0)
            {
                return false;
            }
            ByteBuffer2 key = new ByteBuffer2();
            if (Revision != 5 && Revision != 6)
            {
                try
                {
                    ComputeOwnerRc4Key(password, userPassword, key);
                    int keySize = key.ByteCount();
                    byte[] rc4Key = new byte[keySize];
                    byte[] iv = new byte[8];
                    Array.Copy(key.ToByteArray(), 0, rc4Key, 0, keySize);
                    CryptoEngine rc4 = new CryptoEngine();
                    byte[] decrypted = new byte[ownerKey.ByteCount()];
                    if (Revision == 2)
                    {
                        rc4.InitializeSymmetric("rc4", rc4Key, iv, true, CipherMode.CBC, PaddingMode.None);
                        decrypted = DecryptBlock(rc4, ownerKey.ToByteArray(), 0, ownerKey.ByteCount(), true);
                    }
                    else
                    {
                        if (Revision < 3)
                        {
                            return false;
                        }
                        Array.Copy(ownerKey.ToByteArray(), 0, decrypted, 0, ownerKey.ByteCount());
                        byte[] roundKey = new byte[keySize];
                        for (int round = 19; round >= 0; round--)
                        {
                            for (int i = 0; i < keySize; i++)
                            {
                                roundKey[i] = (byte)(rc4Key[i] ^ round);
                            }
                            rc4.InitializeSymmetric("rc4", roundKey, iv, true, CipherMode.CBC, PaddingMode.None);
                            decrypted = DecryptBlock(rc4, decrypted, 0, decrypted.Length, true);
                        }
                    }
                    recoveredUserPassword.Assign(decrypted);
                    return await CheckUserPasswordAsync(recoveredUserPassword);
                }
                catch (CryptographicException ex)
                {
                    throw new PdfException(838, PdfException.GetMessage(ex));
                }
            }
            PreparePassword(password, key);
            return VerifyPasswordHash(key.ToByteArray(), ownerKey.ToByteArray(), userKey);
        }

        /// <summary>
        /// Sets P from KeyGenerator flags for the current revision. Revisions 5 and 6 only need a
        /// fresh random 32-byte file key; O, U and Perms are built from it later in
        /// LoadTrailerAsync. For lower revisions the generated O must be computed before U.
        /// ComputeUserValue reaches ComputeFileKey, which calls GenerateKeys again while
        /// generatedOwnerKey is still empty.
        /// </summary>
        private void GenerateKeys()
        {
            permissions = KeyGenerator.GetFlags(Revision, false);
            if (Revision == 5 || Revision == 6)
            {
                byte[] randomKey = new byte[32];
                CryptoEngine.FillRandom(randomKey, 0, randomKey.Length);
                fileKey.AssignFirstBytes(randomKey, 32);
                return;
            }
            ByteBuffer2 padded = new ByteBuffer2();
            PadPassword(userPassword, padded);
            ComputeOwnerValue(generatedOwnerKey);
            ComputeUserValue(padded, generatedUserKey);
        }

        /// <summary>
        /// Awaitable version of GenerateKeys with the same ordering.
        /// </summary>
        private async Task GenerateKeysAsync()
        {
            permissions = KeyGenerator.GetFlags(Revision, false);
            if (Revision == 5 || Revision == 6)
            {
                byte[] randomKey = new byte[32];
                CryptoEngine.FillRandom(randomKey, 0, randomKey.Length);
                fileKey.AssignFirstBytes(randomKey, 32);
                return;
            }
            ByteBuffer2 padded = new ByteBuffer2();
            PadPassword(userPassword, padded);
            ComputeOwnerValue(generatedOwnerKey);
            await ComputeUserValueAsync(padded, generatedUserKey);
        }

        /// <summary>
        /// Derives the RC4 key that encrypts or decrypts O. The owner password is padded and
        /// hashed, or the user password when the owner one is empty. For revision 3 and later, the
        /// hash is rehashed 50 more times over its first keyLength/8 bytes, capped at 16. For 128
        /// bits that is 16 bytes per pass; for 40 bits, 5 bytes. The result keeps 5 bytes for
        /// revision 2 and keyLength/8 bytes otherwise.
        /// </summary>
        private void ComputeOwnerRc4Key(ByteBuffer2 owner, ByteBuffer2 user, ByteBuffer2 result)
        {
            ByteBuffer2 hash = new ByteBuffer2();
            CryptoEngine md5 = new CryptoEngine();
            md5.InitializeHash("md5");
            if (owner.ByteCount() > 0)
            {
                PadPassword(owner, hash);
            }
            else
            {
                PadPassword(user, hash);
            }
            hash.Assign(PdfUtil.ComputeHashRange(md5, hash.ToByteArray(), 0, hash.ByteCount()));
            int length = keyLength >> 3;
            if (Revision >= 3)
            {
                if (length > 16)
                {
                    length = 16;
                }
                // The loop runs for i from 0 to 49, which is 50 rehashes, each restarting the MD5
                // state with ResetImpl.
                for (int i = 0; i <= 49; i++)
                {
                    md5.ResetImpl();
                    hash.Assign(PdfUtil.ComputeHashRange(md5, hash.ToByteArray(), 0, length));
                }
            }
            length = ((Revision != 2) ? (keyLength >> 3) : 5);
            result.AssignFirstBytes(hash.ToByteArray(), length);
        }

        /// <summary>
        /// Computes O by RC4-encrypting the 32-byte padded user password under the owner-derived
        /// key. Revision 3 and later add 19 more passes with keys XORed with 1 through 19.
        /// CheckOwnerPassword reverses this to recover the user password.
        /// </summary>
        private void ComputeOwnerValue(ByteBuffer2 result)
        {
            ByteBuffer2 buffer = new ByteBuffer2();
            try
            {
                ComputeOwnerRc4Key(ownerPassword, userPassword, buffer);
                int keySize = buffer.ByteCount();
                byte[] rc4Key = new byte[keySize];
                byte[] iv = new byte[8];
                Array.Copy(buffer.ToByteArray(), 0, rc4Key, 0, keySize);
                CryptoEngine rc4 = new CryptoEngine();
                rc4.InitializeSymmetric("rc4", rc4Key, iv, true, CipherMode.CBC, PaddingMode.None);
                // The buffer that held the RC4 key is reused for the padded user password, which
                // is safe only because the key bytes were already copied into rc4Key.
                PadPassword(userPassword, buffer);
                int dataLength = buffer.ByteCount();
                byte[] encrypted = EncryptBlock(rc4, buffer.ToByteArray(), 0, buffer.ByteCount(), true);
                if (Revision >= 3)
                {
                    byte[] roundKey = new byte[keySize];
                    for (int round = 1; round <= 19; round++)
                    {
                        for (int j = 0; j < rc4Key.Length; j++)
                        {
                            roundKey[j] = (byte)(rc4Key[j] ^ round);
                        }
                        rc4.InitializeSymmetric("rc4", roundKey, iv, true, CipherMode.CBC, PaddingMode.None);
                        encrypted = EncryptBlock(rc4, encrypted, 0, dataLength, true);
                    }
                }
                // O keeps the full padded length, 32 bytes.
                result.AssignFirstBytes(encrypted, dataLength);
            }
            catch (CryptographicException ex)
            {
                throw new PdfException(838, PdfException.GetMessage(ex));
            }
        }

        /// <summary>
        /// Computes U from a padded password and the file key derived from it. Revision 2
        /// RC4-encrypts the 32-byte padding constant. Revision 3 and later hash the padding
        /// constant with the first document ID using MD5. They then RC4-encrypt the 16-byte digest
        /// 20 times, with keys XORed with 0 through 19. Revisions below 2 are rejected with 846.
        /// </summary>
        private void ComputeUserValue(ByteBuffer2 paddedPassword, ByteBuffer2 result)
        {
            ByteBuffer2 key = new ByteBuffer2();
            ComputeFileKey(paddedPassword, key);
            try
            {
                byte[] iv = new byte[8];
                byte[] keyBytes = key.ToByteArray();
                CryptoEngine rc4 = new CryptoEngine();
                rc4.InitializeSymmetric("rc4", keyBytes, iv, false, CipherMode.CBC, PaddingMode.None);
                if (Revision == 2)
                {
                    byte[] value = EncryptBlock(rc4, Oids.PasswordPadding, 0, 32, true);
                    result.AssignFirstBytes(value, 32);
                    return;
                }
                if (Revision < 3)
                {
                    throw new PdfException(846, "Unsupported revision: " + Revision.ToString());
                }
                ByteBuffer2 digest = new ByteBuffer2();
                CryptoEngine md5 = new CryptoEngine();
                md5.InitializeHash("md5");
                md5.UpdateHash(Oids.PasswordPadding, false);
                GetDocumentId(digest);
                md5.UpdateHash(digest.ToByteArray(), true);
                digest.Assign(md5.FinishHash());
                byte[] encrypted = EncryptBlock(rc4, digest.ToByteArray(), 0, 16, true);
                byte[] roundKey = new byte[key.ByteCount()];
                for (int round = 1; round <= 19; round++)
                {
                    for (int i = 0; i < roundKey.Length; i++)
                    {
                        roundKey[i] = (byte)(keyBytes[i] ^ round);
                    }
                    rc4.InitializeSymmetric("rc4", roundKey, iv, false, CipherMode.CBC, PaddingMode.None);
                    encrypted = EncryptBlock(rc4, encrypted, 0, 16, true);
                }
                result.AssignFirstBytes(encrypted, 16);
                // The random bytes overwrite the no-longer-needed array and are appended to fill U
                // to 32 bytes. Checks compare only the first 16.
                CryptoEngine.FillRandom(encrypted, 0, 16);
                result.PutRange(encrypted, 0, 16);
            }
            catch (CryptographicException ex)
            {
                throw new PdfException(838, PdfException.GetMessage(ex));
            }
        }

        /// <summary>
        /// Awaitable version of ComputeUserValue; the file key and document ID are fetched
        /// asynchronously.
        /// </summary>
        private async Task ComputeUserValueAsync(ByteBuffer2 paddedPassword, ByteBuffer2 result)
        {
            ByteBuffer2 key = new ByteBuffer2();
            await ComputeFileKeyAsync(paddedPassword, key);
            try
            {
                byte[] iv = new byte[8];
                byte[] keyBytes = key.ToByteArray();
                CryptoEngine rc4 = new CryptoEngine();
                rc4.InitializeSymmetric("rc4", keyBytes, iv, false, CipherMode.CBC, PaddingMode.None);
                if (Revision == 2)
                {
                    byte[] padValue = EncryptBlock(rc4, Oids.PasswordPadding, 0, 32, true);
                    result.AssignFirstBytes(padValue, 32);
                    return;
                }
                if (Revision >= 3)
                {
                    ByteBuffer2 digest = new ByteBuffer2();
                    CryptoEngine md5 = new CryptoEngine();
                    md5.InitializeHash("md5");
                    md5.UpdateHash(Oids.PasswordPadding, false);
                    await GetDocumentIdAsync(digest);
                    md5.UpdateHash(digest.ToByteArray(), true);
                    digest.Assign(md5.FinishHash());
                    byte[] value = EncryptBlock(rc4, digest.ToByteArray(), 0, 16, true);
                    byte[] roundKey = new byte[key.ByteCount()];
                    for (int i = 1; i <= 19; i++)
                    {
                        for (int j = 0; j < roundKey.Length; j++)
                        {
                            roundKey[j] = (byte)(keyBytes[j] ^ i);
                        }
                        rc4.InitializeSymmetric("rc4", roundKey, iv, false, CipherMode.CBC, PaddingMode.None);
                        value = EncryptBlock(rc4, value, 0, 16, true);
                    }
                    result.AssignFirstBytes(value, 16);
                    CryptoEngine.FillRandom(value, 0, 16);
                    result.PutRange(value, 0, 16);
                    return;
                }
                throw new PdfException(846, "Unsupported revision: " + Revision.ToString());
            }
            catch (CryptographicException ex)
            {
                throw new PdfException(838, PdfException.GetMessage(ex));
            }
        }

        /// <summary>
        /// Fills target with the first element of the document ID array: its decoded bytes when it
        /// passes the type check for 14 and is cast to PdfString, or its written form for any other
        /// object. Target is left empty when there is no ID array or it has no items.
        /// </summary>
        private void GetDocumentId(ByteBuffer2 target)
        {
            PdfArray ids = Context.GetDocumentId();
            target.ResetLength();
            if (ids != null && ids.Count2() > 0)
            {
                PdfObject first = ids.GetItem(0);
                if (PdfObject.IsType(first, 14))
                {
                    PdfString text = (PdfString)first;
                    target.Assign(text.DecodeValue());
                }
                else
                {
                    first.WriteTo(target);
                }
            }
        }

        private async Task GetDocumentIdAsync(ByteBuffer2 target)
        {
            PdfArray ids = await Context.GetDocumentIdAsync();
            target.ResetLength();
            if (ids != null && ids.Count2() > 0)
            {
                PdfObject first = ids.GetItem(0);
                if (PdfObject.IsType(first, 14))
                {
                    PdfString text = (PdfString)first;
                    target.Assign(text.DecodeValue());
                }
                else
                {
                    await first.WriteContentAsync(target);
                }
            }
        }

        /// <summary>
        /// Derives the RC4 file key with MD5 over, in order: the padded password, O (the read
        /// value, or the generated one), P as four bytes, and the first document ID. Four 0xFF
        /// bytes are added when revision 3 or later leaves metadata unencrypted. Revision 3 and
        /// later then rehash the first keyLength/8 bytes (at most 16) 50 times. Error 891 is raised
        /// when no document Context is bound.
        /// </summary>
        private void ComputeFileKey(ByteBuffer2 paddedPassword, ByteBuffer2 result)
        {
            if (Context == null)
            {
                throw new PdfException(891, "Security handler is not bound to PDF document.");
            }
            ByteBuffer2 buffer = new ByteBuffer2();
            if (ownerKey.ByteCount() != 0)
            {
                buffer.Assign(ownerKey.ToByteArray());
            }
            else
            {
                // When nothing was read, GenerateKeys builds generatedOwnerKey first, so the hash
                // always includes an O value.
                if (generatedOwnerKey.ByteCount() == 0)
                {
                    GenerateKeys();
                }
                buffer.Assign(generatedOwnerKey.ToByteArray());
            }
            int length;
            try
            {
                CryptoEngine md5 = new CryptoEngine();
                md5.InitializeHash("md5");
                md5.UpdateHash(paddedPassword.ToByteArray(), false);
                md5.UpdateHash(buffer.ToByteArray(), false);
                byte[] flags = new byte[4];
                // P is converted to four bytes by WriteInt32Ordered before hashing; the same
                // conversion is used in ComputePerms and VerifyPerms.
                PdfUtil.WriteInt32Ordered(permissions, true, flags, 0);
                md5.UpdateHash(flags, false);
                // The buffer that held O is reused to hold the document ID.
                GetDocumentId(buffer);
                md5.UpdateHash(buffer.ToByteArray(), false);
                if (Revision >= 3 && !encryptMetadata)
                {
                    flags[0] = byte.MaxValue;
                    flags[1] = byte.MaxValue;
                    flags[2] = byte.MaxValue;
                    flags[3] = byte.MaxValue;
                    md5.UpdateHash(flags, false);
                }
                md5.UpdateHash(SecurityProviderBase.EmptyBytes, true);
                buffer.Assign(md5.FinishHash());
                if (Revision >= 3)
                {
                    length = keyLength >> 3;
                    if (length > 16)
                    {
                        length = 16;
                    }
                    for (int i = 0; i <= 49; i++)
                    {
                        md5.ResetImpl();
                        md5.UpdateHashRange(buffer.ToByteArray(), 0, length, true);
                        buffer.Assign(md5.FinishHash());
                    }
                }
            }
            catch (CryptographicException ex)
            {
                throw new PdfException(838, PdfException.GetMessage(ex));
            }
            // Example: keyLength 40 gives a 5-byte key, and 128 gives 16 bytes; revision 2 always
            // keeps 5 bytes.
            length = ((Revision != 2) ? (keyLength >> 3) : 5);
            result.AssignFirstBytes(buffer.ToByteArray(), length);
        }

        /// <summary>
        /// Awaitable version of ComputeFileKey; it may generate keys and read the document ID
        /// asynchronously.
        /// </summary>
        private async Task ComputeFileKeyAsync(ByteBuffer2 paddedPassword, ByteBuffer2 result)
        {
            if (Context == null)
            {
                throw new PdfException(891, "Security handler is not bound to PDF document.");
            }
            ByteBuffer2 buffer = new ByteBuffer2();
            if (ownerKey.ByteCount() != 0)
            {
                buffer.Assign(ownerKey.ToByteArray());
            }
            else
            {
                if (generatedOwnerKey.ByteCount() == 0)
                {
                    await GenerateKeysAsync();
                }
                buffer.Assign(generatedOwnerKey.ToByteArray());
            }
            int length;
            try
            {
                CryptoEngine md5 = new CryptoEngine();
                md5.InitializeHash("md5");
                md5.UpdateHash(paddedPassword.ToByteArray(), false);
                md5.UpdateHash(buffer.ToByteArray(), false);
                byte[] flags = new byte[4];
                PdfUtil.WriteInt32Ordered(permissions, true, flags, 0);
                md5.UpdateHash(flags, false);
                await GetDocumentIdAsync(buffer);
                md5.UpdateHash(buffer.ToByteArray(), false);
                if (Revision >= 3 && !encryptMetadata)
                {
                    flags[0] = byte.MaxValue;
                    flags[1] = byte.MaxValue;
                    flags[2] = byte.MaxValue;
                    flags[3] = byte.MaxValue;
                    md5.UpdateHash(flags, false);
                }
                md5.UpdateHash(SecurityProviderBase.EmptyBytes, true);
                buffer.Assign(md5.FinishHash());
                if (Revision >= 3)
                {
                    length = keyLength >> 3;
                    if (length > 16)
                    {
                        length = 16;
                    }
                    for (int i = 0; i <= 49; i++)
                    {
                        md5.ResetImpl();
                        md5.UpdateHashRange(buffer.ToByteArray(), 0, length, true);
                        buffer.Assign(md5.FinishHash());
                    }
                }
            }
            catch (CryptographicException ex)
            {
                throw new PdfException(838, PdfException.GetMessage(ex));
            }
            length = ((Revision != 2) ? (keyLength >> 3) : 5);
            result.AssignFirstBytes(buffer.ToByteArray(), length);
        }

        /// <summary>
        /// Produces exactly 32 bytes. Longer passwords are cut to their first 32 bytes; shorter
        /// ones are followed by the first 32 minus n bytes of the padding constant. For example, a
        /// 5-byte password gets 27 padding bytes.
        /// </summary>
        private void PadPassword(ByteBuffer2 password, ByteBuffer2 result)
        {
            int length = password.ByteCount();
            if (length > 32)
            {
                result.AssignFirstBytes(password.ToByteArray(), 32);
                return;
            }
            result.AssignFirstBytes(password.ToByteArray(), length);
            result.PutRange(Oids.PasswordPadding, 0, 32 - length);
        }

        /// <summary>
        /// Reads the password bytes as Latin-1 text and stores them again through AssignString,
        /// then caps the result at 127 bytes. With an empty password, result keeps whatever it
        /// already held.
        /// </summary>
        private void PreparePassword(ByteBuffer2 password, ByteBuffer2 result)
        {
            if (password.ByteCount() > 0)
            {
                string str = StringUtil.Latin1Text(password.ToByteArray());
                result.AssignString(str);
            }
            if (result.ByteCount() > 127)
            {
                result.Truncate(127);
            }
        }

        /// <summary>
        /// Builds one password entry pair for revisions 5 and 6. Two random 8-byte salts are drawn.
        /// The password is hashed with the validation salt (and the user value, if one is given)
        /// into hashValue, and both salts are appended to make 48 bytes. Hashing with the key salt
        /// gives an AES key that encrypts fileKey in CBC mode with a zero IV, producing
        /// encryptedKey.
        /// </summary>
        private void ComputeAesPasswordEntries(ByteBuffer2 password, ByteBuffer2 userValue, ByteBuffer2 encryptedKey, ByteBuffer2 hashValue)
        {
            if (Context == null)
            {
                throw new PdfException(891, "Security handler is not bound to PDF document.");
            }
            if (Revision != 5 && Revision != 6)
            {
                throw new PdfException(846, "Unsupported revision: " + Revision.ToString());
            }
            ByteBuffer2 intermediateKey = new ByteBuffer2();
            byte[] validationSalt = new byte[8];
            byte[] keySalt = new byte[8];
            CryptoEngine.FillRandom(validationSalt, 0, validationSalt.Length);
            CryptoEngine.FillRandom(keySalt, 0, keySalt.Length);
            try
            {
                if (Revision == 5)
                {
                    ComputeHashR5(password.ToByteArray(), validationSalt, 0, 8, userValue, hashValue);
                }
                else
                {
                    ComputeHashR6(password.ToByteArray(), validationSalt, 0, 8, userValue, hashValue);
                }
                // Appends the validation salt, then the key salt, at offsets 32 and 40.
                // VerifyPasswordHash and DecryptFileKey read them from those offsets.
                hashValue.PutRange(validationSalt, 0, 8);
                hashValue.PutRange(keySalt, 0, 8);
                if (Revision == 5)
                {
                    ComputeHashR5(password.ToByteArray(), keySalt, 0, 8, userValue, intermediateKey);
                }
                else
                {
                    ComputeHashR6(password.ToByteArray(), keySalt, 0, 8, userValue, intermediateKey);
                }
                byte[] iv = new byte[16];
                ArrayHelper.Fill(iv, 0);
                CryptoEngine aes = new CryptoEngine();
                // No padding is used, so fileKey must be a multiple of 16 bytes; the 32-byte key
                // from GenerateKeys meets this.
                aes.InitializeSymmetricInternal("aes", intermediateKey.ToByteArray(), iv, false, CipherMode.CBC, PaddingMode.None, "");
                try
                {
                    byte[] value = EncryptBlock(aes, fileKey.ToByteArray(), 0, fileKey.ByteCount(), true);
                    encryptedKey.Assign(value);
                }
                catch (Exception ex2)
                {
                    throw new PdfException(849, PdfException.GetMessage(ex2));
                }
            }
            catch (CryptographicException ex)
            {
                throw new PdfException(849, PdfException.GetMessage(ex));
            }
        }

        /// <summary>
        /// Verifies a prepared password against a stored U or O value for revisions 5 and 6. Values
        /// shorter than 48 bytes, or a non-empty user value under 48 bytes, give false rather than
        /// an exception. The password is hashed with the validation salt at offset 32, and the
        /// result must equal the first 32 stored bytes.
        /// </summary>
        private bool VerifyPasswordHash(byte[] password, byte[] storedValue, ByteBuffer2 userValue)
        {
            ByteBuffer2 computed = new ByteBuffer2();
            if (Revision != 5 && Revision != 6)
            {
                throw new PdfException(846, "Unsupported revision: " + Revision.ToString());
            }
            if (storedValue.Length < 48 || (userValue.ByteCount() > 0 && userValue.ByteCount() < 48))
            {
                return false;
            }
            try
            {
                if (Revision == 5)
                {
                    ComputeHashR5(password, storedValue, 32, storedValue.Length, userValue, computed);
                }
                else
                {
                    ComputeHashR6(password, storedValue, 32, storedValue.Length, userValue, computed);
                }
            }
            catch (CryptographicException ex)
            {
                throw new PdfException(849, PdfException.GetMessage(ex));
            }
            byte[] expected = StringUtil.CopyRange(storedValue, 0, 32);
            return computed.EqualsBytes(expected);
        }

        /// <summary>
        /// SHA-256 over the password, the 8 salt bytes starting at offset, and the first 48 bytes
        /// of the user value when one is given. The end argument is checked only to leave 8 bytes
        /// after offset. Error 850 is raised when it does not, or when a non-empty user value is
        /// shorter than 48 bytes.
        /// </summary>
        private void ComputeHashR5(byte[] password, byte[] salt, int offset, int end, ByteBuffer2 userValue, ByteBuffer2 result)
        {
            if (end < offset + 8 || (userValue.ByteCount() > 0 && userValue.ByteCount() < 48))
            {
                throw new PdfException(850, "Invalid password information.");
            }
            CryptoEngine sha256 = new CryptoEngine();
            sha256.InitializeHash("sha256");
            sha256.UpdateHash(password, false);
            sha256.UpdateHashRange(salt, offset, 8, false);
            if (userValue.ByteCount() > 0)
            {
                sha256.UpdateHashRange(userValue.ToByteArray(), 0, 48, false);
            }
            sha256.UpdateHash(SecurityProviderBase.EmptyBytes, true);
            result.Assign(sha256.FinishHash());
        }

        /// <summary>
        /// Starts from the SHA-256 result of ComputeHashR5 and iterates. Each round AES-encrypts 64
        /// copies of the password, the current hash and the user value, using the previous hash's
        /// first 16 bytes as key and the next 16 as IV. The sum of the first 16 encrypted bytes mod
        /// 3 chooses SHA-256, SHA-384 or SHA-512 for the next hash. The final hash is cut to 32
        /// bytes.
        /// </summary>
        private void ComputeHashR6(byte[] password, byte[] salt, int offset, int end, ByteBuffer2 userValue, ByteBuffer2 result)
        {
            if (end < offset + 8 || (userValue.ByteCount() > 0 && userValue.ByteCount() < 48))
            {
                throw new PdfException(850, "Invalid password information.");
            }
            ComputeHashR5(password, salt, offset, end, userValue, result);
            byte[] initialHash = result.ToByteArray();
            int hashLength = 32;
            byte[] key = new byte[16];
            byte[] iv = new byte[16];
            Array.Copy(initialHash, 0, key, 0, 16);
            Array.Copy(initialHash, 16, iv, 0, 16);
            int userLength = 0;
            if (userValue.ByteCount() > 0)
            {
                userLength = 48;
            }
            // Shift binds after addition, so the size is (password length + 64 + user length)
            // times 64. This covers 64 copies of the largest block, since a hash is at most 64
            // bytes.
            byte[] buffer = new byte[password.Length + 64 + userLength << 6];
            int dataLength = hashLength;
            CryptoEngine sha256 = new CryptoEngine();
            sha256.InitializeHash("sha256");
            CryptoEngine sha384 = new CryptoEngine();
            sha384.InitializeHash("sha384");
            CryptoEngine sha512 = new CryptoEngine();
            sha512.InitializeHash("sha512");
            CryptoEngine selected = null;
            CryptoEngine aes = new CryptoEngine();
            // At least 64 rounds run. After that, rounds continue while i is below the last
            // encrypted byte plus 32. Short-circuiting means the buffer byte is read only from
            // round 64 on.
            for (int i = 0; i < 64 || i < (buffer[dataLength - 1] & 0xFF) + 32; i++)
            {
                // The current hash length is 32, 48 or 64 bytes, depending on which SHA variant
                // produced it.
                hashLength = result.ByteCount();
                aes.InitializeSymmetric("aes", key, iv, false, CipherMode.CBC, PaddingMode.None);
                int position = 0;
                if (password.Length != 0)
                {
                    Array.Copy(password, 0, buffer, position, password.Length);
                    position += password.Length;
                }
                Array.Copy(result.ToByteArray(), 0, buffer, position, hashLength);
                position += hashLength;
                if (userLength > 0)
                {
                    Array.Copy(userValue.ToByteArray(), 0, buffer, position, userLength);
                    position += userLength;
                }
                // Six doublings turn one block into 64 copies. For example, a 10-byte password and
                // a 32-byte hash form 42 bytes, which grow to 2688. A multiple of 64 is always a
                // multiple of 16, as AES without padding needs.
                for (int j = 0; j <= 5; j++)
                {
                    Array.Copy(buffer, 0, buffer, position, position);
                    position <<= 1;
                }
                dataLength = position;
                Array.Copy(EncryptBlock(aes, buffer, 0, dataLength, true), 0, buffer, 0, dataLength);
                position = 0;
                // Only the first 16 encrypted bytes are summed. Their sum mod 3 gives 0 for
                // SHA-256, 1 for SHA-384 and 2 for SHA-512.
                for (int j = 0; j < 16; j++)
                {
                    position += buffer[j] & 0xFF;
                }
                int remainder = position % 3;
                if (remainder == 0)
                {
                    selected = sha256;
                }
                else if (remainder == 1)
                {
                    selected = sha384;
                }
                else
                {
                    selected = sha512;
                }
                selected.ResetImpl();
                selected.UpdateHashRange(buffer, 0, dataLength, true);
                result.Assign(selected.FinishHash());
                byte[] hash = result.ToByteArray();
                Array.Copy(hash, 0, key, 0, 16);
                Array.Copy(hash, 16, iv, 0, 16);
            }
            result.Truncate(32);
        }

        /// <summary>
        /// Builds the 16-byte Perms block. Bytes 0 to 3 hold P, bytes 4 to 7 are 0xFF, and byte 8
        /// is 84 when metadata is encrypted and 70 otherwise. Bytes 9 to 11 are fixed at 97, 100
        /// and 98, and bytes 12 to 15 are random. The block is AES-ECB encrypted under fileKey, and
        /// any failure becomes error 838.
        /// </summary>
        private void ComputePerms(ByteBuffer2 target)
        {
            byte[] block = new byte[16];
            byte[] random = new byte[4];
            CryptoEngine.FillRandom(random, 0, random.Length);
            PdfUtil.WriteInt32Ordered(permissions, true, block, 0);
            block[4] = byte.MaxValue;
            block[5] = byte.MaxValue;
            block[6] = byte.MaxValue;
            block[7] = byte.MaxValue;
            block[8] = (byte)(encryptMetadata ? 84 : 70);
            block[9] = 97;
            block[10] = 100;
            block[11] = 98;
            block[12] = random[0];
            block[13] = random[1];
            block[14] = random[2];
            block[15] = random[3];
            try
            {
                byte[] iv = new byte[16];
                ArrayHelper.Fill(iv, 0);
                CryptoEngine aes = new CryptoEngine();
                aes.InitializeSymmetric("aes", fileKey.ToByteArray(), iv, false, CipherMode.ECB, PaddingMode.None);
                byte[] value = EncryptBlock(aes, block, 0, 16, true);
                target.Assign(value);
            }
            catch (Exception ex)
            {
                throw new PdfException(838, PdfException.GetMessage(ex));
            }
        }

        /// <summary>
        /// Decrypts Perms with the file key in ECB mode and checks the bytes ComputePerms sets
        /// deterministically. Byte 8 is checked against encryptMetadata, bytes 9 to 11 must be the
        /// fixed values, and bytes 0 to 3 must match P. It returns false unless Perms is exactly 16
        /// bytes and the file key exactly 32.
        /// </summary>
        private bool VerifyPerms()
        {
            if (permsValue.ByteCount() != 16 || fileKey.ByteCount() != 32)
            {
                return false;
            }
            byte[] iv = new byte[16];
            ArrayHelper.Fill(iv, 0);
            byte[] block;
            byte[] expected;
            try
            {
                CryptoEngine aes = new CryptoEngine();
                aes.InitializeSymmetric("aes", fileKey.ToByteArray(), iv, true, CipherMode.ECB, PaddingMode.None);
                block = DecryptBlock(aes, permsValue.ToByteArray(), 0, permsValue.ByteCount(), true);
            }
            catch (CryptographicException ex)
            {
                throw new PdfException(838, PdfException.GetMessage(ex));
            }
            // A value of 84 is required only when a metadata stream exists and metadata is
            // encrypted; a value of 70 is always required when it is not encrypted.
            if ((metadataStream != null && encryptMetadata && block[8] != 84) || (!encryptMetadata && block[8] != 70))
            {
                return false;
            }
            if (block[9] != 97 || block[10] != 100 || block[11] != 98)
            {
                return false;
            }
            expected = new byte[4];
            PdfUtil.WriteInt32Ordered(permissions, true, expected, 0);
            // Bytes 4 to 7 and the random bytes 12 to 15 are not compared.
            if (block[0] == expected[0] && block[1] == expected[1] && block[2] == expected[2])
            {
                return block[3] == expected[3];
            }
            return false;
        }

        /// <summary>
        /// Unwraps the file key for revisions 5 and 6. The stored value must be at least 48 bytes,
        /// the encrypted key exactly 32, and any user value at least 48; otherwise error 850 is
        /// raised. The password is hashed with the key salt at offset 40 to form an AES key, which
        /// CBC-decrypts the encrypted key with a zero IV into fileKey. Any exception in that step
        /// becomes error 838.
        /// </summary>
        private void DecryptFileKey(ByteBuffer2 password, ByteBuffer2 storedValue, ByteBuffer2 encryptedKey, ByteBuffer2 userValue)
        {
            if (Revision != 5 && Revision != 6)
            {
                throw new PdfException(846, "Unsupported revision: " + Revision.ToString());
            }
            if (storedValue.ByteCount() < 48 || encryptedKey.ByteCount() != 32 || (userValue.ByteCount() > 0 && userValue.ByteCount() < 48))
            {
                throw new PdfException(850, "Invalid password information.");
            }
            ByteBuffer2 intermediateKey = new ByteBuffer2();
            try
            {
                if (Revision == 5)
                {
                    ComputeHashR5(password.ToByteArray(), storedValue.ToByteArray(), 40, storedValue.ByteCount(), userValue, intermediateKey);
                }
                else
                {
                    ComputeHashR6(password.ToByteArray(), storedValue.ToByteArray(), 40, storedValue.ByteCount(), userValue, intermediateKey);
                }
                byte[] iv = new byte[16];
                ArrayHelper.Fill(iv, 0);
                CryptoEngine aes = new CryptoEngine();
                aes.InitializeSymmetric("aes", intermediateKey.ToByteArray(), iv, true, CipherMode.CBC, PaddingMode.None);
                byte[] value = DecryptBlock(aes, encryptedKey.ToByteArray(), 0, encryptedKey.ByteCount(), true);
                fileKey.Assign(value);
            }
            catch (Exception ex)
            {
                throw new PdfException(838, PdfException.GetMessage(ex));
            }
        }

        /// <summary>
        /// Sets up the handler for writing after the base class has processed the stream. V and key
        /// length come from the base fields: V 1 gives revision 2, V 2 gives 3, V 4 gives 4, and V
        /// 5 gives 5 unless revision 6 is already set. V 4 requires key variants 1 or 2, and V 5
        /// requires 3. Keys are then cleared and regenerated, which LoadTrailerAsync needs before
        /// it writes the entries.
        /// </summary>
        public override async Task ProcessStreamAsync(PdfDocument doc)
        {
            await base.ProcessStreamAsync(doc);
            document = doc;
            version = encryptionAlgorithm;
            keyLength = keyBits;
            if (version == 1)
            {
                Revision = 2;
            }
            else if (version == 2)
            {
                Revision = 3;
            }
            else if (version == 4)
            {
                if (streamKeyVariant != 2 && streamKeyVariant != 1)
                {
                    throw new PdfException(852, "Unsupported key encryption algorithm: " + streamKeyVariant.ToString());
                }
                if (stringKeyVariant != 2 && stringKeyVariant != 1)
                {
                    throw new PdfException(852, "Unsupported algorithm: " + stringKeyVariant.ToString());
                }
                Revision = 4;
            }
            else if (version == 5)
            {
                if (streamKeyVariant != 3)
                {
                    throw new PdfException(852, "Unsupported algorithm: " + streamKeyVariant.ToString());
                }
                if (stringKeyVariant != 3)
                {
                    throw new PdfException(852, "Unsupported algorithm: " + stringKeyVariant.ToString());
                }
                // Keeps revision 6 when it is already selected, so only a non-6 revision drops to
                // 5.
                if (Revision != 6)
                {
                    Revision = 5;
                }
            }
            // Clearing the read O and U makes ComputeFileKey fall back to the generated values
            // instead of those of a previously read dictionary.
            fileKey.ResetLength();
            userKey.ResetLength();
            recoveredUserPassword.ResetLength();
            ownerKey.ResetLength();
            await GenerateKeysAsync();
        }

        /// <summary>
        /// Returns false for every name; the argument is not read.
        /// </summary>
        public static bool IsPasswordRequired(string name)
        {
            return false;
        }

        /// <summary>
        /// Returns false for every name, like IsPasswordRequired.
        /// </summary>
        public static bool IsOwnerPasswordRequired(string name)
        {
            return false;
        }
    }
}

/*
 * Reads a password-protected BCFKS key store. It checks an HMAC-SHA512 over the protected block,
 * decrypts that block with AES-CCM, and walks the decrypted entries to collect certificates and
 * PEM private keys. Every key comes from DeriveKey, which runs PBKDF2 over the stored password
 * followed by a purpose string, so the MAC key, the store key and each entry key differ even when
 * the salt is the same. LoadBcfks drives the whole flow and sets the password field that DeriveKey
 * reads, so it must run before any of the private helpers. Afterwards LeafCertificate wraps the
 * first certificate found and PrivateKeyHolder is loaded from the first private key.
 */
namespace PdfSigning
{
    using App.Core;

    internal class BcfksKeyStore
    {
        public CertificateParser LeafCertificate;
        public KeyStoreEntry PrivateKeyHolder;
        /// <summary>
        /// Certificates in the order they are met: trusted certificates from type 0 entries and the
        /// chain of each key entry, all stored as CertificateChoice3.
        /// </summary>
        public App.Core.ObjectList Certificates = new App.Core.ObjectList();
        /// <summary>
        /// PEM text labeled PRIVATE KEY, one string per decrypted key entry; only the first one is
        /// loaded into PrivateKeyHolder.
        /// </summary>
        public App.Core.ObjectList PrivateKeys = new App.Core.ObjectList();
        /// <summary>
        /// Set to the input bytes only after every entry has parsed; until then it stays
        /// SecurityProviderBase.EmptyBytes.
        /// </summary>
        public byte[] Data = SecurityProviderBase.EmptyBytes;
        /// <summary>
        /// Store password captured by LoadBcfks; DeriveKey encodes it as UTF-16BE on every call.
        /// </summary>
        private string password = "";
        /// <summary>
        /// Algorithm OID of the most recently parsed private key; each key entry overwrites it.
        /// </summary>
        private string keyAlgorithmOid = "";

        private const int EntryTypeCertificate = 0;

        private const int EntryTypePrivateKey = 1;

        private const int EntryTypeSecretKey = 2;

        private const int EntryTypeProtectedPrivateKey = 3;

        private const int EntryTypeProtectedSecretKey = 4;

        public void LoadBcfks(byte[] data, string storePassword)
        {
            // Null or empty input is a silent no-op: no field changes and nothing throws.
            if (data == null || data.Length == 0)
            {
                return;
            }

            this.password = storePassword;
            DerStream store = new DerStream(data);
            store.ParseStructure();
            // The outer sequence needs at least two children: child 0 holds the encrypted store
            // and child 1 holds the integrity check.
            if (store.GetChildCount() < 2)
            {
                throw new PdfException(447, "No more data.");
            }

            // Child 0 must be exactly [protection algorithm, encrypted octets].
            store.GetChild(0).ParseStructure();
            if (store.GetChild(0).GetChildCount() != 2)
            {
                throw new PdfException(447, "No more data.");
            }

            SignerAlgorithm protection = new SignerAlgorithm();
            protection.DecodeComplete(store.GetChild(0).GetChild(0).GetData());
            // Only PBES2 (1.2.840.113549.1.5.13) protection is accepted; its parameters later give
            // DecryptData the PBKDF2 and AES-CCM settings.
            if (!protection.algorithmId.Oid.Equals("1.2.840.113549.1.5.13"))
            {
                throw new PdfException("BCFKS KeyStore cannot recognize protection algorithm.");
            }

            store.GetChild(0).GetChild(1).ParseStructure();
            byte[] encryptedContent = store.GetChild(0).GetChild(1).ReadBytes();
            store.GetChild(1).ParseStructure();
            // Child 1 must be exactly [MAC algorithm, PBKDF2 algorithm, MAC value]. Only the OID
            // of the first is kept, and the same variable is then reused to hold the key
            // derivation parameters.
            if (store.GetChild(1).GetChildCount() != 3)
            {
                throw new PdfException(447, "No more data.");
            }

            SignerAlgorithm macAlgorithm = new SignerAlgorithm();
            macAlgorithm.DecodeComplete(store.GetChild(1).GetChild(0).GetData());
            string macOid = macAlgorithm.algorithmId.Oid;
            macAlgorithm = new SignerAlgorithm();
            macAlgorithm.DecodeComplete(store.GetChild(1).GetChild(1).GetData());
            store.GetChild(1).GetChild(2).ParseStructure();
            byte[] expectedMac = store.GetChild(1).GetChild(2).ReadBytes();
            // The MAC covers the Data of the first child, which still holds ciphertext, so a wrong
            // password or a damaged file fails here before any decryption is tried.
            byte[] actualMac = this.ComputeMac(store.GetChild(0).Data, macOid, macAlgorithm);
            if (!StringUtil.BytesEqual(expectedMac, actualMac))
            {
                throw new PdfException("BCFKS KeyStore corrupted: MAC calculation failed.");
            }

            // A null result means key derivation or the AES-CCM step failed; DecryptData does not
            // pass the cause on.
            byte[] content = this.DecryptData(encryptedContent, "STORE_ENCRYPTION", protection.parameters);
            if (content == null)
            {
                throw new PdfException("Decrypted failed.");
            }

            store = new DerStream(content);
            store.ParseStructure();
            store.GetChild(0).ReadInteger();
            StringUtil.GetAsciiString(store.GetChild(2).ReadBytes());
            StringUtil.GetAsciiString(store.GetChild(3).ReadBytes());
            // Child 4 of the decrypted content is the entry sequence; each entry is parsed into
            // its own children before ParseObjectData indexes into it.
            store.GetChild(4).ParseStructure();
            for (int i = 0; i < store.GetChild(4).GetChildCount(); i++)
            {
                store.GetChild(4).GetChild(i).ParseStructure();
                this.ParseObjectData(store.GetChild(4).GetChild(i));
            }

            this.Data = data;
            // The leaf is just the first certificate collected, which for a key entry is the first
            // certificate of its chain.
            this.LeafCertificate = this.Certificates.Count == 0 ? null : new CertificateParser((CertificateChoice3)this.Certificates[0]);
            if (this.LeafCertificate == null)
            {
                throw new PdfException("error");
            }

            this.PrivateKeyHolder = new KeyStoreEntry();
            // Loads the first PEM key into a new KeyStoreEntry; any later keys remain only in
            // PrivateKeys.
            CertificateBuilder.LoadPemKey(this.PrivateKeyHolder, (string)this.PrivateKeys[0]);
        }

        /// <summary>
        /// Entry layout is type, identifier, two ASCII time values, data, and an optional comment;
        /// only type and data are kept. Types 1 and 3 carry a private key plus its chain. Types 2
        /// and 4 carry a secret key, which is decrypted and dropped. Type 0 carries a trusted
        /// certificate. Any other type throws.
        /// </summary>
        private void ParseObjectData(DerStream entry)
        {
            int type = entry.GetChild(0).ReadInteger();
            StringUtil.GetUtf8String(entry.GetChild(1).ReadBytes());
            StringUtil.GetAsciiString(entry.GetChild(2).ReadBytes());
            StringUtil.GetAsciiString(entry.GetChild(3).ReadBytes());
            byte[] entryData = entry.GetChild(4).ReadBytes();
            if (entry.GetChildCount() == 6)
            {
                StringUtil.GetUtf8String(entry.GetChild(5).ReadBytes());
            }

            if (type == EntryTypeCertificate)
            {
                CertificateChoice3 trusted = new CertificateChoice3();
                trusted.DecodeComplete(entryData);
                this.Certificates.Add(trusted);
                return;
            }

            if (type == 1 || type == 3)
            {
                // Key entry data is a sequence of the encrypted private key followed by a sequence
                // of chain certificates, each decoded from its own DER bytes.
                DerStream keyData = new DerStream(entryData);
                keyData.ParseStructure();
                keyData.GetChild(0).ParseStructure();
                this.ParsePrivateKey(keyData.GetChild(0));
                keyData.GetChild(1).ParseStructure();
                for (int j = 0; j < keyData.GetChild(1).GetChildCount(); j++)
                {
                    CertificateChoice3 certificate = new CertificateChoice3();
                    certificate.DecodeComplete(keyData.GetChild(1).GetChild(j).GetData());
                    this.Certificates.Add(certificate);
                }

                return;
            }

            if (type == 2 || type == 4)
            {
                DerStream secretData = new DerStream(entryData);
                secretData.ParseStructure();
                this.ParseSecretKey(secretData);
                return;
            }

            throw new PdfException("BCFKS KeyStore unable to recover secret key: type not recognized");
        }

        /// <summary>
        /// The blob is [PBES2 algorithm, encrypted octets] and is decrypted under the purpose
        /// SECRET_KEY_ENCRYPTION; the plaintext is read as an OID followed by the key bytes.
        /// </summary>
        private void ParseSecretKey(DerStream secretData)
        {
            SignerAlgorithm protection = new SignerAlgorithm();
            protection.DecodeComplete(secretData.GetChild(0).GetData());
            if (!protection.algorithmId.Oid.Equals("1.2.840.113549.1.5.13"))
            {
                throw new PdfException("BCFKS KeyStore cannot recognize protection algorithm.");
            }

            byte[] encrypted = secretData.GetChild(1).ReadBytes();
            DerStream secretKey = new DerStream(this.DecryptData(encrypted, "SECRET_KEY_ENCRYPTION", protection.parameters));
            secretKey.ParseAll();
            secretKey.GetChild(0).ReadOidString();
            secretKey.GetChild(1).ReadBytes();
        }

        /// <summary>
        /// Decrypts under the purpose PRIVATE_KEY_ENCRYPTION, decodes the plaintext as a private
        /// key info and adds its re-encoding to PrivateKeys as PEM text.
        /// </summary>
        private void ParsePrivateKey(DerStream keyData)
        {
            SignerAlgorithm protection = new SignerAlgorithm();
            protection.DecodeComplete(keyData.GetChild(0).GetData());
            if (!protection.algorithmId.Oid.Equals("1.2.840.113549.1.5.13"))
            {
                throw new PdfException("BCFKS KeyStore cannot recognize protection algorithm.");
            }

            byte[] encrypted = keyData.GetChild(1).ReadBytes();
            byte[] decrypted = this.DecryptData(encrypted, "PRIVATE_KEY_ENCRYPTION", protection.parameters);
            SignatureBlock keyInfo = new SignatureBlock();
            keyInfo.DecodeComplete(decrypted);
            this.keyAlgorithmOid = keyInfo.Body.algorithmId.Oid;
            this.PrivateKeys.Add(StringUtil.GetString(StringUtil.ToPem(keyInfo.GetEncodedBytes(), "PRIVATE KEY")));
        }

        /// <summary>
        /// Derives an INTEGRITY_CHECK key with PBKDF2 and returns HMAC-SHA512 of data. Any failure
        /// inside the try, including the unsupported MAC OID thrown there, yields null instead of
        /// an exception.
        /// </summary>
        private byte[] ComputeMac(byte[] data, string macOid, SignerAlgorithm pbkdf)
        {
            byte[] salt = null;
            int iterations = 0;
            int keyLength = 0;
            SignerAlgorithm prf = new SignerAlgorithm();
            if (!pbkdf.algorithmId.Oid.Equals("1.2.840.113549.1.5.12"))
            {
                throw new PdfException("BCFKS KeyStore: unrecognized MAC PBKD.");
            }

            // PBKDF2 parameters are salt, iteration count, optional key length and PRF; with only
            // three children the key length stays 0 and DeriveKey receives 0.
            DerStream parameters = new DerStream(pbkdf.parameters.GetEncodedBytes());
            parameters.ParseAll();
            salt = parameters.GetChild(0).ReadBytes();
            iterations = parameters.GetChild(1).ReadInteger();
            if (parameters.GetChildCount() == 3)
            {
                prf.DecodeComplete(parameters.GetChild(2).GetData());
            }
            else if (parameters.GetChildCount() == 4)
            {
                keyLength = parameters.GetChild(2).ReadInteger();
                prf.DecodeComplete(parameters.GetChild(3).GetData());
            }

            try
            {
                if (!macOid.Equals("1.2.840.113549.2.11"))
                {
                    throw new PdfException("HMAC algorithm \"" + macOid + "\" is not supported.");
                }
                return CryptoEngine.ComputeHmac("HMACSHA512", this.DeriveKey("INTEGRITY_CHECK", salt, iterations, keyLength, prf.algorithmId.Oid), data);
            }
            catch (System.Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Parameters are the PBES2 pair [key derivation, encryption scheme]. From PBKDF2 it takes
        /// the salt, the iterations, an optional key length (default 32 bytes) and the PRF. From
        /// AES-256-CCM (2.16.840.1.101.3.4.1.47) it takes the nonce and an optional ICV length
        /// (default 12). If either OID differs, those values stay null or at their defaults.
        /// Returns null when the AES-CCM step throws.
        /// </summary>
        private byte[] DecryptData(byte[] encrypted, string purpose, Asn1Element2 parameters)
        {
            byte[] salt = null;
            int iterations = 0;
            int keyLength = 32;
            SignerAlgorithm prf = new SignerAlgorithm();
            byte[] nonce = null;
            int icvLength = 12;
            DerStream parameterStream = new DerStream(parameters.GetEncodedBytes());
            parameterStream.ParseAll();
            if (parameterStream.GetChild(0).GetChild(0).ReadOidString().Equals("1.2.840.113549.1.5.12"))
            {
                salt = parameterStream.GetChild(0).GetChild(1).GetChild(0).ReadBytes();
                iterations = parameterStream.GetChild(0).GetChild(1).GetChild(1).ReadInteger();
                if (parameterStream.GetChild(0).GetChild(1).GetChildCount() == 3)
                {
                    prf.DecodeComplete(parameterStream.GetChild(0).GetChild(1).GetChild(2).GetData());
                }
                else if (parameterStream.GetChild(0).GetChild(1).GetChildCount() == 4)
                {
                    keyLength = parameterStream.GetChild(0).GetChild(1).GetChild(2).ReadInteger();
                    prf.DecodeComplete(parameterStream.GetChild(0).GetChild(1).GetChild(3).GetData());
                }
            }

            if (parameterStream.GetChild(1).GetChild(0).ReadOidString().Equals("2.16.840.1.101.3.4.1.47"))
            {
                nonce = parameterStream.GetChild(1).GetChild(1).GetChild(0).ReadBytes();
                if (parameterStream.GetChild(1).GetChild(1).GetChildCount() > 1)
                {
                    icvLength = parameterStream.GetChild(1).GetChild(1).GetChild(1).ReadInteger();
                }
            }

            byte[] key = this.DeriveKey(purpose, salt, iterations, keyLength, prf.algorithmId.Oid);
            try
            {
                CryptoEngine engine = new CryptoEngine();
                // Key, nonce and ICV length all come from the parameters parsed above; the same
                // nonce goes to both InitializeSymmetric and SetIv.
                engine.InitializeSymmetric("aes-ccm", key, nonce, true, System.Security.Cryptography.CipherMode.ECB, System.Security.Cryptography.PaddingMode.None);
                engine.SetIv(nonce, icvLength, new byte[0]);
                return engine.DecryptSymmetric(encrypted, 0, encrypted.Length, true);
            }
            catch (System.Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// The PBKDF2 input is the encoded password followed by the encoded purpose. For password
        /// "ab" and purpose "X" that is 00 61 00 62 00 00 00 58 00 00, which is 10 bytes. Only the
        /// HMAC-SHA512 and HMAC-SHA3-512 PRF OIDs are handled; any other PRF or a failed derivation
        /// returns null.
        /// </summary>
        private byte[] DeriveKey(string purpose, byte[] salt, int iterations, int keyLength, string prfOid)
        {
            byte[] passwordBytes = ToUtf16BeBytes(this.password);
            byte[] purposeBytes = ToUtf16BeBytes(purpose);
            byte[] input = new byte[passwordBytes.Length + purposeBytes.Length];
            System.Array.Copy(passwordBytes, 0, input, 0, passwordBytes.Length);
            System.Array.Copy(purposeBytes, 0, input, passwordBytes.Length, purposeBytes.Length);
            if (prfOid.Equals("1.2.840.113549.2.11"))
            {
                try
                {
                    return CryptoEngine.DerivePbkdf2("HMACSHA512", input, salt, iterations, keyLength);
                }
                catch (System.Exception)
                {
                }
            }
            else if (prfOid.Equals("2.16.840.1.101.3.4.2.16"))
            {
                try
                {
                    return CryptoEngine.DerivePbkdf2("HMACSHA3_512", input, salt, iterations, keyLength);
                }
                catch (System.Exception)
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Writes each UTF-16 code unit high byte first. The array has one spare character slot, so
        /// two zero bytes remain at the end: "ab" gives 6 bytes. Empty text gives an empty array
        /// with no terminator, so an empty password adds nothing to the PBKDF2 input.
        /// </summary>
        public static byte[] ToUtf16BeBytes(string text)
        {
            if (text.Length > 0)
            {
                byte[] result = new byte[(text.Length + 1) * 2];
                for (int i = 0; i != text.Length; i++)
                {
                    result[i * 2] = (byte)(text[i] >> 8);
                    result[(i * 2) + 1] = (byte)text[i];
                }

                return result;
            }

            return new byte[0];
        }
    }
}

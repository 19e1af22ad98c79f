/*
 * Opens a PKCS#12 file. It decodes the PFX, walks each plain or password-encrypted content block,
 * and collects certificates and decrypted private keys as PEM text together with their bag
 * attributes. The lists are filled in step, so CertificateList, CertAliases and CertKeyIds share
 * indices, as do KeyAliases, KeyNames and KeyIds. After loading, PrimaryCertificate wraps the
 * first certificate, and Key is the first private key whose local key ID matches a certificate's.
 * If the password is empty or a single NUL character and decryption does not give complete DER,
 * the other of those two is tried.
 */
namespace PdfSigning
{
    using App.Core;

    internal class Pkcs12Loader
    {
        public CertificateParser PrimaryCertificate;
        public KeyStoreEntry Key;
        public App.Core.ObjectList CertificateList = new App.Core.ObjectList();
        /// <summary>
        /// Hex of each certificate bag's localKeyId attribute (1.2.840.113549.1.9.21), or an empty
        /// string when it is absent.
        /// </summary>
        public App.Core.ObjectList CertAliases = new App.Core.ObjectList();
        /// <summary>
        /// Each certificate bag's friendlyName (1.2.840.113549.1.9.20) decoded from BMPString, or
        /// an empty string.
        /// </summary>
        public App.Core.ObjectList CertKeyIds = new App.Core.ObjectList();
        /// <summary>
        /// Holds the PEM text of each decrypted private key, labeled PRIVATE KEY.
        /// </summary>
        public App.Core.ObjectList KeyAliases = new App.Core.ObjectList();
        /// <summary>
        /// Hex localKeyId of each key bag; GetKeyForAlias compares CertAliases against it.
        /// </summary>
        public App.Core.ObjectList KeyNames = new App.Core.ObjectList();
        /// <summary>
        /// friendlyName of each key bag, or an empty string.
        /// </summary>
        public App.Core.ObjectList KeyIds = new App.Core.ObjectList();
        public byte[] SourceData = SecurityProviderBase.EmptyBytes;
        /// <summary>
        /// Read by DecryptContent; Decrypt swaps it out during the empty-password retry and
        /// restores it afterwards.
        /// </summary>
        private string password = "";
        private string keyAlgorithmOid = "";

        public void LoadPkcs12(byte[] data, string storePassword)
        {
            if (data == null || data.Length == 0)
            {
                return;
            }

            // Input that StringUtil.IsBinary rejects is passed through StringUtil.DecodeText
            // before the PFX is decoded.
            if (!StringUtil.IsBinary(data))
            {
                data = StringUtil.DecodeText(1, data);
            }

            this.password = storePassword;
            EncryptedContentSequence2 pfx = new EncryptedContentSequence2();
            pfx.DecodeComplete(data);
            ContentInfoSequence contentInfos = new ContentInfoSequence();
            // Content blocks are read only when the PFX content is an IndefiniteOctetStream.
            // Otherwise no block is parsed, and the empty certificate list makes the load throw
            // below.
            if (pfx.Content2.contentTag.Value is IndefiniteOctetStream)
            {
                Asn1Reader reader = new Asn1Reader(((IndefiniteOctetStream)pfx.Content2.contentTag.Value).Content);
                contentInfos.ReadContentInfos(reader);
            }

            for (int i = 0; i < contentInfos.Items.Count; i++)
            {
                ContentInfo contentInfo = (ContentInfo)contentInfos.Items[i];
                // A block with RawContent is plain SafeContents. A block with DigestedDataValue
                // holds encrypted data that is decrypted with the store password first.
                if (contentInfo.RawContent != null)
                {
                    this.ParseSafeContents(contentInfo.RawContent);
                }
                else if (contentInfo.DigestedDataValue != null)
                {
                    VersionedContentInfo encryptedInfo = contentInfo.DigestedDataValue;
                    byte[] bytesDecrypted = this.Decrypt(encryptedInfo.Content.EncryptedData.GetValue(), encryptedInfo.Content.EncryptionAlgorithm);
                    this.ParseSafeContents(bytesDecrypted);
                }
            }

            this.SourceData = data;
            // PrimaryCertificate is the first certificate in file order, whether or not a key
            // matches it.
            this.PrimaryCertificate = this.CertificateList.Count == 0 ? null : new CertificateParser((CertificateChoice3)this.CertificateList[0]);
            if (this.PrimaryCertificate == null)
            {
                throw new PdfException("error");
            }

            // Picks the first certificate, in file order, whose localKeyId hex equals a key bag's;
            // if none matches, Key stays null until EnsureKey runs. A certificate and a key that
            // both lack localKeyId also match, through their shared empty string.
            for (int i = 0; i < this.CertAliases.Count; i++)
            {
                if (!StringUtil.IsNullOrEmpty(this.GetKeyForAlias((string)this.CertAliases[i])))
                {
                    this.Key = new KeyStoreEntry();
                    CertificateBuilder.LoadPemKey(this.Key, this.GetKeyForAlias((string)this.CertAliases[i]));
                    break;
                }
            }
        }

        /// <summary>
        /// Falls back to the first decrypted key when no certificate matched one. Does nothing if a
        /// key is already set or the store has no keys.
        /// </summary>
        public void EnsureKey()
        {
            if (this.Key == null && this.KeyAliases.Count > 0)
            {
                this.Key = new KeyStoreEntry();
                CertificateBuilder.LoadPemKey(this.Key, (string)this.KeyAliases[0]);
            }
        }

        /// <summary>
        /// Prefers the private key; otherwise returns the primary certificate's public key entry,
        /// or null before a successful load.
        /// </summary>
        public KeyStoreEntry GetKey()
        {
            if (this.Key != null)
            {
                return this.Key;
            }

            if (this.PrimaryCertificate != null)
            {
                return this.PrimaryCertificate.Subject;
            }

            return null;
        }

        /// <summary>
        /// Only certificate bags of type x509Certificate (1.2.840.113549.1.9.22.1) and shrouded key
        /// bags are used; other bag and certificate types are skipped. Key bags are decrypted right
        /// away, so a wrong password fails during this walk.
        /// </summary>
        private void ParseSafeContents(byte[] data)
        {
            SafeContentsSet safeContents = new SafeContentsSet();
            safeContents.DecodeComplete(data);
            for (int i = 0; i < safeContents.ChildCount(); i++)
            {
                SafeBagEntry bag = (SafeBagEntry)safeContents.GetChild(i);
                if (bag.Contents.Value is CertBagSequence)
                {
                    CertBagSequence certBag = (CertBagSequence)bag.Contents.Value;
                    if (certBag.ContentTypeOid.Oid.Equals("1.2.840.113549.1.9.22.1"))
                    {
                        CertificateChoice3 certificate = new CertificateChoice3();
                        certificate.DecodeComplete(((X509CertificateValue)certBag.Wrapped.Value).Content);
                        this.CertAliases.Add(this.GetAttributeValue(bag.Attributes.Children, "1.2.840.113549.1.9.21"));
                        this.CertKeyIds.Add(this.GetAttributeValue(bag.Attributes.Children, "1.2.840.113549.1.9.20"));
                        this.CertificateList.Add(certificate);
                    }
                }
                else if (bag.Contents.Value is ShroudedKeyBagType)
                {
                    this.KeyNames.Add(this.GetAttributeValue(bag.Attributes.Children, "1.2.840.113549.1.9.21"));
                    this.KeyIds.Add(this.GetAttributeValue(bag.Attributes.Children, "1.2.840.113549.1.9.20"));
                    this.KeyAliases.Add(StringUtil.GetString(StringUtil.ToPem(this.DecryptPrivateKey(((ShroudedKeyBagType)bag.Contents.Value).GetEncodedBytes()), "PRIVATE KEY")));
                }
            }
        }

        /// <summary>
        /// Returns the first value of the first attribute with the OID and the expected tag.
        /// localKeyId as an OCTET STRING (tag 4) becomes hex text; friendlyName as a BMPString (tag
        /// 30) is decoded as UTF-16BE with trailing NUL characters removed. Anything else yields an
        /// empty string.
        /// </summary>
        private string GetAttributeValue(App.Core.ObjectList attributes, string oid)
        {
            for (int i = 0; i < attributes.Count; i++)
            {
                PkcsAttribute attribute = (PkcsAttribute)attributes[i];
                if (attribute.Type.Oid.Equals(oid))
                {
                    Asn1Element2 element = attribute.Values.GetChild(0);
                    byte[] content = element.Content;
                    if (oid.Equals("1.2.840.113549.1.9.21") && element.ExpectedTag == 4)
                    {
                        return StringUtil.ToHex(content, 0, content.Length).ToString() ?? "";
                    }
                    if (oid.Equals("1.2.840.113549.1.9.20") && element.ExpectedTag == 30)
                    {
                        string name = StringUtil.Decode(content, "UTF-16BE");
                        for (; name.Length > 0 && name[name.Length - 1] == 0; name = StringUtil.Substring(name, 0, name.Length - 1))
                        {
                        }
                        return name;
                    }
                }
            }

            return "";
        }

        /// <summary>
        /// With a password other than "" or "\0", errors propagate. With either of those two, an
        /// error is ignored, and if the result is null or not one complete DER encoding, the other
        /// value is tried. The retry result replaces the first only if it is complete DER. Example:
        /// "" fails, so the content is decrypted again with "\0", and the field is restored in
        /// finally either way.
        /// </summary>
        private byte[] Decrypt(byte[] encrypted, AlgorithmIdentifier algorithm)
        {
            byte[] result = null;
            try
            {
                result = this.DecryptContent(encrypted, algorithm);
            }
            catch (System.Exception ex)
            {
                if (!this.password.Equals("") && !this.password.Equals("\0"))
                {
                    throw ex;
                }
            }

            if (this.password.Equals("") || this.password.Equals("\0"))
            {
                if (result == null || !DerStream.IsCompleteEncoding(result))
                {
                    string originalPassword = this.password;
                    try
                    {
                        this.password = this.password.Equals("") ? "\0" : "";
                        byte[] retry = this.DecryptContent(encrypted, algorithm);
                        if (DerStream.IsCompleteEncoding(retry))
                        {
                            result = retry;
                        }
                    }
                    catch (System.Exception)
                    {
                    }
                    finally
                    {
                        this.password = originalPassword;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// For PBES2 (1.2.840.113549.1.5.13) it reads salt, iteration count, PRF and cipher from
        /// the parsed parameters, and the IV as an octet string. Only the HMAC-SHA256 PRF and the
        /// AES-256-CBC, AES-128-CBC and DES-EDE3-CBC ciphers are accepted; any other OID throws
        /// error 271.
        /// </summary>
        private byte[] DecryptContent(byte[] encrypted, AlgorithmIdentifier algorithm)
        {
            string oid = algorithm.AlgorithmOid;
            if (oid.Equals("1.2.840.113549.1.5.13"))
            {
                Pbkdf2AlgorithmIdentifier pbes2 = (Pbkdf2AlgorithmIdentifier)algorithm.ParsedParameters;
                byte[] salt = pbes2.Parameters.Salt;
                int iterations = pbes2.Parameters.IterationCount;
                string hashName = pbes2.Parameters.Prf.AlgorithmOid;
                string cipherName = pbes2.Trailer.AlgorithmOid;
                DerStream ivStream = new DerStream(pbes2.Trailer.Parameters);
                byte[] iv = ivStream.ReadBytes();
                if (hashName.Equals("1.2.840.113549.2.9"))
                {
                    hashName = "hmacsha256";
                }
                else
                {
                    throw new PdfException(271, "Cannot open certificate store: The specified hash algorithm is not supported for PBES2, oid=" + hashName);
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
                    throw new PdfException(271, "Cannot open certificate store: The specified encryption algorithm is not supported for PBES2, oid=" + cipherName);
                }

                return CertificateBuilder.EncryptWithPassword(encrypted, this.password, cipherName, salt, false, hashName, iterations, iv);
            }

            // Everything past this point is the PKCS#12 PBES1 family, which throws error 9999 in
            // FIPS mode.
            if (SecurityProviderBase.UseFipsCompliantApi)
            {
                throw new PdfException(9999, "PBES1 algorithm " + oid + " is not supported in FIPS mode.");
            }

            // Key length per PKCS#12 PBE OID. For example, 1.2.840.113549.1.12.1.3 gives 192 bits,
            // so a 24-byte key for triple DES. An OID outside .1 to .6 leaves 0 and leads to the
            // empty-array return below.
            int keyBits = 0;
            if (oid.Equals("1.2.840.113549.1.12.1.1"))
            {
                keyBits = 128;
            }
            else if (oid.Equals("1.2.840.113549.1.12.1.2"))
            {
                keyBits = 40;
            }
            else if (oid.Equals("1.2.840.113549.1.12.1.3"))
            {
                keyBits = 192;
            }
            else if (oid.Equals("1.2.840.113549.1.12.1.4"))
            {
                keyBits = 128;
            }
            else if (oid.Equals("1.2.840.113549.1.12.1.5"))
            {
                keyBits = 128;
            }
            else if (oid.Equals("1.2.840.113549.1.12.1.6"))
            {
                keyBits = 40;
            }

            SaltAndIterations pbeParameters = (SaltAndIterations)algorithm.ParsedParameters;
            // Key and IV come from PKCS#12 key derivation with SHA-1 over the same salt and
            // iteration count; the IV is always 8 bytes, even for RC4.
            Pkcs12KeyDerivation derivation = new Pkcs12KeyDerivation();
            derivation.SetSalt(pbeParameters.Salt);
            derivation.SetHashName("SHA1");
            derivation.SetPassword(this.password);
            try
            {
                byte[] key = derivation.DeriveKey(pbeParameters.IterationCount, keyBits / 8);
                byte[] iv = derivation.DeriveIV(pbeParameters.IterationCount, 8);
                CryptoEngine engine = new CryptoEngine();
                string cipherName = "";
                if (oid.Equals("1.2.840.113549.1.12.1.1") || oid.Equals("1.2.840.113549.1.12.1.2"))
                {
                    cipherName = "rc4";
                }
                else if (oid.Equals("1.2.840.113549.1.12.1.3") || oid.Equals("1.2.840.113549.1.12.1.4"))
                {
                    cipherName = "tripledes";
                }
                else if (oid.Equals("1.2.840.113549.1.12.1.5") || oid.Equals("1.2.840.113549.1.12.1.6"))
                {
                    cipherName = "rc2";
                }
                else
                {
                    return SecurityProviderBase.EmptyBytes;
                }

                engine.InitializeSymmetric(cipherName, key, iv, true, System.Security.Cryptography.CipherMode.CBC, System.Security.Cryptography.PaddingMode.PKCS7);
                return engine.DecryptBlocks(encrypted, 0, encrypted.Length, true);
            }
            catch (System.Exception ex)
            {
                // Error mapping: code 9999 passes through unchanged; a CryptographicException
                // whose message is exactly "Bad Data." plus CRLF becomes 500; an inner
                // FIPS-validation error becomes 9999; anything else is reported as a wrong
                // password with code 271.
                if (ex is PdfException && ((PdfException)ex).GetCode() == 9999)
                {
                    throw (PdfException)ex;
                }

                if (ex is System.Security.Cryptography.CryptographicException && ex.Message.Equals("Bad Data.\r\n"))
                {
                    throw new PdfException(500, "Private key could not be parsed.");
                }

                if (ex.InnerException != null && ex.InnerException.Message.Contains("This implementation is not part of the Windows Platform FIPS validated cryptographic algorithms."))
                {
                    throw new PdfException(9999, "Platform error: " + ex.InnerException.Message);
                }

                throw new PdfException(ex, 271, "Cannot open certificate store: The specified password is not correct.");
            }
        }

        /// <summary>
        /// Returns the PEM key whose KeyNames entry equals alias, which relies on KeyNames and
        /// KeyAliases sharing indices; returns an empty string when nothing matches.
        /// </summary>
        public string GetKeyForAlias(string alias)
        {
            for (int i = 0; i < this.KeyNames.Count; i++)
            {
                if (((string)this.KeyNames[i]).Equals(alias))
                {
                    return (string)this.KeyAliases[i];
                }
            }

            return "";
        }

        /// <summary>
        /// Reads the encrypted key structure, decrypts it and decodes the private key info, turning
        /// any decode failure into error 500. The key is then re-encoded per algorithm. RSA gets a
        /// fresh version 0 structure with only the algorithm OID and key bytes. DSA and EC keep
        /// their original algorithm parameters at version 0. Ed25519, Ed448, X25519 and X448 are
        /// written at version 1 with a public key. Any other algorithm returns null.
        /// </summary>
        private byte[] DecryptPrivateKey(byte[] data)
        {
            byte[] decrypted = null;
            if (data != null)
            {
                EncryptedContent encryptedKey = new EncryptedContent();
                encryptedKey.ReadEncrypted(new Asn1Reader(data));
                decrypted = this.Decrypt(encryptedKey.Data, encryptedKey.Algorithm);
            }

            SignatureBlock keyInfo;
            keyInfo = new SignatureBlock();
            try
            {
                keyInfo.DecodeComplete(decrypted);
            }
            catch (System.Exception)
            {
                throw new PdfException(500, "Private key could not be parsed.");
            }

            this.keyAlgorithmOid = keyInfo.Body.algorithmId.Oid;
            if (this.keyAlgorithmOid.Equals("1.2.840.113549.1.1.1"))
            {
                byte[] keyBytes = StringUtil.CopyBytes(keyInfo.Footer.Content);
                keyInfo = new SignatureBlock();
                keyInfo.Algorithm.Value = 0;
                keyInfo.Body.algorithmId.Oid = this.keyAlgorithmOid;
                keyInfo.Footer.Content = keyBytes;
                return StringUtil.CopyBytes(keyInfo.GetEncodedBytes());
            }

            if (this.keyAlgorithmOid.Equals("1.2.840.10040.4.1"))
            {
                byte[] keyBytes = StringUtil.CopyBytes(keyInfo.Footer.Content);
                return StringUtil.CopyBytes(new SignatureBlock { Algorithm = { Value = 0 }, Body = keyInfo.Body, Footer = { Content = keyBytes } }.GetEncodedBytes());
            }

            if (this.keyAlgorithmOid.Equals("1.2.840.10045.2.1"))
            {
                byte[] keyBytes = StringUtil.CopyBytes(keyInfo.Footer.Content);
                return StringUtil.CopyBytes(new SignatureBlock { Algorithm = { Value = 0 }, Body = keyInfo.Body, Footer = { Content = keyBytes } }.GetEncodedBytes());
            }

            if (this.keyAlgorithmOid.Equals("1.3.101.112") || this.keyAlgorithmOid.Equals("1.3.101.113"))
            {
                byte[] keyBytes = StringUtil.CopyBytes(keyInfo.Footer.Content);
                SignatureBlock result = new SignatureBlock { Algorithm = { Value = 1 }, Body = keyInfo.Body, Footer = { Content = keyBytes } };
                // When the file has no public key, one is computed from the private key bytes,
                // unwrapped from their octet string, and written with tag 129 into
                // keyInfo.Signature, which result then takes.
                if (keyInfo.Signature == null || keyInfo.Signature.Length == 0)
                {
                    EccCurveParams curve = new EccCurveParams();
                    curve.SetCurve(keyInfo.Body.algorithmId.Oid);
                    DerStream keyStream = new DerStream(keyBytes);
                    curve.PrivateKey = keyStream.ReadBytes();
                    curve.ComputePublicKey();
                    DerStream publicKeyStream = new DerStream();
                    publicKeyStream.WriteTaggedBytes(curve.PublicKey, 129);
                    keyInfo.Signature = publicKeyStream.GetEncodedBytes();
                }

                result.Signature = keyInfo.Signature;
                return StringUtil.CopyBytes(result.GetEncodedBytes());
            }

            // Same public key completion as the branch above, for the X25519 and X448 OIDs.
            if (this.keyAlgorithmOid.Equals("1.3.101.110") || this.keyAlgorithmOid.Equals("1.3.101.111"))
            {
                byte[] keyBytes = StringUtil.CopyBytes(keyInfo.Footer.Content);
                SignatureBlock result = new SignatureBlock { Algorithm = { Value = 1 }, Body = keyInfo.Body, Footer = { Content = keyBytes } };
                if (keyInfo.Signature == null || keyInfo.Signature.Length == 0)
                {
                    EccCurveParams curve = new EccCurveParams();
                    curve.SetCurve(keyInfo.Body.algorithmId.Oid);
                    DerStream keyStream = new DerStream(keyBytes);
                    curve.PrivateKey = keyStream.ReadBytes();
                    curve.ComputePublicKey();
                    DerStream publicKeyStream = new DerStream();
                    publicKeyStream.WriteTaggedBytes(curve.PublicKey, 129);
                    keyInfo.Signature = publicKeyStream.GetEncodedBytes();
                }

                result.Signature = keyInfo.Signature;
                return StringUtil.CopyBytes(result.GetEncodedBytes());
            }

            return null;
        }
    }
}

/*
 * Turns PuTTY PPK text, JWK JSON, PEM text, PKCS#8 DER, SSH.com-style encrypted blobs, OpenSSH
 * private key containers, OpenSSH public key lines and SSH public key blobs into the key fields of
 * a KeyStore. Most entry points work out the key type themselves and set KeyType to 1 (RSA), 2
 * (DSA), 3 (ECDSA) or 4 (EdDSA/OKP), then fill the matching component arrays and sometimes
 * store.Attributes. The PPK parser walks the text with a position index that ReadLine,
 * ReadPpkHeaderLine and ReadPpkBlock each take and return, and the SSH parsers read
 * length-prefixed fields through PacketBuffer. Failures surface as EngineException, mostly code
 * 271 for format errors and 280 for password or decryption errors.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using App.CertificateStorage;

namespace PdfSigning2
{
    internal partial class CertificateHelper
    {
        /// <summary>
        /// Mode value passed to CryptoProvider.InitializeSymmetric when an OpenSSH cipher name
        /// contains "-ctr"; names containing "-cbc" use CipherMode.CBC instead.
        /// </summary>
        private const CipherMode CounterMode = (CipherMode)6;

        /// <summary>
        /// Parses PPK text into the store. Header lines must come in a fixed order: the
        /// version/algorithm line, Encryption, Comment, Public-Lines and its lines, then (for
        /// encrypted version 3 only) Key-Derivation and the four Argon2 lines, then Private-Lines
        /// and its lines, and finally Private-MAC. A wrong name at any step throws 271. The MAC is
        /// checked over the decrypted private blob before any key field is written to the store.
        /// </summary>
        public static void ParsePpkKey(KeyStore store, string text, string password)
        {
            // position is the index in text of the next unread line; every helper returns the
            // advanced value. header and block are small arrays used as out parameters by the
            // helpers.
            int position = 0;
            string[] block = new string[]{""};
            string[] header = new string[]{"", ""};

            // The first line's name picks the version and its value is the algorithm name; for
            // example "PuTTY-User-Key-File-3: ssh-ed25519" gives version 3 and algorithm
            // ssh-ed25519.
            position = ReadPpkHeaderLine(text, position, header);
            int version;
            if (HeaderEquals(header[0], "PuTTY-User-Key-File-3")) version = 3;
            else if (HeaderEquals(header[0], "PuTTY-User-Key-File-2")) version = 2;
            else
            {
                // Any other first line, including one with no colon, stops here before anything
                // else is read.
                throw new EngineException(271, "Cannot open certificate store: PPK version is unknown.");
            }

            // The algorithm name is used only as MAC input; the key type that is loaded comes from
            // the string at the start of the public blob.
            string algorithm = header[1];
            position = ReadPpkHeaderLine(text, position, header);
            if (!HeaderEquals(header[0], "Encryption"))
            {
                throw new EngineException(271, "Cannot open certificate store: PPK encoding method is unknown.");
            }

            string encryption = header[1];
            // Only these two exact, case-sensitive values get past this check. Every later branch
            // tests only for aes256-cbc, so the remaining path always means "none".
            if (!encryption.Equals("aes256-cbc") && !encryption.Equals("none"))
            {
                throw new EngineException(271, "Cannot open certificate store: PPK encryption-type is unknown.");
            }

            position = ReadPpkHeaderLine(text, position, header);
            if (!HeaderEquals(header[0], "Comment"))
            {
                throw new EngineException(271, "Cannot open certificate store: PPK encoding method is unknown.");
            }

            // The comment is used only as MAC input and is not stored.
            string comment = header[1];
            position = ReadPpkHeaderLine(text, position, header);
            if (!HeaderEquals(header[0], "Public-Lines"))
            {
                throw new EngineException(271, "Cannot open certificate store: PPK encoding method is unknown.");
            }

            // int.Parse throws FormatException on a non-numeric count, and that exception is not
            // wrapped in an EngineException.
            int lineCount = int.Parse(header[1]);
            // The public block is that many following lines, trimmed and joined with no separator.
            position = ReadPpkBlock(text, position, lineCount, block);
            string publicText = block[0];
            byte[] derivedKey = null;
            // The Argon2 fields exist only in encrypted version 3 files. Encrypted version 2 files
            // and all unencrypted files go straight to Private-Lines.
            if (version >= 3 && encryption.Equals("aes256-cbc"))
            {
                // Encrypted version 3 files are refused in FIPS mode and in platform mode before
                // any further header line is read.
                if (CryptoProvider.IsFipsMode())
                {
                    throw new EngineException(PdfConstants.ErrorUnavailable, CertificateHelper.Argon2UnavailableMessage);
                }

                if (CryptoProvider.IsPlatformMode())
                {
                    throw new EngineException(280, CertificateHelper.CipherUnavailableMessage);
                }

                position = ReadPpkHeaderLine(text, position, header);
                if (!HeaderEquals(header[0], "Key-Derivation"))
                {
                    throw new EngineException(271, "Cannot open certificate store: PPK encoding method is unknown.");
                }

                // The key-derivation name must be exactly Argon2d, Argon2i or Argon2id;
                // GetArgon2Type later maps it to the provider's type.
                string kdfName = header[1];
                if (!kdfName.Equals("Argon2d") && !kdfName.Equals("Argon2i") && !kdfName.Equals("Argon2id"))
                {
                    throw new EngineException(271, "Cannot open certificate store: PPK Key-Derivation is unknown.");
                }

                position = ReadPpkHeaderLine(text, position, header);
                if (!HeaderEquals(header[0], "Argon2-Memory"))
                {
                    throw new EngineException(271, "Cannot open certificate store: PPK encoding method is unknown.");
                }

                string memory = header[1];
                position = ReadPpkHeaderLine(text, position, header);
                if (!HeaderEquals(header[0], "Argon2-Passes"))
                {
                    throw new EngineException(271, "Cannot open certificate store: PPK encoding method is unknown.");
                }

                string passes = header[1];
                position = ReadPpkHeaderLine(text, position, header);
                if (!HeaderEquals(header[0], "Argon2-Parallelism"))
                {
                    throw new EngineException(271, "Cannot open certificate store: PPK encoding method is unknown.");
                }

                string parallelism = header[1];
                position = ReadPpkHeaderLine(text, position, header);
                if (!HeaderEquals(header[0], "Argon2-Salt"))
                {
                    throw new EngineException(271, "Cannot open certificate store: PPK encoding method is unknown.");
                }

                // The salt is kept as a string and decoded with FromHex only when the key is
                // derived.
                string salt = header[1];

                try
                {
                    // Requests 80 bytes, which are split below into the AES key at offset 0, the
                    // IV at offset 32 and a 32-byte MAC key at offset 48. The numeric fields and
                    // the hex salt are parsed inside this try, so a malformed Argon2 value is
                    // reported as code 280 with the decryption-failure message, the same as a
                    // failed derivation.
                    derivedKey = CryptoProvider.DeriveKeyArgon2(CryptoProvider.GetArgon2Type(kdfName), StringHelper.GetBytes(password), StringHelper.FromHex(salt), int.Parse(passes), int.Parse(memory), int.Parse(parallelism), 80);
                }
                catch (System.Exception)
                {
                    throw new EngineException(280, CertificateHelper.DecryptionFailureMessage);
                }
            }

            // Private-Lines follows either the public block or, on the Argon2 path, the
            // Argon2-Salt line.
            position = ReadPpkHeaderLine(text, position, header);
            if (!HeaderEquals(header[0], "Private-Lines"))
            {
                throw new EngineException(271, "Cannot open certificate store: PPK encoding method is unknown.");
            }

            lineCount = int.Parse(header[1]);
            position = ReadPpkBlock(text, position, lineCount, block);
            // The private block is joined the same way as the public one; it is still encrypted
            // when Encryption is aes256-cbc.
            string privateText = block[0];
            position = ReadPpkHeaderLine(text, position, header);
            if (!HeaderEquals(header[0], "Private-MAC"))
            {
                throw new EngineException(271, "Cannot open certificate store: PPK encoding method is unknown.");
            }

            // The expected MAC is hex text, compared below without regard to case.
            string mac = header[1];
            // Both blobs are built from the joined block text with GetBytes and EnsureSignBit.
            // These byte arrays are what the MAC covers and what the key readers parse.
            byte[] privateBlob = EnsureSignBit(StringHelper.GetBytes(privateText));
            byte[] publicBlob = EnsureSignBit(StringHelper.GetBytes(publicText));
            byte[] macKey;
            // For aes256-cbc the private blob is replaced by its decryption, and the MAC key is
            // built in the same branch because it depends on the password.
            if (encryption.Equals("aes256-cbc"))
            {
                CryptoProvider cipher = new CryptoProvider();

                try
                {
                    // The AES key is always 32 bytes; the IV is BlockLength bytes.
                    byte[] cipherKey = new byte[32];
                    byte[] iv = new byte[BlockLength];
                    // derivedKey is set only on the version 3 Argon2 path, so encrypted version 2
                    // files take the SHA-1 branch.
                    if (derivedKey != null)
                    {
                        ArrayUtil.Copy(derivedKey, 0, cipherKey, 0, 32);
                        ArrayUtil.Copy(derivedKey, 32, iv, 0, BlockLength);
                        macKey = new byte[32];
                        ArrayUtil.Copy(derivedKey, 48, macKey, 0, 32);
                    }
                    else
                    {
                        // Version 2 key: SHA-1 over a 4-byte counter of 0 followed by the password
                        // fills the front of the 32-byte key, and SHA-1 over a counter of 1 plus
                        // the password fills the rest. The iv array is not written on this path.
                        byte[] passwordBytes = StringHelper.GetBytes(password);
                        CryptoProvider hash = new CryptoProvider();
                        hash.InitializeHash("SHA1");
                        hash.AppendHashDataRange(new byte[4], 0, 4, false);
                        hash.AppendHashData(passwordBytes, true);
                        SystemUtilities.CopyBytes(hash.FinishHash(), 0, cipherKey, 0, CertificateHelper.Code20);
                        // FinalizeProvider is called between digests before the same hash object
                        // takes its next input.
                        hash.FinalizeProvider();
                        hash.AppendHashDataRange(new byte[]
                        {
                0, 0, 0, 1
                        }, 0, 4, false);
                    
                        hash.AppendHashData(passwordBytes, true);
                        SystemUtilities.CopyBytes(hash.FinishHash(), 0, cipherKey, CertificateHelper.Code20, CertificateHelper.Code12);
                        hash.FinalizeProvider();
                        // The version 2 MAC key is SHA-1 of the fixed label followed by the
                        // password.
                        hash.AppendHashData(StringHelper.GetBytes("putty-private-key-file-mac-key"), false);
                        hash.AppendHashData(passwordBytes, true);
                        macKey = hash.FinishHash();
                    }

                    // Decryption runs while the static cipherLock is held, so it cannot overlap
                    // with any other code that locks the same object.
                    lock (CertificateHelper.cipherLock)
                    {
                        // CBC with no padding: the decrypted blob keeps its full length, and any
                        // padding stays inside it for the MAC and the readers.
                        cipher.InitializeSymmetric("aes", cipherKey, iv, true, CipherMode.CBC, PaddingMode.None);
                        privateBlob = cipher.DecryptBlocks(privateBlob, 0, privateBlob.Length, true);
                    }
                }
                catch (System.Exception ex)
                {
                    // Any failure in key setup or decryption is rethrown as code 271 with the
                    // inner error text, and the original exception is attached.
                    string message = "Cannot open certificate store: Could not decrypt data (" + EngineException.GetErrorText(ex) + ").";
                    throw new EngineException(ex, 271, message);
                }
            }
            else
            {
                // Unencrypted files: version 3 uses an empty HMAC key, and version 2 uses SHA-1 of
                // the label with no password.
                if (version == 3) macKey = new byte[0];
                else macKey = CryptoProvider.ComputeHash("sha1", StringHelper.GetBytes("putty-private-key-file-mac-key"));
            }

            // MAC input is five SSH-style fields in this order: algorithm, encryption, comment,
            // public blob and decrypted private blob. Changing any header value or this order
            // makes every existing file fail verification.
            PacketBuffer macData = new PacketBuffer();
            macData.WriteString(algorithm);
            macData.WriteString(encryption);
            macData.WriteString(comment);
            macData.WriteBlob(publicBlob);
            macData.WriteBlob(privateBlob);
            // HMAC-SHA256 for version 3 and HMAC-SHA1 for version 2; the result is turned into hex
            // text for the comparison.
            string computedMac = StringHelper.ToHex(CryptoProvider.ComputeHmac(version == 3 ? "hmacsha256" : "hmacsha1", macKey, macData.ToArray()));
            if (!StringHelper.EqualsIgnoreCase(mac, computedMac))
            {
                // With encryption, a wrong password changes both the decrypted blob and the MAC
                // key, so a mismatch is reported as a decryption failure with code 280.
                // Unencrypted files get 271.
                if (encryption.Equals("aes256-cbc"))
                {
                    throw new EngineException(280, CertificateHelper.DecryptionFailureMessage);
                }
                else
                {
                    throw new EngineException(271, "Cannot open certificate store: Failed to verify PPK MAC.");
                }
            }

            // The public reader starts at the key-type string; the private reader starts directly
            // at the first private field.
            PacketBuffer privateReader = new PacketBuffer(privateBlob);
            PacketBuffer publicReader = new PacketBuffer(publicBlob);
            string keyType = "";

            try
            {
                // A blob too short to hold the type string is reported as an encoding problem,
                // code 271, with the original exception attached.
                keyType = publicReader.ReadString();
            }
            catch (EngineException ex)
            {
                string message = "Cannot open certificate store: Unknown key structure. Please verify that the PEM data is correctly encoded.";
                throw new EngineException((System.Exception)ex, 271, message);
            }

            // RSA: the public blob holds the exponent and then the modulus; the private blob holds
            // d, p, q and the inverse of q, in that order. A short blob throws and becomes code
            // 280.
            if (StringHelper.EqualsIgnoreCase(keyType, CertificateHelper.RsaKeyType))
            {
                store.KeyType = 1;
                try
                {
                    store.RsaKey.Exponent = publicReader.ReadBlob();
                    store.RsaKey.Modulus = publicReader.ReadBlob();
                    store.RsaKey.D = privateReader.ReadBlob();
                    store.RsaKey.P = privateReader.ReadBlob();
                    store.RsaKey.Q = privateReader.ReadBlob();
                    store.RsaKey.InverseQ = privateReader.ReadBlob();
                }
                catch (System.Exception)
                {
                    throw new EngineException(280, CertificateHelper.DecryptionFailureMessage);
                }
            }
            else if (StringHelper.EqualsIgnoreCase(keyType, CertificateHelper.DsaKeyType))
            {
                store.KeyType = 2;
                try
                {
                    // DSA: the public blob holds p, q, g and y; the private blob holds only x.
                    store.DsaKey.P = publicReader.ReadBlob();
                    store.DsaKey.Q = publicReader.ReadBlob();
                    store.DsaKey.G = publicReader.ReadBlob();
                    store.DsaKey.Y = publicReader.ReadBlob();
                    store.DsaKey.X = privateReader.ReadBlob();
                }
                catch (System.Exception)
                {
                    throw new EngineException(280, CertificateHelper.DecryptionFailureMessage);
                }
            }
            else if (StringHelper.EqualsIgnoreCase(keyType, CertificateHelper.Ed25519KeyType) || StringHelper.EqualsIgnoreCase(keyType, CertificateHelper.Ed448KeyType))
            {
                // Ed25519 and Ed448 share KeyType 4 and differ only in CurveId, 3 or 4. Both blobs
                // are stored as read.
                store.KeyType = 4;
                byte[] privateKey, publicKey;
                try
                {
                    privateKey = privateReader.ReadBlob();
                    publicKey = publicReader.ReadBlob();
                }
                catch (System.Exception)
                {
                    throw new EngineException(280, CertificateHelper.DecryptionFailureMessage);
                }

                store.EdDsaKey.CurveId = StringHelper.EqualsIgnoreCase(keyType, CertificateHelper.Ed25519KeyType) ? 3 : 4;
                store.EdDsaKey.PublicKey = publicKey;
                store.EdDsaKey.PrivateKey = privateKey;
            }
            else if (StringHelper.EqualsIgnoreCase(keyType, EcdsaP256KeyType) || StringHelper.EqualsIgnoreCase(keyType, EcdsaP384KeyType) || StringHelper.EqualsIgnoreCase(keyType, EcdsaP521KeyType))
            {
                // ECDSA: the public blob carries a curve-name string and then the encoded public
                // point; the private blob carries D.
                store.KeyType = 3;
                try
                {
                    store.EcdsaKey.CurveId = EcKeyData.GetCurveIdFromName(publicReader.ReadString());
                    store.EcdsaKey.SetPublicKey(publicReader.ReadBlob());
                    store.EcdsaKey.D = privateReader.ReadBlob();
                }
                catch (System.Exception)
                {
                    throw new EngineException(280, CertificateHelper.DecryptionFailureMessage);
                }
            }
            else
            {
                // A type string not matched above throws 271 after the MAC has already passed, and
                // the store's KeyType is left as it was.
                throw new EngineException(271, "Cannot open certificate store: Unrecognized SSH public key algorithm.");
            }
        }

        /// <summary>
        /// Reads one line and splits it at the first colon into a trimmed name and value. A line
        /// without a colon leaves both empty, so the caller's name check fails; the position still
        /// moves past that line.
        /// </summary>
        /// <summary>
        /// Reads the line that starts at position into line[0], without its CR/LF ending, and
        /// returns the position after that ending (the text length for the last line).
        /// </summary>
        private static int ReadLine(string text, int position, string[] line)
        {
            // Example: for text "ab\r\ncd" read from 0, '\n' is found at 3, so the method returns
            // 4 and, after dropping the '\r', sets line "ab". From 4 there is no '\n', so the line
            // is "cd" and the return value is 6. At the end of text the line is empty and the
            // position stays at the length, so reading past the end keeps giving empty lines.
            int end = text.IndexOf('\n', position);
            int next = end < 0 ? text.Length : end + 1;
            if (end < 0) end = text.Length;
            if (end > position && text[end - 1] == '\r') end--;
            line[0] = end > position ? text.Substring(position, end - position) : "";
            return next;
        }

        private static int ReadPpkHeaderLine(string text, int position, string[] header)
        {
            // Both slots are cleared first so that a line without a colon cannot leave stale
            // values from the previous header.
            header[0] = "";
            header[1] = "";
            string[] line = new string[]{""};
            position = ReadLine(text, position, line);
            line[0] = line[0].Trim();
            // Ordinal search for the first colon only, so later colons stay in the value:
            // "Comment: a:b" gives the name Comment and the value a:b.
            int colon = line[0].IndexOf(":", StringComparison.Ordinal);
            if (colon < 0)
            {
                return position;
            }

            header[0] = StringHelper.Substring(line[0], 0, colon).Trim();
            header[1] = StringHelper.SubstringFrom(line[0], colon + 1).Trim();
            return position;
        }

        /// <summary>
        /// Joins lineCount lines, each trimmed, with no separator. A count of zero or less gives an
        /// empty block, and lines past the end of text add empty strings.
        /// </summary>
        private static int ReadPpkBlock(string text, int position, int lineCount, string[] block)
        {
            block[0] = "";
            string[] line = new string[]{""};
            for (int i = 0; i < lineCount; i++)
            {
                position = ReadLine(text, position, line);
                line[0] = line[0].Trim();
                block[0] += line[0];
            }

            return position;
        }

        /// <summary>
        /// Exact, case-sensitive comparison, so PPK header names must match in case.
        /// </summary>
        private static bool HeaderEquals(string name, string expected)
        {
            return name.Equals(expected);
        }

        /// <summary>
        /// Parses a JWK object. kty sets KeyType first (RSA 1, EC 3, OKP 4). Each top-level member
        /// is then routed by name into the fields for that type and also copied into
        /// store.Attributes. At the end, required members are checked, and x5c, nbf and exp become
        /// certificate-chain and validity attributes.
        /// </summary>
        public static void ParseJwkKey(KeyStore store, string json)
        {
            JsonEngine parser = new JsonEngine(null, new object());
            parser.SetMode(1);
            // The DOM is built so that members can be selected by path with SetPath and HasPath
            // below.
            parser.SetBuildDom(true);
            parser.SetRelaxedParsing(true);
            parser.Parse(json);
            // kty must be exactly RSA, EC or OKP. If it is missing or has any other value, 271 is
            // thrown before any member is read.
            if (parser.HasPath("/json/kty"))
            {
                string keyTypeName = parser.GetText();
                if (keyTypeName.Equals("RSA")) store.KeyType = 1;
                else if (keyTypeName.Equals("EC")) store.KeyType = 3;
                else if (keyTypeName.Equals("OKP")) store.KeyType = 4;
                else throw new EngineException(271, "Unsupported 'kty'.");
            }
            else
            {
                throw new EngineException(271, "No 'kty' found.");
            }

            parser.SetPath("/json/");
            ObjectList children = parser.GetChildren();
            // Members are handled in document order. For EC and OKP, an unlisted crv value throws
            // 271 as soon as it is reached, even if other members were already stored.
            for (int i = 0; i < children.Count; i++)
            {
                string name = ((NavigableNode) children[i]).GetName();
                parser.SetPath("/json/" + name);
                string value = parser.GetText();
                if (store.KeyType == 3)
                {
                    if ("crv".Equals(name))
                    {
                        // EC curve names map to ids: P-256 0, P-384 1, P-521 2; secp256k1 and the
                        // three Brainpool names use the CertificateHelper constants.
                        if ("P-256".Equals(value)) store.EcdsaKey.CurveId = 0;
                        else if ("P-384".Equals(value)) store.EcdsaKey.CurveId = 1;
                        else if ("P-521".Equals(value)) store.EcdsaKey.CurveId = 2;
                        else if ("secp256k1".Equals(value)) store.EcdsaKey.CurveId = CertificateHelper.CurveSecp256k1Id;
                        else if ("BP-256".Equals(value)) store.EcdsaKey.CurveId = CertificateHelper.Code14;
                        else if ("BP-384".Equals(value)) store.EcdsaKey.CurveId = CertificateHelper.BlockLength;
                        else if ("BP-512".Equals(value)) store.EcdsaKey.CurveId = CertificateHelper.Code17;
                        else throw new EngineException(271, "Unsupported 'crv' value.");

                    }
                    else if ("x".Equals(name)) store.EcdsaKey.X = StringHelper.Base64UrlDecode(value);
                    else if ("y".Equals(name)) store.EcdsaKey.Y = StringHelper.Base64UrlDecode(value);
                    else if ("d".Equals(name)) store.EcdsaKey.D = StringHelper.Base64UrlDecode(value);
                }

                // For RSA every member value, whatever its name, is Base64url-decoded first; only
                // the eight listed names are kept in the key.
                if (store.KeyType == 1)
                {
                    byte[] bytes = StringHelper.Base64UrlDecode(value);
                    if ("n".Equals(name)) store.RsaKey.Modulus = bytes;
                    else if ("e".Equals(name)) store.RsaKey.Exponent = bytes;
                    else if ("d".Equals(name)) store.RsaKey.D = bytes;
                    else if ("p".Equals(name)) store.RsaKey.P = bytes;
                    else if ("q".Equals(name)) store.RsaKey.Q = bytes;
                    else if ("dp".Equals(name)) store.RsaKey.DP = bytes;
                    else if ("dq".Equals(name)) store.RsaKey.DQ = bytes;
                    else if ("qi".Equals(name)) store.RsaKey.InverseQ = bytes;

                }

                // OKP accepts the signature curves (ids 3 and 4) and the key-agreement curves (ids
                // 5 and 6). x is the public key and d the private key.
                if (store.KeyType == 4)
                {
                    if ("crv".Equals(name))
                    {
                        if ("Ed25519".Equals(value)) store.EdDsaKey.CurveId = 3;
                        else if ("Ed448".Equals(value)) store.EdDsaKey.CurveId = 4;
                        else if ("X25519".Equals(value)) store.EdDsaKey.CurveId = 5;
                        else if ("X448".Equals(value)) store.EdDsaKey.CurveId = 6;
                        else throw new EngineException(271, "Unsupported 'crv' value.");
                    }else if ("x".Equals(name)) store.EdDsaKey.PublicKey = StringHelper.Base64UrlDecode(value);
                    else if ("d".Equals(name)) store.EdDsaKey.PrivateKey = StringHelper.Base64UrlDecode(value);
                }

                // Every member, for every key type, is stored as text under "JWK_" plus the
                // parser's value type plus "_" plus the member name. The later x5c, nbf and exp
                // lookups depend on this key shape.
                SystemUtilities.SetSynchronized(store.Attributes, "JWK_" + parser.GetValueType() + "_" + name, value);
            }

            // Only RSA and EC have required members; an OKP key is accepted even without x or d.
            if (store.KeyType == 1)
            {
                if (store.RsaKey.Modulus == null || store.RsaKey.Exponent == null) throw new EngineException(271, "RSA's 'n' and/or 'e' header is missing.");
            }

            if (store.KeyType == 3)
            {
                if (store.EcdsaKey.X == null || store.EcdsaKey.Y == null) throw new EngineException(271, "ECDSA's 'x' and/or 'y' header is missing.");
            }

            // x5c is picked up only when it was stored with value type 1.
            if (SystemUtilities.ContainsSynchronized(store.Attributes, "JWK_" + 1 + "_x5c"))
            {
                // Brackets, quotes and line breaks are removed from the array text and the rest is
                // split on commas, giving one Base64 certificate per entry.
                string[] chain = StringHelper.Split(StringHelper.RemoveChars((string) SystemUtilities.GetSynchronized(store.Attributes, "JWK_" + 1 + "_x5c"), new char[]{'[', ']', '"', '\r', '\n'}), ",", true);
                for (int i = 0; i < chain.Length; i++)
                {
                    // Each entry loses spaces and quotes and is wrapped in PEM certificate
                    // markers, so it can be loaded as PEM text.
                    chain[i] = "-----BEGIN CERTIFICATE-----\r\n" + StringHelper.RemoveChars(chain[i], new char[]{' ', '"'}) + "\r\n-----END CERTIFICATE-----";
                }

                SystemUtilities.SetSynchronized(store.Attributes, "JWK-CertChain", chain);
                // Only the first certificate in the chain supplies JWK-NotBefore and JWK-NotAfter.
                Certificate2 certificate = new Certificate2(7, chain[0], "", "*");
                SystemUtilities.SetSynchronized(store.Attributes, "JWK-NotBefore", certificate.GetValidFrom());
                SystemUtilities.SetSynchronized(store.Attributes, "JWK-NotAfter", certificate.GetValidTo());
            }

            // nbf and exp are picked up only when stored with value type 3. They are seconds, and
            // multiplying by 1000 gives milliseconds, so 60 becomes 60000. Because this runs after
            // the x5c step, these values overwrite any dates taken from the certificate.
            if (SystemUtilities.ContainsSynchronized(store.Attributes, "JWK_" + 3 + "_nbf"))
            {
                string notBefore = (string) SystemUtilities.GetSynchronized(store.Attributes, "JWK_" + 3 + "_nbf");
                SystemUtilities.SetSynchronized(store.Attributes, "JWK-NotBefore", new DateTimeValue(StringHelper.ParseLong(notBefore) * 1000L).FormatWithZone("dd-MMM-yyyy HH:mm:ss"));
            }

            if (SystemUtilities.ContainsSynchronized(store.Attributes, "JWK_" + 3 + "_exp"))
            {
                string notAfter = (string) SystemUtilities.GetSynchronized(store.Attributes, "JWK_" + 3 + "_exp");
                SystemUtilities.SetSynchronized(store.Attributes, "JWK-NotAfter", new DateTimeValue(StringHelper.ParseLong(notAfter) * 1000L).FormatWithZone("dd-MMM-yyyy HH:mm:ss"));
            }
        }

        /// <summary>
        /// Text containing PRIVATE KEY goes to the PEM loader, and anything else is treated as SSH
        /// key text. ImportKeyData then fills the store from the loaded key data.
        /// </summary>
        public static void ParsePemKey(KeyStore store, string pem)
        {
            KeyDataBase keyData = null;
            if (pem.Contains("PRIVATE KEY")) keyData = LoadKeyFromPemString(pem);
            else keyData = LoadKeyFromSshText(pem);
            ImportKeyData(store, keyData);
        }

        /// <summary>
        /// Parses DER PKCS#8 data, first decrypting an EncryptedPrivateKeyInfo when encrypted is
        /// true. The plain PrivateKeyInfo is identified by its algorithm OID and loaded by
        /// LoadKeyOfType. Every exception, including the EngineExceptions thrown inside, is
        /// rethrown as code 271 with its error text appended and no inner exception.
        /// </summary>
        public static void ParsePkcs8Key(KeyStore store, byte[] data, bool decode, bool encrypted, string password)
        {
            BerCodec asn = null;

            try
            {
                // With decode set, the input first passes through EnsureSignBit, the same step the
                // SSH parsers apply to their blobs.
                if (decode) data = EnsureSignBit(data);

                if (encrypted)
                {
                    asn = new BerCodec(data);
                    // data now holds the encrypted octets from the second element. The first
                    // element is the algorithm identifier, whose OID selects PBES2 or one of the
                    // PBES1 schemes.
                    data = asn.ReadChildAt(0).ReadBytesAt(1);
                    string schemeOid = asn.ReadChildAt(0).ReadChildAt(0).ReadOid();
                    string cipherName = "";
                    byte[] iv = null;
                    byte[] salt = null;
                    int iterations = 0;
                    string hashName = "";
                    // PBES2 (1.2.840.113549.1.5.13): its parameters hold a key-derivation
                    // identifier and an encryption-scheme identifier.
                    if (schemeOid.Equals("1.2.840.113549.1.5.13"))
                    {
                        string kdfOid = asn.ReadChildAt(0).ReadChildAt(0).ReadChildAt(1).ReadChildAt(0).ReadOid();
                        BerCodec kdfParams = asn.ReadChildAt(0).ReadChildAt(0).ReadChildAt(1).ReadChildAt(0).ReadChildAt(1);
                        // PBKDF2 parameters are read in order: salt, then iteration count.
                        salt = kdfParams.ReadContent();
                        iterations = kdfParams.ReadInteger();
                        hashName = "hmacsha1";

                        try
                        {
                            // The PRF is taken from the third parameter element only when it is
                            // hmacWithSHA256 (1.2.840.113549.2.9). If that element is absent or
                            // not an OID, the empty catch keeps the hmacsha1 default.
                            if (kdfParams.ReadChildAt(2).ReadOid().Equals("1.2.840.113549.2.9")) hashName = "hmacsha256";
                        }
                        catch (System.Exception)
                        {
                        }

                        // The encryption scheme's OID names the cipher, and its parameter is the
                        // IV.
                        BerCodec cipherParams = asn.ReadChildAt(0).ReadChildAt(0).ReadChildAt(1).ReadChildAt(1);
                        cipherName = cipherParams.ReadOid();
                        iv = cipherParams.ReadContent();
                        // Only PBKDF2 (1.2.840.113549.1.5.12) is accepted as the key-derivation
                        // function.
                        if (!kdfOid.Equals("1.2.840.113549.1.5.12") || !schemeOid.Equals("1.2.840.113549.1.5.13"))
                        {
                            throw new EngineException(271, "Failed to decode PKCS8 private key: Unsupported PBKDF or PBES2 algorithm.");
                        }

                        if (cipherName.Equals("1.2.840.113549.3.7"))
                        {
                            cipherName = "DES-EDE3-CBC";
                        }
                        else if (cipherName.Equals("2.16.840.1.101.3.4.1.2"))
                        {
                            cipherName = "AES-128-CBC";
                        }
                        else if (cipherName.Equals("2.16.840.1.101.3.4.1.42"))
                        {
                            cipherName = "AES-256-CBC";
                        }
                        else
                        {
                            throw new EngineException(271, "Failed to decode PKCS8 private key: Unsupported encryption algorithm. (OID: " + cipherName + ")");
                        }
                    }
                    else
                    {
                        // PBES1 schemes: the parameters are salt and iteration count, iv stays
                        // null, and the scheme OID alone fixes the cipher and the hash.
                        BerCodec pbeParams = asn.ReadChildAt(0).ReadChildAt(0).ReadChildAt(1);
                        salt = pbeParams.ReadContent();
                        iterations = pbeParams.ReadInteger();
                        if (schemeOid.Equals("1.2.840.113549.1.5.1"))
                        {
                            cipherName = "DES-CBC";
                            hashName = "MD2";
                        }
                        else if (schemeOid.Equals("1.2.840.113549.1.5.4"))
                        {
                            cipherName = "RC2-CBC";
                            hashName = "MD2";
                        }
                        else if (schemeOid.Equals("1.2.840.113549.1.5.3"))
                        {
                            cipherName = "DES-CBC";
                            hashName = "MD5";
                        }
                        else if (schemeOid.Equals("1.2.840.113549.1.5.6"))
                        {
                            cipherName = "RC2-CBC";
                            hashName = "MD5";
                        }
                        else if (schemeOid.Equals("1.2.840.113549.1.5.10"))
                        {
                            cipherName = "DES-CBC";
                            hashName = "SHA1";
                        }
                        else if (schemeOid.Equals("1.2.840.113549.1.5.11"))
                        {
                            cipherName = "RC2-CBC";
                            hashName = "SHA1";
                        }
                        else
                        {
                            throw new EngineException(271, "Failed to decode PKCS8 private key: Unsupported pbesType oid: " + schemeOid + ".");
                        }
                    }

                    // The result replaces data and is parsed below as a plain PrivateKeyInfo, so
                    // an error from decryption or from reading its output is reported through the
                    // catch.
                    data = EncryptPkcs8Key(data, password, cipherName, salt, false, hashName, iterations, iv);
                }

                // Plain and decrypted input take the same path: the algorithm OID is mapped to a
                // key type number, and LoadKeyOfType fills the store.
                int keyType = MapAlgorithmOid(ReadPkcs8AlgorithmOid(data));
                LoadKeyOfType(store, keyType, data);
            }
            catch (System.Exception ex)
            {
                throw new EngineException(271, "Failed to decode PKCS8 private key: " + EngineException.GetErrorText(ex));
            }
        }

        /// <summary>
        /// Parses the SSH.com-style encrypted container: a fixed 32-bit marker, a skipped 32-bit
        /// value, the key format string, the cipher name and the encrypted blob. The blob goes to
        /// EncryptPrivateKey with the password and cipher name, and its output is read with
        /// ReadBitField in the order the format prefix dictates. Read errors in the key branches
        /// become code 280 with a wrong-password message.
        /// </summary>
        public static void ParseSsh2EncryptedKey(KeyStore store, byte[] data, string password)
        {
            data = EnsureSignBit(data);
            PacketBuffer reader = new PacketBuffer(data);
            // Any other first value means the data is not this container, and 271 is thrown before
            // the password is used.
            if (reader.ReadInt32() != 1064303083)
            {
                string message = "Cannot open certificate store: Invalid header in \"SSH2 ENCRYPTED PRIVATE\" data.";
                throw new EngineException(271, message);
            }

            reader.ReadInt32();
            string keyFormat = reader.ReadString();
            string cipherName = reader.ReadString();
            // data is replaced by the encrypted blob, so only its contents reach
            // EncryptPrivateKey.
            data = reader.ReadBlob();
            data = EncryptPrivateKey(data, password, cipherName, null, true);
            // Lower-cased with the invariant culture, so the prefix tests ignore case and do not
            // depend on the current culture.
            keyFormat = keyFormat.ToLower(System.Globalization.CultureInfo.InvariantCulture);
            PacketBuffer keyReader = new PacketBuffer(data);
            if (keyFormat.StartsWith("if-modn{sign{rsa", StringComparison.Ordinal))
            {
                try
                {
                    store.KeyType = 1;
                    // A leading 32-bit value is skipped. The RSA fields then come as e, d, n,
                    // inverse of q, q and p, and FillCrtParameters runs only after all six are
                    // set.
                    keyReader.ReadInt32();
                    store.RsaKey.Exponent = keyReader.ReadBitField();
                    store.RsaKey.D = keyReader.ReadBitField();
                    store.RsaKey.Modulus = keyReader.ReadBitField();
                    store.RsaKey.InverseQ = keyReader.ReadBitField();
                    store.RsaKey.Q = keyReader.ReadBitField();
                    store.RsaKey.P = keyReader.ReadBitField();
                    FillCrtParameters(store);
                }
                catch (System.Exception)
                {
                    string message = "Error decoding key: Password was incorrect.";
                    throw new EngineException(280, message);
                }
            }
            else if (keyFormat.StartsWith("dl-modp{sign{dsa", StringComparison.Ordinal))
            {
                try
                {
                    store.KeyType = 2;
                    // Two 32-bit values come before the DSA fields, which are in the order p, g,
                    // q, y, x.
                    keyReader.ReadInt32();
                    keyReader.ReadInt32();
                    store.DsaKey.P = keyReader.ReadBitField();
                    store.DsaKey.G = keyReader.ReadBitField();
                    store.DsaKey.Q = keyReader.ReadBitField();
                    store.DsaKey.Y = keyReader.ReadBitField();
                    store.DsaKey.X = keyReader.ReadBitField();
                }
                catch (System.Exception)
                {
                    string message = "Error decoding key: Password was incorrect.";
                    throw new EngineException(280, message);
                }
            }
            else if (keyFormat.StartsWith("ec-modp", StringComparison.Ordinal))
            {
                try
                {
                    store.KeyType = 3;
                    keyReader.ReadInt32();
                    keyReader.ReadInt32();
                    // Only the curve name and D are read. D is padded to the curve's field size,
                    // and ComputePublicKey is then called on the key.
                    store.EcdsaKey.CurveId = EcKeyData.GetCurveIdFromName(keyReader.ReadString());
                    store.EcdsaKey.D = CurveNames.PadToLength(keyReader.ReadBitField(), store.EcdsaKey.GetFieldSize());
                    store.EcdsaKey.ComputePublicKey();
                }
                catch (System.Exception)
                {
                    string message = "Error decoding key: Password was incorrect.";
                    throw new EngineException(280, message);
                }
            }
            else
            {
                // An unrecognised format string is reported with code 280, the same code as a bad
                // password.
                throw new EngineException(280, "Unsupported key type.");
            }
        }

        /// <summary>
        /// Parses an OpenSSH public key line "type base64 [comment]". Example: in "ssh-rsa AAAAB3
        /// my key" the first space is at 7, so the key field starts at 8 and ends at the space at
        /// 14. "my key" is stored as the Comment attribute, and "AAAAB3" goes to
        /// ParseSshPublicKeyBlob as ASCII bytes.
        /// </summary>
        public static void ParseSshPublicKeyLine(KeyStore store, string line)
        {
            line = line.Trim();
            // The type must be followed by a space, so a bare type with no key field or an
            // unlisted type throws 271.
            if (line.StartsWith("ssh-rsa ", StringComparison.Ordinal) || line.StartsWith("ssh-dsa ", StringComparison.Ordinal) || line.StartsWith("ssh-dss ", StringComparison.Ordinal) || line.StartsWith("ssh-ed25519 ", StringComparison.Ordinal) || line.StartsWith("ssh-ed448 ", StringComparison.Ordinal) || line.StartsWith("ecdsa-sha2-nistp256 ", StringComparison.Ordinal) || line.StartsWith("ecdsa-sha2-nistp384 ", StringComparison.Ordinal) || line.StartsWith("ecdsa-sha2-nistp521 ", StringComparison.Ordinal))
            {
                int end = line.IndexOf(' ');
                int start = end + 1;
                end = line.IndexOf(' ', start);
                // With no second space, end is -1, the key runs to the end of the line and there
                // is no comment. A comment that is only whitespace is not stored.
                if (end > 0 && StringHelper.Substring(line, end + 1, line.Length).Trim().Length > 0)
                {
                    SystemUtilities.SetSynchronized(store.Attributes, "Comment", StringHelper.Substring(line, end + 1, line.Length).Trim());
                }

                line = StringHelper.Substring(line, start, end > 0 ? end : line.Length);
                ParseSshPublicKeyBlob(store, StringHelper.ToAsciiBytes(line));
            }
            else
            {
                string message = "Cannot open certificate store: Unrecognized SSH public key algorithm.";
                throw new EngineException(271, message);
            }
        }

        /// <summary>
        /// Reads an SSH wire-format public key blob: a type string, then type-specific fields. Only
        /// public fields are set, and for EdDSA the private key is reset to null. A type string
        /// that cannot be read gives 271; field read errors in the RSA, DSA and ECDSA branches give
        /// 280.
        /// </summary>
        public static void ParseSshPublicKeyBlob(KeyStore store, byte[] blob)
        {
            // The blob first passes through EnsureSignBit, as ParseSshPublicKeyLine's ASCII bytes
            // do here.
            blob = EnsureSignBit(blob);
            PacketBuffer reader = new PacketBuffer(blob);
            string keyType = "";
            try
            {
                keyType = reader.ReadString();
            }
            catch (EngineException ex)
            {
                string message = "Cannot open certificate store: Unknown key structure. Please verify that the PEM data is correctly encoded.";
                throw new EngineException((System.Exception)ex, 271, message);
            }

            // The RSA blob carries the exponent before the modulus.
            if (StringHelper.EqualsIgnoreCase(keyType, CertificateHelper.RsaKeyType))
            {
                try
                {
                    store.KeyType = 1;
                    store.RsaKey.Exponent = reader.ReadBlob();
                    store.RsaKey.Modulus = reader.ReadBlob();
                }
                catch (System.Exception)
                {
                    string message = "Error decoding key: Password was incorrect.";
                    throw new EngineException(280, message);
                }

            }
            else if (StringHelper.EqualsIgnoreCase(keyType, CertificateHelper.DsaKeyType))
            {
                try
                {
                    store.KeyType = 2;
                    store.DsaKey.P = reader.ReadBlob();
                    store.DsaKey.Q = reader.ReadBlob();
                    store.DsaKey.G = reader.ReadBlob();
                    store.DsaKey.Y = reader.ReadBlob();
                }
                catch (System.Exception)
                {
                    string message = "Error decoding key: Password was incorrect.";
                    throw new EngineException(280, message);
                }

            }
            else if (keyType.StartsWith("ecdsa-sha2-", StringComparison.Ordinal))
            {
                try
                {
                    store.KeyType = 3;
                    store.EcdsaKey.CurveId = EcKeyData.GetCurveIdFromName(reader.ReadString());
                    store.EcdsaKey.SetPublicKey(reader.ReadBlob());
                }
                catch (System.Exception)
                {
                    string message = "Error decoding key: Password was incorrect.";
                    throw new EngineException(280, message);
                }

            }
            else if (StringHelper.EqualsIgnoreCase(keyType, CertificateHelper.Ed25519KeyType) || StringHelper.EqualsIgnoreCase(keyType, CertificateHelper.Ed448KeyType))
            {
                // This branch has no try, so a short blob propagates whatever ReadBlob throws,
                // unwrapped.
                store.KeyType = 4;
                store.EdDsaKey.CurveId = StringHelper.EqualsIgnoreCase(keyType, CertificateHelper.Ed25519KeyType) ? 3 : 4;
                store.EdDsaKey.PublicKey = reader.ReadBlob();
                store.EdDsaKey.PrivateKey = null;
            }
            else
            {
                string message = "Cannot open certificate store: Unrecognized SSH public key algorithm.";
                throw new EngineException(271, message);
            }
        }

        /// <summary>
        /// Parses the OpenSSH private key container. After the magic and the cipher and KDF names,
        /// the KDF options give salt and rounds. The embedded public key is skipped field by field,
        /// and the private section is decrypted with AES when the KDF is bcrypt, then read as a
        /// type string plus fields. EngineExceptions pass through unchanged; every other exception
        /// becomes code 271.
        /// </summary>
        public static void ParseOpenSshPrivateKey(KeyStore store, byte[] data, string password)
        {
            try
            {
                byte[] salt = new byte[0];
                byte[] key = new byte[32];
                byte[] iv = new byte[BlockLength];
                int rounds = 0;
                PacketBuffer reader = new PacketBuffer(data);
                // ReadCString reads the NUL-terminated magic at the start, compared without regard
                // to case against OpenSshKeyFormatId.
                if (!StringHelper.EqualsIgnoreCase(reader.ReadCString(), OpenSshKeyFormatId))
                {
                    throw new EngineException("Error decoding MAGIC.");
                }

                // The cipher name is lower-cased, so the aes, -cbc and -ctr tests below ignore
                // case.
                string cipherName = reader.ReadString().ToLower(System.Globalization.CultureInfo.InvariantCulture);
                string kdfName = reader.ReadString();
                // With KDF none, the options string is empty and is skipped whole. Otherwise its
                // length prefix is skipped and salt and rounds are read from inside it.
                if (StringHelper.EqualsIgnoreCase(kdfName, "none"))
                {
                    reader.ReadString();
                }
                else
                {
                    reader.ReadInt32();
                    salt = reader.ReadBlob();
                    rounds = reader.ReadInt32();
                }

                // Skips the key count and the length of the public key string, so the public key's
                // own fields come next. Only one key is read.
                reader.ReadInt32();
                reader.ReadInt32();
                // The key and iv arrays filled here are the ones later given to the AES cipher;
                // they are used only when the KDF is bcrypt.
                BcryptPbkdf(password, kdfName, salt, rounds, key, iv);
                string publicKeyType = reader.ReadString();
                // The public copy is skipped by the number of fields its type has; the private
                // section repeats the key, and that copy is the one that is stored.
                if (StringHelper.EqualsIgnoreCase(publicKeyType, CertificateHelper.RsaKeyType))
                {
                    reader.ReadBlob();
                    reader.ReadBlob();
                }
                else if (StringHelper.EqualsIgnoreCase(publicKeyType, CertificateHelper.DsaKeyType))
                {
                    reader.ReadBlob();
                    reader.ReadBlob();
                    reader.ReadBlob();
                    reader.ReadBlob();
                }
                else if (publicKeyType.StartsWith("ecdsa-sha2-", StringComparison.Ordinal))
                {
                    reader.ReadString();
                    reader.ReadBlob();
                }
                else if (StringHelper.EqualsIgnoreCase(publicKeyType, CertificateHelper.Ed25519KeyType) || StringHelper.EqualsIgnoreCase(publicKeyType, CertificateHelper.Ed448KeyType))
                {
                    reader.ReadBlob();
                }

                // Length of the private section. With bcrypt, exactly this many bytes are
                // decrypted and the reader is then pointed at the plaintext; with any other KDF
                // name the section is read as it stands and the cipher name is not checked.
                int privateLength = reader.ReadInt32();
                if (StringHelper.EqualsIgnoreCase(kdfName, "bcrypt"))
                {
                    CryptoProvider cipher = new CryptoProvider();
                    if (!cipherName.StartsWith("aes", StringComparison.Ordinal))
                    {
                        throw new EngineException("Unsupported cipher name: " + cipherName);
                    }

                    CipherMode mode;
                    // The mode comes from a -cbc or -ctr part after the aes prefix; for example,
                    // aes256-ctr selects CounterMode. Any other aes name throws.
                    if (cipherName.IndexOf("-cbc", StringComparison.Ordinal) > 0)
                    {
                        mode = CipherMode.CBC;
                    }
                    else if (cipherName.IndexOf("-ctr", StringComparison.Ordinal) > 0)
                    {
                        mode = CounterMode;
                    }
                    else
                    {
                        throw new EngineException("Unsupported cipher name: " + cipherName);
                    }

                    cipher.InitializeSymmetric("aes", key, iv, true, mode, PaddingMode.None);
                    // No padding is removed, so the plaintext keeps the full section length.
                    byte[] decrypted = cipher.DecryptBlocks(reader.ReadBytes(privateLength), 0, privateLength, true);
                    // Clear and SetDataRange replace the buffer, so every later read comes from
                    // the decrypted bytes.
                    reader.Clear();
                    reader.SetDataRange(decrypted, 0, decrypted.Length);
                }

                // Two 32-bit check values open the private section and are consumed here before
                // the key type.
                reader.ReadInt32();
                reader.ReadInt32();
                string keyType = reader.ReadString();
                // RSA private fields come in the order n, e, d, inverse of q, p, q.
                if (StringHelper.EqualsIgnoreCase(keyType, CertificateHelper.RsaKeyType))
                {
                    store.KeyType = 1;
                    store.RsaKey.Modulus = reader.ReadBlob();
                    store.RsaKey.Exponent = reader.ReadBlob();
                    store.RsaKey.D = reader.ReadBlob();
                    store.RsaKey.InverseQ = reader.ReadBlob();
                    store.RsaKey.P = reader.ReadBlob();
                    store.RsaKey.Q = reader.ReadBlob();
                }
                else if (StringHelper.EqualsIgnoreCase(keyType, CertificateHelper.DsaKeyType))
                {
                    store.KeyType = 2;
                    store.DsaKey.P = reader.ReadBlob();
                    store.DsaKey.Q = reader.ReadBlob();
                    store.DsaKey.G = reader.ReadBlob();
                    store.DsaKey.Y = reader.ReadBlob();
                    store.DsaKey.X = reader.ReadBlob();
                }
                else if (keyType.StartsWith("ecdsa-sha2-", StringComparison.Ordinal))
                {
                    store.KeyType = 3;
                    // ECDSA: curve name, public point, then D padded to the curve's field size.
                    store.EcdsaKey.CurveId = EcKeyData.GetCurveIdFromName(reader.ReadString());
                    store.EcdsaKey.SetPublicKey(reader.ReadBlob());
                    store.EcdsaKey.D = CurveNames.PadToLength(reader.ReadBlob(), store.EcdsaKey.GetFieldSize());
                }
                else if (StringHelper.EqualsIgnoreCase(keyType, CertificateHelper.Ed25519KeyType))
                {
                    byte[] publicKey = reader.ReadBlob();
                    byte[] privateKey = reader.ReadBlob();
                    string comment = reader.ReadString();
                    // The private blob is the seed followed by the public key, so its first half
                    // is kept as the seed: a 64-byte blob gives a 32-byte seed. The trailing
                    // comment goes to the lowercase "comment" attribute.
                    byte[] seed = new byte[privateKey.Length / 2];
                    ArrayUtil.Copy(privateKey, 0, seed, 0, seed.Length);
                    store.KeyType = 4;
                    store.EdDsaKey.CurveId = 3;
                    store.EdDsaKey.PrivateKey = seed;
                    store.EdDsaKey.PublicKey = publicKey;
                    SystemUtilities.SetSynchronized(store.Attributes, "comment", comment);
                }
                else if (StringHelper.EqualsIgnoreCase(keyType, CertificateHelper.Ed448KeyType))
                {
                    byte[] publicKey = reader.ReadBlob();
                    byte[] privateKey = reader.ReadBlob();
                    string comment = reader.ReadString();
                    // Ed448 uses the same layout with CurveId 4, and again the first half of the
                    // private blob is kept.
                    byte[] seed = new byte[privateKey.Length / 2];
                    ArrayUtil.Copy(privateKey, 0, seed, 0, seed.Length);
                    store.KeyType = 4;
                    store.EdDsaKey.CurveId = 4;
                    store.EdDsaKey.PrivateKey = seed;
                    store.EdDsaKey.PublicKey = publicKey;
                    SystemUtilities.SetSynchronized(store.Attributes, "comment", comment);
                }
            }
            catch (EngineException ex)
            {
                throw ex;
            }
            catch (System.Security.Cryptography.CryptographicException ex)
            {
                // CryptographicException and any other exception that is not an EngineException
                // get the same 271 wrapping with the error text and no inner exception.
                throw new EngineException(271, "Failed to decode OpenSSH private key: " + EngineException.GetErrorText(ex));
            }
            catch (System.Exception ex)
            {
                throw new EngineException(271, "Failed to decode OpenSSH private key: " + EngineException.GetErrorText(ex));
            }
        }

        /// <summary>
        /// Decodes a public key PEM. Labels are tested from most to least specific, because "RSA
        /// PUBLIC KEY", "DSA PUBLIC KEY" and "EC PUBLIC KEY" all contain "PUBLIC KEY". Only the
        /// generic label is treated as SubjectPublicKeyInfo and typed by its algorithm OID.
        /// ReadLegacyKey then reads the DER with the isSpki flag.
        /// </summary>
        public static void ParsePublicPem(KeyStore store, string pem)
        {
            byte[] der = null;
            bool isSpki = false;
            if (pem.Contains("RSA PUBLIC"))
            {
                // DecodePem is given the exact label, so the matching BEGIN and END lines are
                // expected in the text.
                der = StringHelper.DecodePem(StringHelper.ToAsciiBytes(pem), "RSA PUBLIC KEY");
                store.KeyType = 1;
            }
            else if (pem.Contains("DSA PUBLIC"))
            {
                der = StringHelper.DecodePem(StringHelper.ToAsciiBytes(pem), "DSA PUBLIC KEY");
                store.KeyType = 2;
            }
            else if (pem.Contains("EC PUBLIC"))
            {
                der = StringHelper.DecodePem(StringHelper.ToAsciiBytes(pem), "EC PUBLIC KEY");
                store.KeyType = 3;
            }
            else if (pem.Contains("PUBLIC KEY"))
            {
                isSpki = true;
                der = StringHelper.DecodePem(StringHelper.ToAsciiBytes(pem), "PUBLIC KEY");
                // For SubjectPublicKeyInfo the key type comes only from the algorithm OID, not
                // from the label.
                string oid = ReadAlgorithmOid(der);
                // rsaEncryption and RSASSA-PSS both map to RSA.
                if (oid.Equals("1.2.840.113549.1.1.1") || oid.Equals("1.2.840.113549.1.1.10"))
                {
                    store.KeyType = 1;
                }
                else if (oid.Equals("1.2.840.10040.4.1"))
                {
                    store.KeyType = 2;
                }
                else if (oid.Equals("1.2.840.10045.2.1"))
                {
                    store.KeyType = 3;
                }
                else if (oid.Equals("1.3.101.112") || oid.Equals("1.3.101.113") || oid.Equals("1.3.101.110") || oid.Equals("1.3.101.111"))
                {
                    store.KeyType = 4;
                }
                else
                {
                    string message = "Unknown algorithm OID: " + oid;
                    throw new EngineException(271, message);
                }
            }
            else
            {
                throw new EngineException(271, "Unknown key format.");
            }

            // Reached only after KeyType is set, since every unknown case above throws.
            ReadLegacyKey(store, der, isSpki);
        }

        /// <summary>
        /// Sets the caller's key type, then treats the data as SubjectPublicKeyInfo exactly when
        /// ReadAlgorithmOid finds an algorithm OID in it.
        /// </summary>
        public static void SetKeyTypeAndLoad(KeyStore store, int keyType, byte[] data)
        {
            store.KeyType = keyType;
            ReadLegacyKey(store, data, ReadAlgorithmOid(data) != null);
        }
    }
}

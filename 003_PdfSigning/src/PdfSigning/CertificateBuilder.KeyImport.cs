/*
 * Reads private or public key material from several text and binary formats and fills a
 * KeyStoreEntry with it: PuTTY PPK files, JSON Web Keys, PKCS#8 DER, "SSH2 ENCRYPTED PRIVATE"
 * blobs, OpenSSH private keys, one-line SSH public keys and PEM public keys. Each loader walks its
 * format in a fixed order and sets KeyType (1 RSA, 2 DSA, 3 EC, 4 Edwards/Montgomery). It then
 * fills the matching RsaParameters, DsaParameters, EcParameters or EdParameters, and for some
 * formats also Properties. Encrypted formats derive a key from the passphrase and decrypt before
 * parsing. Failures surface as PdfException, mostly with code 271 for bad structure and 280 for a
 * wrong password or unavailable key derivation.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace PdfSigning
{
    // *************************************************************************
    internal partial class CertificateBuilder
    {
        // *********************************************************************
        public static void LoadPpkKey(KeyStoreEntry a, string b, string c)
        {
            // A PuTTY key file starts with a header section (format version, key type, encryption and comment).
            // It is followed by the public section and the private section. Each section's header contains the
            // number of base64 lines in the section, so reading a section is just reading that many lines.
            // The private section is what gets decrypted.

            int e = 0;
            // Single-slot array that ReadPpkBase64Lines fills with the concatenated base64 text of
            // a section; the method returns the new read position, so the text comes back through
            // this slot.
            string[] f = new string[1] { "" };
            // Two-slot array that ReadPpkHeader fills with a header's name in o[0] and its value
            // in o[1], reused for every header line.
            string[] o = new string[2];

            // This should be the first line of the PPK file.
            // "PuTTY-User-Key-File-2: ssh-rsa" -or- "PuTTY-User-Key-File-3: ssh-rsa"
            e = ReadPpkHeader(b, e, o);
            // The format version, 2 or 3, later decides whether Argon2 or SHA-1 derives the keys
            // and whether the MAC is HMAC-SHA256 or HMAC-SHA1.
            int p;
            // MatchesHeader is an exact, case-sensitive comparison, so "PuTTY-User-Key-File-3"
            // must appear exactly as written before the colon; any other name is rejected as an
            // unknown version.
            if (MatchesHeader(o[0], "PuTTY-User-Key-File-3")) {
                p = 3;
            }
            else if (MatchesHeader(o[0], "PuTTY-User-Key-File-2")) {
                p = 2;
            }
            else {
                throw new PdfException(271, "Cannot open certificate store: PPK version is unknown.");
            }
            
            // This is the type of public key
            string @as = o[1]; // keyType

            // Every header is read with one ReadPpkHeader call that consumes exactly one line, so
            // the headers must come in this fixed order; a missing or reordered header fails the
            // name check and throws.
            e = ReadPpkHeader(b, e, o);
            if (!MatchesHeader(o[0], "Encryption"))
                throw new PdfException(271, "Cannot open certificate store: PPK encoding method is unknown.");
            // The encryption value is kept because it is both checked here and later written into
            // the MAC input exactly as read.
            string by = o[1]; // encryption;
            // Only "aes256-cbc" and "none" are accepted; any other value, including a different
            // case, is rejected before any key material is read.
            if (!by.Equals("aes256-cbc") && !by.Equals("none"))
                throw new PdfException(271, "Cannot open certificate store: PPK encryption-type is unknown.");

            e = ReadPpkHeader(b, e, o);
            if (!MatchesHeader(o[0], "Comment"))
                throw new PdfException(271, "Cannot open certificate store: PPK encoding method is unknown.");
            // The comment value is not stored on the entry; it is only needed as part of the data
            // covered by the MAC.
            string ce = o[1]; // comment

            e = ReadPpkHeader(b, e, o);
            if (!MatchesHeader(o[0], "Public-Lines"))
                throw new PdfException(271, "Cannot open certificate store: PPK encoding method is unknown.");

            // This is how many lines the base64 encoded public key spans.
            int @do = Int32.Parse(o[1]); // numPublicLines;

            // Reads exactly the number of lines announced by Public-Lines; with a count of 0 the
            // public key text stays empty.
            e = CertificateBuilder.ReadPpkBase64Lines(b, e, @do, f);
            string ep = f[0]; // publicKeyBase64

            // Stays null unless a version 3 encrypted file ran Argon2; the decryption step below
            // uses null to choose the version 2 SHA-1 key derivation instead.
            byte[] @if = null; // key;

            // A version 2 file with aes256-cbc skips this block, so no Key-Derivation or Argon2
            // headers are expected in it.
            if ( p >= 3 && by.Equals("aes256-cbc")) {
                // We have an encrypted Private Key. Argon2 generates the AES key, the IV and the MAC key.
                if (CryptoEngine.IsFipsMode()) {
                    // Encrypted version 3 keys cannot be opened in FIPS mode or platform mode;
                    // both checks run before any Argon2 header is read.
                    throw new PdfException(9999, CertificateBuilder.CipherUnavailableMessage);
                }

                if (CryptoEngine.IsPlatformMode()) {
                    throw new PdfException(280, CertificateBuilder.KeyDerivationUnavailableMessage);
                }
                
                // That means we're seeing the secondary header data.
                e = CertificateBuilder.ReadPpkHeader(b, e, o);
                // Version 3 encrypted files carry five extra headers here, in this exact order:
                // Key-Derivation, Argon2-Memory, Argon2-Passes, Argon2-Parallelism and
                // Argon2-Salt.
                if (!MatchesHeader(o[0], "Key-Derivation"))
                    throw new PdfException(271, "Cannot open certificate store: PPK encoding method is unknown.");

                string als = o[1]; // kdf
                // The variant name must be exactly one of the three Argon2 names; it is later
                // turned into an engine type by GetArgon2Type.
                if (!als.Equals("Argon2d") && !als.Equals("Argon2i") && !als.Equals("Argon2id"))
                    throw new PdfException(271, "Cannot open certificate store: PPK Key-Derivation is unknown.");

                e = CertificateBuilder.ReadPpkHeader(b, e, o);
                if (!MatchesHeader(o[0], "Argon2-Memory"))
                    throw new PdfException(271, "Cannot open certificate store: PPK encoding method is unknown.");

                string alt = o[1]; // kdfMem
                e = CertificateBuilder.ReadPpkHeader(b, e, o);
                if (!MatchesHeader(o[0], "Argon2-Passes"))
                    throw new PdfException(271, "Cannot open certificate store: PPK encoding method is unknown.");

                string alu = o[1]; // kdfPass
                e = CertificateBuilder.ReadPpkHeader(b, e, o);
                if (!MatchesHeader(o[0], "Argon2-Parallelism"))
                    throw new PdfException(271, "Cannot open certificate store: PPK encoding method is unknown.");

                string alv = o[1]; // kdfPar
                e = CertificateBuilder.ReadPpkHeader(b, e, o);
                if (!MatchesHeader(o[0], "Argon2-Salt"))
                    throw new PdfException(271, "Cannot open certificate store: PPK encoding method is unknown.");

                string alw = o[1]; // salt

                try
                {
                    // The salt header is hex text and is decoded to bytes. Passes are passed
                    // before memory, even though memory is read first. One 80-byte output covers
                    // the AES key, the IV and the MAC key.
                    @if = CryptoEngine.ComputeArgon2(CryptoEngine.GetArgon2Type(als), StringUtil.GetBytes(c), StringUtil.HexDecode(alw), int.Parse(alu), int.Parse(alt), int.Parse(alv), 80); // output 80 bytes (key + IV + MAC_key)
                }
                catch (Exception ) {
                    // Any failure inside the derivation, including a non-numeric Argon2 header
                    // that makes int.Parse throw, is reported as the key password error with code
                    // 280.
                    throw new PdfException(280, CertificateBuilder.KeyPasswordError);
                }
            }

            e = ReadPpkHeader(b, e, o);
            if (!MatchesHeader(o[0], "Private-Lines"))
                throw new PdfException(271, "Cannot open certificate store: PPK encoding method is unknown.");
            // The same counter variable is reused for the private section's line count.
            @do = Int32.Parse(o[1]);

            // This is the main section of the PPK file. It holds the encoded private key values.
            e = CertificateBuilder.ReadPpkBase64Lines(b, e, @do, f);
            string amk = f[0]; // privateKeyBase64

            e = ReadPpkHeader(b, e, o);
            if (!MatchesHeader(o[0], "Private-MAC"))
                throw new PdfException(271, "Cannot open certificate store: PPK encoding method is unknown.");
            // The MAC header value is hex text; it is compared later against the hex encoding of
            // the recomputed HMAC.
            string @in = o[1]; // macStr

            // Both base64 texts pass through EnsureLeadingZeroByte before use; when the file is
            // encrypted, @is is later replaced by the decrypted private bytes.
            byte[] @is = EnsureLeadingZeroByte(StringUtil.GetBytes(amk)); // privateKey
            byte[] on = EnsureLeadingZeroByte(StringUtil.GetBytes(ep)); // publicKey
            byte[] @or; // macKey

            // Both versions decrypt here; the version 3 path has already filled @if with Argon2
            // output, while the version 2 path leaves it null.
            if (by.Equals("aes256-cbc")) {
                CryptoEngine alx = new CryptoEngine(); // aes;
                try
                {
                    // AES-256 needs a 32-byte key; this buffer is filled either from the Argon2
                    // output or from two SHA-1 digests.
                    byte[] aly = new byte[32]; // keyBytes
                    // The IV buffer is sized by BrainpoolP384CurveId; on the version 2 path
                    // nothing is copied into it, so it keeps the zero bytes of a new array.
                    byte[] alz = new byte[BrainpoolP384CurveId]; // ivBytes

                    if (@if!=null) {
                        // The Argon2 key-derivation function output (v3) is 80 bytes: 32 byte AES key + 16 byte
                        // IV + 32 byte MAC key. So we split it here.
                        Array.Copy(@if, 0, aly, 0, 32);
                        // Offsets follow the 80-byte layout: bytes 0 to 31 are the AES key, the
                        // next block starting at 32 is the IV, and bytes 48 to 79 become the MAC
                        // key.
                        Array.Copy(@if, 32, alz, 0, BrainpoolP384CurveId);
                        @or = new byte[32];
                        Array.Copy(@if, 48, @or, 0, 32);
                    }
                    else {
                        // Version 2 derivation works on the raw passphrase bytes; no salt or
                        // iteration count is involved.
                        byte[] ama = StringUtil.GetBytes(c);

                        // For PuTTY/PPK v2, the AES key and MAC key are generated using SHA1, and the IV is all zeroes.
                        CryptoEngine amb = new CryptoEngine(); // hash;
                        amb.InitializeHash("SHA1");

                        // The first digest is SHA-1 over a 4-byte big-endian counter of zero
                        // followed by the passphrase; its leading CurveBrainpoolP224t1 bytes fill
                        // the start of the AES key.
                        amb.UpdateHashRange(new byte[4], 0, 4, false);
                        amb.UpdateHash(ama, true);

                        // Generate the first 20 bytes of the AES key.
                        CoreUtilities.CopyBytes(amb.FinishHash(), 0, aly, 0, CurveBrainpoolP224t1);

                        // The hash must be reset between digests, otherwise the second digest
                        // would continue the state of the first and produce a different key.
                        amb.ResetImpl();
                        // The second digest uses counter 1; its leading CurveBrainpoolP192r1 bytes
                        // are placed right after the first part to complete the 32-byte key.
                        amb.UpdateHashRange(new byte[] { 0x00, 0x00, 0x00, 0x01 }, 0, 4, false);
                        amb.UpdateHash(ama, true);
                        
                        // Generate the remaining 12 bytes of the AES key.
                        CoreUtilities.CopyBytes(amb.FinishHash(), 0, aly, CurveBrainpoolP224t1, CurveBrainpoolP192r1);

                        // Generate the MAC key
                        amb.ResetImpl();
                        // The version 2 MAC key is SHA-1 over the fixed label text followed by the
                        // passphrase, so a wrong passphrase gives a wrong MAC key as well as a
                        // wrong AES key.
                        amb.UpdateHash(StringUtil.GetBytes("putty-private-key-file-mac-key"), false);
                        amb.UpdateHash(ama, true);
                        @or = amb.FinishHash();
                    }

                    // The decryption is placed in a lock, as the AES implementation is not re-entrant.
                    lock (LockObject)
                    {
                        // CBC without padding: the private blob is decrypted as whole blocks, and
                        // its length is not changed by any padding removal.
                        alx.InitializeSymmetric("aes", aly, alz, true, CipherMode.CBC, PaddingMode.None);
                        @is = alx.DecryptBlocks(@is, 0, @is.Length, true); // decryptedBytes
                    }
                }
                catch (Exception ame)
                {
                    // Any decryption error is wrapped with code 271, keeping the original
                    // exception as the inner one and its message in the text.
                    string amf = "Cannot open certificate store: Could not decrypt data (" + PdfException.GetMessage(ame) + ").";
                    throw new PdfException(ame, 271, amf);
                }
            }
            else {
                // We're not encrypted.
                // The MAC key is empty for v3 and the SHA1 hash of the MAC key string for v2.
                @or = (p==3)? new byte[0] : CryptoEngine.ComputeHash("sha1", StringUtil.GetBytes("putty-private-key-file-mac-key"));
            }
            
            // The MAC input is the key type, encryption name and comment as length-prefixed
            // strings, then the public blob and the private blob (decrypted, if it was encrypted)
            // as length-prefixed blobs.
            TlsBuffer sc = new TlsBuffer();
            sc.WriteString(@as);
            sc.WriteString(by);
            sc.WriteString(ce);
            sc.WriteBlob(on);
            sc.WriteBlob(@is);
            // Version 3 uses HMAC-SHA256 and version 2 uses HMAC-SHA1; the result is hex encoded
            // so it can be compared with the Private-MAC header text.
            string si = StringUtil.HexEncode(CryptoEngine.ComputeHmac(p==3 ? "hmacsha256" : "hmacsha1", @or, sc.ToArray()));

            // Check the MAC to make sure the encryption passphrase was correct.
            if (!StringUtil.EqualsText(@in, si)) {
                // A MAC mismatch on an encrypted file is reported as a password error with code
                // 280; on an unencrypted file it is reported as a structural failure with code
                // 271.
                if (by.Equals("aes256-cbc")) {
                    // If this happens the password is probably incorrect.
                    throw new PdfException(280, CertificateBuilder.KeyPasswordError);
                }
                else {
                    throw new PdfException(271, "Cannot open certificate store: Failed to verify PPK MAC.");
                }
            }

            // All done with the data, just need to read the key values.
            TlsBuffer sv = new TlsBuffer(@is);
            // The public blob begins with the algorithm name and then the public fields; the
            // private reader sv holds only the private fields, in the order the branches below
            // read them.
            TlsBuffer @add = new TlsBuffer(on);
            string alr = "";
            try {
                // Only a failure to read the leading name is wrapped here; a name that reads but
                // is unknown falls through to the last branch.
                alr = @add.ReadString();
            }
            catch (PdfException amn) {
                string amg = "Cannot open certificate store: Unknown key structure. Please verify that the PEM data is correctly encoded.";
                throw new PdfException(amn, 271, amg);
            }

            // RSA takes e and n from the public blob and d, p, q and the inverse of q from the
            // private blob; DP and DQ are not set by this path.
            if (StringUtil.EqualsText(alr, RsaAlgorithmName)) {
                // Read the public key params
                a.KeyType = 1; // isRSA = true;
                try {
                    a.RsaParameters.Exponent = @add.ReadBlob();
                    a.RsaParameters.Modulus = @add.ReadBlob();
                    // A read failure in the private blob after a MAC match is still reported as a
                    // password error.
                    a.RsaParameters.D = sv.ReadBlob();
                    a.RsaParameters.P = sv.ReadBlob();
                    a.RsaParameters.Q = sv.ReadBlob();
                    a.RsaParameters.InverseQ = sv.ReadBlob();
                }
                catch (Exception ) {
                    throw new PdfException(280, CertificateBuilder.KeyPasswordError);
                }
            }
            else if (StringUtil.EqualsText(alr, DssAlgorithmName)) {
                // Read the public key params
                a.KeyType = 2; // isDSA = true;
                // DSA takes p, q, g and y from the public blob and only x from the private blob.
                try {
                    a.DsaParameters.P = @add.ReadBlob();
                    a.DsaParameters.Q = @add.ReadBlob();
                    a.DsaParameters.G = @add.ReadBlob();
                    a.DsaParameters.Y = @add.ReadBlob();
                    a.DsaParameters.X = sv.ReadBlob();
                }
                catch (Exception ) {
                    throw new PdfException(280, CertificateBuilder.KeyPasswordError);
                }
            }
            else if ( StringUtil.EqualsText(alr,Ed25519KeyType) ||  StringUtil.EqualsText(alr,Ed448KeyType) ) {
                // Both Edwards names share KeyType 4; the blobs are read before any field is set,
                // so a read failure leaves EdParameters untouched.
                a.KeyType = 4; // isED25519/448 = true;
                byte[] amh, ami;
                try {
                    amh = sv.ReadBlob();
                    ami = @add.ReadBlob();
                }
                catch (Exception ) {
                    throw new PdfException(280, CertificateBuilder.KeyPasswordError);
                }
                // CurveId 3 is used for the Ed25519 name and 4 for the Ed448 name.
                a.EdParameters.CurveId = (StringUtil.EqualsText(alr,Ed25519KeyType)) ? 3 : 4;
                a.EdParameters.PublicKey = ami;
                a.EdParameters.PrivateKey = amh;
            }
            else if (StringUtil.EqualsText(alr,EcdsaP256KeyType) ||  StringUtil.EqualsText(alr,EcdsaP384KeyType) ||  StringUtil.EqualsText(alr,EcdsaP521KeyType)) {
                // Read the public key params
                a.KeyType = 3; // isEC = true;
                try {
                    // For EC the public blob repeats the curve name, which GetCurveIdByName maps
                    // to the curve id, followed by the public point.
                    a.EcParameters.CurveId = EcKeyData.GetCurveIdByName(@add.ReadString()); // curve
                    a.EcParameters.SetPublicKey(@add.ReadBlob());
                    a.EcParameters.PrivateKey = sv.ReadBlob(); // secret multiplier
                }
                catch (Exception ) {
                    throw new PdfException(280, CertificateBuilder.KeyPasswordError);
                }
            }
            else {
                // Reached for any algorithm name outside the RSA, DSS, Ed25519, Ed448 and the
                // three ECDSA key-type names.
                throw new PdfException(271, "Cannot open certificate store: Unrecognized SSH public key algorithm.");
            }
        } // end import from PPK
        
        /// <summary>
        /// Reads the next line at position b and splits it into name and value in c, returning the
        /// position after that line. For example "Encryption: aes256-cbc" gives c[0] = "Encryption"
        /// and c[1] = "aes256-cbc".
        /// </summary>
        private static int ReadPpkHeader(string a, int b, string[] c) {
            // Both slots are cleared first so a line without a colon leaves empty strings rather
            // than the previous header's values.
            c[0] = "";
            c[1] = "";
            string[] d = new string[1] { "" };
            b = ReadLine(a, b, d);
            d[0] = d[0].Trim();
            int e = d[0].IndexOf(":", StringComparison.Ordinal);
            // With no colon the empty name never matches an expected header, so the caller throws
            // its "unknown" error.
            if (e < 0) {
                return b;
            }

            // The split happens at the first colon only, so a value that itself contains colons is
            // kept whole; both parts are trimmed.
            c[0] = StringUtil.Substring(d[0], 0, e).Trim();
            c[1] = StringUtil.SubstringFrom(d[0], e + 1).Trim();
            return b;
        }

        /// <summary>
        /// Reads c lines from position b, trims each and joins them without separators into d[0],
        /// returning the position after the last line read.
        /// </summary>
        private static int ReadPpkBase64Lines(string a, int b, int c, string[] d) {
            d[0] = "";
            string[] e = new string[1] { "" };
            for (int o = 0; o < c; o++) {
                b = ReadLine(a, b, e);
                e[0] = e[0].Trim();
                d[0] += e[0];
            }

            return b;
        }

        /// <summary>
        /// Ordinal, case-sensitive equality; "encryption" would not match "Encryption".
        /// </summary>
        private static bool MatchesHeader(string a, string b) {
            return a.Equals(b);
        }


        // *********************************************************************
        public static void LoadJsonWebKey(KeyStoreEntry a, string b)
        {
            // Very basic JWK support.  Read only.
            JsonReader o = new JsonReader(null, new object());
            // The reader is set to build a DOM in relaxed mode before parsing, so the paths below
            // can be queried after Parse.
            o.SetInputFormat(1);
            o.SetBuildDom(true);
            o.SetRelaxed(true);
            o.Parse(b);

            // The "kty" member is looked up before the loop so that KeyType is known no matter
            // where "kty" appears among the members.
            if (o.HasPath("/json/kty"))
            {
                // common options are RSA, OKP, EC
                string b2 = o.GetValue();
                // RSA maps to 1, EC to 3 and OKP to 4; any other kty, or a missing one, throws
                // code 271.
                if (b2.Equals("RSA"))
                {
                    a.KeyType = 1;
                }
                else if (b2.Equals("EC"))
                {
                    a.KeyType = 3;
                }
                else if (b2.Equals("OKP"))
                {
                    a.KeyType = 4;
                }
                else
                {
                    throw new PdfException(271,"Unsupported 'kty'.");
                }

            }
            else
            {
                throw new PdfException(271, "No 'kty' found.");
            }

            // Now, get the values...
            o.SetPath("/json/");
            // Walks every top-level member; each member's path is set before its value is read.
            Utilities.ByteArrayList c = o.GetChildren();
            for (int i = 0; i < c.Count; i++)
            {
                // Every member, known or not, is also stored in Properties under "JWK_" + the
                // reader's level + "_" + name, which the x5c, nbf and exp steps below rely on.
                string name = ((JsonElement)c[i]).GetName();
                o.SetPath("/json/" + name);
                string val = o.GetValue();
                // Only the branch matching KeyType acts on a member, so fields of another key type
                // are kept only as properties.
                if (a.KeyType == 3)
                {
                    if ("crv".Equals(name))
                    {
                        if ("P-256".Equals(val))
                        {
                            // P-256, P-384 and P-521 map to curve ids 0, 1 and 2; the other names
                            // map to the named curve constants, and an unknown crv throws.
                            a.EcParameters.CurveId = 0;
                        } else if ("P-384".Equals(val)) { 
                            a.EcParameters.CurveId = 1;
                        }  else if ("P-521".Equals(val)) { 
                            a.EcParameters.CurveId = 2;
                        }  else if ("secp256k1".Equals(val)) {
                            a.EcParameters.CurveId = Secp256k1CurveId;
                        } else if ("BP-256".Equals(val)) { 
                            a.EcParameters.CurveId = BrainpoolP256CurveId;
                        }  else if ("BP-384".Equals(val)) { 
                            a.EcParameters.CurveId = BrainpoolP384CurveId;
                        }  else if ("BP-512".Equals(val)) {
                            a.EcParameters.CurveId = BrainpoolP512CurveId;
                        } else {
                            throw new PdfException(271,"Unsupported 'crv' value.");
                        }
                    }
                    else if ("x".Equals(name))
                    {
                        // Coordinates and the private scalar are base64url text and are decoded to
                        // raw bytes.
                        a.EcParameters.X = StringUtil.Base64UrlDecode(val);
                    }
                    else if ("y".Equals(name))
                    {
                        a.EcParameters.Y = StringUtil.Base64UrlDecode(val);
                    }
                    else if ("d".Equals(name))
                    {
                        a.EcParameters.PrivateKey = StringUtil.Base64UrlDecode(val);
                    }
                }

                if (a.KeyType == 1)
                {
                    // For RSA every member value, not only the key fields, is base64url-decoded
                    // before its name is checked.
                    byte[] val2 = StringUtil.Base64UrlDecode(val);
                    if ("n".Equals(name))
                    {
                        a.RsaParameters.Modulus = val2;
                    }
                    else if ("e".Equals(name))
                    {
                        a.RsaParameters.Exponent = val2;
                    }
                    else if ("d".Equals(name)) {
                        a.RsaParameters.D = val2;
                    }
                    else if ("p".Equals(name)) {
                        a.RsaParameters.P = val2;
                    }
                    else if ("q".Equals(name)) {
                        a.RsaParameters.Q = val2;
                    }
                    else if ("dp".Equals(name)) {
                        a.RsaParameters.DP = val2;
                    }
                    else if ("dq".Equals(name)) {
                        a.RsaParameters.DQ = val2;
                    }
                    else if ("qi".Equals(name)) {
                        a.RsaParameters.InverseQ = val2;
                    }
                }

                if (a.KeyType == 4)
                {
                    if ("crv".Equals(name))
                    {
                        if ("Ed25519".Equals(val))
                        {
                            // Ed25519, Ed448, X25519 and X448 map to curve ids 3, 4, 5 and 6.
                            a.EdParameters.CurveId = 3;
                        }
                        else if ("Ed448".Equals(val))
                        {
                            a.EdParameters.CurveId = 4;
                        }
                        else if ("X25519".Equals(val))
                        {
                            a.EdParameters.CurveId = 5;
                        }
                        else if ("X448".Equals(val))
                        {
                            a.EdParameters.CurveId = 6;
                        }
                        else
                        {
                            throw new PdfException(271,"Unsupported 'crv' value.");
                        }

                    }
                    else if ("x".Equals(name)) {
                        a.EdParameters.PublicKey = StringUtil.Base64UrlDecode(val);
                    }
                    else if ("d".Equals(name)) {
                        a.EdParameters.PrivateKey = StringUtil.Base64UrlDecode(val);
                    }
                }

                // all values, including other attributes, will be saved as key/value pairs inside KeyAttributes.
                CoreUtilities.SyncSet(a.Properties, "JWK_" + o.GetLevel().ToString() + "_" + name, val);

            }

            // Make sure RSA modulus and public exponent are good
            if (a.KeyType == 1)
            {
                // A public RSA key needs at least the modulus and the exponent; the private fields
                // are optional.
                if (a.RsaParameters.Modulus == null || a.RsaParameters.Exponent == null)
                {
                    throw new PdfException(271,"RSA's 'n' and/or 'e' header is missing.");
                }
            }

            // Make sure ECDSA X and Y are good
            if (a.KeyType == 3)
            {
                // An EC key needs both coordinates; "d" is optional, so a public-only key passes.
                if (a.EcParameters.X == null || a.EcParameters.Y == null)
                {
                    throw new PdfException(271,"ECDSA's 'x' and/or 'y' header is missing.");
                }
            }

            // Perform additional specific formatting, when required.
            if (CoreUtilities.SyncContains(a.Properties, "JWK_" + 1.ToString() + "_x5c"))
            {
                // we should process the cert chain into the standard attributes.
                var map = new char[] { '[', ']', '"', '\r', '\n' };
                // The x5c value is read from the level 1 property and the characters [ ] " CR and
                // LF are removed before splitting on commas. For example ["AAA","BBB"] becomes
                // AAA,BBB and then the two items AAA and BBB.
                string[] chain = StringUtil.Split(StringUtil.RemoveChars((string) CoreUtilities.SyncGet(a.Properties, "JWK_" + 1.ToString() + "_x5c"), map), ",", true);
                int d;
                for (d = 0; d < chain.Length; d++)
                {
                    // Each item has any spaces or quotes removed and is wrapped in certificate PEM
                    // armor so Certificate2 can read it.
                    chain[d] = "-----BEGIN CERTIFICATE-----\r\n" + StringUtil.RemoveChars(chain[d], new char[] {' ', '"'}) + "\r\n-----END CERTIFICATE-----";
                }

                // save
                CoreUtilities.SyncSet(a.Properties, "JWK-CertChain", chain);

                // save validity
                Certificate2 certificate = new Certificate2(7, chain[0], "", "*");
                // The validity dates come from the first certificate in the chain; a later nbf or
                // exp property replaces them.
                CoreUtilities.SyncSet(a.Properties, "JWK-NotBefore", certificate.GetValidFrom());
                CoreUtilities.SyncSet(a.Properties, "JWK-NotAfter", certificate.GetValidTo());
            }

            // convert nbf/exp to properties
            if (CoreUtilities.SyncContains(a.Properties, "JWK_" + 3.ToString() + "_nbf"))
            {
                // nbf and exp are read from the level 3 properties and taken as seconds,
                // multiplied by 1000 before building an Asn1Time; a value of 60 becomes 60000.
                string a3 = (string) CoreUtilities.SyncGet(a.Properties, "JWK_" + 3.ToString() + "_nbf");
                CoreUtilities.SyncSet(a.Properties, "JWK-NotBefore", new Asn1Time(StringUtil.ParseLong(a3) * 1000L).FormatOffset("dd-MMM-yyyy HH:mm:ss"));
            }

            if (CoreUtilities.SyncContains(a.Properties, "JWK_" + 3.ToString() + "_exp"))
            {
                string a4 = (string) CoreUtilities.SyncGet(a.Properties, "JWK_" + 3.ToString() + "_exp");
                CoreUtilities.SyncSet(a.Properties, "JWK-NotAfter", new Asn1Time(StringUtil.ParseLong(a4) * 1000L).FormatOffset("dd-MMM-yyyy HH:mm:ss"));
            }

        } // end import from JSON

        /// <summary>
        /// Text containing "PRIVATE KEY" is parsed by ParsePpkFromText, any other text by
        /// ParseOpenSshFromData; LoadKeyFromParts then copies the parsed key into the entry.
        /// </summary>
        public static void LoadPemKey(KeyStoreEntry a, string b)
        {
            AsymmetricKeyBase brp0;
            if (b.Contains("PRIVATE KEY"))
            {
                brp0 = CertificateBuilder.ParsePpkFromText(b);
            }
            else
            {
                brp0 = CertificateBuilder.ParseOpenSshFromData(b);
            }

            CertificateBuilder.LoadKeyFromParts(a, brp0);
        }

        /// <summary>
        /// Parameters: c runs the input through EnsureLeadingZeroByte, d marks an encrypted PKCS#8
        /// wrapper that is unwrapped with password e before the inner key is parsed.
        /// </summary>
        public static void LoadPkcs8PrivateKey(KeyStoreEntry a, byte[] b, bool c, bool d, string e)
        {
            DerStream o = null;
            try
            {
                if (c)
                {
                    b = EnsureLeadingZeroByte(b);
                }
                if (d)
                {
                    // Format is OID then octet stream then encryption stuff.
                    o = new DerStream(b);
                    // The outer sequence holds the algorithm identifier at index 0 and the
                    // encrypted octets at index 1; b is replaced by those octets.
                    b = o.GetSubReaderAt(0).ReadBytesAt(1);
                    // The first OID inside the algorithm identifier selects PBES2 or one of the
                    // older PBES1 schemes.
                    string oidPrivateKeyEncryption = o.GetSubReaderAt(0).GetSubReaderAt(0).ReadOidString();
                    DerStream algParams;
                    string algoIdentifier = "";
                    byte[] algParams_saltOctetString = null;
                    byte[] algParams_encryptionIV = null;
                    int algParams_iterationCount = 0;
                    string mac = "";

                    if (oidPrivateKeyEncryption.Equals("1.2.840.113549.1.5.13"))
                    {
                        // PBES2
                        string oidPBES2 = o.GetSubReaderAt(0).GetSubReaderAt(0).GetSubReaderAt(1).GetSubReaderAt(0).ReadOidString(); //oidPBES2 = 1.2.840.113549.1.5.12;
                        // PBES2 nests a key derivation part at index 0 and an encryption scheme at
                        // index 1; the derivation parameters hold salt and iteration count in that
                        // order.
                        algParams = o.GetSubReaderAt(0).GetSubReaderAt(0).GetSubReaderAt(1).GetSubReaderAt(0).GetSubReaderAt(1);
                        algParams_saltOctetString = algParams.ReadBytes();
                        algParams_iterationCount = algParams.ReadInteger(); // call this the iteration count
                        // HMAC-SHA1 is the default PRF; it is switched to HMAC-SHA256 only if a
                        // third parameter is present and has the matching OID.
                        mac = "hmacsha1";
                        try
                        {
                            // An absent or unreadable third element throws inside the reader and
                            // is caught, keeping the SHA-1 default.
                            if (algParams.GetSubReaderAt(2).ReadOidString().Equals("1.2.840.113549.2.9")) // PBES2-HMAC-SHA-256)
                                mac = "hmacsha256";
                        }
                        catch (Exception)
                        {
                            // no / unknown suffix, use default
                        }

                        // The encryption scheme holds the cipher OID followed by the IV octets.
                        DerStream encryptionScheme = o.GetSubReaderAt(0).GetSubReaderAt(0).GetSubReaderAt(1).GetSubReaderAt(1);
                        algoIdentifier = encryptionScheme.ReadOidString();
                        algParams_encryptionIV = encryptionScheme.ReadBytes();

                        // allowed values.
                        if (!oidPBES2.Equals("1.2.840.113549.1.5.12") || !oidPrivateKeyEncryption.Equals("1.2.840.113549.1.5.13"))
                            throw new PdfException(271, "Failed to decode PKCS8 private key: Unsupported PBKDF or PBES2 algorithm.");

                        // Only the three listed cipher OIDs are mapped to names that
                        // EncryptWithPassword takes; any other OID throws with the OID in the
                        // message.
                        if (algoIdentifier.Equals("1.2.840.113549.3.7"))
                        {
                            // 1.2.840.113549.3.7
                            algoIdentifier = "DES-EDE3-CBC";
                        }
                        else if (algoIdentifier.Equals("2.16.840.1.101.3.4.1.2"))
                        {
                            // 2.16.840.1.101.3.4.1.2
                            algoIdentifier = "AES-128-CBC";
                        }
                        else if (algoIdentifier.Equals("2.16.840.1.101.3.4.1.42"))
                        {
                            // 2.16.840.1.101.3.4.1.42
                            algoIdentifier = "AES-256-CBC";
                        }
                        else
                        {
                            throw new PdfException(271, "Failed to decode PKCS8 private key: Unsupported encryption algorithm. (OID: " + algoIdentifier + ")");
                        }
                    }
                    else
                    {
                        // PBES1 parameters sit directly under the algorithm identifier as salt and
                        // iteration count; there is no IV field, so the IV passed on stays null.
                        algParams = o.GetSubReaderAt(0).GetSubReaderAt(0).GetSubReaderAt(1);
                        algParams_saltOctetString = algParams.ReadBytes();
                        algParams_iterationCount = algParams.ReadInteger();

                        // Each PBES1 OID fixes both the cipher (DES-CBC or RC2-CBC) and the digest
                        // (MD2, MD5 or SHA1) used to derive the key.
                        if (oidPrivateKeyEncryption.Equals("1.2.840.113549.1.5.1"))
                        {
                            // 1.2.840.113549.1.5.1
                            // PBE-MD2-DES
                            algoIdentifier = "DES-CBC";
                            mac = "MD2";
                        }
                        else if (oidPrivateKeyEncryption.Equals("1.2.840.113549.1.5.4"))
                        {
                            // 1.2.840.113549.1.5.4
                            // PBE-MD2-RC2-64
                            algoIdentifier = "RC2-CBC";
                            mac = "MD2";
                        }
                        else if (oidPrivateKeyEncryption.Equals("1.2.840.113549.1.5.3"))
                        {
                            // 1.2.840.113549.1.5.3
                            // PBE-MD5-DES
                            algoIdentifier = "DES-CBC";
                            mac = "MD5";
                        }
                        else if (oidPrivateKeyEncryption.Equals("1.2.840.113549.1.5.6"))
                        {
                            // 1.2.840.113549.1.5.6
                            // PBE-MD5-RC2-64
                            algoIdentifier = "RC2-CBC";
                            mac = "MD5";
                        }
                        else if (oidPrivateKeyEncryption.Equals("1.2.840.113549.1.5.10"))
                        {
                            // 1.2.840.113549.1.5.10
                            // PBE-SHA1-DES
                            algoIdentifier = "DES-CBC";
                            mac = "SHA1";
                        }
                        else if (oidPrivateKeyEncryption.Equals("1.2.840.113549.1.5.11"))
                        {
                            // 1.2.840.113549.1.5.11
                            // PBE-SHA1-RC2-64
                            algoIdentifier = "RC2-CBC";
                            mac = "SHA1";
                        }
                        else
                        {
                            throw new PdfException(271, "Failed to decode PKCS8 private key: Unsupported pbesType oid: " + oidPrivateKeyEncryption + ".");
                        }
                    }

                    // The call is made with the flag false, and its output replaces b as the plain
                    // PKCS#8 bytes that the inner parsing reads.
                    b = EncryptWithPassword(b, e, algoIdentifier, algParams_saltOctetString, false, mac, algParams_iterationCount, algParams_encryptionIV);
                }

                // Now we're ready for 2nd level ASN structure.
                int algorithmType = MapOidToKeyType(ReadAlgorithmOid(b));

                //now we know what the type, read the key data.
                ImportKeyBytes(a, algorithmType, b);
            }
            catch (Exception ex2)
            {
                // Every failure in this method, including PdfExceptions thrown above, is rewrapped
                // with code 271 and the prefix "Failed to decode PKCS8 private key:".
                throw new PdfException(271, "Failed to decode PKCS8 private key: " + PdfException.GetMessage(ex2));
            }
        }

        /// <summary>
        /// Parses a length-prefixed blob: magic number, version, key format text, cipher id and the
        /// encrypted key, which is decrypted with password b2 and then read as multi-precision
        /// integers.
        /// </summary>
        public static void LoadSsh2EncryptedKey(KeyStoreEntry a, byte[] b, string b2)
        {
            b = EnsureLeadingZeroByte(b);

            // File begins with format identifier:
            TlsBuffer otn = new TlsBuffer(b);
            // The first 32-bit value must equal the fixed magic number; any other value is
            // rejected as an invalid header.
            if ((long)otn.ReadInt32() != 1064303083L)
            {
                throw new PdfException(271, "Cannot open certificate store: Invalid header in \"SSH2 ENCRYPTED PRIVATE\" data.");
            }

            otn.ReadInt32(); // file format version
            string sKeyFormat = otn.ReadString();
            string s_CipherID = otn.ReadString();
            byte[] cryptograph = otn.ReadBlob();
            // The encrypted blob is passed to EncryptPrivateKey with the cipher id, a null value
            // and the flag true, and the result replaces it before any key field is read.
            cryptograph = EncryptPrivateKey(cryptograph, b2, s_CipherID, null, true);

            // The format text is lower-cased with the invariant culture so the prefix checks below
            // match regardless of case.
            sKeyFormat = sKeyFormat.ToLower(CultureInfo.InvariantCulture);
            TlsBuffer otk = new TlsBuffer(cryptograph);
            if (sKeyFormat.StartsWith("if-modn{sign{rsa", StringComparison.Ordinal))
            {
                try
                {
                    a.KeyType = 1;

                    // A leading 32-bit value is skipped, then RSA values are read in the order e,
                    // d, n, inverse of q, q, p, which differs from the field order used by the SSH
                    // and PPK paths.
                    otk.ReadInt32();
                    a.RsaParameters.Exponent = otk.ReadMpint();
                    a.RsaParameters.D = otk.ReadMpint();
                    a.RsaParameters.Modulus = otk.ReadMpint();
                    a.RsaParameters.InverseQ = otk.ReadMpint();
                    a.RsaParameters.Q = otk.ReadMpint();
                    a.RsaParameters.P = otk.ReadMpint();

                    // The CRT values not present in the blob are computed from the ones just read.
                    ComputeCrtParameters(a);
                }
                catch (Exception )
                {
                    // A wrong password yields garbage plaintext that fails to parse, so any read
                    // error here is reported as an incorrect password with code 280.
                    string err = "Error decoding key: Password was incorrect.";
                    throw new PdfException(280, err);
                }

            }
            else if (sKeyFormat.StartsWith("dl-modp{sign{dsa", StringComparison.Ordinal))
            {
                try
                {
                    a.KeyType = 2;

                    otk.ReadInt32();  // skip magic number
                    otk.ReadInt32();  // skip magic number

                    // DSA values come in the order p, g, q, y, x, with g before q.
                    a.DsaParameters.P = otk.ReadMpint();
                    a.DsaParameters.G = otk.ReadMpint();
                    a.DsaParameters.Q = otk.ReadMpint();
                    a.DsaParameters.Y = otk.ReadMpint();
                    a.DsaParameters.X = otk.ReadMpint();
                }
                catch (Exception )
                {
                    string err = "Error decoding key: Password was incorrect.";
                    throw new PdfException(280, err);
                }

            }
            else if (sKeyFormat.StartsWith("ec-modp", StringComparison.Ordinal))
            {
                try
                {
                    a.KeyType = 3;

                    otk.ReadInt32();  // skip magic number
                    otk.ReadInt32();  // skip magic number

                    // The EC blob names the curve as text, which is mapped to the curve id before
                    // the key length can be known.
                    a.EcParameters.CurveId = EcKeyData.GetCurveIdByName(otk.ReadString());  
                    // The secret scalar is padded to the curve's key length, since an mpint can be
                    // shorter than the full key size.
                    a.EcParameters.PrivateKey = EccCurveParams.PadToLength(otk.ReadMpint(), a.EcParameters.GetKeyLength()); // secret multiplier
                    // This format carries no public point, so it is computed from the secret
                    // scalar after the curve id and private key are set.
                    a.EcParameters.ComputePublicKey(); // compute public key point values from secret multiplier.
                }
                catch (Exception )
                {
                    string err = "Error decoding key: Password was incorrect.";
                    throw new PdfException(280, err);
                }
            }
            else
            {
                throw new PdfException(280, "Unsupported key type.");
            }
        }

        /// <summary>
        /// Parses a single "type base64 comment" line: checks the type prefix, stores any comment
        /// in Properties, and passes the middle field to LoadSshPublicKeyBlob.
        /// </summary>
        public static void LoadSshPublicKeyLine(KeyStoreEntry a, string b)
        {
            // Key is base64 encoded and contains newline. Decode it.
            b = b.Trim();
            int c;
            int d;
            // Each accepted type must be followed by a space, so a bare type with no key data is
            // rejected here.
            if (!b.StartsWith(RsaAlgorithmName + " ", StringComparison.Ordinal) && 
                !b.StartsWith("ssh-dsa ", StringComparison.Ordinal) && 
                !b.StartsWith("ssh-dss ", StringComparison.Ordinal) && 
                !b.StartsWith(Ed25519KeyType + " ", StringComparison.Ordinal) && 
                !b.StartsWith(Ed448KeyType + " ", StringComparison.Ordinal) && 
                !b.StartsWith(EcdsaP256KeyType + " ", StringComparison.Ordinal) && 
                !b.StartsWith(EcdsaP384KeyType + " ", StringComparison.Ordinal) && 
                !b.StartsWith(EcdsaP521KeyType + " ", StringComparison.Ordinal)) {
                string err = "Cannot open certificate store: Unrecognized SSH public key algorithm.";
                throw new PdfException(271, err);
            }

            // For "ssh-ed25519 AAAA mykey", the first space gives d just after the type, the
            // second space gives c, the comment is "mykey" and the key text is "AAAA".
            c = b.IndexOf(' ');
            d = c + 1;
            c = b.IndexOf(' ', d);
            // A comment is stored only when the text after the second space is not blank after
            // trimming.
            if (c > 0 && StringUtil.Substring(b, c + 1, b.Length).Trim().Length > 0) {
                CoreUtilities.SyncSet(a.Properties, "Comment", StringUtil.Substring(b, c + 1, b.Length).Trim());
            }

            // Without a second space the key text runs from d to the end of the line.
            b = StringUtil.Substring(b, d, (c > 0 ? c : b.Length));
            LoadSshPublicKeyBlob(a, StringUtil.ToBytes(b));
        }

        /// <summary>
        /// Reads an SSH wire-format public key blob, starting with its algorithm name, and sets
        /// only the public fields for that algorithm.
        /// </summary>
        public static void LoadSshPublicKeyBlob(KeyStoreEntry a, byte[] b)
        {
            // Can be used for private or public key, but always public string.
            b = EnsureLeadingZeroByte(b);
            TlsBuffer o = new TlsBuffer(b);
            string algType = "";

            try {
                algType = o.ReadString();
            }
            catch (PdfException ex) {
                string text = "Cannot open certificate store: Unknown key structure. Please verify that the PEM data is correctly encoded.";
                throw new PdfException(ex, 271, text);
            }

            // RSA public blobs carry e before n.
            if ( StringUtil.EqualsText(algType,  RsaAlgorithmName) ) {
                try
                {
                    // Public key params
                    a.KeyType = 1; // isRSA = true;
                    a.RsaParameters.Exponent = o.ReadBlob();
                    a.RsaParameters.Modulus = o.ReadBlob();
                }
                catch (Exception )
                {
                    // Read failures inside the RSA, DSS and ECDSA branches are reported with the
                    // password error text and code 280.
                    throw new PdfException(280, "Error decoding key: Password was incorrect.");
                }
            }
            else if ( StringUtil.EqualsText(algType,  DssAlgorithmName) ) {
                // Read the public key params
                try {
                    a.KeyType = 2; // isDSA = true;
                    a.DsaParameters.P = o.ReadBlob();
                    a.DsaParameters.Q = o.ReadBlob();
                    a.DsaParameters.G = o.ReadBlob();
                    a.DsaParameters.Y = o.ReadBlob();
                }
                catch (Exception ) {
                    throw new PdfException(280, "Error decoding key: Password was incorrect.");
                }
            }
            else if (algType.StartsWith("ecdsa-sha2-", StringComparison.Ordinal)) {
                // Read the public key params
                try {
                    a.KeyType = 3; // isEC = true;
                    // ECDSA blobs repeat the curve name before the point, and any "ecdsa-sha2-"
                    // name prefix is accepted at this step.
                    a.EcParameters.CurveId = EcKeyData.GetCurveIdByName(o.ReadString()); // curve
                    a.EcParameters.SetPublicKey(o.ReadBlob());
                }
                catch (Exception ) {
                    throw new PdfException(280, "Error decoding key: Password was incorrect.");
                }
            }
            else if (StringUtil.EqualsText(algType, "ssh-ed25519") || StringUtil.EqualsText(algType, "ssh-ed448")) {
                // Read the public key params
                a.KeyType = 4; // isEdCurve = true;
                // The Edwards branch has no try block, so a read failure surfaces as whatever the
                // buffer throws; PrivateKey is set to null because the blob holds only a public
                // key.
                a.EdParameters.CurveId = (StringUtil.EqualsText(algType, Ed25519KeyType)) ? 3 : 4;
                a.EdParameters.PublicKey = o.ReadBlob();
                a.EdParameters.PrivateKey = null;
            }
            else {
                throw new PdfException(271, "Cannot open certificate store: Unrecognized SSH public key algorithm.");
            }
        }

        /// <summary>
        /// Parses an OpenSSH private key: magic, cipher and KDF headers, a public key that is
        /// skipped, then the private section, which is decrypted when the KDF is bcrypt and read
        /// for the key fields.
        /// </summary>
        public static void LoadOpenSshPrivateKey(KeyStoreEntry a, byte[] b, string b2)
        {
            try
            {
                // args holds the KDF salt, value receives the 32-byte AES key, array receives the
                // IV (sized by BrainpoolP384CurveId) and num holds the round count; they keep
                // their initial values when the KDF is "none".
                byte[] args = new byte[0];
                byte[] value = new byte[32];
                byte[] array = new byte[BrainpoolP384CurveId];
                int num = 0;

                TlsBuffer omx = new TlsBuffer(b);

                // The header is a zero-terminated string that must match OpenSshKeyMagic.
                if (!StringUtil.EqualsText(omx.ReadCString(), OpenSshKeyMagic))
                {
                    throw new PdfException("Error decoding MAGIC.");
                }

                // The cipher name is lower-cased so the "aes", "-cbc" and "-ctr" checks below are
                // case-insensitive.
                string sCipherID = omx.ReadString().ToLower(CultureInfo.InvariantCulture);
                string text = omx.ReadString();
                // With KDF "none" the options field is read as one string and ignored; otherwise
                // the 32-bit length before the options is skipped and the salt and round count are
                // read.
                if (StringUtil.EqualsText(text, "none"))
                {
                    omx.ReadString();
                }
                else
                {
                    omx.ReadInt32();
                    args = omx.ReadBlob();
                    num = omx.ReadInt32();
                }

                // The key count and the public key length are consumed without being checked.
                omx.ReadInt32(); // iCountPubKeys
                omx.ReadInt32(); // length of the public key

                // The key and IV are derived here, before the private section is reached, and even
                // when the KDF is "none", in which case an empty salt and zero rounds are passed.
                DeriveBcryptKey(b2, text, args, num, value, array);

                string hCipherNameVal = omx.ReadString();

                // The public key fields are read and discarded by type so the reader lands on the
                // private section's length.
                if (StringUtil.EqualsText(hCipherNameVal, RsaAlgorithmName))
                {
                    omx.ReadBlob();
                    omx.ReadBlob();
                }
                else if (StringUtil.EqualsText(hCipherNameVal, DssAlgorithmName))
                {
                    omx.ReadBlob();
                    omx.ReadBlob();
                    omx.ReadBlob();
                    omx.ReadBlob();
                }
                else if (hCipherNameVal.StartsWith("ecdsa-sha2-", StringComparison.Ordinal))
                {
                    omx.ReadString(); // curveName
                    omx.ReadBlob();
                }
                else if (StringUtil.EqualsText(hCipherNameVal, Ed25519KeyType) || StringUtil.EqualsText(hCipherNameVal, Ed448KeyType))
                {
                    omx.ReadBlob();
                }
                // Skip the public key.

                // Private keys past this point.
                int totalPrivateLength = omx.ReadInt32();
                // Only KDF "bcrypt" triggers decryption; the cipher must start with "aes" and use
                // either CBC or CTR mode.
                if (StringUtil.EqualsText(text, "bcrypt"))
                {
                    CryptoEngine cv0 = new CryptoEngine();
                    if (!sCipherID.StartsWith("aes", StringComparison.Ordinal))
                    {
                        throw new PdfException("Unsupported cipher name: " + sCipherID);
                    }

                    CipherMode internalCipherMode;
                    if (sCipherID.IndexOf("-cbc", StringComparison.Ordinal) > 0)
                    {
                        internalCipherMode = CipherMode.CBC;
                    }
                    else if (sCipherID.IndexOf("-ctr", StringComparison.Ordinal) > 0)
                    {
                        // The mode value 6 is cast to CipherMode and used for CTR.
                        internalCipherMode = (CipherMode)6; // CTR
                    }
                    else
                    {
                        throw new PdfException("Unsupported cipher name: " + sCipherID);
                    }

                    // The key and IV come from DeriveBcryptKey, and no padding is used because the
                    // private section length is a whole number of blocks.
                    cv0.InitializeSymmetric("aes", value, array, true, internalCipherMode, PaddingMode.None);
                    // Exactly totalPrivateLength bytes are taken and decrypted as one run.
                    var bytes = cv0.DecryptBlocks(omx.ReadRaw(totalPrivateLength), 0, totalPrivateLength, true);

                    // The decryption has been done
                    omx.Clear();

                    // rebuild a (decrypted) array
                    // means omx is only the private key
                    omx.WriteRaw(bytes, 0, bytes.Length);
                }

                // The two check integers are consumed to reach the key type string; their values
                // are not compared here.
                omx.ReadInt32(); // check value
                omx.ReadInt32(); // check value

                // Now get public/private key blob.
                string KeyFormat = omx.ReadString(); // The key type is in OpenSSH format.

                // OpenSSH stores RSA private values in the order n, e, d, inverse of q, p, q.
                if (StringUtil.EqualsText(KeyFormat, RsaAlgorithmName)) 
                {
                    a.KeyType = 1; // isRSA
                    a.RsaParameters.Modulus = omx.ReadBlob();
                    a.RsaParameters.Exponent = omx.ReadBlob();
                    a.RsaParameters.D = omx.ReadBlob();
                    a.RsaParameters.InverseQ = omx.ReadBlob();
                    a.RsaParameters.P = omx.ReadBlob();
                    a.RsaParameters.Q = omx.ReadBlob();
                    // RSA and DSA return right after their fields, so no comment is read or stored
                    // for them.
                    return;
                }

                if (StringUtil.EqualsText(KeyFormat, DssAlgorithmName)) 
                {
                    a.KeyType = 2; // isDSA
                    a.DsaParameters.P = omx.ReadBlob();
                    a.DsaParameters.Q = omx.ReadBlob();
                    a.DsaParameters.G = omx.ReadBlob();
                    a.DsaParameters.Y = omx.ReadBlob();
                    a.DsaParameters.X = omx.ReadBlob();
                    return;
                }

                // The ECDSA private key stores the curve name, the public point and the private
                // scalar, which is padded to the curve's key length.
                if (KeyFormat.StartsWith("ecdsa-sha2-", StringComparison.Ordinal)) 
                {
                    a.KeyType = 3; // isEC
                    // the ECDSA curve name
                    a.EcParameters.CurveId = EcKeyData.GetCurveIdByName(omx.ReadString());
                    // the public key point
                    a.EcParameters.SetPublicKey(omx.ReadBlob());
                    // the private value d
                    a.EcParameters.PrivateKey = EccCurveParams.PadToLength(omx.ReadBlob(), a.EcParameters.GetKeyLength());
                }
                else if (StringUtil.EqualsText(KeyFormat, Ed25519KeyType)) 
                {
                    // Ed25519
                    byte[] pubKeyBytes = omx.ReadBlob(), large = omx.ReadBlob();
                    string eDcomment = omx.ReadString();
                    // The private blob holds the key followed by the public key, so only its first
                    // half is kept; a 64-byte blob gives a 32-byte private key.
                    byte[] array6 = new byte[large.Length / 2];
                    System.Array.Copy(large, 0, array6, 0, array6.Length);

                    a.KeyType = 4;
                    a.EdParameters.CurveId = 3;
                    a.EdParameters.PrivateKey = array6;
                    a.EdParameters.PublicKey = pubKeyBytes;
                    // The trailing comment is stored under the lower-case "comment" property.
                    CoreUtilities.SyncSet(a.Properties, "comment", eDcomment);
                }
                else if (StringUtil.EqualsText(KeyFormat, Ed448KeyType)) 
                {
                    byte[] pubKeyBytes2 = omx.ReadBlob(), large2 = omx.ReadBlob();
                    string eDcomment2 = omx.ReadString();
                    byte[] array6 = new byte[large2.Length / 2];
                    System.Array.Copy(large2, 0, array6, 0, array6.Length);

                    a.KeyType = 4;
                    a.EdParameters.CurveId = 4;
                    a.EdParameters.PrivateKey = array6;
                    a.EdParameters.PublicKey = pubKeyBytes2;
                    CoreUtilities.SyncSet(a.Properties, "comment", eDcomment2);
                }
            }
            catch (PdfException ex)
            {
                // PdfExceptions are rethrown as they are, while cryptographic and other errors are
                // wrapped with code 271 and an OpenSSH prefix.
                throw ex;
            }
            catch (CryptographicException ex2)
            {
                throw new PdfException(271, "Failed to decode OpenSSH private key: " + PdfException.GetMessage(ex2));
            }
            catch (Exception ex3)
            {
                throw new PdfException(271, "Failed to decode OpenSSH private key: " + PdfException.GetMessage(ex3));
            }
        }

        /// <summary>
        /// Picks the PEM label from the text, decodes the body, sets KeyType and passes the bytes
        /// to ParseLegacyKeyData, with flag set only for the generic "PUBLIC KEY" form.
        /// </summary>
        public static void LoadPemPublicKey(KeyStoreEntry a, string b)
        {
            bool flag = false;

            byte[] aryPem = null;
            // The specific labels are tested first because "RSA PUBLIC KEY" also contains "PUBLIC
            // KEY"; reversing the order would send typed keys down the generic ASN.1 path.
            if (b.Contains("RSA PUBLIC")) {
                aryPem = StringUtil.DecodePem(StringUtil.ToBytes(b), "RSA PUBLIC KEY");
                a.KeyType = 1; // isRSA = true;
            }
            else if (b.Contains("DSA PUBLIC")) {
                aryPem = StringUtil.DecodePem(StringUtil.ToBytes(b), "DSA PUBLIC KEY");
                a.KeyType = 2; // isDSA = true;
            }
            else if (b.Contains("EC PUBLIC")) {
                aryPem = StringUtil.DecodePem(StringUtil.ToBytes(b), "EC PUBLIC KEY");
                a.KeyType = 3; // isEC = true;
            }
            else if (b.Contains("PUBLIC KEY")) {
                // ASN.1 encoded key.
                flag = true;
                aryPem = StringUtil.DecodePem(StringUtil.ToBytes(b), "PUBLIC KEY");

                // For the generic form the key type comes from the algorithm OID at the start of
                // the structure.
                string algOid = ReadLeadingOid(aryPem);

                // The two RSA OIDs map to 1, the DSA OID to 2, the EC OID to 3 and the four
                // Edwards and Montgomery OIDs to 4; anything else throws with the OID in the
                // message.
                if (algOid.Equals("1.2.840.113549.1.1.1") || algOid.Equals("1.2.840.113549.1.1.10"))
                {
                    // Rsa encryption and RsaesOaep
                    a.KeyType = 1;
                }
                else if (algOid.Equals("1.2.840.10040.4.1")) 
                {
                    a.KeyType = 2;
                }
                else if (algOid.Equals("1.2.840.10045.2.1")) 
                {
                    a.KeyType = 3;
                }
                else if (algOid.Equals("1.3.101.112") || algOid.Equals("1.3.101.113") || algOid.Equals("1.3.101.110") || algOid.Equals("1.3.101.111")) 
                {
                    a.KeyType = 4;
                }
                else 
                {
                    throw new PdfException(271,"Unknown algorithm OID: " + algOid);
                }

            }
            else 
            {
                throw new PdfException(271,"Unknown key format.");
            }

            // flag tells the parser whether the data is the generic ASN.1 form or a typed PEM
            // body.
            ParseLegacyKeyData(a, aryPem, flag);
        }

        /// <summary>
        /// Sets the caller's key type, then parses the blob as ASN.1 only if a leading OID can be
        /// read from it.
        /// </summary>
        public static void LoadKeyBlobWithType(KeyStoreEntry a, int b, byte[] c)
        {
            a.KeyType = b; // (RSA = 1, ECC = 3, Ed = 4, etc)

            // A null result from ReadLeadingOid means no leading OID, so the blob is handed over
            // as a non-ASN.1 key.
            bool parseAsAsn1 = ReadLeadingOid(c) != null;
            ParseLegacyKeyData(a, c, parseAsAsn1);
        }
    }

}

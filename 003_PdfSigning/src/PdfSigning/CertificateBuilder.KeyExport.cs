/*
 * Turns a KeyStoreEntry into text or binary key formats (JWK, PKCS#8, PKCS#1, SSH2, OpenSSH and a
 * CryptoAPI-style blob), reads RSA and EC blobs back into an entry, and fills an entry from parsed
 * key objects. Each exporter branches on entry.KeyType and the curve or algorithm code, then
 * writes the values from the entry's RsaParameters, DsaParameters, EcParameters or EdParameters in
 * the order its format needs. Length-prefixed SSH layouts are built in TlsBuffer instances. PEM
 * output goes through StringUtil. The OpenSSH path gets its AES key and IV from DeriveBcryptKey,
 * which must run before the private section is encrypted.
 */
using System;
using System.Security.Cryptography;

namespace PdfSigning {
internal partial class CertificateBuilder {
    /// <summary>
    /// Key type codes compared against entry.KeyType and AsymmetricKeyBase.GetKeyType(); every
    /// exporter branches on these before it touches any parameter set.
    /// </summary>
    private const int KeyTypeRsa = 1;
    private const int KeyTypeDsa = 2;
    private const int KeyTypeEc = 3;
    private const int KeyTypeEdDsa = 4;

    /// <summary>
    /// Curve codes for EcParameters.Curve. Only these three are accepted by the SSH and OpenSSH
    /// exporters, while JWK also accepts the secp256k1 and Brainpool ids.
    /// </summary>
    private const int CurveNistP256 = 0;
    private const int CurveNistP384 = 1;
    private const int CurveNistP521 = 2;

    /// <summary>
    /// Algorithm codes held in EdParameters.Curve for Edwards and Montgomery keys. JWK accepts all
    /// four, but SSH and OpenSSH handle only the Ed25519 and Ed448 codes.
    /// </summary>
    private const int EdAlgorithmEd25519 = 3;
    private const int EdAlgorithmEd448 = 4;
    private const int EdAlgorithmX25519 = 5;
    private const int EdAlgorithmX448 = 6;

    /// <summary>
    /// Type codes carried in "JWK_" property names; ExportJwk uses them to decide whether an extra
    /// property is written as null, as a quoted string or as raw JSON text.
    /// </summary>
    private const int JwkPropertyString = 2;
    private const int JwkPropertyNull = 5;

    /// <summary>
    /// Error codes passed to PdfException so callers can tell an export failure, an unknown curve
    /// or algorithm, an unknown key type and the FIPS refusal apart.
    /// </summary>
    private const int ErrorKeyExportFailed = 271;
    private const int ErrorUnsupportedAlgorithm = 283;
    private const int ErrorUnsupportedKeyAlgorithm = 288;
    private const int ErrorFipsRestricted = 9999;

    /// <summary>
    /// Builds the JSON object by hand: first kty and the key material for the entry's type, then
    /// any extra "JWK_" properties that don't clash with fields already written. Private members
    /// are added only when includePrivate is true. Unknown key types and curves throw PdfException.
    /// </summary>
    public static string ExportJwk(KeyStoreEntry entry, bool includePrivate) {
        TextBuilder json = new TextBuilder();

        json.AppendText("{");

        if (entry.KeyType == KeyTypeRsa) {
            json.AppendText("\"kty\":\"RSA\"");
            // Each RSA integer goes through StripLeadingZero before base64url encoding, and the
            // same is done for every private member below.
            json.AppendText(",\"n\":\"" + StringUtil.Base64UrlEncode(StripLeadingZero(entry.RsaParameters.Modulus)) + "\"");
            json.AppendText(",\"e\":\"" + StringUtil.Base64UrlEncode(StripLeadingZero(entry.RsaParameters.Exponent)) + "\"");

            if (includePrivate) {
                // Replaces the entry's stored RSA parameters with the private export, so the entry
                // keeps them after this call. n and e above were written before this assignment.
                entry.RsaParameters = entry.ExportRsaPrivateParameters();

                json.AppendText(",\"d\":\"" + StringUtil.Base64UrlEncode(StripLeadingZero(entry.RsaParameters.D)) + "\"");
                json.AppendText(",\"p\":\"" + StringUtil.Base64UrlEncode(StripLeadingZero(entry.RsaParameters.P)) + "\"");
                json.AppendText(",\"q\":\"" + StringUtil.Base64UrlEncode(StripLeadingZero(entry.RsaParameters.Q)) + "\"");
                json.AppendText(",\"dp\":\"" + StringUtil.Base64UrlEncode(StripLeadingZero(entry.RsaParameters.DP)) + "\"");
                json.AppendText(",\"dq\":\"" + StringUtil.Base64UrlEncode(StripLeadingZero(entry.RsaParameters.DQ)) + "\"");
                json.AppendText(",\"qi\":\"" + StringUtil.Base64UrlEncode(StripLeadingZero(entry.RsaParameters.InverseQ)) + "\"");
            }
        } else if (entry.KeyType == KeyTypeEc) {
            json.AppendText("\"kty\":\"EC\"");

            // The curve code picks the crv text. Any code not listed throws before a coordinate is
            // written, so the output never has an EC key without crv.
            if (entry.EcParameters.Curve == CurveNistP256) {
                json.AppendText(",\"crv\":\"P-256\"");
            } else if (entry.EcParameters.Curve == CurveNistP384) {
                json.AppendText(",\"crv\":\"P-384\"");
            } else if (entry.EcParameters.Curve == CurveNistP521) {
                json.AppendText(",\"crv\":\"P-521\"");
            } else if (entry.EcParameters.Curve == Secp256k1CurveId) {
                json.AppendText(",\"crv\":\"secp256k1\"");
            } else if (entry.EcParameters.Curve == BrainpoolP256CurveId) {
                json.AppendText(",\"crv\":\"BP-256\"");
            } else if (entry.EcParameters.Curve == BrainpoolP384CurveId) {
                json.AppendText(",\"crv\":\"BP-384\"");
            } else if (entry.EcParameters.Curve == BrainpoolP512CurveId) {
                json.AppendText(",\"crv\":\"BP-512\"");
            } else {
                throw new PdfException(ErrorUnsupportedAlgorithm, "Unsupported algorithm.");
            }

            // Coordinates are left-padded to the curve's field length, so a coordinate that came
            // in one byte short (for example 31 bytes on a 32-byte field) is written at full width
            // again.
            byte[] x = EccCurveParams.PadLeft(entry.EcParameters.PointX, entry.EcParameters.GetFieldLength());
            byte[] y = EccCurveParams.PadLeft(entry.EcParameters.PointY, entry.EcParameters.GetFieldLength());

            json.AppendText(",\"x\":\"" + StringUtil.Base64UrlEncode(x) + "\"");
            json.AppendText(",\"y\":\"" + StringUtil.Base64UrlEncode(y) + "\"");

            // The private scalar is padded the same way, but it is emitted only when
            // includePrivate is set.
            byte[] privateValue = EccCurveParams.PadLeft(entry.EcParameters.PrivateScalar, entry.EcParameters.GetFieldLength());
            if (includePrivate) {
                json.AppendText(",\"d\":\"" + StringUtil.Base64UrlEncode(privateValue) + "\"");
            }
        } else if (entry.KeyType == KeyTypeEdDsa) {
            // Edwards and Montgomery keys use the OKP key type; the raw public and private byte
            // strings are encoded without padding or stripping.
            json.AppendText("\"kty\":\"OKP\"");

            if (entry.EdParameters.Curve == EdAlgorithmEd25519) {
                json.AppendText(",\"crv\":\"Ed25519\"");
            } else if (entry.EdParameters.Curve == EdAlgorithmEd448) {
                json.AppendText(",\"crv\":\"Ed448\"");
            } else if (entry.EdParameters.Curve == EdAlgorithmX25519) {
                json.AppendText(",\"crv\":\"X25519\"");
            } else if (entry.EdParameters.Curve == EdAlgorithmX448) {
                json.AppendText(",\"crv\":\"X448\"");
            } else {
                throw new PdfException(ErrorUnsupportedAlgorithm, "Unsupported algorithm.");
            }

            // For OKP keys the public key goes under x; there is no y member.
            json.AppendText(",\"x\":\"" + StringUtil.Base64UrlEncode(entry.EdParameters.PublicKey) + "\"");

            if (includePrivate) {
                json.AppendText(",\"d\":\"" + StringUtil.Base64UrlEncode(entry.EdParameters.PrivateKey) + "\"");
            }
        } else {
            throw new PdfException(ErrorUnsupportedKeyAlgorithm, "Unsupported key algorithm.");
        }

        // Extra properties are stored under names of the form "JWK_" + type code + separator +
        // JSON name. For example, a key JWK_2_kid yields the member name kid, with the type code
        // parsed from the text that starts at index 4.
        if (entry.Properties != null && CoreUtilities.CountDictionary(entry.Properties) > 0) {
            System.Collections.IEnumerator keys = CoreUtilities.GetDictionaryKeyEnumerator(entry.Properties);
            while (keys.MoveNext()) {
                string name = (string) keys.Current;

                if (name.StartsWith("JWK_", StringComparison.Ordinal)) {
                    // ParseLong reads the type code, and the JSON name starts at index 6, after
                    // the prefix, the code and one separator character.
                    int valueType = (int) StringUtil.ParseLong(StringUtil.SubstringRange(name, 4, 5));
                    name = StringUtil.SubstringFrom(name, 6);

                    // kty has already been written above and is never copied from properties.
                    if (name.Equals("kty")) {
                        continue;
                    }

                    // For RSA, n, e, d and p are dropped because the export writes them itself.
                    if (entry.KeyType == KeyTypeRsa && (name.Equals("n") || name.Equals("e") || name.Equals("d") || name.Equals("p"))) {
                        continue;
                    }

                    // q, dp, dq and qi are dropped for every key type, not only RSA.
                    if (name.Equals("q") || name.Equals("dp") || name.Equals("dq") || name.Equals("qi")) {
                        continue;
                    }

                    if (entry.KeyType == KeyTypeEc && (name.Equals("crv") || name.Equals("x") || name.Equals("y") || name.Equals("d"))) {
                        continue;
                    }

                    if (entry.KeyType == KeyTypeEdDsa && (name.Equals("crv") || name.Equals("x") || name.Equals("d"))) {
                        continue;
                    }

                    // Type 5 writes a JSON null, type 2 writes the stored value inside quotes, and
                    // any other code inserts the stored value as raw JSON text.
                    if (valueType == JwkPropertyNull) {
                        json.AppendFormat(",\"%s\":null", name);
                    } else if (valueType == JwkPropertyString) {
                        json.AppendFormat(",\"%s\":\"%s\"", name, CoreUtilities.SyncGet(entry.Properties, keys.Current));
                    } else {
                        json.AppendFormat(",\"%s\":%s", name, CoreUtilities.SyncGet(entry.Properties, keys.Current));
                    }
                }
            }
        }

        json.AppendText("}");

        return json.GetText();
    }

    /// <summary>
    /// Exports a private key PEM when HasRequiredValues is true and a public key PEM otherwise. The
    /// empty password makes ExportPkcs8Encrypted return its PEM without encrypting it.
    /// </summary>
    public static string ExportPkcs8(KeyStoreEntry entry) {
        if (!entry.HasRequiredValues()) {
            return ExportPkcs8Unencrypted(entry);
        }

        return ExportPkcs8Encrypted(entry, "");
    }

    /// <summary>
    /// Public export for all four key types: RSA and DSA through their subject-public-key PEM
    /// writers, and EC and EdDSA with the public flag set to true.
    /// </summary>
    public static string ExportPkcs8Unencrypted(KeyStoreEntry entry) {
        switch (entry.KeyType) {
        case KeyTypeRsa:
            return RsaToSubjectPublicKeyPem(entry.ExportRsaPublicParameters());
        case KeyTypeDsa:
            return DsaToSubjectPublicKeyPem(entry.ExportDsaPublicParameters());
        case KeyTypeEc:
            return EcKeyToPem(entry.ExportEcPublicParameters(), true);
        case KeyTypeEdDsa:
            return EcKeyDataToPem(entry.ExportEdPublicParameters(), true);
        default:
            throw new PdfException(ErrorUnsupportedKeyAlgorithm, "Cannot export to PKCS8.");
        }
    }

    /// <summary>
    /// Exports the private parameters for the key type into a PEM. With a null or empty password
    /// that PEM is returned as is. Otherwise its PRIVATE KEY body is decoded, passed to
    /// EncryptPkcs8Key and wrapped again as ENCRYPTED PRIVATE KEY.
    /// </summary>
    public static string ExportPkcs8Encrypted(KeyStoreEntry entry, string password) {
        string pem = null;
        switch (entry.KeyType) {
        case KeyTypeRsa:
            pem = RsaToSubjectPublicKeyPem(entry.ExportRsaPrivateParameters());
            break;
        case KeyTypeDsa:
            pem = DsaToSubjectPublicKeyPem(entry.ExportDsaPrivateParameters());
            break;
        case KeyTypeEc:
            pem = EcKeyToPem(entry.ExportEcPrivateParameters(), false);
            break;
        case KeyTypeEdDsa:
            pem = EcKeyDataToPem(entry.ExportEdPrivateParameters(), false);
            break;
        default:
            throw new PdfException(ErrorUnsupportedKeyAlgorithm, "Cannot export to PKCS8.");
        }

        // A null or empty password means no encryption.
        if (StringUtil.IsNullOrEmptyText(password)) {
            return pem;
        }

        // DecodePem removes the PEM armour under the PRIVATE KEY label, so the encryption step
        // works on the raw DER bytes and not on the text.
        byte[] keyData = StringUtil.DecodePem(StringUtil.ToBytes(pem), "PRIVATE KEY");
        return StringUtil.BytesAsText(StringUtil.ToPem(EncryptPkcs8Key(password, keyData), "ENCRYPTED PRIVATE KEY"));
    }

    /// <summary>
    /// Same choice as ExportPkcs8: a public export when the entry lacks the required values, or a
    /// private export with no password.
    /// </summary>
    public static string ExportPkcs1(KeyStoreEntry entry) {
        if (!entry.HasRequiredValues()) {
            return ExportPkcs1Public(entry);
        }

        return ExportPkcs1Encrypted(entry, "");
    }

    /// <summary>
    /// PKCS#1 covers only RSA and DSA here; any other key type throws.
    /// </summary>
    public static string ExportPkcs1Public(KeyStoreEntry entry) {
        if (entry.KeyType == KeyTypeRsa) {
            return RsaToPem(entry.ExportRsaPublicParameters());
        }
        if (entry.KeyType == KeyTypeDsa) {
            return DsaToPem(entry.ExportDsaPublicParameters());
        }

        throw new PdfException(ErrorUnsupportedKeyAlgorithm, "Cannot export to PKCS#1.");
    }

    /// <summary>
    /// For RSA and DSA the private parameters are exported to PEM. A non-empty password has the PEM
    /// body decoded under its label and rewrapped by WrapPemEncrypted with the same label.
    /// </summary>
    public static string ExportPkcs1Encrypted(KeyStoreEntry entry, string password) {
        if (entry.KeyType == KeyTypeRsa) {
            RSAParameters rsaParameters = entry.ExportRsaPrivateParameters();
            if (StringUtil.IsNullOrEmptyText(password)) {
                return RsaToPem(rsaParameters);
            }

            // The label passed to DecodePem and to WrapPemEncrypted must match the one RsaToPem
            // writes, or the body cannot be found.
            return StringUtil.BytesAsText(WrapPemEncrypted(StringUtil.DecodePem(StringUtil.ToBytes(RsaToPem(rsaParameters)), "RSA PRIVATE KEY"), "RSA PRIVATE KEY", password));
        }

        if (entry.KeyType == KeyTypeDsa) {
            DSAParameters dsaParameters = entry.ExportDsaPrivateParameters();
            if (StringUtil.IsNullOrEmptyText(password)) {
                return DsaToPem(dsaParameters);
            }

            return StringUtil.BytesAsText(WrapPemEncrypted(StringUtil.DecodePem(StringUtil.ToBytes(DsaToPem(dsaParameters)), "DSA PRIVATE KEY"), "DSA PRIVATE KEY", password));
        }

        throw new PdfException(ErrorUnsupportedKeyAlgorithm, "Cannot export to PKCS#1.");
    }

    /// <summary>
    /// Builds the SSH wire-format public key blob (an algorithm string followed by length-prefixed
    /// values) and returns it either as an SSH2 PEM block or as a one-line "type base64 comment"
    /// entry. A null comment becomes empty. Unknown key types or curves throw before any output is
    /// built.
    /// </summary>
    public static string ExportSshPublicKey(KeyStoreEntry entry, bool asPem, int lineWidth, string comment) {
        if (comment == null) {
            comment = "";
        }

        TlsBuffer keyBlob = new TlsBuffer();
        if (entry.KeyType == KeyTypeRsa) {
            // The SSH order for RSA is exponent before modulus, which is the reverse of the JWK
            // order above.
            keyBlob.WriteString(RsaAlgorithmName);
            keyBlob.WriteBlob(entry.RsaParameters.Exponent);
            keyBlob.WriteBlob(entry.RsaParameters.Modulus);
        }
        else if (entry.KeyType == KeyTypeDsa) {
            keyBlob.WriteString(DssAlgorithmName);
            keyBlob.WriteBlob(entry.DsaParameters.P);
            keyBlob.WriteBlob(entry.DsaParameters.Q);
            keyBlob.WriteBlob(entry.DsaParameters.G);
            keyBlob.WriteBlob(entry.DsaParameters.Y);
        }
        else if (entry.KeyType == KeyTypeEc) {
            if (entry.EcParameters.GetCurve() == CurveNistP256) {
                keyBlob.WriteString(EcdsaP256KeyType);
            }
            else if (entry.EcParameters.GetCurve() == CurveNistP384) {
                keyBlob.WriteString(EcdsaP384KeyType);
            }
            else if (entry.EcParameters.GetCurve() == CurveNistP521) {
                keyBlob.WriteString(EcdsaP521KeyType);
            }
            else {
                throw new PdfException(ErrorUnsupportedKeyAlgorithm, "Unsupported key algorithm");
            }

            // EC blobs carry the curve name as a second string after the key type string, then the
            // point.
            keyBlob.WriteString(EcKeyData.GetCurveName(entry.EcParameters.GetCurve()));

            EccCurveParams point = new EccCurveParams();
            point.Curve = entry.EcParameters.GetCurve();
            point.PointX = EccCurveParams.PadLeft(entry.EcParameters.PointX, point.GetFieldLength());
            point.PointY = EccCurveParams.PadLeft(entry.EcParameters.PointY, point.GetFieldLength());

            // The point is rebuilt with coordinates padded to the field length and encoded
            // uncompressed (EncodePoint(false)), so both coordinates are present at full width.
            keyBlob.WriteBlob(point.EncodePoint(false));
        } else if (entry.KeyType == KeyTypeEdDsa) {
            if (entry.EdParameters.GetCurve() == EdAlgorithmEd25519) {
                keyBlob.WriteString(Ed25519KeyType);
            }
            else if (entry.EdParameters.GetCurve() == EdAlgorithmEd448) {
                keyBlob.WriteString(Ed448KeyType);
            }
            else {
                throw new PdfException(ErrorUnsupportedKeyAlgorithm, "Invalid EdDSA algorithm.");
            }
            keyBlob.WriteBlob(entry.EdParameters.PublicKey);
        }
        else {
            throw new PdfException(ErrorUnsupportedKeyAlgorithm, "Unsupported key algorithm");
        }

        // The PEM form passes the comment into EncodeSsh2Pem, along with 4 and the line width.
        if (asPem) {
            return StringUtil.BytesAsText(StringUtil.EncodeSsh2Pem(keyBlob.ToByteArray(), "SSH2 PUBLIC KEY", 4, lineWidth, comment));
        } else {
            string line = "";
            if (entry.KeyType == KeyTypeRsa) {
                line = "ssh-rsa ";
            }
            else if (entry.KeyType == KeyTypeDsa) {
                line = "ssh-dss ";
            }
            else if (entry.KeyType == KeyTypeEc) {
                if (entry.EcParameters.GetCurve() == CurveNistP256) {
                    line = "ecdsa-sha2-nistp256 ";
                }
                else if (entry.EcParameters.GetCurve() == CurveNistP384) {
                    line = "ecdsa-sha2-nistp384 ";
                }
                else if (entry.EcParameters.GetCurve() == CurveNistP521) {
                    line = "ecdsa-sha2-nistp521 ";
                }
            } else if (entry.KeyType == KeyTypeEdDsa) {
                if (entry.EdParameters.GetCurve() == EdAlgorithmEd25519) {
                    line = "ssh-ed25519 ";
                }
                else if (entry.EdParameters.GetCurve() == EdAlgorithmEd448) {
                    line = "ssh-ed448 ";
                }
            }
            // The one-line form strips the CRLF breaks that Base64Encode may insert, because the
            // whole key must stay on one line. The type prefixes above match the curves and
            // algorithms accepted earlier, so the prefix is set for every case that gets this far.
            line += StringUtil.ToLatin1Text(StringUtil.Base64Encode(keyBlob.ToByteArray())).Replace("\r\n", "");

            if (comment.Length > 0) {
                line += " " + comment;
            }

            return line;
       }
    }

    /// <summary>
    /// Writes an SSH2 private key container. An inner key blob with a length placeholder is patched
    /// once complete, then placed in an outer container with a magic value, a format string and a
    /// cipher name. The inner blob is 3DES encrypted when the password is non-empty. password must
    /// not be null, since its Length is read. Only RSA, DSA and EC are supported.
    /// </summary>
    public static string ExportSshEncryptedPrivateKey(KeyStoreEntry entry, int lineWidth, string comment, string password) {
        if (comment == null) {
            comment = "";
        }

        TlsBuffer keyBlob = new TlsBuffer();
        // Placeholder for the blob length; it is overwritten at offset 0 once all values are
        // written.
        keyBlob.WriteInt32(0);
        if (entry.KeyType == KeyTypeRsa) {
            // Each RSA value is preceded by its size in bits, taken as 8 times its byte length.
            // For example, a 3-byte exponent is written as 24 followed by the 3 bytes.
            keyBlob.WriteInt32(8 * entry.RsaParameters.Exponent.Length);
            keyBlob.WriteBytes(entry.RsaParameters.Exponent);
            keyBlob.WriteInt32(8 * entry.RsaParameters.D.Length);
            keyBlob.WriteBytes(entry.RsaParameters.D);
            keyBlob.WriteInt32(8 * entry.RsaParameters.Modulus.Length);
            keyBlob.WriteBytes(entry.RsaParameters.Modulus);
            keyBlob.WriteInt32(8 * entry.RsaParameters.InverseQ.Length);
            keyBlob.WriteBytes(entry.RsaParameters.InverseQ);
            keyBlob.WriteInt32(8 * entry.RsaParameters.Q.Length);
            keyBlob.WriteBytes(entry.RsaParameters.Q);
            keyBlob.WriteInt32(8 * entry.RsaParameters.P.Length);
            keyBlob.WriteBytes(entry.RsaParameters.P);
        } else if (entry.KeyType == KeyTypeDsa) {
            // DSA writes a leading 0 and EC a leading 1 before their values, and each value is
            // again prefixed with its bit count.
            keyBlob.WriteInt32(0);

            keyBlob.WriteInt32(8 * entry.DsaParameters.P.Length);
            keyBlob.WriteBytes(entry.DsaParameters.P);
            keyBlob.WriteInt32(8 * entry.DsaParameters.G.Length);
            keyBlob.WriteBytes(entry.DsaParameters.G);
            keyBlob.WriteInt32(8 * entry.DsaParameters.Q.Length);
            keyBlob.WriteBytes(entry.DsaParameters.Q);
            keyBlob.WriteInt32(8 * entry.DsaParameters.Y.Length);
            keyBlob.WriteBytes(entry.DsaParameters.Y);
            keyBlob.WriteInt32(8 * entry.DsaParameters.X.Length);
            keyBlob.WriteBytes(entry.DsaParameters.X);
        } else if (entry.KeyType == KeyTypeEc) {
            // The EC blob holds the 1, the curve name string, then the private scalar with its bit
            // count. No public point is written.
            keyBlob.WriteInt32(1);

            keyBlob.WriteString(EcKeyData.GetCurveName(entry.EcParameters.Curve));
            keyBlob.WriteInt32(8 * entry.EcParameters.PrivateScalar.Length);
            keyBlob.WriteBytes(entry.EcParameters.PrivateScalar);
        } else {
            throw new PdfException(ErrorUnsupportedKeyAlgorithm, "Unsupported key algorithm");
        }

        // The first int becomes the blob's total length as reported by GetDataLength, so this
        // patch must come after the last value is written.
        keyBlob.SetInt32(0, keyBlob.GetDataLength());

        TlsBuffer container = new TlsBuffer();

        string keyFormat = "";
        switch (entry.KeyType) {
        case KeyTypeRsa:
            keyFormat = "if-modn{sign{rsa-pkcs1-sha1},encrypt{rsa-pkcs1v2-oaep}}";
            break;
        case KeyTypeDsa:
            keyFormat = "dl-modp{sign{dsa-nist-sha1},dh{plain}}";
            break;
        case KeyTypeEc:
            keyFormat = "ec-modp";
            break;
        }

        // An empty password selects "none", and the key blob is then stored unencrypted.
        string cipherName = password.Length > 0 ? "3des-cbc" : "none";

        // Magic value, then a length placeholder at offset 4 that is patched after the key data is
        // appended.
        container.WriteInt32(0x3F6FF9EB);
        container.WriteInt32(0);

        container.WriteString(keyFormat);
        container.WriteString(cipherName);

        byte[] keyData = keyBlob.ToByteArray();
        if (password.Length > 0) {
            keyData = Encrypt3DesData(keyData, password, null, true);
        }
        container.WriteBlob(keyData);

        // Patching must follow WriteBlob so that the stored length covers the encrypted key data.
        container.SetInt32(4, container.GetDataLength());

        return StringUtil.BytesAsText(StringUtil.EncodeSsh2Pem(container.ToByteArray(), "SSH2 ENCRYPTED PRIVATE KEY", 4, lineWidth, comment));
    }

    /// <summary>
    /// Passes BrainpoolP384CurveId as the bcrypt round count; BuildOpenSshPrivateKeyBlob also uses
    /// that constant when rounds is not positive. The result is wrapped under the OPENSSH PRIVATE
    /// KEY label.
    /// </summary>
    public static string ExportOpenSshPrivateKey(KeyStoreEntry entry, string password, string comment) {
        return StringUtil.BytesAsText(StringUtil.ToPem(BuildOpenSshPrivateKeyBlob(entry, password, comment, "aes256-cbc", BrainpoolP384CurveId), "OPENSSH PRIVATE KEY"));
    }

    /// <summary>
    /// Requires the entry to hold private values. RSA gets a header (magic, bit length, then the
    /// byte lengths of e, n, p and q) followed by those four values. EC is delegated to
    /// EccCurveParams.ExportBlob.
    /// </summary>
    public static byte[] ExportCryptoApiBlob(KeyStoreEntry entry) {
        if (!entry.HasRequiredValues()) {
            throw new PdfException(ErrorKeyExportFailed, "Cannot export the private key.");
        }

        if (entry.IsRsa()) {
            RSAParameters rsaParameters = entry.ExportRsaPrivateParameters();

            ByteBuffer blob = new ByteBuffer();
            // Normalising before the lengths are taken keeps the header lengths in line with the
            // bytes appended after them.
            CryptoHelper2.NormalizeRsaParameters(ref rsaParameters);

            // The bit length is the modulus byte count shifted left by 3; for example, a 256-byte
            // modulus gives 2048.
            int bitLength = rsaParameters.Modulus.Length << 3;

            blob.AppendAll(BCryptNative2.RsaPrivateBlobMagic);
            blob.AppendAll(StringUtil.IntToBytes(bitLength, 4));
            blob.AppendAll(StringUtil.IntToBytes(rsaParameters.Exponent.Length, 4));
            blob.AppendAll(StringUtil.IntToBytes(rsaParameters.Modulus.Length, 4));
            blob.AppendAll(StringUtil.IntToBytes(rsaParameters.P.Length, 4));
            blob.AppendAll(StringUtil.IntToBytes(rsaParameters.Q.Length, 4));
            blob.AppendAll(rsaParameters.Exponent);
            blob.AppendAll(rsaParameters.Modulus);
            blob.AppendAll(rsaParameters.P);
            blob.AppendAll(rsaParameters.Q);

            return blob.ToByteArray();
        } else if (entry.IsEc()) {
            return EccCurveParams.ExportBlob(entry.ExportEcPrivateParameters(), true, false);
        }
        throw new PdfException(ErrorUnsupportedKeyAlgorithm, "Cannot export the key: The public key algorithm is not supported.");
    }

    /// <summary>
    /// Maps the RSA and EC key type codes to algorithm identifiers from BCryptNative2; any other
    /// code throws CryptographicException.
    /// </summary>
    public static string GetPublicKeyOid(int keyType) {
        if (keyType == KeyTypeRsa) {
            return BCryptNative2._Q1E;
        } else if (keyType == KeyTypeEc) {
            return BCryptNative2.EcdsaAlgorithm;
        }
        throw new CryptographicException("Unsupported public key algorithm.");
    }

    /// <summary>
    /// Reads the blob layout that ExportCryptoApiBlob writes for RSA, or hands EC blobs to
    /// EcParameters.ImportBlob. The first four bytes are read as Latin-1 text, and their prefix
    /// selects the path. Any other prefix throws CryptographicException.
    /// </summary>
    public static KeyStoreEntry ImportPublicKey(byte[] blob) {
        KeyStoreEntry entry = new KeyStoreEntry();
        string magic = StringUtil.ToLatin1String(blob, 0, 4);

        if (magic.StartsWith("RSA", StringComparison.Ordinal)) {
            entry.KeyType = KeyTypeRsa;

            // The fixed RSA header is 24 bytes: four bytes of magic plus five little-endian 32-bit
            // fields.
            CheckBlobRange(blob, 0, 24);
            int offset = 4;
            // The bit length field is read only to step past it; the sizes below come from the
            // byte-length fields.
            StringUtil.ReadLittleEndian(blob, offset, 4);
            offset += 4;
            int exponentLength = (int) StringUtil.ReadLittleEndian(blob, offset, 4);
            offset += 4;
            int modulusLength = (int) StringUtil.ReadLittleEndian(blob, offset, 4);
            offset += 4;

            int primePLength = (int) StringUtil.ReadLittleEndian(blob, offset, 4);
            offset += 4;
            int primeQLength = (int) StringUtil.ReadLittleEndian(blob, offset, 4);
            offset += 4;

            // Each length read from the blob is range-checked before copying, so a bad length
            // throws CryptographicException rather than copying past the end.
            CheckBlobRange(blob, offset, exponentLength);
            entry.RsaParameters.Exponent = new byte[exponentLength];
            Array.Copy(blob, offset, entry.RsaParameters.Exponent, 0, exponentLength);
            offset += exponentLength;

            CheckBlobRange(blob, offset, modulusLength);
            entry.RsaParameters.Modulus = new byte[modulusLength];
            Array.Copy(blob, offset, entry.RsaParameters.Modulus, 0, modulusLength);
            offset += modulusLength;

            CheckBlobRange(blob, offset, primePLength);
            entry.RsaParameters.P = new byte[primePLength];
            Array.Copy(blob, offset, entry.RsaParameters.P, 0, primePLength);
            offset += primePLength;

            CheckBlobRange(blob, offset, primeQLength);
            entry.RsaParameters.Q = new byte[primeQLength];
            Array.Copy(blob, offset, entry.RsaParameters.Q, 0, primeQLength);

            // Normalises the freshly read values, then hands them to CngRsa.EnsureExportable
            // before the entry is returned.
            CryptoHelper2.NormalizeRsaParameters(ref entry.RsaParameters);
            CngRsa rsa = new CngRsa();
            rsa.EnsureExportable(ref entry.RsaParameters);
            return entry;
        }
        // The EC path does no range checks here; ImportBlob parses the whole blob.
        if (magic.StartsWith("EC", StringComparison.Ordinal)) {
            entry.KeyType = KeyTypeEc;
            entry.EcParameters.ImportBlob(blob);
            return entry;
        }
        throw new CryptographicException("Unsupported public key algorithm.");
    }

    /// <summary>
    /// Throws unless [offset, offset + length) lies inside blob.
    /// </summary>
    private static void CheckBlobRange(byte[] blob, int offset, int length) {
        // The sum is taken as long so that large lengths cannot wrap. For example, offset 24 plus
        // length 0x7FFFFFFF would go negative as an int and slip past the check.
        if (offset < 0 || length < 0 || (long) offset + length > blob.Length) {
            throw new CryptographicException("Invalid key blob.");
        }
    }

    /// <summary>
    /// Writes the OpenSSH private key layout: magic, cipher name, KDF name, KDF options, a key
    /// count of 1, the public key blob, then the private section. The private section holds two
    /// equal check ints, the key, the comment and padding, and it is AES-256-CBC encrypted when a
    /// password is given. CryptographicException from the steps is rethrown as PdfException.
    /// </summary>
    public static byte[] BuildOpenSshPrivateKeyBlob(KeyStoreEntry entry, string password, string comment, string cipherName, int rounds) {
        string kdfName = "bcrypt";

        // A zero or negative round count falls back to the same default that
        // ExportOpenSshPrivateKey passes.
        if (rounds <= 0) {
            rounds = BrainpoolP384CurveId;
        }

        // A null or empty password disables both the cipher and the KDF whatever cipherName says.
        // With a password, an empty cipherName defaults to aes256-cbc, and any name the _H5A check
        // rejects throws.
        if (StringUtil.IsNullOrEmptyText(password)) {
            cipherName = "none";
            kdfName = "none";
        }
        else if (StringUtil.IsNullOrEmptyText(cipherName)) {
            cipherName = "aes256-cbc";
        }
        else {
            if (!StringUtil._H5A(cipherName, "aes256-cbc")) {
                throw new PdfException(ErrorUnsupportedAlgorithm, "Cannot encode certificate: unsupported encryption algorithm " + cipherName);
            }
        }

        byte[] key = new byte[32];
        byte[] iv = new byte[0x10];
        int blockSize = 0x10;

        TlsBuffer output = new TlsBuffer();
        // The magic is written as a C string; every field after it is length-prefixed.
        output.WriteCString(OpenSshKeyMagic);
        output.WriteString(cipherName);
        output.WriteString(kdfName);

        try {
            // With bcrypt, a fresh 16-byte salt is drawn and key and iv are derived before the KDF
            // options (salt blob and round count) are written. With none, the options are an empty
            // string.
            if (StringUtil._H5A(kdfName, "bcrypt")) {
                byte[] salt = CryptoEngine.GenerateRandomBytes(0x10);
                DeriveBcryptKey(password, kdfName, salt, rounds, key, iv);

                TlsBuffer kdfOptions = new TlsBuffer();
                kdfOptions.WriteBlob(salt);
                kdfOptions.WriteInt32(rounds);

                output.WriteBlob(kdfOptions.ToByteArray());
            }
            else if (StringUtil._H5A(kdfName, "none")) {
                output.WriteString("");
            }

            // The key count; exactly one public blob and one private key follow.
            output.WriteInt32(1);

            // The same random value is written twice so that a reader can compare the two after
            // decryption and detect a wrong password.
            int checkValue = CryptoEngine.NextRandomInt();

            TlsBuffer publicKey = new TlsBuffer();
            TlsBuffer privateKey = new TlsBuffer();

            // The private section starts with the two check ints, so both must be written before
            // any key material.
            privateKey.WriteInt32(checkValue);
            privateKey.WriteInt32(checkValue);

            if (entry.IsRsa()) {
                RSAParameters rsaParameters = entry.ExportRsaPrivateParameters();

                publicKey.WriteString(RsaAlgorithmName);
                publicKey.WriteBlob(rsaParameters.Exponent);
                publicKey.WriteBlob(rsaParameters.Modulus);
                output.WriteBlob(publicKey.ToByteArray());

                // The private RSA order is n, e, d, iqmp, p, q; the public blob above uses e then
                // n.
                privateKey.WriteString(RsaAlgorithmName);
                privateKey.WriteBlob(rsaParameters.Modulus);
                privateKey.WriteBlob(rsaParameters.Exponent);
                privateKey.WriteBlob(rsaParameters.D);
                privateKey.WriteBlob(rsaParameters.InverseQ);
                privateKey.WriteBlob(rsaParameters.P);
                privateKey.WriteBlob(rsaParameters.Q);
            }
            else if (entry.IsDsa()) {
                publicKey.WriteString(DssAlgorithmName);
                DSAParameters dsaParameters = entry.ExportDsaPrivateParameters();

                publicKey.WriteBlob(dsaParameters.P);
                publicKey.WriteBlob(dsaParameters.Q);
                publicKey.WriteBlob(dsaParameters.G);
                publicKey.WriteBlob(dsaParameters.Y);
                output.WriteBlob(publicKey.ToByteArray());

                privateKey.WriteString(DssAlgorithmName);
                privateKey.WriteBlob(dsaParameters.P);
                privateKey.WriteBlob(dsaParameters.Q);
                privateKey.WriteBlob(dsaParameters.G);
                privateKey.WriteBlob(dsaParameters.Y);
                privateKey.WriteBlob(dsaParameters.X);
            } else if (entry.IsEc()) {
                EccCurveParams ecKey = entry.ExportEcPrivateParameters();

                int curve = ecKey.Curve;
                string curveName;

                if (curve == CurveNistP256) {
                    publicKey.WriteString(EcdsaP256KeyType);
                    privateKey.WriteString(EcdsaP256KeyType);
                    curveName = "nistp256";
                } else if (curve == CurveNistP384) {
                    publicKey.WriteString(EcdsaP384KeyType);
                    privateKey.WriteString(EcdsaP384KeyType);
                    curveName = "nistp384";
                } else if (curve == CurveNistP521) {
                    publicKey.WriteString(EcdsaP521KeyType);
                    privateKey.WriteString(EcdsaP521KeyType);
                    curveName = "nistp521";
                } else {
                    throw new PdfException(ErrorUnsupportedAlgorithm, "Unsupported algorithm.");
                }

                // The uncompressed point is written to both the public blob and the private
                // section, followed in the private section by the scalar.
                byte[] publicPoint = ecKey.EncodePoint(false);

                publicKey.WriteString(curveName);
                publicKey.WriteBlob(publicPoint);
                output.WriteBlob(publicKey.ToByteArray());

                privateKey.WriteString(curveName);
                privateKey.WriteBlob(publicPoint);
                privateKey.WriteBlob(ecKey.PrivateScalar);
            } else if (entry.IsEdDsa()) {
                EccCurveParams edKey = entry.ExportEdPrivateParameters();

                byte[] publicBytes = edKey.PublicKey;
                string keyTypeName = (edKey.Curve == EdAlgorithmEd25519) ? Ed25519KeyType : Ed448KeyType;

                publicKey.WriteString(keyTypeName);
                publicKey.WriteBlob(publicBytes);
                output.WriteBlob(publicKey.ToByteArray());

                byte[] privateBytes = edKey.PrivateKey;

                // The EdDSA private part is assembled in its own buffer and appended with
                // WriteBytes, so its fields sit inline in the private section without an extra
                // length prefix.
                TlsBuffer edPrivate = new TlsBuffer();
                edPrivate.WriteString(keyTypeName);
                edPrivate.WriteBlob(publicBytes);

                // The private blob is the private bytes followed by the public bytes. For example,
                // a 32-byte private key and a 32-byte public key give 64 bytes.
                byte[] combined = new byte[privateBytes.Length + publicBytes.Length];
                Array.Copy(privateBytes, 0, combined, 0, privateBytes.Length);
                Array.Copy(publicBytes, 0, combined, privateBytes.Length, publicBytes.Length);

                edPrivate.WriteBlob(combined);
                // Any code other than the Ed25519 id picks Ed448KeyType without a further check.
                privateKey.WriteBytes(edPrivate.ToByteArray());
            } else {
                throw new PdfException("Unsupported key algorithm.");
            }

            // The comment goes inside the private section, so it is encrypted along with the key.
            privateKey.WriteString(comment);
            // There is always at least one padding byte, with values 1, 2, 3 and so on. For
            // example, a 100-byte section gets 16 - 4 = 12 bytes, numbered 1 through 12, and a
            // 96-byte section gets a full 16.
            int paddingLength = blockSize - privateKey.GetDataLength() % blockSize;

            byte[] padding = new byte[paddingLength];
            for (int i = 0; i < paddingLength; i++) {
                padding[i] = (byte) (i + 1);
            }

            privateKey.WriteBytes(padding);
            byte[] privateData = privateKey.ToByteArray();

            // The cipher runs with PaddingMode.None, so the manual padding above must make the
            // length a multiple of 16.
            if (StringUtil._H5A(cipherName, "aes256-cbc")) {
                CryptoEngine cipher = new CryptoEngine();
                cipher.InitializeSymmetric("aes", key, iv, false, CipherMode.CBC, PaddingMode.None);
                try {
                    privateData = cipher.EncryptBlocks(privateData, 0, privateData.Length, true);
                }
                catch (Exception encryptError) {
                    throw new PdfException(ErrorUnsupportedAlgorithm, PdfException.GetMessage(encryptError));
                }
            }

            output.WriteBlob(privateData);
        }
        catch (CryptographicException cryptoError) {
            throw new PdfException(ErrorKeyExportFailed, "Failed to encode OpenSSH private key: " + PdfException.GetMessage(cryptoError));
        }

        return (output.ToByteArray());
    }

    /// <summary>
    /// Fills key (32 bytes) and iv (16 bytes) from a bcrypt-based KDF only when kdfName matches
    /// bcrypt; otherwise both arrays are left unchanged. It refuses to run in FIPS mode or in
    /// platform crypto mode.
    /// </summary>
    public static void DeriveBcryptKey(string password, string kdfName, byte[] salt, int rounds, byte[] key, byte[] iv) {
        if (StringUtil._H5A(kdfName, "bcrypt")) {
            if (CryptoEngine.IsFipsMode()) {
                throw new PdfException(ErrorFipsRestricted, "OpenSSH formatted keys are not supported in FIPS compliance mode.");
            }

            if (CryptoEngine.IsPlatformMode()) {
                throw new PdfException(ErrorKeyExportFailed, "OpenSSH formatted keys are not supported with platform crypto API.");
            }

            // 48 derived bytes are needed: 32 for the AES key followed by 16 for the IV.
            byte[] derived = new byte[0x30];

            byte[] block = new byte[32];
            byte[] roundBlock = new byte[block.Length];

            int remaining = derived.Length;
            // Output is interleaved across blocks. For 48 bytes with 32-byte blocks, stride =
            // ceil(48/32) = 2 and bytesPerBlock = ceil(48/2) = 24, so two blocks each supply 24
            // bytes.
            int stride = (remaining + block.Length - 1) / block.Length;
            int bytesPerBlock = (remaining + stride - 1) / stride;

            int totalLength = remaining;

            CryptoEngine sha = new CryptoEngine();
            sha.InitializeHash("sha512");

            byte[] passwordBytes = StringUtil.ToBytes(password);
            byte[] passwordHash = sha.HashData(passwordBytes);

            byte[] countedSalt = new byte[salt.Length + 4];
            CoreUtilities.CopyBytes(salt, 0, countedSalt, 0, salt.Length);

            // Each pass appends the counter to the salt, one masked byte per position, hashes that
            // with SHA-512 and runs BcryptHash against the SHA-512 of the password.
            for (int counter = 1; remaining > 0; counter++) {
                countedSalt[salt.Length] = (byte) ((counter & 0xFF000000) >> CurveBrainpoolP512t1);
                countedSalt[salt.Length + 1] = (byte) ((counter & 0xFF0000) >> BrainpoolP384CurveId);
                countedSalt[salt.Length + 2] = (byte) ((counter & 0xFF00) >> 8);
                countedSalt[salt.Length + 3] = (byte) (counter & ByteMask);

                byte[] saltHash = sha.HashData(countedSalt);
                // The first bcrypt output is both the running result (block) and the seed for the
                // further rounds (roundBlock).
                BlowfishCipher.BcryptHash(passwordHash, saltHash, block);
                Array.Copy(block, 0, roundBlock, 0, roundBlock.Length);

                // Each extra round hashes the previous round output, runs BcryptHash on it and
                // XORs the result into block. rounds = 1 leaves just the first hash.
                for (int round = 1; round < rounds; round++) {
                    saltHash = sha.HashData(roundBlock);
                    BlowfishCipher.BcryptHash(passwordHash, saltHash, roundBlock);

                    for (int i = 0; i < block.Length; i++) {
                        block[i] ^= roundBlock[i];
                    }
                }

                // used starts at the planned count and is reduced if an output index would run
                // past the buffer, so remaining never drops below what was really filled.
                int used = bytesPerBlock;
                bytesPerBlock = (bytesPerBlock > remaining) ? remaining : bytesPerBlock;

                for (int i = 0; i < bytesPerBlock; i++) {
                    // Block byte i goes to position i*stride + (counter-1). In the 48-byte case,
                    // counter 1 fills 0, 2, …, 46 and counter 2 fills 1, 3, …, 47, after which
                    // remaining is 0.
                    int target = (i * stride) + (counter - 1);
                    if (target >= totalLength) {
                        used = i;
                        break;
                    }
                    derived[target] = block[i];
                }

                remaining -= used;
            }

            // The key takes the first 32 derived bytes, and the IV takes the 16 bytes from offset
            // 32.
            Array.Copy(derived, 0, key, 0, key.Length);
            Array.Copy(derived, 32, iv, 0, iv.Length);
            return;
        }
    }

    /// <summary>
    /// Format names are matched exactly and are case-sensitive. PKCS8 goes through ExportPkcs8;
    /// PKCS1 writes the entry's stored RSA or DSA parameters directly, without calling an export
    /// method first.
    /// </summary>
    public static string ExportPrivateKeyAs(KeyStoreEntry entry, string format) {
        if (format.Equals("PKCS8")) {
            return ExportPkcs8(entry);
        }
        if (format.Equals("PKCS1")) {
            if (entry.KeyType == KeyTypeRsa) {
                return RsaToPem(entry.RsaParameters);
            } else if (entry.KeyType == KeyTypeDsa) {
                return DsaToPem(entry.DsaParameters);
            } else {
                throw new PdfException("Cannot export to PKCS1.");
            }
        }
        throw new PdfException("Unknown format.");
    }

    /// <summary>
    /// Clears the entry, then copies each component that is present as unsigned big-endian bytes.
    /// Null components are left as Reset left them, so a public-only key fills only its public
    /// fields.
    /// </summary>
    public static void LoadKeyFromParts(KeyStoreEntry entry, AsymmetricKeyBase key) {
        // Reset must come first so no values from an earlier key survive next to the new ones.
        entry.Reset();

        if (key.GetKeyType() == KeyTypeRsa) {
            RsaKeyData rsaKey = (RsaKeyData) key;

            entry.KeyType = KeyTypeRsa;
            if (rsaKey.PublicExponent != null) {
                entry.RsaParameters.Exponent = rsaKey.PublicExponent.ToByteArrayUnsigned();
            }
            if (rsaKey.Modulus != null) {
                entry.RsaParameters.Modulus = rsaKey.Modulus.ToByteArrayUnsigned();
            }
            if (rsaKey.PrimeP != null) {
                entry.RsaParameters.P = rsaKey.PrimeP.ToByteArrayUnsigned();
            }
            if (rsaKey.PrimeQ != null) {
                entry.RsaParameters.Q = rsaKey.PrimeQ.ToByteArrayUnsigned();
            }
            if (rsaKey.ExponentP != null) {
                entry.RsaParameters.DP = rsaKey.ExponentP.ToByteArrayUnsigned();
            }
            if (rsaKey.ExponentQ != null) {
                entry.RsaParameters.DQ = rsaKey.ExponentQ.ToByteArrayUnsigned();
            }
            if (rsaKey.Coefficient != null) {
                entry.RsaParameters.InverseQ = rsaKey.Coefficient.ToByteArrayUnsigned();
            }
            if (rsaKey.PrivateExponent != null) {
                entry.RsaParameters.D = rsaKey.PrivateExponent.ToByteArrayUnsigned();
            }
        }
        else if (key.GetKeyType() == KeyTypeDsa) {
            DsaKeyData dsaKey = (DsaKeyData) key;

            entry.KeyType = KeyTypeDsa;
            if (dsaKey.PrimeP != null) {
                entry.DsaParameters.P = dsaKey.PrimeP.ToByteArrayUnsigned();
            }
            if (dsaKey.PrimeQ != null) {
                entry.DsaParameters.Q = dsaKey.PrimeQ.ToByteArrayUnsigned();
            }
            if (dsaKey.Generator != null) {
                entry.DsaParameters.G = dsaKey.Generator.ToByteArrayUnsigned();
            }
            if (dsaKey.PublicValue != null) {
                entry.DsaParameters.Y = dsaKey.PublicValue.ToByteArrayUnsigned();
            }
            if (dsaKey.PrivateValue != null) {
                entry.DsaParameters.X = dsaKey.PrivateValue.ToByteArrayUnsigned();
            }
        }
        else if (key.GetKeyType() == KeyTypeEc) {
            EcKeyData ecKey = (EcKeyData) key;

            entry.KeyType = ecKey.GetKeyType();
            // The curve is set before the coordinates because GetFieldLength depends on it; the X,
            // Y and private values are all padded to that length.
            entry.EcParameters.Curve = ecKey.CurveId;
            if (ecKey.PublicX != null) {
                entry.EcParameters.PointX = EccCurveParams.PadLeft(ecKey.PublicX.ToByteArrayUnsigned(), entry.EcParameters.GetFieldLength());
            }
            if (ecKey.PublicY != null) {
                entry.EcParameters.PointY = EccCurveParams.PadLeft(ecKey.PublicY.ToByteArrayUnsigned(), entry.EcParameters.GetFieldLength());
            }
            if (ecKey.PrivateValue != null) {
                entry.EcParameters.PrivateScalar = EccCurveParams.PadLeft(ecKey.PrivateValue.ToByteArrayUnsigned(), entry.EcParameters.GetFieldLength());
            }
        }
        else if (key.GetKeyType() == KeyTypeEdDsa) {
            EdDsaKeyData edKey = (EdDsaKeyData) key;
            entry.KeyType = edKey.GetKeyType();
            // The algorithm id and the raw byte arrays are assigned directly, and the byte arrays
            // are neither padded nor converted.
            entry.EdParameters.Curve = edKey.AlgorithmId;

            if (edKey.GetPublicKey() != null) {
                entry.EdParameters.PublicKey = edKey.PublicKeyBytes;
            }

            if (edKey.GetPrivateKey() != null) {
                entry.EdParameters.PrivateKey = edKey.PrivateKeyBytes;
            }
        }
    }
}

}

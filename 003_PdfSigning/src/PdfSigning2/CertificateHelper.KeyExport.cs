/*
 * Converts the RSA, DSA, ECDSA or EdDSA key held in a KeyStore into JWK JSON, PKCS#8 and PKCS#1
 * PEM, SSH2 and OpenSSH public and private key files, and a raw RSA or EC blob, and reads such a
 * blob or parsed ASN.1 key data back into a KeyStore. Every exporter branches on the integer
 * KeyType: 1 is the RSA branch, 2 DSA, 3 ECDSA and 4 EdDSA. Each branch either reads the
 * KeyStore's parameter fields directly or asks the KeyStore for exported public or private
 * parameters. The PKCS#8 and PKCS#1 entry points choose the public or private path from
 * HasPrivateKeyMaterial, then call the password-taking variants with an empty password, so their
 * private output is unencrypted. EncodeOpenSshPrivateKeyBytes gets its AES key and IV from
 * BcryptPbkdf, and ImportPublicKeyBlob reads the same RSA header layout that ExportPrivateKeyBlob
 * writes.
 */
using System;
using System.Security.Cryptography;
using App.CertificateStorage;

namespace PdfSigning2
{
  /// <summary>
  /// General methods for manipulating PEMs.
  /// Everything in this class is static.
  /// </summary>
  internal partial class CertificateHelper
  {
    /// <summary>
    /// Exports a key to the JWK format.
    /// </summary>
    /// <param name="priv">The key.</param>
    ///
    /// <param name="exportPrivate">Whether or not we should export the private key.</param>
    ///
    /// <returns>The key in JWK format.
    /// </returns>
    public static string ExportJwk(KeyStore priv, bool exportPrivate)
    {
      // Builds one JSON object by appending text. Every member after the first starts with a
      // comma, so "kty" must stay the first member written.
      TextBuilder output = new TextBuilder();
      output.Append("{");
      // Key type 1 always writes the public members n and e. StripLeadingZero is applied to each
      // before base64url encoding.
      if (priv.KeyType == 1)
      {
        output.Append("\"kty\":\"RSA\"");
        output.Append(",\"n\":\"" + StringHelper.Base64UrlEncode(StripLeadingZero(priv.RsaKey.Modulus)) + "\"");
        output.Append(",\"e\":\"" + StringHelper.Base64UrlEncode(StripLeadingZero(priv.RsaKey.Exponent)) + "\"");
        if (exportPrivate)
        {
          // The private values come from ExportRsaPrivateParameters, which is stored back into
          // priv.RsaKey before D, P, Q, DP, DQ and InverseQ are read from it.
          priv.RsaKey = priv.ExportRsaPrivateParameters();
          output.Append(",\"d\":\"" + StringHelper.Base64UrlEncode(StripLeadingZero(priv.RsaKey.D)) + "\"");
          output.Append(",\"p\":\"" + StringHelper.Base64UrlEncode(StripLeadingZero(priv.RsaKey.P)) + "\"");
          output.Append(",\"q\":\"" + StringHelper.Base64UrlEncode(StripLeadingZero(priv.RsaKey.Q)) + "\"");
          output.Append(",\"dp\":\"" + StringHelper.Base64UrlEncode(StripLeadingZero(priv.RsaKey.DP)) + "\"");
          output.Append(",\"dq\":\"" + StringHelper.Base64UrlEncode(StripLeadingZero(priv.RsaKey.DQ)) + "\"");
          output.Append(",\"qi\":\"" + StringHelper.Base64UrlEncode(StripLeadingZero(priv.RsaKey.InverseQ)) + "\"");
        }
      }
      else if (priv.KeyType == 3)
      {
        // ECDSA key.
        output.Append("\"kty\":\"EC\"");
        // Curve ids 0, 1 and 2 select the P-256, P-384 and P-521 names, and the named constants
        // select the other curves. Any other id throws before a coordinate is written.
        if (priv.EcdsaKey.Curve == 0)
          output.Append(",\"crv\":\"P-256\"");
        else if (priv.EcdsaKey.Curve == 1)
          output.Append(",\"crv\":\"P-384\"");
        else if (priv.EcdsaKey.Curve == 2)
          output.Append(",\"crv\":\"P-521\"");
        else if (priv.EcdsaKey.Curve == CurveSecp256k1Id)
          output.Append(",\"crv\":\"secp256k1\"");
        else if (priv.EcdsaKey.Curve == Code14)
          output.Append(",\"crv\":\"BP-256\"");
        else if (priv.EcdsaKey.Curve == BlockLength)
          output.Append(",\"crv\":\"BP-384\"");
        else if (priv.EcdsaKey.Curve == Code17)
          output.Append(",\"crv\":\"BP-512\"");
        else
          throw new EngineException(
            283, "Unsupported algorithm.");

        // X and Y are left-padded to the field length so each coordinate has a fixed width. For a
        // field length of 32 bytes, a 31-byte coordinate gains one leading byte.
        byte[] x = CurveNames.PadLeft(priv.EcdsaKey.X, priv.EcdsaKey.GetFieldLength());
        byte[] y = CurveNames.PadLeft(priv.EcdsaKey.Y, priv.EcdsaKey.GetFieldLength());

        output.Append(",\"x\":\"" + StringHelper.Base64UrlEncode(x) + "\"");
        output.Append(",\"y\":\"" + StringHelper.Base64UrlEncode(y) + "\"");

        // D is padded the same way but is appended only when exportPrivate is set.
        byte[] d = CurveNames.PadLeft(priv.EcdsaKey.D, priv.EcdsaKey.GetFieldLength());
        if (exportPrivate)
          output.Append(",\"d\":\"" + StringHelper.Base64UrlEncode(d) + "\"");
      }
      else if (priv.KeyType == 4)
      {
        // EDDSA key.
        output.Append("\"kty\":\"OKP\"");
        // Curve ids 3 to 6 select Ed25519, Ed448, X25519 or X448. The stored public and private
        // byte arrays are encoded as they are, with no padding or stripping step.
        if (priv.EdDsaKey.Curve == 3)
          output.Append(",\"crv\":\"Ed25519\"");
        else if (priv.EdDsaKey.Curve == 4)
          output.Append(",\"crv\":\"Ed448\"");
        else if (priv.EdDsaKey.Curve == 5)
          output.Append(",\"crv\":\"X25519\"");
        else if (priv.EdDsaKey.Curve == 6)
          output.Append(",\"crv\":\"X448\"");
        else
          throw new EngineException(
            283, "Unsupported algorithm.");
        output.Append(",\"x\":\"" + StringHelper.Base64UrlEncode(priv.EdDsaKey.PublicKey) + "\"");
        if (exportPrivate)
        {
          output.Append(",\"d\":\"" + StringHelper.Base64UrlEncode(priv.EdDsaKey.PrivateKey) + "\"");
        }
      }
      else
        throw new EngineException(
          288, "Unsupported key algorithm.");

      // Extra members come from attributes whose key starts with "JWK_". The text from index 4 is
      // parsed as a value-type code, and the member name is the rest of the key from index 6.
      if (priv.Attributes != null && SystemUtilities.GetDictionaryCount(priv.Attributes) > 0)
      {
        System.Collections.IEnumerator enumer = SystemUtilities.GetDictionaryKeyEnumerator(priv.Attributes);
        while (enumer.MoveNext())
        {
          string key = (string)enumer.Current;
          if (key.StartsWith("JWK_", StringComparison.Ordinal))
          {
            int valType = (int)StringHelper.ParseLong(StringHelper.Substring(key, 4, 5));
            key = StringHelper.SubstringFrom(key, 6);
            // Some of these members are included in the export above.
            // By testing them, we avoid generating duplicate output.
            if (!("kty".Equals(key)) &&
              !((priv.KeyType == 1) && ("n".Equals(key) || "e".Equals(key) ||
              "d".Equals(key) || "p".Equals(key))) &&
              !("q".Equals(key) || "dp".Equals(key) || "dq".Equals(key) ||
              "qi".Equals(key)) &&
              !((priv.KeyType == 3) && ("crv".Equals(key) || "x".Equals(key) ||
              "y".Equals(key) || "d".Equals(key))) &&
              !((priv.KeyType == 4) && ("crv".Equals(key) || "x".Equals(key) ||
              "d".Equals(key))))
            {
              // The type code decides how the value is written: 5 gives a JSON null, 2 gives a
              // quoted string, and any other code inserts the value text raw, so that text must
              // already be valid JSON.
              if (valType == 5)
                output.AppendFormat(",\"%s\":null", key);
              else if (valType == 2)
                output.AppendFormat(",\"%s\":\"%s\"", key,
                  SystemUtilities.GetSynchronized(priv.Attributes, enumer.Current));
              else
                output.AppendFormat(",\"%s\":%s", key,
                  SystemUtilities.GetSynchronized(priv.Attributes, enumer.Current));
            }
          }
        }
      }
      // The closing brace is appended for every key type that did not throw above.
      output.Append("}");
      return output.GetText();
    }

    /// <summary>
    /// Exports a private key into a PKCS8 object.
    /// Does not encrypt the key.
    /// </summary>
    ///
    /// <param name="priv">The key.</param>
    ///
    /// <returns>The encoded PKCS8 object.</returns>
    public static string ExportPkcs8(KeyStore priv)
    {
      // Without private material the key goes out as public key info. Otherwise the empty password
      // makes ExportEncryptedPkcs8 return its private PEM unencrypted.
      if (priv.HasPrivateKeyMaterial() == false) // Public key.
        return ExportUnencryptedPkcs8(priv);
      return ExportEncryptedPkcs8(priv, "");
    }

    /// <summary>
    /// Exports a public key into a PKCS8 object.
    /// </summary>
    ///
    /// <param name="priv">The key.</param>
    ///
    /// <returns>The encoded PKCS8 object.</returns>
    public static string ExportUnencryptedPkcs8(KeyStore priv)
    {
      // Each case hands public parameters to a format-specific writer. The EC and Edwards writers
      // get true here, while the private path in ExportEncryptedPkcs8 passes false.
      switch (priv.KeyType)
      {
        case 1:
          return ExportRsaKeyInfo(priv.ExportRsaPublicParameters());
        case 2:
          return ExportDsaKeyInfo(priv.ExportDsaPublicParameters());
        case 3:
          return ExportEcKey(priv.ExportEcdsaPublicParameters(), true);
        case 4:
          return ExportEdwardsKey(priv.ExportEdDsaPublicParameters(), true);
      }
      // Any KeyType other than 1 to 4 ends here.
      throw new EngineException(
        288,
        "Cannot export to PKCS8.");
    }

    /// <summary>
    /// Exports a private key into a PKCS8 object.
    ///
    /// Use empty string for password to leave
    /// the PKCS8 object unencrypted.
    /// </summary>
    ///
    /// <param name="priv">The key.</param>
    ///
    /// <param name="passWord">The password.</param>
    ///
    /// <returns>The encoded PKCS8 object.</returns>
    public static string ExportEncryptedPkcs8(KeyStore priv, string passWord)
    {
      string s = null;
      // The private parameters are encoded before the password is checked, so an unsupported key
      // type throws even when no encryption is requested.
      switch (priv.KeyType)
      {
        case 1:
          s = ExportRsaKeyInfo(priv.ExportRsaPrivateParameters());
          break;
        case 2:
          s = ExportDsaKeyInfo(priv.ExportDsaPrivateParameters());
          break;
        case 3:
          s = ExportEcKey(priv.ExportEcdsaPrivateParameters(), false);
          break;
        case 4:
          s = ExportEdwardsKey(priv.ExportEdDsaPrivateParameters(), false);
          break;
        default:
          throw new EngineException(
            288,
            "Cannot export to PKCS8.");
      }

      // A null or empty password returns the plain PEM text unchanged.
      if (StringHelper.IsNullOrEmpty(passWord))
        return s;
      
      // Encryption works on DER, so the PEM text is decoded back to bytes under the "PRIVATE KEY"
      // label. The encrypted result is then wrapped again under "ENCRYPTED PRIVATE KEY".
      byte[] derEncoding = StringHelper.DecodePem(StringHelper.ToBytes(s), "PRIVATE KEY");
      return StringHelper.FromBytes(
        StringHelper.EncodePem(EncryptPrivateKey(passWord, derEncoding), "ENCRYPTED PRIVATE KEY"));
    }

    /// <summary>
    /// Exports an unencrypted private key into a PKCS#1 object.
    /// </summary>
    ///
    /// <param name="priv">The key.</param>
    ///
    /// <returns>The encoded PKCS#1 object.</returns>
    public static string ExportPkcs1(KeyStore priv)
    {
      // Uses the same public/private split as ExportPkcs8, with PKCS#1 writers. A private key
      // comes back unencrypted because the password is empty.
      if (priv.HasPrivateKeyMaterial() == false) // Public key.
        return ExportUnencryptedPkcs1(priv);
      return ExportEncryptedPkcs1(priv, "");
    }

    /// <summary>
    /// Writes RSA or DSA public parameters through the PEM writers. EC and EdDSA keys reach the
    /// throw because there is no PKCS#1 form for them here.
    /// </summary>
    public static string ExportUnencryptedPkcs1(KeyStore priv)
    {
      // The PKCS#1 format only works for RSA and DSA keys.
      if (priv.KeyType == 1)
        return ExportRsaPem(priv.ExportRsaPublicParameters());
      if (priv.KeyType == 2)
        return ExportDsaPem(priv.ExportDsaPublicParameters());
      throw new EngineException(
        288,
        "Cannot export to PKCS#1.");
    }

    /// <summary>
    /// Exports a private key into a PKCS#1 object.
    ///
    /// Use empty string for password to leave
    /// the PKCS1 object unencrypted.
    ///
    /// The PKCS#1 format only works for RSA and DSA keys.
    /// </summary>
    ///
    /// <param name="priv">The key.</param>
    ///
    /// <param name="passWord">The password.</param>
    ///
    /// <returns>The encoded PKCS1 object.</returns>
    public static string ExportEncryptedPkcs1(KeyStore priv, string passWord)
    {
      // For RSA the unencrypted PEM is always built first. To encrypt, that PEM is decoded to DER
      // under "RSA PRIVATE KEY" and EncodePemEncrypted writes it again under the same label with
      // the password.
      if (priv.KeyType == 1)
      {
        RSAParameters rsaParam = priv.ExportRsaPrivateParameters();
        if (StringHelper.IsNullOrEmpty(passWord))
          return ExportRsaPem(rsaParam);
        return StringHelper.FromBytes(EncodePemEncrypted(
          StringHelper.DecodePem(StringHelper.ToBytes(ExportRsaPem(rsaParam)), "RSA PRIVATE KEY"),
          "RSA PRIVATE KEY", passWord));
      }
      if (priv.KeyType == 2)
      {
        // DSA takes the same two-step path, using the "DSA PRIVATE KEY" label.
        DSAParameters dsaParam = priv.ExportDsaPrivateParameters();
        if (StringHelper.IsNullOrEmpty(passWord))
          return ExportDsaPem(dsaParam);
        return StringHelper.FromBytes(EncodePemEncrypted(
          StringHelper.DecodePem(StringHelper.ToBytes(ExportDsaPem(dsaParam)), "DSA PRIVATE KEY"),
          "DSA PRIVATE KEY", passWord));
      }

      // Reached for key types 3 and 4 and for any unknown type.
      throw new EngineException(
        288,
        "Cannot export to PKCS#1.");
    }

    /// <summary>
    /// Exports a public key in OpenSSH authorized keys format.
    /// </summary>
    ///
    /// <param name="priv">The public key.</param>
    ///
    /// <param name="makePretty">Whether or not to make the output
    /// human-readable.</param>
    ///
    /// <param name="newLineWidth">The width of each line.</param>
    ///
    /// <param name="comment">The comment (maybe null).</param>
    ///
    /// <returns>The exported key in OpenSSH authorized keys format.</returns>
    public static string ExportSshPublicKey(
      KeyStore priv, bool makePretty, int newLineWidth,
      string comment)
    {
      // A null comment becomes empty, which later also means the single-line form gets no trailing
      // comment.
      if (comment == null)
        comment = "";
      // The key is serialized into SSH wire form: a type-name string followed by length-prefixed
      // blobs, in the order each key type requires.
      PacketBuffer output = new PacketBuffer();

      CurveNames key;
      if (priv.KeyType == 1)
      {
        // RSA writes the exponent before the modulus, which is the field order of the ssh-rsa
        // encoding.
        output.WriteString(RsaKeyType);
        output.WriteBlob(priv.RsaKey.Exponent);
        output.WriteBlob(priv.RsaKey.Modulus);
      }
      else if (priv.KeyType == 2)
      {
        // DSA writes P, Q, G and then the public value Y.
        output.WriteString(DsaKeyType);
        output.WriteBlob(priv.DsaKey.P);
        output.WriteBlob(priv.DsaKey.Q);
        output.WriteBlob(priv.DsaKey.G);
        output.WriteBlob(priv.DsaKey.Y);
      }
      else if (priv.KeyType == 3)
      {
        // Only curve ids 0, 1 and 2 have an SSH key type here; any other ECDSA curve throws.
        if (priv.EcdsaKey.GetCurve() == 0)
          output.WriteString(EcdsaP256KeyType);
        else if (priv.EcdsaKey.GetCurve() == 1)
          output.WriteString(EcdsaP384KeyType);
        else if (priv.EcdsaKey.GetCurve() == 2)
          output.WriteString(EcdsaP521KeyType);
        else throw new EngineException(
          288, "Unsupported key algorithm");

        // The curve name comes after the type name. A fresh CurveNames is filled with the curve id
        // and the padded coordinates so that EncodePoint(false) yields an uncompressed point of
        // fixed width.
        output.WriteString(EcKeyData.GetCurveName(priv.EcdsaKey.GetCurve()));
        key = new CurveNames();
        key.Curve = priv.EcdsaKey.GetCurve();
        key.X = CurveNames.PadLeft(priv.EcdsaKey.X, key.GetFieldLength());
        key.Y = CurveNames.PadLeft(priv.EcdsaKey.Y, key.GetFieldLength());
        output.WriteBlob(key.EncodePoint(false));
      }
      else if (priv.KeyType == 4)
      {
        // EdDSA accepts only curve ids 3 and 4 and writes the raw public key as a single blob.
        if (priv.EdDsaKey.GetCurve() == 3)
          output.WriteString(Ed25519KeyType);
        else if (priv.EdDsaKey.GetCurve() == 4)
          output.WriteString(Ed448KeyType);
        else throw new EngineException(
          288, "Invalid EdDSA algorithm.");
        output.WriteBlob(priv.EdDsaKey.PublicKey);
      }
      else throw new EngineException(
        288, "Unsupported key algorithm");

      // The pretty form wraps the same binary data in an SSH2 PEM block with the given line width
      // and comment, and the single-line form below is skipped.
      if (makePretty)
      {
        return StringHelper.FromBytes(StringHelper.EncodeSsh2Pem(
          output.ToArray(), "SSH2 PUBLIC KEY", 4, newLineWidth, comment));
      }

      // Every unsupported type or curve has already thrown above, so one of these prefixes is
      // always chosen. Each prefix ends in the space that separates it from the base64 text.
      string s = "";
      if (priv.KeyType == 1)
        s = "ssh-rsa ";
      else if (priv.KeyType == 2)
        s = "ssh-dss ";
      else if (priv.KeyType == 3)
      {
        if (priv.EcdsaKey.GetCurve() == 0)
          s = "ecdsa-sha2-nistp256 ";
        else if (priv.EcdsaKey.GetCurve() == 1)
          s = "ecdsa-sha2-nistp384 ";
        else if (priv.EcdsaKey.GetCurve() == 2)
          s = "ecdsa-sha2-nistp521 ";
      }
      else if (priv.KeyType == 4)
      {
        if (priv.EdDsaKey.GetCurve() == 3)
          s = "ssh-ed25519 ";
        else if (priv.EdDsaKey.GetCurve() == 4)
          s = "ssh-ed448 ";
      }

      // Line breaks inserted by the base64 encoder are removed so the key stays on one line,
      // giving "ssh-rsa <base64>" or "ssh-rsa <base64> comment".
      s += StringHelper.ToAsciiString(StringHelper.Base64Encode(output.ToArray())).Replace("\r\n", "");
      // The comment is added after one space, and only when it is non-empty.
      if (comment.Length > 0)
        s += " " + comment;
      return s;
    }

    /// <summary>
    /// Export a private key to the SSH2 encrypted private key format.
    /// </summary>
    ///
    /// <param name="priv">The key.</param>
    ///
    /// <param name="newLineWidth">The output width.</param>
    ///
    /// <param name="comment">The comment.</param>
    ///
    /// <param name="passWord">The password. Empty string for no encryption.</param>
    ///
    /// <returns>The exported private key.</returns>
    public static string ExportSsh2PrivateKey(
      KeyStore priv, int newLineWidth,
      string comment, string passWord)
    {
      // A null comment becomes empty. passWord is read through Length below, so it must not be
      // null; an empty password means no encryption.
      if (comment == null)
        comment = "";

      // The inner buffer holds the key material. Its first four bytes are a placeholder that is
      // overwritten with the buffer length once every field is written.
      PacketBuffer output = new PacketBuffer();

      output.WriteInt32(0);

      if (priv.KeyType == 1)
      {
        // Each number is written as a 32-bit bit count followed by its raw bytes; a 256-byte
        // modulus gets the count 2048. RSA order is exponent, D, modulus, InverseQ, Q, P.
        output.WriteInt32(8 * priv.RsaKey.Exponent.Length);
        output.WriteBytes(priv.RsaKey.Exponent);
        output.WriteInt32(8 * priv.RsaKey.D.Length);
        output.WriteBytes(priv.RsaKey.D);
        output.WriteInt32(8 * priv.RsaKey.Modulus.Length);
        output.WriteBytes(priv.RsaKey.Modulus);
        output.WriteInt32(8 * priv.RsaKey.InverseQ.Length);
        output.WriteBytes(priv.RsaKey.InverseQ);
        output.WriteInt32(8 * priv.RsaKey.Q.Length);
        output.WriteBytes(priv.RsaKey.Q);
        output.WriteInt32(8 * priv.RsaKey.P.Length);
        output.WriteBytes(priv.RsaKey.P);
      }
      else if (priv.KeyType == 2)
      {
        // DSA starts with an extra zero word, then writes P, G, Q, Y and the private X, each
        // preceded by its bit count.
        output.WriteInt32(0);
        output.WriteInt32(8 * priv.DsaKey.P.Length);
        output.WriteBytes(priv.DsaKey.P);
        output.WriteInt32(8 * priv.DsaKey.G.Length);
        output.WriteBytes(priv.DsaKey.G);
        output.WriteInt32(8 * priv.DsaKey.Q.Length);
        output.WriteBytes(priv.DsaKey.Q);
        output.WriteInt32(8 * priv.DsaKey.Y.Length);
        output.WriteBytes(priv.DsaKey.Y);
        output.WriteInt32(8 * priv.DsaKey.X.Length);
        output.WriteBytes(priv.DsaKey.X);
      }
      else if (priv.KeyType == 3)
      {
        // ECDSA writes the word 1, the curve name and only the private scalar D with its bit
        // count. No public point is stored.
        output.WriteInt32(1);
        output.WriteString(EcKeyData.GetCurveName(priv.EcdsaKey.Curve));
        output.WriteInt32(8 * priv.EcdsaKey.D.Length);
        output.WriteBytes(priv.EcdsaKey.D);
      }
      else throw new EngineException(
          288, "Unsupported key algorithm");

      // Replaces the leading placeholder with the length now held by the inner buffer.
      output.SetInt32(0, output.GetDataLength());

      // The outer buffer forms the header: a fixed integer, a length placeholder at offset 4, the
      // key-type description and the cipher name, followed by the inner data as one blob.
      PacketBuffer output2 = new PacketBuffer();
      string s = "";
      switch (priv.KeyType)
      {
        case 1:
          s = "if-modn{sign{rsa-pkcs1-sha1},encrypt{rsa-pkcs1v2-oaep}}";
          break;
        case 2:
          s = "dl-modp{sign{dsa-nist-sha1},dh{plain}}";
          break;
        case 3:
          s = "ec-modp";
          break;
      }
      // A non-empty password selects "3des-cbc"; otherwise the cipher is "none". Only the inner
      // key data is encrypted, and the header stays readable.
      string cipher = passWord.Length > 0 ? "3des-cbc" : "none";
      output2.WriteInt32(1064303083);
      output2.WriteInt32(0);
      output2.WriteString(s);
      output2.WriteString(cipher);
      byte[] plaintext = output.ToArray();

      if (passWord.Length > 0)
        plaintext = Encrypt3Des(plaintext, passWord, null, true);

      output2.WriteBlob(plaintext);
      // The outer length at offset 4 is set only after the blob is written, so it covers the whole
      // structure.
      output2.SetInt32(4, output2.GetDataLength());

      return StringHelper.FromBytes(StringHelper.EncodeSsh2Pem(
        output2.ToArray(), "SSH2 ENCRYPTED PRIVATE KEY",
        4, newLineWidth, comment));
    }

    /// <summary>
    /// Fixes the cipher to aes256-cbc and uses BlockLength as the bcrypt round count. With an empty
    /// password the encoder drops both and writes the key unencrypted.
    /// </summary>
    public static string ExportOpenSshPrivateKey(
      KeyStore priv, string passWord, string comment)
    {
      byte[] blob = EncodeOpenSshPrivateKeyBytes(priv, passWord, comment, "aes256-cbc",
        BlockLength);
      return StringHelper.FromBytes(StringHelper.EncodePem(blob, "OPENSSH PRIVATE KEY"));
    }

    /// <summary>
    /// Exports a private key in Blob format.
    /// </summary>
    ///
    /// <param name="priv">The key.</param>
    ///
    /// <returns>The encoded key.</returns>
    public static byte[] ExportPrivateKeyBlob(KeyStore priv)
    {
      // A key without private material throws instead of producing a public-only blob.
      if (priv.HasPrivateKeyMaterial() == false)
        throw new EngineException(271,
          "Cannot export the private key.");

      if (priv.IsRsa())
      {
        RSAParameters par = priv.ExportRsaPrivateParameters();
        ByteBuffer2 output = new ByteBuffer2();

        // Normalization happens before any length is read, because the header records the lengths
        // of the normalized arrays.
        CryptoHelpers.NormalizeRsaParameters(ref par); // Ensure minimum size for needed key parameters.
        // The bit length is the modulus byte count times 8, done as a shift by 3; a 256-byte
        // modulus gives 2048.
        int nBitLen = par.Modulus.Length << 3;

        // The header is the magic, then the bit length and the byte lengths of exponent, modulus,
        // P and Q, each as a 4-byte integer. The values follow in that order, and D and the CRT
        // values are not written. ImportPublicKeyBlob reads this same layout.
        output.Append(BCryptNative.RsaPrivateMagic);
        output.Append(StringHelper.IntToBytes(nBitLen, 4));
        output.Append(StringHelper.IntToBytes(par.Exponent.Length, 4));
        output.Append(StringHelper.IntToBytes(par.Modulus.Length, 4));
        output.Append(StringHelper.IntToBytes(par.P.Length, 4));
        output.Append(StringHelper.IntToBytes(par.Q.Length, 4));
        output.Append(par.Exponent);
        output.Append(par.Modulus);
        output.Append(par.P);
        output.Append(par.Q);
        return output.ToArray();
      }

      if (priv.IsEcdsa())
      {
        // ECDSA blobs are produced by CurveNames.ExportBlob from the private parameters. Every
        // other key type falls through to the throw.
        return CurveNames.ExportBlob(priv.ExportEcdsaPrivateParameters(), true, false);
      }

      throw new EngineException(288,
      "Cannot export the key: The public key algorithm is not supported.");
    }

    /// <summary>
    /// Returns the algorithm identifier for the designated key type.
    /// Internal method. Do not use.
    /// </summary>
    ///
    /// <param name="ident">The key type.</param>
    public static string GetPublicKeyAlgorithmName(int ident)
    {
      // Only key types 1 and 3 have an algorithm name. Any other value, DSA and EdDSA included,
      // raises CryptographicException rather than EngineException.
      if (ident == 1)
      {
        return BCryptNative.RsaAlgorithm;
      }

      if (ident == 3)
      {
        return BCryptNative.EcdsaAlgorithm;
      }

      throw new CryptographicException("Unsupported public key algorithm.");
    }

    /// <summary>
    /// Import a Public Key object into a key.
    /// Internal method. Do not use.
    /// </summary>
    ///
    /// <param name="bytes">The data.</param>
    public static KeyStore ImportPublicKeyBlob(byte[] bytes)
    {
      KeyStore k = new KeyStore();
      // The first four bytes, read as text, choose the parser: a prefix of "RSA" or "EC".
      string type = StringHelper.BytesToString(bytes, 0, 4);

      if (type.StartsWith("RSA", StringComparison.Ordinal))
      {
        k.KeyType = 1;
        // p is the read offset. After the 4-byte magic, the bit length is read and discarded, then
        // the four byte lengths are read, so the values start at offset 24.
        int p = 4;
        StringHelper.ReadInt(bytes, p, 4);
        p += 4;
        int e = (int)StringHelper.ReadInt(bytes, p, 4);
        p += 4;
        int n = (int)StringHelper.ReadInt(bytes, p, 4);
        p += 4;
        int s = (int)StringHelper.ReadInt(bytes, p, 4);
        p += 4;
        int q = (int)StringHelper.ReadInt(bytes, p, 4);
        p += 4;
        // Values are copied in the order exponent, modulus, P, Q. With e = 3 and n = 256, the
        // exponent occupies offsets 24 to 26 and the modulus 27 to 282. A length that runs past
        // the array makes Array.Copy throw.
        k.RsaKey.Exponent = new byte[e];
        Array.Copy(bytes, p, k.RsaKey.Exponent, 0, e);
        p += e;
        k.RsaKey.Modulus = new byte[n];
        Array.Copy(bytes, p, k.RsaKey.Modulus, 0, n);
        p += n;
        k.RsaKey.P = new byte[s];
        Array.Copy(bytes, p, k.RsaKey.P, 0, s);
        p += s;
        k.RsaKey.Q = new byte[q];
        Array.Copy(bytes, p, k.RsaKey.Q, 0, q);
        // The parameters are normalized as in the exporter, then restored through CngRsaKey, with
        // RsaKey passed by reference.
        CryptoHelpers.NormalizeRsaParameters(ref k.RsaKey);
        CngRsaKey importer = new CngRsaKey();
        importer.RestoreKeyParameters(ref k.RsaKey);
        return k;
      }
      else if (type.StartsWith("EC", StringComparison.Ordinal))
      {
        // EC blobs are parsed entirely by ImportBlob.
        k.KeyType = 3;
        k.EcdsaKey.ImportBlob(bytes);
        return k;
      }

      // Any other four-byte prefix is rejected.
      throw new CryptographicException("Unsupported public key algorithm.");
    }

    /// <summary>
    /// Export a private key or public key to the New PEM OpenSSH format.
    /// </summary>
    ///
    /// <param name="key">The key.</param>
    ///
    /// <param name="password">The password.</param>
    ///
    /// <param name="comment">The comment.</param>
    ///
    /// <param name="cipherArg">The cipher.</param>
    ///
    /// <param name="rounds">The rounds, for bcrypt. If 0 (either not using bcrypt or not given) a default number of rounds will be used.</param>
    ///
    /// <returns>The exported key.</returns>
    public static byte[] EncodeOpenSshPrivateKeyBytes(
      KeyStore key, string password, string comment, string cipherArg,
      int rounds)
    {
      // The kdf is "bcrypt" whenever a password is given. A rounds value of zero or less falls
      // back to BlockLength.
      const string WHERE_BCRYPT = "bcrypt";
      string kdf_name = WHERE_BCRYPT;
      byte[] key_bytes = new byte[32];
      byte[] iv_bytes = new byte[BlockLength];
      int blocksize = BlockLength;
      if (rounds <= 0)
        rounds = BlockLength; // used for bcrypt
      string cipher;

      // Without a password, both the cipher and the kdf are "none", and cipherArg is ignored.
      if (StringHelper.IsNullOrEmpty(password))
      {
        cipher = "none";
        kdf_name = "none";
      }
      else
      {
        // With a password, only aes256-cbc is accepted; an empty cipherArg also means aes256-cbc.
        if (StringHelper.IsNullOrEmpty(cipherArg))
          cipher = "aes256-cbc";
        else if (StringHelper.AreEqual(cipherArg, "aes256-cbc"))
          cipher = cipherArg;
        else
          throw new EngineException(283,
            "Cannot encode certificate: unsupported encryption algorithm " +
            cipherArg);
      }

      // The header is the format id as a C string, followed by the cipher name, the kdf name and
      // then the kdf options.
      PacketBuffer output = new PacketBuffer();
      output.WriteCString(OpenSshKeyFormatId);
      output.WriteString(cipher);
      output.WriteString(kdf_name);

      try
      {
        // For bcrypt, a fresh random salt of BlockLength bytes is drawn, and key_bytes and
        // iv_bytes are filled before any key data is written. The salt and round count are stored
        // so a reader can derive the same key.
        if (StringHelper.AreEqual(kdf_name, WHERE_BCRYPT))
        {
          byte[] salt = CryptoProvider.GenerateRandomBytes(BlockLength);
          BcryptPbkdf(password, kdf_name, salt, rounds, key_bytes, iv_bytes);
          PacketBuffer kdfOpt = new PacketBuffer();
          kdfOpt.WriteBlob(salt);
          kdfOpt.WriteInt32(rounds);
          output.WriteBlob(kdfOpt.ToArray());
        }
        else if (StringHelper.AreEqual(kdf_name, "none"))
        {
          // The "none" kdf stores an empty options string.
          output.WriteString("");
        }

        output.WriteInt32(1); // Number of keys

        // The private section starts with the same random 32-bit value written twice, which gives
        // a reader two fields to compare after decrypting.
        int rand = CryptoProvider.NextRandomInt();
        PacketBuffer publicHolder = new PacketBuffer();
        PacketBuffer privateHolder = new PacketBuffer();

        privateHolder.WriteInt32(rand);
        privateHolder.WriteInt32(rand);

        // The public blob goes into the outer buffer immediately. The private section repeats the
        // public fields and adds the secret ones. RSA private order is modulus, exponent, D,
        // InverseQ, P, Q, unlike the exponent-then-modulus public order.
        if (key.IsRsa())
        {
          RSAParameters param = key.ExportRsaPrivateParameters();
          publicHolder.WriteString(RsaKeyType);
          publicHolder.WriteBlob(param.Exponent);
          publicHolder.WriteBlob(param.Modulus);
          output.WriteBlob(publicHolder.ToArray());

          privateHolder.WriteString(RsaKeyType);
          privateHolder.WriteBlob(param.Modulus);
          privateHolder.WriteBlob(param.Exponent);
          privateHolder.WriteBlob(param.D);
          privateHolder.WriteBlob(param.InverseQ);
          privateHolder.WriteBlob(param.P);
          privateHolder.WriteBlob(param.Q);
        }
        else if (key.IsDsa())
        {
          // DSA writes P, Q, G and Y in both sections and adds X only to the private one.
          publicHolder.WriteString(DsaKeyType);
          DSAParameters param2 = key.ExportDsaPrivateParameters();

          publicHolder.WriteBlob(param2.P);
          publicHolder.WriteBlob(param2.Q);
          publicHolder.WriteBlob(param2.G);
          publicHolder.WriteBlob(param2.Y);

          output.WriteBlob(publicHolder.ToArray());

          privateHolder.WriteString(DsaKeyType);
          privateHolder.WriteBlob(param2.P);
          privateHolder.WriteBlob(param2.Q);
          privateHolder.WriteBlob(param2.G);
          privateHolder.WriteBlob(param2.Y);
          privateHolder.WriteBlob(param2.X);
        }
        else if (key.IsEcdsa())
        {
          CurveNames param = key.ExportEcdsaPrivateParameters();
          int curveId = param.Curve;

          string curveText;
          // Only curve ids 0, 1 and 2 are encodable. The key type name and the curve text must
          // agree, so both are chosen in the same branch.
          if (curveId == 0)
          {
            publicHolder.WriteString(EcdsaP256KeyType);
            privateHolder.WriteString(EcdsaP256KeyType);
            curveText = "nistp256";
          }
          else if (curveId == 1)
          {
            publicHolder.WriteString(EcdsaP384KeyType);
            privateHolder.WriteString(EcdsaP384KeyType);
            curveText = "nistp384";
          }
          else if (curveId == 2)
          {
            publicHolder.WriteString(EcdsaP521KeyType);
            privateHolder.WriteString(EcdsaP521KeyType);
            curveText = "nistp521";
          }
          else throw new EngineException(
            283, "Unsupported algorithm.");

          // The same uncompressed point goes into both sections, and the private section adds D.
          byte[] q = param.EncodePoint(false);

          publicHolder.WriteString(curveText);
          publicHolder.WriteBlob(q);
          output.WriteBlob(publicHolder.ToArray());

          privateHolder.WriteString(curveText);
          privateHolder.WriteBlob(q);
          privateHolder.WriteBlob(param.D);
        }
        else if (key.IsEdDsa())
        {
          // EDDSA private key.
          CurveNames param = key.ExportEdDsaPrivateParameters();
          byte[] x = param.PublicKey;
          // Curve id 3 selects the Ed25519 type name, and any other curve id is written as Ed448.
          string ident = (param.Curve == 3) ?
            Ed25519KeyType : Ed448KeyType;

          publicHolder.WriteString(ident);
          publicHolder.WriteBlob(x);
          output.WriteBlob(publicHolder.ToArray());

          byte[] priv_x = param.PrivateKey;
          PacketBuffer holder = new PacketBuffer();
          holder.WriteString(ident);
          holder.WriteBlob(x);

          // The private blob is the private key bytes followed by the public key; a 32-byte key
          // pair gives 32 + 32 = 64 bytes.
          byte[] combined = new byte[priv_x.Length + x.Length];
          ArrayUtil.Copy(priv_x, 0, combined,
            0, priv_x.Length);
          ArrayUtil.Copy(x, 0, combined, priv_x.Length, x.Length);
          holder.WriteBlob(combined);
          // The nested holder is copied raw, not as a blob, so its type name and public key sit at
          // the same level as the other keys' fields.
          privateHolder.WriteBytes(holder.ToArray());
        }
        else
          throw new EngineException("Unsupported key algorithm.");

        // The comment is the last field before the padding.
        privateHolder.WriteString(comment);

        // Pad out to 16, for compatibility with the ssh client program.
        int paddingSize = blocksize - privateHolder.GetDataLength() % blocksize;
        // Padding extends the section to a multiple of blocksize with the bytes 1, 2, 3 and so on.
        // With a block size of 16 and 37 bytes, 37 % 16 = 5 gives 11 bytes valued 1 to 11, and an
        // already aligned length gets a full block of 16.
        byte[] padding = new byte[paddingSize];
        for (int i = 0; i < paddingSize; i++)
          padding[i] = (byte)(i + 1);
        privateHolder.WriteBytes(padding);
        byte[] bytes2 = privateHolder.ToArray();

        if (StringHelper.AreEqual(cipher, "aes256-cbc"))
        {
          // Encrypt the private key with the given key and IV.
          CryptoProvider enc = new CryptoProvider();
          // No cipher padding is set, so encryption depends on the padding above to make the
          // length a whole number of blocks.
          enc.InitializeSymmetric("aes", key_bytes, iv_bytes, false, CipherMode.CBC,
            PaddingMode.None);
          try
          {
            bytes2 = enc.EncryptBlocks(bytes2, 0, bytes2.Length, true);
          }
          catch (Exception e)
          {
            // Any failure inside encryption is rethrown as EngineException, keeping the original
            // message.
            throw new EngineException(283, EngineException.GetMessage(e));
          }
        }
        // The private section, encrypted or not, is written as the final blob.
        output.WriteBlob(bytes2);
      }
      catch (CryptographicException ex)
      {
        // A CryptographicException from any step in the try, such as salt generation, key
        // derivation or parameter export, becomes an EngineException with a prefixed message.
        throw new EngineException(271,
          "Failed to encode OpenSSH private key: " + EngineException.GetMessage(ex));
      }
      return output.ToArray();
    }

    /// <summary>
    /// Incrementally compute a bcrypt hash, in the way required for encrypted
    /// OpenSSH private keys.
    /// The key and iv parameters must be allocated to given lengths 32 and 16
    /// using "byte[] key_bytes = new byte[32];" etc.,
    /// before calling this method.
    /// </summary>
    ///
    /// <param name="password">The password.</param>
    ///
    /// <param name="kdfName">A string, currently only bcrypt is supported.</param>
    ///
    /// <param name="salt">The salt (16 bytes).</param>
    ///
    /// <param name="rounds">The number of bcrypt rounds.</param>
    ///
    /// <param name="key">Returns the output key (32 bytes allocated).</param>
    ///
    /// <param name="iv">Returns the output IV (16 bytes allocated).</param>
    public static void BcryptPbkdf(
      string password, string kdfName, byte[] salt, int rounds, byte[] key,
      byte[] iv)
    {
      // Any kdfName other than "bcrypt" returns without touching key or iv.
      if (StringHelper.AreEqual(kdfName, "bcrypt"))
      {
        const string WHERE_BCRYPT_HASH = "sha512";

        // FIPS mode and platform crypto mode are both refused before any hashing starts.
        if (CryptoProvider.IsFipsMode())
        {
          throw new EngineException(
            PdfConstants.FipsNotSupportedError, "OpenSSH formatted keys are not supported in FIPS " +
            "compliance mode.");
        }

        if (CryptoProvider.IsPlatformMode())
        {
          throw new EngineException(
            271,
            "OpenSSH formatted keys are not supported with platform crypto " +
            "API.");
        }

        // 48 output bytes cover a 32-byte key plus a 16-byte IV. behaviors = (48 + 31) / 32 = 2
        // hash blocks, and minBytes = (48 + 1) / 2 = 24 bytes taken from each block.
        byte[] keyIv = new byte[48];
        byte[] bcryptHash = new byte[32];
        byte[] origHash = new byte[32];
        int keylen = 48;
        int behaviors = ((keylen + 32 - 1) / 32);

        // The number of bytes to copy after each round is so we minimize the
        // number of rounds.
        int minBytes = ((keylen + behaviors - 1) / behaviors);
        int remainBytes = keylen;

        CryptoProvider mac = new CryptoProvider();
        mac.InitializeHash(WHERE_BCRYPT_HASH);
        // The password is UTF-8 encoded and hashed once with SHA-512. The salt is copied into
        // input, which has four spare bytes for the block counter.
        byte[] pass = StringHelper.Utf8Bytes(password);
        byte[] passHash = mac.ComputeHashFinal(pass);
        byte[] input = new byte[salt.Length + 4];
        SystemUtilities.CopyBytes(salt, 0, input, 0, salt.Length);
        int count = 1;
        while (remainBytes > 0)
        {
          // The counter is written big-endian after the salt; count 1 gives the bytes 0, 0, 0, 1.
          input[salt.Length] = (byte)((count & 0xff000000) >> 24);
          input[salt.Length + 1] = (byte)((count & 0xff0000) >> 16);
          input[salt.Length + 2] = (byte)((count & 0xff00) >> 8);
          input[salt.Length + 3] = (byte)(count & 0xff);
          byte[] countHash = mac.ComputeHashFinal(input);
          // The first bcrypt output for this block is kept in bcryptHash and also copied into
          // origHash, which then carries the chain through the remaining rounds.
          BlowfishEngine.BcryptHash(passHash, countHash, bcryptHash);

          Array.Copy(bcryptHash, 0, origHash, 0, origHash.Length);
          // Each later round hashes the previous output, runs bcrypt again and XORs the result
          // into bcryptHash. When rounds is 1 or less, only the first output is kept.
          for (int i = 1; i < rounds; i++)
          {
            countHash = mac.ComputeHashFinal(origHash);
            BlowfishEngine.BcryptHash(passHash, countHash, origHash);
            for (int j = 0; j < 32; j++)
            {
              bcryptHash[j] ^= origHash[j];
            }
          }

          // Output bytes are interleaved: byte j of block count goes to keyIv[j * 2 + count - 1].
          // Block 1 fills the even positions 0 to 46 and block 2 the odd positions 1 to 47, while
          // remainBytes drops from 48 to 24 to 0, which ends the loop.
          int rc = minBytes;
          minBytes = (minBytes > remainBytes ? remainBytes : minBytes);
          for (int j = 0; j < minBytes; j++)
          {
            int setIndex = (j * behaviors + (count - 1));
            if (setIndex >= keylen)
            {
              rc = j;
              break;
            }
            keyIv[setIndex] = bcryptHash[j];
          }
          remainBytes -= rc;
          count++;
        }
        // The key is taken from the start of keyIv and the IV from offset 32. key may be at most
        // 48 bytes and iv at most 16, otherwise Array.Copy throws.
        Array.Copy(keyIv, 0, key, 0, key.Length);
        Array.Copy(keyIv, 32, iv, 0, iv.Length);
      }
    }

    /// <summary>
    /// Exports a key to the given format.
    /// </summary>
    ///
    /// <param name="key">The key.</param>
    ///
    /// <param name="format">The format, "PKCS8" or "PKCS1".</param>
    ///
    /// <returns>The exported key.</returns>
    public static string ExportToFormat(KeyStore key, string format)
    {
      // Format names are compared exactly and case-sensitively.
      if (format.Equals("PKCS8"))
        return ExportPkcs8(key);


      if (format.Equals("PKCS1"))
      {
        // The PKCS1 branch writes the stored RsaKey or DsaKey directly. It skips the
        // Export*Parameters step and the public/private split used by ExportPkcs1.
        switch (key.KeyType)
        {
          case 1:
            return ExportRsaPem(key.RsaKey);
          case 2:
            return ExportDsaPem(key.DsaKey);
        }
        throw new EngineException(
          "Cannot export to PKCS1.");
      }

      // Any other format string throws.
      throw new EngineException(
        "Unknown format.");
    }

    /// <summary>
    /// Imports the parameters from asn to a given key.
    /// Implementation details, do not call directly.
    /// </summary>
    ///
    /// <param name="key">The key to be filled in.</param>
    ///
    /// <param name="obj">The parameters of the key in asn format.</param>
    public static void ImportKeyData(KeyStore key, KeyDataBase obj)
    {
      // Reset runs first so nothing from a previous key remains. Each field below is copied only
      // when obj has it, so absent fields keep their reset state.
      key.Reset();
      if (obj.GetKeyType() == 1)
      {
        // The RSA fields are copied into the RsaKey parameters; CrtCoefficient becomes InverseQ
        // and PrivateExponent becomes D.
        RsaKeyData otherAsn = (RsaKeyData)obj;
        key.KeyType = 1;

        if (otherAsn.PublicExponent != null)
          key.RsaKey.Exponent = otherAsn.PublicExponent.GetBytes();

        if (otherAsn.Modulus != null)
          key.RsaKey.Modulus = otherAsn.Modulus.GetBytes();

        if (otherAsn.PrimeP != null)
          key.RsaKey.P = otherAsn.PrimeP.GetBytes();

        if (otherAsn.PrimeQ != null)
          key.RsaKey.Q = otherAsn.PrimeQ.GetBytes();

        if (otherAsn.PrimeExponentP != null)
          key.RsaKey.DP = otherAsn.PrimeExponentP.GetBytes();

        if (otherAsn.PrimeExponentQ != null)
          key.RsaKey.DQ = otherAsn.PrimeExponentQ.GetBytes();

        if (otherAsn.CrtCoefficient != null)
          key.RsaKey.InverseQ = otherAsn.CrtCoefficient.GetBytes();

        if (otherAsn.PrivateExponent != null)
          key.RsaKey.D = otherAsn.PrivateExponent.GetBytes();
      }
      else if (obj.GetKeyType() == 2)
      {
        // For DSA, Prime, SubPrime, Generator, PublicValue and PrivateValue become P, Q, G, Y and
        // X.
        DsaKeyData otherAsn = (DsaKeyData)obj;
        key.KeyType = 2;

        if (otherAsn.Prime != null)
          key.DsaKey.P = otherAsn.Prime.GetBytes();

        if (otherAsn.SubPrime != null)
          key.DsaKey.Q = otherAsn.SubPrime.GetBytes();

        if (otherAsn.Generator != null)
          key.DsaKey.G = otherAsn.Generator.GetBytes();

        if (otherAsn.PublicValue != null)
          key.DsaKey.Y = otherAsn.PublicValue.GetBytes();

        if (otherAsn.PrivateValue != null)
          key.DsaKey.X = otherAsn.PrivateValue.GetBytes();
      }
      else if (obj.GetKeyType() == 3)
      {
        EcKeyData otherAsn = (EcKeyData)obj;
        // The curve id is set before the coordinates, because the X, Y and D values are
        // left-padded to this same key's GetFieldLength.
        key.KeyType = otherAsn.GetKeyType();
        key.EcdsaKey.Curve = otherAsn.CurveId;

        if (otherAsn.PointX != null)
          key.EcdsaKey.X = CurveNames.PadLeft(otherAsn.PointX.GetBytes(), key.EcdsaKey.GetFieldLength());

        if (otherAsn.PointY != null)
          key.EcdsaKey.Y = CurveNames.PadLeft(otherAsn.PointY.GetBytes(), key.EcdsaKey.GetFieldLength());

        if (otherAsn.PrivateValue != null)
          key.EcdsaKey.D = CurveNames.PadLeft(otherAsn.PrivateValue.GetBytes(), key.EcdsaKey.GetFieldLength());
      }
      else if (obj.GetKeyType() == 4)
      {
        EdDsaKeyData otherAsn = (EdDsaKeyData)obj;
        // The EdDSA public and private bytes are copied as given, with no padding. Their presence
        // is tested through GetPublicKey and GetPrivateKey, but the values are taken from the
        // PublicKeyBytes and PrivateKeyBytes properties.
        key.KeyType = otherAsn.GetKeyType();
        key.EdDsaKey.Curve = otherAsn.AlgorithmId;

        if (otherAsn.GetPublicKey() != null)
          key.EdDsaKey.PublicKey = otherAsn.PublicKeyBytes;

        if (otherAsn.GetPrivateKey() != null)
          key.EdDsaKey.PrivateKey = otherAsn.PrivateKeyBytes;
      }
    }
  }
}

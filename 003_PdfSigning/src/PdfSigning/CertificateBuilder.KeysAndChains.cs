/*
 * Reads key material into a KeyStoreEntry, writes it back out in many formats, and orders
 * certificate chains. The import methods pick a numeric KeyType from a PEM header or an algorithm
 * OID. The error texts and CreateKeyByAlgorithm show 1 as RSA, 2 as DSA, 3 as EC and 4 as the Ed/X
 * curve keys. The DER bytes then go to ParseKeyData, which fills the private parameter set of that
 * type; ParseLegacyKeyData reads the public-key forms of the same layouts. ExportKey reads a
 * CertificateStore and dispatches on a format name to the exporters, sometimes by calling itself
 * with a narrower format. The chain helpers link a certificate to its issuers by DN comparison and
 * signature checks and append what they find to lists.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using PdfSigning;
using App.Core;
namespace PdfSigning {
  internal partial class CertificateBuilder {

    /// <summary>
    /// Fills only the public half of an entry whose KeyType is already set. With pkcs8 set, keyblob
    /// is read as an outer SEQUENCE whose child 0 is an AlgorithmIdentifier and whose child 1 is a
    /// BIT STRING holding the key; without it, the blob is the bare key SEQUENCE. Every exception,
    /// including the unknown-type one thrown inside the try, is caught and rethrown as code 280
    /// with "Error decoding key: " in front, so callers see one exception type whatever failed.
    /// </summary>
    private static void ParseLegacyKeyData(KeyStoreEntry keypair, byte[] keyblob, bool pkcs8) {
      string error = "";
      try {
        DerStream rootNode = new DerStream(keyblob);
        rootNode.ParseAll();
        if (keypair.KeyType == 1) {
          if (pkcs8) {
            // ReadLeadingOid returns an empty string rather than throwing when there is no leading
            // AlgorithmIdentifier, so a malformed blob fails this comparison and ends up in the
            // catch below.
            string algOID = ReadLeadingOid(keyblob);
            if (!"1.2.840.113549.1.1.1".Equals(algOID) && !"1.2.840.113549.1.1.10".Equals(algOID)) {
              throw new Exception("Invalid PKCS8 RSA key data.");
            }
            // The key sits inside the BIT STRING at child 1; its content is parsed as a new DER
            // tree whose first two integers are the modulus and exponent.
            rootNode = new DerStream(rootNode.GetChild(1).ReadBitString());
            rootNode.ParseAll();
            keypair.RsaParameters.Modulus = rootNode.GetChild(0).ReadBytes();
            keypair.RsaParameters.Exponent = rootNode.GetChild(1).ReadBytes();
          } else {
            // Bare form: the SEQUENCE holds the modulus and exponent directly as children 0 and 1.
            keypair.RsaParameters.Modulus = rootNode.GetChild(0).ReadBytes();
            keypair.RsaParameters.Exponent = rootNode.GetChild(1).ReadBytes();
          }
        } else if (keypair.KeyType == 2) {
          if (pkcs8) {
            if (!"1.2.840.10040.4.1".Equals(ReadLeadingOid(keyblob))) {
              throw new System.Exception("Invalid PKCS8 DSA key data");
            }
            // P, Q and G are the three children of the AlgorithmIdentifier's parameters, reached
            // as child 1 of child 0.
            keypair.DsaParameters.P = rootNode.GetChild(0).GetChild(1).GetChild(0).ReadBytes();
            keypair.DsaParameters.Q = rootNode.GetChild(0).GetChild(1).GetChild(1).ReadBytes();
            keypair.DsaParameters.G = rootNode.GetChild(0).GetChild(1).GetChild(2).ReadBytes();
            rootNode = new DerStream(rootNode.GetChild(1).ReadBitString());
            rootNode.ParseAll();
            // The BIT STRING content is a single INTEGER, so the reparsed root itself is read as Y
            // rather than one of its children.
            keypair.DsaParameters.Y = rootNode.ReadBytes();
          } else {
            // Bare form: four integers in the order P, Q, G, Y.
            keypair.DsaParameters.P = rootNode.GetChild(0).ReadBytes();
            keypair.DsaParameters.Q = rootNode.GetChild(1).ReadBytes();
            keypair.DsaParameters.G = rootNode.GetChild(2).ReadBytes();
            keypair.DsaParameters.Y = rootNode.GetChild(3).ReadBytes();
          }
        } else if (keypair.KeyType == 3) {
          // The leading OID is checked here whatever the pkcs8 flag says, so this branch only
          // accepts the wrapped layout.
          if (!"1.2.840.10045.2.1".Equals(ReadLeadingOid(keyblob))) {
            throw new System.Exception("Invalid PKCS8 ECC key data");
          }
          // Tag 0x30 marks a SEQUENCE of explicit curve parameters, which are parsed and mapped to
          // a curve ID; any other tag is read as a named-curve OID.
          if (rootNode.GetChild(0).GetChild(1).GetTag() == 0x30) {
            EcDomainParameters parms = ParseEcPrivateKey(rootNode.GetChild(0).GetChild(1).ReadBytes());
            keypair.EcParameters.CurveId = EcKeyData.GetCurveIdFromParameters(parms);
          } else {
            keypair.EcParameters.SetCurveOid(rootNode.GetChild(0).GetChild(1).ReadOidString());
          }
          // The public point is the BIT STRING at child 1 of the outer structure.
          keypair.EcParameters.SetPublicKey(rootNode.GetChild(1).ReadBitString());
        } else if (keypair.KeyType == 4) {
          // Only the OID at child 0 of the AlgorithmIdentifier is read; nothing after it is used.
          keypair.EdParameters.SetCurveOid(rootNode.GetChild(0).GetChild(0).ReadOidString());
          keypair.EdParameters.PublicKey = rootNode.GetChild(1).ReadBitString();
        } else {
          throw new PdfException(280, "Unknown key type.");
        }
      } catch (System.Exception e) {
        // The message text is kept, and the exception is rethrown below only when that text is
        // non-empty.
        error = PdfException.GetErrorMessage(e);
      }
      if (!StringUtil.IsNullOrEmpty(error)) {
        throw new PdfException(280, "Error decoding key: " + error);
      }
    }

    // Accepts two formats:
    //  "PRIVATE KEY": base64 encoded keyblob in PKCS#8 format.
    //  "(RSA|DSA) PRIVATE KEY": base64-encoded inner keyblob (no outer header)
    public static void ImportPemPrivateKey(KeyStoreEntry keypair, string keyblobb64) {
      // The Contains tests run from most to least specific. "RSA PRIVATE KEY" also contains
      // "PRIVATE KEY", so the PKCS#8 test must come last or every PKCS#1 key would be taken as
      // PKCS#8. Each header string is also the label passed to DecodePem.
      byte[] keyblob = null;
      bool pkcs8 = false;
      if (keyblobb64.Contains("RSA PRIVATE")) {
        keyblob = StringUtil.DecodePem(StringUtil.StringToBytes(keyblobb64), "RSA PRIVATE KEY");
        keypair.KeyType = 1;
      } else if (keyblobb64.Contains("DSA PRIVATE")) {
        keyblob = StringUtil.DecodePem(StringUtil.StringToBytes(keyblobb64), "DSA PRIVATE KEY");
        keypair.KeyType = 2;
      } else if (keyblobb64.Contains("EC PRIVATE")) {
        // An "EC PRIVATE KEY" body is a bare ECPrivateKey, so pkcs8 stays false and ParseKeyData
        // reads it without the PrivateKeyInfo wrapper.
        keyblob = StringUtil.DecodePem(StringUtil.StringToBytes(keyblobb64), "EC PRIVATE KEY");
        keypair.KeyType = 3;
      } else if (keyblobb64.Contains("PRIVATE KEY")) {
        // PKCS#8
        pkcs8 = true;
        keyblob = StringUtil.DecodePem(StringUtil.StringToBytes(keyblobb64), "PRIVATE KEY");
        // The KeyType comes from the algorithm OID inside PrivateKeyInfo. The table matches
        // MapOidToKeyType, except that an unknown or unreadable OID throws code 271 here instead
        // of giving 0; ReadAlgorithmOid yields an empty string when it cannot read one.
        string algOID = ReadAlgorithmOid(keyblob);
        if (algOID.Equals("1.2.840.113549.1.1.1") || algOID.Equals("1.2.840.113549.1.1.10")) {
          keypair.KeyType = 1;
        }
        else if (algOID.Equals("1.2.840.10040.4.1")) {
          keypair.KeyType = 2;
        }
        else if (algOID.Equals("1.2.840.10045.2.1")) {
          keypair.KeyType = 3;
        }
        else if (algOID.Equals("1.3.101.112") || algOID.Equals("1.3.101.113") || algOID.Equals("1.3.101.110") || algOID.Equals("1.3.101.111")) {
          keypair.KeyType = 4;
        }
        else {
          string msg = "Unknown algorithm OID: " + algOID;
          throw new PdfException(271, msg);
        }
      } else {
        throw new PdfException(271, "Unknown key format.");
      }
      // ParseKeyData branches on KeyType, so it must run after KeyType is set above.
      ParseKeyData(keypair, keyblob, pkcs8);
    }

    /// <summary>
    /// The caller supplies KeyType, and the PKCS#8 flag is inferred from the blob. It is true when
    /// the blob opens like PrivateKeyInfo (an INTEGER, then an AlgorithmIdentifier holding an OID).
    /// Otherwise it is false and the bare per-type layout is assumed.
    /// </summary>
    public static void ImportKeyBytes(KeyStoreEntry keypair, int type, byte[] keyblob) {
      keypair.KeyType = type;
      ParseKeyData(keypair, keyblob, !StringUtil.IsNullOrEmpty(ReadAlgorithmOid(keyblob)));
    }

    /// <summary>
    /// Fills the private-key fields for an entry whose KeyType is already set. With pkcs8 the blob
    /// is PrivateKeyInfo: child 0 a version, child 1 the AlgorithmIdentifier, child 2 an OCTET
    /// STRING holding the algorithm-specific key. Without it, the blob is that inner structure
    /// itself. Any exception is folded into code 280 as in ParseLegacyKeyData.
    /// </summary>
    private static void ParseKeyData(KeyStoreEntry keypair, byte[] keyblob, bool pkcs8) {
      string error = "";
      try {
        DerStream rootNode = new DerStream(keyblob);
        rootNode.ParseAll();
        if (keypair.KeyType == 1) {
          if (pkcs8) {
            // PrivateKeyInfo, AlgIdentifier
            string algOID = ReadAlgorithmOid(keyblob);
            if (!"1.2.840.113549.1.1.1".Equals(algOID) && !"1.2.840.113549.1.1.10".Equals(algOID)) {
              throw new Exception("Invalid PKCS8 RSA key data");
            }
            // The OCTET STRING at child 2 holds the PKCS#1 key, which is parsed as a new tree.
            rootNode = new DerStream(rootNode.GetChild(2).ReadBytes());
            rootNode.ParseAll();
            // Child 0 of the PKCS#1 SEQUENCE is its version, so the eight values start at child 1.
            keypair.RsaParameters.Modulus = rootNode.GetChild(1).ReadBytes();
            keypair.RsaParameters.Exponent = rootNode.GetChild(2).ReadBytes();
            keypair.RsaParameters.D = rootNode.GetChild(3).ReadBytes();
            keypair.RsaParameters.P = rootNode.GetChild(4).ReadBytes();
            keypair.RsaParameters.Q = rootNode.GetChild(5).ReadBytes();
            keypair.RsaParameters.DP = rootNode.GetChild(6).ReadBytes();
            keypair.RsaParameters.DQ = rootNode.GetChild(7).ReadBytes();
            keypair.RsaParameters.InverseQ = rootNode.GetChild(8).ReadBytes();
          } else {
            keypair.RsaParameters.Modulus = rootNode.GetChild(1).ReadBytes();
            keypair.RsaParameters.Exponent = rootNode.GetChild(2).ReadBytes();
            keypair.RsaParameters.D = rootNode.GetChild(3).ReadBytes();
            keypair.RsaParameters.P = rootNode.GetChild(4).ReadBytes();
            keypair.RsaParameters.Q = rootNode.GetChild(5).ReadBytes();
            keypair.RsaParameters.DP = rootNode.GetChild(6).ReadBytes();
            keypair.RsaParameters.DQ = rootNode.GetChild(7).ReadBytes();
            keypair.RsaParameters.InverseQ = rootNode.GetChild(8).ReadBytes();
          }
          // Runs after both layouts and replaces the DP, DQ and InverseQ just read with values
          // computed from D, P and Q.
          ComputeCrtParameters(keypair);
        } else if (keypair.KeyType == 2) {
          if (pkcs8) {
            if (!"1.2.840.10040.4.1".Equals(ReadAlgorithmOid(keyblob))) {
              throw new System.Exception("Invalid PKCS8 DSA key data");
            }
            // P, Q and G come from the AlgorithmIdentifier parameters. The private-key OCTET
            // STRING holds only X, so Y is not set in this branch.
            keypair.DsaParameters.P = rootNode.GetChild(1).GetChild(1).GetChild(0).ReadBytes();
            keypair.DsaParameters.Q = rootNode.GetChild(1).GetChild(1).GetChild(1).ReadBytes();
            keypair.DsaParameters.G = rootNode.GetChild(1).GetChild(1).GetChild(2).ReadBytes();
            rootNode = new DerStream(rootNode.GetChild(2).ReadBytes());
            rootNode.ParseAll();
            // The OCTET STRING content is one INTEGER, read straight from the reparsed root.
            keypair.DsaParameters.X = rootNode.ReadBytes();
          } else {
            // Bare form: child 0 is a version, followed by P, Q, G, Y and X.
            keypair.DsaParameters.P = rootNode.GetChild(1).ReadBytes();
            keypair.DsaParameters.Q = rootNode.GetChild(2).ReadBytes();
            keypair.DsaParameters.G = rootNode.GetChild(3).ReadBytes();
            keypair.DsaParameters.Y = rootNode.GetChild(4).ReadBytes();
            keypair.DsaParameters.X = rootNode.GetChild(5).ReadBytes();
          }
        } else if (keypair.KeyType == 3) {
          // EC
          if (pkcs8) {
            if (!"1.2.840.10045.2.1".Equals(ReadAlgorithmOid(keyblob))) {
              throw new System.Exception("Invalid PKCS8 ECC key data");
            }
            // Curve data comes from the AlgorithmIdentifier parameters. A SEQUENCE (tag 0x30)
            // holds explicit curve values; any other tag is a named-curve OID.
            if (rootNode.GetChild(1).GetChild(1).GetTag() == 0x30) {
              EcDomainParameters spec = ParseEcPrivateKey(rootNode.GetChild(1).GetChild(1).ReadBytes());
              keypair.EcParameters.CurveId = EcKeyData.GetCurveIdFromParameters(spec);
            } else {
              keypair.EcParameters.SetCurveOid(rootNode.GetChild(1).GetChild(1).ReadOidString());
            }
            // From here on rootNode is the inner ECPrivateKey, so the code below reads the same
            // layout for PKCS#8 and bare keys.
            rootNode = rootNode.GetChild(2).GetSubReader();
            rootNode.ParseAll();
          }
          // Child 0 is a version and child 1 the private value; the optional tagged fields follow.
          keypair.EcParameters.PrivateValue = rootNode.GetChild(1).ReadBytes();
          DerStream paramsNode = null;
          DerStream publicKeyHex = null;
          // With four children both optional fields are present: parameters at child 2 and the
          // public key at child 3. Each is wrapped in an explicit tag whose content is its child
          // 0.
          if (rootNode.GetChildCount() == 4) {
            // Peek at the last element to check if there are properties
            paramsNode = rootNode.GetChild(2).GetChild(0);
            publicKeyHex = rootNode.GetChild(3).GetChild(0);
          } else if (rootNode.GetChildCount() == 3) {
            // Walk through the items to see if they match the properties
            // tag
            if ((rootNode.GetChild(2).GetTag() & 0x20) == 0x20 && (rootNode.GetChild(2).GetTag() & 0x0F) == 0) {
              paramsNode = rootNode.GetChild(2).GetChild(0);
            }
            // public key hex tag
            if ((rootNode.GetChild(2).GetTag() & 0x20) == 0x20 && (rootNode.GetChild(2).GetTag() & 0x0F) == 1) {
              publicKeyHex = rootNode.GetChild(2).GetChild(0);
            }
          }
          // Curve data found inside the ECPrivateKey is applied after any taken from the
          // AlgorithmIdentifier, so it overrides that data when both are present.
          if (paramsNode != null) {
            // Bit 0x10 is set in the SEQUENCE tag 0x30 but not in the OID tag 0x06, which is how
            // the two parameter forms are told apart.
            if ((paramsNode.GetTag() & 0x10) == 0x10) {
              // It's a SEQUENCE in this case, and therefore represents ECParameters
              EcDomainParameters spec = ParseEcPrivateKey(paramsNode.ReadBytes());
              keypair.EcParameters.CurveId = EcKeyData.GetCurveIdFromParameters(spec);
            } else {
              // It's an OID
              keypair.EcParameters.SetCurveOid(paramsNode.ReadOidString());
            }
          }
          // Without a stored public key, the entry is completed by Initialize instead of
          // SetPublicKey.
          if (publicKeyHex != null) {
            keypair.EcParameters.SetPublicKey(publicKeyHex.ReadBitString());
          } else {
            keypair.EcParameters.Initialize();
          }
        } else if (keypair.KeyType == 4) {
          // X25519, X448
          keypair.EdParameters.SetCurveOid(rootNode.GetChild(1).GetChild(0).ReadOidString());
          // The curve OID was read from child 0 of the AlgorithmIdentifier at child 1. Child 2's
          // OCTET STRING wraps a second OCTET STRING holding the raw private key, hence this
          // second parse.
          DerStream keyNode = new DerStream(rootNode.GetChild(2).ReadBytes());
          keyNode.ParseStructure();
          keypair.EdParameters.PrivateKey = keyNode.ReadBytes();
          // Loop through remaining nodes looking to extract Public key
          for (int n = 3; n < rootNode.GetChildCount(); n++) {
            // if not constructed and if context specific with implicit tag type OID,
            // (context specific primitive)
            // then we have Public key
            if (
                ((rootNode.GetChild(n).GetTag() & 0x20) != 0x20)  // Is not constructed
                && ((rootNode.GetChild(n).GetTag() & 0x81) == 0x81)  // Is context specific primitive
                ) {
              // Tag 0x81 is context tag [1] in primitive form, the public-key field. Its bytes are
              // stored without further decoding, and if several such nodes occur the last one is
              // kept.
              keypair.EdParameters.PublicKey = rootNode.GetChild(n).ReadBytes();
            }
          }
          // Called whether or not a public key was found.
          keypair.EdParameters.Initialize();
        } else {
          throw new PdfException(280, "Unknown key type.");
        }
      } catch (System.Exception e) {
        error = PdfException.GetErrorMessage(e);
      }
      if (!StringUtil.IsNullOrEmpty(error)) {
        throw new PdfException(280, "Error decoding key: " + error);
      }
    }

    /// <summary>
    /// Text containing "PRIVATE KEY" is handed to ParsePpkFromData and any other text to
    /// ParseOpenSshFromText. Either way, LoadKeyFromParts then copies the returned parts into the
    /// entry.
    /// </summary>
    public static void ImportKeyFromPem(KeyStoreEntry keypair, string keyText) {
      AsymmetricKeyBase key = null;
      if (keyText.Contains("PRIVATE KEY")) {
        key = ParsePpkFromData(keyText);
      } else {
        key = ParseOpenSshFromText(keyText);
      }
      LoadKeyFromParts(keypair, key);
    }

    // Determines whether the inner key data is PKCS1 or PKCS8 format and calls
    // the appropriate key decoder.
    // openssl rsa -in rsakey.pem -pubout -out rsapub.key
    // openssl rsa -in rsapub.key -pubin -pubout -RSAPublicKey_out -out rsapub.pem
    public static void ImportKeyFromText(KeyStoreEntry keypair, string keyText) {
      // These four headers are routed to ImportKeyFromPem. All other text, including plain
      // "PRIVATE KEY" and "PUBLIC KEY" PEM, goes to LoadPemKey.
      if (keyText.Contains("BEGIN RSA PRIVATE KEY") || keyText.Contains("BEGIN RSA PUBLIC KEY") || keyText.Contains("BEGIN DSA PRIVATE KEY") || keyText.Contains("BEGIN EC PRIVATE KEY")) {
        ImportKeyFromPem(keypair, keyText);
        return;
      }
      LoadPemKey(keypair, keyText);
    }

    // Takes a PKCS8 key and returns the corresponding PKCS1 key
    public static string ConvertToPkcs1Pem(string keyb64) {
      // A fresh entry is loaded from the text and exported through ExportPrivateKeyAs with
      // "PKCS1".
      KeyStoreEntry keypair = new KeyStoreEntry();
      LoadPemKey(keypair, keyb64);
      return ExportPrivateKeyAs(keypair, "PKCS1");
    }

    // Takes a PKCS8 key and converts it to PPK format with the given passphrase
    public static string ConvertKeyToPpk(string keyb64, string algName, string passphrase) {
      // The key is loaded into a fresh entry, and the bytes returned by ExportPuttyKeyFile are
      // turned back into a string.
      KeyStoreEntry keypair = new KeyStoreEntry();
      LoadPemKey(keypair, keyb64);
      return StringUtil.BytesToString(ExportPuttyKeyFile(keypair, passphrase, algName));
    }

    // precompute CRT values
    public static void ComputeCrtParameters(KeyStoreEntry keypair) {
      // Runs only when D, P and Q are all non-null and non-empty; otherwise the entry is left as
      // it was. Example: p = 5, q = 11, d = 27 gives DP = 27 mod 4 = 3, DQ = 27 mod 10 = 7, and
      // InverseQ = 1 because 11 mod 5 = 1.
      if ((keypair.RsaParameters.D != null) && (keypair.RsaParameters.D.Length != 0) && (keypair.RsaParameters.P != null) &&
          (keypair.RsaParameters.P.Length != 0) && (keypair.RsaParameters.Q != null) && (keypair.RsaParameters.Q.Length != 0)) {
        BigNumber theD = new BigNumber(1, keypair.RsaParameters.D);
        BigNumber theP = new BigNumber(1, keypair.RsaParameters.P);
        BigNumber theQ = new BigNumber(1, keypair.RsaParameters.Q);
        keypair.RsaParameters.DP = theD.Mod(theP.Subtract(BigNumber.One)).ToUnsignedByteArray();
        keypair.RsaParameters.DQ = theD.Mod(theQ.Subtract(BigNumber.One)).ToUnsignedByteArray();
        keypair.RsaParameters.InverseQ = theQ.ModInverse(theP).ToUnsignedByteArray();
      }
    }

    /// <summary>
    /// Dispatches on format, compared case-insensitively, and returns the result as bytes; text
    /// outputs are converted with StringToBytes. An empty store throws first, and so does asking
    /// for a private key when HasPemEntry is true. A branch that finds nothing it can export drops
    /// out of the chain to the final "Unsupported export format" exception (code 292). "Auto" with
    /// no certificate data and no custom key also ends there.
    /// </summary>
    public static byte[] ExportKey(CertificateStore self, string format, bool forceprivkey, string pw,
      Hashtable args, string sCertTag, string hwprompt) {
      if ((self).IsEmpty()) {
        throw new PdfException(288, "A valid certificate must be loaded before exporting.");
      }
      if (forceprivkey && self.HasPemEntry()) {
        throw new PdfException(288, "Cannot export PKCS#11 certificate's private key");
      }
      // The "Comment" argument defaults to an empty string. It feeds the OpenSSH public, SSH2 and
      // PPK exports.
      string comment = CoreUtilities.SyncGet(args, "Comment") == null ? "" : (string)CoreUtilities.SyncGet(args, "Comment");
      // Auto picks in this order: PFX when a certificate is loaded and the private key is wanted,
      // then the PEM certificate when certificate data exists, then PKCS#8 for a custom key.
      if (StringUtil.EqualsIgnoreCase(format, "Auto")) {
        if ((self).HasCertificate() && forceprivkey) {
          return ExportPfx((self).GetCurrentCertificate().Entry.ContentInfo, pw, (self).GetActiveKey(), null, sCertTag, hwprompt);
        } else if ((self).GetCertificateData().Length != 0) {
          return StringUtil.EncodePem((self).GetCertificateData(), "CERTIFICATE");
        } else if ((self).HasCustomKey()) {
          if (forceprivkey) {
            // HasOtherKey gates every private-key export in this method; without it only the
            // public forms are produced.
            if (!(self).HasOtherKey()) {
              throw new PdfException(288, "Cannot export public key to PKCS8 private key format.");
            }
            return StringUtil.StringToBytes(ExportPkcs8Encrypted((self).GetActiveKey(), pw));
          } else {
            return StringUtil.StringToBytes(ExportPkcs8Unencrypted((self).GetActiveKey()));
          }
        }
      } else if (StringUtil.EqualsIgnoreCase(format, "PFX") || StringUtil.EqualsIgnoreCase(format, "PKCS12")) {
        if ((self).HasCertificate()) {
          return ExportPfx(self.GetCurrentCertificate().Entry.ContentInfo, pw, self.GetActiveKey(), null, sCertTag, hwprompt);
        } else if ((self).HasCustomKey()) {
          // With a key but no certificate, a self-signed certificate is built from the active key
          // and the "FakeCertSubject" argument so the PFX has a certificate to carry. The key
          // itself is included only when HasRequiredValues is true.
          string subject = (string)CoreUtilities.SyncGet(args, "FakeCertSubject");
          EncryptedContentInfo certData = CreateSelfSignedCertificate((self).GetActiveKey(), subject);
          if ((self).GetActiveKey().HasRequiredValues()) {
            return ExportPfx(certData, pw, (self).GetActiveKey(), null, sCertTag, hwprompt);
          } else {
            return ExportPfx(certData, pw, null, null, sCertTag, hwprompt);
          }
        } else if ((self).HasCertRecord()) {
          // A certificate record without a custom key yields a PFX carrying the certificate alone.
          return ExportPfx(self.GetCurrentCertificate().Entry.ContentInfo, pw, null, null, sCertTag, hwprompt);
        }
      } else if (StringUtil.EqualsIgnoreCase(format, "P7B")) {
        // A stored certificate list is returned unchanged. Otherwise the single certificate is
        // wrapped in a new, empty PKCS#7 message.
        if ((self).HasCertList()) {
          return self.GetStoredData();
        } else if ((self).HasCustomKey()) {
          throw new PdfException(288, "Cannot export key to P7B format.");
        } else {
          ContentInfoDecoder wrapper = Pkcs7Importer.CreateEmptyMessage();
          Pkcs7Importer.AddCertificate(wrapper, (self).GetCertificateData());
          return wrapper.GetEncodedBytes();
        }
      } else if (StringUtil.EqualsIgnoreCase(format, "X509")) {
        if ((self).HasCustomKey()) {
          throw new PdfException(288, "Cannot export key to X509 format.");
        } else {
          return StringUtil.EncodePem((self).GetCertificateData(), "CERTIFICATE");
        }
      } else if (StringUtil.EqualsIgnoreCase(format, "XML")) {
        // Without forceprivkey, a loaded certificate is written as base64 inside X509Data.
        // Otherwise the key's parameters are written, public or private, for RSA and DSA only.
        if (!forceprivkey && (self).GetCertificateData().Length != 0) {
          return StringUtil.StringToBytes("<X509Data><X509Certificate>" + StringUtil.BytesToString(StringUtil.Base64Encode((self).GetCertificateData())) + "</X509Certificate>" +
            "</X509Data>");
        } else if ((self).GetActiveKey() != null) {
          if (forceprivkey && !(self).HasOtherKey()) {
            throw new PdfException(288, "Cannot export public key to XML private key format.");
          }
          if ((self).HasRsaKey()) {
            if (!forceprivkey) {
              return StringUtil.StringToBytes(RsaToXml((self).ExportRsaParameters(), false));
            } else {
              return StringUtil.StringToBytes(RsaToXml((self).ExportRsaPrivateParameters(), true));
            }
          } else if ((self).HasDsaKey()) {
            if (!forceprivkey) {
              return StringUtil.StringToBytes(DsaToXml((self).ExportDsaParameters(), false));
            } else {
              return StringUtil.StringToBytes(DsaToXml((self).ExportDsaPrivateParameters(), true));
            }
          }
          else {
            throw new PdfException(288, "Cannot export ECDSA key or EdDSA key to XML format.");
          }
        }
      } else if (StringUtil.EqualsIgnoreCase(format, "PKCS8")) {
        if ((self).GetActiveKey() == null) {
          throw new PdfException(288, "Cannot export certificate to PKCS8 format.");
        } else if (forceprivkey) {
          if (!(self).HasOtherKey()) {
            throw new PdfException(288, "Cannot export public key to PKCS8 private key format.");
          }
          return StringUtil.StringToBytes(ExportPkcs8Encrypted((self).GetActiveKey(), pw));
        } else {
          return StringUtil.StringToBytes(ExportPkcs8Unencrypted((self).GetActiveKey()));
        }
      } else if (StringUtil.EqualsIgnoreCase(format, "PEM")) {
        // PEM resolves to another format and recurses. A private key goes to PKCS1 for RSA or DSA
        // and to PKCS8 otherwise, so an EC key becomes encrypted PKCS#8; with no key loaded, the
        // PKCS8 branch then throws. Without forceprivkey, a certificate goes to X509 and a bare
        // key to PKCS1 or PKCS8.
        if (forceprivkey) {
          return ExportKey(self, (self).GetActiveKey() != null && ((self).GetActiveKey().IsRsa() || (self).GetActiveKey().IsDsa()) ? "PKCS1" : "PKCS8", true, pw, args, sCertTag, hwprompt);
        } else if (self.GetCurrentCertificate() != null) {
          return ExportKey(self, "X509", false, pw, args, sCertTag, hwprompt);
        } else if ((self).GetActiveKey() != null) {
          return ExportKey(self, (self).GetActiveKey().IsRsa() || (self).GetActiveKey().IsDsa() ? "PKCS1" : "PKCS8", false, pw, args, sCertTag, hwprompt);
        }
      } else if (StringUtil.EqualsIgnoreCase(format, "PKCS1")) {
        if ((self).GetActiveKey() == null) {
          throw new PdfException(288, "Cannot export certificate to PKCS1 format.");
        } else if (forceprivkey) {
          if (!(self).HasOtherKey()) {
            throw new PdfException(288, "Cannot export public key to PKCS1/PEM private key format.");
          }
          return StringUtil.StringToBytes(ExportPkcs1Encrypted((self).GetActiveKey(), pw));
        } else {
          return StringUtil.StringToBytes(ExportPkcs1Public((self).GetActiveKey()));
        }
      } else if (format.ToLower(CultureInfo.InvariantCulture).StartsWith("openssh", StringComparison.Ordinal)) {
        if ((self).GetActiveKey() == null) {
          throw new PdfException(288, "Cannot export certificate to OpenSSH format.");
        } else if (forceprivkey) {
          if (!(self).HasOtherKey()) {
            throw new PdfException(288, "Cannot export public key to OpenSSHPrivateKey format.");
          }
          // The private-key comment comes from the key's own "comment" property, not from the
          // "Comment" argument.
          string cm = CoreUtilities.SyncGet(self.GetActiveKey().Properties, "comment") == null ? ""
            : (string)CoreUtilities.SyncGet(self.GetActiveKey().Properties, "comment");
          return StringUtil.StringToBytes(ExportOpenSshPrivateKey(self.GetActiveKey(), pw, cm));
        } else {
          // the following allows a "max line length" parameter
          string[] formatarray = StringUtil.Split(format, "|", true);
          // An optional "|N" suffix sets the line length: "OpenSSH|64" splits into two parts and
          // gives 64, while a bare name gives 72. A non-numeric suffix makes int.Parse throw a
          // FormatException.
          int len = formatarray.Length > 1 ? int.Parse(formatarray[1]) : 72;
          return StringUtil.StringToBytes(ExportSshPublicKey(self.GetActiveKey(), false, len, comment));
        }
      } else if (format.ToLower(CultureInfo.InvariantCulture).StartsWith("ssh2publickey",
        StringComparison.Ordinal)) {
        if ((self).GetActiveKey() == null) {
          throw new PdfException(288, "Cannot export certificate to SSH2PublicKey format.");
        } else {
          string[] fmtarray = StringUtil.Split(format, "|", true);
          // Same "|N" line-length suffix as the OpenSSH branch, with 72 as the default.
          int len = fmtarray.Length > 1 ? int.Parse(fmtarray[1]) : 72;
          return StringUtil.StringToBytes(ExportSshPublicKey(self.GetActiveKey(), true, len, comment));
        }
      } else if (format.ToLower(CultureInfo.InvariantCulture).StartsWith("ssh2privatekey",
        StringComparison.Ordinal)) {
        if ((self).GetActiveKey() == null) {
          throw new PdfException(288, "Cannot export certificate to SSH2PublicKey format.");
        } else {
          string[] fmtarray = StringUtil.Split(format, "|", true);
          int len = fmtarray.Length > 1 ? int.Parse(fmtarray[1]) : 72;
          return StringUtil.StringToBytes(ExportSshEncryptedPrivateKey(self.GetActiveKey(), len, comment, pw));
        }
      } else if (StringUtil.EqualsIgnoreCase(format, "JWK")) {
        if ((self).GetActiveKey() == null) {
          throw new PdfException(288, "Cannot export certificate to JWK format.");
        } else {
          // The active key's Properties are replaced by the "CertAttrs" argument before the
          // private-key check, so the replacement stays even when that check throws.
          self.GetActiveKey().Properties = (Hashtable)CoreUtilities.SyncGet(args, "CertAttrs");
          if (forceprivkey && !(self).HasOtherKey()) {
            throw new PdfException(288, "Cannot export public key to JWK private key format.");
          }
          return StringUtil.StringToBytes(ExportJwk(self.GetActiveKey(), forceprivkey));
        }
      } else if (StringUtil.EqualsIgnoreCase(format, "PPK")) {
        if ((self).GetActiveKey() == null) {
          throw new PdfException(288, "Cannot export certificate to PPK format.");
        }
        else if (!(self).HasOtherKey()) {
          throw new PdfException(288, "Cannot export public key to PPK format.");
        }
        else {
          // ExportPuttyKeyFile already returns bytes, so no text conversion is needed.
          return ExportPuttyKeyFile(self.GetActiveKey(), pw, comment);
        }
      }
      throw new PdfException(292, "Unsupported export format: " + format);
    }

    // Creates a new key of the given algorithm and size
    public static KeyStoreEntry CreateKeyByAlgorithm(string keyType, int keyLen) {
      // keyType is matched case-insensitively, and keyLen is passed on only for RSA and DSA; for
      // EC and Ed keys the curve ID alone is passed. Example: "ecdsa_p384" passes the ECDSA prefix
      // test, matches ECDSA_P384, and gets curve ID 1 and KeyType 3. Unknown names throw a
      // CryptographicException.
      KeyStoreEntry newKey = new KeyStoreEntry();
      if (StringUtil.EqualsIgnoreCase(keyType, "RSA")) {
        RSAParameters rsaparams = CryptoEngine.GenerateRsaKeyParameters(keyLen);
        newKey.KeyType = 1;
        newKey.RsaParameters = rsaparams;
      } else if (StringUtil.EqualsIgnoreCase(keyType, "DSA")) {
        DSAParameters dsaparams = CryptoEngine.GenerateDsaKeyParameters(keyLen);
        newKey.KeyType = 2;
        newKey.DsaParameters = dsaparams;
      } else if (keyType.ToUpper(CultureInfo.InvariantCulture).StartsWith("ECDSA", StringComparison.Ordinal)) {
        int curveId;
        if (StringUtil.EqualsIgnoreCase(keyType, "ECDSA_P256")) {
          curveId = 0;
        } else if (StringUtil.EqualsIgnoreCase(keyType, "ECDSA_P384")) {
          curveId = 1;
        } else if (StringUtil.EqualsIgnoreCase(keyType, "ECDSA_P521")) {
          curveId = 2;
        } else if (StringUtil.EqualsIgnoreCase(keyType, "ECDSA_secp256k1")) {
          curveId = Secp256k1CurveId;
        } else if (StringUtil.EqualsIgnoreCase(keyType, "ECDSA_secp224k1")) {
          curveId = 9;
        } else if (StringUtil.EqualsIgnoreCase(keyType, "ECDSA_secp192k1")) {
          curveId = 8;
        } else if (StringUtil.EqualsIgnoreCase(keyType, "ECDSA_secp160k1")) {
          curveId = 7;
        } else if (StringUtil.EqualsIgnoreCase(keyType, "ECDSA_BRAINPOOLP160R1")) {
          curveId = CurveBrainpoolP160r1;
        } else if (StringUtil.EqualsIgnoreCase(keyType, "ECDSA_BRAINPOOLP192R1")) {
          curveId = CurveBrainpoolP192r1;
        } else if (StringUtil.EqualsIgnoreCase(keyType, "ECDSA_BRAINPOOLP224R1")) {
          curveId = CurveBrainpoolP224r1;
        } else if (StringUtil.EqualsIgnoreCase(keyType, "ECDSA_BRAINPOOLP256R1")) {
          curveId = BrainpoolP256CurveId;
        } else if (StringUtil.EqualsIgnoreCase(keyType, "ECDSA_BRAINPOOLP320R1")) {
          curveId = CurveBrainpoolP320r1;
        } else if (StringUtil.EqualsIgnoreCase(keyType, "ECDSA_BRAINPOOLP384R1")) {
          curveId = BrainpoolP384CurveId;
        } else if (StringUtil.EqualsIgnoreCase(keyType, "ECDSA_BRAINPOOLP512R1")) {
          curveId = BrainpoolP512CurveId;
        }
        else if (StringUtil.EqualsIgnoreCase(keyType, "ECDSA_BRAINPOOLP160T1")) {
          curveId = CurveBrainpoolP160t1;
        }
        else if (StringUtil.EqualsIgnoreCase(keyType, "ECDSA_BRAINPOOLP192T1")) {
          curveId = CurveBrainpoolP192t1;
        }
        else if (StringUtil.EqualsIgnoreCase(keyType, "ECDSA_BRAINPOOLP224T1")) {
          curveId = CurveBrainpoolP224t1;
        }
        else if (StringUtil.EqualsIgnoreCase(keyType, "ECDSA_BRAINPOOLP256T1")) {
          curveId = BcfksBinary;
        }
        else if (StringUtil.EqualsIgnoreCase(keyType, "ECDSA_BRAINPOOLP320T1")) {
          curveId = BcfksText;
        }
        else if (StringUtil.EqualsIgnoreCase(keyType, "ECDSA_BRAINPOOLP384T1")) {
          curveId = CurveBrainpoolP384t1;
        }
        else if (StringUtil.EqualsIgnoreCase(keyType, "ECDSA_BRAINPOOLP512T1")) {
          curveId = CurveBrainpoolP512t1;
        }
        else {
          throw new CryptographicException("Unsupported public key algorithm.");
        }
        // The same GenerateEccParams call also serves the Ed branch below, where the result is
        // stored as KeyType 4 instead.
        EccCurveParams parms = CryptoEngine.GenerateEccParams(curveId);
        newKey.KeyType = 3;
        newKey.EcParameters = parms;
      } else if (keyType.ToUpper(CultureInfo.InvariantCulture).StartsWith("ED", StringComparison.Ordinal)) {
        int curveId;
        // Only Ed25519 and Ed448 are accepted; other names starting with "Ed" throw.
        if (StringUtil.EqualsIgnoreCase(keyType, "Ed25519")) {
          curveId = 3;
        } else if (StringUtil.EqualsIgnoreCase(keyType, "Ed448")) {
          curveId = 4;
        } else {
          throw new CryptographicException("Unsupported public key algorithm.");
        }
        EccCurveParams parms = CryptoEngine.GenerateEccParams(curveId);
        newKey.KeyType = 4;
        newKey.EdParameters = parms;
      } else {
        throw new CryptographicException("Unsupported public key algorithm.");
      }
      return newKey;
    }

    // Removes the leading 0x00 from ASN1 encoded values to obtain
    // "unsigned" magnitudes
    private static byte[] StripLeadingZero(byte[] value) {
      // Expects a non-empty array, because value[0] is read without a length check. Only the first
      // byte is tested, so at most one leading zero byte is removed.
      if (value[0] == 0x00) {
        return StringUtil.SubArray(value, 1, value.Length - 1);
      }
      return value;
    }

    // Get the algorithm identifier from a public key structure
    // First child value is the AlgorithmIdentifier, contained in a SEQUENCE element.
    // Attempt to retrieve it without causing any exceptions.
    public static string ReadLeadingOid(byte[] keyblob) {
      // Any structural mismatch or parse exception gives an empty string. ParseLegacyKeyData
      // compares the result with fixed OIDs, so an empty string fails those checks.
      try {
        DerStream rootNode = new DerStream(keyblob);
        rootNode.ParseStructure();
        if ((rootNode.GetChildCount() > 0) && (rootNode.GetChild(0).Tag == 0x30)) {
          rootNode.GetChild(0).ParseStructure();
          if ((rootNode.GetChild(0).GetChildCount() > 0) && (rootNode.GetChild(0).GetChild(0).Tag == 6)) {
            return rootNode.GetChild(0).GetChild(0).ReadOidString();
          }
        }
      }
      catch (Exception) {
      }
      return "";
    }

    // Get the algorithm identifier from a pkcs8 structure
    // Second child value is the AlgorithmIdentifier, contained in a SEQUENCE element.
    // Attempt to retrieve it without causing any exceptions.
    public static string ReadAlgorithmOid(byte[] keyblob) {
      // Differs from ReadLeadingOid by requiring an INTEGER (tag 0x02, the version) before the
      // SEQUENCE. That is how PKCS#8 private-key blobs are told apart from the other layouts.
      // ImportKeyBytes uses a non-empty result as its PKCS#8 flag.
      try {
        DerStream rootNode = new DerStream(keyblob);
        rootNode.ParseStructure();
        if ((rootNode.GetChildCount() >= 2) && (rootNode.GetChild(0).Tag == 0x02) && (rootNode.GetChild(1).Tag == 0x30)) {
          rootNode.GetChild(1).ParseStructure();
          if ((rootNode.GetChild(1).GetChildCount() > 0) && (rootNode.GetChild(1).GetChild(0).Tag == 6)) {
            return rootNode.GetChild(1).GetChild(0).ReadOidString();
          }
        }
      }
      catch (Exception) {
      }
      return "";
    }

    /// <summary>
    /// Same OID-to-KeyType table as ImportPemPrivateKey, but an unrecognised OID yields 0 instead
    /// of throwing; both pairs of curve OIDs give 4.
    /// </summary>
    public static int MapOidToKeyType(string oid) {
      int result;
      if (oid.Equals("1.2.840.113549.1.1.1") || oid.Equals("1.2.840.113549.1.1.10")) {
        result = 1;
      } else if (oid.Equals("1.2.840.10040.4.1")) {
        result = 2;
      } else if (oid.Equals("1.2.840.10045.2.1")) {
        result = 3;
      } else if (oid.Equals("1.3.101.112") || oid.Equals("1.3.101.113")) {
        result = 4;
      } else if (oid.Equals("1.3.101.110") || oid.Equals("1.3.101.111")) {
        result = 4;
      } else {
        result = 0;
      }
      return result;
    }

    // Get the certificates of an encoded chain as PEM text, last one first
    public static string EncodeCertificateChain(byte[] chainData) {
      // Items are walked from last to first, so a chain stored as [A, B, C] comes out as C, B, A,
      // each certificate's PEM text followed by CRLF.
      StringBuilder builder = new StringBuilder();
      EncryptedContentSequence sequence = new EncryptedContentSequence();
      sequence.DecodeComplete(chainData);
      ObjectList items = sequence.items;
      for (int i = items.Count - 1; i >= 0; i--) {
        byte[] array = ((EncryptedContentInfo)items[i]).GetEncodedBytes();
        Certificate2 certificate = new Certificate2(array);
        builder.Append(StringUtil.DecodeText(certificate.GetPemData()) + "\r\n");
      }
      return builder.ToString();
    }

    // Arrange a certificate chain in the correct order based on the issuer and subjectkeyid extensions
    public static byte[] BuildCertificateChain(Certificate2 leaf) {
      EncryptedContentSequence certStore = new EncryptedContentSequence();
      // al starts with the leaf. Each accepted issuer is inserted at index 0 and becomes current,
      // so the finished list runs from the topmost issuer found down to the leaf.
      Certificate2[] chainCerts = leaf.GetChain();
      ObjectList al = new ObjectList();
      al.Add((object)leaf);
      Certificate2 current = leaf;
      for (int i = 0; i < chainCerts.Length; i++) {
        Certificate2 candidate = chainCerts[i];
        // Skipping the certificate identical to current, or one already in the chain, avoids
        // matching a self-signed certificate to itself, or two cross-signed roots, forever.
        if (!StringUtil.ArrayEquals(current.GetEncodedData(), candidate.GetEncodedData()) && !al.Contains(candidate)) {
          try {
            // A candidate is accepted when VerifyPemCertificateSignature succeeds for current and
            // candidate. Setting i to -1 lets the loop increment restart the scan at 0, because an
            // issuer can appear earlier in the GetChain array than the certificate it signed.
            if (VerifyPemCertificateSignature(current.GetEncodedData(), candidate.GetEncodedData())) {
              al.InsertAt(candidate, 0);
              current = candidate;
              i = -1;
            }
          }
          catch (CryptographicException) {
            // A CryptographicException ends the search, and the chain built so far is still
            // encoded below.
            break;
          }
        }
      }
      // Each certificate is decoded from its encoded bytes into an EncryptedContentInfo so the
      // whole sequence can be encoded as one blob.
      for (int i = 0; i < al.Count; i++) {
        Certificate2 candidate = (Certificate2)al[i];
        EncryptedContentInfo bpe = new EncryptedContentInfo();
        bpe.DecodeComplete(candidate.GetEncodedData());
        certStore.items.Add(bpe);
      }
      return certStore.GetEncodedBytes();
    }

    // Builds a chain of certificates from the certificate store and uses issuer and subjectkeyid to verify the chain.
    public static void AppendChainCandidates(Certificate2 certificate, List<Certificate2> certificates, ObjectList certStore) {
      // The starting certificate is added even when there are no candidates, so certStore always
      // gains at least one entry; TryExtendChain relies on that when it tests for more than one.
      certStore.Add(certificate);
      if (certificates == null || certificates.Count == 0) {
        return;
      }
      // A copy of certificates is searched, so matched entries can be removed without changing the
      // caller's list.
      List<Certificate2> list = new List<Certificate2>();
      list.AddRange(certificates);
      Certificate2 current = certificate;
      // Climbs one issuer per pass until current.IsSameCertificate() returns true or a pass finds
      // no issuer.
      while (!current.IsSameCertificate()) {
        int i = 0;
        while (i < list.Count) {
          Certificate2 candidate = list[i];
          try {
            // A candidate must have a subject DN equal to current's issuer DN and must also pass
            // the signature check; a matching name alone is not enough.
            if (DnEquals(candidate.GetSubjectIdentifier(), current.GetIssuerIdentifier()) && VerifyPemCertificateSignature(current.GetEncodedData(), candidate.GetEncodedData())) {
              current = candidate;
              certStore.Add(candidate);
              break;
            }
          }
          catch (CryptographicException) {
            // After a CryptographicException, i still points at that candidate. It is removed
            // below, and the next pass searches again from the same current.
            break;
          }
          i++;
        }
        // i reaches the end only when no candidate matched, and that ends the climb.
        if (i >= list.Count) {
          break;
        }
        // The matched issuer is removed so it cannot be matched again, which stops cycles between
        // cross-signed certificates.
        list.RemoveAt(i);
      }
    }

    // Takes a chain of certificates in the given list and fills in the missing parent certificates
    // for the last certificate in the chain from the given certificate store.
    // Passed in chain is chain from parent to child.
    public static bool TryExtendChain(List<Certificate2> chain, List<Certificate2> certStore) {
      // Assumes chain is non-empty. Nothing is added when the store is null or empty, or when the
      // last certificate's IsSameCertificate() is true.
      Certificate2 lastCertificate = chain[chain.Count - 1];
      if (certStore == null || certStore.Count == 0 || lastCertificate.IsSameCertificate()) {
        return false;
      }
      ObjectList found = new ObjectList();
      AppendChainCandidates(lastCertificate, certStore, found);
      // found[0] is lastCertificate itself, so only entries from index 1 onward are new. Example:
      // chain [A] with found [A, B, C] becomes [A, B, C].
      if (found.Count > 1) {
        for (int i = 1; i < found.Count; i++) {
          chain.Add((Certificate2)found[i]);
        }
        return true;
      }
      return false;
    }

    // Takes a chain of certificates in the given list and fills in the missing parent certificates
    // for the last certificate in the chain from the given certificate store.
    // Passed in chain is chain from child to parent.
    public static bool TryCompleteChain(List<Certificate2> chain, List<Certificate2> certStore) {
      if (certStore.Count == 0) {
        return false;
      }
      // First tries the same upward extension as TryExtendChain, appending any issuers found after
      // the last certificate.
      Certificate2 lastCertificate = chain[chain.Count - 1];
      ObjectList found = new ObjectList();
      AppendChainCandidates(lastCertificate, certStore, found);
      if (found.Count > 1) {
        for (int j = 1; j < found.Count; j++) {
          chain.Add((Certificate2)found[j]);
        }
        return true;
      }
      for (int i = chain.Count - 1; i >= 0; i--) {
        Certificate2 chainCert = chain[i];
        for (int j = 0; j < certStore.Count; j++) {
          Certificate2 storeCert = certStore[j];
          if (DnEquals(chainCert.GetSubjectIdentifier(), storeCert.GetSubjectIdentifier()) && DnEquals(chainCert.GetIssuerIdentifier(), storeCert.GetIssuerIdentifier()) && (chainCert.GetSubjectInfo()).Equals
            (storeCert.GetSubjectInfo())) {
            for (int j2 = chain.Count - 1; j2 > i; j2--) {
              chain.RemoveAt(j2);
            }
            return true;
          }
        }
      }
      return false;
    }

    // Compares the certstore object with the certificate object
    public static bool IsSameCertificate(Certificate2 certificate, Certificate2 certificate2) {
      // Two certificates count as the same when their subject info and both DNs match. The encoded
      // bytes are not compared, so two different certificates with identical names and subject
      // info are treated as equal.
      return (certificate.GetSubjectInfo()).Equals(certificate2.GetSubjectInfo()) && DnEquals(certificate.GetSubjectIdentifier(),
        certificate2.GetSubjectIdentifier()) && DnEquals(certificate.GetIssuerIdentifier(), certificate2.GetIssuerIdentifier());
    }

    // compare 2 hex strings to check if they hold the same number
    public static bool HexStringsEqual(string first, string second) {
      // might need to pad out the number of hex digits to an even number of them.
      if (first.Length % 2 != 0) {
        // Padding to an even length keeps the hex digits paired for HexToBytes: "abc" becomes
        // "0abc".
        first = "0" + first;
      }
      if (second.Length % 2 != 0) {
        second = "0" + second;
      }
      // Equal text is returned at once. Otherwise both strings are decoded and compared by value,
      // so "AB" and "ab" differ as text but compare equal as numbers.
      if (first.Equals(second)) {
        return true;
      }
      return BytesEqualAsIntegers(StringUtil.HexToBytes(first), StringUtil.HexToBytes(second));
    }

    // compare signature parameters
    public static bool BytesEqualAsIntegers(byte[] values0, byte[] values) {
      // Two nulls count as equal and a single null as unequal. Otherwise both arrays become
      // BigNumbers with sign argument 1 and are compared with Equals.
      if (values0 == null && values == null) {
        return true;
      }
      if (values0 == null || values == null) {
        return false;
      }
      BigNumber first = new BigNumber(1, values0);
      BigNumber second = new BigNumber(1, values);
      return first.Equals(second);
    }

    // Convert pkcs#8 key params encoded octetstring to EcDomainParameters
    public static EcDomainParameters ParseEcPrivateKey(byte[] keyparams) {
      // Get the curve paramaters
      DerStream paramsNode = new DerStream(keyparams);
      // Reads explicit curve parameters in order from one stream. The order is a leading integer
      // (discarded), a field SEQUENCE (OID, then an integer), and a curve SEQUENCE of two integers
      // plus an optional bit string. Then come the encoded base point, another integer, and an
      // optional trailing integer.
      paramsNode.ReadInteger();
      // The field SEQUENCE's OID is skipped; only the integer after it is kept, to build the
      // PrimeField.
      DerStream paramsChildNode0 = new DerStream(paramsNode.ReadBytes());
      paramsChildNode0.ReadOid();
      PrimeField curve = new PrimeField(new BigNumber(1, paramsChildNode0.ReadBytes()));
      DerStream paramsChildNode1 = new DerStream(paramsNode.ReadBytes());
      BigNumber seed = new BigNumber(1, paramsChildNode1.ReadBytes());
      BigNumber n = new BigNumber(1, paramsChildNode1.ReadBytes());

      // h is optional ASN type INTEGER so may be null
      byte[] hBytes = null;
      // The curve SEQUENCE may end after its two integers, in which case hBytes stays null and is
      // passed to EcCurve as null.
      if (!paramsChildNode1.IsAtEnd()) {
        hBytes = paramsChildNode1.ReadBitString();
      }

      EcCurve domain = new EcCurve(curve, seed, n, hBytes);

      // ec base point G
      byte[] octetEncodedPoint = paramsNode.ReadBytes();
      // An uncompressed point is 0x04 followed by X and Y of equal length, so each coordinate
      // takes half of the remaining bytes: a 65-byte point gives a 32-byte X and a 32-byte Y. Any
      // other first byte throws.
      int octetEncodedPointLen = (octetEncodedPoint.Length - 1) / 2;
      byte[] basePointBytesX = new byte[octetEncodedPointLen];
      byte[] basePointBytesY = new byte[octetEncodedPointLen];
      if (octetEncodedPoint[0] == 4) {
        Array.Copy(octetEncodedPoint, 1, basePointBytesX, 0, octetEncodedPointLen);
        Array.Copy(octetEncodedPoint, 1 + octetEncodedPointLen, basePointBytesY, 0, octetEncodedPointLen);
      }
      else {
        // DER Hybrids and adaptive point encodings are not supported
        throw new PdfException("Unsupported ECPoint format.");
      }

      EcPoint g = new EcPoint(new BigNumber(1, basePointBytesX), new BigNumber(1, basePointBytesY));

      // Version
      BigNumber version = new BigNumber(1, paramsNode.ReadBytes());
      // The trailing integer may be absent, in which case the cofactor stays 1.
      int cofactor = 1;

      // Cofactor
      if (!paramsNode.IsAtEnd()) {
        cofactor = paramsNode.ReadInteger();
      }

      return new EcDomainParameters(domain, g, version, cofactor);
    }
  }
}
// end of file: CertificateBuilder.cs

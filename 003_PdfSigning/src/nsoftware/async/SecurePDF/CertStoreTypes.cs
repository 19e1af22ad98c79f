using System;
namespace nsoftware.@async.SecurePDF{
  /// <summary>
  /// Specifies the certificate store type.
  /// </summary>
  public enum CertStoreTypes {
    /// <summary>
    /// Values are explicit and non-contiguous at the end, so persisted or interop numbers must stay
    /// unchanged when adding members.
    /// </summary>
    cstUser = 0, /// <summary>The current user's personal certificate store.</summary>
    cstMachine = 1, /// <summary>Local machine personal certificate store.</summary>
    cstPFXFile = 2, /// <summary>PFX (PKCS#12) file containing certificate (and private key).</summary>
    cstPFXBlob = 3, /// <summary>String (base-64 encoded) with PFX (PKCS#12) certificate (and possibly private key).</summary>
    cstJKSFile = 4, /// <summary>JKS (Java Key Store) file containing certificate.</summary>
    cstJKSBlob = 5, /// <summary>String (base64) with JKS (Java Key Store) certificate (and possibly private key).</summary>
    cstPEMKeyFile = 6, /// <summary>PEM Certificate file (and call SetPrivateKeyFile/SetPrivateKeyBlob to load key).</summary>
    cstPEMKeyBlob = 7, /// <summary>PEM Certificate (and call SetPrivateKeyFile/SetPrivateKeyBlob to load key).</summary>
    cstPublicKeyFile = 8, /// <summary>Public key file only (no cert).</summary>
    cstPublicKeyBlob = 9, /// <summary>Public key string only (no cert).</summary>
    cstSSHPublicKeyBlob = 10, /// <summary>OpenSSH public key string only (no cert).</summary>
    cstP7BFile = 11, /// <summary>P7B/PKCS#7 certificate file (may contain chain certs).</summary>
    cstP7BBlob = 12, /// <summary>P7B/PKCS#7 string (may contain chain certs).</summary>
    cstSSHPublicKeyFile = 13, /// <summary>OpenSSH public key file only (no cert).</summary>
    cstPPKFile = 14, /// <summary>PuTTY Private Key (PPK) file.</summary>
    cstPPKBlob = 15, /// <summary>PuTTY Private Key (PPK) string.</summary>
    cstXMLFile = 16, /// <summary>XML certificate file (may have private key).</summary>
    cstXMLBlob = 17, /// <summary>XML certificate (may have private key).</summary>
    cstJWKFile = 18, /// <summary>JWK certificate file (may have private key).</summary>
    cstJWKBlob = 19, /// <summary>JWK certificate string (may have private key).</summary>
    /// <summary>
    /// This member holds raw key bytes rather than naming a file or string format.
    /// </summary>
    cstSecurityKey = 20, /// <summary>A byte array containing the raw data, required when StoreType is cstSSHPublicKeyBlob.</summary>
    cstBCFKSFile = 21, /// <summary>BCFKS file containing the certificate.</summary>
    cstBCFKSBlob = 22, /// <summary>An AnsiString containing the base-64-encoded BCFKS certificate, with private key. Set reserved parameter to password.</summary>
    cstPKCS11 = 23, /// <summary>Certificate in PKCS11 library (HSM or smart card). Requires valid PKCS11 configuration file.</summary>
    /// <summary>
    /// The value 99 is set apart from the numbered formats, so new formats can take 24 onward
    /// without colliding with it.
    /// </summary>
    cstAuto = 99 /// <summary>Auto-detect certificate type.</summary>
  }
}

using System;

namespace nsoftware.@async.SecurePDF {
  /// <summary>
  /// Carries one listed certificate to the event handler. Fields are internal, so only the
  /// component fills them in and handlers see read-only properties.
  /// </summary>
  public class CertMgrCertListEventArgs : EventArgs {
    #region Private Members
    internal string Charset;
    internal byte[] _CertEncodedB;
    internal string _CertSubject;
    internal string _CertIssuer;
    internal string _CertSerialNumber;
    internal bool _HasPrivateKey;
    #endregion

    #region Public Properties 
    /// <summary>
    ///   The raw certificate data in binary DER format. This is the public key exchange blob that is typically stored in a .CER file.
    /// </summary>
    public byte[] CertEncodedB {
      // Returns the stored array itself, not a copy, so a handler that changes its bytes changes
      // what CertEncoded later yields.
      get { return _CertEncodedB; }
    }

    /// <summary>
    ///   The raw certificate data in Base64 format. This is the public key exchange blob that is typically stored in a .CER file.
    /// </summary>
    public string CertEncoded {
      // Computed on each read from CertEncodedB using Charset, so both must be set before a
      // handler reads it; each call builds a new string rather than caching one.
      get { return App.Core.CertificateDecoder.GetString(CertEncodedB, Charset); }
    }

    /// <summary>
    ///   The subject name of the certificate.
    /// </summary>
    public string CertSubject {
      get { return _CertSubject; }
    }

    /// <summary>
    ///   The issuer of the certificate.
    /// </summary>
    public string CertIssuer {
      get { return _CertIssuer; }
    }

    /// <summary>
    ///   The serial number of the certificate represented as a base-16 hexadecimal encoded string.
    /// </summary>
    public string CertSerialNumber {
      get { return _CertSerialNumber; }
    }

    /// <summary>
    ///   Whether or not the certificate has an associated private key stored in the relevant store.
    /// </summary>
    public bool HasPrivateKey {
      get { return _HasPrivateKey; }
    }

    #endregion
  }
}

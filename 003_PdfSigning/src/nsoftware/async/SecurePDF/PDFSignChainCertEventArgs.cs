/*
 * Passes a certificate's encoded bytes, subject, issuer and validation time to an event handler.
 * The handler can overwrite the validation result and details values, which are the only writable
 * ones.
 */
using App.Core;
using System;
using nsoftware.async.SecurePDF;

namespace nsoftware.@async.SecurePDF {
  public class PDFSignChainCertEventArgs : EventArgs {
    internal String Charset;

    internal Byte[] _CertEncodedB;

    internal String _CertSubject;

    internal String _CertIssuer;

    internal String _ValidationTime;

    internal Int32 _ValidationResult;

    internal Int32 _ValidationDetails;

    public Byte[] CertEncodedB {
      get { return _CertEncodedB; }
    }

    /// <summary>
    /// This is decoded from the raw bytes with the Charset field on every read, so it always
    /// reflects CertEncodedB.
    /// </summary>
    public String CertEncoded {
      get { return CertificateDecoder.Decode(CertEncodedB, Charset); }
    }

    public String CertSubject {
      get { return _CertSubject; }
    }

    public String CertIssuer {
      get { return _CertIssuer; }
    }

    public String ValidationTime {
      get { return _ValidationTime; }
    }

    public Int32 ValidationResult {
      get { return _ValidationResult; }
      set { _ValidationResult = value; }
    }

    public Int32 ValidationDetails {
      get { return _ValidationDetails; }
      set { _ValidationDetails = value; }
    }
  }
}

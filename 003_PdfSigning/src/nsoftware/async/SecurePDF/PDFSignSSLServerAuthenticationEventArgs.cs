/*
 * Event data exposing a server certificate's raw bytes, subject, issuer and status text. A handler
 * answers through the writable Accept flag.
 */
using App.Core;
using System;
using nsoftware.async.SecurePDF;

namespace nsoftware.@async.SecurePDF {
  public class PDFSignSSLServerAuthenticationEventArgs : EventArgs {
    internal String Charset;

    internal Byte[] _CertEncodedB;

    internal String _CertSubject;

    internal String _CertIssuer;

    internal String _Status;

    internal Boolean _Accept;

    public Byte[] CertEncodedB {
      get { return _CertEncodedB; }
    }

    /// <summary>
    /// Decodes CertEncodedB with the Charset field on every read rather than caching a string.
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

    public String Status {
      get { return _Status; }
    }

    public Boolean Accept {
      get { return _Accept; }
      set { _Accept = value; }
    }
  }
}

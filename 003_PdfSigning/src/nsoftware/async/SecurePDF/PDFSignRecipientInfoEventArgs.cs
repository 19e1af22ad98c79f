/*
 * Event data identifying a recipient by issuer, serial number and subject key identifier, plus an
 * Available flag. Cancel is the only value a handler can write.
 */
using System;
using nsoftware.async.SecurePDF;

namespace nsoftware.@async.SecurePDF {
  public class PDFSignRecipientInfoEventArgs : EventArgs {
    internal String Charset;

    internal String _Issuer;

    internal String _SerialNumber;

    internal String _SubjectKeyIdentifier;

    internal Boolean _Available;

    internal Boolean _Cancel;

    public String Issuer {
      get { return _Issuer; }
    }

    public String SerialNumber {
      get { return _SerialNumber; }
    }

    public String SubjectKeyIdentifier {
      get { return _SubjectKeyIdentifier; }
    }

    public Boolean Available {
      get { return _Available; }
    }

    /// <summary>
    /// This writes the backing field directly, so internal code can read the handler's choice
    /// afterward.
    /// </summary>
    public Boolean Cancel {
      get { return _Cancel; }
      set { _Cancel = value; }
    }
  }
}

/*
 * Event data with an Available flag that handlers can only read. Cancel is the one value a handler
 * can write back.
 */
using System;
using nsoftware.async.SecurePDF;

namespace nsoftware.@async.SecurePDF {
  public class PDFSignPasswordEventArgs : EventArgs {
    internal String Charset;

    internal Boolean _Available;

    internal Boolean _Cancel;

    public Boolean Available {
      get { return _Available; }
    }

    public Boolean Cancel {
      get { return _Cancel; }
      set { _Cancel = value; }
    }
  }
}

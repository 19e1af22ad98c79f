/*
 * Read-only event data pairing an integer error code with a text description. Only internal code
 * can set either value.
 */
using System;
using nsoftware.async.SecurePDF;

namespace nsoftware.@async.SecurePDF {
  public class PDFSignErrorEventArgs : EventArgs {
    internal String Charset;

    internal Int32 _ErrorCode;

    internal String _Description;

    public Int32 ErrorCode {
      get { return _ErrorCode; }
    }

    public String Description {
      get { return _Description; }
    }
  }
}

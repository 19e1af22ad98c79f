/*
 * Read-only event data carrying a single status message string.
 */
using System;
using nsoftware.async.SecurePDF;

namespace nsoftware.@async.SecurePDF {
  public class PDFSignSSLStatusEventArgs : EventArgs {
    internal String Charset;

    internal String _Message;

    public String Message {
      get { return _Message; }
    }
  }
}

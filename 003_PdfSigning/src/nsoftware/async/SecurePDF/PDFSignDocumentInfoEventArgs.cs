/*
 * Read-only event data giving a page count and a signature count. Charset is set internally and is
 * not exposed.
 */
using System;
using nsoftware.async.SecurePDF;

namespace nsoftware.@async.SecurePDF {
  public class PDFSignDocumentInfoEventArgs : EventArgs {
    internal String Charset;

    internal Int32 _PageCount;

    internal Int32 _SignatureCount;

    public Int32 PageCount {
      get { return _PageCount; }
    }

    public Int32 SignatureCount {
      get { return _SignatureCount; }
    }
  }
}

/*
 * Event data giving a signature index and two flags, ValidateSignature and ValidateChain. A
 * handler can change either flag, and the setters store the change in the internal fields.
 */
using System;
using nsoftware.async.SecurePDF;

namespace nsoftware.@async.SecurePDF {
  public class PDFSignSignatureInfoEventArgs : EventArgs {
    internal String Charset;

    internal Int32 _SignatureIndex;

    internal Boolean _ValidateSignature;

    internal Boolean _ValidateChain;

    public Int32 SignatureIndex {
      get { return _SignatureIndex; }
    }

    public Boolean ValidateSignature {
      get { return _ValidateSignature; }
      set { _ValidateSignature = value; }
    }

    public Boolean ValidateChain {
      get { return _ValidateChain; }
      set { _ValidateChain = value; }
    }
  }
}

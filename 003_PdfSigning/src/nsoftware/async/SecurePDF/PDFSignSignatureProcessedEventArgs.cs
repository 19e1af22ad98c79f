/*
 * Read-only event data reporting, for the signature at SignatureIndex, a signature validation
 * result plus chain validation result and details. Unlike the chain certificate event data, none
 * of these can be changed by a handler.
 */
using System;
using nsoftware.async.SecurePDF;

namespace nsoftware.@async.SecurePDF {
  public class PDFSignSignatureProcessedEventArgs : EventArgs {
    internal String Charset;

    internal Int32 _SignatureIndex;

    internal Int32 _SignatureValidationResult;

    internal Int32 _ChainValidationResult;

    internal Int32 _ChainValidationDetails;

    public Int32 SignatureIndex {
      get { return _SignatureIndex; }
    }

    public Int32 SignatureValidationResult {
      get { return _SignatureValidationResult; }
    }

    public Int32 ChainValidationResult {
      get { return _ChainValidationResult; }
    }

    public Int32 ChainValidationDetails {
      get { return _ChainValidationDetails; }
    }
  }
}

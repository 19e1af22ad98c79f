using System;

namespace nsoftware.@async.SecurePDF {

/// <summary>
///   The event arguments for the Password event.
/// </summary>
public class PDFEditPasswordEventArgs : EventArgs {
  internal string Charset;
  internal bool _Available;
  /// <summary>
  ///   Tells whether a password is actually available.
  /// </summary>
  /// <remarks>
  ///   If set to false, end-user password is requested by the user before decryption begins.
  /// </remarks>
  public bool Available {
    get { return _Available; }
  }
  /// <summary>
  /// Starts false, so the operation goes on unless a handler sets it; the raiser must read it back
  /// after the handlers return.
  /// </summary>
  internal bool _Cancel;
  /// <summary>
  ///   Set this to true to cancel the operation.
  /// </summary>
  /// <remarks>
  ///   Setting this to true will cancel the current encryption or decryption operation.<br />
  /// </remarks>
  public bool Cancel {
    get { return _Cancel; }
    // The only writable member here, so it is the only channel from a handler back to the
    // operation.
    set { _Cancel = value; }
  }
}

}

using System;
using System.ComponentModel;

namespace nsoftware.@async.SecurePDF {
  /// <summary>
  /// Reports an error from the component; properties are read-only to handlers.
  /// </summary>
  public class CertMgrErrorEventArgs : EventArgs {
    #region Private Members
    /// <summary>
    /// Charset is held here alongside the other fields but is not read by any property of this
    /// class.
    /// </summary>
    internal string Charset;
    internal int _ErrorCode;
    internal string _Description;
    #endregion

    #region Public Properties 
    /// <summary>
    ///   The error code.
    /// </summary>
    public int ErrorCode {
      get { return _ErrorCode; }
    }

    /// <summary>
    ///   A description of the error.
    /// </summary>
    public string Description {
      get { return _Description; }
    }
    #endregion
  }
}

using System;

namespace nsoftware.@async.SecurePDF {
  /// <summary>
  /// Reports one certificate store name found while listing stores.
  /// </summary>
  public class CertMgrStoreListEventArgs : EventArgs {
    #region Private Members
    internal string Charset;
    internal string _CertStore;
    #endregion

    #region Public Properties 
    /// <summary>
    ///   The name of the certificate store.
    /// </summary>
    public string CertStore {
      get { return _CertStore; }
    }
    #endregion
  }
}

using System;

namespace nsoftware.@async.SecurePDF {
  /// <summary>
  /// Describes one key container found while listing keys.
  /// </summary>
  public class CertMgrKeyListEventArgs : EventArgs {
    #region Private Members
    internal string Charset;
    internal string _KeyContainer;
    internal int _KeyType;
    internal string _AlgId;
    internal int _KeyLen;
    #endregion

    #region Public Properties 
    /// <summary>
    ///   The name of the key container.
    /// </summary>
    public string KeyContainer {
      get { return _KeyContainer; }
    }

    /// <summary>
    ///   The type of key-set contained in the key container.
    ///   Possible Values are:
    /// 			
    ///   PROV_RSA_FULL  (1) The key container is an RSA full provider key-set.
    /// 			
    ///   PROV_RSA_SIG   (2) The key container is an RSA signature key-set file.
    /// </summary>
    public int KeyType {
      // The number arrives as a plain int, so values other than 1 and 2 are passed through
      // unchanged rather than rejected.
      get { return _KeyType; }
    }

    /// <summary>
    ///   The hash algorithm belonging to the key. Currently, this is limited to SHA1. 
    /// </summary>
    public string AlgId {
      get { return _AlgId; }
    }

    /// <summary>
    ///   The bit-length of the key.
    /// </summary>
    public int KeyLen {
      // Measured in bits, so a 2048-bit key reports 2048, not 256.
      get { return _KeyLen; }
    }
    #endregion
  }
}

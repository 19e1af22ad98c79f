using System;
using System.Collections.Generic;

namespace PdfSigning2 {
  /// <summary>
  /// Opens CNG HMAC algorithm providers once per algorithm name and hands out the cached handle;
  /// opening a provider is costly, and a handle may be shared by any number of hash objects. The
  /// handles live as long as the process.
  /// </summary>
  internal class NativeLockToken {
    // BCRYPT_ALG_HANDLE_HMAC_FLAG
    private const int HmacFlag = 8;

    private readonly Dictionary<string, IntPtr> handles = new Dictionary<string, IntPtr>();

    /// <summary>
    /// The HMAC provider handle for a hash algorithm name such as "SHA256".
    /// </summary>
    internal IntPtr _pvh(string algorithm) {
      lock (handles) {
        IntPtr handle;
        if (handles.TryGetValue(algorithm, out handle)) {
          return handle;
        }
        int status = BCryptNative.OpenAlgorithmProvider(out handle, algorithm, null, HmacFlag);
        if (status != 0) {
          throw new EngineException(1003, "Cannot open " + algorithm + " algorithm provider. Error: " + status.ToString());
        }
        handles[algorithm] = handle;
        return handle;
      }
    }
  }
}

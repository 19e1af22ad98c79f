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
    private readonly int flags = HmacFlag;

    internal NativeLockToken() {
    }

    /// <summary>
    /// A token whose providers open with these flags instead; 0 gives plain hash providers.
    /// </summary>
    internal NativeLockToken(int flags) {
      this.flags = flags;
    }

    /// <summary>
    /// The provider handle (HMAC unless other flags were given) for a hash algorithm name such as
    /// "SHA256".
    /// </summary>
    internal IntPtr GetProvider(string algorithm) {
      lock (handles) {
        IntPtr handle;
        if (handles.TryGetValue(algorithm, out handle)) {
          return handle;
        }
        int status = BCryptNative.OpenAlgorithmProvider(out handle, algorithm, null, flags);
        if (status != 0) {
          throw new EngineException(1003, "Cannot open " + algorithm + " algorithm provider. Error: " + status.ToString());
        }
        handles[algorithm] = handle;
        return handle;
      }
    }
  }
}

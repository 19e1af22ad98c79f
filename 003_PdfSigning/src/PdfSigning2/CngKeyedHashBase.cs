using System;
#if NEEDS_SYSTEM_WEB
using System.Web;
#endif
using System.Security.Cryptography;

namespace PdfSigning2 {
  internal partial class CngKeyedHashBase : KeyedHashAlgorithm {
    private static NativeLockToken _lock = new NativeLockToken();
    private readonly string _algorithm;
    private IntPtr _hashHandle = IntPtr.Zero;

    protected CngKeyedHashBase(string algorithm, byte[] key) {
      _algorithm = algorithm;
      if (key == null) {
        key = new byte[0];
      }
      Key = key;
      HashSizeValue = CryptoHelpers.GetHashSizeByName(algorithm);
    }

    protected override void HashCore(byte[] data, int offset, int count) {
      if (_hashHandle == IntPtr.Zero) {
        CreateKeyedHash(_algorithm, Key);
      }
      byte[] buffer;
      if ((offset == 0) && (data.Length == count)) {
        buffer = data;
      }
      else {
        buffer = new byte[count];
        Array.Copy(data, offset, buffer, 0, count);
      }
      int status = BCryptNative.HashData(_hashHandle, buffer, count, 0);
      if (status != 0) {
        throw new EngineException(1005, "Cannot hash data. Error: " + status.ToString());
      }
    }

    /// <summary>
    /// Drops the hash object; the next data starts a new one with the key then in force.
    /// </summary>
    public override void Initialize() {
      BCryptNative.DestroyHash(ref _hashHandle);
    }

    /// <summary>
    /// Creates the HMAC object of the algorithm ("SHA256", ...) keyed with key.
    /// </summary>
    private void CreateKeyedHash(string algorithm, byte[] key) {
      IntPtr provider = _lock.GetProvider(algorithm);
      int status = BCryptNative.CreateHash(provider, out _hashHandle, IntPtr.Zero, 0, key, key.Length, 0);
      if (status != 0) {
        throw new EngineException(1005, "Cannot create hash. Error: " + status.ToString());
      }
    }

    protected override void Dispose(bool disposing) {
      BCryptNative.DestroyHash(ref _hashHandle);
      base.Dispose(disposing);
    }

    protected override byte[] HashFinal() {
      int length = BitConverter.ToInt32(BCryptNative.GetPropertyBytes(_hashHandle, BCryptNative.HashLengthProperty), 0);
      byte[] hash = new byte[length];
      int status = BCryptNative.CompleteHash(_hashHandle, hash, length, 0);
      if (status != 0) {
        throw new EngineException(1005, "Cannot finish hash. Error: " + status.ToString());
      }

      return hash;
    }
  }
}

using System;
using System.Security.Cryptography;
#if NEEDS_SYSTEM_WEB
using System.Web;
#endif

namespace PdfSigning2 {
  internal partial class Sha1CngHash : IPdfBuffer {
    private static NativeLockToken _lock = new NativeLockToken(0);
    private IntPtr _hashHandle = IntPtr.Zero;
    private String _algorithm = "SHA1";
    private byte[] _result = new byte[0];

    public void AppendBuffer(byte[] data, int offset, int count, bool final) {
      HashCore(data, offset, count);
      if (final) {
        _result = FinishHash();
      }
    }

    public void HashCore(byte[] data, int offset, int count) {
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

    private byte[] FinishHash() {
      int length = BitConverter.ToInt32(BCryptNative.GetPropertyBytes(_hashHandle, BCryptNative.HashLengthProperty), 0);
      byte[] hash = new byte[length];
      int status = BCryptNative.CompleteHash(_hashHandle, hash, length, 0);
      if (status != 0) {
        throw new EngineException(1005, "Cannot finish hash. Error: " + status.ToString());
      }

      return hash;
    }

    public void ClearBuffer() {
      _result = new byte[0];
      SetBufferName(_algorithm);
    }

    public byte[] GetBufferData() {
      return _result;
    }

    /// <summary>
    /// Starts a new hash of the named algorithm ("sha256", "SHA-384", ...) in place of any
    /// earlier one.
    /// </summary>
    public void SetBufferName(string name) {
      _algorithm = name;
      BCryptNative.DestroyHash(ref _hashHandle);
      IntPtr provider = _lock.GetProvider(name.ToUpperInvariant().Replace("-", ""));
      int status = BCryptNative.CreateHash(provider, out _hashHandle, IntPtr.Zero, 0, null, 0, 0);
      if (status != 0) {
        throw new EngineException(1005, "Cannot create hash. Error: " + status.ToString());
      }
    }

    /// <summary>
    /// A copy that carries on from the data hashed so far.
    /// </summary>
    public IPdfBuffer Clone() {
      Sha1CngHash copy = new Sha1CngHash();
      copy._algorithm = _algorithm;
      copy._result = _result;
      int status = BCryptNative.DuplicateHash(_hashHandle, out copy._hashHandle, IntPtr.Zero, 0, 0);
      if (status != 0) {
        throw new EngineException(1005, "Cannot duplicate hash. Error: " + status.ToString());
      }
      return copy;
    }

    ~Sha1CngHash() {
      BCryptNative.DestroyHash(ref _hashHandle);
    }
  }
}

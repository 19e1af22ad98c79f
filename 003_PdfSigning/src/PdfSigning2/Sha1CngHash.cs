using System;
using System.Security.Cryptography;
#if NEEDS_SYSTEM_WEB
using System.Web;
#endif

namespace PdfSigning2 {
  internal partial class Sha1CngHash : IPdfBuffer {
    private static NativeLockToken _lock = new NativeLockToken();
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
      int status = BCryptNative._YZB(_hashHandle, buffer, count, 0);
      if (status != 0) {
        throw new EngineException(1005, "Cannot hash data. Error: " + status.ToString());
      }
    }

    private byte[] FinishHash() {
      int length = (int) BitConverter.ToInt32(BCryptNative._xFh(_hashHandle, BCryptNative._kTf), 0);
      byte[] hash = new byte[length];
      int status = BCryptNative._BEb(_hashHandle, hash, length, 0);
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
  }
}

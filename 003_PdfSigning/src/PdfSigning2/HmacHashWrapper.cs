using System;
#if NEEDS_SYSTEM_WEB
using System.Web;
#endif
using System.Security.Cryptography;

namespace PdfSigning2 {
  internal class HmacHashWrapper : IStreamBuffer {
    private byte[] _hash = new byte[0];
    private KeyedHashAlgorithm _algorithm;

    public void WriteChunk(String algorithmName, byte[] key) {
      _algorithm = null;
      String name = algorithmName.ToLower();
      if (name.Equals("hmacsha1")) {
        _algorithm = new HMACSHA1();
      }
      if (PdfConstants.RunningOnWindows()) {
        bool isSupported = (Environment.OSVersion.Version.Major > 5) && (Environment.OSVersion.Platform != PlatformID.WinCE);
        if (isSupported) {
          if (name.Equals("hmacsha256")) {
            _algorithm = new HmacSha256Cng();
          }
          if (name.Equals("hmacsha384")) {
            _algorithm = new HmacSha384Cng();
          }
          if (name.Equals("hmacsha512")) {
            _algorithm = new HmacSha512Cng();
          }
        }
      }
      if (_algorithm == null) {
        throw new CryptographicException("Could not create keyed hash algorithm: \"" + algorithmName + "\" not supported.");
      }
      _algorithm.Key = key;
      _algorithm.Initialize();
    }

    public void ReadChunk(byte[] data, int offset, int count, bool final) {
      if (final) {
        _algorithm.TransformFinalBlock(data, offset, count);
        _hash = _algorithm.Hash;
      }
      else {
        _algorithm.TransformBlock(data, offset, count, null, 0);
      }
    }

    public void Reset() {
      _algorithm.Initialize();
    }

    public byte[] ToByteArray() {
      return _hash;
    }
  }
}

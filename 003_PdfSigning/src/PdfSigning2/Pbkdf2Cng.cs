using System;
#if NEEDS_SYSTEM_WEB
using System.Web;
#endif
using System.Security.Cryptography;
using System.Net.Sockets;

namespace PdfSigning2 {
  internal class Pbkdf2Cng {
    private static NativeLockToken _lock = new NativeLockToken();

    public static byte[] DeriveBytesPbkdf2(int iterations, String hashName, byte[] password, byte[] salt, int length) {
      String algorithm;
      if ("HMACSHA1" == hashName) {
        algorithm = BCryptNative.Sha1Algorithm;
      }
      else if ("HMACSHA384" == hashName) {
        algorithm = BCryptNative.Sha384Algorithm;
      }
      else if ("HMACSHA256" == hashName) {
        algorithm = BCryptNative.Sha256Algorithm;
      }
      else if ("HMACSHA512" == hashName) {
        algorithm = BCryptNative.Sha512Algorithm;
      }
      else {
        throw new CryptographicException("Unsupported PBKDF2 hash algorithm in FIPS compliant mode: " + hashName);
      }
      byte[] derived = new byte[length];
      int status = BCryptNative.DeriveKeyPbkdf2(_lock.GetProvider(algorithm), password, password.Length, salt, salt.Length, iterations, derived, length, 0);
      if (status != 0) {
        throw new EngineException(1005, "Derive Key Error: " + status.ToString());
      }

      return derived;
    }
  }
}

using System;
using System.Security.Cryptography;
using System.Net.Sockets;
#if NEEDS_SYSTEM_WEB
using System.Web;
#endif
#if CORE_WINFORMS
#endif

namespace PdfSigning2 {
  internal partial class DsaCngKey : IDsaKeyProvider {
    private static string _algorithmName = "DSA";

    public void SetDsaParameters(DSAParameters parameters) {
      _hQD(parameters);
    }

    public DSAParameters GetDsaParameters() {
      return _parameters;
    }

    public DSAParameters ExportDsaParameters(int keySize) {
      return ExportParameters(keySize, true);
    }

    public DSAParameters ExportParameters(int keySize, bool includePrivate) {
      if (_keyHandle == IntPtr.Zero) {
        _NMD(keySize);
      }
      ExportKeyBlob(includePrivate, ref _parameters);
      return _parameters;
    }

    private DSAParameters _parameters;

    private void ExportKeyBlob(bool includePrivate, ref DSAParameters parameters) {
      uint status = 0;
      int size = 0;
      String blobType = (includePrivate) ? BCryptNative._pTC : BCryptNative._24G;
      status = NCryptApi._Wng(_keyHandle, System.IntPtr.Zero, blobType, System.IntPtr.Zero, null, 0, out size, 0);
      if (status != 0) {
        CheckStatus(status);
      }
      byte[] blob = new byte[size];
      status = NCryptApi._Wng(_keyHandle, System.IntPtr.Zero, blobType, System.IntPtr.Zero, blob, blob.Length, out size, 0);
      if (status != 0) {
        CheckStatus(status);
      }
      parameters = new DSAParameters();
      string keyType = "";
      int offset = 0;
      bool isVersion2 = false;
      if (ByteBuffer2._IUd(blob, 0, BCryptNative._4Fc, offset, 4)) {
        keyType = BCryptNative._24G;
      }
      else if (ByteBuffer2._IUd(blob, 0, BCryptNative._Ni, offset, 4)) {
        keyType = BCryptNative._pTC;
      }
      else if (ByteBuffer2._IUd(blob, 0, BCryptNative._0WD, offset, 4)) {
        isVersion2 = true;
        keyType = BCryptNative._24G;
      }
      else if (ByteBuffer2._IUd(blob, 0, BCryptNative._Er, offset, 4)) {
        isVersion2 = true;
        keyType = BCryptNative._pTC;
      }
      else {
        throw new EngineException("Specified DSA keys are invalid.");
      }
      offset += 4;
      if (!isVersion2) {
        int keyLength = (int)StringHelper._DpE(blob, offset, 4);
        offset += 4;
        parameters.Counter = (int)StringHelper._X8F(blob, offset, 4);
        offset += 4;
        parameters.Seed = new byte[20];
        Array.Copy(blob, offset, parameters.Seed, 0, 20);
        offset += 20;
        parameters.Q = new byte[20];
        Array.Copy(blob, offset, parameters.Q, 0, 20);
        offset += 20;
        parameters.P = new byte[keyLength];
        Array.Copy(blob, offset, parameters.P, 0, keyLength);
        offset += keyLength;
        parameters.G = new byte[keyLength];
        Array.Copy(blob, offset, parameters.G, 0, keyLength);
        offset += keyLength;
        parameters.Y = new byte[keyLength];
        Array.Copy(blob, offset, parameters.Y, 0, keyLength);
        offset += keyLength;
        if (keyType == BCryptNative._pTC) {
          parameters.X = new byte[20];
          Array.Copy(blob, offset, parameters.X, 0, 20);
        }
      }
      else {
        int keyLength = (int)StringHelper._DpE(blob, offset, 4);
        offset += 12;
        int seedLength = (int)StringHelper._DpE(blob, offset, 4);
        offset += 4;
        int groupSize = (int)StringHelper._DpE(blob, offset, 4);
        offset += 4;
        parameters.Counter = (int)StringHelper._X8F(blob, offset, 4);
        offset += 4;
        parameters.Seed = new byte[seedLength];
        Array.Copy(blob, offset, parameters.Seed, 0, seedLength);
        offset += seedLength;
        parameters.Q = new byte[groupSize];
        Array.Copy(blob, offset, parameters.Q, 0, groupSize);
        offset += groupSize;
        parameters.P = new byte[keyLength];
        Array.Copy(blob, offset, parameters.P, 0, keyLength);
        offset += keyLength;
        parameters.G = new byte[keyLength];
        Array.Copy(blob, offset, parameters.G, 0, keyLength);
        offset += keyLength;
        parameters.Y = new byte[keyLength];
        Array.Copy(blob, offset, parameters.Y, 0, keyLength);
        offset += keyLength;
        if (keyType == BCryptNative._pTC) {
          parameters.X = new byte[groupSize];
          Array.Copy(blob, offset, parameters.X, 0, groupSize);
        }
      }
      if (parameters.Counter == -1) {
        parameters.Counter = 0;
        parameters.Seed = null;
      }
    }

    public byte[] SignDsaData(byte[] hash, String hashAlgorithm, int keySize) {
      byte[] signature = null;
      uint status = 0;
      int size = 0;
      if (_keyHandle == IntPtr.Zero) {
        throw new EngineException("Specified DSA keys are invalid.");
      }
      status = NCryptApi._w2h(_keyHandle, IntPtr.Zero, hash, hash.Length, null, 0, out size, 0);
      if (status != 0) {
        CheckStatus(status);
      }
      signature = new byte[size];
      status = NCryptApi._w2h(_keyHandle, IntPtr.Zero, hash, hash.Length, signature, signature.Length, out size, 0);
      if (status != 0) {
        CheckStatus(status);
      }
      return signature;
    }

    public bool VerifyDsaData(byte[] signature, byte[] hash, String hashAlgorithm) {
      if (_keyHandle == IntPtr.Zero) {
        throw new EngineException("Specified DSA keys are invalid.");
      }
      return (NCryptApi._DrG(_keyHandle, IntPtr.Zero, hash, hash.Length, signature, signature.Length, 0) == 0);
    }

    private void CheckStatus(uint status) {
      if (status == 0) {
        return;
      }
      if (status == 0x80090026) {
        throw new EngineException("Inner Error: The supplied handle is invalid.");
      }
      if (status == 0x80090028) {
        throw new EngineException("Inner Error: The buffer supplied to a function was too small.");
      }
      if (status == 0x80090029) {
        throw new EngineException("Inner Error: The requested operation is not supported.");
      }
      if (status == 0x80090027) {
        throw new EngineException("Inner Error: The parameter is incorrect.");
      }
      throw new EngineException("Inner Error: 0x" + Convert.ToString(status, 16));
    }

    private IntPtr _keyHandle = IntPtr.Zero;
  }
}

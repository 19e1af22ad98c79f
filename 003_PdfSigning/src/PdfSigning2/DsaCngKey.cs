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
      ImportParameters(parameters);
    }

    public DSAParameters GetDsaParameters() {
      return _parameters;
    }

    public DSAParameters ExportDsaParameters(int keySize) {
      return ExportParameters(keySize, true);
    }

    public DSAParameters ExportParameters(int keySize, bool includePrivate) {
      if (_keyHandle == IntPtr.Zero) {
        GenerateKey(keySize);
      }
      ExportKeyBlob(includePrivate, ref _parameters);
      return _parameters;
    }

    private DSAParameters _parameters;

    private void ExportKeyBlob(bool includePrivate, ref DSAParameters parameters) {
      uint status = 0;
      int size = 0;
      String blobType = (includePrivate) ? BCryptNative.DsaPrivateBlob : BCryptNative.DsaPublicBlob;
      status = NCryptApi.ExportKey(_keyHandle, System.IntPtr.Zero, blobType, System.IntPtr.Zero, null, 0, out size, 0);
      if (status != 0) {
        CheckStatus(status);
      }
      byte[] blob = new byte[size];
      status = NCryptApi.ExportKey(_keyHandle, System.IntPtr.Zero, blobType, System.IntPtr.Zero, blob, blob.Length, out size, 0);
      if (status != 0) {
        CheckStatus(status);
      }
      parameters = new DSAParameters();
      string keyType = "";
      int offset = 0;
      bool isVersion2 = false;
      if (ByteBuffer2.RegionMatches(blob, 0, BCryptNative.DsaPublicBlobMagic, offset, 4)) {
        keyType = BCryptNative.DsaPublicBlob;
      }
      else if (ByteBuffer2.RegionMatches(blob, 0, BCryptNative.DsaPrivateBlobMagic, offset, 4)) {
        keyType = BCryptNative.DsaPrivateBlob;
      }
      else if (ByteBuffer2.RegionMatches(blob, 0, BCryptNative.DsaPublicBlobMagicV2, offset, 4)) {
        isVersion2 = true;
        keyType = BCryptNative.DsaPublicBlob;
      }
      else if (ByteBuffer2.RegionMatches(blob, 0, BCryptNative.DsaPrivateBlobMagicV2, offset, 4)) {
        isVersion2 = true;
        keyType = BCryptNative.DsaPrivateBlob;
      }
      else {
        throw new EngineException("Specified DSA keys are invalid.");
      }
      offset += 4;
      if (!isVersion2) {
        int keyLength = (int)StringHelper.ReadLittleEndian(blob, offset, 4);
        offset += 4;
        parameters.Counter = (int)StringHelper.GetBigEndianNumber(blob, offset, 4);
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
        if (keyType == BCryptNative.DsaPrivateBlob) {
          parameters.X = new byte[20];
          Array.Copy(blob, offset, parameters.X, 0, 20);
        }
      }
      else {
        int keyLength = (int)StringHelper.ReadLittleEndian(blob, offset, 4);
        offset += 12;
        int seedLength = (int)StringHelper.ReadLittleEndian(blob, offset, 4);
        offset += 4;
        int groupSize = (int)StringHelper.ReadLittleEndian(blob, offset, 4);
        offset += 4;
        parameters.Counter = (int)StringHelper.GetBigEndianNumber(blob, offset, 4);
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
        if (keyType == BCryptNative.DsaPrivateBlob) {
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
      status = NCryptApi.SignHash(_keyHandle, IntPtr.Zero, hash, hash.Length, null, 0, out size, 0);
      if (status != 0) {
        CheckStatus(status);
      }
      signature = new byte[size];
      status = NCryptApi.SignHash(_keyHandle, IntPtr.Zero, hash, hash.Length, signature, signature.Length, out size, 0);
      if (status != 0) {
        CheckStatus(status);
      }
      return signature;
    }

    public bool VerifyDsaData(byte[] signature, byte[] hash, String hashAlgorithm) {
      if (_keyHandle == IntPtr.Zero) {
        throw new EngineException("Specified DSA keys are invalid.");
      }
      return (NCryptApi.VerifySignature(_keyHandle, IntPtr.Zero, hash, hash.Length, signature, signature.Length, 0) == 0);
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

    /// <summary>
    /// Imports the parameters as a BCRYPT_DSA_KEY_BLOB (keys up to 1024 bits with a 20-byte Q) or
    /// a BCRYPT_DSA_KEY_BLOB_V2 (FIPS 186-3), private when X is given. Without a seed, Count is
    /// 0xFFFFFFFF and the seed all 0xFF bytes. Any earlier key is freed first.
    /// </summary>
    private void ImportParameters(DSAParameters parameters) {
      if (parameters.P == null || parameters.Q == null || parameters.G == null || parameters.Y == null) {
        throw new EngineException("Specified DSA keys are invalid.");
      }
      int keyLength = parameters.P.Length;
      int groupSize = parameters.Q.Length;
      bool isPrivate = parameters.X != null && parameters.X.Length > 0;
      bool isVersion2 = keyLength > 128 || groupSize != 20;
      int seedLength = isVersion2 ? groupSize : 20;
      byte[] seed = parameters.Seed;
      byte[] count = new byte[4];
      if (seed == null || seed.Length == 0) {
        seed = new byte[seedLength];
        for (int i = 0; i < seed.Length; i++) {
          seed[i] = 0xFF;
        }
        count[0] = count[1] = count[2] = count[3] = 0xFF;
      }
      else {
        // Count is held big-endian.
        count[0] = (byte)(parameters.Counter >> 24);
        count[1] = (byte)(parameters.Counter >> 16);
        count[2] = (byte)(parameters.Counter >> 8);
        count[3] = (byte)parameters.Counter;
        seedLength = seed.Length;
      }
      ByteBuffer2 blob = new ByteBuffer2();
      if (!isVersion2) {
        blob.Append(isPrivate ? BCryptNative.DsaPrivateBlobMagic : BCryptNative.DsaPublicBlobMagic);
        blob.Append(BitConverter.GetBytes(keyLength));
        blob.Append(count);
        blob.Append(PadLeft(seed, 20));
        blob.Append(PadLeft(parameters.Q, 20));
      }
      else {
        blob.Append(isPrivate ? BCryptNative.DsaPrivateBlobMagicV2 : BCryptNative.DsaPublicBlobMagicV2);
        blob.Append(BitConverter.GetBytes(keyLength));
        // DSA_HASH_ALGORITHM_SHA1, _SHA256 or _SHA512 by the size of Q; DSA_FIPS186_3.
        blob.Append(BitConverter.GetBytes(groupSize <= 20 ? 0 : (groupSize <= 32 ? 1 : 2)));
        blob.Append(BitConverter.GetBytes(1));
        blob.Append(BitConverter.GetBytes(seedLength));
        blob.Append(BitConverter.GetBytes(groupSize));
        blob.Append(count);
        blob.Append(seed);
        blob.Append(parameters.Q);
      }
      blob.Append(PadLeft(parameters.P, keyLength));
      blob.Append(PadLeft(parameters.G, keyLength));
      blob.Append(PadLeft(parameters.Y, keyLength));
      if (isPrivate) {
        blob.Append(PadLeft(parameters.X, isVersion2 ? groupSize : 20));
      }
      IntPtr provider = IntPtr.Zero;
      try {
        CheckStatus(NCryptApi.OpenStorageProvider(out provider, NCryptApi.SoftwareKeyStorageProvider, 0));
        NCryptApi.FreeObject(ref _keyHandle);
        byte[] data = blob.ToArray();
        CheckStatus(NCryptApi.ImportKey(provider, IntPtr.Zero, isPrivate ? BCryptNative.DsaPrivateBlob : BCryptNative.DsaPublicBlob, IntPtr.Zero, out _keyHandle, data, data.Length, 0));
      }
      finally {
        NCryptApi.FreeObject(ref provider);
      }
      _parameters = parameters;
    }

    /// <summary>
    /// Creates a new exportable key of keySize bits in place of any earlier one.
    /// </summary>
    private void GenerateKey(int keySize) {
      IntPtr provider = IntPtr.Zero;
      try {
        CheckStatus(NCryptApi.OpenStorageProvider(out provider, NCryptApi.SoftwareKeyStorageProvider, 0));
        NCryptApi.FreeObject(ref _keyHandle);
        CheckStatus(NCryptApi.CreatePersistedKey(provider, out _keyHandle, _algorithmName, null, 0, 0));
        byte[] length = BitConverter.GetBytes(keySize);
        CheckStatus(NCryptApi.SetProperty(_keyHandle, "Length", length, length.Length, 0));
        byte[] policy = BitConverter.GetBytes(NCryptApi.AllowPlaintextExport);
        CheckStatus(NCryptApi.SetProperty(_keyHandle, "Export Policy", policy, policy.Length, 0));
        CheckStatus(NCryptApi.FinalizeKey(_keyHandle, 0));
      }
      finally {
        NCryptApi.FreeObject(ref provider);
      }
    }

    /// <summary>
    /// Frees the key; the next export creates a new one.
    /// </summary>
    public void ClearDsaKey() {
      NCryptApi.FreeObject(ref _keyHandle);
      _parameters = new DSAParameters();
    }

    private static byte[] PadLeft(byte[] value, int length) {
      if (value.Length >= length) {
        return value;
      }
      byte[] padded = new byte[length];
      Array.Copy(value, 0, padded, length - value.Length, value.Length);
      return padded;
    }
  }
}

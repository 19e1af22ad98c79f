using System;
using System.Runtime.InteropServices;

namespace PdfSigning2 {
  /// <summary>
  /// The CNG primitive functions of bcrypt.dll with their algorithm, property and blob names.
  /// Functions return the NTSTATUS: 0 for success. Several names stand for the same value, as the
  /// callers write them.
  /// </summary>
  internal static class BCryptNative {
    private const string BCryptLibrary = "bcrypt.dll";

    // Algorithm names.
    internal const string RsaAlgorithm = "RSA";
    internal const string EcdsaAlgorithm = "ECDSA";
    internal const string Sha1Algorithm = "SHA1";
    internal const string Sha256Algorithm = "SHA256";
    internal const string Sha384Algorithm = "SHA384";
    internal const string Sha512Algorithm = "SHA512";

    // Chaining modes (BCRYPT_CHAIN_MODE_*).
    internal const string ChainModeEcb = "ChainingModeECB";
    internal const string ChainModeCbc = "ChainingModeCBC";
    internal const string ChainModeCfb = "ChainingModeCFB";
    /// <summary>GCM.</summary>
    internal const string ChainModeGcm = "ChainingModeGCM";
    /// <summary>No chaining (not an authenticated mode).</summary>
    internal const string ChainModeNa = "ChainingModeN/A";

    // Property names.
    internal const string ChainingModeProperty = "ChainingMode";
    internal const string ChainingModeName = ChainingModeProperty;
    internal const string ObjectLengthProperty = "ObjectLength";
    internal const string ObjectLengthName = ObjectLengthProperty;
    internal const string MessageBlockLengthProperty = "MessageBlockLength";
    /// <summary>The digest length of a hash object (BCRYPT_HASH_LENGTH).</summary>
    internal const string HashLengthProperty = "HashDigestLength";
    /// <summary>The allowed tag lengths: minimum, maximum and increment (BCRYPT_AUTH_TAG_LENGTH).</summary>
    internal const string AuthTagLengthProperty = "AuthTagLength";

    // Key blobs: a symmetric key is the magic, version 1, the key length, then the key.
    internal const string KeyDataBlob = "KeyDataBlob";
    internal const string KeyDataBlobType = KeyDataBlob;
    internal const string KeyDataBlobName = KeyDataBlob;
    internal static readonly byte[] KeyDataBlobMagic = BitConverter.GetBytes(0x4d42444b);
    internal static readonly byte[] KeyDataBlobHeader = KeyDataBlobMagic;
    internal static readonly byte[] KeyDataMagic = KeyDataBlobMagic;

    // RSA blob types and the magic each blob starts with.
    internal const string RsaFullPrivateBlob = "RSAFULLPRIVATEBLOB";
    internal const string RsaPrivateBlob = "RSAPRIVATEBLOB";
    internal const string RsaPublicBlob = "RSAPUBLICBLOB";
    internal static readonly byte[] RsaFullPrivateBlobMagic = BitConverter.GetBytes(0x33415352);
    internal static readonly byte[] RsaPrivateBlobMagic = BitConverter.GetBytes(0x32415352);
    internal static readonly byte[] RsaPublicBlobMagic = BitConverter.GetBytes(0x31415352);
    internal static readonly byte[] RsaPrivateMagic = RsaPrivateBlobMagic;

    // DSA blob types and magics (version 2 for keys over 1024 bits).
    internal const string DsaPublicBlob = "DSAPUBLICBLOB";
    internal const string DsaPrivateBlob = "DSAPRIVATEBLOB";
    internal static readonly byte[] DsaPublicBlobMagic = BitConverter.GetBytes(0x42505344);
    internal static readonly byte[] DsaPrivateBlobMagic = BitConverter.GetBytes(0x56505344);
    internal static readonly byte[] DsaPublicBlobMagicV2 = BitConverter.GetBytes(0x32425044);
    internal static readonly byte[] DsaPrivateBlobMagicV2 = BitConverter.GetBytes(0x32565044);

    /// <summary>
    /// BCRYPT_OAEP_PADDING_INFO: the hash algorithm and the label.
    /// </summary>
    internal struct OaepPadding {
      public string HashAlgorithm;
      public byte[] Label;
      public int LabelLength;
    }

    /// <summary>
    /// BCRYPT_PSS_PADDING_INFO: the hash algorithm and the salt length.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct PssPadding {
      [MarshalAs(UnmanagedType.LPWStr)]
      public string HashName;
      public int SaltLength;
    }

    /// <summary>
    /// BCRYPT_PKCS1_PADDING_INFO: the hash algorithm, or null to sign the data as given.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct Pkcs1Padding {
      [MarshalAs(UnmanagedType.LPWStr)]
      public string DigestAlgorithm;
    }

    /// <summary>
    /// BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO with its buffers in native memory: nonce, associated
    /// data, tag (pbTag, cbTag bytes) and the MAC context that chained calls carry. dwFlags holds the
    /// flags. Dispose frees the buffers; a default value holds none.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct AuthenticatedCipherModeInfo : IDisposable {
      public int cbSize;
      public int dwInfoVersion;
      public IntPtr pbNonce;
      public int cbNonce;
      public IntPtr pbAuthData;
      public int cbAuthData;
      public IntPtr pbTag;
      public int cbTag;
      public IntPtr pbMacContext;
      public int cbMacContext;
      public int cbAAD;
      public long cbData;
      public int dwFlags;

      public AuthenticatedCipherModeInfo(byte[] nonce, byte[] authData, byte[] tag, int macContextLength) {
        cbSize = Marshal.SizeOf(typeof(AuthenticatedCipherModeInfo));
        dwInfoVersion = 1;
        pbNonce = Copy(nonce, out cbNonce);
        pbAuthData = Copy(authData, out cbAuthData);
        pbTag = Copy(tag, out cbTag);
        pbMacContext = Marshal.AllocHGlobal(Math.Max(1, macContextLength));
        for (int i = 0; i < macContextLength; i++) {
          Marshal.WriteByte(pbMacContext, i, 0);
        }
        cbMacContext = macContextLength;
        cbAAD = 0;
        cbData = 0;
        dwFlags = 0;
      }

      /// <summary>
      /// Replaces the tag, the expected one when decrypting.
      /// </summary>
      public void SetTag(byte[] tag) {
        Free(ref pbTag);
        pbTag = Copy(tag, out cbTag);
      }

      public void Dispose() {
        Free(ref pbNonce);
        Free(ref pbAuthData);
        Free(ref pbTag);
        Free(ref pbMacContext);
        cbNonce = cbAuthData = cbTag = cbMacContext = 0;
      }

      private static IntPtr Copy(byte[] data, out int length) {
        length = data == null ? 0 : data.Length;
        if (length == 0) {
          return IntPtr.Zero;
        }
        IntPtr block = Marshal.AllocHGlobal(length);
        Marshal.Copy(data, 0, block, length);
        return block;
      }

      private static void Free(ref IntPtr block) {
        if (block != IntPtr.Zero) {
          Marshal.FreeHGlobal(block);
          block = IntPtr.Zero;
        }
      }
    }

    [DllImport(BCryptLibrary, EntryPoint = "BCryptOpenAlgorithmProvider", CharSet = CharSet.Unicode)]
    internal static extern int OpenAlgorithmProvider(out IntPtr algorithm, string algorithmId, string implementation, int flags);

    internal static int OpenAlgorithm(out IntPtr algorithm, string algorithmId, string implementation, int flags) {
      return OpenAlgorithmProvider(out algorithm, algorithmId, implementation, flags);
    }

    [DllImport(BCryptLibrary, EntryPoint = "BCryptGetProperty", CharSet = CharSet.Unicode)]
    private static extern int BCryptGetProperty(IntPtr handle, string property, byte[] output, int outputLength, out int resultLength, int flags);

    /// <summary>
    /// The value of a property of an algorithm, key or hash handle.
    /// </summary>
    internal static byte[] GetProperty(IntPtr handle, string property) {
      int length;
      int status = BCryptGetProperty(handle, property, null, 0, out length, 0);
      if (status != 0) {
        throw new EngineException(1005, "Cannot read property " + property + ". Error: " + status.ToString());
      }
      byte[] value = new byte[length];
      status = BCryptGetProperty(handle, property, value, value.Length, out length, 0);
      if (status != 0) {
        throw new EngineException(1005, "Cannot read property " + property + ". Error: " + status.ToString());
      }
      if (length != value.Length) {
        Array.Resize(ref value, length);
      }
      return value;
    }

    internal static byte[] GetPropertyBytes(IntPtr handle, string property) {
      return GetProperty(handle, property);
    }

    [DllImport(BCryptLibrary, EntryPoint = "BCryptSetProperty", CharSet = CharSet.Unicode)]
    private static extern int BCryptSetProperty(IntPtr handle, string property, byte[] input, int inputLength, int flags);

    internal static int SetProperty(IntPtr handle, string property, byte[] value, int flags) {
      return BCryptSetProperty(handle, property, value, value.Length, flags);
    }

    internal static int SetProperty(IntPtr handle, string property, byte[] value) {
      return SetProperty(handle, property, value, 0);
    }

    internal static int SetStringProperty(IntPtr handle, string property, byte[] value) {
      return SetProperty(handle, property, value, 0);
    }

    internal static int SetAlgorithmProperty(IntPtr handle, string property, byte[] value, int flags) {
      return SetProperty(handle, property, value, flags);
    }

    internal static int SetKeyProperty(IntPtr key, string property, byte[] value, int valueLength, int flags) {
      return BCryptSetProperty(key, property, value, valueLength, flags);
    }

    [DllImport(BCryptLibrary, EntryPoint = "BCryptImportKey", CharSet = CharSet.Unicode)]
    internal static extern uint ImportKey(IntPtr algorithm, IntPtr importKey, string blobType, out IntPtr key, IntPtr keyObject, int keyObjectLength, byte[] input, int inputLength, uint flags);

    internal static uint ImportKeyBlob(IntPtr algorithm, IntPtr importKey, string blobType, out IntPtr key, IntPtr keyObject, int keyObjectLength, byte[] input, int inputLength, uint flags) {
      return ImportKey(algorithm, importKey, blobType, out key, keyObject, keyObjectLength, input, inputLength, flags);
    }

    [DllImport(BCryptLibrary, EntryPoint = "BCryptGenerateSymmetricKey")]
    internal static extern int GenerateSymmetricKey(IntPtr algorithm, out IntPtr key, byte[] keyObject, int keyObjectLength, byte[] secret, int secretLength, int flags);

    [DllImport(BCryptLibrary, EntryPoint = "BCryptEncrypt")]
    internal static extern int Encrypt(IntPtr key, byte[] input, int inputLength, IntPtr paddingInfo, byte[] iv, int ivLength, byte[] output, int outputLength, out int resultLength, int flags);

    [DllImport(BCryptLibrary, EntryPoint = "BCryptDecrypt")]
    internal static extern int Decrypt(IntPtr key, byte[] input, int inputLength, IntPtr paddingInfo, byte[] iv, int ivLength, byte[] output, int outputLength, out int resultLength, int flags);

    [DllImport(BCryptLibrary, EntryPoint = "BCryptEncrypt")]
    private static extern int EncryptAuthenticated(IntPtr key, byte[] input, int inputLength, ref AuthenticatedCipherModeInfo authInfo, byte[] iv, int ivLength, byte[] output, int outputLength, out int resultLength, int flags);

    [DllImport(BCryptLibrary, EntryPoint = "BCryptDecrypt")]
    private static extern int DecryptAuthenticated(IntPtr key, byte[] input, int inputLength, ref AuthenticatedCipherModeInfo authInfo, byte[] iv, int ivLength, byte[] output, int outputLength, out int resultLength, int flags);

    /// <summary>
    /// Encrypts one piece in an authenticated mode; authInfo carries the tag and, with chained
    /// calls, the MAC state between pieces.
    /// </summary>
    internal static byte[] EncryptAuthenticatedPiece(IntPtr key, byte[] input, byte[] iv, ref AuthenticatedCipherModeInfo authInfo) {
      byte[] output = new byte[input.Length];
      int written;
      int status = EncryptAuthenticated(key, input, input.Length, ref authInfo, iv, iv == null ? 0 : iv.Length, output, output.Length, out written, 0);
      if (status != 0) {
        throw new EngineException(1005, "Encrypt Error: " + status.ToString());
      }
      return Trim(output, written);
    }

    /// <summary>
    /// Decrypts one piece in an authenticated mode; the last piece is checked against the tag.
    /// </summary>
    internal static byte[] DecryptAuthenticatedPiece(IntPtr key, byte[] input, byte[] iv, ref AuthenticatedCipherModeInfo authInfo) {
      byte[] output = new byte[input.Length];
      int written;
      int status = DecryptAuthenticated(key, input, input.Length, ref authInfo, iv, iv == null ? 0 : iv.Length, output, output.Length, out written, 0);
      // STATUS_AUTH_TAG_MISMATCH
      if (status == unchecked((int)0xC000A002)) {
        throw new EngineException(2001, "Failed to decrypt: invalid cipher/tag.");
      }
      if (status != 0) {
        throw new EngineException(1005, "Decrypt Error: " + status.ToString());
      }
      return Trim(output, written);
    }

    /// <summary>BCryptHashData.</summary>
    [DllImport(BCryptLibrary, EntryPoint = "BCryptHashData")]
    internal static extern int HashData(IntPtr hash, byte[] input, int inputLength, int flags);

    /// <summary>BCryptFinishHash.</summary>
    [DllImport(BCryptLibrary, EntryPoint = "BCryptFinishHash")]
    internal static extern int CompleteHash(IntPtr hash, byte[] output, int outputLength, int flags);

    /// <summary>
    /// BCryptDeriveKeyPBKDF2 with an HMAC algorithm handle as the pseudo-random function.
    /// </summary>
    [DllImport(BCryptLibrary, EntryPoint = "BCryptDeriveKeyPBKDF2")]
    internal static extern int DeriveKeyPbkdf2(IntPtr prf, byte[] password, int passwordLength, byte[] salt, int saltLength, long iterations, byte[] derivedKey, int derivedKeyLength, int flags);

    /// <summary>BCryptCreateHash: a hash object, keyed with secret when the provider is an HMAC one.</summary>
    [DllImport(BCryptLibrary, EntryPoint = "BCryptCreateHash")]
    internal static extern int CreateHash(IntPtr algorithm, out IntPtr hash, IntPtr hashObject, int hashObjectLength, byte[] secret, int secretLength, int flags);

    /// <summary>BCryptDuplicateHash: a copy of a hash object with its state.</summary>
    [DllImport(BCryptLibrary, EntryPoint = "BCryptDuplicateHash")]
    internal static extern int DuplicateHash(IntPtr hash, out IntPtr newHash, IntPtr hashObject, int hashObjectLength, int flags);

    [DllImport(BCryptLibrary, EntryPoint = "BCryptDestroyHash")]
    private static extern int BCryptDestroyHash(IntPtr hash);

    [DllImport(BCryptLibrary, EntryPoint = "BCryptDestroyKey")]
    private static extern int BCryptDestroyKey(IntPtr key);

    [DllImport(BCryptLibrary, EntryPoint = "BCryptCloseAlgorithmProvider")]
    private static extern int BCryptCloseAlgorithmProvider(IntPtr algorithm, int flags);

    /// <summary>Destroys a hash object and clears the handle; a zero handle is left alone.</summary>
    internal static void DestroyHash(ref IntPtr hash) {
      if (hash != IntPtr.Zero) {
        BCryptDestroyHash(hash);
        hash = IntPtr.Zero;
      }
    }

    /// <summary>Destroys a key and clears the handle; a zero handle is left alone.</summary>
    internal static void DestroyKey(ref IntPtr key) {
      if (key != IntPtr.Zero) {
        BCryptDestroyKey(key);
        key = IntPtr.Zero;
      }
    }

    /// <summary>Closes an algorithm provider and clears the handle; a zero handle is left alone.</summary>
    internal static void CloseAlgorithmProvider(ref IntPtr algorithm) {
      if (algorithm != IntPtr.Zero) {
        BCryptCloseAlgorithmProvider(algorithm, 0);
        algorithm = IntPtr.Zero;
      }
    }

    private static byte[] Trim(byte[] data, int length) {
      if (length != data.Length) {
        Array.Resize(ref data, length);
      }
      return data;
    }
  }
}

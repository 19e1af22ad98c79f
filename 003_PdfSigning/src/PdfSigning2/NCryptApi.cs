using System;
using System.Runtime.InteropServices;

namespace PdfSigning2 {
  /// <summary>
  /// The CNG key storage functions of ncrypt.dll used by the CNG key classes. Each returns the
  /// SECURITY_STATUS as unsigned: 0 for success, 0x8009xxxx codes for errors. Sizes are asked for
  /// with a null output buffer first.
  /// </summary>
  internal static class NCryptApi {
    private const string NCryptLibrary = "ncrypt.dll";

    /// <summary>NCRYPT_PAD_PKCS1_FLAG.</summary>
    internal const uint PadPkcs1Flag = 2;
    /// <summary>NCRYPT_PAD_OAEP_FLAG.</summary>
    internal const uint PadOaepFlag = 4;
    /// <summary>NCRYPT_PAD_PSS_FLAG.</summary>
    internal const uint PadPssFlag = 8;
    /// <summary>Export policy: NCRYPT_ALLOW_EXPORT_FLAG | NCRYPT_ALLOW_PLAINTEXT_EXPORT_FLAG.</summary>
    internal const int AllowPlaintextExport = 3;
    /// <summary>MS_KEY_STORAGE_PROVIDER.</summary>
    internal const string SoftwareKeyStorageProvider = "Microsoft Software Key Storage Provider";

    /// <summary>
    /// BCRYPT_OAEP_PADDING_INFO as ncrypt.dll reads it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct OaepPaddingInfo {
      public IntPtr pszAlgId;
      public IntPtr pbLabel;
      public int cbLabel;
    }

    /// <summary>NCryptExportKey.</summary>
    [DllImport(NCryptLibrary, EntryPoint = "NCryptExportKey", CharSet = CharSet.Unicode)]
    internal static extern uint ExportKey(IntPtr key, IntPtr exportKey, string blobType, IntPtr parameterList, byte[] output, int outputLength, out int resultLength, int flags);

    /// <summary>NCryptImportKey.</summary>
    [DllImport(NCryptLibrary, EntryPoint = "NCryptImportKey", CharSet = CharSet.Unicode)]
    internal static extern uint ImportKey(IntPtr provider, IntPtr importKey, string blobType, IntPtr parameterList, out IntPtr key, byte[] data, int dataLength, int flags);

    /// <summary>NCryptOpenStorageProvider.</summary>
    [DllImport(NCryptLibrary, EntryPoint = "NCryptOpenStorageProvider", CharSet = CharSet.Unicode)]
    internal static extern uint OpenStorageProvider(out IntPtr provider, string providerName, int flags);

    /// <summary>NCryptSetProperty.</summary>
    [DllImport(NCryptLibrary, EntryPoint = "NCryptSetProperty", CharSet = CharSet.Unicode)]
    internal static extern uint SetProperty(IntPtr handle, string property, byte[] data, int dataLength, uint flags);

    /// <summary>NCryptSecretAgreement: the shared secret of a private and a public key.</summary>
    [DllImport(NCryptLibrary, EntryPoint = "NCryptSecretAgreement")]
    internal static extern uint SecretAgreement(IntPtr privateKey, IntPtr publicKey, out IntPtr secret, int flags);

    /// <summary>NCryptCreatePersistedKey: a new key of an algorithm; a null name makes it ephemeral.</summary>
    [DllImport(NCryptLibrary, EntryPoint = "NCryptCreatePersistedKey", CharSet = CharSet.Unicode)]
    internal static extern uint CreatePersistedKey(IntPtr provider, out IntPtr key, string algorithm, string keyName, int legacyKeySpec, int flags);

    /// <summary>NCryptFinalizeKey: completes a key created with CreatePersistedKey.</summary>
    [DllImport(NCryptLibrary, EntryPoint = "NCryptFinalizeKey")]
    internal static extern uint FinalizeKey(IntPtr key, int flags);

    /// <summary>NCryptOpenKey: opens a key the provider keeps under keyName.</summary>
    [DllImport(NCryptLibrary, EntryPoint = "NCryptOpenKey", CharSet = CharSet.Unicode)]
    internal static extern uint OpenKey(IntPtr provider, out IntPtr key, string keyName, int legacyKeySpec, int flags);

    /// <summary>KDF_USE_SECRET_AS_HMAC_KEY_FLAG.</summary>
    internal const int UseSecretAsHmacKey = 1;

    [StructLayout(LayoutKind.Sequential)]
    private struct NCryptBuffer {
      public int cbBuffer;
      public int BufferType;
      public IntPtr pvBuffer;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NCryptBufferDesc {
      public int ulVersion;
      public int cBuffers;
      public IntPtr pBuffers;
    }

    [DllImport(NCryptLibrary, EntryPoint = "NCryptDeriveKey", CharSet = CharSet.Unicode)]
    private static extern uint NCryptDeriveKey(IntPtr secret, string kdf, IntPtr parameterList, byte[] derivedKey, int derivedKeyLength, out int resultLength, int flags);

    /// <summary>
    /// NCryptDeriveKey with a parameter list of the given KDF_* buffer types and values (a null or
    /// empty value is left out). A null output asks for the size only.
    /// </summary>
    internal static uint DeriveKey(IntPtr secret, string kdf, int[] types, byte[][] values, byte[] output, int outputLength, out int resultLength, int flags) {
      int count = 0;
      for (int i = 0; i < types.Length; i++) {
        if (values[i] != null && values[i].Length > 0) count++;
      }
      int bufferSize = Marshal.SizeOf(typeof(NCryptBuffer));
      IntPtr[] blocks = new IntPtr[types.Length];
      IntPtr buffers = Marshal.AllocHGlobal(Math.Max(1, count * bufferSize));
      IntPtr desc = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NCryptBufferDesc)));
      try {
        int n = 0;
        for (int i = 0; i < types.Length; i++) {
          if (values[i] == null || values[i].Length == 0) continue;
          blocks[i] = Marshal.AllocHGlobal(values[i].Length);
          Marshal.Copy(values[i], 0, blocks[i], values[i].Length);
          NCryptBuffer buffer = new NCryptBuffer { cbBuffer = values[i].Length, BufferType = types[i], pvBuffer = blocks[i] };
          Marshal.StructureToPtr(buffer, buffers + n * bufferSize, false);
          n++;
        }
        Marshal.StructureToPtr(new NCryptBufferDesc { ulVersion = 0, cBuffers = count, pBuffers = buffers }, desc, false);
        return NCryptDeriveKey(secret, kdf, count == 0 ? IntPtr.Zero : desc, output, outputLength, out resultLength, flags);
      }
      finally {
        for (int i = 0; i < blocks.Length; i++) {
          if (blocks[i] != IntPtr.Zero) Marshal.FreeHGlobal(blocks[i]);
        }
        Marshal.FreeHGlobal(buffers);
        Marshal.FreeHGlobal(desc);
      }
    }

    [DllImport(NCryptLibrary, EntryPoint = "NCryptFreeObject")]
    private static extern uint NCryptFreeObject(IntPtr handle);

    /// <summary>
    /// Frees a provider, key or secret handle and clears it; a zero handle is left alone.
    /// </summary>
    internal static void FreeObject(ref IntPtr handle) {
      if (handle != IntPtr.Zero) {
        NCryptFreeObject(handle);
        handle = IntPtr.Zero;
      }
    }

    [DllImport(NCryptLibrary, EntryPoint = "NCryptEncrypt")]
    private static extern uint NCryptEncrypt(IntPtr key, byte[] input, int inputLength, IntPtr paddingInfo, byte[] output, int outputLength, out int resultLength, uint flags);

    [DllImport(NCryptLibrary, EntryPoint = "NCryptDecrypt")]
    private static extern uint NCryptDecrypt(IntPtr key, byte[] input, int inputLength, IntPtr paddingInfo, byte[] output, int outputLength, out int resultLength, uint flags);

    /// <summary>NCryptEncrypt without padding info (PKCS #1 v1.5 with PadPkcs1Flag).</summary>
    internal static uint Encrypt(IntPtr key, byte[] input, int inputLength, IntPtr paddingInfo, byte[] output, int outputLength, out int resultLength, uint flags) {
      return NCryptEncrypt(key, input, inputLength, paddingInfo, output, outputLength, out resultLength, flags);
    }

    /// <summary>NCryptDecrypt without padding info.</summary>
    internal static uint Decrypt(IntPtr key, byte[] input, int inputLength, IntPtr paddingInfo, byte[] output, int outputLength, out int resultLength, uint flags) {
      return NCryptDecrypt(key, input, inputLength, paddingInfo, output, outputLength, out resultLength, flags);
    }

    /// <summary>NCryptEncrypt with OAEP padding.</summary>
    internal static uint EncryptOaep(IntPtr key, byte[] input, int inputLength, ref BCryptNative.OaepPadding padding, byte[] output, int outputLength, out int resultLength, uint flags) {
      return WithOaep(ref padding, (IntPtr info, out int length) => NCryptEncrypt(key, input, inputLength, info, output, outputLength, out length, flags), out resultLength);
    }

    /// <summary>NCryptDecrypt with OAEP padding.</summary>
    internal static uint DecryptOaep(IntPtr key, byte[] input, int inputLength, ref BCryptNative.OaepPadding padding, byte[] output, int outputLength, out int resultLength, uint flags) {
      return WithOaep(ref padding, (IntPtr info, out int length) => NCryptDecrypt(key, input, inputLength, info, output, outputLength, out length, flags), out resultLength);
    }

    private delegate uint OaepCall(IntPtr paddingInfo, out int resultLength);

    /// <summary>
    /// Runs call with the OAEP padding info laid out in native memory: the hash name as a wide
    /// string and the first LabelLength bytes of the label.
    /// </summary>
    private static uint WithOaep(ref BCryptNative.OaepPadding padding, OaepCall call, out int resultLength) {
      OaepPaddingInfo info = new OaepPaddingInfo();
      IntPtr native = IntPtr.Zero;
      try {
        info.pszAlgId = padding.HashAlgorithm == null ? IntPtr.Zero : Marshal.StringToHGlobalUni(padding.HashAlgorithm);
        int labelLength = padding.Label == null ? 0 : Math.Min(padding.LabelLength, padding.Label.Length);
        if (labelLength > 0) {
          info.pbLabel = Marshal.AllocHGlobal(labelLength);
          Marshal.Copy(padding.Label, 0, info.pbLabel, labelLength);
        }
        info.cbLabel = labelLength;
        native = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(OaepPaddingInfo)));
        Marshal.StructureToPtr(info, native, false);
        return call(native, out resultLength);
      }
      finally {
        if (native != IntPtr.Zero) Marshal.FreeHGlobal(native);
        if (info.pszAlgId != IntPtr.Zero) Marshal.FreeHGlobal(info.pszAlgId);
        if (info.pbLabel != IntPtr.Zero) Marshal.FreeHGlobal(info.pbLabel);
      }
    }

    /// <summary>NCryptSignHash with PSS padding.</summary>
    [DllImport(NCryptLibrary, EntryPoint = "NCryptSignHash")]
    internal static extern uint SignHashPss(IntPtr key, ref BCryptNative.PssPadding padding, byte[] hash, int hashLength, byte[] signature, int signatureLength, out int resultLength, uint flags);

    /// <summary>NCryptSignHash with PKCS #1 v1.5 padding.</summary>
    [DllImport(NCryptLibrary, EntryPoint = "NCryptSignHash")]
    internal static extern uint SignHashPkcs1(IntPtr key, ref BCryptNative.Pkcs1Padding padding, byte[] hash, int hashLength, byte[] signature, int signatureLength, out int resultLength, uint flags);

    /// <summary>NCryptSignHash without padding info (DSA, ECDSA).</summary>
    [DllImport(NCryptLibrary, EntryPoint = "NCryptSignHash")]
    internal static extern uint SignHash(IntPtr key, IntPtr paddingInfo, byte[] hash, int hashLength, byte[] signature, int signatureLength, out int resultLength, uint flags);

    /// <summary>NCryptVerifySignature with PSS padding.</summary>
    [DllImport(NCryptLibrary, EntryPoint = "NCryptVerifySignature")]
    internal static extern uint VerifySignaturePss(IntPtr key, ref BCryptNative.PssPadding padding, byte[] hash, int hashLength, byte[] signature, int signatureLength, uint flags);

    /// <summary>NCryptVerifySignature with PKCS #1 v1.5 padding.</summary>
    [DllImport(NCryptLibrary, EntryPoint = "NCryptVerifySignature")]
    internal static extern uint VerifySignaturePkcs1(IntPtr key, ref BCryptNative.Pkcs1Padding padding, byte[] hash, int hashLength, byte[] signature, int signatureLength, uint flags);

    /// <summary>NCryptVerifySignature without padding info (DSA, ECDSA).</summary>
    [DllImport(NCryptLibrary, EntryPoint = "NCryptVerifySignature")]
    internal static extern uint VerifySignature(IntPtr key, IntPtr paddingInfo, byte[] hash, int hashLength, byte[] signature, int signatureLength, uint flags);
  }
}

/*
 * Wraps a CNG (NCrypt) elliptic-curve key for ECDSA signing and verification and for ECDH secret
 * agreement with several key derivation functions. The key lives in two places kept in step:
 * _keyParams holds the curve id and key values, and _keyHandle is the live NCrypt key built from
 * them or read into them. Importing parameters builds a new handle, while BuildExportedKey
 * generates a key when the parameters lack a public key and copies the exported private blob back
 * into the parameters. Signing and verifying go through _keyHandle. Derivation instead imports
 * fresh private and peer handles from parameters, agrees a secret, runs NCryptDeriveKey and frees
 * every handle it opened.
 */
using System;
using System.Security.Cryptography;
using System.Net.Sockets;

namespace PdfSigning2 {
  internal partial class EcdsaCngKey : AsymmetricAlgorithm, ICryptoKeyProvider {
    /// <summary>
    /// Selectors for DeriveKeyMaterial and GetHashName: DeriveKeyMaterial treats 7 through HmacMd5
    /// (11) as HMAC, TlsPrf as TLS_PRF, 99 as TRUNCATE and anything else as HASH.
    /// </summary>
    public const int HashSha1 = 0;
    public const int HashSha256 = 1;
    public const int HashSha384 = 2;
    public const int HashSha512 = 3;
    public const int HashMd2 = 4;
    public const int HashMd4 = 5;
    public const int HmacSha256 = 8;
    public const int HmacSha384 = 9;
    public const int HmacSha512 = 10;
    public const int HmacMd5 = 11;
    public const int TlsPrf = 12;

    /// <summary>
    /// Only GenerateKey uses these, writing a null-terminated UTF-16 copy as the ECCCurveName
    /// property when the generic ECDSA algorithm is chosen.
    /// </summary>
    private static String _curveSecP160k1 = "secP160k1";
    private static String _curveSecP192k1 = "secP192k1";
    private static String _curveSecP224k1 = "secP224k1";
    private static String _curveSecP256k1 = "secP256k1";
    private static String _eccCurveNameProperty = "ECCCurveName";
    /// <summary>
    /// Passed as the KDF algorithm name to NCryptDeriveKey; DeriveWithKdf picks its parameter list
    /// by comparing against these values.
    /// </summary>
    public static String HashKdfName = "HASH";
    public static String HmacKdfName = "HMAC";
    public static String TlsPrfKdfName = "TLS_PRF";
    public static String ConcatKdfName = "SP800_56A_CONCAT";
    public static String TruncateKdfName = "TRUNCATE";
    private static String _algorithmEcdsaP256 = "ECDSA_P256";
    private static String _algorithmEcdsaP384 = "ECDSA_P384";
    private static String _algorithmEcdsaP521 = "ECDSA_P521";
    private static String _algorithmEcdsa = "ECDSA";
    /// <summary>
    /// Only ImportEccParameters reads this, handing it to IsValid; it does not decide what
    /// BuildExportedKey copies.
    /// </summary>
    private bool _includePrivate = false;
    private int _signatureFormat = 0;
    /// <summary>
    /// Owned by this object and freed before each replacement; zero means no key, which makes sign
    /// and verify throw.
    /// </summary>
    private IntPtr _keyHandle = IntPtr.Zero;
    /// <summary>
    /// SetCurve changes only the curve id here, so the handle can refer to a different curve until
    /// a key is generated or imported again.
    /// </summary>
    private CurveNames _keyParams = new CurveNames();

    public EcdsaCngKey() {
    }

    /// <summary>
    /// Builds a new CNG key from the given parameters through ImportEccParameters.
    /// </summary>
    public void SetKeyHandle(CurveNames keyParams) {
      ImportEccParameters(keyParams);
    }

    public CurveNames GetKeyHandle() {
      return _keyParams;
    }

    /// <summary>
    /// A different curve discards the stored parameters, so BuildExportedKey finds no public key
    /// and generates a fresh key on that curve; the same curve keeps the existing key. Private
    /// values are requested in the returned copy.
    /// </summary>
    public CurveNames GetKeyHandleAt(int curve) {
      if (_keyParams.Curve != curve) {
        _keyParams = new CurveNames();
      }
      _keyParams.Curve = curve;
      return BuildExportedKey(true);
    }

    public byte[] EncryptKeyData(byte[] hash) {
      return SignHashNative(hash);
    }

    public bool VerifyKeyData(byte[] hash, byte[] signature) {
      return VerifyHashNative(hash, signature);
    }

    /// <summary>
    /// Both throw CryptographicException for every input.
    /// </summary>
    public byte[] WrapKey(byte[] data, bool option, byte[] extra) {
      throw new CryptographicException("EdDSA CNG Unsupported");
    }

    public bool UnwrapKey(byte[] data, byte[] signature, bool option, byte[] extra) {
      throw new CryptographicException("EdDSA CNG Unsupported");
    }

    public void SetSignatureOutputFormat(int format) {
      _signatureFormat = format;
    }

    public void SetCurve(int curve) {
      _keyParams.Curve = curve;
    }

    public int GetCurve() {
      return _keyParams.Curve;
    }

    public void SetIncludePrivate(bool includePrivate) {
      _includePrivate = includePrivate;
    }

    public bool GetIncludePrivate() {
      return _includePrivate;
    }

    public CurveNames GetEccParameters() {
      return _keyParams;
    }

    public CurveNames BuildExportedKey(bool includePrivate) {
      // If HasPublicKey reports false, a key is generated only when IsWeierstrass allows it. Its full private blob
      // is exported back into _keyParams; otherwise the call throws.
      if (!_keyParams.HasPublicKey()) {
        if (_keyParams.IsWeierstrass()) {
          GenerateKey();
          ExportKeyBlob(true, _keyHandle, ref _keyParams);
        }
        else {
          throw new EngineException("Cannot create key with CNG.");
        }
      }
      // Callers get a new object filled by CopyFrom rather than _keyParams itself; includePrivate
      // decides whether private values are copied.
      CurveNames result = new CurveNames();
      result.CopyFrom(_keyParams, includePrivate);
      return result;
    }

    public void ImportKeyHandle(IntPtr handle) {
      LoadKeyHandle(handle, "");
    }

    /// <summary>
    /// Validation uses _includePrivate, but the blob type follows whether the supplied parameters
    /// hold a private key. ImportKeyBlob frees the old handle first, and the provider it opens is
    /// freed right after.
    /// </summary>
    public void ImportEccParameters(CurveNames keyParams) {
      if (!keyParams.IsValid(_includePrivate)) {
        throw new CryptographicException("Specified ECC parameters are invalid.");
      }
      _keyParams.CopyFrom(keyParams, true);
      IntPtr provider = IntPtr.Zero;
      ImportKeyBlob(_keyParams, keyParams.HoldsPrivateKey(), false, ref _keyHandle, ref provider);
      NCryptApi.FreeObject(ref provider);
    }

    /// <summary>
    /// Checks run in order: raw-key curves are refused, then a null hash, then missing X or Y; only
    /// then is _keyHandle used.
    /// </summary>
    public byte[] SignHashNative(byte[] hash) {
      if (_keyParams.IsRawKey()) {
        throw new EngineException("EdDSA is not available in CNG.");
      }
      if (hash == null) {
        throw new ArgumentNullException("rgbHash");
      }
      if ((_keyParams.X == null) || (_keyParams.Y == null)) {
        throw new CryptographicException("Specified ECC parameters are invalid.");
      }
      return SignHashWithKey(hash);
    }

    /// <summary>
    /// Same order of checks as SignHashNative, plus a null signature.
    /// </summary>
    public bool VerifyHashNative(byte[] hash, byte[] signature) {
      if (_keyParams.IsRawKey()) {
        throw new EngineException("EdDSA is not available in CNG.");
      }
      if (hash == null) {
        throw new ArgumentNullException("rgbHash");
      }
      if (signature == null) {
        throw new ArgumentNullException("rgbSignature");
      }
      if ((_keyParams.X == null) || (_keyParams.Y == null)) {
        throw new CryptographicException("Specified ECC parameters are invalid.");
      }
      return VerifyHashWithKey(hash, signature);
    }

    /// <summary>
    /// kdf picks the KDF name and, for HASH and HMAC, the hash. Examples: 8 gives HMAC with SHA256,
    /// 1 gives HASH with SHA256, 6 gives HASH with MD5 because it is below 7, 12 gives TLS_PRF and
    /// 99 gives TRUNCATE.
    /// </summary>
    public byte[] DeriveKeyMaterial(CurveNames otherKey, int kdf, byte[] prepend, byte[] append, byte[] hmacKey) {
      if ((_keyParams.IsX25519()) || _keyParams.IsX448()) {
        throw new CryptographicException("X25519/X448 is not supported by CNG.");
      }
      String kdfName = HashKdfName;
      if ((kdf >= 7) && (kdf <= HmacMd5)) {
        kdfName = HmacKdfName;
      }
      else if (kdf == TlsPrf) {
        kdfName = TlsPrfKdfName;
      }
      else if (kdf == 99) {
        kdfName = TruncateKdfName;
      }
      return DeriveWithKdf(otherKey, kdfName, kdf, prepend, append, hmacKey);
    }

    /// <summary>
    /// kdfName is passed on as the hash name of the concatenation KDF; an empty or null name
    /// becomes SHA256 there.
    /// </summary>
    public byte[] AgreeSharedSecret(CurveNames otherKey, String kdfName, byte[] algorithmId, byte[] partyUInfo, byte[] partyVInfo, byte[] suppPubInfo, byte[] suppPrivInfo) {
      return DeriveWithConcatKdf(otherKey, kdfName, algorithmId, partyUInfo, partyVInfo, suppPubInfo, suppPrivInfo);
    }

    private byte[] SignHashWithKey(byte[] hash) {
      byte[] signature = null;
      uint status = 0;
      int size = 0;
      if (_keyHandle == IntPtr.Zero) {
        throw new EngineException("Specified ECC keys are invalid.");
      }
      // First call with a null buffer only reports the required size; the second fills a buffer of
      // that size.
      status = NCryptApi.SignHash(_keyHandle, System.IntPtr.Zero, hash, hash.Length, null, 0, out size, 0);
      if (status != 0) {
        CheckStatus(status);
      }
      signature = new byte[size];
      status = NCryptApi.SignHash(_keyHandle, System.IntPtr.Zero, hash, hash.Length, signature, signature.Length, out size, 0);
      if (status != 0) {
        CheckStatus(status);
      }
      // _signatureFormat starts at 0. Only when it is set to 1 is the raw CNG
      // signature passed through ConvertSignature before it is returned.
      if (_signatureFormat == 1) {
        signature = CurveNames.ConvertSignature(signature);
      }
      return signature;
    }

    private bool VerifyHashWithKey(byte[] hash, byte[] signature) {
      if (_keyHandle == IntPtr.Zero) {
        throw new EngineException("Specified ECC keys are invalid.");
      }
      // Every incoming signature goes through DerToRawSignature with the curve id, whatever
      // _signatureFormat is. Any nonzero status from NCryptVerifySignature returns false rather
      // than throwing.
      signature = CurveNames.DerToRawSignature(signature, _keyParams.Curve);
      return (NCryptApi.VerifySignature(_keyHandle, System.IntPtr.Zero, hash, hash.Length, signature, signature.Length, 0) == 0);
    }

    /// <summary>
    /// Both keys are rebuilt from parameters, so agreement needs private values in _keyParams, not
    /// just a live handle. The first ImportKeyBlob opens the provider and the second reuses it. The
    /// returned secret handle outlives this method and is freed by DeriveFromSecret.
    /// </summary>
    private IntPtr CreateSecretAgreement(CurveNames otherKey) {
      IntPtr secret = IntPtr.Zero;
      IntPtr privateKey = IntPtr.Zero;
      IntPtr publicKey = IntPtr.Zero;
      IntPtr provider = IntPtr.Zero;
      try {
        ImportKeyBlob(_keyParams, true, true, ref privateKey, ref provider);
        ImportKeyBlob(otherKey, false, true, ref publicKey, ref provider);
        uint status = NCryptApi.SecretAgreement(privateKey, publicKey, out secret, 0);
        if (status != 0) {
          CheckStatus(status);
        }
        return secret;
      }
      finally {
        NCryptApi.FreeObject(ref provider);
        NCryptApi.FreeObject(ref publicKey);
        NCryptApi.FreeObject(ref privateKey);
      }
    }

    private void ExportKeyBlob(bool includePrivate, IntPtr keyHandle, ref CurveNames keyParams) {
      uint status = 0;
      int size = 0;
      // The blob is parsed by CurveNames.ImportBlob, so the blob type decides whether private
      // values reach keyParams.
      String blobType = (includePrivate) ? "ECCPRIVATEBLOB" : "ECCPUBLICBLOB";
      status = NCryptApi.ExportKey(keyHandle, System.IntPtr.Zero, blobType, System.IntPtr.Zero, null, 0, out size, 0);
      if (status != 0) {
        CheckStatus(status);
      }
      byte[] blob = new byte[size];
      status = NCryptApi.ExportKey(keyHandle, System.IntPtr.Zero, blobType, System.IntPtr.Zero, blob, blob.Length, out size, 0);
      if (status != 0) {
        CheckStatus(status);
      }
      keyParams.ImportBlob(blob);
    }

    /// <summary>
    /// keyHandle is freed before the import, dropping any key it held. provider is opened only when
    /// zero and stays owned by the caller, who must free it.
    /// </summary>
    private void ImportKeyBlob(CurveNames keyParams, bool isPrivate, bool forAgreement, ref IntPtr keyHandle, ref IntPtr provider) {
      byte[] blob = CurveNames.ExportBlob(keyParams, isPrivate, forAgreement);
      OpenProvider(ref provider);
      NCryptApi.FreeObject(ref keyHandle);
      String blobType = !isPrivate ? "ECCPUBLICBLOB" : "ECCPRIVATEBLOB";
      uint status = NCryptApi.ImportKey(provider, System.IntPtr.Zero, blobType, System.IntPtr.Zero, out keyHandle, blob, blob.Length, 0);
      if (status != 0) {
        CheckStatus(status);
      }
    }

    private void OpenProvider(ref IntPtr provider) {
      uint status = 0;
      if (provider.Equals(System.IntPtr.Zero)) {
        status = NCryptApi.OpenStorageProvider(out provider, NCryptApi.SoftwareKeyStorageProvider, 0);
        if (status != 0) {
          CheckStatus(status);
        }
      }
    }

    /// <summary>
    /// The zero guard lets calls be wrapped directly, as in LoadKeyHandle. Codes without their own
    /// message are reported in hex; for example 0x8009002a becomes "Inner Error: 0x8009002a".
    /// </summary>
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
      if (status == 0x8010006E) {
        throw new EngineException("Inner Error: The action was canceled by the user.");
      }
      throw new EngineException("Inner Error: 0x" + Convert.ToString(status, 16));
    }

    private String GetAlgorithmName() {
      // Curve ids as in CurveNames: 0 gives P256, 1 gives P384 and 2
      // gives P521. Any other index falls back to the generic ECDSA algorithm name.
      if (_keyParams.Curve == 0) {
        return _algorithmEcdsaP256;
      }
      else if (_keyParams.Curve == 1) {
        return _algorithmEcdsaP384;
      }
      else if (_keyParams.Curve == 2) {
        return _algorithmEcdsaP521;
      }
      else {
        return _algorithmEcdsa;
      }
    }

    private String GetCurveName() {
      // Curves 7, 8, 9 and 10 map to the secP...k1 curves in ascending
      // size. Every other index returns an empty string.
      if (_keyParams.Curve == 7) {
        return _curveSecP160k1;
      }
      else if (_keyParams.Curve == 8) {
        return _curveSecP192k1;
      }
      else if (_keyParams.Curve == 9) {
        return _curveSecP224k1;
      }
      else if (_keyParams.Curve == 10) {
        return _curveSecP256k1;
      }
      return "";
    }

    /// <summary>
    /// Used only for HASH and HMAC; TLS_PRF and TRUNCATE never call it. An unlisted kdf such as 13
    /// gives an empty name, so only the terminating null is sent as the hash algorithm.
    /// </summary>
    private static String GetHashName(int kdf) {
      switch (kdf) {
      case HashSha1:
      case 7:
        return "SHA1";
      case HashSha256:
      case HmacSha256:
        return "SHA256";
      case HashSha384:
      case HmacSha384:
        return "SHA384";
      case HashSha512:
      case HmacSha512:
        return "SHA512";
      case HashMd2:
        return "MD2";
      case HashMd4:
        return "MD4";
      case 6:
      case 11:
        return "MD5";
      case 12:
        return "";
      default:
        return "";
      }
    }

    /// <summary>
    /// Frees the key and clears the parameters.
    /// </summary>
    public void ResetKeyState() {
      NCryptApi.FreeObject(ref _keyHandle);
      _keyParams.Clear();
    }

    /// <summary>
    /// Takes over the CNG key handle (it is freed with this key), or with a zero handle opens the
    /// key that the software key storage provider keeps under name. The public key is read into
    /// the parameters.
    /// </summary>
    public void LoadKeyHandle(IntPtr handle, String name) {
      NCryptApi.FreeObject(ref _keyHandle);
      // A nonzero handle wins over the name. A zero handle with an empty name leaves _keyHandle
      // zero, which throws below.
      if (handle == IntPtr.Zero && !StringHelper.IsNullOrEmptyText(name)) {
        IntPtr provider = IntPtr.Zero;
        try {
          OpenProvider(ref provider);
          CheckStatus(NCryptApi.OpenKey(provider, out _keyHandle, name, 0, 0));
        }
        finally {
          NCryptApi.FreeObject(ref provider);
        }
      }
      else {
        _keyHandle = handle;
      }
      if (_keyHandle == IntPtr.Zero) {
        throw new EngineException("Specified ECC keys are invalid.");
      }
      // Only the public blob is read, so after loading _keyParams holds no private values, and
      // derivation cannot build its private key from them.
      ExportKeyBlob(false, _keyHandle, ref _keyParams);
    }

    /// <summary>
    /// Creates an exportable key on the stored curve in place of any earlier one: P-256, P-384
    /// and P-521 by their algorithm names, the secp...k1 curves through the generic ECDSA
    /// algorithm and its curve name property.
    /// </summary>
    private void GenerateKey() {
      IntPtr provider = IntPtr.Zero;
      try {
        OpenProvider(ref provider);
        NCryptApi.FreeObject(ref _keyHandle);
        String algorithm = GetAlgorithmName();
        // The curve name and export policy are set between creation and FinalizeKey, while the
        // key's properties can still be changed.
        CheckStatus(NCryptApi.CreatePersistedKey(provider, out _keyHandle, algorithm, null, 0, 0));
        if (algorithm == _algorithmEcdsa) {
          String curve = GetCurveName();
          // Curve ids outside 0 to 2 and 7 to 10 reach this throw.
          if (curve.Length == 0) {
            throw new EngineException("Cannot create key with CNG.");
          }
          // NCrypt string properties are wide strings, so the name is UTF-16 with an explicit null
          // terminator.
          byte[] curveName = System.Text.Encoding.Unicode.GetBytes(curve + "\0");
          CheckStatus(NCryptApi.SetProperty(_keyHandle, _eccCurveNameProperty, curveName, curveName.Length, 0));
        }
        // Plaintext export lets BuildExportedKey read back the private blob of the new key.
        byte[] policy = BitConverter.GetBytes(NCryptApi.AllowPlaintextExport);
        CheckStatus(NCryptApi.SetProperty(_keyHandle, "Export Policy", policy, policy.Length, 0));
        CheckStatus(NCryptApi.FinalizeKey(_keyHandle, 0));
      }
      finally {
        NCryptApi.FreeObject(ref provider);
      }
    }

    /// <summary>
    /// Agrees a secret with otherKey and derives from it with the CNG KDF kdfName: HASH or HMAC
    /// over prepend, secret and append (the HMAC keyed with hmacKey, or with the secret when there
    /// is none), TLS_PRF with prepend as the label and append as the 64-byte seed (48 bytes out),
    /// or TRUNCATE, the raw secret.
    /// </summary>
    private byte[] DeriveWithKdf(CurveNames otherKey, String kdfName, int kdf, byte[] prepend, byte[] append, byte[] hmacKey) {
      int[] types;
      byte[][] values;
      int flags = 0;
      int length = 0;
      if (kdfName == TlsPrfKdfName) {
        // KDF_TLS_PRF_LABEL, KDF_TLS_PRF_SEED
        types = new int[] { 4, 5 };
        values = new byte[][] { prepend, append };
        // TLS_PRF output is fixed at 48 bytes; the other KDFs leave length 0 so DeriveFromSecret
        // asks for the size.
        length = 48;
      }
      else if (kdfName == TruncateKdfName) {
        // TRUNCATE takes no parameters and yields the raw agreed secret.
        types = new int[0];
        values = new byte[0][];
      }
      else {
        // KDF_HASH_ALGORITHM, KDF_SECRET_PREPEND, KDF_SECRET_APPEND, KDF_HMAC_KEY
        byte[] hashName = System.Text.Encoding.Unicode.GetBytes(GetHashName(kdf) + "\0");
        types = new int[] { 0, 1, 2, 3 };
        values = new byte[][] { hashName, prepend, append, kdfName == HmacKdfName ? hmacKey : null };
        // With HMAC and no key, the flag tells CNG to key the HMAC with the secret itself; the
        // null HMAC key entry stays in the list.
        if (kdfName == HmacKdfName && (hmacKey == null || hmacKey.Length == 0)) {
          flags = NCryptApi.UseSecretAsHmacKey;
        }
      }
      byte[] result = DeriveFromSecret(otherKey, kdfName, types, values, length, flags);
      // The raw secret comes out little-endian; callers expect the big-endian value.
      if (kdfName == TruncateKdfName) {
        Array.Reverse(result);
      }
      return result;
    }

    /// <summary>
    /// Agrees a secret with otherKey and derives from it with the SP 800-56A concatenation KDF
    /// over hashName; the output is one digest long.
    /// </summary>
    private byte[] DeriveWithConcatKdf(CurveNames otherKey, String hashName, byte[] algorithmId, byte[] partyUInfo, byte[] partyVInfo, byte[] suppPubInfo, byte[] suppPrivInfo) {
      if (StringHelper.IsNullOrEmptyText(hashName)) {
        hashName = "SHA256";
      }
      // KDF_HASH_ALGORITHM, KDF_ALGORITHMID, KDF_PARTYUINFO, KDF_PARTYVINFO, KDF_SUPPPUBINFO,
      // KDF_SUPPPRIVINFO
      int[] types = new int[] { 0, 8, 9, 10, 11, 12 };
      // ToUpper normalises the name, so "sha256" is sent as "SHA256".
      byte[][] values = new byte[][] { System.Text.Encoding.Unicode.GetBytes(hashName.ToUpper() + "\0"), algorithmId, partyUInfo, partyVInfo, suppPubInfo, suppPrivInfo };
      // GetHashSizeByName gives bits, so SHA384 gives 384 / 8 = 48 bytes.
      int length = CryptoHelpers.GetHashSizeByName(hashName) / 8;
      return DeriveFromSecret(otherKey, ConcatKdfName, types, values, length, 0);
    }

    /// <summary>
    /// The two-call pattern over NCryptDeriveKey; with length 0 the size is asked for first.
    /// </summary>
    private byte[] DeriveFromSecret(CurveNames otherKey, String kdfName, int[] types, byte[][] values, int length, int flags) {
      IntPtr secret = CreateSecretAgreement(otherKey);
      try {
        // A fixed length skips the size query; 0 triggers the query call first.
        int size = length;
        if (size == 0) {
          CheckStatus(NCryptApi.DeriveKey(secret, kdfName, types, values, null, 0, out size, flags));
        }
        byte[] result = new byte[size];
        CheckStatus(NCryptApi.DeriveKey(secret, kdfName, types, values, result, result.Length, out size, flags));
        // When CNG writes fewer bytes than the buffer holds, the result is shortened to the
        // reported size.
        if (size != result.Length) {
          Array.Resize(ref result, size);
        }
        return result;
      }
      finally {
        NCryptApi.FreeObject(ref secret);
      }
    }

    /// <summary>
    /// Overrides of AsymmetricAlgorithm; no key exchange algorithm name is reported.
    /// </summary>
    public override string SignatureAlgorithm {
      get {
        return "ECDsa";
      }
    }

    public override string KeyExchangeAlgorithm {
      get {
        return null;
      }
    }

    /// <summary>
    /// XML import ignores its input, and export returns an empty string for either flag.
    /// </summary>
    public override void FromXmlString(String xmlString) { }

    public override String ToXmlString(bool includePrivateParameters) {
      return "";
    }
  }
}

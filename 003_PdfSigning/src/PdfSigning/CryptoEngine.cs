/*
 * Provides one object for hashing, HMAC, RSA, DSA, elliptic-curve and EdDSA operations, symmetric
 * ciphers, random bytes and key derivation. Each instance holds an algorithm id and one
 * implementation object. An Initialize or Import call sets both, choosing the class from global
 * SecurityProviderBase settings: FIPS mode first, then platform mode, then (for hashes, HMACs and
 * ciphers) Java mode, then an automatic choice that prefers platform support. Later calls cast
 * that object to the interface they need, so they must follow the matching Initialize or Import
 * call. Static helpers look up names, sizes and validity, and three static instances act as shared
 * random generators.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;

namespace PdfSigning {
    /// <summary>
    /// State is just algorithmId and implementation, and nearly every Initialize or Import method
    /// overwrites both, so one instance can be pointed at a different algorithm.
    /// </summary>
    internal class CryptoEngine {
        /// <summary>
        /// Some ids are also tested by range. ResetImpl treats Sha1Id through Blake2sId as digests
        /// and HmacSha1Id through HmacBlake2sId as HMACs. IsAeadAlgorithm uses AesGcmId through
        /// ChaCha20Poly1305Id, and hash and HMAC ids index the 64-entry platformSupportCache.
        /// Renumbering must keep these ranges contiguous and below 64. Pairs such as AesId and
        /// AesCodeId share a value.
        /// </summary>
        public const int AesId = 0;
        public const int AesCodeId = 0;
        public const int DesId = 1;
        public const int TripleDesId = 2;
        public const int Cast5Id = 3;
        public const int BlowfishId = 4;
        public const int TwofishId = 5;
        public const int IdeaId = 6;
        public const int Rc4Id = 7;
        public const int Rc2Id = 8;
        public const int TeaId = 9;
        public const int XteaId = 10;
        public const int XxteaId = 11;
        public const int RijndaelId = 12;
        public const int ChaCha20Id = 13;
        public const int Salsa20Id = 14;
        public const int Salsa20CodeId = 14;
        public const int AesGcmId = 15;
        public const int AesGcmCodeId = 15;
        public const int ChaCha20Poly1305Id = 16;
        public const int ChaCha20Poly1305CodeId = 16;
        public const int RsaId = 17;
        public const int DsaId = 18;
        public const int EdDsaId = 22;
        public const int Sha1Id = 23;
        public const int Sha1CodeId = 23;
        public const int Md5Id = 24;
        public const int Sha256Id = 25;
        public const int Sha224Id = 26;
        public const int Sha512Id = 27;
        public const int Sha512_224Id = 28;
        public const int Sha512_256Id = 29;
        public const int Sha384Id = 30;
        public const int Ripemd160Id = 31;
        public const int Md4Id = 32;
        public const int Md2Id = 33;
        public const int Md5Sha1Id = 34;
        public const int Sha3_224Id = 35;
        public const int Sha3_256Id = 36;
        public const int Sha3_384Id = 37;
        public const int Sha3_512Id = 38;
        public const int Shake128Id = 39;
        public const int Shake256Id = 40;
        public const int Keccak224Id = 41;
        public const int Keccak256Id = 42;
        public const int Keccak384Id = 43;
        public const int Keccak512Id = 44;
        public const int Blake2bId = 45;
        public const int Blake2sId = 46;
        public const int Blake2sCodeId = 46;
        public const int HmacSha1Id = 47;
        public const int HmacSha1CodeId = 47;
        public const int HmacMd5Id = 48;
        public const int HmacSha256Id = 49;
        public const int HmacSha224Id = 50;
        public const int HmacSha512Id = 51;
        public const int HmacSha384Id = 52;
        public const int HmacRipemd160Id = 53;
        public const int HmacBlake2sId = 54;
        public const int HmacBlake2sCodeId = 54;
        public const int UmacId = 55;
        public const int DrbgId = 56;

        /// <summary>
        /// NoneId is both the "unknown" result of the name and size lookups and the unset state
        /// that IsUninitialized checks.
        /// </summary>
        public const int NoneId = -1;

        public const string RngName = "rng";
        public const string HashDrbgName = "hash_drbg";
        public const string Rc4Name = "rc4";

        public const int ZeroState = 0;
        public const int OneState = 1;

        /// <summary>
        /// Both fields are set together by the Initialize and Import paths, and the As* casts below
        /// assume the class that path created.
        /// </summary>
        private int algorithmId = NoneId;
        private object implementation = null;

        /// <summary>
        /// Each accessor is a plain cast. Calling a method from a different family than the one
        /// initialized throws InvalidCastException, and calling one before any initialization
        /// dereferences null.
        /// </summary>
        private IDigestSink AsDigest() { return (IDigestSink)implementation; }
        private IStreamWriter AsMac() { return (IStreamWriter)implementation; }
        private IRsaKeyOps AsRsa() { return (IRsaKeyOps)implementation; }
        private IDsaKeyOps AsDsa() { return (IDsaKeyOps)implementation; }
        private ICryptoKeyOps AsEcc() { return (ICryptoKeyOps)implementation; }
        private ISymmetricCipher AsCipher() { return (ISymmetricCipher)implementation; }
        private UmacProvider AsUmac() { return (UmacProvider)implementation; }
        private Blake2Provider AsBlake2() { return (Blake2Provider)implementation; }
        private RandomNumberGenerator AsRandom() { return (RandomNumberGenerator)implementation; }

        /// <summary>
        /// The shared random generators use this to decide whether lazy creation is still needed,
        /// including after InitializeRandom left implementation null.
        /// </summary>
        public bool IsUninitialized() { return algorithmId == NoneId || implementation == null; }
        /// <summary>
        /// Only AES-GCM and ChaCha20-Poly1305 fall in this id range.
        /// </summary>
        public bool IsAeadAlgorithm() { return algorithmId >= AesGcmId && algorithmId <= ChaCha20Poly1305Id; }
        public int GetAlgorithmId() { return algorithmId; }
        /// <summary>
        /// Resets by family. RSA and DSA call their reset methods, EdDSA calls ClearKey, digests
        /// call Finish and discard the result, and HMACs call FlushAll. Ciphers, UMAC and random
        /// engines are left alone. A CryptographicException from any reset is swallowed, so callers
        /// such as HashData carry on.
        /// </summary>
        public void ResetImpl() {
            try {
                if (algorithmId == RsaId) { AsRsa().ResetRsa(); }
                else if (algorithmId == DsaId) { AsDsa().Reset(); }
                else if (algorithmId == EdDsaId) { AsEcc().ClearKey(); }
                else if (algorithmId >= Sha1Id && algorithmId <= Blake2sId) { AsDigest().Finish(); }
                else if (algorithmId >= HmacSha1Id && algorithmId <= HmacBlake2sId) { AsMac().FlushAll(); }
            } catch (CryptographicException) { }
        }
        /// <summary>
        /// The mode flags are read on every call rather than cached, so each Initialize, Import or
        /// static helper sees the setting current at that moment.
        /// </summary>
        public static bool IsFipsMode() { return SecurityProviderBase.UseFipsCompliantApi; }
        /// <summary>
        /// Platform and Java modes are values of the same CryptoApiMode setting, so at most one of
        /// them is true. FIPS is a separate flag, and every selector tests it first.
        /// </summary>
        public static bool IsPlatformMode() { return SecurityProviderBase.CryptoApiMode == 1; }
        public static bool IsJavaMode() { return SecurityProviderBase.CryptoApiMode == 2; }
        /// <summary>
        /// Resets only sharedRandom, not fipsRandom or drbgRandom, and does so without taking its
        /// lock. The next FillRandom in the default mode then creates a fresh generator.
        /// </summary>
        public static void ClearSharedState() { sharedRandom.algorithmId = NoneId; sharedRandom.implementation = null; }
        /// <summary>
        /// Uses a throwaway engine: initialize, feed the whole array, finish. Any exception,
        /// including an unknown name, is rethrown wrapped in PdfException.
        /// </summary>
        public static byte[] ComputeHash(string a, byte[] b) {
            CryptoEngine h = new CryptoEngine();
            try { h.InitializeHash(a); h.UpdateHash(b, true); return h.FinishHash(); }
            catch (Exception e) { throw new PdfException(e); }
        }
        public byte[] FinishHash() { return AsDigest().GetHash(); }
        public void InitializeHash(string a) { InitializeHashInternal(a, false); }
        /// <summary>
        /// b forces the managed HashCalculator: with b set, platform mode refuses the name and
        /// automatic mode skips HashAlgorithmWrapper. ValidateHashName runs before algorithmId is
        /// assigned, so a name it rejects leaves the engine's previous state intact.
        /// </summary>
        public void InitializeHashInternal(string a, bool b) {
            // Culture-invariant lowercasing keeps the lookups stable under locales with unusual
            // casing rules.
            string c = a.ToLower(CultureInfo.InvariantCulture);
            ValidateHashName(c);
            algorithmId = GetHashId(c);
            // FIPS mode builds Sha1BCryptHash for every name ValidateHashName lets through. The
            // name itself reaches the object through Update below.
            if (IsFipsMode()) { implementation = new Sha1BCryptHash(); }
            else if (IsPlatformMode()) { if (!IsHashSupportedOnPlatform(c) | b) { throw new CryptographicException("Could not create hash algorithm: \"" + a + "\" is not supported in platform implementations."); } implementation = new HashAlgorithmWrapper(); }
            else if (IsJavaMode()) { implementation = new HashCalculator(); }
            else if (IsHashSupportedOnPlatform(c) && !b) { implementation = new HashAlgorithmWrapper(); }
            else { implementation = new HashCalculator(); }
            // The lowercased name is handed to the new implementation here, before any UpdateHash
            // call can reach it.
            AsDigest().Update(c);
        }
        /// <summary>
        /// Reuses an engine that is already initialized: ResetImpl discards any pending digest,
        /// then the whole array is hashed in one pass.
        /// </summary>
        public byte[] HashData(byte[] a) { ResetImpl(); UpdateHash(a, true); return FinishHash(); }
        public void UpdateHash(byte[] a, bool b) { UpdateHashRange(a, 0, a.Length, b); }
        public void UpdateHashRange(byte[] a, int b, int c, bool d) { AsDigest().UpdateRange(a, b, c, d); }
        public int GetHashSize() { return GetHashSizeById(algorithmId); }
        /// <summary>
        /// Copies the id and asks the digest for its own clone, so only hash engines can be cloned;
        /// for any other family the AsDigest cast fails.
        /// </summary>
        public CryptoEngine Clone() { return new CryptoEngine { algorithmId = algorithmId, implementation = AsDigest().Clone() }; }
        /// <summary>
        /// Rejects names GetHashId does not know. In FIPS mode it also rejects everything except
        /// the SHA-1, SHA-256, SHA-384 and SHA-512 ids, though any alias of those passes, for
        /// example both sha256 and sha-256.
        /// </summary>
        private void ValidateHashName(string a) {
            int b = GetHashId(a);
            if (b == NoneId) { throw new CryptographicException("Could not create hash algorithm: \"" + a + "\" not supported."); }
            if (IsFipsMode() && b != Sha1Id && b != Sha256Id && b != Sha384Id && b != Sha512Id) { throw new CryptographicException("Hash algorithm \"" + a + "\" is not supported in FIPS compliance mode."); }
        }
        public static int GetHashSizeByName(string a) { return GetHashSizeById(GetHashId(a)); }
        /// <summary>
        /// Lengths are in bytes, and unknown ids give NoneId (-1). Md5Sha1Id is 16 + 20 = 36, and
        /// the SHAKE entries are fixed lengths of 32 and 64 bytes.
        /// </summary>
        public static int GetHashSizeById(int a) {
            switch (a) {
                case Sha1Id: return 20;
                case Md5Id: return 16;
                case Sha256Id: return 32;
                case Sha224Id: return 28;
                case Sha512Id: return 64;
                case Sha512_224Id: return 28;
                case Sha512_256Id: return 32;
                case Sha384Id: return 48;
                case Sha3_224Id: return 28;
                case Sha3_256Id: return 32;
                case Sha3_384Id: return 48;
                case Sha3_512Id: return 64;
                case Keccak224Id: return 28;
                case Keccak256Id: return 32;
                case Keccak384Id: return 48;
                case Keccak512Id: return 64;
                case Shake128Id: return 32;
                case Shake256Id: return 64;
                case Md4Id: return 16;
                case Md2Id: return 16;
                case Md5Sha1Id: return 36;
                case Blake2bId: return 64;
                case Blake2sId: return 32;
                case Ripemd160Id: return 20;
                default: return NoneId;
            }
        }
        /// <summary>
        /// HMAC counterpart of ComputeHash. b goes to InitializeHmac, c is the data, and failures
        /// are wrapped in PdfException.
        /// </summary>
        public static byte[] ComputeHmac(string a, byte[] b, byte[] c) {
            CryptoEngine h = new CryptoEngine();
            try { h.InitializeHmac(a, b); h.UpdateHmac(c, true); return h.FinishHmac(); }
            catch (Exception e) { throw new PdfException(e); }
        }
        public byte[] FinishHmac() { return AsMac().ReadAll(); }
        /// <summary>
        /// Same selection order as hashing, but with no force-managed flag. In platform mode the
        /// HmacWrapper is assigned before the support check, so a name rejected there still leaves
        /// algorithmId and implementation replaced.
        /// </summary>
        public void InitializeHmac(string a, byte[] b) {
            string c = a.ToLower(CultureInfo.InvariantCulture);
            ValidateHmacName(c);
            algorithmId = GetHmacId(c);
            if (IsFipsMode()) { implementation = new HmacKeyedHash(); }
            else if (IsPlatformMode()) { implementation = new HmacWrapper(); if (!IsHashSupportedOnPlatform(c)) { throw new CryptographicException("Could not create HMAC algorithm: \"" + a + "\" is not supported in platform implementations."); } }
            else if (IsJavaMode()) { implementation = new MacCalculator(); }
            else if (IsHashSupportedOnPlatform(c)) { implementation = new HmacWrapper(); }
            else { implementation = new MacCalculator(); }
            // WriteNamed gets the caller's original-case name, not the lowercased one used for
            // lookup, together with b.
            AsMac().WriteNamed(a, b);
        }
        public void UpdateHmac(byte[] a, bool b) { UpdateHmacRange(a, 0, a.Length, b); }
        public void UpdateHmacRange(byte[] a, int b, int c, bool d) { AsMac().WriteRange(a, b, c, d); }
        public int GetHmacSize() { return GetHmacSizeById(algorithmId); }
        /// <summary>
        /// GetHmacId strips hyphens first, so "HMAC-SHA256" and "hmacsha256" both resolve. FIPS
        /// then allows only the SHA-1, SHA-256, SHA-384 and SHA-512 variants, and rejects the rest
        /// with the same message as unknown names.
        /// </summary>
        private void ValidateHmacName(string a) {
            int b = GetHmacId(a);
            if (b == NoneId) { throw new CryptographicException("Could not create keyed hash algorithm: \"" + a + "\" not supported."); }
            if (IsFipsMode() && b != HmacSha1Id && b != HmacSha256Id && b != HmacSha384Id && b != HmacSha512Id) { throw new CryptographicException("Could not create keyed hash algorithm: \"" + a + "\" not supported."); }
        }
        public static int GetHmacSizeByName(string a) { return GetHmacSizeById(GetHmacId(a)); }
        /// <summary>
        /// Tag lengths are in bytes, and unknown ids return NoneId.
        /// </summary>
        public static int GetHmacSizeById(int a) {
            switch (a) {
                case HmacSha1Id: return 20;
                case HmacMd5Id: return 16;
                case HmacSha256Id: return 32;
                case HmacSha224Id: return 28;
                case HmacSha512Id: return 64;
                case HmacSha384Id: return 48;
                case HmacRipemd160Id: return 20;
                case HmacBlake2sId: return 32;
                default: return NoneId;
            }
        }
        public void ImportCngKeyHandle(nint a) { ImportCngKey(a, ""); }
        /// <summary>
        /// Uses CngRsa whatever the mode and forwards b with the handle. ImportCngKeyHandle passes
        /// an empty string for b.
        /// </summary>
        public void ImportCngKey(nint a, string b) {
            implementation = new CngRsa();
            algorithmId = RsaId;
            ((CngRsa)implementation).ImportKeyHandle(a, b);
        }
        /// <summary>
        /// FIPS and platform modes on Windows send a key that has P and Q but lacks DP, DQ or
        /// InverseQ to CngRsa. Every other key in those modes goes to RsaKeyWrapper, and managed
        /// mode uses RsaAlgorithm. algorithmId is set before SetRsaParameters, so a failed import
        /// still marks the engine as RSA.
        /// </summary>
        public void ImportRsaParameters(RSAParameters a) {
            algorithmId = RsaId;
            if (IsFipsMode() || IsPlatformMode()) {
                if (SecurityProviderBase.IsWindows() && a.P != null && a.Q != null && (a.DP == null || a.DQ == null || a.InverseQ == null)) { implementation = new CngRsa(); }
                else { implementation = new RsaKeyWrapper(); }
            } else { implementation = new RsaAlgorithm(); }
            AsRsa().SetRsaParameters(a);
        }
        /// <summary>
        /// Passes flag false and null parameters, which skips every FIPS check in
        /// RsaEncryptWithPadding.
        /// </summary>
        public byte[] RsaEncrypt(byte[] a) { return RsaEncryptWithPadding(a, false, null, null, null); }
        /// <summary>
        /// In FIPS mode with b set, the error text treats c as OAEP parameters and d and e as hash
        /// names, and all three must be non-null because their Length and ToUpper are read. A
        /// non-empty c or a hash other than SHA1 needs CngRsa, which EnsureCngRsa supplies only on
        /// Windows; elsewhere the call throws. For example, d = "sha256" passes
        /// ValidateRsaHashName, fails the SHA1 test, and continues on Windows with CngRsa.
        /// </summary>
        public byte[] RsaEncryptWithPadding(byte[] a, bool b, byte[] c, string d, string e) {
            if (IsFipsMode() & b) {
                ValidateRsaHashName(d);
                ValidateRsaHashName(e);
                if (c.Length != 0 || !d.ToUpper(CultureInfo.InvariantCulture).Equals("SHA1") || !e.ToUpper(CultureInfo.InvariantCulture).Equals("SHA1")) {
                    if (!EnsureCngRsa()) {
                        if (c.Length != 0) { throw new CryptographicException("RSA error: Could not encrypt with RSA: OAEP parameters are not supported in .NET FIPS mode."); }
                        throw new CryptographicException("RSA error: The RSA hash algorithm is not supported in .NET FIPS mode. Only SHA1 is supported.");
                    }
                }
            }
            return AsRsa().EncryptRsaData(a, b, c, d, e);
        }
        public byte[] RsaDecrypt(byte[] a) { return RsaDecryptWithPadding(a, false, null, null, null); }
        /// <summary>
        /// Runs the same checks as encryption, but only when b is set. The length adjustment below
        /// applies to every FIPS decryption.
        /// </summary>
        public byte[] RsaDecryptWithPadding(byte[] a, bool b, byte[] c, string d, string e) {
            if (IsFipsMode()) {
                if (b) {
                    ValidateRsaHashName(d);
                    ValidateRsaHashName(e);
                    if (c.Length != 0 || !d.ToUpper(CultureInfo.InvariantCulture).Equals("SHA1") || !e.ToUpper(CultureInfo.InvariantCulture).Equals("SHA1")) {
                        if (!EnsureCngRsa()) {
                            if (c.Length != 0) { throw new CryptographicException("RSA error: Could not encrypt with RSA: OAEP parameters are not supported in .NET FIPS mode."); }
                            throw new CryptographicException("RSA error: The RSA hash algorithm is not supported in .NET FIPS mode. Only SHA1 is supported.");
                        }
                    }
                }
                // Forces the input to the modulus length in bytes. With a 2048-bit key that is 256
                // bytes, so a 255-byte input gains a leading zero byte and a 257-byte input loses
                // its first byte; an empty input is returned unchanged.
                if (a.Length != GetRsaKeySize() / 8) { a = ResizeBytes(GetRsaKeySize() / 8, a); }
            }
            return AsRsa().DecryptRsaData(a, b, c, d, e);
        }
        /// <summary>
        /// Computes input^Exponent mod Modulus directly with BigNumber, with no padding, and is
        /// refused in FIPS and platform modes. The result is whatever ToByteArray returns and is
        /// not resized to the modulus length.
        /// </summary>
        public byte[] RsaPrimitiveEncrypt(byte[] a) {
            if (IsFipsMode()) { throw new CryptographicException("RSA Primitive Encrypt is not supported in FIPS mode"); }
            if (IsPlatformMode()) { throw new CryptographicException("RSA Primitive Encrypt is not supported in the platform implementation"); }
            // Only the public part, Modulus and Exponent, is needed.
            if (AsRsa().GetRsaParameters().Modulus == null || AsRsa().GetRsaParameters().Exponent == null) { throw new CryptographicException("RSA parameters not set (public key data missing)."); }
            BigNumber b = new BigNumber(1, AsRsa().GetRsaParameters().Modulus);
            BigNumber c = new BigNumber(1, AsRsa().GetRsaParameters().Exponent);
            BigNumber d = new BigNumber(1, a);
            return d.ModPow(c, b).ToByteArray();
        }
        /// <summary>
        /// Uses the CRT form when DP, DQ, P, Q and InverseQ are all present, and otherwise input^D
        /// mod Modulus.
        /// </summary>
        public byte[] RsaPrimitiveDecrypt(byte[] a) {
            if (IsFipsMode()) { throw new CryptographicException("RSA Primitive Decrypt is not supported in FIPS mode"); }
            if (IsPlatformMode()) { throw new CryptographicException("RSA Primitive Decrypt is not supported in the platform implementation"); }
            // The early throw fires only when both the D pair and the P, Q, InverseQ set are
            // incomplete. A key with P, Q and InverseQ but no DP and no D passes here and reaches
            // the final throw instead.
            if (AsRsa().GetRsaParameters().D == null || AsRsa().GetRsaParameters().Modulus == null) {
                if (AsRsa().GetRsaParameters().P == null || AsRsa().GetRsaParameters().Q == null || AsRsa().GetRsaParameters().InverseQ == null) {
                    throw new CryptographicException("RSA parameters not set (private key data missing).");
                }
            }
            BigNumber b = new BigNumber(1, a);
            if (AsRsa().GetRsaParameters().DP != null && AsRsa().GetRsaParameters().DQ != null && AsRsa().GetRsaParameters().P != null && AsRsa().GetRsaParameters().Q != null && AsRsa().GetRsaParameters().InverseQ != null) {
                BigNumber c = new BigNumber(1, AsRsa().GetRsaParameters().DP);
                BigNumber d = new BigNumber(1, AsRsa().GetRsaParameters().DQ);
                BigNumber e = new BigNumber(1, AsRsa().GetRsaParameters().P);
                BigNumber o = new BigNumber(1, AsRsa().GetRsaParameters().Q);
                BigNumber p = new BigNumber(1, AsRsa().GetRsaParameters().InverseQ);
                // Recombination: m1 = c^DP mod P, m2 = c^DQ mod Q, h = (m1 − m2)·InverseQ mod P,
                // result m2 + Q·h. For example, P=5, Q=3, D=3, c=8 gives DP=3, DQ=1, InverseQ=2;
                // m1 = 512 mod 5 = 2, m2 = 8 mod 3 = 2, h = 0, result 2, matching 8^3 mod 15.
                BigNumber @as = b.ModPow(c, e);
                BigNumber by = b.ModPow(d, o);
                BigNumber ce = @as.Subtract(by).Multiply(p).Mod(e);
                BigNumber @do = o.Multiply(ce);
                return by.Add(@do).ToByteArray();
            }
            if (AsRsa().GetRsaParameters().D != null && AsRsa().GetRsaParameters().Modulus != null) {
                BigNumber ep = new BigNumber(1, AsRsa().GetRsaParameters().D);
                BigNumber oo = new BigNumber(1, AsRsa().GetRsaParameters().Modulus);
                return b.ModPow(ep, oo).ToByteArray();
            }
            throw new CryptographicException("RSA parameters not set (private key data missing).");
        }
        /// <summary>
        /// Passes b as both name arguments, −1 for the int option, and o = true, which the FIPS
        /// error text ties to DigestInfo wrapping.
        /// </summary>
        public byte[] SignHash(byte[] a, string b) { return SignHashWithOptions(a, b, false, b, -1); }
        public byte[] SignHashWithOptions(byte[] a, string b, bool c, string d, int e) { return SignHashInternal(a, b, c, d, e, true); }
        /// <summary>
        /// In FIPS mode the modulus must be at least 2048 bits and the name must pass
        /// ValidateRsaHashName. Anything other than SHA1 with DigestInfo and no PSS needs CngRsa,
        /// which is available only on Windows. Errors are reported in a fixed order: PSS (c) first,
        /// then missing DigestInfo (o false), then the hash. Outside FIPS every argument goes
        /// straight to SignRsaData.
        /// </summary>
        public byte[] SignHashInternal(byte[] a, string b, bool c, string d, int e, bool o) {
            if (IsFipsMode()) {
                // GetRsaKeySize rounds up to a multiple of 64 bits, so a 255-byte modulus counts
                // as 2048 bits and passes.
                if (GetRsaKeySize() < 2048) { throw new CryptographicException("RSA error: Could not generate signature: FIPS mode requires that the RSA modulus size for signature generation must be 2048 bits or more, but the size is only " + GetRsaKeySize().ToString() + " bits."); }
                ValidateRsaHashName(b);
                if (c || !o || !b.ToUpper(CultureInfo.InvariantCulture).Equals("SHA1")) {
                    if (!EnsureCngRsa()) {
                        if (c) { throw new CryptographicException("RSA error: RSA PSS is not supported in FIPS mode."); }
                        if (!o) { throw new CryptographicException("RSA error: FIPS crypto implementation requires wrapping DigestInfo."); }
                        throw new CryptographicException("RSA error: The RSA hash algorithm is not supported in .NET FIPS mode. Only SHA1 is supported.");
                    }
                }
            }
            return AsRsa().SignRsaData(a, b, c, d, e, o);
        }
        /// <summary>
        /// Mirrors SignHash: the same name twice, option −1, PSS flag false and DigestInfo checking
        /// true.
        /// </summary>
        public bool VerifyHash(byte[] a, byte[] b, string c) { return VerifyHashInternal(a, b, c, false, c, -1, true); }
        /// <summary>
        /// Unlike signing, there is no minimum key size here. FIPS verification checks only names
        /// and flags, then resizes a to the modulus byte length as decryption does.
        /// </summary>
        public bool VerifyHashInternal(byte[] a, byte[] b, string c, bool d, string e, int o, bool p) {
            if (IsFipsMode()) {
                ValidateRsaHashName(c);
                if (d || !p || !c.ToUpper(CultureInfo.InvariantCulture).Equals("SHA1")) {
                    if (!EnsureCngRsa()) {
                        if (d) { throw new CryptographicException("RSA error: RSA PSS is not supported in FIPS mode."); }
                        if (!p) { throw new CryptographicException("RSA error: FIPS crypto implementation requires checking DigestInfo."); }
                        throw new CryptographicException("RSA error: The RSA hash algorithm is not supported in .NET FIPS mode. Only SHA1 is supported.");
                    }
                }
                if (a.Length != GetRsaKeySize() / 8) { a = ResizeBytes(GetRsaKeySize() / 8, a); }
            }
            return AsRsa().VerifyRsa(a, b, c, d, e, o, p);
        }
        /// <summary>
        /// Modulus must be non-null. Leading zero bytes are skipped, then the byte count is rounded
        /// up to a multiple of 8 bytes and converted to bits. For example, 257 bytes with one
        /// leading zero gives 256 bytes and (256 + 7) / 8 * 8 * 8 = 2048. An all-zero modulus never
        /// breaks the loop and keeps its full length.
        /// </summary>
        public static int GetRsaKeySizeBits(RSAParameters a) {
            int b = a.Modulus.Length;
            for (int c = 0; c < b; c++) { if (a.Modulus[c] != 0) { b -= c; break; } }
            return (b + 7) / 8 * 8 * 8;
        }
        public int GetRsaKeySize() { return GetRsaKeySizeBits(AsRsa().GetRsaParameters()); }
        /// <summary>
        /// Swaps in CngRsa by copying the current parameters, so later calls on this engine also
        /// use CngRsa. Off Windows it changes nothing and returns false.
        /// </summary>
        private bool EnsureCngRsa() {
            if (implementation is CngRsa) { return true; }
            if (SecurityProviderBase.IsWindows()) {
                CngRsa a = new CngRsa();
                a.SetRsaParameters(AsRsa().GetRsaParameters());
                implementation = a;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Picks the same class family as ImportRsaParameters and passes a through unchanged.
        /// </summary>
        public static RSAParameters GenerateRsaKeyParameters(int a) {
            if (IsFipsMode() || IsPlatformMode()) { RsaKeyWrapper c = new RsaKeyWrapper(); return c.GetRsaParametersFor(a); }
            RsaAlgorithm b = new RsaAlgorithm();
            return b.GetRsaParametersFor(a);
        }
        /// <summary>
        /// Null or empty names pass, and the comparison ignores case. Only SHA1, SHA256, SHA384,
        /// SHA512 and RAW are accepted, so "SHA-256" throws. The method does not test FIPS mode
        /// itself; the callers shown here reach it only in FIPS mode.
        /// </summary>
        public static void ValidateRsaHashName(string a) {
            if (a == null || a.Length == 0) { return; }
            a = a.ToUpper(CultureInfo.InvariantCulture);
            if (a.Equals("SHA1") || a.Equals("SHA256") || a.Equals("SHA384") || a.Equals("SHA512") || a.Equals("RAW")) { return; }
            throw new CryptographicException("RSA error: The hash algorithm is not supported in FIPS mode: " + a);
        }
        /// <summary>
        /// Uses DsaCng in FIPS or platform mode and DsaAlgorithm otherwise. algorithmId is set
        /// first, as for RSA.
        /// </summary>
        public void ImportDsaParameters(DSAParameters a) {
            algorithmId = DsaId;
            if (IsFipsMode() || IsPlatformMode()) { implementation = new DsaCng(); } else { implementation = new DsaAlgorithm(); }
            AsDsa().SetParameters(a);
        }
        public byte[] SignDsa(byte[] a, string b) { return SignDsaInternal(a, b, 0); }
        /// <summary>
        /// FIPS signing accepts only keys that GetDsaKeySize reports as 2048 or 3072 bits. c is 0
        /// when called through SignDsa.
        /// </summary>
        public byte[] SignDsaInternal(byte[] a, string b, int c) {
            if (IsFipsMode() && GetDsaKeySize() != 2048 && GetDsaKeySize() != 3072) { throw new CryptographicException("DSA error: Could not generate signature: FIPS mode requires that the DSA key size for signature generation must be 2048 or 3072 bits, but the size is " + GetDsaKeySize().ToString() + " bits."); }
            return AsDsa().SignHash(a, b, c);
        }
        /// <summary>
        /// FIPS verification also accepts 1024-bit keys, which signing rejects.
        /// </summary>
        public bool VerifyDsa(byte[] a, byte[] b, string c) {
            if (IsFipsMode() && GetDsaKeySize() != 1024 && GetDsaKeySize() != 2048 && GetDsaKeySize() != 3072) { throw new CryptographicException("DSA error: Could not verify signature: FIPS mode requires that the DSA key size for signature verification must be 1024, 2048 or 3072 bits, but the size is " + GetDsaKeySize().ToString() + " bits."); }
            return AsDsa().VerifyHash(a, b, c);
        }
        /// <summary>
        /// Adds 8 to the bit length of P and rounds down to a multiple of 64. A 256-byte P gives
        /// 2056 / 64 * 64 = 2048, and a 257-byte P with a leading zero gives 2064 / 64 * 64 = 2048
        /// too.
        /// </summary>
        public int GetDsaKeySize() { return (AsDsa().GetParameters().P.Length * 8 + 8) / 64 * 64; }
        public DSAParameters ExportDsaParameters() { return AsDsa().GetParameters(); }
        /// <summary>
        /// Uses the same class choice as ImportDsaParameters.
        /// </summary>
        public static DSAParameters GenerateDsaKeyParameters(int a) {
            if (IsFipsMode() || IsPlatformMode()) { DsaCng c = new DsaCng(); return c.ExportKeyParameters(a); }
            DsaAlgorithm b = new DsaAlgorithm();
            return b.GetParametersFor(a);
        }
        public void ImportEdDsaHandle(nint a) { ImportEdDsaCng(a, ""); }
        /// <summary>
        /// Like ImportCngKey, this uses EcDsaCng whatever the mode and forwards b with the handle.
        /// </summary>
        public void ImportEdDsaCng(nint a, string b) {
            implementation = new EcDsaCng();
            algorithmId = EdDsaId;
            ((EcDsaCng)implementation).ImportKeyHandle(a, b);
        }
        /// <summary>
        /// FIPS and platform modes use EcDsaCng, and FIPS also refuses Edwards curves. Other modes
        /// use SymmetricCipherWrapper as the ICryptoKeyOps object. algorithmId is set before any
        /// refusal.
        /// </summary>
        public void ImportEdDsaKey(EccCurveParams a) {
            algorithmId = EdDsaId;
            if (IsFipsMode() || IsPlatformMode()) { if (IsFipsMode() && a.IsEdwards()) { throw new CryptographicException("EdDSA is unsupported in FIPS mode."); } implementation = new EcDsaCng(); }
            else { implementation = new SymmetricCipherWrapper(); }
            AsEcc().SetKey(a);
        }
        public void ImportEdDsaKeyCng(EccCurveParams a) {
            // Curve kinds 3 and 4 are refused with the EdDSA message before any state changes.
            // Every other kind goes to EcDsaCng whatever the mode.
            if (a.CurveKind == 3 || a.CurveKind == 4) { throw new CryptographicException("EdDSA is unsupported in CNG."); }
            algorithmId = EdDsaId;
            implementation = new EcDsaCng();
            AsEcc().SetKey(a);
        }
        public EccCurveParams GetEcdhCurve() { return AsEcc().GetKey(); }
        public int SetCurveKind(int a) { return AsEcc().GetKey().CurveKind = a; }
        public byte[] ComputeEcdhSecret(byte[] a) { return ComputeEcdhSecretWithFlag(a, 0); }
        /// <summary>
        /// b is applied through SetSignatureOutputFormat before Encrypt runs; ComputeEcdhSecret
        /// passes 0.
        /// </summary>
        public byte[] ComputeEcdhSecretWithFlag(byte[] a, int b) {
            AsEcc().SetSignatureOutputFormat(b);
            return AsEcc().Encrypt(a);
        }
        public bool VerifyEdDsa(byte[] a, byte[] b) { return AsEcc().VerifyData(a, b); }
        /// <summary>
        /// SignEdDsa and VerifyEdDsaSignature pass false and an empty array for the extra
        /// arguments.
        /// </summary>
        public byte[] SignEdDsa(byte[] a) { return SignEdDsaInternal(a, false, new byte[0]); }
        public byte[] SignEdDsaInternal(byte[] a, bool b, byte[] c) { return AsEcc().Decrypt(a, b, c); }
        public bool VerifyEdDsaSignature(byte[] a, byte[] b) { return VerifyEdDsaSignatureInternal(a, b, false, new byte[0]); }
        public bool VerifyEdDsaSignatureInternal(byte[] a, byte[] b, bool c, byte[] d) { return AsEcc().Verify(a, b, c, d); }
        /// <summary>
        /// a becomes this engine's key through ImportEdDsaKey, so its mode rules apply. DeriveKey
        /// then runs against b with the int 99 and three empty arrays. Only CryptographicException
        /// is wrapped in PdfException.
        /// </summary>
        public static byte[] EcdhAgree(EccCurveParams a, EccCurveParams b) {
            try { CryptoEngine h = new CryptoEngine(); h.ImportEdDsaKey(a); return h.EcdhAgreeWithKey(b, 99, new byte[0], new byte[0], new byte[0]); }
            catch (CryptographicException e) { throw new PdfException(e); }
        }
        public byte[] EcdhAgreeWithKey(EccCurveParams a, int b, byte[] c, byte[] d, byte[] e) { return AsEcc().DeriveKey(a, b, c, d, e); }
        /// <summary>
        /// A null or empty hash name defaults to SHA256.
        /// </summary>
        public byte[] EcdhDeriveKey(EccCurveParams a, string b, byte[] c, byte[] d, byte[] e, byte[] o, byte[] p) {
            if (b == null || b.Length == 0) { b = "SHA256"; }
            return AsEcc().DeriveKeyEx(a, b, c, d, e, o, p);
        }
        /// <summary>
        /// Works only in managed mode and never for Edwards curves. The stored private key and a go
        /// to EdDsaAlgorithm2.ScalarMultiply with flag false, and its arrays are returned as they
        /// come.
        /// </summary>
        public byte[][] ComputeRawAgreement(EccCurveParams a) {
            if (IsFipsMode() || IsPlatformMode()) { throw new CryptographicException("ECDH error: The raw agreement is not supported in platform implementations."); }
            if (GetEcdhCurve().IsEdwards()) { throw new CryptographicException("ECDH error: The raw agreement is not supported for EdDSA."); }
            return EdDsaAlgorithm2.ScalarMultiply(GetEcdhCurve().GetPrivateKey(), a, false);
        }
        /// <summary>
        /// Uses the same class choice as ImportEdDsaKey. FIPS mode also refuses kinds 3 and 4, the
        /// kinds ImportEdDsaKeyCng rejects.
        /// </summary>
        public static EccCurveParams GenerateEccParams(int a) {
            if (IsFipsMode() || IsPlatformMode()) {
                if (IsFipsMode()) { if (a == 3 || a == 4) { throw new CryptographicException("EdDSA is unsupported in FIPS mode."); } }
                EcDsaCng c = new EcDsaCng();
                return c.GetKeyAt(a);
            }
            SymmetricCipherWrapper b = new SymmetricCipherWrapper();
            return b.GetKeyAt(a);
        }
        public void InitializeSymmetric(string a, byte[] b, byte[] c, bool d, CipherMode e, PaddingMode o) { InitializeSymmetricInternal(a, b, c, d, e, o, ""); }
        /// <summary>
        /// Steps in order: lowercase the name, validate it with the lengths of b and c, mode,
        /// padding and options p, record the id, pick a class, then Initialize it. b and c must be
        /// non-null because their lengths are read first. p is matched by substring, so the
        /// skip-tag text anywhere in it counts.
        /// </summary>
        public void InitializeSymmetricInternal(string a, byte[] b, byte[] c, bool d, CipherMode e, PaddingMode o, string p) {
            string @as = a.ToLower(CultureInfo.InvariantCulture);
            ValidateSymmetric(@as, b.Length, c.Length, e, o, p);
            algorithmId = GetSymmetricId(@as);
            // FIPS mode uses SymmetricCipherProvider for every name ValidateSymmetric accepted.
            if (IsFipsMode()) { implementation = new SymmetricCipherProvider(); }
            else if (IsPlatformMode()) {
                // Platform mode refuses the skip-tag option and unsupported combinations.
                // SymmetricCipherProvider2 takes the modes it reports as supported, and
                // CngSymmetricCipher takes the rest.
                if (p.Contains("AESGCMSkipVerifyAuthTag=true")) { throw new CryptographicException("Cloud not skip verifying the authentication tag of AES-GCM in platform implementations."); }
                if (!IsSymmetricSupported(@as, b.Length, c.Length, e, o, p)) { throw new CryptographicException("Could not create symmetric algorithm: \"" + a + "\" is not supported in platform implementations."); }
                if (!SymmetricCipherProvider2.IsSupportedMode(@as, e)) { implementation = new CngSymmetricCipher(); } else { implementation = new SymmetricCipherProvider2(); }
            } else if (IsJavaMode()) { implementation = new CipherAlgorithmSelector(); }
            else if (p.Contains("AESGCMSkipVerifyAuthTag=true")) { implementation = new CipherAlgorithmSelector(); }
            else if (IsSymmetricSupported(@as, b.Length, c.Length, e, o, p)) { if (!SymmetricCipherProvider2.IsSupportedMode(@as, e)) { implementation = new CngSymmetricCipher(); } else { implementation = new SymmetricCipherProvider2(); } }
            else { implementation = new CipherAlgorithmSelector(); }
            AsCipher().Initialize(@as, b, c, d, e, o, p);
        }
        public byte[] EncryptBlocks(byte[] a, int b, int c, bool d) { return AsCipher().Encrypt(a, b, c, d); }
        public byte[] DecryptBlocks(byte[] a, int b, int c, bool d) { return AsCipher().Decrypt(a, b, c, d); }
        public void SetIv(byte[] a, int b, byte[] c) { SetIvInternal(a, b, c, false); }
        /// <summary>
        /// The 12-byte rule applies only to SymmetricCipherProvider, the FIPS-mode class, running
        /// AES-GCM; other classes receive any length. All four arguments then go to EncryptInPlace.
        /// </summary>
        public void SetIvInternal(byte[] a, int b, byte[] c, bool d) {
            if (AsCipher() is SymmetricCipherProvider && algorithmId == AesGcmId && a.Length != 12) { throw new CryptographicException("Invalid IV size: Windows CNG requires that the IV size for AES-GCM must be 96 bits."); }
            AsCipher().EncryptInPlace(a, b, c, d);
        }
        public byte[] EncryptSymmetric(byte[] a, int b, int c, bool d) { return AsCipher().EncryptBlock(a, b, c, d); }
        public byte[] DecryptSymmetric(byte[] a, int b, int c, bool d) { return AsCipher().DecryptBlock(a, b, c, d); }
        /// <summary>
        /// XTS skips the name-based selection and leaves algorithmId unchanged. On Windows
        /// AesCipherTransform gets key a and b whatever the mode. Elsewhere FIPS mode throws, and
        /// AeadCipher is built from a and then initialized with b.
        /// </summary>
        public void InitializeXts(byte[] a, int b) {
            if (SecurityProviderBase.IsWindows()) { implementation = new AesCipherTransform(); ((AesCipherTransform)implementation).SetKey(a, b); return; }
            if (IsFipsMode()) { throw new CryptographicException("CipherMode XTS is not supported in Java FIPS compliance mode."); }
            implementation = new AeadCipher(a);
            ((AeadCipher)implementation).Initialize(b);
        }
        /// <summary>
        /// Dispatches on the class InitializeXts chose, which must have run first, since any other
        /// implementation fails the AeadCipher cast.
        /// </summary>
        public void SetXtsDataUnitEncrypt(byte[] a, long b) {
            if (implementation is AesCipherTransform) { ((AesCipherTransform)implementation).EncryptSector(a, b); return; }
            ((AeadCipher)implementation).EncryptSector(a, b);
        }
        /// <summary>
        /// Same dispatch as SetXtsDataUnitEncrypt, calling DecryptSector instead.
        /// </summary>
        public void SetXtsDataUnitDecrypt(byte[] a, long b) {
            if (implementation is AesCipherTransform) { ((AesCipherTransform)implementation).DecryptSector(a, b); return; }
            ((AeadCipher)implementation).DecryptSector(a, b);
        }
        /// <summary>
        /// Unknown names throw in every mode. In FIPS mode only AES (including aes-ccm and aes-ocb,
        /// which share AesId), AES-GCM and, when Allow3DesInFips is set, 3DES pass, and CTS and OFB
        /// modes are refused.
        /// </summary>
        private void ValidateSymmetric(string a, int b, int c, CipherMode d, PaddingMode e, string o) {
            bool p = o.Contains("AESGCMSkipVerifyAuthTag=true");
            int @as = GetSymmetricId(a);
            if (@as == NoneId) { throw new CryptographicException("Could not create symmetric algorithm: \"" + a + "\" not supported."); }
            // DES is refused in every mode unless AllowWeakAlgorithms is set.
            if (@as == DesId && !IsDesAllowed()) { throw new CryptographicException("DES is deprecated."); }
            if (IsFipsMode()) {
                if (p) { throw new CryptographicException("Cloud not skip verifying the authentication tag of AES-GCM in FIPS compliance mode."); }
                switch (@as) {
                    case AesId: break;
                    case AesGcmId: break;
                    // Inside FIPS mode, IsSymmetricAllowedInFips reduces to Allow3DesInFips.
                    default: if (!(@as == TripleDesId && IsSymmetricAllowedInFips())) { throw new CryptographicException("Symmetric algorithm \"" + a + "\" is not supported in FIPS compliance mode."); } break;
                }
                if (d == CipherMode.CTS) { throw new CryptographicException("CipherMode CTS is not supported in FIPS compliance mode."); }
                // Tested before the general OFB check so that FeedbackSize=8 gets its own message.
                if (d == CipherMode.OFB && o.Contains("FeedbackSize=8")) { throw new CryptographicException("CipherMode 8OFB is not supported in FIPS compliance mode."); }
                if (d == CipherMode.OFB) { throw new CryptographicException("CipherMode OFB is not supported in .NET FIPS compliance mode."); }
            }
        }
        /// <summary>
        /// Returns a pair. In managed mode element 0 is a random value from c / 8 bytes (c = 256
        /// draws 32 bytes) and element 1 is a raised to it mod b. FIPS and platform modes defer to
        /// PrimitiveOps.ComputeBlinding.
        /// </summary>
        public static BigNumber[] ComputeRsaBlinding(BigNumber a, BigNumber b, int c) {
            if (IsFipsMode() || IsPlatformMode()) { return PrimitiveOps.ComputeBlinding(a, b, c); }
            BigNumber[] d = new BigNumber[2];
            d[0] = new BigNumber(1, GenerateRandomBytes(c / 8));
            d[1] = a.ModPow(d[0], b);
            return d;
        }
        /// <summary>
        /// Managed mode returns a^b mod c; d is passed only to PrimitiveOps.ModMultiply.
        /// </summary>
        public static BigNumber ModularMultiply4(BigNumber a, BigNumber b, BigNumber c, BigNumber d) {
            if (IsFipsMode() || IsPlatformMode()) { return new BigNumber(1, PrimitiveOps.ModMultiply(a, b, c, d)); }
            return a.ModPow(b, c);
        }
        /// <summary>
        /// Fills c bytes of a starting at b. A null array or zero count does nothing, and a
        /// whole-array request writes straight into a. Otherwise c is clipped to the space after b,
        /// filled in a temporary array and copied in. For example, length 10, b = 6, c = 8 clips c
        /// to 4 and fills a[6..9].
        /// </summary>
        public void FillAllRandom(byte[] a, int b, int c) {
            if (a == null || c == 0) { return; }
            if (b == 0 && c == a.Length) { AsRandom().GetBytes(a); return; }
            c = Math.Min(c, a.Length - b);
            byte[] d = new byte[c];
            AsRandom().GetBytes(d);
            Array.Copy(d, 0, a, b, c);
        }
        /// <summary>
        /// algorithmId is set first. Any name other than hash_drbg, ignoring case, gets
        /// RandomNumberGenerator.Create(). For hash_drbg, FIPS mode throws, and a
        /// CryptographicException while building HashDrbgRandom is swallowed, leaving
        /// implementation as it was.
        /// </summary>
        public void InitializeRandom(string a) {
            algorithmId = DrbgId;
            if (a.ToLower(CultureInfo.InvariantCulture).Equals(HashDrbgName)) {
                if (IsFipsMode()) { throw new PdfException("Hash_DRBG is not supported in FIPS mode."); }
                try { implementation = new HashDrbgRandom(); } catch (CryptographicException) { }
            } else { implementation = RandomNumberGenerator.Create(); }
        }
        /// <summary>
        /// Allocates a fresh array of a bytes and fills all of it through FillRandom.
        /// </summary>
        public static byte[] GenerateRandomBytes(int a) { byte[] b = new byte[a]; FillRandom(b, 0, a); return b; }
        /// <summary>
        /// The three shared generators are created lazily with double-checked locking. Every byte
        /// comes from GetBytes, so the output may contain any byte value.
        /// </summary>
        public static void FillRandom(byte[] a, int b, int c) {
            // Choice order: RngAlgorithm 2 uses drbgRandom with Hash_DRBG and is refused in FIPS
            // mode; otherwise FIPS mode uses fipsRandom and every other mode uses sharedRandom.
            // Each instance is its own lock.
            if (SecurityProviderBase.RngAlgorithm == 2) {
                if (IsFipsMode()) { throw new PdfException("Hash_DRBG is not supported in FIPS mode."); }
                if (drbgRandom.IsUninitialized()) { lock (drbgRandom) { if (drbgRandom.IsUninitialized()) { drbgRandom.InitializeRandom(HashDrbgName); } } }
                drbgRandom.FillAllRandom(a, b, c);
                return;
            }
            if (IsFipsMode()) {
                if (fipsRandom.IsUninitialized()) { lock (fipsRandom) { if (fipsRandom.IsUninitialized()) { fipsRandom.InitializeRandom(RngName); } } }
                fipsRandom.FillAllRandom(a, b, c);
                return;
            }
            if (sharedRandom.IsUninitialized()) { lock (sharedRandom) { if (sharedRandom.IsUninitialized()) { sharedRandom.InitializeRandom(RngName); } } }
            sharedRandom.FillAllRandom(a, b, c);
        }
        /// <summary>
        /// Four random bytes are combined with the first one highest and the sign bit is cleared,
        /// giving 0..int.MaxValue. For example, bytes 80 00 00 01 (hex) give 0x80000001, which
        /// masks to 1.
        /// </summary>
        public static int NextRandomInt() {
            byte[] a = GenerateRandomBytes(4);
            int b = 0;
            for (int c = 0; c < 4; c++) { b = (b << 8) + (a[c] & 255); }
            return b & int.MaxValue;
        }
        /// <summary>
        /// Returns a uniform value in 0..a−1 for positive a. Other bounds use rejection: if d − (d
        /// % a) + (a − 1) overflows to negative, d lies in the incomplete last block below 2^31 and
        /// is redrawn, so small results are not favoured.
        /// </summary>
        public static int NextRandomBounded(int a) {
            int b = NextRandomInt();
            int c = a - 1;
            // (a & (a − 1)) == 0 picks powers of two, which take the top bits: a = 8 and b = 2^30
            // give 8·2^30 >> 31 = 4. a = 0 also lands here and yields 0.
            if ((a & c) == 0) { b = (int)((long)a * (long)b >> 31); }
            else { int d = b; for (; d - (b = d % a) + c < 0; d = NextRandomInt()) { } }
            return b;
        }
        /// <summary>
        /// The name is uppercased; b is the password, c the salt, d the iteration count and e the
        /// output length in bytes. FIPS needs at least 16 salt bytes, and FIPS and platform modes
        /// also require Windows, where Pbkdf2Derivation takes the arguments in its own order. The
        /// managed path sets the length in bits, so e = 32 becomes 256.
        /// </summary>
        public static byte[] DerivePbkdf2(string a, byte[] b, byte[] c, int d, int e) {
            a = a.ToUpper(CultureInfo.InvariantCulture);
            if (IsFipsMode() || IsPlatformMode()) {
                if (IsFipsMode() && c.Length < 16) { throw new CryptographicException("Salt too short. FIPS mode requires that salt must be at least 16 bytes (128 bits), but the salt is only " + c.Length.ToString() + " bytes."); }
                if (SecurityProviderBase.IsWindows()) { return Pbkdf2Derivation.DerivePbkdf2Key(d, a, b, c, e); }
                throw new CryptographicException("FIPS compliant PBKDF2 is supported for Windows only.");
            }
            Pbkdf2KeyDerivation @as_ = new Pbkdf2KeyDerivation();
            @as_.SetHashAlgorithmName(a);
            @as_.SetKeyLength(e * 8);
            @as_.SetPassword(b);
            @as_.SetIterationCount(d);
            @as_.SetSalt(c);
            return @as_.DeriveKey();
        }
        public static byte[] ComputeArgon2(int a, byte[] b, byte[] c, int d, int e, int o, int p) {
            return ComputeArgon2Internal(a, b, c, d, e, o, p, new byte[0], new byte[0]);
        }
        public static byte[] ComputeArgon2Internal(int a, byte[] b, byte[] c, int d, int e, int o, int p, byte[] @as, byte[] by) {
            if (IsFipsMode()) { throw new CryptographicException("Argon2 is not supported in FIPS mode."); }
            if (IsPlatformMode()) { throw new CryptographicException("Argon2 is not supported in this implementation."); }
            Argon2Kdf ce = new Argon2Kdf();
            ce.SetVariant(a);
            ce.SetPasses(d);
            ce.SetMemoryCost(e);
            ce.SetParallelism(o);
            ce.SetTagLength(p);
            ce.SetPassword(c);
            ce.SetSalt(@as);
            ce.SetAssociatedData(by);
            return ce.DeriveKey(b, 0, b.Length);
        }
        /// <summary>
        /// Ignores case and returns 0, 1 or 2, the values passed to SetVariant; any other name
        /// throws.
        /// </summary>
        public static int GetArgon2Type(string a) {
            if (StringUtil.EqualsIgnoreCase(a, "Argon2d")) { return 0; }
            if (StringUtil.EqualsIgnoreCase(a, "Argon2i")) { return 1; }
            if (StringUtil.EqualsIgnoreCase(a, "Argon2id")) { return 2; }
            throw new CryptographicException("Unsupported Argon2 type.");
        }
        /// <summary>
        /// This and the UMAC update methods need a UmacProvider from InitializeUmac.
        /// </summary>
        public byte[] GetUmacTag() { return AsUmac().GetTag(); }
        public void InitializeUmac(byte[] a) { InitializeUmacTagSize(a, 128); }
        /// <summary>
        /// Managed mode only. When this engine is already UMAC its UmacProvider is reused and
        /// re-initialized with a and b; any other implementation is replaced. InitializeUmac uses
        /// tag size 128.
        /// </summary>
        public void InitializeUmacTagSize(byte[] a, int b) {
            if (!IsUmacSupported()) { throw new CryptographicException("UMAC is not supported in " + (IsFipsMode() ? "FIPS mode." : "this implementation.")); }
            if (algorithmId != UmacId) { implementation = new UmacProvider(); }
            algorithmId = UmacId;
            AsUmac().Initialize(a, b);
        }
        public void UpdateUmac(byte[] a) { AsUmac().Update(a); }
        public void UpdateUmacRange(byte[] a, int b, int c) { AsUmac().UpdateRange(a, b, c); }
        public void ComputeUmacFinal(byte[] a) { AsUmac().Final(a); }
        /// <summary>
        /// Uses a throwaway engine. b and c go to InitializeBlake2Internal and d is hashed; any
        /// exception is wrapped in PdfException.
        /// </summary>
        public static byte[] ComputeBlake2(string a, byte[] b, int c, byte[] d) {
            CryptoEngine e = new CryptoEngine();
            // The name a selects the BLAKE2 variant.
            try { e.InitializeBlake2Internal(a, b, c); e.UpdateBlake2(d, true); return e.FinishBlake2(); }
            catch (Exception p) { throw new PdfException(p); }
        }
        public void InitializeBlake2(string a, byte[] b) { InitializeBlake2Internal(a, b, 256); }
        /// <summary>
        /// GetBlake2Id runs first, so an unknown name throws before implementation changes.
        /// InitializeBlake2 fixes c at 256.
        /// </summary>
        public void InitializeBlake2Internal(string a, byte[] b, int c) { algorithmId = GetBlake2Id(a); implementation = new Blake2Provider(); AsBlake2().Initialize(a, b, c); }
        public static int GetBlake2Id(string a) {
            if (StringUtil.EqualsIgnoreCase(a, "blake2b")) { return Blake2bId; }
            if (StringUtil.EqualsIgnoreCase(a, "blake2s")) { return Blake2sId; }
            throw new CryptographicException("Unsupported BLAKE2 type.");
        }
        public void UpdateBlake2(byte[] a, bool b) { AsBlake2().UpdateRange(a, 0, a.Length, b); }
        public byte[] FinishBlake2() { return AsBlake2().Finish(); }
        /// <summary>
        /// Caches each answer by id: 0 not yet asked, 1 supported, 2 not. The cache array is also
        /// the lock, so the platform probe runs once per id. Names unknown to both lookups throw
        /// PdfException.
        /// </summary>
        public static bool IsHashSupportedOnPlatform(string a) {
            int b = GetHashId(a);
            if (b != NoneId) {
                lock (platformSupportCache) {
                    if (platformSupportCache[b] == 0) { platformSupportCache[b] = HashAlgorithmWrapper.IsSupportedHashName(a) ? (byte)1 : (byte)2; }
                    return platformSupportCache[b] == 1;
                }
            }
            // Reached only when GetHashId fails. Hash ids 23 to 46 and HMAC ids 47 to 54 do not
            // overlap, so one array serves both.
            b = GetHmacId(a);
            if (b != NoneId) {
                lock (platformSupportCache) {
                    if (platformSupportCache[b] == 0) { platformSupportCache[b] = HmacWrapper.IsSupportedHmacName(a) ? (byte)1 : (byte)2; }
                    return platformSupportCache[b] == 1;
                }
            }
            throw new PdfException(a + " is not supported.");
        }
        /// <summary>
        /// A known name is supported when SymmetricCipherProvider2 handles the mode, otherwise when
        /// IsSupportedByCng accepts it with c as the length. Unknown names throw PdfException.
        /// </summary>
        public static bool IsSymmetricSupported(string a, int b, int c, CipherMode d, PaddingMode e, string o) {
            if (GetSymmetricId(a) != NoneId) { if (SymmetricCipherProvider2.IsSupportedMode(a, d)) { return true; } return IsSupportedByCng(a, c, d, o); }
            throw new PdfException(a + " is not supported.");
        }
        /// <summary>
        /// aes-ccm and aes-ocb always give false. On Windows the following are accepted: AES-GCM
        /// with b = 12, AES in ECB, CBC or CipherMode value 6, and AES-CFB when d contains
        /// FeedbackSize=8 or AesCipherTransform.LegacyMode is set. Every other case, and every
        /// non-Windows system, gives false.
        /// </summary>
        private static bool IsSupportedByCng(string a, int b, CipherMode c, string d) {
            if (a.Equals("aes-ccm") || a.Equals("aes-ocb")) { return false; }
            int e = GetSymmetricId(a);
            if (SecurityProviderBase.IsWindows()) {
                if (e == AesGcmId && b == 12) { return true; }
                if (e == AesId) {
                    if (c == CipherMode.ECB || c == CipherMode.CBC || c == (CipherMode)6) { return true; }
                    if (c == CipherMode.CFB) { if (d.Contains("FeedbackSize=8")) { return true; } return AesCipherTransform.LegacyMode; }
                }
            }
            return false;
        }
        /// <summary>
        /// These reduce to two conditions. IsNotFipsMode, IsNonFipsOnly, AllowsNonFipsHash and
        /// IsNonFipsSymmetric mean "not FIPS". IsManagedImplementation, UsesManagedCodeOnly,
        /// UsesManagedFallback and IsUmacSupported mean "neither FIPS nor platform mode".
        /// </summary>
        public static bool IsNotFipsMode() { return !IsFipsMode(); }
        public static bool IsManagedImplementation() { return !IsFipsMode() && !IsPlatformMode(); }
        public static bool UsesManagedCodeOnly() { return !IsFipsMode() && !IsPlatformMode(); }
        public static bool IsNonFipsOnly() { return !IsFipsMode(); }
        public static bool AllowsNonFipsHash() { return !IsFipsMode(); }
        public static bool UsesManagedFallback() { return !IsFipsMode() && !IsPlatformMode(); }
        public static bool IsDesAllowed() { return SecurityProviderBase.AllowWeakAlgorithms; }
        /// <summary>
        /// True outside FIPS mode; inside it, only when Allow3DesInFips is set.
        /// </summary>
        public static bool IsSymmetricAllowedInFips() { return !IsFipsMode() || SecurityProviderBase.Allow3DesInFips; }
        public static bool IsNonFipsSymmetric() { return !IsFipsMode(); }
        public static bool IsUmacSupported() { return !IsFipsMode() && !IsPlatformMode(); }
        /// <summary>
        /// Lowercases again so callers such as GetHashSizeByName can pass any case. Only the listed
        /// aliases match, so "sha-256" resolves but "sha_256" and HMAC names give NoneId.
        /// </summary>
        private static int GetHashId(string a) {
            a = a.ToLower(CultureInfo.InvariantCulture);
            if (a.Equals("sha1") || a.Equals("sha-1")) { return Sha1Id; }
            if (a.Equals("md5")) { return Md5Id; }
            if (a.Equals("sha256") || a.Equals("sha-256")) { return Sha256Id; }
            if (a.Equals("sha224") || a.Equals("sha-224")) { return Sha224Id; }
            if (a.Equals("sha512") || a.Equals("sha-512")) { return Sha512Id; }
            if (a.Equals("sha512/224") || a.Equals("sha-512/224")) { return Sha512_224Id; }
            if (a.Equals("sha512/256") || a.Equals("sha-512/256")) { return Sha512_256Id; }
            if (a.Equals("sha384") || a.Equals("sha-384")) { return Sha384Id; }
            if (a.Equals("sha3_224") || a.Equals("sha3-224")) { return Sha3_224Id; }
            if (a.Equals("sha3_256") || a.Equals("sha3-256")) { return Sha3_256Id; }
            if (a.Equals("sha3_384") || a.Equals("sha3-384")) { return Sha3_384Id; }
            if (a.Equals("sha3_512") || a.Equals("sha3-512")) { return Sha3_512Id; }
            if (a.Equals("keccak224")) { return Keccak224Id; }
            if (a.Equals("keccak256")) { return Keccak256Id; }
            if (a.Equals("keccak384")) { return Keccak384Id; }
            if (a.Equals("keccak512")) { return Keccak512Id; }
            if (a.Equals("shake128")) { return Shake128Id; }
            if (a.Equals("shake256")) { return Shake256Id; }
            if (a.Equals("md4")) { return Md4Id; }
            if (a.Equals("md2")) { return Md2Id; }
            if (a.Equals("md5sha1")) { return Md5Sha1Id; }
            if (a.Equals("blake2b")) { return Blake2bId; }
            if (a.Equals("blake2s")) { return Blake2sId; }
            if (a.Equals("ripemd160") || a.Equals("ripemd-160") || a.Equals("md160")) { return Ripemd160Id; }
            return NoneId;
        }
        /// <summary>
        /// Hyphens are removed after lowercasing, so "HMAC-SHA-256" becomes "hmacsha256".
        /// </summary>
        private static int GetHmacId(string a) {
            string b = a.ToLower(CultureInfo.InvariantCulture);
            b = b.Replace("-", "");
            if (b.Equals("hmacsha1")) { return HmacSha1Id; }
            if (b.Equals("hmacmd5")) { return HmacMd5Id; }
            if (b.Equals("hmacsha256")) { return HmacSha256Id; }
            if (b.Equals("hmacsha224")) { return HmacSha224Id; }
            if (b.Equals("hmacsha384")) { return HmacSha384Id; }
            if (b.Equals("hmacsha512")) { return HmacSha512Id; }
            if (b.Equals("hmacripemd160")) { return HmacRipemd160Id; }
            if (b.Equals("hmacblake2s")) { return HmacBlake2sId; }
            return NoneId;
        }
        /// <summary>
        /// aes-ccm and aes-ocb share AesId; only the name string, which IsSupportedByCng checks,
        /// tells them apart.
        /// </summary>
        private static int GetSymmetricId(string a) {
            string b = a.ToLower(CultureInfo.InvariantCulture);
            if (b.Equals("aes") || b.Equals("aes-ccm") || b.Equals("aes-ocb")) { return AesId; }
            if (b.Equals("3des") || b.Equals("tripledes")) { return TripleDesId; }
            if (b.Equals("des")) { return DesId; }
            if (b.Equals("rc2")) { return Rc2Id; }
            if (b.Equals("cast5") || b.Equals("cast128")) { return Cast5Id; }
            if (b.Equals("blowfish")) { return BlowfishId; }
            if (b.Equals("twofish")) { return TwofishId; }
            if (b.Equals("idea")) { return IdeaId; }
            if (b.Equals(Rc4Name) || b.Equals("arcfour")) { return Rc4Id; }
            if (b.Equals("tea")) { return TeaId; }
            if (b.Equals("xtea") || b.Equals("blocktea")) { return XteaId; }
            if (b.Equals("xxtea") || b.Equals("correctedblocktea")) { return XxteaId; }
            if (b.Equals("rijndael")) { return RijndaelId; }
            if (b.Equals("chacha20")) { return ChaCha20Id; }
            if (b.Equals("salsa20")) { return Salsa20Id; }
            if (b.Equals("aes-gcm")) { return AesGcmId; }
            if (b.Equals("chacha20-poly1305")) { return ChaCha20Poly1305Id; }
            return NoneId;
        }
        /// <summary>
        /// Gives one canonical name per id, so AesId maps back to "aes", never to aes-ccm or
        /// aes-ocb.
        /// </summary>
        private static string GetSymmetricName(int a) {
            if (a == AesId) { return "aes"; }
            if (a == TripleDesId) { return "3des"; }
            if (a == DesId) { return "des"; }
            if (a == Rc2Id) { return "rc2"; }
            if (a == Cast5Id) { return "cast5"; }
            if (a == BlowfishId) { return "blowfish"; }
            if (a == TwofishId) { return "twofish"; }
            if (a == IdeaId) { return "idea"; }
            if (a == Rc4Id) { return Rc4Name; }
            if (a == TeaId) { return "tea"; }
            if (a == XteaId) { return "xtea"; }
            if (a == XxteaId) { return "xxtea"; }
            if (a == RijndaelId) { return "rijndael"; }
            if (a == ChaCha20Id) { return "chacha20"; }
            if (a == Salsa20Id) { return "salsa20"; }
            if (a == AesGcmId) { return "aes-gcm"; }
            if (a == ChaCha20Poly1305Id) { return "chacha20-poly1305"; }
            return "";
        }
        /// <summary>
        /// Default key sizes in bits; unknown names give NoneId.
        /// </summary>
        public static int GetSymmetricKeySizeBits(string a) {
            string b = a.ToLower(CultureInfo.InvariantCulture);
            if (b.Equals("aes") || b.Equals("aes-ccm") || b.Equals("aes-ocb")) { return 256; }
            if (b.Equals("3des") || b.Equals("tripledes")) { return 128; }
            if (b.Equals("des")) { return 64; }
            if (b.Equals("rc2")) { return 64; }
            if (b.Equals("cast5") || b.Equals("cast128")) { return 128; }
            if (b.Equals("blowfish")) { return 128; }
            if (b.Equals("twofish")) { return 256; }
            if (b.Equals("idea")) { return 128; }
            if (b.Equals(Rc4Name) || b.Equals("arcfour")) { return 128; }
            if (b.Equals("tea")) { return 128; }
            if (b.Equals("xtea") || b.Equals("blocktea")) { return 128; }
            if (b.Equals("xxtea") || b.Equals("correctedblocktea")) { return 128; }
            if (b.Equals("rijndael")) { return 256; }
            if (b.Equals("chacha20")) { return 256; }
            if (b.Equals("salsa20")) { return 256; }
            if (b.Equals("aes-gcm")) { return 256; }
            if (b.Equals("chacha20-poly1305")) { return 256; }
            return NoneId;
        }
        /// <summary>
        /// An unknown id falls through the name table and yields NoneId.
        /// </summary>
        public static int GetSymmetricBlockSizeById(int a) { return GetSymmetricBlockSizeByName(GetSymmetricName(a)); }
        public static int GetSymmetricBlockSizeByName(string a) {
            string b = a.ToLower(CultureInfo.InvariantCulture);
            if (b.Equals("aes") || b.Equals("aes-ccm") || b.Equals("aes-ocb")) { return 128; }
            if (b.Equals("3des") || b.Equals("tripledes")) { return 64; }
            if (b.Equals("des")) { return 64; }
            if (b.Equals("rc2")) { return 64; }
            if (b.Equals("cast5") || b.Equals("cast128")) { return 64; }
            if (b.Equals("blowfish")) { return 64; }
            if (b.Equals("twofish")) { return 128; }
            if (b.Equals("idea")) { return 64; }
            if (b.Equals(Rc4Name) || b.Equals("arcfour")) { return 64; }
            if (b.Equals("tea")) { return 64; }
            if (b.Equals("xtea") || b.Equals("blocktea")) { return 64; }
            if (b.Equals("xxtea") || b.Equals("correctedblocktea")) { return 64; }
            if (b.Equals("rijndael")) { return 128; }
            if (b.Equals("chacha20")) { return 512; }
            if (b.Equals("salsa20")) { return 512; }
            if (b.Equals("aes-gcm")) { return 128; }
            if (b.Equals("chacha20-poly1305")) { return 128; }
            return NoneId;
        }
        /// <summary>
        /// An unknown name gives NoneId, which matches no branch in IsValidKeySizeById, so only
        /// size 0 passes.
        /// </summary>
        public static bool IsValidKeySize(string a, int b) { return IsValidKeySizeById(GetSymmetricId(a), b); }
        /// <summary>
        /// Each cipher gets a minimum c, maximum d and step e in bits, where step 0 means any
        /// value. Rijndael accepts 128, 192 and 256 since 192 % 64 == 0, but 160 fails. XXTEA
        /// accepts any multiple of 32 from 64 upward. Unknown ids accept only 0.
        /// </summary>
        public static bool IsValidBlockSizeById(int a, int b) {
            int c = 0, d = 0, e = 0;
            if (a == AesId || a == AesGcmId) { c = 128; d = 128; e = 0; }
            else if (a == DesId) { c = 64; d = 64; e = 0; }
            else if (a == IdeaId) { c = 64; d = 64; e = 0; }
            else if (a == Rc2Id) { c = 64; d = 64; e = 0; }
            else if (a == Rc4Id) { c = 8; d = 2048; e = 8; }
            else if (a == TripleDesId) { c = 64; d = 64; e = 0; }
            else if (a == BlowfishId) { c = 64; d = 64; e = 0; }
            else if (a == TwofishId) { c = 128; d = 128; e = 0; }
            else if (a == Cast5Id) { c = 64; d = 64; e = 0; }
            else if (a == TeaId) { c = 64; d = 64; e = 0; }
            else if (a == XteaId) { c = 64; d = 64; e = 0; }
            else if (a == XxteaId) { c = 64; d = int.MaxValue; e = 32; }
            else if (a == RijndaelId) { c = 128; d = 256; e = 64; }
            else if (a == ChaCha20Id) { c = 512; d = 512; e = 0; }
            else if (a == ChaCha20Poly1305Id) { c = 512; d = 512; e = 0; }
            else if (a == Salsa20Id) { c = 512; d = 512; e = 0; }
            // RC4 and the ChaCha20 and Salsa20 ciphers accept any block size. Their bounds are set
            // above but never applied.
            if (a == Rc4Id || a == ChaCha20Id || a == ChaCha20Poly1305Id || a == Salsa20Id) { }
            else if (b < c || b > d || (e != 0 && b % e != 0)) { return false; }
            return true;
        }
        public static bool IsValidBlockSize(string a, int b) { return IsValidBlockSizeById(GetSymmetricId(a), b); }
        /// <summary>
        /// Same minimum, maximum and step scheme in bits. AES and Rijndael need 128 to 256 in steps
        /// of 64, so 192 passes and 160 fails. RC2, RC4, Blowfish and CAST5 lower their minimum
        /// below 112 only when AllowWeakKeyLengths is set. Blowfish's step 1 allows every bit count
        /// up to 448.
        /// </summary>
        public static bool IsValidKeySizeById(int a, int b) {
            int c = 0, d = 0, e = 0;
            if (a == AesId || a == RijndaelId) { c = 128; d = 256; e = 64; }
            else if (a == AesGcmId) { c = 128; d = 256; e = 8; }
            else if (a == DesId) { c = 64; d = 64; e = 0; }
            else if (a == IdeaId) { c = 128; d = 128; e = 0; }
            else if (a == Rc2Id) { c = SecurityProviderBase.AllowWeakKeyLengths ? 8 : 112; d = 128; e = 8; }
            else if (a == Rc4Id) { c = SecurityProviderBase.AllowWeakKeyLengths ? 8 : 112; d = 2048; e = 8; }
            else if (a == TripleDesId) { c = 128; d = 192; e = 64; }
            else if (a == BlowfishId) { c = SecurityProviderBase.AllowWeakKeyLengths ? 32 : 112; d = 448; e = 1; }
            else if (a == TwofishId) { c = 128; d = 256; e = 8; }
            else if (a == Cast5Id) { c = SecurityProviderBase.AllowWeakKeyLengths ? 40 : 112; d = 128; e = 8; }
            else if (a == TeaId || a == XteaId || a == XxteaId) { c = 128; d = 128; e = 0; }
            else if (a == ChaCha20Id || a == ChaCha20Poly1305Id) { c = 256; d = 256; e = 0; }
            else if (a == Salsa20Id) { c = 128; d = 256; e = 128; }
            if (b < c || b > d || (e != 0 && b % e != 0)) { return false; }
            return true;
        }
        /// <summary>
        /// Right-aligns b in a bytes: shorter input gets leading zeros, and longer input keeps its
        /// last a bytes. With a = 4, {1, 2} becomes {0, 0, 1, 2} and {1, 2, 3, 4, 5} becomes {2, 3,
        /// 4, 5}. Empty or already-sized input is returned as the same array.
        /// </summary>
        public static byte[] ResizeBytes(int a, byte[] b) {
            if (b.Length == 0) { return b; }
            if (b.Length == a) { return b; }
            if (b.Length < a) { byte[] c = new byte[a]; Array.Copy(b, 0, c, a - b.Length, b.Length); return c; }
            byte[] d = new byte[a];
            Array.Copy(b, b.Length - a, d, 0, a);
            return d;
        }
        /// <summary>
        /// sharedRandom serves the default mode, fipsRandom FIPS mode and drbgRandom the Hash_DRBG
        /// setting.
        /// </summary>
        private static readonly CryptoEngine sharedRandom = new CryptoEngine();
        private static readonly CryptoEngine fipsRandom = new CryptoEngine();
        private static readonly CryptoEngine drbgRandom = new CryptoEngine();
        /// <summary>
        /// One byte per algorithm id; 64 entries cover every hash and HMAC id, the highest being
        /// 54.
        /// </summary>
        private static readonly byte[] platformSupportCache = new byte[64];
    }
}

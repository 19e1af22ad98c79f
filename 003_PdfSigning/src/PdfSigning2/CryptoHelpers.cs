/*
 * Static helpers that sit between callers and both the System.Security.Cryptography types and the
 * library's own managed implementations. Objects are created through CryptoProviderFactory, either
 * by its default provider or by one chosen by number. The sign, verify, encrypt and decrypt
 * methods look at two things. The key object's type (RSAParameters, CurveNames or DSAParameters)
 * picks the branch. The concrete algorithm the factory returns then decides between CSP or CNG
 * calls and ManagedRsa, ManagedDsa or EccAlgorithm. Parameters headed for a CSP are first resized
 * by NormalizeRsaParameters or NormalizeDsaParameters through ResizeBytes. The rest covers hash
 * sizes by name, PBKDF2, ECDH, random bytes, buffered stream transforms, DER (r, s) signatures,
 * key-size checks and a randomized prime search.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;

#region CType

namespace PdfSigning2 {
internal partial class CryptoHelpers {
   public const int StepOne = 1;
   public const int StepTwo = 2;
   public const int StepThree = 3;
   public const int StepFour = 4;
   public const int SlotZero = 0;
   public const int SlotOne = 1;
   public const int SlotTwo = 2;
   public const int SlotThree = 3;
   public const int LevelZero = 0;
   public const int LevelOne = 1;
   public const int LevelTwo = 2;
   public const int LevelThree = 3;
   public const int LevelFour = 4;
   public const int KindZero = 0;
   public const int KindOne = 1;
   public const int KindTwo = 2;
   public const int KindThree = 3;
   public const int KindFour = 4;
   public const int KindFive = 5;
   public const int FlagZero = 0;
   public const int FlagOne = 1;
/// <summary>
/// Group 1 captures the base cipher name, and it is the only group that is passed on. Optional
/// suffixes after it, such as a key size after aes, -ede after the des forms, or -cbc/-ecb, are
/// matched but dropped, so "aes256-cbc" yields "aes".
/// </summary>
static private RegexPattern SymmetricAlgorithmPattern = new RegexPattern( "((?:3|triple)?des|aes-gcm$|aes-ccm$|aes-ocb$|aes|rijndael|rc2|cast5|cast128|(?:blow|two)fish|rc4|chacha20-poly1305|chacha20|idea|salsa20|arcfour|(?:xx|x)?tea)((?<=aes)128|192|256)?((?<=arcfour)[128|256])?(?:(?<=(?:3|triple)des)-ede)?(?:-(cbc|ecb))?" , 0x04);
   private const int DefaultOptions = 0x08;
   /// <summary>
   /// Zero-fills the vacated high bits instead of copying the sign bit, so -1 shifted by 28 gives
   /// 15 rather than -1.
   /// </summary>
   public static int UnsignedShiftRight( int value, int shift) {
      return value >>> shift;
   }
   /// <summary>
   /// Same as the int overload over 64 bits: -1L shifted by 60 gives 15.
   /// </summary>
   public static long UnsignedShiftRight( long value, int shift) {
      return value >>> shift;
   }
   public static void SetCipherMode( SymmetricAlgorithm algorithm, CipherMode mode) {
      algorithm.Mode = mode;
   }
   public static CipherMode GetCipherMode( SymmetricAlgorithm algorithm) {
      return algorithm.Mode;
   }
   public static void SetPaddingMode( SymmetricAlgorithm algorithm, PaddingMode padding) {
      algorithm.Padding = padding;
   }
   public static PaddingMode GetPaddingMode( SymmetricAlgorithm algorithm) {
      return algorithm.Padding;
   }
   public static void SetIV( SymmetricAlgorithm algorithm, byte[] iv) {
      // Instances of ExtendedSymmetricAlgorithm receive the IV through their own SetIV method
      // rather than the IV property; every other algorithm uses the property.
      if( algorithm is ExtendedSymmetricAlgorithm) {
         ((ExtendedSymmetricAlgorithm) algorithm).SetIV( iv);
      }
      else {
         algorithm.IV = iv;
      }
   }
   public static byte[] GetIV( SymmetricAlgorithm algorithm) {
      return algorithm.IV;
   }
   public static void SetKey( SymmetricAlgorithm algorithm, byte[] key) {
      // As in SetIV, ExtendedSymmetricAlgorithm gets its own SetKey call and all other algorithms
      // the Key property.
      if( algorithm is ExtendedSymmetricAlgorithm) {
         ((ExtendedSymmetricAlgorithm) algorithm).SetKey( key);
      }
      else {
         algorithm.Key = key;
      }
   }
   public static byte[] GetKey( SymmetricAlgorithm algorithm) {
      return algorithm.Key;
   }
   public static void SetKeySize( SymmetricAlgorithm algorithm, int keySize) {
      algorithm.KeySize = keySize;
   }
   public static int GetKeySize( SymmetricAlgorithm algorithm) {
      return algorithm.KeySize;
   }
   public static int GetBlockSize( SymmetricAlgorithm algorithm) {
      return algorithm.BlockSize;
   }
   public static int GetFeedbackSize( SymmetricAlgorithm algorithm) {
      return algorithm.FeedbackSize;
   }
   /// <summary>
   /// For the two CSP types the caller's reference is replaced by a new instance built with
   /// keySize, so any key held by the old object is dropped. Other algorithms keep their instance
   /// and only KeySize is assigned.
   /// </summary>
   public static void SetAsymmetricKeySize( ref AsymmetricAlgorithm algorithm, int keySize) {
      if( algorithm is RSACryptoServiceProvider) {
         algorithm = new RSACryptoServiceProvider( keySize);
      }
      else if( algorithm is DSACryptoServiceProvider) {
         algorithm = new DSACryptoServiceProvider( keySize);
      }
      else {
         algorithm.KeySize = keySize;
      }
   }
   public static int GetAsymmetricKeySize( AsymmetricAlgorithm algorithm) {
      return algorithm.KeySize;
   }
   /// <summary>
   /// parameters must already be the type its branch casts to (RSAParameters, DSAParameters,
   /// CurveNames or ElGamalParameters), or the cast throws InvalidCastException. An algorithm
   /// outside the listed types throws CryptographicException.
   /// </summary>
   public static void ImportAsymmetricKey( AsymmetricAlgorithm algorithm, object parameters) {
      if( algorithm is RSACryptoServiceProvider) {
         ((RSACryptoServiceProvider) algorithm).ImportParameters( ( RSAParameters) parameters);
      }
      else if( algorithm is DSACryptoServiceProvider) {
         ((DSACryptoServiceProvider) algorithm).ImportParameters( ( DSAParameters) parameters);
      }
      else if( algorithm is EcdsaCngKey) {
         ((EcdsaCngKey) algorithm).ImportEccParameters( ( CurveNames) parameters);
      }
      else if( algorithm is ManagedRsa) {
         ((ManagedRsa) algorithm).ImportParameters( ( RSAParameters) parameters);
      }
      else if( algorithm is ManagedDsa) {
         ((ManagedDsa) algorithm).ImportParameters( ( DSAParameters) parameters);
      }
      else if( algorithm is ElGamalCipher) {
         ((ElGamalCipher) algorithm).ImportElGamalParameters( ( ElGamalParameters) parameters);
      }
      else if( algorithm is EccAlgorithm) {
         ((EccAlgorithm) algorithm).ImportParameters( ( CurveNames) parameters);
      }
      else {
         throw new CryptographicException( "Invalid asymmetric algorithm");
      }
   }
   /// <summary>
   /// The result is boxed in whatever form the matching type exports, so callers cast it back
   /// according to the algorithm they passed. includePrivate is forwarded unchanged in each branch.
   /// </summary>
   public static  object ExportAsymmetricKey( AsymmetricAlgorithm algorithm, bool includePrivate) {
      if( algorithm is RSACryptoServiceProvider) {
         return ((RSACryptoServiceProvider) algorithm).ExportParameters( includePrivate);
      }
      else if( algorithm is DSACryptoServiceProvider) {
         return ((DSACryptoServiceProvider) algorithm).ExportParameters( includePrivate);
      }
      else if( algorithm is EcdsaCngKey) {
         return ((EcdsaCngKey) algorithm).BuildExportedKey( includePrivate);
      }
      else if( algorithm is ManagedRsa) {
         return ((ManagedRsa) algorithm).ExportParameters( includePrivate);
      }
      else if( algorithm is ManagedDsa) {
         return ((ManagedDsa) algorithm).ExportParameters( includePrivate);
      }
      else if( algorithm is ElGamalCipher) {
         return ((ElGamalCipher) algorithm).ExportElGamalParameters( includePrivate);
      }
      else if( algorithm is EccAlgorithm) {
         return ((EccAlgorithm) algorithm).ExportParameters( includePrivate);
      }
      else {
         throw new CryptographicException( "Invalid asymmetric algorithm");
      }
   }
   public static int GetOutputBlockSize( ICryptoTransform transform) {
      return transform.OutputBlockSize;
   }
   public static int GetInputBlockSize( ICryptoTransform transform) {
      return transform.InputBlockSize;
   }
   public static int GetHashSize( HashAlgorithm algorithm) {
      return algorithm.HashSize;
   }
   /// <summary>
   /// Lower-cases with the invariant culture, so "SHA-256" and "sha-256" both give 256 bits. Names
   /// not listed, including other spellings such as "sha3-256", return -1. md5sha1 gives 288, the
   /// 128 bits of MD5 plus the 160 of SHA-1.
   /// </summary>
   public static int GetHashSizeByName( string name) {
      name = name.ToLower( CultureInfo.InvariantCulture);
      if( name.Equals( "sha1")) {
         return 160;
      }
      if( name.Equals( "sha256") || name.Equals( "sha-256")) {
         return 256;
      }
      if( name.Equals( "sha224") || name.Equals( "sha-224")) {
         return 224;
      }
      if( name.Equals( "sha384") || name.Equals( "sha-384")) {
         return 384;
      }
      if( name.Equals( "sha512") || name.Equals( "sha-512")) {
         return 512;
      }
      if( name.Equals( "sha512_224")) {
         return 224;
      }
      if( name.Equals( "sha512_256")) {
         return 256;
      }
      if( name.Equals( "md2") || name.Equals( "md4") || name.Equals( "md5")) {
         return 128;
      }
      if( name.Equals( "ripemd160") || name.Equals( "hmacripemd160")) {
         return 160;
      }
      if( name.Equals( "md5sha1")) {
         return 288;
      }
      if( name.Equals( "hmacmd5")) {
         return 128;
      }
      if( name.Equals( "hmacsha1")) {
         return 160;
      }
      if( name.Equals( "hmacsha256")) {
         return 256;
      }
      if( name.Equals( "hmacsha384")) {
         return 384;
      }
      if( name.Equals( "hmacsha512")) {
         return 512;
      }
      if( name.Equals( "hmacsha224")) {
         return 224;
      }
      if( name.Equals( "sha3_224")) {
         return 224;
      }
      if( name.Equals( "sha3_256")) {
         return 256;
      }
      if( name.Equals( "sha3_384")) {
         return 384;
      }
      if( name.Equals( "sha3_512")) {
         return 512;
      }
      return -1;
   }
   /// <summary>
   /// HashAlgorithm.Hash is only available after a computation has finished, as in
   /// ComputeCombinedHash after TransformFinalBlock.
   /// </summary>
   public static byte[] GetHashValue( HashAlgorithm algorithm) {
      return algorithm.Hash;
   }
   public static void SetKeyedHashKey( KeyedHashAlgorithm algorithm, byte[] key) {
      algorithm.Key = key;
   }
   public static byte[] GetKeyedHashKey( KeyedHashAlgorithm algorithm) {
      return algorithm.Key;
   }
   /// <summary>
   /// The branch follows the FIPS setting, not the object. In FIPS mode algorithm must be an
   /// EcdsaCngKey, otherwise an EccAlgorithm, or the cast throws InvalidCastException.
   /// </summary>
   public static void SetEcKeySize( AsymmetricAlgorithm algorithm, int keySize) {
      if( CryptoProviderFactory.IsFipsMode()) {
         ((EcdsaCngKey) algorithm).SetCurve( keySize);
      }
      else {
         ((EccAlgorithm) algorithm).SetCurveSize( keySize);
      }
   }
   public static bool NamesEqualIgnoreCase( string first, string second) {
      // Ordinal comparison ignoring case, so culture rules never change the result; two null
      // strings compare equal.
      return string.Compare( first, second, StringComparison.OrdinalIgnoreCase) == 0;
   }
   public static Type GetAesProviderType() {
      // Type.GetType with an assembly-qualified name returns null rather than throwing when the
      // type cannot be loaded, so callers must check the result.
      return Type.GetType( "System.Security.Cryptography.AesCryptoServiceProvider, System.Core, Version=3.5.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
   }
   public static SymmetricAlgorithm CreateSymmetricAlgorithm( string name) {
      // Only group 1 of the pattern reaches the factory; a name the pattern does not match throws
      // CryptographicException that quotes the input.
      RegexMatchCursor match = SymmetricAlgorithmPattern.FindMatches( name);
      if( match.HasMatchResult()) {
         return CryptoProviderFactory.GetDefault().CreateSymmetricAlgorithm( match.GetGroupValue( 1));
      }
      throw new CryptographicException( "Symmetric algorithm \"" + name + "\" is not supported.");
   }
   /// <summary>
   /// Same as CreateSymmetricAlgorithm, but asks CryptoProviderFactory for the provider numbered
   /// provider instead of the default one.
   /// </summary>
   public static SymmetricAlgorithm CreateSymmetricAlgorithmWithProvider( string name, int provider) {
      RegexMatchCursor match = SymmetricAlgorithmPattern.FindMatches( name);
      if( match.HasMatchResult()) {
         return CryptoProviderFactory.GetProvider( provider).CreateSymmetricAlgorithm( match.GetGroupValue( 1));
      }
      throw new CryptographicException( "Symmetric algorithm \"" + name + "\" is not supported.");
   }
   public static ICryptoTransform CreateSymmetricTransform( string name, byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize, bool encrypt) {
      // Key, IV, feedback size, mode and padding are all set before CreateEncryptor or
      // CreateDecryptor builds the transform from the settings at that moment. A feedbackSize of
      // zero or less keeps the algorithm's own default.
      SymmetricAlgorithm algorithm = CreateSymmetricAlgorithm( name);
      SetKey( algorithm, key);
      SetIV( algorithm, iv);
      if( feedbackSize > 0) {
         algorithm.FeedbackSize = feedbackSize;
      }
      SetCipherMode( algorithm, mode);
      SetPaddingMode( algorithm, padding);
      if( encrypt) {
         return algorithm.CreateEncryptor();
      }
      return algorithm.CreateDecryptor();
   }
   public static RandomNumberGenerator CreateRandomGenerator() {
      // The generator name depends on the global PdfConstants.RandomGeneratorMode: the value 2
      // selects "hash_drbg", any other value "RNG".
      return CryptoProviderFactory.GetDefault().CreateRandomNumberGenerator( PdfConstants.RandomGeneratorMode == 2 ? "hash_drbg" : "RNG");
   }
   /// <summary>
   /// Returns null instead of throwing when creating the generator raises CryptographicException;
   /// other exceptions still propagate.
   /// </summary>
   public static RandomNumberGenerator CreateRandomGeneratorOrNull() {
      RandomNumberGenerator generator = null;
      try {
         generator = CreateRandomGenerator();
      }
      catch( CryptographicException) {
      }
      return generator;
   }
   public static RandomSource CreateRandomSource( string name) {
      return new RandomSource();
   }
   public static HashAlgorithm CreateHashAlgorithm( string name) {
      return CryptoProviderFactory.GetDefault().CreateHashAlgorithm( name);
   }
   public static HashAlgorithm CreateHashAlgorithmWithProvider( string name, int provider) {
      return CryptoProviderFactory.GetProvider( provider).CreateHashAlgorithm( name);
   }
   public static HashAlgorithm CreateHashAlgorithmForProvider( string name) {
      return CryptoProviderFactory.GetDefault().CreateProviderHashAlgorithm( name);
   }
   /// <summary>
   /// A new hash object is created on each call, so no state carries over between calls; offset and
   /// count select the slice that is hashed.
   /// </summary>
   public static byte[] ComputeHashSegment( string name, byte[] data,  int offset, int count) {
      return CreateHashAlgorithm( name).ComputeHash( data, offset, count);
   }
   public static byte[] ComputeHash3( string name, byte[] data) {
      return ComputeHashSegment( name, data, 0, data.Length);
   }
   public static KeyedHashAlgorithm CreateKeyedHashAlgorithm( string name) {
      return CryptoProviderFactory.GetDefault().CreateKeyedHashAlgorithm( name);
   }
   /// <summary>
   /// fips true picks provider 2 and false provider 1, bypassing the default provider.
   /// </summary>
   public static KeyedHashAlgorithm CreateKeyedHashAlgorithmWithFips( string name, bool fips) {
      return CryptoProviderFactory.GetProvider( fips ? 2 : 1).CreateKeyedHashAlgorithm( name);
   }
   public static byte[] ComputeKeyedHash( string name, byte[] key, byte[] data) {
      return ComputeKeyedHashSegment( name, key, data, 0, data.Length);
   }
   /// <summary>
   /// A fresh instance per call gets the key before ComputeHash, which then uses that key for the
   /// whole computation.
   /// </summary>
   public static byte[] ComputeKeyedHashSegment( string name, byte[] key, byte[] data, int offset, int count) {
      KeyedHashAlgorithm algorithm = CreateKeyedHashAlgorithm( name);
      SetKeyedHashKey( algorithm, key);
      return algorithm.ComputeHash( data, offset, count);
   }
   public static AsymmetricAlgorithm CreateAsymmetricAlgorithm( string name) {
      return CryptoProviderFactory.GetDefault().CreateAsymmetricAlgorithm( name);
   }
   public static AsymmetricAlgorithm CreateAsymmetricAlgorithmWithProvider( string name, int provider) {
      return CryptoProviderFactory.GetProvider( provider).CreateAsymmetricAlgorithm( name);
   }
   /// <summary>
   /// Allocates count bytes and fills them through FillRandomBytesDefault, which creates a new
   /// generator for this call.
   /// </summary>
   public static byte[] GenerateRandomBytes( int count) {
      byte[] buffer = new byte[count];
      FillRandomBytesDefault( buffer, 0, count);
      return buffer;
   }
   public static byte[] GenerateRandomBytesFrom( RandomNumberGenerator  generator, int count) {
      byte[] buffer = new byte[count];
      FillRandomBytesFromGenerator( generator, buffer, 0, count);
      return buffer;
   }
   public static void FillRandomBytes( byte[] buffer) {
      FillRandomBytesDefault( buffer, 0, buffer.Length);
   }
   public static void FillRandomBytesFrom( RandomNumberGenerator generator, byte[] buffer) {
      FillRandomBytesFromGenerator( generator, buffer, 0, buffer.Length);
   }
   /// <summary>
   /// A new generator is created on every call through CreateRandomGeneratorOrNull.
   /// </summary>
   public static  void FillRandomBytesDefault( byte[] buffer, int offset, int count) {
      FillRandomBytesFromGenerator( CreateRandomGeneratorOrNull(), buffer, offset, count);
   }
   /// <summary>
   /// Count is clipped to the space after offset. For example, a 10-byte buffer with offset 4 and
   /// count 8 receives 6 bytes.
   /// </summary>
   public static  void FillRandomBytesFromGenerator( RandomNumberGenerator generator, byte[] buffer, int offset, int count) {
      count = System.Math.Min( count, buffer.Length - offset);
      // The random bytes go to a temporary array of the clipped count and are then copied in,
      // since GetBytes fills a whole array.
      byte[] random = new byte[count];
      generator.GetBytes( random);
      Array.Copy( random, 0, buffer, offset, count);
   }
   public static byte[] SignData( object key, byte[] data, string hashAlgorithm) {
      return SignDataWithAlgorithm( key, data, hashAlgorithm, false);
   }
   public static byte[] SignDataWithAlgorithm( object key, byte[] data, string hashAlgorithm, bool option) {
      // An Edwards-curve key with no hash name is signed over the whole message through EdDSA.
      // Every other case, including an Edwards key with a hash name, hashes data first and signs
      // the digest through SignHashWithAlgorithm.
      if( key is CurveNames) {
         CurveNames curveKey = (CurveNames) key;
         if( curveKey.IsEdwardsCurve() && StringHelper.IsNullOrEmpty( hashAlgorithm)) {
            AsymmetricAlgorithm algorithm = CreateAsymmetricAlgorithm( "EdDSA");
            // This EngineException is raised outside any catch, so it reaches the caller as it is.
            if( algorithm is EcdsaCngKey) {
               throw new EngineException( "EdDSA is not available in CNG.");
            }
            EccAlgorithm ecc = (EccAlgorithm) algorithm;
            ecc.ImportParameters( curveKey);
            return ecc.SignData( data);
         }
      }
      byte[] hash = CreateHashAlgorithm( hashAlgorithm).ComputeHash( data);
      return SignHashWithAlgorithm( key, hash, hashAlgorithm, option);
   }
   public static byte[] SignHash( object key, byte[] hash, string hashAlgorithm) {
      return SignHashWithAlgorithm( key, hash, hashAlgorithm, false);
   }
   public static byte[] SignHashWithAlgorithm( object key, byte[] hash, string hashAlgorithm, bool option) {
      // Passes the digest algorithm as the MGF hash too, -1 as salt length, raw-hash mode off and
      // errors wrapped.
      return SignHashInternal( key, hash, hashAlgorithm, option, hashAlgorithm, -1, false, true);
   }
   public static byte[] SignHashWithOptions( object key, byte[] hash, string hashAlgorithm, bool option, string mgfHashAlgorithm, int saltLength, bool flag) {
      // Unlike SignHashWithAlgorithm, the caller chooses a separate MGF hash, the salt length and
      // the raw-hash flag; errors are still wrapped.
      return SignHashInternal( key, hash, hashAlgorithm, option, mgfHashAlgorithm, saltLength, flag, true);
   }
   /// <summary>
   /// The signing counterpart of VerifyHashInternal: RSAParameters, CurveNames or DSAParameters
   /// sign the hash with the provider CreateAsymmetricAlgorithm gives. usePss selects RSA-PSS and
   /// rawHash an RSA signature over the hash as given, without the DigestInfo of hashAlgorithm;
   /// the CSP can do neither, so those go to ManagedRsa. With wrapErrors a CryptographicException
   /// is rethrown as EngineException.
   /// </summary>
   public static byte[] SignHashInternal( object key, byte[] hash, string hashAlgorithm, bool usePss, string mgfHashAlgorithm, int saltLength, bool rawHash, bool wrapErrors) {
      try {
         if( key is RSAParameters) {
            RSAParameters rsaParameters = (RSAParameters) key;
            AsymmetricAlgorithm rsaAlgorithm = CreateAsymmetricAlgorithm( "RSA");
            if( rsaAlgorithm is RSACryptoServiceProvider && !usePss && !rawHash) {
               RSACryptoServiceProvider rsaProvider = (RSACryptoServiceProvider) rsaAlgorithm;
               // Normalizing works on a local copy of the struct, and ResizeBytes returns new
               // arrays when lengths differ, so the caller's key is left untouched.
               NormalizeRsaParameters( ref rsaParameters);
               rsaProvider.ImportParameters( rsaParameters);
               return rsaProvider.SignHash( hash, hashAlgorithm);
            }
            // When the factory returns a CSP but PSS or a raw hash is wanted, a fresh ManagedRsa
            // is used; it imports the parameters without normalization.
            ManagedRsa managedRsa = rsaAlgorithm as ManagedRsa ?? new ManagedRsa();
            managedRsa.ImportParameters( rsaParameters);
            // Raw-hash mode does not pass hashAlgorithm on; the padded path passes it together
            // with the PSS settings.
            if( rawHash) {
               return managedRsa.SignRawHash( hash, usePss, mgfHashAlgorithm, saltLength);
            }
            return managedRsa.SignHashPadded( hash, hashAlgorithm, usePss, mgfHashAlgorithm, saltLength);
         }
         if( key is CurveNames) {
            // The key type picks this branch and the factory's ECDSA object picks the
            // implementation: EcdsaCngKey signs natively, otherwise EccAlgorithm does.
            AsymmetricAlgorithm ecAlgorithm = CreateAsymmetricAlgorithm( "ECDSA");
            if( ecAlgorithm is EcdsaCngKey) {
               EcdsaCngKey cngKey = (EcdsaCngKey) ecAlgorithm;
               cngKey.ImportEccParameters( (CurveNames) key);
               return cngKey.SignHashNative( hash);
            }
            EccAlgorithm ecc = (EccAlgorithm) ecAlgorithm;
            ecc.ImportParameters( (CurveNames) key);
            return ecc.SignHash( hash);
         }
         // As in VerifyHashInternal, any other key is handled as DSAParameters.
         AsymmetricAlgorithm dsaAlgorithm = CreateAsymmetricAlgorithm( "DSA");
         if( dsaAlgorithm is DSACryptoServiceProvider) {
            DSACryptoServiceProvider dsaProvider = (DSACryptoServiceProvider) dsaAlgorithm;
            DSAParameters dsaParameters = (DSAParameters) key;
            // P, Q, G, Y and X are resized on a local copy before the CSP import; the managed path
            // below gets the key exactly as given.
            NormalizeDsaParameters( ref dsaParameters);
            dsaProvider.ImportParameters( dsaParameters);
            return dsaProvider.SignHash( hash, hashAlgorithm);
         }
         // A key that is not DSAParameters fails at one of these casts with InvalidCastException,
         // which the catch below does not intercept.
         ManagedDsa managedDsa = (ManagedDsa) dsaAlgorithm;
         managedDsa.ImportParameters( (DSAParameters) key);
         return managedDsa.SignHashWithAlgorithm( hash, hashAlgorithm);
      }
      catch( CryptographicException ex) {
         // Only CryptographicException is caught. With wrapErrors the original is handed to a new
         // EngineException; otherwise the bare throw keeps its stack trace.
         if( wrapErrors) {
            throw new EngineException( (Exception) ex);
         }
         throw;
      }
   }
   public static bool VerifyData( object key, byte[] signature, byte[] data, string hashAlgorithm) {
      return VerifyDataInternal( key, signature, data, hashAlgorithm, false);
   }
   public static bool VerifyDataInternal( object key, byte[] signature, byte[] data, string hashAlgorithm, bool option) {
      // Any CryptographicException, including one raised while hashing, yields false instead of an
      // exception. The EdDSA rule matches SignDataWithAlgorithm.
      try {
         if( key is CurveNames) {
            CurveNames curveKey = (CurveNames) key;
            if( curveKey.IsEdwardsCurve() && StringHelper.IsNullOrEmpty( hashAlgorithm)) {
               AsymmetricAlgorithm algorithm = CreateAsymmetricAlgorithm( "EdDSA");
               if( algorithm is EcdsaCngKey) {
                  throw new EngineException( "EdDSA is not available in CNG.");
               }
               EccAlgorithm ecc = (EccAlgorithm) algorithm;
               ecc.ImportParameters( curveKey);
               return ecc.VerifyData( data, signature);
            }
         }
         byte[] hash = CreateHashAlgorithm( hashAlgorithm).ComputeHash( data);
         // The digest algorithm also serves as the MGF hash, with salt length -1.
         return VerifyHashWithOptions( key, signature, hash, hashAlgorithm, option, hashAlgorithm, -1);
      }
      catch( CryptographicException) {
      }
      return false;
   }
   public static bool VerifyHash( object key, byte[] signature, byte[] hash, string hashAlgorithm) {
      // Same as VerifyHashWithOptions with option false and the digest algorithm as MGF hash.
      return VerifyHashInternal( key, signature, hash, hashAlgorithm, false, hashAlgorithm, -1, true);
   }
   public static bool VerifyHashWithOptions( object key, byte[] signature, byte[] hash, string hashAlgorithm, bool option, string mgfHashAlgorithm, int saltLength) {
      return VerifyHashInternal( key, signature, hash, hashAlgorithm, option, mgfHashAlgorithm, saltLength, true);
   }
   /// <summary>
   /// Returns false on any CryptographicException, so a malformed signature and a mismatching one
   /// look alike to callers. option, mgfHashAlgorithm, saltLength and flag reach only ManagedRsa;
   /// the CSP, ECDSA and DSA branches do not use them.
   /// </summary>
   public static bool VerifyHashInternal( object key, byte[] signature, byte[] hash, string hashAlgorithm, bool option, string mgfHashAlgorithm, int saltLength, bool flag) {
      try {
         if( key is RSAParameters) {
            AsymmetricAlgorithm rsaAlgorithm = CreateAsymmetricAlgorithm( "RSA");
            if( rsaAlgorithm is RSACryptoServiceProvider) {
               RSACryptoServiceProvider rsaProvider = (RSACryptoServiceProvider) rsaAlgorithm;
               RSAParameters rsaParameters = (RSAParameters) key;
               NormalizeRsaParameters( ref rsaParameters);
               rsaProvider.ImportParameters( rsaParameters);
               // Left-pads the signature with zeros to the normalized modulus length, or drops
               // leading bytes when it is longer. A 255-byte signature for a 256-byte modulus
               // becomes 256 bytes.
               byte[] paddedSignature = ResizeBytes( rsaParameters.Modulus.Length, signature);
               return rsaProvider.VerifyHash( hash, hashAlgorithm, paddedSignature);
            }
            ManagedRsa managedRsa = (ManagedRsa) rsaAlgorithm;
            managedRsa.ImportParameters( (RSAParameters) key);
            return managedRsa.VerifyHashCore( hash, hashAlgorithm, signature, option, mgfHashAlgorithm, saltLength, flag);
         }
         if( key is CurveNames) {
            AsymmetricAlgorithm ecAlgorithm = CreateAsymmetricAlgorithm( "ECDSA");
            if( ecAlgorithm is EcdsaCngKey) {
               EcdsaCngKey cngKey = (EcdsaCngKey) ecAlgorithm;
               cngKey.ImportEccParameters( (CurveNames) key);
               return cngKey.VerifyHashNative( hash, signature);
            }
            EccAlgorithm ecc = (EccAlgorithm) ecAlgorithm;
            ecc.ImportParameters( (CurveNames) key);
            return ecc.VerifyHash( hash, signature);
         }
         AsymmetricAlgorithm dsaAlgorithm = CreateAsymmetricAlgorithm( "DSA");
         if( dsaAlgorithm is DSACryptoServiceProvider) {
            DSACryptoServiceProvider dsaProvider = (DSACryptoServiceProvider) dsaAlgorithm;
            DSAParameters dsaParameters = (DSAParameters) key;
            NormalizeDsaParameters( ref dsaParameters);
            dsaProvider.ImportParameters( dsaParameters);
            // The CSP takes r and s back to back, each as long as Q, so the signature is sized to
            // twice the normalized Q: 40 bytes for a 160-bit Q.
            byte[] paddedSignature = ResizeBytes( dsaParameters.Q.Length * 2, signature);
            return dsaProvider.VerifyHash( hash, hashAlgorithm, paddedSignature);
         }
         ManagedDsa managedDsa = (ManagedDsa) dsaAlgorithm;
         managedDsa.ImportParameters( (DSAParameters) key);
         return managedDsa.VerifyHashWithAlgorithm( hash, hashAlgorithm, signature);
      }
      catch( CryptographicException) {
      }
      return false;
   }
   public static byte[] EncryptPublicKey( object key, byte[] data, bool oaep) {
      return EncryptPublicKeyInternal( key, data, oaep, null, null, null);
   }
   public static  byte[] EncryptPublicKeyInternal( object key, byte[] data, bool oaep, byte[] label, object parameters, string hashAlgorithm) {
      // Only RSA keys can encrypt. The CSP branch uses just the oaep flag, while label, parameters
      // and hashAlgorithm reach ManagedRsa alone. Other keys throw CryptographicException naming
      // their algorithm, or "UNKNOWN" when the key type is not one of those checked.
      string algorithmName = "UNKNOWN";
      if( key is RSAParameters) {
         algorithmName = "RSA";
         AsymmetricAlgorithm algorithm = CreateAsymmetricAlgorithm( algorithmName);
         if( algorithm is RSACryptoServiceProvider) {
            RSACryptoServiceProvider rsaProvider = (RSACryptoServiceProvider) algorithm;
             RSAParameters rsaParameters = (RSAParameters) key;
            NormalizeRsaParameters( ref rsaParameters);
            rsaProvider.ImportParameters( rsaParameters);
            return rsaProvider.Encrypt( data, oaep);
         }
         ManagedRsa managedRsa = (ManagedRsa) algorithm;
         managedRsa.ImportParameters( (RSAParameters) key);
         return managedRsa.EncryptCore( data, oaep, label, parameters, hashAlgorithm);
      }
      if( key is DSAParameters) {
         algorithmName = "DSA";
      }
      else if( key is CurveNames) {
         // Ed25519 and Ed448 keys are reported as EdDSA, every other curve as ECDSA.
         algorithmName = ((CurveNames) key).IsEd25519() || ((CurveNames) key).IsEd448() ? "EdDSA" : "ECDSA";
      }
      throw new CryptographicException( "Algorithm \"" + algorithmName + "\" cannot be used to for public-key data encryption.");
   }
   public static byte[] DecryptPublicKey( object key, byte[] data, bool oaep) {
      return DecryptPublicKeyInternal( key, data, oaep, null, null, null);
   }
   public static  byte[] DecryptPublicKeyInternal( object key, byte[] data, bool oaep, byte[] label, object parameters , string hashAlgorithm) {
      // Mirrors EncryptPublicKeyInternal for decryption. A CurveNames key is not singled out here
      // and is reported as "UNKNOWN".
      string algorithmName = "UNKNOWN";
      if( key is RSAParameters) {
         algorithmName = "RSA";
         AsymmetricAlgorithm algorithm = CreateAsymmetricAlgorithm( algorithmName);
         if( algorithm is RSACryptoServiceProvider) {
             RSACryptoServiceProvider rsaProvider = (RSACryptoServiceProvider) algorithm;
            RSAParameters rsaParameters = (RSAParameters) key;
            NormalizeRsaParameters( ref rsaParameters);
            rsaProvider.ImportParameters( rsaParameters);
            return rsaProvider.Decrypt( data, oaep);
         }
         ManagedRsa managedRsa = (ManagedRsa) algorithm;
         managedRsa.ImportParameters( (RSAParameters) key);
         return managedRsa.DecryptCore( data, oaep, label, parameters, hashAlgorithm);
      }
      if( key is DSAParameters) {
         algorithmName = "DSA";
      }
      throw new CryptographicException( "Algorithm \"" + algorithmName + "\" cannot be used to for public-key data decryption.");
   }
   /// <summary>
   /// keyLength is in bytes and the deriver takes bits, so 32 becomes 256. In FIPS mode the work
   /// goes to the CNG-based path instead.
   /// </summary>
   public static byte[] DeriveKeyPbkdf2( int iterations, string hashAlgorithm, byte[] password, byte[] salt, int keyLength) {
      if( CryptoProviderFactory.IsFipsMode()) {
         return DeriveKeyPbkdf2Fips( iterations, hashAlgorithm, password, salt, keyLength);
      }
      Pbkdf2KeyDeriver deriver = new Pbkdf2KeyDeriver();
      deriver.SetAlgorithmName( hashAlgorithm);
      deriver.SetDerivedKeyBits( keyLength * 8);
      deriver.SetSecretKey( password);
      deriver.SetIterationCount( iterations);
      deriver.SetSalt( salt);
      return deriver.Derive();
   }
   private static byte[] DeriveKeyPbkdf2Fips( int iterations, string hashAlgorithm, byte[] password, byte[] salt, int keyLength) {
      // In FIPS mode the salt must have at least 16 bytes and the platform must be Windows; either
      // check throws before any derivation runs.
      if( salt.Length < 16) {
         throw new CryptographicException( "Salt too short. FIPS mode requires that salt must be at least 16 bytes (128 bits), but the salt is only " + salt.Length.ToString() + " bytes.");
      }
      if( PdfConstants.IsWindows()) {
         return Pbkdf2Cng.DeriveBytesPbkdf2( iterations, hashAlgorithm, password, salt, keyLength);
      }
      throw new CryptographicException( "FIPS compliant PBKDF2 is supported for Windows only.");
   }
   /// <summary>
   /// algorithm codes: 0 to 3 are SHA1, SHA256, SHA384 and SHA512; 4 to 6 are MD2, MD4 and MD5; 7
   /// to 10 are HMAC over SHA1 to SHA512; 11 is HMACMD5; anything else falls back to SHA1. The
   /// three arrays are hashed as one message in the order first, second, third, so the result
   /// equals one hash of their concatenation.
   /// </summary>
   public static byte[] ComputeCombinedHash( int algorithm, byte[] first, byte[] second, byte[] third, byte[] key) {
      HashAlgorithm hasher;
      switch( algorithm) {
      case 0:
         hasher = CreateHashAlgorithm( "SHA1");
         break;
      case 7:
         hasher = CreateKeyedHashAlgorithm( "HMACSHA1");
         break;
      case 1:
         hasher = CreateHashAlgorithm( "SHA256");
         break;
      case 8:
         hasher = CreateKeyedHashAlgorithm( "HMACSHA256");
         break;
      case 2:
         hasher = CreateHashAlgorithm( "SHA384");
         break;
      case 9:
         hasher = CreateKeyedHashAlgorithm( "HMACSHA384");
         break;
      case 3:
         hasher = CreateHashAlgorithm( "SHA512");
         break;
      case 10:
         hasher = CreateKeyedHashAlgorithm( "HMACSHA512");
         break;
      case 4:
         hasher = CreateHashAlgorithm( "MD2");
         break;
      case 5:
         hasher = CreateHashAlgorithm( "MD4");
         break;
      case 6:
         hasher = CreateHashAlgorithm( "MD5");
         break;
      case 11:
         hasher = CreateKeyedHashAlgorithm( "HMACMD5");
         break;
      default:
         hasher = CreateHashAlgorithm( "SHA1");
         break;
      }
      // Only codes 7 to 11 are keyed; key is set before the first TransformBlock and ignored for
      // every other code.
      if( algorithm >= 7 && algorithm <= 11) {
         ((KeyedHashAlgorithm) hasher).Key = key;
      }
      // Output is written back into the same array at the same offset, which leaves the bytes
      // unchanged; only the running hash matters.
      hasher.TransformBlock( first,  0, first.Length,  first,  0);
      hasher.TransformBlock( second,  0, second.Length,  second,  0);
      hasher.TransformFinalBlock( third,  0, third.Length);
      return GetHashValue( hasher);
   }
   /// <summary>
   /// Both keys must be on the same CurveId. The CNG branch depends on the global
   /// PdfConstants.UseCng flag rather than on the factory.
   /// </summary>
   public static byte[] ComputeEcdhSecret( CurveNames privateKey, CurveNames publicKey) {
      if( privateKey == null) {
         throw new CryptographicException( "Private key is missing. Should not happen.");
      }
      if( privateKey.CurveId != publicKey.CurveId) {
         throw new CryptographicException( "Not on the same curve. Should not happen.");
      }
      if( PdfConstants.UseCng) {
         EcdsaCngKey cngKey = new EcdsaCngKey();
         cngKey.ImportEccParameters( privateKey);
         return cngKey.DeriveKeyMaterial(  publicKey, 99, null, null, null);
      }
      return EccAlgorithm.ComputeSharedSecret( privateKey.GetPrivateKey(), publicKey, false);
   }
   /// <summary>
   /// Generates a fresh key pair of keySize on whatever implementation the factory returns for
   /// "ecdh", and exports it with the private part included.
   /// </summary>
   public static  object GenerateEcdhPublicKey( int keySize) {
      AsymmetricAlgorithm algorithm = CreateAsymmetricAlgorithm( "ecdh");
      if( algorithm is EcdsaCngKey) {
         EcdsaCngKey cngKey = (EcdsaCngKey) algorithm;
         cngKey.SetCurve( keySize);
         return cngKey.BuildExportedKey( true);
      }
      EccAlgorithm ecc = (EccAlgorithm) algorithm;
      ecc.SetCurveSize( keySize);
      return ecc.ExportParameters( true);
   }
   public static byte[] ExportBigNumberTrimmed( BigNumber value) {
      return TrimLeadingZeroByte( value.ToByteArray());
   }
   /// <summary>
   /// Removes at most one leading zero byte: {0x00, 0x80, 0x01} becomes {0x80, 0x01}, and {0x00,
   /// 0x00, 0x01} keeps one zero. data must not be empty.
   /// </summary>
   public static byte[] TrimLeadingZeroByte( byte[] data) {
      if( data[0] == 0) {
         byte[] trimmed = new byte[data.Length - 1];
         Array.Copy( data, 1, trimmed, 0, trimmed.Length);
         data = trimmed;
      }
      return data;
   }
   public static byte[] ExportBigNumberPadded( BigNumber value) {
      return PadLeadingZeroByte( value.ToByteArray());
   }
   /// <summary>
   /// Prepends a zero byte when the first byte has its top bit set, so the value reads as positive:
   /// {0x80} becomes {0x00, 0x80}. data must not be empty.
   /// </summary>
   public static byte[] PadLeadingZeroByte( byte[] data) {
      if( data[0] > 127) {
         byte[] padded = new byte[data.Length + 1];
         Array.Copy( data, 0, padded, 1, data.Length);
         padded[0] = 0;
         data = padded;
      }
      return data;
   }
   public static  void NormalizeDsaParameters( ref DSAParameters parameters) {
      // Rounds the bit length of P plus one byte down to a multiple of 64. A 129-byte P with a
      // leading sign byte and a plain 128-byte P both give 1024 bits.
      int keyBits = (((parameters.P.Length * 8) + 8) / 64) * 64;
      parameters.Y = ResizeBytes( keyBits / 8, parameters.Y);
      parameters.G = ResizeBytes( keyBits / 8, parameters.G);
      parameters.P = ResizeBytes( keyBits / 8, parameters.P);
      int qBits;
      // The Q size follows the P size: 160 bits below 2048, 256 bits from 3072 up, and between
      // them 256 only when Q already has 31 to 33 bytes, else 224. X is sized like Q.
      if( keyBits < 2048) {
         qBits = 160;
      }
      else if( keyBits < 3072) {
         if( parameters.Q.Length <= 33 && parameters.Q.Length >= 31) {
            qBits = 256;
         }
         else {
            qBits = 224;
         }
      }
      else {
         qBits = 256;
      }
      parameters.Q = ResizeBytes( qBits / 8, parameters.Q);
      parameters.X = ResizeBytes( qBits / 8, parameters.X);
   }
   public static void NormalizeRsaParameters( ref RSAParameters parameters) {
      // A key without Modulus is left as it is. Modulus and D take the full key length and the CRT
      // values half of it, so a 2048-bit key gives 256 and 128 bytes. Null members stay null
      // through ResizeBytes.
      if( parameters.Modulus == null) {
         return;
      }
      int keyBits = CryptoProvider.GetRsaKeySizeBits( parameters);
      parameters.Modulus = ResizeBytes( keyBits / 8, parameters.Modulus);
      parameters.D = ResizeBytes( keyBits / 8, parameters.D);
      parameters.P = ResizeBytes( keyBits / 16, parameters.P);
      parameters.Q = ResizeBytes( keyBits / 16, parameters.Q);
      parameters.DQ = ResizeBytes( keyBits / 16, parameters.DQ);
      parameters.InverseQ = ResizeBytes( keyBits / 16, parameters.InverseQ);
      parameters.DP = ResizeBytes( keyBits / 16, parameters.DP);
   }
   /// <summary>
   /// Right-aligns data in length bytes. Shorter input gets leading zeros, longer input loses its
   /// leading bytes, and an equal length returns the same array: {1,2,3} to 4 gives {0,1,2,3};
   /// {0,1,2} to 2 gives {1,2}.
   /// </summary>
   public static  byte[] ResizeBytes( int length, byte[] data) {
      if( data == null) {
         return null;
      }
      int difference = length - data.Length;
      if( difference != 0) {
         byte[] result = new byte[data.Length + difference];
         if (difference > 0) {
            Array.Copy(data, 0, result, difference, data.Length);
         }
         else {
            Array.Copy(data, -difference, result, 0, result.Length);
         }
         return result;
      }
      return data;
   }
   public static  int GetMinKeySize( KeySizes sizes) {
      return sizes.MinSize;
   }
   public static  int GetMaxKeySize( KeySizes sizes) {
      return sizes.MaxSize;
   }
   public static  int GetKeySizeStep( KeySizes sizes) {
      return sizes.SkipSize;
   }
   /// <summary>
   /// A size matches a range when it lies between MinSize and MaxSize and is reached from MinSize
   /// in whole steps; a step of 0 allows only MinSize. For 128 to 256 by 64, 192 passes and 160
   /// fails; an empty array returns false.
   /// </summary>
   public static bool IsValidKeySize( KeySizes[] sizes, int keySize) {
      for( int i = 0; i < sizes.Length; i++) {
         KeySizes range = sizes[i];
         if( (keySize >= GetMinKeySize( range) && keySize <= GetMaxKeySize( range)) && (GetKeySizeStep( range) == 0 ? keySize == GetMinKeySize( range) : ((keySize -  GetMinKeySize( range)) % GetKeySizeStep( range)) == 0)) {
            return true;
         }
      }
      return false;
   }
   /// <summary>
   /// Always throws. The message uses the smallest MinSize and largest MaxSize over all ranges,
   /// with 0 standing for not yet set, and the first nonzero SkipSize found.
   /// </summary>
   public static void ThrowInvalidKeySize( KeySizes[] sizes) {
      int minSize = 0;
      int maxSize = 0;
      int step = 0;
      for( int i = 0; i < sizes.Length; i++) {
         KeySizes range = sizes[i];
         if( minSize == 0 || GetMinKeySize( range) < minSize) {
            minSize = GetMinKeySize( range);
         }
         if( maxSize == 0 || GetMaxKeySize( range) > maxSize) {
            maxSize = GetMaxKeySize( range);
         }
         if( step == 0) {
            step = GetKeySizeStep( range);
         }
      }
      throw new CryptographicException( "Invalid key size: must be a multiple of " + step.ToString() + " bits between " + minSize.ToString() + " and " + maxSize.ToString() + ".");
   }
   /// <summary>
   /// Streams input through a block transform and holds back the last chunk of each read, so the
   /// data's end always goes to TransformFinalBlock. Returns the number of bytes written to output.
   /// </summary>
   public static int CopyTransformedStream( ICryptoTransform transform, Stream input, Stream output) {
     int blockSize = GetInputBlockSize(transform);
     // One read covers up to 1000 input blocks; pending holds at most one block.
     byte[] buffer = new byte[blockSize * 1000];
     byte[] pending = new byte[blockSize];
     bool hasPending = false;
     int read;
     int offset = 0;
     int total = 0;
     int written = 0;
     int pendingLength = pending.Length;

     while ((read = input.Read(buffer, offset, buffer.Length - offset)) > 0)
     {
       int available = offset + read;
       offset = 0;
       if (hasPending)
       {
         // A short pending chunk from the previous read is first topped up to a whole block from
         // the start of the new data. If all the new data fits inside it, nothing is transformed
         // and the next read follows.
         if (pendingLength < blockSize)
         {
           int copied = System.Math.Min(available, blockSize - pendingLength);
           System.Array.Copy(buffer, 0, pending, pendingLength, copied);
           available -= copied;
           pendingLength += copied;
           if (available == 0)
             continue;
           offset = copied;
         }
         written = transform.TransformBlock(pending, 0, pendingLength, pending, 0);
         output.Write(pending, 0, written);
         total += written;
         hasPending = false;
       }

       // Holds back the partial tail, or a whole block when the data ends on a block boundary.
       // With a 16-byte block, 40 available bytes hold back 8 and transform 32; 32 bytes hold back
       // 16 and transform 16.
       pendingLength = available % blockSize;
       if (pendingLength == 0)
         pendingLength = System.Math.Min(available, pending.Length);

       // The tail is taken from the end of the unprocessed data, which starts at offset when the
       // top-up consumed bytes.
       System.Array.Copy(buffer, offset + available - pendingLength, pending, 0, pendingLength);
       available -= pendingLength;
       hasPending = true;
       // What remains is always a whole number of blocks; when everything was held back, nothing
       // is transformed or written.
       written = available > 0 ? transform.TransformBlock(buffer, offset, available, buffer, 0) : 0;
       output.Write(buffer, 0, written);
       total += written;
       // TransformBlock consumes all of its input, so the next read starts at the front of buffer.
       offset = 0;
     }

     // Runs only when something was read; an empty input writes nothing and returns 0.
     if (hasPending)
     {
       byte[] finalBlock = transform.TransformFinalBlock(pending, 0, pendingLength);
       output.Write(finalBlock, 0, finalBlock.Length);
       total += finalBlock.Length;
     }

     return total;
  }
  /// <summary>
  /// Searches [low, high] for a probable prime. When value mod step is not zero the search is
  /// skipped: that remainder is returned if it falls inside the range, otherwise null.
  /// </summary>
  private static BigNumber FindPrimeInRange( BigNumber low, BigNumber high, BigNumber value, BigNumber step) {
      BigNumber remainder = value.Remainder( step);
      BigNumber two = BigNumber.FromLong( 2L);
      if( !remainder.Equals( BigNumber.Zero)) {
         if( low.CompareTo( remainder) <= 0 && remainder.CompareTo( high) <= 0) {
            return remainder;
         }
         return null;
      }
      // An odd step is doubled, and an even value first moves up by one step, since (1 - value)
      // mod 2 is 1 only for even values; the search then repeats with these.
      if( step.TestBit( 0)) {
         return FindPrimeInRange( low, high, BigNumber.One.Subtract( value).Mod( two).Multiply( step).Add( value), step.Multiply( two));
      }
      // Moves low up to the first number not below it that is congruent to value modulo step: low
      // 10, value 23, step 4 gives 11. Past high there is nothing to search.
      low = value.Subtract( low).Mod( step).Add( low);
      if( low.CompareTo( high) == 1) {
         return null;
      }
      // Candidates from PrimeSieveEnumerator are tested in turn with IsProbablePrime(20); the
      // first that passes is returned, and null when they run out.
      PrimeSieveEnumerator candidates = new PrimeSieveEnumerator( low, high, step);
      low = candidates.NextCandidate();
      while( low != null) {
         if( low.IsProbablePrime( 20)) {
            return low;
         }
         low = candidates.NextCandidate();
      }
      return null;
  }
  /// <summary>
  /// Picks a random start in [low, high] and searches a window of step times the bit length of high
  /// from there, repeating until a window holds a result; a 512-bit high with step 2 gives windows
  /// 1024 wide. On the 16th attempt only, a full-range search runs. It returns null when it finds
  /// nothing, and returns its result when a second search starting from it comes back empty.
  /// Otherwise the random attempts continue.
  /// </summary>
  public static BigNumber ComputeModularSquareRoot( BigNumber low, BigNumber high, BigNumber value, BigNumber step, RandomSource random) {
      BigNumber result;
      int attempts = 0;
      do {
         if( (attempts = attempts + 1) == 16) {
            result = FindPrimeInRange( low, high, value, step);
            if( result != null) {
               if( FindPrimeInRange( result, high, value, step) == null) {
                  return result;
               }
            }
            else {
               return null;
            }
         }
         BigNumber range = high.Subtract( low);
         // Rejection sampling: a value with range's bit length is redrawn until it is no larger
         // than range, so after adding low the start lies in [low, high].
         do {
            result = new BigNumber( range.BitLength(), random);
         } while( result.CompareTo( range) > 0);
         result = result.Add( low);
         BigNumber upper = result.Add( step.Multiply( BigNumber.FromLong( high.BitLength())));
         // The window is capped at high.
         if( upper.CompareTo( high) > 0) {
            upper = high;
         }
         result = FindPrimeInRange( result, upper, value, step);
      } while( result == null);
      return result;
   }
   /// <summary>
   /// Reads a SEQUENCE (0x30) of two INTEGERs (0x02) into components.R and components.S. It returns
   /// false rather than throwing on malformed, truncated or null input. The sequence length may be
   /// short form or long form with up to 4 length bytes, while each INTEGER length must be one
   /// short-form byte. For 30 06 02 01 05 02 01 07 it sets R to {05} and S to {07}.
   /// </summary>
   public static bool TryParseDerSignature( byte[] der, SignatureComponents components) {
      int length = der == null ? 0 : der.Length;
      // Six bytes is the smallest well-formed input: 30 04 02 00 02 00, two empty integers.
      if( length < 6) {
         return false;
      }
      int index = 0;
      int count;
      int totalLength = 0;
      if( der[index++] != 48) {
         return false;
      }
      count = der[index++] & 0xff;
      if( (count & 0x80) > 0) {
         // -129 is ~0x80, so this clears the long-form flag and leaves the number of length bytes.
         count &= -129;
         if( count > 4) {
            return false;
         }
         for( int i = 0; i < count; i++) {
            if( index >= length) {
               return false;
            }
            totalLength = (totalLength << 8) | (der[index++] & 0xff);
         }
      }
      else {
         totalLength = count;
      }
      if( (index + totalLength) > length) {
         return false;
      }
      if( der[index++] != 2) {
         return false;
      }
      count = der[index++] & 0xff;
      if( (index + count) > length) {
         return false;
      }
      // R is stored before the S checks run, so a false result can still leave R changed.
      components.R = new byte[count];
      Array.Copy( der, index, components.R, 0, count);
      index += count;
      if( index >= length) {
         return false;
      }
      if( der[index++] != 2) {
         return false;
      }
      count = der[index++] & 0xff;
      if( (index + count) > length) {
         return false;
      }
      components.S = new byte[count];
      Array.Copy( der, index, components.S, 0, count);
      return true;
   }
   /// <summary>
   /// Makes a big-endian value a positive DER INTEGER body. A value of two or more bytes with the
   /// top bit set gets a zero prepended. Otherwise leading zeros are dropped while more than two
   /// bytes remain and the next byte has its top bit clear: {0x00,0x00,0x7F,0x01} becomes
   /// {0x7F,0x01}, while {0x00,0x80} is kept.
   /// </summary>
   public static byte[] NormalizeDerInteger( byte[] value) {
      byte[] result = value;
      int length = value.Length;
      if( length > 1 && (value[0] & 0xff) >= 0x80) {
         result = new byte[length + 1];
         Array.Copy( value, 0, result, 1, length);
         return result;
      }
      int skip = 0;
      while( length - skip > 2 && value[skip] == 0 && (value[skip + 1] & 0xff) < 0x80) {
         skip++;
      }
      if( skip > 0) {
         result = new byte[length - skip];
         Array.Copy( value, skip, result, 0, result.Length);
      }
      return result;
   }

  /// <summary>
  /// Builds SEQUENCE { INTEGER r, INTEGER s } from the normalized values. The content length counts
  /// both bodies plus a tag and a length byte for each; when its 0x80 bit is set, a 0x81 long-form
  /// byte is added. Two 33-byte integers give 70 content bytes and a 72-byte result; two 66-byte
  /// ones give 136, written as 30 81 88.
  /// </summary>
  public static byte[] EncodeDerSignature(byte[] r, byte[] s)
  {
    byte[] encoded;
    int contentLength, index = 0;

    r = NormalizeDerInteger(r);
    s = NormalizeDerInteger(s);

    contentLength = r.Length + s.Length + 4 /* (type + len) * 2 */;

    if ((contentLength & 0x80) > 0)
    {
      /* Factor in extended length */
      encoded = new byte[contentLength + 3 /* 3 extra bytes total */];
      encoded[index++] = (byte)0x30;
      encoded[index++] = (byte)0x81;
    }
    else
    {
      encoded = new byte[contentLength + 2 /* 2 extra bytes total */];
      encoded[index++] = (byte)0x30;
    }

    encoded[index++] = (byte)(contentLength & 0xff);
    encoded[index++] = (byte)0x02;
    encoded[index++] = (byte)(r.Length & 0xff);
    Array.Copy(r, 0, encoded, index, r.Length);
    index += r.Length;
    encoded[index++] = (byte)0x02;
    encoded[index++] = (byte)(s.Length & 0xff);
    Array.Copy(s, 0, encoded, index, s.Length);

    return encoded;
  }

  public static bool IsKnownCurveA(byte[] key)
  {
    // Checks the first eight bytes of key.
    return MatchesKnownCurvePatternA(key, 0);
  }
  /// <summary>
  /// Compares the eight bytes of key starting at offset with each of twelve fixed eight-byte rows
  /// and returns true on the first full match; key needs at least offset + 8 bytes.
  /// </summary>
  public static bool MatchesKnownCurvePatternA(byte[] key, int offset)
  {
    byte[][] patterns ={ 
         new byte[]{ 
       0x01, 0xFE,
       0x01, 0xFE,
       0x01, 0xFE,
       0x01, 0xFE },
         new byte[]{ 
       0xFE, 0x01,
       0xFE, 0x01,
       0xFE, 0x01,
       0xFE, 0x01 },
         new byte[]{ 
       0x1F, 0xE0,
       0x1F, 0xE0,
       0x0E, 0xF1,
       0x0E, 0xF1 },
         new byte[]{ 
       0xE0, 0x1F, 
       0xE0, 0x1F, 
       0xF1, 0x0E, 
       0xF1, 0x0E },
         new byte[]{ 
       0x01, 0xE0, 
       0x01, 0xE0, 
       0x01, 0xF1, 
       0x01, 0xF1 },
         new byte[]{ 
       0xE0, 0x01,
       0xE0, 0x01,
       0xF1, 0x01,
       0xF1, 0x01 },
         new byte[]{ 
       0x1F, 0xFE, 
       0x1F, 0xFE, 
       0x0E, 0xFE, 
       0x0E, 0xFE },
         new byte[]{ 
       0xFE, 0x1F,
       0xFE, 0x1F,
       0xFE, 0x0E,
       0xFE, 0x0E },
         new byte[]{ 
       0x01, 0x1F,
       0x01, 0x1F,
       0x01, 0x0E,
       0x01, 0x0E },
         new byte[]{ 
       0x1F, 0x01,
       0x1F, 0x01,
       0x0E, 0x01,
       0x0E, 0x01 },
         new byte[]{ 
       0xE0, 0xFE,
       0xE0, 0xFE,
       0xF1, 0xFE,
       0xF1, 0xFE },
         new byte[]{ 
       0xFE, 0xE0,
       0xFE, 0xE0,
       0xFE, 0xF1,
       0xFE, 0xF1 }
      };

    int row = 0, column = 0;
    for (; row < patterns.Length; row++)
    {
      column = 0;
      for (; column < 8; column++)
      {
        if (patterns[row][column] != key[column + offset])
          break;
      }
      // column reaches 8 only when the inner loop finished without a break, meaning all eight
      // bytes matched this row.
      if (column == 8) return true;
    }
    return false;
  }

  public static bool IsKnownCurveB(byte[] key)
  {
    return MatchesKnownCurvePatternB(key, 0);
  }
  /// <summary>
  /// Same matching as MatchesKnownCurvePatternA, against four other fixed rows; key again needs
  /// offset + 8 bytes.
  /// </summary>
  public static bool MatchesKnownCurvePatternB(byte[] key, int offset)
  {
    byte[][] patterns = {
          new byte[]{ 
            0x01, 
            0x01, 
            0x01, 
            0x01, 
            0x01, 
            0x01, 
            0x01, 
            0x01 },
          new byte[]{ 
            0xFE, 
            0xFE, 
            0xFE, 
            0xFE, 
            0xFE, 
            0xFE,
            0xFE,
            0xFE },
          new byte[]{ 
            0x1F, 
            0x1F, 
            0x1F, 
            0x1F, 
            0x0E, 
            0x0E, 
            0x0E, 
            0x0E },
          new byte[]{ 
            0xE0,
            0xE0, 
            0xE0,
            0xE0, 
            0xF1, 
            0xF1, 
            0xF1, 
            0xF1 }
        };

    int row = 0, column = 0;
    for (; row < patterns.Length; row++)
    {
      column = 0;
      for (; column < 8; column++)
      {
        if (patterns[row][column] != key[column + offset])
          break;
      }
      if (column == 8) return true;
    }
    return false;
  }

}
}

#endregion

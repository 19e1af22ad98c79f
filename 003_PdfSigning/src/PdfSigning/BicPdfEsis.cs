/*
 * Provides cryptographic building blocks for the signing code: textbook ElGamal over big integers,
 * a factory that picks and configures an AES, Triple DES or AES-GCM transform, a hash-based random
 * generator in the style of NIST SP 800-90A, an HMAC family, and the IDEA block cipher.
 * ElGamalCore keeps its prime, generator and key pair in fields that are generated lazily or
 * imported, and every encrypt or decrypt reads them. HashDrbgRandom seeds itself on first use,
 * then carries its V, C and reseed counter from call to call. HmacBase turns the key into padded
 * inner and outer blocks once, then streams data through the inner hash block by block. IDEA
 * encryption and decryption share one round function and differ only in the 52-entry subkey
 * schedule they are given.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Net.Mail;
using System.Net.Mime;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
namespace PdfSigning {
  /// <summary>
  /// Abstract ElGamal contract: decryption takes a pair of byte arrays, the two halves of a
  /// ciphertext, and encryption returns such a pair.
  /// </summary>
  abstract class ElGamalAlgorithm : AsymmetricAlgorithm {
    public abstract byte[] Decrypt(byte[][] data);
    public abstract byte[][] Encrypt(byte[] data);
    public abstract ElGamalKeyParameters ExportParameters(bool includePrivate);
    public abstract void ImportParameters(ElGamalKeyParameters parameters);
    public static AsymmetricAlgorithm CreateDefault() {
      return Create("ElGamal");
    }
    /// <summary>
    /// Matches the name with a case-sensitive Equals, so only the exact string "ElGamal" gives an
    /// ElGamalCore; any other name throws, and a null name throws a NullReferenceException.
    /// </summary>
    public static AsymmetricAlgorithm Create(string algorithm) {
      if (algorithm.Equals("ElGamal")) {
        return new ElGamalCore();
      }
      throw new CryptographicException("ElGamal implementation " + algorithm + " is not supported.");
    }
    public override void FromXmlString(string xml) {
    }
    public override string ToXmlString(bool includePrivate) {
      return "";
    }
  }
  /// <summary>
  /// All four big numbers stay null until keys are generated or imported; a null _generator is the
  /// marker for "no key yet" that ExportParameters, EncryptBlock and DecryptBlock check.
  /// </summary>
  class ElGamalCore : ElGamalAlgorithm {
    private BigNumber _prime;
    private BigNumber _generator;
    private BigNumber _publicKey;
    private BigNumber _privateKey;
    public ElGamalCore() {
      // Allowed key sizes run from 512 to 4096 bits in steps of 64; new keys are 1024 bits unless
      // the size is changed first.
      LegalKeySizesValue = new KeySizes[] { new KeySizes(512, 4096, 64) };
      KeySizeValue = 1024;
    }
    public override byte[] Decrypt(byte[][] data) {
      return DecryptBlock(data);
    }
    public override byte[][] Encrypt(byte[] data) {
      return EncryptBlock(data);
    }
    /// <summary>
    /// When no key exists yet it generates one with a full-length private exponent (KeySizeValue -
    /// 1 bits) before exporting; the private value goes into the result only when asked for.
    /// </summary>
    public override ElGamalKeyParameters ExportParameters(bool includePrivate) {
      if (_generator == null)
        GenerateKeys(true);
      var parameters = new ElGamalKeyParameters();
      parameters.Prime = CryptoHelper2.ExportTrimmedBytes(_prime);
      parameters.Generator = CryptoHelper2.ExportTrimmedBytes(_generator);
      parameters.PublicKey = CryptoHelper2.ExportTrimmedBytes(_publicKey);
      if (includePrivate)
        parameters.PrivateKey = CryptoHelper2.ExportTrimmedBytes(_privateKey);
      return parameters;
    }
    /// <summary>
    /// When no key exists and noGenerate is false, it generates keys with a short exponent taken
    /// from GetExponentBits. When noGenerate is true and no key exists, ExportParameters still
    /// generates a key, so noGenerate only chooses which kind of key gets generated.
    /// </summary>
    public ElGamalKeyParameters ExportKeyOrGenerate(bool includePrivate, bool noGenerate) {
      if (_generator == null && !noGenerate) {
        GenerateKeys(false);
      }
      return ExportParameters(includePrivate);
    }
    public override void ImportParameters(ElGamalKeyParameters parameters) {
      BigNumber prime = null;
      // Prime, generator and public key must all be present. The prime is also rejected when its
      // LowInt32() is 0. The private key may be missing, which leaves an instance that can encrypt
      // but not decrypt.
      if (parameters.Prime == null || (prime = new BigNumber(1, parameters.Prime)).LowInt32() == 0 || parameters.Generator == null || parameters.PublicKey == null) {
        throw new CryptographicException("Specified ElGamal parameters are invalid.");
      }
      // The key size follows the imported prime, so a 2048-bit prime sets KeySizeValue to 2048,
      // and the padding lengths in EncryptBlock and DecryptBlock are sized from it.
      KeySizeValue = prime.BitLength();
      _prime = prime;
      _generator = new BigNumber(1, parameters.Generator);
      if (parameters.PublicKey != null) {
        _publicKey = new BigNumber(1, parameters.PublicKey);
      }
      if (parameters.PrivateKey != null) {
        _privateKey = new BigNumber(1, parameters.PrivateKey);
      }
    }
    public override string KeyExchangeAlgorithm {
      get {
        return null;
      }
    }
    public override string SignatureAlgorithm {
      get {
        return "http://www.w3.org/2000/09/xmldsig#elgamal";
      }
    }
    ~ElGamalCore() {
      Dispose(false);
    }
    protected override void Dispose(bool disposing) {
    }
    /// <summary>
    /// Reverses EncryptBlock: recovers the padded message from the pair (a, b), checks the padding
    /// and returns only the bytes after the zero delimiter.
    /// </summary>
    private byte[] DecryptBlock(byte[][] data) {
      if (data == null) {
        throw new ArgumentNullException("rgb");
      }
      if (data.Length != 2) {
        throw new CryptographicException("Invlid ElGamal data.");
      }
      if (_generator == null) {
        throw new CryptographicException("ElGamal parameters not set.");
      }
      if (_privateKey == null) {
        throw new CryptographicException("Cannot decrypt without a private key.");
      }
      // Byte length of the prime, rounded up: a 1024-bit prime gives (1024 + 7) / 8 = 128.
      int length = (_prime.BitLength() + 7) / (1<<3);
      var first = new BigNumber(1, data[0]);
      var second = new BigNumber(1, data[1]);
      // Raising a to p - 1 - x gives a^-x mod p, because a^(p-1) is 1 for a prime p, so this
      // computes b * a^-x mod p without a separate modular inverse.
      byte[] plain = first.ModPow(_prime.Subtract(BigNumber.OneNumber).Subtract(_privateKey), _prime).Times(second).Mod(_prime).ToByteArrayUnsigned();
      if (plain.Length > length) {
        throw new CryptographicException("Invalid cipher text length.");
      }
      // The encoded block starts 0x00 0x02, and the unsigned conversion drops the leading zero, so
      // plain[0] is expected to be the 2 written by EncryptBlock.
      if (plain[0] > 2) {
        throw new CryptographicException("Invalid cipher text. The data may not have been encrypted with the public key corresponding to the specified private key data.");
      }
      int index = 1;
      // Looks for the first zero after the type byte, which is the delimiter between the random
      // nonzero padding and the message.
      while (index<plain.Length && plain[index] != 0) {
        ++index;
      }
      // A delimiter found before index 9 means fewer than 8 padding bytes. For example, a 117-byte
      // message in a 128-byte block has padding at indices 1 to 8 and the delimiter at 9, which is
      // the least that is accepted.
      if (index < 9) {
        throw new CryptographicException("Inadequate amount of padding in encrypted message.");
      }
      if (index == plain.Length) {
        throw new CryptographicException("No delimiter between padding and encrypted data found.");
      }
      var result = new byte[plain.Length - index - 1];
      Array.Copy (plain, index + 1, result, 0, result.Length);
      return result;
    }

    /// <summary>
    /// Pads the data into one block the size of the prime, then returns { g^k mod p, m * y^k mod p
    /// } for a random exponent k, where y is the public key.
    /// </summary>
    public byte[][] EncryptBlock(byte[] data) {
      if (data == null) {
        throw new ArgumentNullException("rgb");
      }
      if (_generator == null) {
        throw new CryptographicException("ElGamal parameters not set.");
      }
      var length = (_prime.BitLength() + 7) / (1<<3);
      // Leaves room for 3 framing bytes and at least 8 padding bytes: with a 128-byte prime,
      // messages of up to 117 bytes are accepted.
      if (data.Length > length - 8 - 3) {
        throw new CryptographicException("Message too long.");
      }
      // Layout: byte 0 stays 0, byte 1 is the type 2, bytes 2 through length - data.Length - 2 are
      // random, byte length - data.Length - 1 stays 0 as the delimiter, and the data fills the
      // tail.
      var padded = new byte[length];
      padded[1] = 2;
      CryptoHelper2.FillRandomBytesDefault(padded, 2, length - data.Length - 3);
      // Padding bytes must not be zero, or DecryptBlock would find a delimiter too early, so any
      // zero drawn is replaced by 1.
      for (int index = 1<<1; index < length - data.Length - 1; ++index) {
        if (padded[index] == 0)
          padded[index] = 1;
      }
      Array.Copy(data, 0, padded, length - data.Length, data.Length);
      var message = new BigNumber(1, padded);
      // The ephemeral exponent is drawn from KeySizeValue - 1 random units. If it exceeds p - 1,
      // one fresh value is drawn.
      var ephemeral = new BigNumber(1, CryptoHelper2.GenerateRandomBytes(KeySizeValue - 1));
      if (ephemeral.CompareTo(_prime.Subtract(BigNumber.OneNumber)) > 0) {
        ephemeral = new BigNumber(1, CryptoHelper2.GenerateRandomBytes(KeySizeValue - 1));
      }
      var result = new byte[2][];
      // The first half is g^k; the second hides the message under the shared value y^k.
      // DecryptBlock rebuilds that shared value from the first half and the private key.
      result[0] = _generator.ModPow(ephemeral, _prime).ToByteArrayUnsigned();
      var shared = _publicKey.ModPow(ephemeral, _prime);
      result[1] = message.Times(shared).Mod(_prime).ToByteArrayUnsigned();
      return result;
    }
    public void ClearKeys() {
      _prime = null;
      _generator = null;
      _publicKey = null;
      _privateKey = null;
    }
    /// <summary>
    /// Draws a random prime of KeySizeValue bits and a second number of exponentBits bits, both
    /// built with a certainty argument of 100. It then chooses the generator and private key and
    /// computes the public key as g^x mod p.
    /// </summary>
    private void GenerateKeys(bool fullExponent) {
      var random = new RandomSource();
      int exponentBits = KeySizeValue - 1;
      if (!fullExponent)
        exponentBits = GetExponentBits(KeySizeValue);
      var subgroup = new BigNumber(exponentBits, 100, random);
      _prime = new BigNumber(KeySizeValue, 100, random);
      // Keeps drawing half-size generator candidates until neither g raised to a fresh random
      // value nor g raised to the subgroup number has a LowInt32() of 1.
      for (_generator = new BigNumber(KeySizeValue / (1<<1), random); _generator.ModPow(new BigNumber(2, random), _prime).LowInt32() == 1 || _generator.ModPow(subgroup, _prime).LowInt32() == 1; _generator = new BigNumber(KeySizeValue / (1<<1), random)) {}
      // Redraws the private key until it is below p - 1.
      do {
        _privateKey = new BigNumber(KeySizeValue, random);
      }
      while (_privateKey.CompareTo (_prime.Subtract (BigNumber.OneNumber)) >= 0);
      _publicKey = _generator.ModPow(_privateKey, _prime);
    }
    /// <summary>
    /// Maps a key size in bits to a private-exponent length for short-exponent keys. For example,
    /// 1024 falls into the third bracket and gives 165 bits, and 2048 gives 225.
    /// </summary>
    private int GetExponentBits(int keySize) {
      if (keySize <= 8 << 6) {
        return 119;
      }
      if (keySize <= 768) {
        return 145;
      }
      if (keySize <= 1024) {
        return 165;
      }
      if (keySize <= 1280) {
        return 183;
      }
      if (keySize <= 1536) {
        return 198;
      }
      if (keySize <= 1792) {
        return 212;
      }
      if (keySize <= 2048) {
        return 225;
      }
      if (keySize <= 2304) {
        return 237;
      }
      if (keySize <= 2560) {
        return 249;
      }
      if (keySize <= 2816) {
        return 249;
      }
      if (keySize <= 3072) {
        return 259;
      }
      if (keySize <= 3328) {
        return 269;
      }
      if (keySize <= 3584) {
        return 279;
      }
      if (keySize <= 3840) {
        return 288;
      }
      if (keySize <= 4096) {
        return 296;
      }
      if (keySize <= 4352) {
        return 305;
      }
      if (keySize <= 4608) {
        return 313;
      }
      if (keySize <= 4864) {
        return 320;
      }
      if (keySize <= 5120) {
        return 328;
      }
      if (keySize <= 2560) {
        return 335;
      }
      // Sizes past the table grow linearly: an 8192-bit key gives 8192 / 8 + 200 = 1224 bits.
      return keySize / 8 + 200;
    }
  }
  /// <summary>
  /// Holds key values as the byte arrays ExportParameters produces and ImportParameters reads back
  /// with new BigNumber(1, ...); PrivateKey may be null.
  /// </summary>
  class ElGamalKeyParameters {
    public byte[] Prime;
    public byte[] Generator;
    public byte[] PublicKey;
    public byte[] PrivateKey;
  }
  /// <summary>
  /// Creates the symmetric algorithm named by the caller, applies the comma-separated name=value
  /// settings, key, IV, mode and padding, and stores an encryptor or decryptor in the inherited
  /// cryptoTransform field.
  /// </summary>
  class SymmetricCipherProvider : SymmetricCipherProvider2 {
    public override void Initialize(string algorithm, byte[] key, byte[] iv, bool decrypt, System.Security.Cryptography.CipherMode mode, System.Security.Cryptography.PaddingMode padding, string config) {
      symmetricAlgorithm = null;
      string algorithmName = algorithm.ToLower();
      if (algorithmName.Equals ("aes")) {
        // On Windows, CFB without an 8-bit feedback setting, CFB-8 without padding, mode values 6
        // or 7, and zero padding all go to CngAes; every other AES request, and all AES requests
        // on other platforms, use the platform Aes.Create().
        if (SecurityProviderBase.IsWindows()) {
          if ((System.Security.Cryptography.CipherMode.CFB==mode && !config.Contains("FeedbackSize=8")) ||
            (System.Security.Cryptography.CipherMode.CFB==mode && config.Contains("FeedbackSize=8") && System.Security.Cryptography.PaddingMode.None==padding) ||
              ((System.Security.Cryptography.CipherMode)6==mode || (System.Security.Cryptography.CipherMode)7==mode ||
                System.Security.Cryptography.PaddingMode.Zeros==padding)) {
            symmetricAlgorithm = new CngAes();
          } else {
            symmetricAlgorithm = System.Security.Cryptography.Aes.Create();
          }
        } else {
          symmetricAlgorithm = System.Security.Cryptography.Aes.Create();
        }
      } else if (algorithmName.Equals ("3des") || algorithmName.Equals ("tripledes")) {
        if (SecurityProviderBase.IsWindows()) {
          if ((System.Security.Cryptography.CipherMode.CFB==mode && !config.Contains("FeedbackSize=8")) ||
            (System.Security.Cryptography.CipherMode.CFB==mode && config.Contains("FeedbackSize=8") && System.Security.Cryptography.PaddingMode.None==padding) ||
            System.Security.Cryptography.PaddingMode.Zeros==padding) {
            symmetricAlgorithm = new TripleDesAlgorithm();
          } else {
            symmetricAlgorithm = System.Security.Cryptography.TripleDES.Create();
          }
        } else {
          symmetricAlgorithm = System.Security.Cryptography.TripleDES.Create();
        }
      } else if (algorithmName.Equals ("aes-gcm")) {
        // AES-GCM is only created on Windows; elsewhere symmetricAlgorithm stays null and the
        // check below throws "not supported".
        if (SecurityProviderBase.IsWindows()) {
          symmetricAlgorithm = new CngAesGcm();
        }
      }
      if (symmetricAlgorithm == null) {
        throw new CryptographicException("Could not create symmetric algorithm: \"" + algorithm + "\" not supported.");
      }
      long initialTweak = 0;
      int dataUnitLength = 0;
      // Settings are split on commas, then on "=". An entry that does not split into exactly two
      // parts is ignored, and so are unknown names. For example,
      // "FeedbackSize=8,AESXTSDataUnitLength=512" sets the feedback size and keeps 512 for the
      // transform.
      if (config.Length > 0) {
        foreach (string setting in StringUtil.Split (config, ",")) {
          string[] parts = StringUtil.Split (setting, "=");
          if (parts.Length == 2) {
            var name = new TextBuilder ();
            var value = new TextBuilder ();
            name.SetText (parts[0]);
            value.SetText (parts[1]);
            if (name.EqualsText ("AESXTSInitialTweak")) {
              initialTweak = value.LongValue ();
            } else if (name.EqualsText ("AESXTSDataUnitLength")) {
              dataUnitLength = value.ToInt ();
            } else if (name.EqualsText ("BlockSize")) {
              // Block and feedback sizes are applied before the key and IV, because the IV
              // assigned below has to match the block size in force.
              symmetricAlgorithm.BlockSize = value.ToInt ();
            } else if (name.EqualsText ("FeedbackSize")) {
              symmetricAlgorithm.FeedbackSize = value.ToInt ();
            }
          }
        }
      }

      // Extended algorithms take the key and IV through their own setters; the others use the
      // standard properties. An empty IV leaves the algorithm's own IV in place.
      if (symmetricAlgorithm is ExtendedSymmetricAlgorithm) {
        ((ExtendedSymmetricAlgorithm)symmetricAlgorithm).SetKey(key);
        if (iv.Length != 0) {
          ((ExtendedSymmetricAlgorithm)symmetricAlgorithm).SetIV(iv);
        }
      } else {
        symmetricAlgorithm.Key = key;
        if (iv.Length != 0) {
          symmetricAlgorithm.IV = iv;
        }
      }

      // CipherMode and PaddingMode have no defined member with value 0, so passing 0 keeps the
      // algorithm's default mode or padding.
      if (mode > 0)
        symmetricAlgorithm.Mode = mode;
      if (padding > 0)
        symmetricAlgorithm.Padding = padding;
            
      // The transform must be created only after the key, IV, mode and padding are set, since it
      // is built from the algorithm's state at this moment.
      decrypting = decrypt;
      if (decrypt) {
        cryptoTransform = symmetricAlgorithm.CreateDecryptor();
      } else {
        cryptoTransform = symmetricAlgorithm.CreateEncryptor();
      }

      // The XTS tweak and data-unit length apply only to CNG transforms, and only when the parsed
      // values are positive.
      if (cryptoTransform is CngTransform) {
        if (initialTweak > 0)
          ((CngTransform)cryptoTransform).SetTweak (initialTweak);
        if (dataUnitLength > 0)
          ((CngTransform)cryptoTransform).SetDataUnitLength (dataUnitLength);
      }

    }
  }
  /// <summary>
  /// A plain holder of per-operation cipher state. LastIndex starts at -1 and IsActive at true; the
  /// other arrays stay null until set.
  /// </summary>
  class CipherState3 {
    public byte[] KeyBytes;
    public byte[] Nonce;
    public byte[] Tag;
    public byte[] Digest;
    public UInt32 Counter;
    public int Rounds;
    public UInt64 BitLengthLow;
    public UInt64 BitLengthHigh;
    public UInt64[] StateWords;
    public UInt64[] SubkeyWords;
    public byte[] PaddingBytes;
    public UInt32[] RoundKeys;
    public int BlockIndex;
    public bool IsActive = true;
    public int LastIndex = -1;
  }
  /// <summary>
  /// A random number generator built from a hash. It seeds lazily from RandomSource, and every
  /// output request advances the internal V value and the reseed counter.
  /// </summary>
  class HashDrbgRandom : System.Security.Cryptography.RandomNumberGenerator {
    private static Byte[] ZeroByte = new byte[1];
    private static Byte[] OneByte = new byte[] {1};
    private RandomSource _entropySource;
    private HashAlgorithm _hash;
    private int _seedLength;
    private int _entropyLength;
    private byte[] _nonce;
    private byte[] _personalization;
    private bool _predictionResistance;
    private byte[] _v;
    private byte[] _c;
    private Int64 _reseedCounter;
    /// <summary>
    /// Defaults to SHA-256, a 440-bit (55-byte) seed length, 32 bytes of entropy per seeding, no
    /// nonce or personalization, and no prediction resistance.
    /// </summary>
    public HashDrbgRandom() : base() {
      _hash = CryptoHelper2.CreateHashAlgorithm("sha256");
      _seedLength = 440;
      _entropyLength = 32;
      _nonce = null;
      _personalization = null;
      _predictionResistance = false;
      _reseedCounter = 0;
    }
    public HashDrbgRandom (string hashName, byte[] nonce, byte[] personalization, int securityStrength, bool predictionResistance) : base () {
      string name = hashName.ToLower (CultureInfo.InvariantCulture);
      _hash = CryptoHelper2.CreateHashAlgorithm (name);
      _nonce = nonce;
      _personalization = personalization;
      // Converts the security strength from bits to bytes, rounding up: 256 gives 32 and 112 gives
      // 14.
      _entropyLength = (securityStrength + 7) / (1<<3);
      _predictionResistance = predictionResistance;
      _reseedCounter = 0;
      // Hashes up to 256 bits of output use a 440-bit seed length and the 384- and 512-bit hashes
      // use 888. Any other name throws, even after the hash object has already been created.
      if (name.Equals ("sha1") || name.Equals ("sha224") || name.Equals ("sha256") || name.Equals ("sha512/224") ||
          name.Equals("sha512/256")) {
        _seedLength = 440;
      } else if (name.Equals ("sha384") || name.Equals ("sha512")) {
        _seedLength = 888;
      } else {
        throw new CryptographicException ("Could not create Hash_DRBG: \"" + hashName + "\" not supported.");
      }
    }
    /// <summary>
    /// Zero bytes in the output are replaced with fresh non-zero bytes.
    /// </summary>
    public override void GetNonZeroBytes(Byte[] data) {
      GetBytes (data);
      byte[] one = new byte[1];
      // Each zero byte is redrawn one byte at a time, and every redraw is a full Generate call
      // that advances the state.
      for (int i = 0; i < data.Length; i++) {
        while (data[i] == 0) { GetBytes (one); data[i] = one[0]; }
      }
    }
    public override void GetBytes(Byte[] data) {
      Generate (data, null);
    }
    /// <summary>
    /// An empty output returns before the generator is instantiated. Any failure during seeding or
    /// generation surfaces as a PdfException that keeps only the original message.
    /// </summary>
    public void Generate (byte[] output, byte[] additionalInput) {
      if (output.Length == 0) {
        return;
      }
      try {
        // _entropySource doubles as the "instantiated" flag, so the first request with a non-empty
        // output seeds the state.
        if (_entropySource == null) {
          Instantiate ();
        }
        GenerateInternal (output, additionalInput);
      } catch (Exception ex)  {
        throw new PdfException (ex.Message);
      }
    }
    /// <summary>
    /// Initial seeding: V is derived from entropy || nonce || personalization.
    /// </summary>
    private void Instantiate () {
      _entropySource = new RandomSource ();
      byte[] entropy = GetEntropy ();
      Seed (entropy, _nonce, _personalization, null);
    }
    /// <summary>
    /// Reseeding mixes the current V with fresh entropy and any additional input, after the prefix
    /// byte 1, and then resets the counter through Seed.
    /// </summary>
    private void Reseed (byte[] additionalInput) {
      byte[] entropy = GetEntropy ();
      Seed (OneByte, _v, entropy, additionalInput);
    }
    private void GenerateInternal (byte[] output, byte[] additionalInput) {
      // One request is limited to 524288 bits, which is 65536 bytes.
      if (output.Length * (1 << 3) > 524288) {
        throw new CryptographicException ("Invalid data length");
      }
      // With prediction resistance every request reseeds; otherwise it reseeds only after the
      // counter passes 2^48.
      if (_reseedCounter > (1L << 48) || _predictionResistance) {
        Reseed (additionalInput);
      }
      byte[] prefix = new byte[1];
      if (additionalInput != null) {
        // Hash the additional data. See NIST SP 800-90a Section 10.3.
        prefix[0] = 2;
        _hash.Initialize ();
        _hash.TransformBlock (prefix, 0, 1, null, 0);
        _hash.TransformBlock (_v, 0, _v.Length, null, 0);
        _hash.TransformFinalBlock (additionalInput, 0, additionalInput.Length);
		CryptoHelper2.GetHashValue (_hash);
        // V is updated in place, so the output below is generated from V + Hash(0x02 || V ||
        // additionalInput).
        AddTo (_v, 
		      CryptoHelper2.GetHashValue (_hash));
      }
      // Output is produced from V before the state update, so no two requests share the V they
      // generate from.
      Hashgen (output);
      // The state update is V = V + Hash(0x03 || V) + C + counter, each sum taken modulo 2^(8 *
      // V.Length) by AddTo.
      prefix[0] = 3;
      _hash.Initialize ();
      _hash.TransformBlock (prefix, 0, 1, null, 0);
      _hash.TransformFinalBlock (_v, 0, _v.Length);
      // Only the low 32 bits of the reseed counter are added, as four big-endian bytes.
      byte[] counterBytes = new byte[] {
        (byte)(_reseedCounter >> 24),
        (byte)(_reseedCounter >> 16),
        (byte)(_reseedCounter >> 8),
        (byte)_reseedCounter
      };
      AddTo (_v, 
		    CryptoHelper2.GetHashValue (_hash));
      AddTo (_v, _c);
      AddTo (_v, counterBytes);
      _reseedCounter++;
    }
    /// <summary>
    /// V is derived from the concatenated inputs, and C from a zero byte followed by the new V, so
    /// C always depends on the latest V.
    /// </summary>
    private void Seed (byte[] entropy, byte[] nonce, byte[] personalization, byte[] additionalInput) {
      _v = HashDf (entropy, nonce, personalization, additionalInput);
      _c = HashDf (ZeroByte, _v, null, null);
      _reseedCounter = 1;
    }
    private byte[] GetEntropy () {
      byte[] entropy = new byte[_entropyLength];
      _entropySource.NextBytes (entropy);
      return entropy;
    }
    /// <summary>
    /// Hashes a working copy of V, then V + 1, V + 2 and so on, and concatenates the digests into
    /// the output. With SHA-256, 40 output bytes take 32 bytes from the first digest and 8 from the
    /// second.
    /// </summary>
    private void Hashgen (byte[] output) {
      int dataLength = output.Length;
      // 'Outlen'.
      int outLength = CryptoHelper2.GetHashSize (_hash) / (1 << 3);
      // ceil(dataLength / Outlen).
      int blockCount = (dataLength + outLength - 1) / outLength;
      // Works on a copy so that incrementing the data does not change V itself.
      byte[] data = new byte[_v.Length];
      Array.Copy (_v, 0, data, 0, _v.Length);
      _hash.Initialize ();
      for (int index = 0, offset = 0; index <= blockCount; ++index) {
        int length = outLength + offset > dataLength ? dataLength - offset : outLength;
        Array.Copy (_hash.ComputeHash (data), 0, 
					output, offset, 
		            length);
        offset += length;
        AddTo (data, OneByte);
      }
    }
    /// <summary>
    /// Hash-based derivation: concatenates Hash(counter || seedLength || inputs) for counter = 1,
    /// 2, ... and cuts the result to seedLength bits. Null inputs are skipped.
    /// </summary>
    private byte[] HashDf (byte[] input1, byte[] input2, byte[] input3, byte[] input4) {
      byte counter = 1;
      // 'Outlen'.
      int outLength = CryptoHelper2.GetHashSize (_hash) / (1 << 3);
      // ceil(seedLength / Outlen).
      int iterations = (_seedLength / (1 << 3) + outLength - 1) / outLength;
      int offset = 0;
      var header = new byte[5];
      // For SHA-256 and a 440-bit seed length, the result is 55 bytes built from two digests: 32
      // bytes, then the first 23 of the second.
      var result = new byte[_seedLength / (1 << 3)];
      for (int index = 1; index <= iterations; ++index) {
        // Each block hashes a one-byte counter and then the seed length in bits as a big-endian
        // 32-bit number, ahead of the inputs.
        header[0] = counter;
        header[1] = (byte)(_seedLength >> 24);
        header[2] = (byte)(_seedLength >> 16);
        header[3] = (byte)(_seedLength >> 8);
        header[4] = (byte)_seedLength;
        _hash.Initialize ();
			_hash.TransformBlock(header, 0, 5, null, 0);
			if (input1 != null) {
				_hash.TransformBlock(input1, 0, input1.Length, null, 0);
			}
			if (input2 != null) {
				_hash.TransformBlock(input2, 0, input2.Length, null, 0);
			}
			if (input3 != null) {
				_hash.TransformBlock(input3, 0, input3.Length, null, 0);
			}
			if (input4 != null) {
				_hash.TransformBlock(input4, 0, input4.Length, null, 0);
			}
			
			int length = outLength + offset > result.Length ? result.Length - offset : outLength;
            // A final block with a count of 0 adds no data; it only finishes the hash so that its
            // value can be read.
            _hash.TransformFinalBlock (SecurityProviderBase.EmptyBytes, 0, 0);
            Array.Copy (
			     CryptoHelper2.GetHashValue (_hash), 0, 
				 result, offset, 
				 length);
            offset += length;
            counter++;
      }
      return result;
    }
    /// <summary>
    /// Adds addend to target in place as big-endian unsigned numbers, aligned at their last bytes,
    /// and drops the final carry. The addend must not be longer than the target. Example: {0, 255}
    /// + {1} gives {1, 0}.
    /// </summary>
    private void AddTo (byte[] target, byte[] addend) {
      int carry = 0;
      for (int index = 1; index <= addend.Length; ++index) {
        int sum = (target[target.Length - index] & 255) + (addend[addend.Length - index] & 255) + carry;
        carry = sum > 255 ? 1 : 0;
        target[target.Length - index] = (byte)sum;
      }
      // Carries on into the target bytes the addend does not cover.
      for (int index = addend.Length + 1; index <= target.Length; ++index) {
        int sum = (target[target.Length - index] & 255) + carry;
        carry = sum > 255 ? 1 : 0;
        target[target.Length - index] = (byte)sum;
      }
    }
  }
  /// <summary>
  /// HMAC built on any supported hash: H((K ^ opad) || H((K ^ ipad) || message)), with the key
  /// padded or hashed to the hash's block size.
  /// </summary>
  abstract class HmacBase : KeyedHashAlgorithm {
    /// <summary>
    /// 54 and 92 are the standard HMAC inner and outer pad bytes, XORed into every byte of the
    /// block-sized key.
    /// </summary>
    private const int InnerPad = 54;
    private const int OuterPad = 92;
    private bool _hashing;
    private HashAlgorithm _innerHash;
    private HashAlgorithm _outerHash;
    private string _hashName;
    private byte[] _innerPadKey;
    private byte[] _outerPadKey;
    private byte[] _buffer;
    private int _bufferLength;
    public static HashAlgorithm CreateDefaultHmac() {
      return Create ("HMACSHA1");
    }
    /// <summary>
    /// Each name is matched with StringUtil._H5A. A name that matches none of the listed names
    /// throws, and BLAKE2S is not among them even though SetBlockSize accepts it.
    /// </summary>
    public static HashAlgorithm Create(string algorithm) {
      if (StringUtil._H5A (algorithm, "HMACSHA1")) {
        return new HmacSha1();
      } else if (StringUtil._H5A (algorithm, "HMACMD5")) {
        return new HmacMd5();
      } else if (StringUtil._H5A (algorithm, "HMACSHA224")) {
        return new HmacSha224();
      } else if (StringUtil._H5A (algorithm, "HMACSHA256")) {
        return new HmacSha256();
      } else if (StringUtil._H5A (algorithm, "HMACSHA384")) {
        return new HmacSha384();
      } else if (StringUtil._H5A (algorithm, "HMACSHA512")) {
        return new HmacSha512();
      } else if (StringUtil._H5A (algorithm, "HMACRIPEMD160")) {
        return new HmacRipemd160();
      } else {
        throw new CryptographicException ("Keyed hash algorithm " + algorithm + " is not supported.");
      }
    }
    protected HmacBase (string hashName) : this (hashName, null) {}
    int _blockSize = 64;
    /// <summary>
    /// The order matters: SetBlockSize allocates the pad arrays, and SetHashAlgorithm creates the
    /// inner hash that ApplyKey uses to shorten long keys.
    /// </summary>
    protected HmacBase (string hashName, byte[] key) {
      SetBlockSize (hashName);
      SetHashAlgorithm (hashName);
      ApplyKey (key);
    }
    /// <summary>
    /// Sets the hash's input block size: 128 bytes for SHA-384 and SHA-512 and 64 for the others.
    /// It allocates fresh, zeroed pad arrays of that size.
    /// </summary>
    public void SetBlockSize (string hashName) {
      if (StringUtil._H5A (hashName, "SHA1")) {
        _blockSize = 64;
      } else if (StringUtil._H5A (hashName, "SHA224")) {
        _blockSize = 64;
      } else if (StringUtil._H5A (hashName, "SHA256")) {
        _blockSize = 64;
      } else if (StringUtil._H5A (hashName, "SHA384")) {
        _blockSize = 128;
      } else if (StringUtil._H5A (hashName, "SHA512")) {
        _blockSize = 128;
      } else if (StringUtil._H5A (hashName, "MD5")) {
        _blockSize = 64;
      } else if (StringUtil._H5A (hashName, "RIPEMD160")) {
        _blockSize = 64;
      } else if (StringUtil._H5A (hashName, "BLAKE2S")) {
        _blockSize = 64;
      } else {
        throw new CryptographicException ("Keyed hash algorithm " + hashName + " is not supported.");
      }
      _innerPadKey = new byte[_blockSize];
      _outerPadKey = new byte[_blockSize];
    }
    public string GetHashName () {
      return _hashName;
    }
    /// <summary>
    /// Creates separate inner and outer hash objects and sizes HashValue from the hash's output
    /// size in bits: 256 bits gives a 32-byte result.
    /// </summary>
    public void SetHashAlgorithm(string hashName){
  		_hashName = hashName;
  		_innerHash = CreateHash (_hashName);
  		_outerHash = CreateHash (_hashName);
  		_hashing = false;
  		HashSizeValue = CryptoHelper2.GetHashSize (_outerHash);
  		HashValue = new byte[HashSizeValue / (1 << 3)];
    }
    protected virtual HashAlgorithm CreateHash(string hashName){
  		return CryptoHelper2.CreateHashAlgorithm (hashName);
    }
    public override byte[] Key {
      get {
        return base.Key;
      }
      set {
        ApplyKey (value);
      }
    }
    /// <summary>
    /// Throws once HashCore has started a message; Initialize clears that state. A null key is
    /// treated as empty.
    /// </summary>
    public void ApplyKey (byte[] key) {
      if (_hashing) {
        throw new CryptographicException ("Cannot set key once hashing has begun.");
      }
      if (key == null) {
        KeyValue= new byte[0];
      } else if (key.Length > _blockSize) {
        KeyValue = _innerHash.ComputeHash (key);
      } else {
        KeyValue = (byte[])key.Clone ();
      }
      // The pads are zeroed first so that a shorter new key leaves no bytes from an earlier,
      // longer key.
      for (int index = 0; index < _blockSize; ++index) {
        _innerPadKey[index] = _outerPadKey[index] = 0;
      }
      Array.Copy (KeyValue, 0, _innerPadKey, 0, KeyValue.Length);
      Array.Copy (KeyValue, 0, _outerPadKey, 0, KeyValue.Length);
      for (int index = 0; index < _blockSize; ++index) {
        _innerPadKey[index] ^= InnerPad;
        _outerPadKey[index] ^= OuterPad;
      }
    }
    /// <summary>
    /// Changing the hash rebuilds the block size, the hash objects and the pads, and re-applies the
    /// current key under the new hash.
    /// </summary>
    public string HashName {
      get {
        return GetHashName ();
      }
      set {
        SetBlockSize (value);
        SetHashAlgorithm (value);
        ApplyKey (KeyValue);
      }
    }
    protected override void Dispose (bool disposing) {
      base.Dispose (disposing);
    }
    /// <summary>
    /// Resets both hashes and drops any buffered bytes, so the next HashCore starts a new message
    /// with the inner pad.
    /// </summary>
    public override void Initialize () {
      _hashing = false;
      _bufferLength = 0;
      _innerHash.Initialize ();
      _outerHash.Initialize ();
    }
    /// <summary>
    /// The first call of a message feeds the inner pad block into the inner hash. Data is then
    /// collected into a block-sized buffer, and each full buffer is passed on.
    /// </summary>
    protected override void HashCore (byte[] data, int offset, int count) {
      if (!_hashing) {
        _innerHash.Initialize ();
        _innerHash.TransformBlock (_innerPadKey, 0, _blockSize, _innerPadKey, 0);
        _buffer = new byte[_blockSize];
        _hashing = true;
      }

      int processed = 0;
      while (processed < count) {
        int chunk = Math.Min (_buffer.Length - _bufferLength, count - processed);
        Array.Copy (data, offset + processed, _buffer, _bufferLength, chunk);
        _bufferLength += chunk; processed += chunk;
        if (_bufferLength == _buffer.Length) {
          _innerHash.TransformBlock (_buffer, 0, _buffer.Length, _buffer, 0);
          _bufferLength = 0;
        }
      }
    }
    /// <summary>
    /// Finishes the inner hash with the partial buffer, then hashes the outer pad block followed by
    /// the inner digest. The result is copied into HashValue.
    /// </summary>
    protected override byte[] HashFinal(){
      _innerHash.TransformFinalBlock (_buffer, 0, _bufferLength);
      _bufferLength = 0;

      byte[] innerResult = CryptoHelper2.GetHashValue (_innerHash);

      _outerHash.Initialize ();
      _outerHash.TransformBlock (_outerPadKey, 0, _blockSize, _outerPadKey, 0);
      _outerHash.TransformFinalBlock (innerResult, 0, innerResult.Length);
      Array.Copy (CryptoHelper2.GetHashValue (_outerHash), 0, HashValue, 0, HashSizeValue / (1 << 3));

      return HashValue;
    }
  }
  class HmacBlake2s : HmacBase {
    public HmacBlake2s () : this (null) {}
    public HmacBlake2s (byte[] key) : base ("BLAKE2S", key) {}
  }
  class HmacMd5 : HmacBase {
    public HmacMd5 () : this (null) {}
    public HmacMd5 (byte[] key) : base ("MD5", key) {}
  }
  class HmacRipemd160 : HmacBase {
    public HmacRipemd160 () : this (null) {}
    public HmacRipemd160 (byte[] key) : base ("RIPEMD160", key) {}
  }
  class HmacSha1 : HmacBase {
    public HmacSha1 () : this (null) {}
    public HmacSha1 (byte[] key) : base ("SHA1", key) {}
  }
  class HmacSha224 : HmacBase {
    public HmacSha224 () : this (null) {}
    public HmacSha224 (byte[] key) : base ("SHA224", key) {}
  }
  class HmacSha256 : HmacBase {
    public HmacSha256 () : this (null) {}
    public HmacSha256 (byte[] key) : base ("SHA256", key) {}
  }
  class HmacSha384 : HmacBase {
    public HmacSha384 () : this (null) {}
    public HmacSha384 (byte[] key) : base ("SHA384", key) {}
  }
  class HmacSha512 : HmacBase {
    public HmacSha512 () : this (null) {}
    public HmacSha512 (byte[] key) : base ("SHA512", key) {}
  }
  /// <summary>
  /// IDEA with a fixed 128-bit key and 64-bit block. The defaults are CBC with no padding.
  /// </summary>
  class IdeaCipher : ExtendedSymmetricAlgorithm {
    public IdeaCipher () {
      LegalKeySizesValue = new KeySizes[] { new KeySizes(16<<3, 16<<3, 0) };
      LegalBlockSizesValue = new KeySizes[] { new KeySizes(8<<3, 8<<3, 0) };

      BlockSizeValue = 8<<3;
      FeedbackSizeValue = 8<<3;
      KeySizeValue = 16<<3;
      ModeValue = System.Security.Cryptography.CipherMode.CBC;
      PaddingValue = System.Security.Cryptography.PaddingMode.None;
    }
    public override System.Security.Cryptography.ICryptoTransform CreateEncryptor(byte[] key, byte[] iv){
      // IdeaDecryptor is the encrypting transform (its base is EncryptionTransform).
      return new IdeaDecryptor(key, iv, ModeValue, PaddingValue, FeedbackSizeValue);
    }
    /// <summary>
    /// Decryption uses IdeaEncryptor, which derives from DecryptionTransform despite its name.
    /// </summary>
    public override System.Security.Cryptography.ICryptoTransform CreateDecryptor(byte[] key, byte[] iv){
      return new IdeaEncryptor(key, iv, ModeValue, PaddingValue, FeedbackSizeValue);
    }
    public override void GenerateKey(){
      SetKey (CryptoHelper2.GenerateRandomBytes (KeySizeValue / (1 << 3)));
    }
    public override void GenerateIV(){
      SetIV (CryptoHelper2.GenerateRandomBytes (BlockSizeValue / (1 << 3)));
    }
    public override void SetKey(byte[] key){
      base.SetKey (key);
    }
  }
  /// <summary>
  /// Runs the IDEA round function with the forward key schedule for EncryptionTransform; the base
  /// is given block arguments of 8.
  /// </summary>
  class IdeaDecryptor: EncryptionTransform {
    private ushort[] _subkeys = new ushort[52];
    
    internal IdeaDecryptor(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize)
				: base (iv, 1<<3, 1<<3, mode, padding, feedbackSize) {
      IdeaCore.ExpandKey (key, _subkeys);
      canReuseTransform = true;
      canTransformMultipleBlocks = true;
    }
    protected override void EncryptBlock(){
		IdeaCore.ProcessBlock (workingBlock, _subkeys);
    }
  }
  /// <summary>
  /// Decrypting transform. In CBC and ECB it needs the inverted schedule; OFB and CFB only ever run
  /// the cipher forward, so they use the forward schedule.
  /// </summary>
  class IdeaEncryptor : DecryptionTransform {
    private ushort[] _subkeys = new ushort[52];
    
    internal IdeaEncryptor(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize)
				: base (iv, 1<<3, 1<<3, mode, padding, feedbackSize) {
      // Reads the mode field set by the base constructor, which has already run at this point.
      if (this.mode == CipherMode.OFB || this.mode == CipherMode.CFB)
        IdeaCore.ExpandKey (key, _subkeys);
      else
        IdeaCore.InvertKey (key, _subkeys);
      canReuseTransform = true;
      canTransformMultipleBlocks = true;
    }
    protected override void DecryptBlock(){
      IdeaCore.ProcessBlock (workingBlock, _subkeys);
    }
  }
  class IdeaCore : IdeaCipher {
    /// <summary>
    /// Reads two bytes as a big-endian 16-bit value.
    /// </summary>
    private static ushort ReadUInt16(byte[] data, int offset){
      return (ushort)(((ushort)(data[offset] << (1<<3)) & (255<<(1<<3))) | (data[offset + 1] & 255));
    }
    private static void WriteUInt16(ushort value, byte[] block, int offset){
      block[offset] = (byte)(value >> 8);
      block[offset + 1] = (byte)value;
    }
    /// <summary>
    /// The first 8 subkeys are the key's eight big-endian 16-bit words. Each later one joins two
    /// earlier subkeys, shifting one left by 9 and the other right by 7, so every 8 subkeys are the
    /// key rotated left by 25 bits.
    /// </summary>
    internal static void ExpandKey(byte[] key, ushort[] subkeys){
      for (int index = 0; index < subkeys.Length; index++) {
        if (index < key.Length / (1 << 1)) {
          subkeys[index]  = ReadUInt16 (key, index * (1 << 1));
        } else {
          // For index 8 this takes subkeys 1 and 2, giving (k1 << 9 | k2 >> 7); for index 15 it
          // takes subkeys 0 and 1.
          uint high = subkeys[(index + 1) % 8 != 0 ? index - 7 : index - 15] & 65535u;
          uint low = subkeys[(index + 2) % 8 < 2 ? index - 14 : index - 6] & 65535u;
          subkeys[index] = (ushort)((high << (1<<3 | 1) | low >> 7) & 65535u);
        }
      }
    }
    /// <summary>
    /// Builds the decryption schedule by reading the forward subkeys in order and writing them from
    /// the end. Multiply keys become inverses modulo 65537, add keys become negations modulo 65536,
    /// and the two mixing keys of each round are copied as they are.
    /// </summary>
    internal static void InvertKey(byte[] key, ushort[] inverted){
      var subkeys = new ushort[52];
      ExpandKey (key, subkeys);

      int position = 0;
      inverted [48] = MultiplicativeInverse (subkeys [position++]);
      inverted[49] = (ushort)(-subkeys[position++]&65535);
      inverted[50] = (ushort)(-subkeys[position++]&65535);
      inverted[51] = MultiplicativeInverse(subkeys[position++]);
      // The middle add keys are swapped for the inner rounds but not for the last group at index
      // 0, which matches the unswapped output step of ProcessBlock.
      for (int index = 42; index >= 0; index -= 6) {
        inverted[index + 4] = subkeys[position++];
        inverted[index + 5] = subkeys[position++];
        inverted[index] = MultiplicativeInverse(subkeys[position++]);
        if (index > 0) {
          inverted[index + 2] = (ushort)(-subkeys[position++]&65535);
          inverted[index + 1] = (ushort)(-subkeys[position++]&65535);
        } else {
          inverted[1] = (ushort)(-subkeys[position++]&65535);
          inverted[2] = (ushort)(-subkeys[position++]&65535);
        }
        inverted[index + 3] = MultiplicativeInverse(subkeys[position++]);
      }
    }
    /// <summary>
    /// Transforms one 8-byte block in place: 8 rounds of 6 subkeys each, then an output step with 4
    /// more, 52 subkeys in all.
    /// </summary>
    internal static void ProcessBlock(byte[] block, ushort[] subkeys){
      ushort x1 = ReadUInt16 (block, 0);
      ushort x2 = ReadUInt16 (block, 2);
      ushort x3 = ReadUInt16 (block, 4);
      ushort x4 = ReadUInt16 (block, 6);

      int position = 0;
      for (int round = 1<<3; round > 0; round--) {
        ushort t0, t1;
        x1 = Multiply (x1, subkeys [position++]);
        x2 = (ushort) (x2 + subkeys [position++] & 65535);
        x3 = (ushort) (x3 + subkeys [position++] & 65535);
        x4 = Multiply(x4, subkeys [position++]);
        t1 = (ushort)(x1 ^ x3);
        t1 = Multiply (t1, subkeys [position++]);
        t0 = (ushort)(t1 + ( x2 ^ x4 ) & 65535);
        t0 = Multiply (t0, subkeys [position++]);
        t1 = (ushort)(t0 + t1 & 65535);
        x1 ^= t0;
        x4 ^= t1;
        t1 ^= x2;
        x2 = (ushort)(x3 ^ t0);
        x3 = t1;
      }
      // The output step undoes the last round's swap of the two middle words by writing x3 before
      // x2.
      x1 = Multiply (x1, subkeys [position++]);
      WriteUInt16 (x1, block, 0);
      WriteUInt16 ((ushort) (x3 + subkeys [position++] & 65535), block, 2);
      WriteUInt16 ((ushort) (x2 + subkeys [position++] & 65535), block, 4);
      x4 = Multiply(x4,subkeys[position]);
      WriteUInt16 (x4, block, 6);
    }
    /// <summary>
    /// Multiplies modulo 65537, where 0 stands for 65536. Example: Multiply(0, 2) computes 131072,
    /// whose low half is 0 and high half is 2, giving 0 - 2 + 1 = 65535, which equals 65536 * 2 mod
    /// 65537.
    /// </summary>
    private static ushort Multiply(ushort x, ushort y){
      x = (ushort)((x & 65535) - 1 & 65535);
      ushort yMinusOne = (ushort)((y & 65535) - 1 & 65535);
      // Equals (x' + 1)(y' + 1), the true product with 0 mapped to 65536. For 0 * 0 the int wraps
      // to 0, and the code below then yields 1, which is correct.
      int product = (x & 65535) * (yMinusOne & 65535) + (x & 65535) + (yMinusOne & 65535) + 1;
      x = (ushort)(product & 65535);
      yMinusOne = (ushort)(product >>> 16 & 65535);
      // Reduces the product as low half minus high half, adding 1 when the low half is not larger.
      // This works because 65536 ≡ -1 mod 65537.
      int difference = (x & 65535) - (yMinusOne & 65535);

      int borrow;
      if ((x & 65535) > (yMinusOne & 65535)) {
        borrow = 0;
      } else {
        borrow = 1;
      }
      x = (ushort)(difference + borrow & 65535);
      return x;
    }
    /// <summary>
    /// Extended Euclid against 65537. The inputs 0 and 1 are their own inverses, since 0 stands for
    /// 65536, which is -1 mod 65537. Example: for 2, the first step gives quotient 32768 and
    /// current -32768, and adding 65537 returns 32769; 2 * 32769 = 65538 ≡ 1.
    /// </summary>
    private static ushort MultiplicativeInverse(ushort value){
      int modulus = 65537;
      int divisor = value & 65535;
      int previous = 0;
      int current = 1;
      if (divisor <= 1) {
        return value;
      }
      for (; ; ) {
        int remainder = modulus % divisor;
        int quotient = modulus / divisor;
        if (remainder == 0) {
          if (current < 0) {
            current += 65537;
          }
          return (ushort)(current & 65535);
        }
        modulus = divisor;
        divisor = remainder;
        int temp = current;
        current = previous - quotient * current;
        previous = temp;
      }
    }
  }
}

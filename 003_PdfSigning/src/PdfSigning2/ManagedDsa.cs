/*
 * A DSA implementation built on big-integer arithmetic that generates or imports domain parameters
 * and a key pair, signs hashes, and verifies signatures in either raw r‖s or DER form. Parameters
 * are created lazily: the first export with no parameters set runs a generator, while signing and
 * verification require parameters to already exist through import or export. The private fields p,
 * q, g, x and y are shared by every operation, and the selected signature format affects only
 * output, since verification detects DER input by itself. Convenience methods hash data with the
 * instance's hash object and then call the signing or verification core.
 */
using System;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Diagnostics.Contracts;
using PdfSigning2;
namespace PdfSigning2 {
  internal class ManagedDsa : DSA {
    
#region Properties
    public override string KeyExchangeAlgorithm => null;
    
    public override string SignatureAlgorithm => "http://www.w3.org/2000/09/xmldsig#dsa-sha1";
    
#endregion
    
    
    
    public 
    ManagedDsa() : base() {
      // Allowed key sizes run from 512 to 4096 bits in steps of 64, and the default is 1024. The
      // generators read the size from KeySizeValue.
      LegalKeySizesValue = new KeySizes[] { new KeySizes(minSize:512, maxSize:4096, skipSize:64) };
      KeySizeValue = 1024;
    }
    
    #region Constants and Fields
    /// <summary>
    /// The values of these two constants match the format numbers tested in CreateSignature, where
    /// 0 means r and s concatenated and 1 means DER.
    /// </summary>
    public const int ConcatenatedFormat = 0;
    
    public const int DerFormat = 1;
    
    private const int QBits = 160;
    
    /// <summary>
    /// Holds the number of p candidates the FIPS 186 search tried for the accepted seed. It keeps
    /// that value until Reset clears it.
    /// </summary>
    private int _counter;
    
    private BigNumber _p;
    
    private BigNumber _q;
    
    private BigNumber _g;
    
    private BigNumber _y;
    
    private BigNumber _x;
    
    private BigNumber _seed;
    
    /// <summary>
    /// Starts at 0, so signatures use the concatenated format until SetSignatureFormat changes it.
    /// </summary>
    private int _signatureFormat;
    
    private static BigNumber _two = BigNumber.ValueOf(2);
    
    /// <summary>
    /// The FIPS 186 search reduces seed arithmetic modulo this value so that seed + k stays within
    /// 160 bits.
    /// </summary>
    private static BigNumber _twoPow160 = _two.Pow(160);
    
    private HashAlgorithm _hash = new Sha1Hash();
    #endregion
    
    #region Methods
    
    
    public void 
    SetSignatureFormat(
        int 
        format) {
      _signatureFormat = format;
    }
    
    public int 
    GetSignatureFormat() {
      return _signatureFormat;
    }
    
    public override byte[] 
    CreateSignature(
        byte[] 
        rgbHash) {
      if (rgbHash == null) {
        throw new ArgumentNullException("rgbHash");
      }
      if (_g == null) {
        throw new CryptographicException("DSA parameters not set.");
      }
      if (_x == null) {
        throw new CryptographicException("Cannot sign without a private key.");
      }
      // Each of r and s must fill exactly this many bytes, which is 20 for a 160-bit q.
      int 
      length = _q.BitLength() / 8;
      // The loop retries with a fresh nonce k until k is in [1, q) and both trimmed r and s have
      // exactly the full length. Short values are discarded rather than padded, so fixed-width
      // halves let verification split a concatenated signature in the middle.
      for (; ; ) {
        byte[] 
        randomBytes = CryptoHelpers.GenerateRandomBytes(length);
        BigNumber 
        k = new BigNumber(1, randomBytes);
        if (!k.Equals(BigNumber.Zero) && 
          k.CompareTo(_q) < 0) {
          BigNumber 
          m = TruncateHash(rgbHash);
          BigNumber 
          r = _g.ModPow(k, _p).Mod(_q);
          BigNumber 
          kInverse = k.ModInverse(_q);
          // Computes s = k⁻¹(m + x·r) mod q, the standard DSA signing equation.
          BigNumber 
          sum = m.Add(_x.Multiply(r));
          BigNumber 
          s = kInverse.Multiply(sum).Mod(_q);
          byte[] 
          rBytes = CryptoHelpers.ExportBigNumberTrimmed(r);
          byte[] 
          sBytes = CryptoHelpers.ExportBigNumberTrimmed(s);
          if (rBytes.Length == length  && 
            sBytes.Length == length) {
            byte[] 
            signature = null;
            if (_signatureFormat == 0) {
              signature = new byte[rBytes.Length + sBytes.Length];
              Array.Copy(rBytes, 0, signature, 0, rBytes.Length);
              Array.Copy(sBytes, 0, signature, rBytes.Length, sBytes.Length);
            }
            else if (_signatureFormat == 1) {
              signature = CryptoHelpers.EncodeDerSignature(rBytes, sBytes);
            }
            else {
              // An unknown format is detected only after a valid r and s have been computed, and
              // it throws instead of looping again.
              throw new CryptographicException("Unknown signature format");
            }
            return signature;
          }
        }
      }
    }
    
    private BigNumber 
    TruncateHash(
        byte[] 
        rgbHash) {
      BigNumber 
      m = new BigNumber(1, rgbHash);
      // Keeps only the leftmost q-bit-length bits of the hash. For example, a 32-byte SHA-256 hash
      // with a 160-bit q gives excess = 256 − 160 = 96, so the hash is shifted right by 96 bits. A
      // hash no longer than q is used unchanged.
      int 
      excess = rgbHash.Length * 8 - _q.BitLength();
      return (excess > 0) ? m.ShiftRight(excess) : m;
    }
    
    private void 
    GenerateParameters() {
      int 
      qBits = 0;
      RandomSource 
      random = new RandomSource();
      if (KeySizeValue >= 512 && KeySizeValue <= 4096 && KeySizeValue % 64 == 0) {
        // q is 160 bits for keys below 2048 bits and 256 bits otherwise.
        qBits = KeySizeValue < 2048 ? QBits : 256;
      }
      BigNumber 
      qMin = _two.Pow(qBits - 1);
      BigNumber 
      qMax = _two.Pow(qBits).Subtract(BigNumber.One);
      BigNumber 
      pMin = _two.Pow(KeySizeValue - 1);
      BigNumber 
      pMax = _two.Pow(KeySizeValue).Subtract(BigNumber.One);
      // The helper produces a q in the qBits range, then a p in the key-size range using q as its
      // modulus argument. The pair is drawn again until p is non-null.
      do {
        _q = CryptoHelpers.ComputeModularSquareRoot(qMin, qMax, BigNumber.Zero, BigNumber.One, random);
        _p = CryptoHelpers.ComputeModularSquareRoot(pMin, pMax, BigNumber.One, _q, random);
      } while (_p == null);
      BigNumber 
      h = _two;
      // g = h^((p−1)/q) mod p is taken from the first h, starting at 2, that gives g > 1, so g
      // lies in the order-q subgroup.
      BigNumber 
      exponent = _p.Subtract(BigNumber.One).Divide(_q);
      for (; h.CompareTo(_p.Subtract(BigNumber.One)) < 0; h = h.Add(BigNumber.One)) {
        _g = h.ModPow(exponent, _p);
        if (_g.CompareTo(BigNumber.One) > 0) {
          break;
        }
      }
      _x = new BigNumber(qBits, random);
      // x is redrawn until 0 < x < q, and y = g^x mod p is the matching public key.
      for (; _x.CompareTo(BigNumber.Zero) <= 0 || _x.CompareTo(_q) >= 0; _x = new BigNumber(qBits, random)) {
      }
      _y = _g.ModPow(_x, _p);
    }
    
    private void 
    GenerateFips186Parameters() {
      RandomSource 
      random = new RandomSource();
      byte[] 
      seedBytes = new byte[20];
      bool 
      found = false;
      while (!found) {
        random.NextBytes(seedBytes);
        _seed = new BigNumber(1, seedBytes);
        // This is seed + 1 reduced mod 2^160, which is hashed together with the seed to build q.
        byte[] 
        nextSeed = CryptoHelpers.ExportBigNumberTrimmed(_seed.Add(BigNumber.One).Mod(_twoPow160));
        byte[] 
        seedHash = _hash.ComputeHash(seedBytes);
        byte[] 
        nextSeedHash = _hash.ComputeHash(nextSeed);
        byte[] 
        qBytes = new byte[20];
        for (int i = 0; i < qBytes.Length; i++) {
          qBytes[i] = (byte)(seedHash[i] ^ nextSeedHash[i]);
        }
        // Setting the top bit and the lowest bit makes q an odd 160-bit number before the
        // primality test.
        qBytes[0] |= 128;
        qBytes[19] |= 1;
        _q = new BigNumber(1, qBytes);
        if (!_q.IsProbablePrime(20)) {
          continue;
        }
        int 
        offset = 2;
        // p is assembled from n + 1 hash blocks of 160 bits each. With a 1024-bit key, n = 1023 /
        // 160 = 6 and remainder = 1023 − 960 = 63, so the last block supplies only its low 63
        // bits.
        int 
        n = (KeySizeValue - 1) / QBits;
        int 
        remainder = (KeySizeValue - 1) % QBits;
        BigNumber 
        w = null;
        // Up to 4096 candidates are tried per seed, and offset advances by n + 1 after each one.
        // If none is accepted, found stays false and the outer loop draws a new seed.
        for (_counter = 0; _counter < 4096; _counter++) {
          int 
          k;
          for (k = 0; k <= n; k++) {
            byte[] 
            input = CryptoHelpers.ExportBigNumberTrimmed(_seed.Add(BigNumber.ValueOf(offset)).Add(BigNumber.ValueOf(k)).Mod(_twoPow160));
            BigNumber 
            v = new BigNumber(1, _hash.ComputeHash(input));
            if (k == 0) {
              w = v;
            }
            else if (k == n) {
              w = w.Add(v.Mod(_two.Pow(remainder)).Multiply(_two.Pow(k * QBits)));
            }
            else {
              w = w.Add(v.Multiply(_two.Pow(k * QBits)));
            }
          }
          BigNumber 
          candidate = w.Add(_two.Pow(KeySizeValue - 1));
          BigNumber 
          c = candidate.Mod(_two.Multiply(_q));
          // Subtracting c − 1, where c = candidate mod 2q, gives p ≡ 1 (mod 2q), so q divides p −
          // 1. The candidate is accepted only if it still has the full bit length and passes the
          // primality test.
          _p = candidate.Subtract(c.Subtract(BigNumber.One));
          if (_p.CompareTo(_two.Pow(KeySizeValue - 1)) >= 0 && _p.IsProbablePrime(10)) {
            found = true;
            break;
          }
          offset = offset + n + 1;
        }
      }
      BigNumber 
      h = _two;
      BigNumber 
      exponent = _p.Subtract(BigNumber.One).Divide(_q);
      for (; h.CompareTo(_p.Subtract(BigNumber.One)) < 0; h = h.Add(BigNumber.One)) {
        _g = h.ModPow(exponent, _p);
        if (_g.CompareTo(BigNumber.One) > 0) {
          break;
        }
      }
      // Unlike GenerateParameters, x here always has QBits bits, whatever the key size.
      _x = new BigNumber(QBits, random);
      for (; _x.CompareTo(BigNumber.Zero) <= 0 || _x.CompareTo(_q) >= 0; _x = new BigNumber(
        QBits, 
        random)) {
      }
      _y = _g.ModPow(_x, _p);
    }
    
    public override DSAParameters 
    ExportParameters(
        bool 
        includePrivateParameters) {
      // Exporting before any parameters exist generates them with the non-FIPS generator.
      if (_g == null) {
        GenerateParameters();
      }
      DSAParameters 
      parameters = default(DSAParameters);
      parameters.P = CryptoHelpers.ExportBigNumberTrimmed(_p);
      parameters.Q = CryptoHelpers.ExportBigNumberTrimmed(_q);
      parameters.G = CryptoHelpers.ExportBigNumberTrimmed(_g);
      // Y is omitted when unset, and X is included whenever private parameters are requested.
      if (_y != null) {
        parameters.Y = CryptoHelpers.ExportBigNumberTrimmed(_y);
      }
      if (includePrivateParameters) {
        parameters.X = CryptoHelpers.ExportBigNumberTrimmed(_x);
      }
      return parameters;
    }
    
    public DSAParameters 
    ExportParametersWithGeneration(
        bool 
        includePrivateParameters, 
        bool 
        useFips186Generation) {
      // FIPS generation runs only when no parameters exist and it is requested. Otherwise
      // ExportParameters either reuses the existing parameters or falls back to the other
      // generator.
      if (_g == null & useFips186Generation) {
        GenerateFips186Parameters();
      }
      return ExportParameters(includePrivateParameters);
    }
    
    public override void 
    ImportParameters(
        DSAParameters 
        parameters) {
      BigNumber 
      p = null;
      BigNumber 
      q = null;
      // P and Q must be present and non-zero, G must be present, and at least one of Y and X must
      // be given.
      if (parameters.P == null || (p = new BigNumber(1, parameters.P)).Sign() == 0 || 
        parameters.Q == null || 
        (q = new BigNumber(
        1, 
        parameters.Q)).Sign() == 0 || 
        parameters.G == null || (parameters.Y == null && parameters.X == null)) {
        throw new CryptographicException("Specified DSA parameters are invalid.");
      }
      // Key size is taken from p's actual bit length, for example 1024 for a 128-byte P with its
      // top bit set.
      KeySizeValue = p.BitLength();
      _p = p;
      _q = q;
      _g = new BigNumber(1, parameters.G);
      _x = (parameters.X != null) ? new BigNumber(1, parameters.X) : null;
      // When Y is absent, X must be present, and Y is derived as g^x mod p.
      _y = (parameters.Y != null) ? new BigNumber(1, parameters.Y) : _g.ModPow(_x, _p);
    }
    
    public byte[] 
    SignStream(
        Stream 
        inputStream) {
      // The stream, data and buffer signing methods all hash their input with the instance's hash
      // object before signing.
      return CreateSignature(_hash.ComputeHash(inputStream));
    }
    
    public byte[] 
    SignData(
        byte[] 
        buffer) {
      return SignBuffer(buffer, 0, buffer.Length);
    }
    
    public byte[] 
    SignBuffer(
        byte[] 
        buffer, 
        int 
        offset, 
        int 
        count) {
      return CreateSignature(_hash.ComputeHash(buffer, offset, count));
    }
    
    public byte[] 
    SignHashWithAlgorithm(
        byte[] 
        rgbHash, 
        string 
        hashAlgorithm) {
      if (rgbHash == null) {
        throw new ArgumentNullException("rgbHash");
      }
      // Only the algorithm name is checked against the accepted names and identifiers. The hash
      // itself is passed through unchanged, and CreateSignature truncates any hash longer than q.
      if (hashAlgorithm == null || !hashAlgorithm.Equals("SHA1") && !hashAlgorithm.Equals("1.3.14.3.2.26") && 
        !hashAlgorithm.Equals("SHA256") && !hashAlgorithm.Equals("2.16.840.1.101.3.4.2.1") && 
        !hashAlgorithm.Equals("SHA384") && !hashAlgorithm.Equals("2.16.840.1.101.3.4.2.2") && 
        !hashAlgorithm.Equals("SHA512") && !hashAlgorithm.Equals("2.16.840.1.101.3.4.2.3") && 
        !hashAlgorithm.Equals("SHA224") && !hashAlgorithm.Equals("2.16.840.1.101.3.4.2.4") && 
        !hashAlgorithm.Equals("RIPEMD160")) {
        throw new CryptographicException("DSA signatures require SHA1, SHA256, SHA384, SHA512, SHA224, or RIPEMD160.");
      }
      return CreateSignature(rgbHash);
    }
    
    public bool 
    VerifyData(
        byte[] 
        data, 
        byte[] 
        signature) {
      return VerifySignature(_hash.ComputeHash(data), signature);
    }
    
    public bool 
    VerifyHashWithAlgorithm(
        byte[] 
        rgbHash, 
        string 
        hashAlgorithm, 
        byte[] 
        signature) {
      if (rgbHash == null) {
        throw new ArgumentNullException("rgbHash");
      }
      if (hashAlgorithm == null || !hashAlgorithm.Equals("SHA1") && !hashAlgorithm.Equals("1.3.14.3.2.26") && 
        !hashAlgorithm.Equals("SHA256") && !hashAlgorithm.Equals("2.16.840.1.101.3.4.2.1") && 
        !hashAlgorithm.Equals("SHA384") && !hashAlgorithm.Equals("2.16.840.1.101.3.4.2.2") && 
        !hashAlgorithm.Equals("SHA512") && !hashAlgorithm.Equals("2.16.840.1.101.3.4.2.3") && 
        !hashAlgorithm.Equals("SHA224") && !hashAlgorithm.Equals("2.16.840.1.101.3.4.2.4") && 
        !hashAlgorithm.Equals("RIPEMD160")) {
        throw new CryptographicException("DSA signatures require SHA1, SHA256, SHA384, SHA512, SHA224, or RIPEMD160.");
      }
      return VerifySignature(rgbHash, signature);
    }
    
    public override bool 
    VerifySignature(
        byte[] 
        rgbHash, 
        byte[] 
        rgbSignature) {
      if (rgbHash == null) {
        throw new ArgumentNullException("rgbHash");
      }
      if (rgbSignature == null) {
        throw new ArgumentNullException("rgbSignature");
      }
      if (_g == null) {
        throw new CryptographicException("DSA parameters not set.");
      }
      byte[] 
      rBytes = null;
      byte[] 
      sBytes = null;
      // In the DER branch, byte 1 is the sequence length and bytes 2 and 3 are the INTEGER tag and
      // length of r, followed by the tag and length of s. The final check requires the sequence
      // length to equal both integer lengths plus their 4 header bytes.
      if (IsDerEncoded(rgbSignature)) {
        int 
        totalLength = rgbSignature[1];
        int 
        position = 3;
        rBytes = new byte[(int)rgbSignature[position++]];
        Array.Copy(rgbSignature, position, rBytes, 0, rBytes.Length);
        position += rBytes.Length + 1;
        int 
        sLength = rgbSignature[position++];
        if (sLength <= 0) {
          return false;
        }
        sBytes = new byte[sLength];
        Array.Copy(rgbSignature, position, sBytes, 0, sBytes.Length);
        if (totalLength != sBytes.Length + rBytes.Length + 4) {
          return false;
        }
      }
      else {
        // A non-DER signature is split at the midpoint. For odd lengths the extra byte goes to s,
        // so a 40-byte signature gives two 20-byte halves.
        rBytes = new byte[rgbSignature.Length / 2];
        Array.Copy(rgbSignature, 0, rBytes, 0, rBytes.Length);
        int 
        sLength = rgbSignature.Length - rBytes.Length;
        if (sLength <= 0) {
          return false;
        }
        sBytes = new byte[sLength];
        Array.Copy(rgbSignature, rBytes.Length, sBytes, 0, sLength);
      }
      BigNumber 
      r = new BigNumber(1, rBytes);
      BigNumber 
      s = new BigNumber(1, sBytes);
      // r and s must both be strictly between 0 and q, or verification fails without further
      // arithmetic.
      if (BigNumber.Zero.CompareTo(r) >= 0 || _q.CompareTo(r) <= 0) {
        return false;
      }
      if (BigNumber.Zero.CompareTo(s) >= 0 || _q.CompareTo(s) <= 0) {
        return false;
      }
      BigNumber 
      m = TruncateHash(rgbHash);
      // Standard DSA verification checks that ((g^(m·w) · y^(r·w)) mod p) mod q equals r, where w
      // = s⁻¹ mod q.
      BigNumber 
      w = s.ModInverse(_q);
      BigNumber 
      u1 = m.Multiply(w).Mod(_q);
      BigNumber 
      u2 = r.Multiply(w).Mod(_q);
      BigNumber 
      gPart = _g.ModPow(u1, _p);
      BigNumber 
      yPart = _y.ModPow(u2, _p);
      return gPart.Multiply(yPart).Mod(_p).Mod(_q).Equals(r);
    }
    
    public void 
    Reset() {
      // Clears the key material and replaces the hash object. Key size and signature format are
      // kept, so the next export generates new parameters.
      _counter = 0;
      _hash = new Sha1Hash();
      _p = null;
      _q = null;
      _g = null;
      _y = null;
      _x = null;
      _seed = null;
    }
    
    ~ManagedDsa() {
      Dispose(false);
    }

    protected override void Dispose(bool disposing) {
    }
    
    private static bool 
    IsDerEncoded(
        byte[] 
        data) {
      // This is a structural test for a DER SEQUENCE of two INTEGERs, and each length is read as a
      // single byte. The smallest form that can pass is 6 bytes, which explains the early length
      // check.
      if (data == null || data.Length < 6) {
        return false;
      }
      int 
      position = 0;
      if (data[position++] != 48) {
        return false;
      }
      if (position + (data[position++] & 255) > data.Length) {
        return false;
      }
      if (data[position++] != 2) {
        return false;
      }
      position += (data[position] & 255) + 1;
      if (position >= data.Length) {
        return false;
      }
      if (data[position++] != 2) {
        return false;
      }
      return position + (data[position] & 255) < data.Length;
    }
#endregion
  }
}

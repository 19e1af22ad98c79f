/*
 * Implements DSA signing and verification over the library's BigNumber type, with the key kept as
 * fields p, q, g, y, x. The fields are filled by ImportParameters or, when ExportParameters finds
 * no g, by one of two generators. GenerateFips186Parameters derives q and p from a random seed
 * with the hash in _hash and records the counter; GenerateParameters gets q and p from a
 * CryptoHelper2 helper. SignHash and VerifyHash both reduce the digest with TruncateHash and check
 * that g is set. Signatures are written either as r followed by s or DER-encoded, and VerifyHash
 * reads both.
 */
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;
using App.Core;
namespace PdfSigning {
    internal class ManagedDsa : DsaBase {
        /// <summary>
        /// Values for SetSignatureFormat; SignHash joins r and s for 0 and DER-encodes for 1, and
        /// throws for any other value.
        /// </summary>
        public const int ConcatFormat = 0;
        public const int DerFormat = 1;
        private const int Sha1Bits = 160;
        private static BigNumber _two = BigNumber.ValueOf(2);
        /// <summary>
        /// Modulus for the seed arithmetic in the FIPS generator, so seed+1 and seed+offset wrap
        /// within 160 bits.
        /// </summary>
        private static BigNumber _twoPow160 = _two.Pow(160);
        /// <summary>
        /// Set by GenerateFips186Parameters to the number of p candidates tried for the seed that
        /// produced p; Reset clears it.
        /// </summary>
        private int _counter;
        private BigNumber _p;
        private BigNumber _q;
        private BigNumber _g;
        private BigNumber _y;
        private BigNumber _x;
        private BigNumber _seed;
        private int _signatureFormat;
        private HashAlgorithm _hash = new Sha1Algorithm();
        public ManagedDsa() {
            // Allowed sizes are 512 to 4096 bits in steps of 64; the default modulus is 1024 bits.
            LegalKeySizesValue = new KeySizes[]
            {
                new KeySizes(512, 4096, 64)
            };
            KeySizeValue = 1024;
        }

        public void SetSignatureFormat(int format) {
            // The value is not checked here; an unknown format is only rejected when SignHash
            // runs.
            _signatureFormat = format;
        }

        public int GetSignatureFormat() {
            return _signatureFormat;
        }

        public override byte[] SignHash(byte[] rgbHash) {
            if (rgbHash == null) {
                throw new ArgumentNullException("rgbHash");
            }
            if (_g == null) {
                throw new CryptographicException("DSA parameters not set.");
            }
            if (_x == null) {
                throw new CryptographicException("Cannot sign without a private key.");
            }
            // Width in bytes of r, s and the random k; a 160-bit q gives 20.
            int num = _q.GetBitLength() / 8;
            BigNumber k;
            byte[] array2;
            byte[] array3;
            // Each pass draws a new k. k must satisfy 0 < k < q, and the loop only ends when r and
            // s each trim to exactly num bytes, so both halves of a concatenated signature have
            // the same fixed width.
            while (true) {
                byte[] array = CryptoHelper2.GenerateRandomBytes(num);
                k = new BigNumber(1, array);
                if (k.Equals(BigNumber.Zero)) {
                    continue;
                }
                if (k.CompareTo(_q) >= 0) {
                    continue;
                }
                BigNumber m = TruncateHash(rgbHash);
                // r = (g^k mod p) mod q and s = k⁻¹(m + x·r) mod q, the standard DSA equations.
                BigNumber r = _g.ModPow(k, _p).Mod(_q);
                BigNumber kInverse = k.ModInverse(_q);
                BigNumber sum = m.Add(_x.Multiply(r));
                BigNumber s = kInverse.Multiply(sum).Mod(_q);
                array2 = CryptoHelper2.ExportTrimmedBytes(r);
                array3 = CryptoHelper2.ExportTrimmedBytes(s);
                if (array2.Length == num && array3.Length == num) {
                    break;
                }
            }
            byte[] array4 = null;
            // Format 0 (ConcatFormat) writes r then s with no separator, which is the layout
            // VerifyHash splits in half.
            if (_signatureFormat == 0) {
                array4 = new byte[array2.Length + array3.Length];
                Array.Copy(array2, 0, array4, 0, array2.Length);
                Array.Copy(array3, 0, array4, array2.Length, array3.Length);
            } else {
                if (_signatureFormat != DerFormat) {
                    throw new CryptographicException("Unknown signature format");
                }
                array4 = CryptoHelper2.EncodeDsaSignature(array2, array3);
            }
            return array4;
        }

        /// <summary>
        /// Keeps the leftmost bits of the digest, as many as q has. For example, a 32-byte digest
        /// with a 160-bit q gives excess 256 − 160 = 96, and dividing by 2^96 leaves the top 160
        /// bits. A digest no longer than q is used whole.
        /// </summary>
        private BigNumber TruncateHash(byte[] rgbHash) {
            BigNumber m = new BigNumber(1, rgbHash);
            int excess = rgbHash.Length * 8 - _q.GetBitLength();
            if (excess > 0) {
                m = m.Divide(_two.Pow(excess));
            }
            return m;
        }

        /// <summary>
        /// Picks a 160-bit q below 2048-bit keys and a 256-bit q otherwise, with p in [2^(L−1), 2^L
        /// − 1]. The do-loop draws a new q and p until the helper returns a non-null p.
        /// </summary>
        private void GenerateParameters() {
            int num = 0;
            RandomSource random = new RandomSource();
            if (KeySizeValue >= 512 && KeySizeValue <= 4096 && KeySizeValue % 64 == 0) {
                num = ((KeySizeValue < 2048) ? 160 : 256);
            }
            BigNumber qMin = _two.Pow(num - 1);
            BigNumber qMax = _two.Pow(num).Subtract(BigNumber.One);
            BigNumber pMin = _two.Pow(KeySizeValue - 1);
            BigNumber pMax = _two.Pow(KeySizeValue).Subtract(BigNumber.One);
            do {
                _q = CryptoHelper2.ComputeModularRootRandom(qMin, qMax, BigNumber.Zero, BigNumber.One, random);
                _p = CryptoHelper2.ComputeModularRootRandom(pMin, pMax, BigNumber.One, _q, random);
            } while (_p == null);
            // Searches h = 2, 3, … and keeps the first g = h^((p−1)/q) mod p that is greater than
            // 1.
            BigNumber h = _two;
            BigNumber exponent = _p.Subtract(BigNumber.One).Divide(_q);
            while (h.CompareTo(_p.Subtract(BigNumber.One)) < 0) {
                _g = h.ModPow(exponent, _p);
                if (_g.CompareTo(BigNumber.One) > 0) {
                    break;
                }
                h = h.Add(BigNumber.One);
            }
            // x is redrawn until 0 < x < q, and y = g^x mod p is the matching public value.
            _x = new BigNumber(num, random);
            while (_x.CompareTo(BigNumber.Zero) <= 0 || _x.CompareTo(_q) >= 0) {
                _x = new BigNumber(num, random);
            }
            _y = _g.ModPow(_x, _p);
        }

        /// <summary>
        /// Follows the FIPS 186 seed-and-counter procedure, with the seed-derived hashes taken from
        /// _hash.
        /// </summary>
        private void GenerateFips186Parameters() {
            RandomSource random = new RandomSource();
            byte[] seedBytes = new byte[20];
            bool found = false;
            while (true) {
                found = false;
                random.NextBytes(seedBytes);
                _seed = new BigNumber(1, seedBytes);
                // q is the XOR of the hashes of seed and seed+1 (mod 2^160). Setting the top bit
                // and the lowest bit makes it an odd 160-bit value, which is then tested for
                // primality with 20 rounds.
                byte[] nextSeed = CryptoHelper2.ExportTrimmedBytes(_seed.Add(BigNumber.One).Mod(_twoPow160));
                byte[] seedHash = _hash.ComputeHash(seedBytes);
                byte[] nextSeedHash = _hash.ComputeHash(nextSeed);
                byte[] qBytes = new byte[20];
                for (int i = 0; i < qBytes.Length; i++) {
                    qBytes[i] = (byte)(seedHash[i] ^ nextSeedHash[i]);
                }
                qBytes[0] |= 128;
                qBytes[19] |= 1;
                _q = new BigNumber(1, qBytes);
                if (!_q.IsProbablePrime(20)) {
                    continue;
                }
                // num is the running offset, starting at 2. num2 is the number of extra 160-bit
                // blocks and num3 the bits kept from the last one. For L = 1024 that gives num2 =
                // 6 and num3 = 63, so seven hashes per candidate.
                int num = 2;
                int num2 = (KeySizeValue - 1) / 160;
                int num3 = (KeySizeValue - 1) % 160;
                BigNumber w = null;
                _counter = 0;
                while (_counter < 4096) {
                    // Builds W from the hashes of seed+offset+j. Block j is shifted left by 160·j
                    // bits, and the last block is first cut to num3 bits, so W stays below
                    // 2^(L−1).
                    for (int j = 0; j <= num2; j++) {
                        byte[] block = CryptoHelper2.ExportTrimmedBytes(_seed.Add(BigNumber.ValueOf(num)).Add(BigNumber.ValueOf(j)).Mod(_twoPow160));
                        BigNumber v = new BigNumber(1, _hash.ComputeHash(block));
                        if (j == 0) {
                            w = v;
                        } else if (j == num2) {
                            w = w.Add(v.Mod(_two.Pow(num3)).Multiply(_two.Pow(j * 160)));
                        } else {
                            w = w.Add(v.Multiply(_two.Pow(j * 160)));
                        }
                    }
                    // Adding 2^(L−1) sets the top bit. Subtracting (X mod 2q) − 1 makes p ≡ 1 (mod
                    // 2q), so q divides p−1. The candidate is kept only if it is still at least
                    // 2^(L−1) and passes 10 primality rounds.
                    BigNumber candidate = w.Add(_two.Pow(KeySizeValue - 1));
                    BigNumber remainder = candidate.Mod(_two.Multiply(_q));
                    _p = candidate.Subtract(remainder.Subtract(BigNumber.One));
                    if (_p.CompareTo(_two.Pow(KeySizeValue - 1)) >= 0 && _p.IsProbablePrime(10)) {
                        found = true;
                        break;
                    }
                    // After 4096 failed candidates the outer loop draws a fresh seed and a new q.
                    num = num + num2 + 1;
                    _counter++;
                }
                if (found) {
                    break;
                }
            }
            // Same generator search as in GenerateParameters.
            BigNumber h = _two;
            BigNumber exponent = _p.Subtract(BigNumber.One).Divide(_q);
            while (h.CompareTo(_p.Subtract(BigNumber.One)) < 0) {
                _g = h.ModPow(exponent, _p);
                if (_g.CompareTo(BigNumber.One) > 0) {
                    break;
                }
                h = h.Add(BigNumber.One);
            }
            // The private key is drawn at 160 bits and redrawn until 0 < x < q, matching the
            // 160-bit q built above.
            _x = new BigNumber(160, random);
            while (_x.CompareTo(BigNumber.Zero) <= 0 || _x.CompareTo(_q) >= 0) {
                _x = new BigNumber(160, random);
            }
            _y = _g.ModPow(_x, _p);
        }

        public override DSAParameters ExportParameters(bool includePrivateParameters) {
            // With no parameters loaded this generates a full key pair with GenerateParameters, so
            // exporting an empty instance creates a key. X is exported as null when none is
            // loaded.
            if (_g == null) {
                GenerateParameters();
            }
            DSAParameters result = default(DSAParameters);
            result.P = CryptoHelper2.ExportTrimmedBytes(_p);
            result.Q = CryptoHelper2.ExportTrimmedBytes(_q);
            result.G = CryptoHelper2.ExportTrimmedBytes(_g);
            if (_y != null) {
                result.Y = CryptoHelper2.ExportTrimmedBytes(_y);
            }
            if (includePrivateParameters) {
                result.X = CryptoHelper2.ExportTrimmedBytes(_x);
            }
            return result;
        }

        public DSAParameters ExportParametersOrGenerate(bool includePrivateParameters, bool generate) {
            // Chooses the FIPS generator only when generate is true. Otherwise ExportParameters
            // still generates, through GenerateParameters, if g is unset.
            if (_g == null && generate) {
                GenerateFips186Parameters();
            }
            return ExportParameters(includePrivateParameters);
        }

        public override void ImportParameters(DSAParameters parameters) {
            BigNumber p = null;
            BigNumber q = null;
            // Requires a nonzero P and Q, a G, and at least one of Y or X. The short-circuit order
            // leaves p and q parsed by the time they are used below.
            if (parameters.P == null || (p = new BigNumber(1, parameters.P)).GetSign() == 0 || parameters.Q == null || (q = new BigNumber(1, parameters.Q)).GetSign() == 0 || parameters.G == null || (parameters.Y == null && parameters.X == null)) {
                throw new CryptographicException("Specified DSA parameters are invalid.");
            }
            // The key size follows the imported modulus, so it can fall outside the legal sizes
            // set in the constructor.
            KeySizeValue = p.GetBitLength();
            _p = p;
            _q = q;
            _g = new BigNumber(1, parameters.G);
            _x = (parameters.X != null) ? new BigNumber(1, parameters.X) : null;
            if (parameters.Y != null) {
                _y = new BigNumber(1, parameters.Y);
            } else {
                _y = _g.ModPow(_x, _p);
            }
            // A missing x clears any previous private key; a missing y is derived from x, so no
            // old value remains paired with new p, q and g.
        }

        public async Task<byte[]> SignStreamAsync(ByteStream source) {
            // The stream is hashed with _hash and the digest is signed exactly as SignHash would
            // sign it.
            return SignHash(await _hash.ComputeHashAsync(ByteStream.AsStream(source)));
        }

        public byte[] SignData(byte[] data) {
            return SignBytesSegment(data, 0, data.Length);
        }

        public byte[] SignBytesSegment(byte[] data, int offset, int count) {
            return SignHash(_hash.ComputeHash(data, offset, count));
        }

        /// <summary>
        /// The name only gates the call. The digest is signed unchanged, and TruncateHash cuts
        /// longer digests to q's width.
        /// </summary>
        public byte[] SignHashNamed(byte[] rgbHash, string hashAlgorithm) {
            if (rgbHash == null) {
                throw new ArgumentNullException("rgbHash");
            }
            if (hashAlgorithm != null && (hashAlgorithm.Equals("SHA1") || hashAlgorithm.Equals("1.3.14.3.2.26") || hashAlgorithm.Equals("SHA256") || hashAlgorithm.Equals("2.16.840.1.101.3.4.2.1") || hashAlgorithm.Equals("SHA384") || hashAlgorithm.Equals("2.16.840.1.101.3.4.2.2") || hashAlgorithm.Equals("SHA512") || hashAlgorithm.Equals("2.16.840.1.101.3.4.2.3") || hashAlgorithm.Equals("SHA224") || hashAlgorithm.Equals("2.16.840.1.101.3.4.2.4") || hashAlgorithm.Equals("RIPEMD160"))) {
                return SignHash(rgbHash);
            }
            throw new CryptographicException("DSA signatures require SHA1, SHA256, SHA384, SHA512, SHA224, or RIPEMD160.");
        }

        public bool VerifyData(byte[] data, byte[] rgbSignature) {
            // Hashes with _hash, so the signature must have been made over a digest from the same
            // algorithm.
            return VerifyHash(_hash.ComputeHash(data), rgbSignature);
        }

        public bool VerifyHashNamed(byte[] rgbHash, string hashAlgorithm, byte[] rgbSignature) {
            if (rgbHash == null) {
                throw new ArgumentNullException("rgbHash");
            }
            if (hashAlgorithm != null && (hashAlgorithm.Equals("SHA1") || hashAlgorithm.Equals("1.3.14.3.2.26") || hashAlgorithm.Equals("SHA256") || hashAlgorithm.Equals("2.16.840.1.101.3.4.2.1") || hashAlgorithm.Equals("SHA384") || hashAlgorithm.Equals("2.16.840.1.101.3.4.2.2") || hashAlgorithm.Equals("SHA512") || hashAlgorithm.Equals("2.16.840.1.101.3.4.2.3") || hashAlgorithm.Equals("SHA224") || hashAlgorithm.Equals("2.16.840.1.101.3.4.2.4") || hashAlgorithm.Equals("RIPEMD160"))) {
                return VerifyHash(rgbHash, rgbSignature);
            }
            throw new CryptographicException("DSA signatures require SHA1, SHA256, SHA384, SHA512, SHA224, or RIPEMD160.");
        }

        public override bool VerifyHash(byte[] rgbHash, byte[] rgbSignature) {
            if (rgbHash == null) {
                throw new ArgumentNullException("rgbHash");
            }
            if (rgbSignature == null) {
                throw new ArgumentNullException("rgbSignature");
            }
            if (_g == null) {
                throw new CryptographicException("DSA parameters not set.");
            }
            byte[] array = null;
            byte[] array2 = null;
            // The DER branch reads single-byte lengths. The byte at index 1 is the sequence length
            // and the byte at index 3 is r's length. Skipping r and the next INTEGER tag reaches
            // s's length. The sequence length must equal len(r) + len(s) + 4, which counts the two
            // tag-and-length pairs.
            if (IsDerEncoded(rgbSignature)) {
                int num = rgbSignature[1];
                int num2 = 3;
                array = new byte[rgbSignature[num2++]];
                Array.Copy(rgbSignature, num2, array, 0, array.Length);
                num2 += array.Length + 1;
                int num3 = rgbSignature[num2++];
                if (num3 <= 0) {
                    return false;
                }
                array2 = new byte[num3];
                Array.Copy(rgbSignature, num2, array2, 0, array2.Length);
                if (num != array2.Length + array.Length + 4) {
                    return false;
                }
            } else {
                // Without DER, the signature is split in half: the first half is r and the rest
                // is s, matching SignHash's concatenated output, e.g. 20 and 20 for a 160-bit q.
                array = new byte[rgbSignature.Length / 2];
                Array.Copy(rgbSignature, 0, array, 0, array.Length);
                int num4 = rgbSignature.Length - array.Length;
                if (num4 <= 0) {
                    return false;
                }
                array2 = new byte[num4];
                Array.Copy(rgbSignature, array.Length, array2, 0, num4);
            }
            BigNumber r = new BigNumber(1, array);
            BigNumber s = new BigNumber(1, array2);
            // r and s must each satisfy 0 < value < q; anything else fails without further work.
            if (BigNumber.Zero.CompareTo(r) >= 0 || _q.CompareTo(r) <= 0) {
                return false;
            }
            if (BigNumber.Zero.CompareTo(s) >= 0 || _q.CompareTo(s) <= 0) {
                return false;
            }
            // Standard DSA check: w = s⁻¹ mod q, u1 = m·w, u2 = r·w, and the signature holds when
            // (g^u1 · y^u2 mod p) mod q equals r.
            BigNumber m = TruncateHash(rgbHash);
            BigNumber w = s.ModInverse(_q);
            BigNumber u1 = m.Multiply(w).Mod(_q);
            BigNumber u2 = r.Multiply(w).Mod(_q);
            BigNumber v1 = _g.ModPow(u1, _p);
            BigNumber v2 = _y.ModPow(u2, _p);
            return v1.Multiply(v2).Mod(_p).Mod(_q).Equals(r);
        }

        /// <summary>
        /// Clears every key value and the seed and installs a new hash instance. SignHash and
        /// VerifyHash then throw until parameters are imported or an export regenerates them.
        /// </summary>
        public void Reset() {
            _counter = 0;
            _hash = new Sha1Algorithm();
            _p = null;
            _q = null;
            _g = null;
            _y = null;
            _x = null;
            _seed = null;
        }

        public override string KeyExchangeAlgorithm {
            get {
                // The class offers no key-exchange algorithm, so the name is null.
                return null;
            }
        }

        public override string SignatureAlgorithm {
            get {
                return "http://www.w3.org/2000/09/xmldsig#dsa-sha1";
            }
        }

        ~ManagedDsa() {
            // Dispose holds no code, so neither the finalizer nor an explicit dispose releases
            // anything.
            Dispose(disposing: false);
        }

        protected override void Dispose(bool disposing) {
        }

        /// <summary>
        /// Checks the DER outline: a SEQUENCE tag (48), a length that fits the array, an INTEGER
        /// tag (2), r's bytes skipped, a second INTEGER tag, and s's length byte still inside the
        /// array. Arrays shorter than 6 bytes are treated as concatenated r and s.
        /// </summary>
        private static bool IsDerEncoded(byte[] signature) {
            if (signature == null || signature.Length < 6) {
                return false;
            }
            int num = 0;
            if (signature[num++] != 48) {
                return false;
            }
            if (num + (signature[num++] & 255) > signature.Length) {
                return false;
            }
            if (signature[num++] != 2) {
                return false;
            }
            num += (signature[num] & 255) + 1;
            if (num >= signature.Length) {
                return false;
            }
            if (signature[num++] != 2) {
                return false;
            }
            return num + (signature[num] & 255) < signature.Length;
        }
    }
}

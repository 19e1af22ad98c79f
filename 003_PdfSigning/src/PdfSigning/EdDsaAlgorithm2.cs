/*
 * Provides elliptic-curve signing, key agreement and ECIES-style encryption behind the
 * AsymmetricAlgorithm base type, with every operation reading key material from one EccCurveParams
 * held in _keyParams. The sign and verify entry points send Ed25519 and Ed448 keys to the SHA-512
 * and SHAKE-based Edwards routines at the bottom of the class; other keys are hashed and run
 * through a DSA-style scheme built on BigNumber2 arithmetic and prime-field or binary-field point
 * ladders. Key agreement turns a peer's public key into a shared secret (an X25519/X448 output or
 * an x coordinate) and passes it through a caller-chosen KDF. Encryption needs Configure first: it
 * fixes cipher, MAC and KDF and, when encrypting, creates the ephemeral key; EncryptBlocks or
 * DecryptBlocks then stream whole blocks, carrying leftover bytes in _pending, and
 * FinishEncryption or FinishDecryption emits or checks the MAC or GCM tag. XOR mode skips
 * streaming and handles the whole message at once.
 */
using System;
using System.Security.Cryptography;


namespace PdfSigning
{
    /// <summary>
    /// Holds per-instance state for one key and at most one encryption or decryption in progress,
    /// so one object should not run two messages at the same time.
    /// </summary>
    internal class EdDsaAlgorithm2 : AsymmetricAlgorithm
    {
        /// <summary>
        /// Same as calling Create with the single name that Create accepts.
        /// </summary>
        public static AsymmetricAlgorithm CreateDefault()
        {
            return Create("ECC");
        }

        /// <summary>
        /// Hides the base class factory. Only the exact, case-sensitive string "ECC" yields an
        /// instance; any other name throws, and a null name fails on the Equals call before any
        /// message is built.
        /// </summary>
        public static new AsymmetricAlgorithm Create(string algorithm)
        {
            if (algorithm.Equals("ECC"))
                return new EdDsaAlgorithm2();
            throw new CryptographicException("ECC implementation " + algorithm +
                " is not supported.");
        }


        /// <summary>
        /// Curve id plus public and private key material. ExportParameters hands out this same
        /// instance, and ExportCopy may replace it with a freshly generated key.
        /// </summary>
        private EccCurveParams _keyParams = new EccCurveParams();

        /// <summary>
        /// 0 makes SignHashCore emit r and s concatenated as raw bytes; any other value sends them
        /// through CryptoHelper2.EncodeDsaSignature. A value of 1 together with _useNrEncoding also
        /// changes how the hash is reduced before signing.
        /// </summary>
        private int _encodingFormat;
        /// <summary>
        /// Passed to EccCurveParams.IsValid by ImportParameters and CheckKey, so it decides whether
        /// a private part must be present for the key to count as valid.
        /// </summary>
        private bool _hasPrivateKey;
        /// <summary>
        /// When set, the hash is reduced modulo the group order instead of being shifted right to
        /// the order's bit length (when signing only with _encodingFormat 1, when verifying only
        /// for signatures that were not parsed).
        /// </summary>
        private bool _useNrEncoding;
        /// <summary>
        /// Cipher key size in bits handed to SetKeySize for AES and AES-GCM; 3DES ignores it and
        /// always uses 192.
        /// </summary>
        private int _keySize = 256;
        /// <summary>
        /// Index 0 to 4 that SetupCipher maps to SHA1, SHA224, SHA256, SHA384 or SHA512 for the
        /// KDF; any other value throws there.
        /// </summary>
        private int _kdfHashAlgorithm;
        /// <summary>
        /// One of the Encryption* constants below, chosen in Configure; it selects the cipher in
        /// SetupCipher and the GCM, CBC or XOR path in every encrypt and decrypt method.
        /// </summary>
        private int _encryptionAlgorithm;
        /// <summary>
        /// MAC key size in bits; 0 means use the GCM tag size or the HMAC output size instead (see
        /// SetupCipher).
        /// </summary>
        private int _macKeySize;
        /// <summary>
        /// GCM tag length in bytes (128 bits, matching SetTagSize(128)); it is also the default
        /// length of the second derived part, which becomes the GCM IV.
        /// </summary>
        private const int TagSize = 16;
        /// <summary>
        /// 0 makes Kdf2 and Kdf2Alt count from 0 and stop one block earlier; any other value counts
        /// from 1.
        /// </summary>
        private int _kdfCounterStart;
        /// <summary>
        /// Passed to ComputeSecretScalar in SetupCipher; for Weierstrass curves with cofactor above
        /// 1 it multiplies the private scalar by the cofactor before the point multiplication.
        /// </summary>
        private bool _useCofactor;
        /// <summary>
        /// Extra input appended after the counter in each Kdf2 or Kdf2Alt block for the CBC and XOR
        /// paths; the GCM path uses the ephemeral key instead.
        /// </summary>
        private byte[] _kdfSharedInfo;
        /// <summary>
        /// Fed into the HMAC after the ciphertext by ComputeMac, followed by its bit length when
        /// _standardLayout is set.
        /// </summary>
        private byte[] _macSharedInfo;
        /// <summary>
        /// IV for the CBC ciphers; when null or empty SetupCipher allocates a new array of the
        /// cipher's block size instead.
        /// </summary>
        private byte[] _iv;
        /// <summary>
        /// Padding applied to the CBC cipher; it is why FinishEncryption can always produce a final
        /// block even when nothing is pending.
        /// </summary>
        private PaddingMode _paddingMode = PaddingMode.PKCS7;
        /// <summary>
        /// Created by SetupCipher. It is null until Configure (encrypting) or until DecryptBlocks
        /// has collected the full ephemeral key (decrypting), and FinishEncryption sets it back to
        /// null.
        /// </summary>
        private ICryptoTransform _cipherTransform;
        /// <summary>
        /// HMAC chosen in Configure for the non-GCM modes. It accumulates the ciphertext across
        /// EncryptBlocks/DecryptBlocks calls and is finalized by ComputeMac.
        /// </summary>
        private HmacBase _hmac;
        /// <summary>
        /// Initialized true and read in SetupCipher and ComputeMac: when true the ephemeral key is
        /// prefixed to the shared secret before the KDF, the MAC is followed by the shared info's
        /// bit length, and XOR mode takes the MAC key from the front of the derived bytes.
        /// </summary>
        private bool _standardLayout = true;
        /// <summary>
        /// When encrypting, the encoded ephemeral public key still waiting to be written at the
        /// front of the output; it is cleared once written. When decrypting, the sender's key bytes
        /// gathered so far across calls.
        /// </summary>
        private byte[] _ephemeralKey;
        /// <summary>
        /// Input bytes carried between calls: less than one block when encrypting, and the
        /// held-back last block plus tag when decrypting.
        /// </summary>
        private byte[] _pending;
        /// <summary>
        /// Expected size of the encoded ephemeral key, set by Configure from the curve's field size
        /// for decryption and by EncryptXor from the actual key.
        /// </summary>
        private int _ephemeralKeyLength;
        /// <summary>
        /// Makes SetupCipher use Kdf2Alt instead of Kdf2 for the CBC paths; the two differ only in
        /// how many bytes the last block contributes.
        /// </summary>
        private bool _useTruncatingKdf;
        /// <summary>
        /// When set, SetupCipher does not copy the second part of the derived bytes into the MAC
        /// key on the non-XOR paths.
        /// </summary>
        private bool _discardMacKey;

        // encryption algorithms
        private const int EncryptionAes = 0;
        private const int EncryptionTripleDes = 1;
        private const int EncryptionXor = 2;
        private const int EncryptionAesGcm = 3;

        // field types
        private const int FieldTypePrime = 24577;
        /// <summary>
        /// Compared with CurveInfo.FieldType to choose ScalarLadder (FieldTypePrime) or
        /// ScalarLadderMixed (FieldTypeBinary); any other field type throws "Unsupported field"
        /// wherever a ladder is needed.
        /// </summary>
        private const int FieldTypeBinary = 24578;

        // EdDSA constants
        private const int SignatureLength = 64;
        /// <summary>
        /// Ed25519 signatures are 64 bytes and Ed448 signatures 114 bytes. SignatureLength also
        /// serves as the required length of a supplied prehash for both curves.
        /// </summary>
        private const int Ed448SignatureLength = 114;

        // error message strings
        private const string BadKeyLength = "Bad key parameter length";
        private const string BadPublicKeyLength = "Bad public key parameter length";
        private const string BadSignatureLength = "Bad signature parameter length";
        private const string BadHashLength = "Bad message hash length";
        private const string BadContextLength = "Bad context parameter length";

        /// <summary>
        /// Shared zero-length array used as the default context, as shared info when none is given,
        /// and as the return value when no output bytes are ready.
        /// </summary>
        private static byte[] EmptyBytes = new byte[0];
        /// <summary>
        /// Domain prefixes hashed before the context length in the Ed25519 context and prehash
        /// variants; the two arrays differ only in their final byte, 0 for the context form and 1
        /// for the prehash form.
        /// </summary>
        private static byte[] Ed25519ContextPrefix = new byte[] { 83, 105, 103, 69, 100, 50, 53, 53, 49, 57, 32, 110, 111, 32, 69, 100, 50, 53, 53, 49, 57, 32, 99, 111, 108, 108, 105, 115, 105, 111, 110, 115, 0 };
        private static byte[] Ed25519PhPrefix = new byte[] { 83, 105, 103, 69, 100, 50, 53, 53, 49, 57, 32, 110, 111, 32, 69, 100, 50, 53, 53, 49, 57, 32, 99, 111, 108, 108, 105, 115, 105, 111, 110, 115, 1 };
        /// <summary>
        /// The Ed448 pair follows the same pattern: the context form ends in 0 and the prehash form
        /// in 1, and SignEd448 always uses the former even when the context is empty.
        /// </summary>
        private static byte[] Ed448ContextPrefix = new byte[] { 83, 105, 103, 69, 100, 52, 52, 56, 0 };
        private static byte[] Ed448PhPrefix = new byte[] { 83, 105, 103, 69, 100, 52, 52, 56, 1 };


        public EdDsaAlgorithm2()
        {
        }


        /// <summary>
        /// Read by SignHashCore when it lays out the signature; see _encodingFormat.
        /// </summary>
        public void SetEncodingFormat(int format) {
            _encodingFormat = format;
        }

        /// <summary>
        /// Set this before ImportParameters, because ImportParameters validates against the flag at
        /// the moment it is called.
        /// </summary>
        public void SetHasPrivateKey(bool value) {
            _hasPrivateKey = value;
        }

        public bool HasPrivateKey() {
            return _hasPrivateKey;
        }

        /// <summary>
        /// Only changes the curve id inside _keyParams; existing key bytes stay as they are, and
        /// ExportCopy generates a new key for this id if there is no public key yet.
        /// </summary>
        public void SetCurveId(int curveId) 
        {
            _keyParams.CurveId = curveId;
        }

        public int GetCurveId() {
            return _keyParams.CurveId;
        }
        
        public override void FromXmlString(string xmlString)
        {
        }
        
        public override string ToXmlString(bool includePrivateParameters) 
        {
            return "";
        }

        /// <summary>
        /// Returns the live parameter object, not a copy, so a caller that changes it also changes
        /// the key this instance signs with.
        /// </summary>
        public EccCurveParams ExportParameters() 
        {
            return _keyParams;
        }
        
        /// <summary>
        /// Generates a key pair lazily: if there is no public key yet, _keyParams is replaced by a
        /// new key on the current curve, so the first export of an empty instance creates its key.
        /// </summary>
        public EccCurveParams ExportCopy(bool includePrivateParameters) 
        {
            if (!_keyParams.HasPublicKey()) 
            {
                _keyParams = EccCurveParams.Generate(_keyParams.CurveId);
            }
            EccCurveParams copy = new EccCurveParams();
            // The copy holds the private parts only when includePrivateParameters is true; the
            // stored key itself is not affected.
            copy.CopyFrom(_keyParams, includePrivateParameters);
            return copy;
        }
        
        
        /// <summary>
        /// Validation uses _hasPrivateKey, so the expected presence of a private key must be set
        /// first; after the check the private parts are copied in as well.
        /// </summary>
        public void ImportParameters(EccCurveParams parameters) 
        {
            if (!parameters.IsValid(_hasPrivateKey))
                throw new CryptographicException("Specified ECC parameters are invalid.");
            _keyParams.CopyFrom(parameters, true);
        }
        
        /// <summary>
        /// Edwards keys sign the raw data in pure mode with an empty context and ignore
        /// hashAlgorithm; other keys hash with the resolved algorithm and go through SignHash.
        /// </summary>
        public byte[] HashAndSignData(byte[] data, Object hashAlgorithm) 
        {
            if (_keyParams.UsesEdDsa()) 
                return ComputeEdSignature(data, false, EmptyBytes);
            HashAlgorithm hash = GetHashAlgorithm(hashAlgorithm);
            return SignHash(hash.ComputeHash(data));
        }

        /// <summary>
        /// Same as HashAndSignData except that the non-Edwards path always hashes with
        /// Sha1Algorithm.
        /// </summary>
        public byte[] SignData(byte[] data)
        {
            if (_keyParams.UsesEdDsa())
                return ComputeEdSignature(data, false, EmptyBytes);
            HashAlgorithm hash = new Sha1Algorithm();
            return SignHash(hash.ComputeHash(data));
        }

        /// <summary>
        /// Pairs with SignData: Edwards keys verify the raw data, other keys verify a Sha1Algorithm
        /// hash of it.
        /// </summary>
        public bool VerifyData(byte[] data, byte[] signature)
        {
            if (_keyParams.UsesEdDsa())
                return VerifyEdSignature(data, signature, false, EmptyBytes);
            HashAlgorithm hash = new Sha1Algorithm();
            return VerifyHash(hash.ComputeHash(data), signature);
        }

        /// <summary>
        /// Lets the caller pick the hash for non-Edwards keys; Edwards keys never use
        /// hashAlgorithm.
        /// </summary>
        public bool VerifyDataWith(byte[] data, byte[] signature, HashAlgorithm hashAlgorithm)
        {
            if (_keyParams.UsesEdDsa())
                return VerifyEdSignature(data, signature, false, EmptyBytes);
            return VerifyHash(hashAlgorithm.ComputeHash(data), signature);
        }

        /// <summary>
        /// For Edwards keys the input is treated as a prehash, so it must be exactly 64 bytes or
        /// the Ed routines throw BadHashLength. The null and key checks below apply only to the DSA
        /// path.
        /// </summary>
        public byte[] SignHash(byte[] hash)
        {
            if (_keyParams.UsesEdDsa())
                return ComputeEdSignature(hash, true, EmptyBytes);
            if (hash == null)
                throw new ArgumentNullException("rgbHash");
            // Both public coordinates are required even for signing because CheckKey and the curve
            // parameters are checked against the full key.
            if (_keyParams.PublicX == null || _keyParams.PublicY == null)
                throw new CryptographicException("Specified ECC parameters are invalid.");
            if (_keyParams.PrivateKey == null)
                throw new CryptographicException("Cannot sign without a private key.");
            return SignHashCore(hash);
        }

        /// <summary>
        /// Edwards keys use the prehash variant as in SignHash; for other keys null inputs or a
        /// missing public point throw, while a malformed signature leads VerifyHashCore to return
        /// false.
        /// </summary>
        public bool VerifyHash(byte[] hash, byte[] signature)
        {
            if (_keyParams.UsesEdDsa())
                return VerifyEdSignature(hash, signature, true, EmptyBytes);

            if (hash == null)
                throw new ArgumentNullException("rgbHash");
            if (signature == null)
                throw new ArgumentNullException("rgbSignature");
            if (_keyParams.PublicX == null || _keyParams.PublicY == null)
                throw new CryptographicException("Specified ECC parameters are invalid.");
            return VerifyHashCore(hash, signature);
        }


        /// <summary>
        /// Thin public wrapper; all argument checks happen in DeriveKeyRawCore.
        /// </summary>
        public byte[] DeriveKeyRaw(EccCurveParams peerKey, int kdf, byte[] label, byte[] seed, byte[] extra)
        {
            return DeriveKeyRawCore(peerKey, kdf, label, seed, extra);
        }

        public byte[] DeriveKeyConcat(EccCurveParams peerKey, string hashAlgorithm, byte[] algorithmId, byte[] partyUInfo, byte[] partyVInfo, byte[] suppPubInfo, byte[] suppPrivInfo)
        {
            // A null or empty hash name falls back to SHA256 before the core routine runs.
            if (hashAlgorithm == null || hashAlgorithm.Length == 0)
                hashAlgorithm = "SHA256";

            return DeriveKeyConcatCore(peerKey, hashAlgorithm, algorithmId, partyUInfo, partyVInfo, suppPubInfo, suppPrivInfo);
        }



        public override string SignatureAlgorithm { get { return "ECDsa"; } }
        public override String KeyExchangeAlgorithm { get { return null; } }

        ~EdDsaAlgorithm2()
        {
        }


        protected override void Dispose(bool disposing) 
        {
        }

        /// <summary>
        /// A string is resolved by name through CryptoHelper2; a HashAlgorithm instance is used as
        /// is, so its state is shared with the caller; anything else throws ArgumentException.
        /// </summary>
        private static HashAlgorithm GetHashAlgorithm(Object hashAlgorithm) 
        {
            if (hashAlgorithm == null) 
                throw new ArgumentNullException("halg");
            HashAlgorithm hash;
            if (hashAlgorithm is String)
                hash = CryptoHelper2.CreateHashAlgorithm((String) hashAlgorithm);
            else if (hashAlgorithm is HashAlgorithm)
                hash = (HashAlgorithm) hashAlgorithm;
            else
                throw new ArgumentException("EC requires a hash.");
            return hash;
        }

        /// <summary>
        /// The curve description must exist and be valid, and then the key must pass IsValid with
        /// the current _hasPrivateKey setting; either failure throws.
        /// </summary>
        private void CheckKey() 
        {
            if (_keyParams.GetCurveInfo() == null || !_keyParams.GetCurveInfo().IsValid())
                throw new CryptographicException("Invalid curve parameters");
            if (!_keyParams.IsValid(_hasPrivateKey))
                throw new CryptographicException("The key is invalid");
        }

        /// <summary>
        /// Produces a DSA-style signature: the hash is fitted to the group order, a random nonce k
        /// gives r as the x coordinate of k·G mod n, and s = (d·r + h)/k mod n. Both values are
        /// padded to the byte length of the order and encoded according to _encodingFormat.
        /// </summary>
        private byte[] SignHashCore(byte[] hash)
        {
            CurveInfo curve = _keyParams.GetCurveInfo();
            byte[] orderBytes = curve.Order;
            byte[] primeBytes = curve.Prime;
            byte[] privateBytes = _keyParams.PrivateKey;
            byte[] aBytes = curve.A;
            byte[] bBytes = curve.B;
            byte[] gxBytes = curve.Gx;
            byte[] gyBytes = curve.Gy;
            int fieldParameter = curve.FieldParameter;
            int fieldType = curve.FieldType;

            // Every curve constant and the private key must be present and non-empty; these checks
            // come before CheckKey so missing material yields "Bad key material." rather than a
            // curve error.
            if (orderBytes == null || orderBytes.Length == 0 ||
                primeBytes == null || primeBytes.Length == 0 ||
                privateBytes == null || privateBytes.Length == 0 ||
                aBytes == null || aBytes.Length == 0 ||
                bBytes == null || bBytes.Length == 0 ||
                gxBytes == null || gxBytes.Length == 0 ||
                gyBytes == null || gyBytes.Length == 0)
            {
                throw new CryptographicException("Bad key material.");
            }

            CheckKey();

            BigNumber2 h = new BigNumber2();
            BigNumber2 gx = new BigNumber2();
            BigNumber2 gy = new BigNumber2();
            BigNumber2 coefA = new BigNumber2();
            BigNumber2 coefB = new BigNumber2();
            BigNumber2 order = new BigNumber2();
            BigNumber2 prime = new BigNumber2();
            BigNumber2 privateKey = new BigNumber2();
            BigNumber2 r = new BigNumber2();
            BigNumber2 s = new BigNumber2();
            BigNumber2 pointX = new BigNumber2();
            BigNumber2 temp = new BigNumber2();
            BigNumber2 k = new BigNumber2();
            BigNumber2 kInverse = new BigNumber2();
            BigNumber2 reduced = new BigNumber2();

            // The prime and order are read straight from bytes, while the coordinates and
            // coefficients go through CurveInfo.ToBigNumber with the prime as an extra argument.
            BigNumber2.FromBytesRange(primeBytes, 0, primeBytes.Length, prime);
            BigNumber2.FromBytesRange(orderBytes, 0, orderBytes.Length, order);
            CurveInfo.ToBigNumber(gxBytes, prime, ref gx);
            CurveInfo.ToBigNumber(gyBytes, prime, ref gy);
            CurveInfo.ToBigNumber(aBytes, prime, ref coefA);
            CurveInfo.ToBigNumber(bBytes, prime, ref coefB);
            // qlen is the order's length in whole bytes, e.g. a 256-bit order gives (256 + 7) >> 3
            // = 32 and a 521-bit order gives 66.
            int qlen = BigNumber2.BitLength(order) + 7 >> 3;

            BigNumber2.FromBytesRange(hash, 0, hash.Length, h);
            BigNumber2.FromBytesRange(privateBytes, 0, privateBytes.Length, privateKey);
            // The modulo branch runs only when the format is 1 and _useNrEncoding is set; every
            // other case keeps the leftmost bits of the hash instead.
            if (_encodingFormat == 1 && _useNrEncoding)
            {
                if (BigNumber2.IsGreater(h, order))
                {
                    BigNumber2.Modulo(h, order, ref reduced);
                    BigNumber2.CopyFrom(ref h, reduced);
                }
            }
            else
            {
                // Drops the hash bits beyond the order's length: a 64-byte hash against a 256-bit
                // order gives shift 512 − 256 = 256, leaving its top 256 bits; a 20-byte hash
                // against the same order gives a negative shift and stays whole.
                int shift = (hash.Length << 3) - BigNumber2.BitLength(order);
                if (shift > 0)
                    BigNumber2.ShiftRight(h, shift);
            }

            byte[] rBytes, sBytes, output;
            // Repeats until r is nonzero, drawing a fresh k each time, because a zero r would make
            // the signature independent of the private key.
            do
            {
                // Size argument derived from qlen, e.g. 32 gives (32 + 3) >> 2 = 8; the random
                // value is then reduced mod the order.
                BigNumber2.FillRandom(k, qlen + 3 >> 2);
                BigNumber2.Modulo(k, order, ref reduced);
                // A nonce that reduces to zero is replaced by 0 + 1 = 1 instead of drawing again,
                // so k is never zero.
                if (BigNumber2.IsZero(reduced))
                    BigNumber2.AddWord(reduced, 1u, k);
                else
                    BigNumber2.CopyFrom(ref k, reduced);

                // The ladder writes the x coordinate of k·G into pointX; temp only receives the y
                // coordinate, which is not used.
                if (fieldType == FieldTypePrime)
                    BinaryFieldOps.ScalarLadder(gx, gy, prime, coefA, k, fieldParameter, ref pointX, ref temp);
                else if (fieldType == FieldTypeBinary)
                    BinaryFieldOps.ScalarLadderMixed(gx, gy, coefA, coefB, prime, k, fieldParameter, ref pointX, ref temp);
                else
                    throw new CryptographicException("Unsupported field");
                
                BigNumber2.Modulo(pointX, order, ref r);
            } while (BigNumber2.IsZero(r));


            // kInverse receives k⁻¹ mod n; the other output lands in reduced, which is not read
            // afterwards.
            BigNumber2.ExtendedGcd(k, order, ref reduced, ref kInverse);
            // temp = d·r, then pointX (reused as scratch) = d·r + h, and temp = (d·r + h)·k⁻¹
            // before the final reduction mod n.
            BigNumber2.Multiply(privateKey, r, ref temp);

            // s := ((d*r + h)/k) mod n

            BigNumber2.Add(temp, h, pointX);
            BigNumber2.Multiply(pointX, kInverse, ref temp);
            BigNumber2.Modulo(temp, order, ref s);

            // Padding both halves to qlen keeps the raw layout fixed, e.g. 32 + 32 = 64 bytes for
            // a 256-bit order, which VerifyHashCore relies on when it splits an unparsed signature
            // in half.
            rBytes = BinaryFieldOps.ToByteArrayPadded(r, qlen);
            sBytes = BinaryFieldOps.ToByteArrayPadded(s, qlen);

            // Format 0 is the plain r||s concatenation; other formats are encoded by
            // CryptoHelper2.EncodeDsaSignature.
            if (_encodingFormat == 0)
            {
                output = new byte[rBytes.Length + sBytes.Length];
                Array.Copy(rBytes, 0, output, 0, rBytes.Length);
                Array.Copy(sBytes, 0, output, rBytes.Length, sBytes.Length);
            }
            else {
                output = CryptoHelper2.EncodeDsaSignature(rBytes, sBytes);
            }


            return output;
        }



        /// <summary>
        /// Verifies a DSA-style signature: it parses or splits the signature into r and s, fits the
        /// hash to the order, computes u1·G + u2·Q and accepts when that point's x coordinate mod n
        /// equals r. Bad key material throws, while a malformed or wrong signature returns false.
        /// </summary>
        private bool VerifyHashCore(byte[] hash, byte[] signature)
        {
            CurveInfo curve = _keyParams.GetCurveInfo();
            CheckKey();
            DsaSignature parts = new DsaSignature();
            // An encoded signature is tried first; if parsing fails the bytes are taken as raw
            // r||s.
            bool parsed = CryptoHelper2.TryParseDsaSignature(signature, parts);
            if (!parsed)
            {
                // The split gives r the smaller half: 64 bytes split 32/32, 65 bytes split 32/33.
                // Only an empty signature gives sLength 0 and is rejected here.
                int rLength = signature.Length >> 1;
                int sLength = signature.Length - rLength;
                if (sLength <= 0)
                    return false;
                parts.R = new byte[rLength];
                parts.S = new byte[sLength];
                Array.Copy(signature, 0, parts.R, 0, rLength);
                Array.Copy(signature, rLength, parts.S, 0, sLength);
            }
            byte[] orderBytes = curve.Order;
            byte[] primeBytes = curve.Prime;
            byte[] aBytes = curve.A;
            byte[] bBytes = curve.B;
            byte[] gxBytes = curve.Gx;
            byte[] gyBytes = curve.Gy;
            byte[] publicX = _keyParams.PublicX;
            byte[] publicY = _keyParams.PublicY;
            int fieldParameter = curve.FieldParameter;
            int fieldType = curve.FieldType;
            if (orderBytes == null || orderBytes.Length == 0 || primeBytes == null || primeBytes.Length == 0 ||
                aBytes == null || aBytes.Length == 0 || bBytes == null || bBytes.Length == 0 ||
                gxBytes == null || gxBytes.Length == 0 || gyBytes == null || gyBytes.Length == 0 ||
                publicX == null || publicX.Length == 0 || publicY == null || publicY.Length == 0)
            {
                throw new CryptographicException("Bad key material.");
            }
            BigNumber2 h = new BigNumber2();
            BigNumber2 gx = new BigNumber2();
            BigNumber2 gy = new BigNumber2();
            BigNumber2 coefA = new BigNumber2();
            BigNumber2 coefB = new BigNumber2();
            BigNumber2 order = new BigNumber2();
            BigNumber2 prime = new BigNumber2();
            BigNumber2 qx = new BigNumber2();
            BigNumber2 qy = new BigNumber2();
            BigNumber2 r = new BigNumber2();
            BigNumber2 s = new BigNumber2();
            BigNumber2 w = new BigNumber2();
            BigNumber2 x1 = new BigNumber2();
            BigNumber2 y1 = new BigNumber2();
            BigNumber2 x2 = new BigNumber2();
            BigNumber2 y2 = new BigNumber2();
            BigNumber2 u1 = new BigNumber2();
            BigNumber2 u2 = new BigNumber2();
            BigNumber2 temp = new BigNumber2();
            BigNumber2.FromBytesRange(primeBytes, 0, primeBytes.Length, prime);
            BigNumber2.FromBytesRange(orderBytes, 0, orderBytes.Length, order);
            CurveInfo.ToBigNumber(gxBytes, prime, ref gx);
            CurveInfo.ToBigNumber(gyBytes, prime, ref gy);
            CurveInfo.ToBigNumber(aBytes, prime, ref coefA);
            CurveInfo.ToBigNumber(bBytes, prime, ref coefB);
            // Here qlen is the field size in bytes (from the prime, not the order); public
            // coordinates longer than that are rejected as false.
            int qlen = BigNumber2.BitLength(prime) + 7 >> 3;
            if (publicX.Length > qlen || publicY.Length > qlen)
                return false;
            CurveInfo.ToBigNumber(publicX, prime, ref qx);
            CurveInfo.ToBigNumber(publicY, prime, ref qy);
            BigNumber2.FromBytesRange(hash, 0, hash.Length, h);
            BigNumber2.FromBytesRange(parts.R, 0, parts.R.Length, r);
            BigNumber2.FromBytesRange(parts.S, 0, parts.S.Length, s);
            // The modulo reduction applies only to raw signatures when _useNrEncoding is set;
            // parsed signatures always use the shift from the signing side.
            if (!parsed && _useNrEncoding)
            {
                if (BigNumber2.IsGreater(h, order))
                {
                    BigNumber2.Modulo(h, order, ref temp);
                    BigNumber2.CopyFrom(ref h, temp);
                }
            }
            else
            {
                int shift = (hash.Length << 3) - BigNumber2.BitLength(order);
                if (shift > 0)
                    BigNumber2.ShiftRight(h, shift);
            }
            // r and s must be nonzero and not greater than the order before the inverse is taken;
            // this returns false instead of throwing.
            if (BigNumber2.IsGreater(r, order) || BigNumber2.IsGreater(s, order) || BigNumber2.IsZero(r) ||
                BigNumber2.IsZero(s))
            {
                return false;
            }
            // u1 := h * s^(-1) mod n, u2 := r * s^(-1) mod n
            BigNumber2.ExtendedGcd(s, order, ref temp, ref w);
            // w is s⁻¹ mod n from ExtendedGcd; u1 = h·w mod n scales the generator and u2 = r·w
            // mod n scales the public point.
            BigNumber2.Multiply(w, h, ref temp);
            BigNumber2.Modulo(temp, order, ref u1);
            BigNumber2.Multiply(w, r, ref temp);
            BigNumber2.Modulo(temp, order, ref u2);
            // Each branch computes u1·G and u2·Q with the ladder for the field type and adds them;
            // the sum is written back into gx and gy, which from here on hold the result rather
            // than the generator.
            if (fieldType == FieldTypePrime)
            {
                BinaryFieldOps.ScalarLadder(gx, gy, prime, coefA, u1, fieldParameter, ref x1, ref y1);
                BinaryFieldOps.ScalarLadder(qx, qy, prime, coefA, u2, fieldParameter, ref x2, ref y2);
                BinaryFieldOps.AddProjectivePoints(x1, y1, x2, y2, prime, coefA, fieldParameter, ref gx, ref gy);
            }
            else if (fieldType == FieldTypeBinary)
            {
                BinaryFieldOps.ScalarLadderMixed(gx, gy, coefA, coefB, prime, u1, fieldParameter, ref x1, ref y1);
                BinaryFieldOps.ScalarLadderMixed(qx, qy, coefA, coefB, prime, u2, fieldParameter, ref x2, ref y2);
                BinaryFieldOps.ScalarAddStep(x1, y1, x2, y2, coefA, prime, fieldParameter, ref gx, ref gy);
            }
            else
            {
                throw new CryptographicException("Unsupported field");
            }

            // point at infinity
            if (gx.Length == 0)
                return false;

            // The summed point's x coordinate reduced mod n must match r exactly; equality is the
            // only outcome that returns true.
            BigNumber2.Modulo(gx, order, ref temp);
            return BigNumber2.IsEqual(temp, r);
        }

        /// <summary>
        /// Raw ECDH key derivation: checks inputs for the TLS mode, validates this key and the
        /// peer, computes the shared secret and passes it through the KDF picked by kdf. An
        /// unrecognized kdf is left to CryptoHelper2.ComputeHashByIndex.
        /// </summary>
        private byte[] DeriveKeyRawCore(EccCurveParams peerKey, int kdf, byte[] label,
            byte[] seed, byte[] extra)
        {
            if (kdf == 12)
            { // TLS1p2
                if (label == null || seed == null || seed.Length == 0 ||
                    label.Length == 0)
                {
                    throw new CryptographicException("TLSSeed and TLSLabel must be set.");
                }
                // The seed must be exactly 64 bytes; the later label check repeats the earlier
                // test and cannot fail once that test has passed.
                if (seed.Length != 64)
                {
                    throw new CryptographicException("TLSSeed must be 64 bytes long.");
                }
                if (label == null || label.Length == 0)
                {
                    throw new CryptographicException("TLSLabel must be specified.");
                }
            }

            CheckKey();
            // The peer key is checked against this key before any secret is computed, so a
            // mismatched or invalid peer throws here.
            _keyParams.ValidatePeer(peerKey);
            // No cofactor multiplication is done for raw derivation; _useCofactor applies only in
            // the ECIES path.
            byte[] secret = ComputeSecretScalar(_keyParams.GetPrivateScalar(), peerKey, false);
            byte[] result;

            if (kdf == 12)
            {
                // Expands the secret to a fixed 48 bytes with the TLS PRF over label||seed.
                result = TlsPrf(secret, label, seed, 48);
            }
            else if (kdf == 99)
            {
                // With this mode the shared secret is returned unchanged.
                result = secret;
            }
            else
            {
                // Every other kdf value is passed, together with label, secret, seed and extra, to
                // CryptoHelper2.ComputeHashByIndex.
                result = CryptoHelper2.ComputeHashByIndex(kdf, label, secret, seed, extra);
            }

            return result;
        }

        /// <summary>
        /// Derives one hash-length key from the shared secret with ConcatKdf; the algorithm id and
        /// both party infos are required, while the supplementary infos may be null.
        /// </summary>
        private byte[] DeriveKeyConcatCore(EccCurveParams peerKey, String hashAlgorithm, byte[] algorithmId,
            byte[] partyUInfo, byte[] partyVInfo, byte[] suppPubInfo, byte[] suppPrivInfo)
        {
            byte[] secret;
            int keyLength;
            HashAlgorithm hash;
            CheckKey();
            _keyParams.ValidatePeer(peerKey);
            // The argument checks run after CheckKey and ValidatePeer, so a bad key is reported
            // before a missing party info.
            if (algorithmId == null || algorithmId.Length == 0)
                throw new CryptographicException("AlgorithmID must be specified.");
            if (partyUInfo == null || partyUInfo.Length == 0)
                throw new CryptographicException("PartyUInfo must be specified.");
            if (partyVInfo == null || partyVInfo.Length == 0)
                throw new CryptographicException("PartyVInfo  must be specified.");
            secret = ComputeSecretScalar(_keyParams.GetPrivateScalar(), peerKey, false);
            byte[] otherInfo = EccCurveParams.BuildOtherInfo(algorithmId, partyUInfo, partyVInfo, suppPubInfo, suppPrivInfo);
            hash = CryptoHelper2.CreateHashAlgorithm(hashAlgorithm);
            // The key length is one hash output, e.g. 256 / 8 = 32 bytes for SHA256, so ConcatKdf
            // runs a single round.
            keyLength = CryptoHelper2.GetHashSize(hash) / 8;
            return ConcatKdf(secret, hash, keyLength, otherInfo);
        }

        /// <summary>
        /// Builds output from Hash(counter || secret || otherInfo) blocks, with a 4-byte counter
        /// that starts at 1 and one full hash per round.
        /// </summary>
        private static byte[] ConcatKdf(byte[] secret, HashAlgorithm hash, 
            int keyLength, byte[] otherInfo)
        {
            int hashLength = CryptoHelper2.GetHashSize(hash) / 8;
            // rounds = keyLength / hashLength, floored and at least 1; with keyLength 32 and
            // hashLength 32 this gives 1 round with counter 1.
            int rounds = keyLength / hashLength;
            if (rounds < 1)
                rounds = 1;
            byte[] output = new byte[keyLength];
            if (otherInfo == null)
                otherInfo = EmptyBytes;
            for (int i = 1; i <= rounds; i++)
            {
                // Each round restarts the hash, so rounds do not share state.
                byte[] counter = StringUtil.IntToBytes(i, 4);
                hash.Initialize();
                // ONEStep
                hash.TransformBlock(counter, 0, counter.Length, counter, 0);
                hash.TransformBlock(secret, 0, secret.Length, secret, 0);
                hash.TransformFinalBlock(otherInfo, 0, otherInfo.Length);
                // Each round fills the next hashLength bytes: round i writes at (i −
                // 1)·hashLength.
                Array.Copy(CryptoHelper2.GetHashValue(hash), 0, output, (i - 1) * hashLength, hashLength);
            }
            return output;
        }

        /// <summary>
        /// Prepends the label to the seed, e.g. a 13-byte label and a 64-byte seed give 77 bytes,
        /// and expands the secret with TlsPrfFunctions.PHashMd5Sha1 to the requested length.
        /// </summary>
        private static byte[] TlsPrf(byte[] secret, byte[] label, byte[] seed, int length)
        {
            // With no label the seed array is used directly, without copying.
            byte[] labelSeed = seed;
            if (label != null && label.Length != 0)
            {
                labelSeed = new byte[seed.Length + label.Length];
                Array.Copy(label, 0, labelSeed, 0, label.Length);
                Array.Copy(seed, 0, labelSeed, label.Length, seed.Length);
            }
            return TlsPrfFunctions.PHashMd5Sha1(secret, labelSeed, length);
        }

        /// <summary>
        /// Chooses the agreement by the peer's curve: X25519 gives a 32-byte secret, X448 a 56-byte
        /// one, and every other curve the x coordinate from ScalarMultiply.
        /// </summary>
        public static byte[] ComputeSecretScalar(byte[] privateScalar, EccCurveParams peerKey, bool useCofactor)
        {
            if (peerKey.IsX25519())
            {
                byte[] result = new byte[32];
                WordOps.X25519(privateScalar, peerKey.PublicKey, result);
                return result;
            }
            else if (peerKey.IsX448())
            {
                byte[] result = new byte[56];
                WordOps.X448(privateScalar, peerKey.PublicKey, result);
                return result;
            }
            else
            return ScalarMultiply(privateScalar, peerKey, useCofactor)[0];
        }

        /// <summary>
        /// Multiplies the peer's public point by the scalar and returns x and y as big-endian byte
        /// arrays sized to the field, index 0 for x and index 1 for y.
        /// </summary>
        public static byte[][] ScalarMultiply(byte[] scalar, EccCurveParams peerKey, bool useCofactor)
        {
            CurveInfo curve;
            curve = peerKey.GetCurveInfo();
            byte[] publicX = peerKey.PublicX;
            byte[] publicY = peerKey.PublicY;
            byte[] scalarBytes = scalar;
            byte[] orderBytes = curve.Order;
            byte[] primeBytes = curve.Prime;
            byte[] aBytes = curve.A;
            byte[] bBytes = curve.B;
            int fieldParameter = curve.FieldParameter;
            int fieldType = curve.FieldType;
            BigNumber2 qx = new BigNumber2();
            BigNumber2 qy = new BigNumber2();
            BigNumber2 coefA = new BigNumber2();
            BigNumber2 coefB = new BigNumber2();
            BigNumber2 order = new BigNumber2();
            BigNumber2 prime = new BigNumber2();
            BigNumber2 k = new BigNumber2();
            BigNumber2 resultX = new BigNumber2();
            BigNumber2 resultY = new BigNumber2();
            BigNumber2.FromBytesRange(publicX, 0, publicX.Length, qx);
            BigNumber2.FromBytesRange(publicY, 0, publicY.Length, qy);
            BigNumber2.FromBytesRange(orderBytes, 0, orderBytes.Length, order);
            BigNumber2.FromBytesRange(scalarBytes, 0, scalarBytes.Length, k);
            BigNumber2.FromBytesRange(primeBytes, 0, primeBytes.Length, prime);
            BigNumber2.FromBytesRange(aBytes, 0, aBytes.Length, coefA);
            BigNumber2.FromBytesRange(bBytes, 0, bBytes.Length, coefB);

            // Multiplies k by the cofactor through repeated addition: with cofactor 4 the loop
            // runs for i = 2, 3, 4 and adds the original three times, giving 4k.
            if (useCofactor && curve.Cofactor > 1)
            {
                BigNumber2 original = new BigNumber2();
                BigNumber2.CopyFrom(ref original, k);
                for (int i = 2; i <= curve.Cofactor; i++)
                    BigNumber2.Add(k, original, k);
            }

            // As elsewhere, the field type picks the ladder, and any other field type throws.
            if (fieldType == FieldTypePrime)
                BinaryFieldOps.ScalarLadder(qx, qy, prime, coefA, k, fieldParameter, ref resultX, ref resultY);
            else if (fieldType == FieldTypeBinary)
                BinaryFieldOps.ScalarLadderMixed(qx, qy, coefA, coefB, prime, k, fieldParameter, ref resultX, ref resultY);
            else
            {
                throw new CryptographicException("Unsupported field");
            }

            // x is first written with resultX.Length·4 bytes and then cut to the field size from
            // the left, e.g. a 521-bit field keeps the last (521 + 7) >> 3 = 66 bytes.
            int byteCount = resultX.Length * 4;
            byte[] xBytes = BinaryFieldOps.ToByteArrayPadded(resultX, byteCount);

            int fieldLength = curve.GetFieldBits();
            fieldLength = fieldLength + 7 >> 3;
            byte[][] result = new byte[2][];

            // Only leading bytes are dropped; when xBytes is already no longer than the field size
            // it is returned as is and may be shorter than fieldLength.
            if (xBytes.Length > fieldLength)
            {
                result[0] = new byte[fieldLength];
                Array.Copy(xBytes, xBytes.Length - fieldLength, result[0], 0, fieldLength);
            }
            else
                result[0] = xBytes;

            // y, unlike x, is always padded to exactly fieldLength bytes.
            result[1] = BinaryFieldOps.ToByteArrayPadded(resultY, fieldLength);

            return result;
        }


        /// <summary>
        /// Prepares one ECIES encryption or decryption and must run before Encrypt, Decrypt or the
        /// block methods. It stores the settings, builds the HMAC for non-GCM modes, and when
        /// encrypting with a block cipher generates the ephemeral key and derives the cipher right
        /// away. Decryption and XOR mode wait until the ephemeral key or message is known.
        /// </summary>
        public void Configure(byte[] iv, int keySize, int macKeySize, int encryptionAlgorithm, int kdfHashAlgorithm, int macAlgorithm,
            byte[] macSharedInfo, int kdfCounterStart,
            byte[] kdfSharedInfo, bool useCofactor, bool encrypt, bool useTruncatingKdf, bool discardMacKey)
        {
            // Edwards and Montgomery keys are rejected because this scheme works with Weierstrass
            // points.
            if (_keyParams.IsEdwardsType() || _keyParams.IsMontgomeryType())
                throw new PdfException("ECIES is not supported for this algorithm.");

            // Encrypting needs the recipient's public key and decrypting needs the private key;
            // both cases throw the same message.
            if (encrypt && !_keyParams.HasPublicKey())
                throw new PdfException("ECC key not set.");
            if (!encrypt && !_keyParams.HasPrivateKey())
                throw new PdfException("ECC key not set.");

            _keySize = keySize;
            _macKeySize = macKeySize;
            _encryptionAlgorithm = encryptionAlgorithm;
            _kdfHashAlgorithm = kdfHashAlgorithm;
            _kdfCounterStart = kdfCounterStart;
            _iv = iv;
            _macSharedInfo = macSharedInfo;
            _kdfSharedInfo = kdfSharedInfo;
            _useCofactor = useCofactor;
            // Clearing the ephemeral key makes DecryptBlocks start collecting a new sender key and
            // stops a stale encrypt key from being written.
            _ephemeralKey = null;
            _useTruncatingKdf = useTruncatingKdf;
            _discardMacKey = discardMacKey;

            // AES-GCM authenticates by its own tag, so no HMAC is created for it; every other mode
            // needs a valid macAlgorithm index 0 to 5 or throws.
            if (encryptionAlgorithm != EncryptionAesGcm)
            {
                if (macAlgorithm == 0)
                {
                    _hmac = (HmacBase)CryptoHelper2.CreateKeyedHashAlgorithm("HMACSHA1");
                }
                else if (macAlgorithm == 1)
                {
                    _hmac = (HmacBase)CryptoHelper2.CreateKeyedHashAlgorithm("HMACSHA224");
                }
                else if (macAlgorithm == 2)
                {
                    _hmac = (HmacBase)CryptoHelper2.CreateKeyedHashAlgorithm("HMACSHA256");
                }
                else if (macAlgorithm == 3)
                {
                    _hmac = (HmacBase)CryptoHelper2.CreateKeyedHashAlgorithm("HMACSHA384");
                }
                else if (macAlgorithm == 4)
                {
                    _hmac = (HmacBase)CryptoHelper2.CreateKeyedHashAlgorithm("HMACSHA512");
                }
                else if (macAlgorithm == 5)
                {
                    _hmac = (HmacBase)CryptoHelper2.CreateKeyedHashAlgorithm("HMACRIPEMD160");
                }
                else
                {
                    throw new PdfException("Invalid HMAC algorithm.");
                }
                ((HashAlgorithm)_hmac).Initialize();
            }

            // For the block ciphers the ephemeral public key is generated and encoded now and
            // written by the first EncryptBlocks or FinishEncryption call; XOR mode generates it
            // later inside EncryptXor.
            if (encrypt)
            {
                if (_encryptionAlgorithm != EncryptionXor)
                {
                    EccCurveParams ephemeral;
                    ephemeral = EccCurveParams.Generate(_keyParams.CurveId);
                    _ephemeralKey = ephemeral.GetEncodedPublicKey(false);

                    // The derivation pairs the ephemeral private key with the recipient's public
                    // key; the decrypt side pairs its own private key with the ephemeral public
                    // key.
                    SetupCipher(ephemeral.PrivateKey, _keyParams, _ephemeralKey, true, 0);
                }
            }
            else
            {
                // Expected encoded key length is 2·ceil(bits/8) + 1 for prime fields, e.g. a
                // 256-bit prime gives 2·32 + 1 = 65; binary fields use (bits + 6) >> 3, so a bit
                // count of 164 gives 2·21 + 1 = 43.
                CurveInfo curve = _keyParams.GetCurveInfo();
                if (curve.FieldType == FieldTypePrime)
                    _ephemeralKeyLength = ((CurveInfo.CountBits(curve.Prime) + 7 >> 3) << 1) + 1;
                else
                    _ephemeralKeyLength = (((CurveInfo.CountBits(curve.Prime) + 7 - 1) >> 3) << 1) + 1;
            }

        }

        /// <summary>
        /// One-shot encryption: the whole message through EncryptBlocks followed by
        /// FinishEncryption, concatenated as ephemeral key, ciphertext, then MAC or tag.
        /// </summary>
        public byte[] Encrypt(byte[] data)
        {
            if (_encryptionAlgorithm == EncryptionXor)
                return EncryptXor(data);
            byte[] body = EncryptBlocks(data, 0, data.Length);
            byte[] tail = FinishEncryption();
            return StringUtil.Concat(body, tail);

        }


        /// <summary>
        /// One-shot decryption mirroring Encrypt; the tail from FinishDecryption is appended only
        /// when it is non-empty.
        /// </summary>
        public byte[] Decrypt(byte[] data)
        {
            if (_encryptionAlgorithm == EncryptionXor)
                return DecryptXor(data);
            byte[] body = DecryptBlocks(data, 0, data.Length);
            byte[] tail = FinishDecryption();
            if (tail == null || tail.Length == 0)
                return body;

            return StringUtil.Concat(body, tail);
        }

        /// <summary>
        /// Streams ciphertext in whole blocks. The first call after Configure also writes the
        /// ephemeral key, and leftover bytes under one block wait in _pending for the next call or
        /// FinishEncryption. For CBC the HMAC is updated over each ciphertext piece as it is
        /// produced.
        /// </summary>
        public byte[] EncryptBlocks(byte[] data, int offset, int count)
        {
            bool first;
            first = false;
            if (_cipherTransform == null)
                throw new PdfException("ECIES not initialized.");

            // The key's presence marks the first call, because it is cleared after it is written.
            if (_ephemeralKey != null)
                first = true; // ephemeral public key goes first
            if (!first)
            {
                // Later calls with no data return an empty array and leave _pending untouched.
                if (count == 0)
                {
                    return EmptyBytes;
                }
            }

            bool gcm = _encryptionAlgorithm == EncryptionAesGcm;
            int blockSize = CryptoHelper2.GetInputBlockSize(_cipherTransform);
            int pendingLength = _pending == null ? 0 : _pending.Length;

            int outputLength;
            if (first)
            {
                // On the first call _pending is not counted: e.g. a 65-byte key, 16-byte blocks
                // and 40 input bytes give 65 + 32 = 97 output bytes, with 8 bytes left pending.
                outputLength = _ephemeralKey.Length + (count / blockSize * blockSize);
            }
            else
            {
                // Later calls count carried bytes: 8 pending plus 10 new is 18, giving 16 output
                // bytes and 2 left over.
                outputLength = (count + pendingLength) / blockSize * blockSize;
            }

            byte[] output = new byte[outputLength];
            int outputOffset = 0;
            if (first)
            {
                Array.Copy(_ephemeralKey, 0, output, outputOffset, _ephemeralKey.Length);
                outputOffset += _ephemeralKey.Length;
                // Cleared right after copying so that later calls and FinishEncryption do not
                // write the key a second time.
                _ephemeralKey = null;
            }
            int transformed;
            byte[] input;
            int inputOffset;
            int inputLength;
            if (pendingLength > 0)
            { // have to combine previously extra bytes with the new data
                inputLength = pendingLength + count;
                inputOffset = 0;
                input = new byte[inputLength];
                Array.Copy(_pending, 0, input, 0, pendingLength);
                Array.Copy(data, offset, input, pendingLength, count);
                _pending = null;
            }
            else
            {
                input = data;
                inputOffset = offset;
                inputLength = count;
            }

            // Hands over every whole block in one TransformBlock call and advances by the bytes
            // actually transformed; any transform failure is rethrown as a CryptographicException
            // carrying only the message.
            while (inputLength / blockSize > 0)
            {
                try
                {
                    transformed = _cipherTransform.TransformBlock(input, inputOffset, inputLength / blockSize * blockSize, output, outputOffset);
                }
                catch (Exception ex)
                {
                    throw new CryptographicException(ex.Message);
                }

                // Encrypt-then-MAC: the HMAC sees the ciphertext just written, not the plaintext;
                // GCM gets its tag from the cipher instead.
                if (!gcm)
                {
                    ((HashAlgorithm)_hmac).TransformBlock(output, outputOffset, transformed, output, outputOffset);
                }
                outputOffset += transformed;
                inputOffset += transformed;
                inputLength -= transformed;
            }
            if (inputLength > 0)
            { // have to save extra bytes; it may have been last and not even a single block
                _pending = new byte[inputLength];
                Array.Copy(input, inputOffset, _pending, 0, inputLength);
            }

            return output;
        }

        /// <summary>
        /// Closes an encryption: writes the ephemeral key if no block call did, encrypts the
        /// pending tail with padding, then appends the GCM tag or the HMAC over all ciphertext. It
        /// clears the transform, HMAC and pending state, so the next message needs Configure again.
        /// </summary>
        public byte[] FinishEncryption()
        {
            bool hasEphemeralKey = _ephemeralKey != null;
            int blockSize = CryptoHelper2.GetInputBlockSize(_cipherTransform); 
            int pendingLength = _pending == null ? 0 : _pending.Length;
            bool gcm = _encryptionAlgorithm == EncryptionAesGcm;
            int outputLength;
            // Worst-case sizes: GCM emits pending bytes plus a 16-byte tag; CBC emits at most one
            // padded block plus the MAC, e.g. 16 + 32 = 48 bytes with AES and HMAC-SHA256.
            if (gcm)
            {
                outputLength = pendingLength + TagSize;
            }
            else
            {
                outputLength = blockSize + CryptoHelper2.GetHashSize(_hmac) / 8;
            }
            if (hasEphemeralKey)
            {
                outputLength += _ephemeralKey.Length;
            }
            byte[] output = new byte[outputLength];
            int outputOffset = 0;
            if (hasEphemeralKey)
            {
                Array.Copy(_ephemeralKey, 0, output, outputOffset, _ephemeralKey.Length);
                outputOffset += _ephemeralKey.Length;
            }
            // TransformFinalBlock needs a non-null array even when nothing is pending; with PKCS7
            // an empty input still yields one full padding block.
            if (_pending == null)
            {
                _pending = EmptyBytes;
            }
            byte[] final;

            try
            {
                final = _cipherTransform.TransformFinalBlock(_pending, 0, pendingLength);
            }
            catch (Exception ex)
            {
                throw new CryptographicException(ex.Message);
            }

            Array.Copy(final, 0, output, outputOffset, final.Length);

            outputOffset += final.Length;
            if (gcm)
            {
                // The GCM tag is only available after the final block has been transformed, so
                // this order must stay.
                byte[] tag = ((IDisposableTransform)_cipherTransform).GetFinal();
                Array.Copy(tag, 0, output, outputOffset, tag.Length);
            }
            else
            {
                ((HashAlgorithm)_hmac).TransformBlock(final, 0, final.Length, final, 0);
                // The final ciphertext block must reach the HMAC before ComputeMac finalizes it,
                // so the MAC covers the complete ciphertext.
                byte[] mac = ComputeMac(_hmac, _macSharedInfo, _standardLayout);
                Array.Copy(mac, 0, output, outputOffset, mac.Length);
            }
            // Clearing these makes further EncryptBlocks calls throw "ECIES not initialized."
            // until Configure runs again.
            _cipherTransform = null;
            _hmac = null;
            _pending = null;
            return output;
        }

        /// <summary>
        /// Streaming decryption. It first gathers the sender's ephemeral key, possibly across
        /// several calls, and derives the cipher once the key is complete. After that it always
        /// holds back the trailing tag plus one block, because FinishDecryption needs the last
        /// block for padding removal and the tag for checking.
        /// </summary>
        public byte[] DecryptBlocks(byte[] data, int offset, int count)
        {
            // An empty call returns at once, even before the ephemeral key is complete.
            if (count == 0)
            {
                return EmptyBytes;
            }

            int length, available, position;
            byte[] buffer;
            bool gcm;
            int tagLength;
            byte[] output;
            // While the key is incomplete, incoming bytes go to the key first; pending data is not
            // consulted on this path.
            if (_ephemeralKey == null || _ephemeralKey.Length < _ephemeralKeyLength)
            {
                int have = _ephemeralKey == null ? 0 : _ephemeralKey.Length;

                // Takes only the bytes still missing, e.g. 40 of 65 key bytes held and 100
                // arriving: 25 go to the key and 75 remain for data.
                length = Math.Min(count, _ephemeralKeyLength - have);

                byte[] key = new byte[length + have];
                if (have > 0)
                {
                    Array.Copy(_ephemeralKey, 0, key, 0, have);
                }
                Array.Copy(data, offset, key, have, length);
                offset += length;
                _ephemeralKey = key;
                // The cipher is set up only once the key has exactly the expected length; until
                // then DecryptBlocks keeps returning empty output.
                if (_ephemeralKeyLength == _ephemeralKey.Length)
                {
                    // The assembled key must begin with byte 4, otherwise the stream is rejected
                    // as having no public key.
                    if (_ephemeralKey[0] != 4)
                    {
                        throw new PdfException("Public key not found");
                    }
                    // XOR mode has no block cipher and is handled only through Decrypt, so
                    // reaching it here throws.
                    if (_encryptionAlgorithm == EncryptionXor)
                    { // not supported in stream mode
                        throw new PdfException("Stream mode is not supported for XOR.");
                    }
                    EccCurveParams ephemeral = new EccCurveParams();
                    ephemeral.CurveId = _keyParams.CurveId;
                    ephemeral.SetEncodedPublicKey(_ephemeralKey);
                    SetupCipher(_keyParams.PrivateKey, ephemeral, _ephemeralKey, false, 0);
                }
                // Bytes left after the key become the working buffer; if none are left the call
                // returns empty output.
                length = count - length;
                if (length > 0)
                {
                    _pending = new byte[length];
                    Array.Copy(data, offset, _pending, 0, length);
                    buffer = _pending;
                    position = 0;
                    available = length;
                }
                else
                {
                    return EmptyBytes;
                }

            }
            else
            {
                // Once the key is complete, carried bytes are joined with the new data so the
                // block arithmetic sees one continuous run.
                int pendingLength = _pending == null ? 0 : _pending.Length;
                if (pendingLength > 0)
                {
                    available = pendingLength + count;
                    position = 0;
                    buffer = new byte[available];
                    Array.Copy(_pending, 0, buffer, 0, pendingLength);
                    Array.Copy(data, offset, buffer, pendingLength, count);
                }
                else
                {
                    buffer = data;
                    position = offset;
                    available = count;
                }
            }

            gcm = _encryptionAlgorithm == EncryptionAesGcm;

            // The tag length depends on the mode: 16 bytes for GCM, the HMAC output length
            // otherwise (e.g. 32 for HMAC-SHA256).
            tagLength = gcm ? TagSize : CryptoHelper2.GetHashSize(_hmac) / 8;
            output = EmptyBytes;
            if (available > tagLength)
            { // sanity check
                int remaining = available - tagLength;
                int blockSize = CryptoHelper2.GetInputBlockSize(_cipherTransform);
                // Example with 16-byte blocks and a 32-byte MAC: 80 bytes available leave 48 of
                // ciphertext, 48 / 16 − 1 = 2 blocks are decrypted now, and 48 bytes (one block
                // plus the tag) stay pending.
                int blocks = (remaining / blockSize) - 1; // need to keep the last block because it is saved for TransformFinalBlock; also keep in mind cbc padding
                if (blocks > 0)
                {
                    output = new byte[blocks * blockSize];
                    int outputOffset = 0;

                    // The HMAC takes in exactly the ciphertext that is about to be decrypted, so
                    // the carried block and tag are added to it later in FinishDecryption.
                    if (!gcm)
                    {
                        ((HashAlgorithm)_hmac).TransformBlock(buffer, position, output.Length, buffer, 0);
                    }

                    while (blocks > 0)
                    {
                        try
                        {
                            length = _cipherTransform.TransformBlock(buffer, position, blocks * blockSize, output, outputOffset);
                        }
                        catch (Exception ex)
                        {
                            throw new CryptographicException(ex.Message);
                        }

                        outputOffset += length;
                        position += blocks * blockSize;
                        available -= blocks * blockSize;
                        remaining -= blocks * blockSize;
                        // After one pass fewer than two blocks remain beyond the tag, so this
                        // recomputes to 0 and the loop runs once per call.
                        blocks = remaining / blockSize - 1;
                    }

                    // If TransformBlock produced fewer bytes than requested, the output array is
                    // cut to the bytes actually written.
                    if (outputOffset < output.Length)
                    {
                        Array.Resize(ref output, outputOffset);
                    }

                } // nothing to transform yet if nothing
            }
            // Everything not consumed, including the tag, becomes the new carry for the next call
            // or for FinishDecryption.
            _pending = new byte[available];

            Array.Copy(buffer, position, _pending, 0, available);

            return output;
        }

        /// <summary>
        /// Finishes a decryption from the carried bytes, whose last tagLength bytes are the tag.
        /// GCM hands the tag to the transform and lets the final decrypt check it; CBC completes
        /// the HMAC over the remaining ciphertext, compares it, and decrypts only after a match.
        /// </summary>
        public byte[] FinishDecryption()
        {
            bool gcm;
            int tagLength;
            byte[] result;

            gcm = _encryptionAlgorithm == EncryptionAesGcm;
            if (!gcm)
            {
                if (_hmac == null)
                {
                    throw new CryptographicException("Invalid cipher.");
                }
            }

            tagLength = gcm ? TagSize : CryptoHelper2.GetHashSize(_hmac) / 8;
            result = EmptyBytes;

            // Fewer carried bytes than a tag means the stream was cut short, and it is rejected
            // before any decryption.
            if (_pending == null || _pending.Length < tagLength)
            {
                throw new CryptographicException("Invalid cipher.");
            }

            // Continuing the DecryptBlocks example, 48 pending bytes minus a 32-byte MAC leave 16
            // bytes of ciphertext for the final padded block.
            int dataLength = _pending.Length - tagLength;
            byte[] tag, plain, mac;
            if (gcm)
            {
                tag = new byte[TagSize];
                // The tag has to be set on the transform before TransformFinalBlock, which is
                // where the GCM check takes place.
                Array.Copy(_pending, dataLength, tag, 0, TagSize);
                ((IDisposableTransform)_cipherTransform).SetFinal(tag);

                try
                {
                    plain = _cipherTransform.TransformFinalBlock(_pending, 0, dataLength);
                }
                catch (Exception ex)
                {
                    throw new CryptographicException(ex.Message);
                }
                return plain;
            }
            else
            {
                // The rest of the ciphertext completes the MAC input started in DecryptBlocks.
                if (dataLength > 0)
                {
                    ((HashAlgorithm)_hmac).TransformBlock(_pending, 0, dataLength, _pending, 0);
                }
                mac = ComputeMac(_hmac, _macSharedInfo, _standardLayout);
                // The tag is compared before decryption, and the plaintext is returned only if it
                // matches.
                if (!MacEquals(mac, _pending, dataLength, mac.Length))
                {
                    throw new CryptographicException("Failed to decrypt.");
                }

                // A message with no remaining ciphertext returns empty output after a successful
                // MAC check, without calling the transform.
                if (dataLength > 0)
                {
                    try
                    {
                        result = _cipherTransform.TransformFinalBlock(_pending, 0, dataLength);
                    }
                    catch (Exception ex)
                    {
                        throw new CryptographicException(ex.Message);
                    }
                }

                return result;
            }
        }


        /// <summary>
        /// Derives the symmetric keys for one message: picks the KDF hash and cipher, computes the
        /// shared secret, runs the KDF, and splits the output into cipher key and MAC key (for GCM
        /// the second part becomes the IV). It sets _cipherTransform, keys _hmac, and returns the
        /// XOR mask in XOR mode and null otherwise.
        /// </summary>
        private byte[] SetupCipher(byte[] privateKey, EccCurveParams publicKey, byte[] ephemeralKey, bool encrypt, int xorLength)
        {
            HashAlgorithm kdfHash;

            // The KDF hash is a fresh instance each time, separate from the HMAC chosen in
            // Configure.
            if (_kdfHashAlgorithm == 0)
            {
                kdfHash = CryptoHelper2.CreateHashAlgorithm("SHA1");
            }
            else if (_kdfHashAlgorithm == 1)
            {
                kdfHash = CryptoHelper2.CreateHashAlgorithm("SHA224");
            }
            else if (_kdfHashAlgorithm == 2)
            {
                kdfHash = CryptoHelper2.CreateHashAlgorithm("SHA256");
            }
            else if (_kdfHashAlgorithm == 3)
            {
                kdfHash = CryptoHelper2.CreateHashAlgorithm("SHA384");
            }
            else if (_kdfHashAlgorithm == 4)
            {
                kdfHash = CryptoHelper2.CreateHashAlgorithm("SHA512");
            }
            else
            {
                throw new PdfException("Invalid hash algorithm.");
            }

            SymmetricAlgorithm cipher;
            // 3DES and AES run in CBC mode; the padding mode is applied later, just before the
            // transform is created.
            if (_encryptionAlgorithm == EncryptionTripleDes)
            {
                cipher = CryptoHelper2.CreateSymmetricAlgorithm("3DES");
                CryptoHelper2.SetCipherMode(cipher, CipherMode.CBC);
                CryptoHelper2.SetKeySize(cipher, 192);
            }
            else if (_encryptionAlgorithm == EncryptionAes)
            {
                cipher = CryptoHelper2.CreateSymmetricAlgorithm("AES");
                CryptoHelper2.SetCipherMode(cipher, CipherMode.CBC);
                CryptoHelper2.SetKeySize(cipher, _keySize);
            }
            else if (_encryptionAlgorithm == EncryptionAesGcm)
            { // AES-GCM
                cipher = CryptoHelper2.CreateSymmetricAlgorithm("aes-gcm");
                CryptoHelper2.SetKeySize(cipher, _keySize);
                ((AuthenticatedCipherBase)cipher).SetTagSize(128);
            }
            else if (_encryptionAlgorithm == EncryptionXor) {
                // XOR mode has no cipher object; the derived cipher-key bytes become the mask.
                cipher = null; // will use hmac; no encryption here 
            }else{
                throw new PdfException("Unsupported encryption algorithm.");
            }

            int macKeyLength;
            // MAC part length, e.g. a _macKeySize of 256 gives 32 bytes; for GCM without a size it
            // is the 16-byte tag size, otherwise the HMAC output size.
            if (_macKeySize > 0)
            {
                macKeyLength = _macKeySize / 8;
            }
            else if (_encryptionAlgorithm == EncryptionAesGcm)
            {
                macKeyLength = TagSize;
            }
            else
            {
                macKeyLength = CryptoHelper2.GetHashSize(_hmac) / 8;
            }

            int cipherKeyLength;
            // In XOR mode the cipher part is as long as the message (xorLength); otherwise it
            // follows the cipher's key size, e.g. 192 / 8 = 24 bytes for 3DES.
            if (_encryptionAlgorithm == EncryptionXor)
            {
                cipherKeyLength = xorLength;
            }
            else
            {
                cipherKeyLength = CryptoHelper2.GetKeySize(cipher) / 8;
            }

            byte[] derived;
            byte[] secret = ComputeSecretScalar(privateKey, publicKey, _useCofactor);

            // GCM feeds the ephemeral key into the KDF as shared info and never prefixes it to the
            // secret.
            if (_encryptionAlgorithm == EncryptionAesGcm)
            {
                derived = Kdf2(secret, ephemeralKey, kdfHash, cipherKeyLength + macKeyLength, _kdfCounterStart);
            }
            else
            {
                // The secret fed to the KDF becomes ephemeral key || shared secret, e.g. 65 + 32 =
                // 97 bytes on a 256-bit prime curve.
                if (_standardLayout)
                {
                    derived = new byte[ephemeralKey.Length + secret.Length];
                    Array.Copy(ephemeralKey, 0, derived, 0, ephemeralKey.Length);
                    Array.Copy(secret, 0, derived, ephemeralKey.Length, secret.Length);
                    secret = derived;
                }
                if (_useTruncatingKdf)
                {
                    derived = Kdf2Alt(secret, _kdfSharedInfo, kdfHash, cipherKeyLength + macKeyLength, _kdfCounterStart);
                }
                else
                {
                    derived = Kdf2(secret, _kdfSharedInfo, kdfHash, cipherKeyLength + macKeyLength, _kdfCounterStart);
                }
            }

            byte[] cipherKey = new byte[cipherKeyLength];
            byte[] macKey = new byte[macKeyLength];

            // In XOR mode the standard layout puts the MAC key first and the mask after it; the
            // other layout reverses the order.
            if (_encryptionAlgorithm == EncryptionXor)
            {
                if (_standardLayout)
                {
                    Array.Copy(derived, 0, macKey, 0, macKeyLength);
                    Array.Copy(derived, macKeyLength, cipherKey, 0, cipherKeyLength);
                }
                else
                {
                    Array.Copy(derived, 0, cipherKey, 0, cipherKeyLength);
                    Array.Copy(derived, cipherKeyLength, macKey, 0, macKeyLength);
                }
            }
            else
            {
                // For the ciphers the cipher key always comes first in the derived bytes, followed
                // by the MAC key.
                Array.Copy(derived, 0, cipherKey, 0, cipherKeyLength);
                // When _discardMacKey is set, macKey keeps the contents it was allocated with
                // instead of the derived bytes.
                if (!_discardMacKey)
                { // don't discard hmac tag
                    Array.Copy(derived, cipherKeyLength, macKey, 0, macKeyLength);
                }
            }

            AuthenticatedCipherBase gcmCipher;

            if (_encryptionAlgorithm == EncryptionAesGcm)
            {
                gcmCipher = (AuthenticatedCipherBase)cipher;

                gcmCipher.SetKey(cipherKey);

                // The second derived part, 16 bytes by default, is the GCM IV, so each ephemeral
                // key yields its own IV.
                gcmCipher.SetIv(macKey);
                if (encrypt)
                {
                    _cipherTransform = gcmCipher.CreateEncryptor();
                }
                else
                {
                    _cipherTransform = gcmCipher.CreateDecryptor();
                }

                return null;
            }

            // XOR mode only needs the HMAC keyed; the caller does the masking with the returned
            // bytes.
            if (_encryptionAlgorithm == EncryptionXor)
            {
                _hmac.ApplyKey(macKey);
                return cipherKey;
            }

            byte[] iv;

            _hmac.ApplyKey(macKey);
            // A configured non-empty IV is used as given; otherwise a new array of one block (16
            // bytes for AES, 8 for 3DES) is used.
            if (_iv != null && _iv.Length != 0)
            {
                iv = _iv;
            }
            else
            {
                iv = new byte[CryptoHelper2.GetBlockSize(cipher) / 8];
            }

            CryptoHelper2.SetPaddingMode(cipher, _paddingMode);
            if (encrypt)
            {
                _cipherTransform = cipher.CreateEncryptor(cipherKey, iv);
            }
            else
            {
                _cipherTransform = cipher.CreateDecryptor(cipherKey, iv);
            }

            return null;
        }

        /// <summary>
        /// Encrypts a whole message in XOR mode: a new ephemeral key, a mask of the message's
        /// length from the KDF, the masked bytes, then the HMAC over them. Layout is key || masked
        /// data || MAC, e.g. 65 + 10 + 32 = 107 bytes.
        /// </summary>
        private byte[] EncryptXor(byte[] data)
        {
            int length = data.Length;
            EccCurveParams ephemeral = EccCurveParams.Generate(_keyParams.CurveId);
            _ephemeralKey = ephemeral.GetEncodedPublicKey(false);
            _ephemeralKeyLength = _ephemeralKey.Length;
            // Passing the message length makes SetupCipher derive exactly that many mask bytes.
            byte[] mask = SetupCipher(ephemeral.PrivateKey, _keyParams, _ephemeralKey, true, length);
            int macLength = CryptoHelper2.GetHashSize(_hmac) / 8;
            byte[] output = new byte[_ephemeralKeyLength + length + macLength];
            int position = 0;

            Array.Copy(_ephemeralKey, 0, output, position, _ephemeralKeyLength);
            position += _ephemeralKeyLength;
            for (int i = 0; i < length; i++)
            {
                output[position++] = (byte)((data[i] ^ mask[i]) & 0xff);
            }
            ((HashAlgorithm)_hmac).TransformBlock(output, _ephemeralKeyLength, length, output, _ephemeralKeyLength);
            // The MAC covers only the masked bytes written just before it, not the ephemeral key.
            byte[] mac = ComputeMac(_hmac, _macSharedInfo, _standardLayout);
            Array.Copy(mac, 0, output, position, mac.Length);
            // All per-message state is released, so another XOR message needs Configure again to
            // rebuild the HMAC.
            ephemeral.Clear();
            _ephemeralKey = null;
            _cipherTransform = null;
            _hmac = null;
            return output;
        }

        /// <summary>
        /// Reverses EncryptXor. It relies on _ephemeralKeyLength from Configure to find the key,
        /// derives the same mask, unmasks, then checks the HMAC over the masked bytes; on a
        /// mismatch the unmasked output is discarded and an exception is thrown.
        /// </summary>
        private byte[] DecryptXor(byte[] data)
        {
            int macLength = CryptoHelper2.GetHashSize(_hmac) / 8;
            // The input has to hold at least the key and the MAC, e.g. 65 + 32 bytes; shorter
            // input throws.
            int length = data.Length - _ephemeralKeyLength - macLength;
            if (length < 0)
            {
                throw new PdfException("Invalid cipher.");
            }
            _ephemeralKey = StringUtil.SubArray(data, 0, _ephemeralKeyLength);
            EccCurveParams ephemeral = new EccCurveParams();
            ephemeral.CurveId = _keyParams.CurveId;
            ephemeral.SetEncodedPublicKey(_ephemeralKey);
            byte[] mask = SetupCipher(_keyParams.PrivateKey, ephemeral, _ephemeralKey, false, length);

            byte[] output = new byte[length];
            for (int i = 0; i < length; i++)
            {
                output[i] = (byte)((mask[i] ^ data[_ephemeralKeyLength + i]) & 0xff);
            }
            ((HashAlgorithm)_hmac).TransformBlock(data, _ephemeralKeyLength, length, data, _ephemeralKeyLength);
            byte[] mac = ComputeMac(_hmac, _macSharedInfo, _standardLayout);
            if (!MacEquals(mac, data, _ephemeralKeyLength + length, macLength))
            {
                throw new CryptographicException("Failed to decrypt.");
            }
            return output;
        }

        /// <summary>
        /// ORs together the XOR of every byte pair, so the loop always runs the full length and
        /// does not stop at the first difference.
        /// </summary>
        private static bool MacEquals(byte[] expected, byte[] data, int offset, int length)
        {
            int diff = 0;
            for (int i = 0; i < length; i++)
            {
                diff |= expected[i] ^ data[offset + i];
            }
            return diff == 0;
        }



        /// <summary>
        /// Signs with Ed25519 or Ed448 according to the curve; the secret and public key must both
        /// exist and have equal length. With Ed25519 an empty context picks plain signing and a
        /// non-empty one the context variant; Ed448 always passes the context, even when empty.
        /// </summary>
        public byte[] ComputeEdSignature(byte[] data, bool prehashed, byte[] context)
        {
            if (_keyParams.SecretKey == null || _keyParams.PublicKey == null ||
                _keyParams.SecretKey.Length != _keyParams.PublicKey.Length)
            {
                throw new CryptographicException("Bad key material.");
            }
            // The signature array is allocated at the exact size the sign routines check for: 64
            // bytes for Ed25519.
            if (_keyParams.IsEd25519())
            {
                byte[] signature = new byte[SignatureLength];

                if (prehashed)
                {
                    SignEd25519Ph(data, 0, data.Length, true, context, _keyParams.PublicKey, _keyParams.SecretKey, signature);
                }
                else
                {
                    if (context == null || context.Length == 0)
                        SignEd25519(data, 0, data.Length, _keyParams.PublicKey, _keyParams.SecretKey, signature);
                    else
                        SignEd25519Ctx(data, 0, data.Length, context, _keyParams.PublicKey, _keyParams.SecretKey, signature);
                }
                return signature;
            }
            else if (_keyParams.IsEd448())
            {
                // Ed448 signatures use the full 114-byte layout; SignEd448 requires this exact
                // length.
                byte[] signature = new byte[Ed448SignatureLength];

                if (prehashed)
                {
                    SignEd448Ph(data, 0, data.Length, true, context, _keyParams.PublicKey, _keyParams.SecretKey, signature);
                }
                else
                {
                    SignEd448(data, 0, data.Length, context, _keyParams.PublicKey, _keyParams.SecretKey, signature);
                }
                return signature;

            }
            throw new CryptographicException("Bad key material.");
        }

        /// <summary>
        /// Checks an Ed25519 or Ed448 signature, returning false for a missing key, a wrong key or
        /// signature length, or an unknown curve. An over-long context can still make the inner
        /// routines throw.
        /// </summary>
        public bool VerifyEdSignature(byte[] data, byte[] signature, bool prehashed, byte[] context)
        {
            // The public key length must match what the curve expects before any decoding is
            // tried.
            if (_keyParams.PublicKey == null || _keyParams.PublicKey.Length != _keyParams.GetPublicKeyLength())
                return false;
            if (_keyParams.IsEd25519())
            {
                // Length mismatches turn into false here, before the inner routine, which would
                // otherwise throw.
                if (signature.Length != SignatureLength)
                    return false;

                if (prehashed)
                {
                    // The prehashed path treats data as a 64-byte digest and requires exactly that
                    // length.
                    return VerifyEd25519Ph(data, 0, data.Length, true, context, _keyParams.PublicKey, signature);
                }
                else
                {
                    if (context == null || context.Length == 0)
                        return VerifyEd25519(data, 0, data.Length, _keyParams.PublicKey, signature);
                    else
                        return VerifyEd25519Ctx(data, 0, data.Length, context, _keyParams.PublicKey, signature);

                }
            }
            else if (_keyParams.IsEd448())
            {
                // Ed448 requires 114 bytes; the prehash and pure paths both check the final byte.
                if (signature.Length != Ed448SignatureLength)
                    return false;

                if (prehashed)
                {
                    return VerifyEd448Ph(data, 0, data.Length, true, context, _keyParams.PublicKey, signature);
                }
                else
                {
                    return VerifyEd448(data, 0, data.Length, context, _keyParams.PublicKey, signature);
                }
            }
            // Keys that are neither Ed25519 nor Ed448 never verify.
            return false;
        }


        /// <summary>
        /// Finalizes the HMAC that already holds the ciphertext: it adds the shared info, then
        /// optionally its length, then closes the hash and returns the value. Callers must have fed
        /// all ciphertext first.
        /// </summary>
        private static byte[] ComputeMac(HmacBase hmac, byte[] sharedInfo, bool appendLength)
        {
            /*
             * Hash initial PAD
             */
            if (sharedInfo != null && sharedInfo.Length != 0)
                ((HashAlgorithm) hmac).TransformBlock(sharedInfo, 0, sharedInfo.Length, sharedInfo, 0);

            /*
             * Hash len of initial PAD
             */
            if (appendLength)
            {
                // The length field is always 8 bytes.
                byte[] lengthBytes;
                if (sharedInfo != null && sharedInfo.Length != 0)
                {
                    // Counts bits, not bytes, e.g. 16 bytes of shared info are written as 128
                    // through StringUtil.LongToBytes.
                    long bits = ((long)sharedInfo.Length) * 8L;
                    lengthBytes = StringUtil.LongToBytes(bits, 8);
                }
                else
                {
                    // Without shared info the length field is a fresh 8-byte array rather than
                    // being skipped, so the MAC input size does not depend on sharedInfo.
                    lengthBytes = new byte[8];
                }
                ((HashAlgorithm)hmac).TransformBlock(lengthBytes, 0, lengthBytes.Length, lengthBytes, 0);
            }

            /*
             * Hash final padding
             */
            ((HashAlgorithm)hmac).TransformFinalBlock(EmptyBytes, 0, 0);


            // The value is read after the empty TransformFinalBlock has closed the hash.
            return CryptoHelper2.GetHashValue(hmac);
        }

        /// <summary>
        /// Fills length bytes from Hash(secret || counter || sharedInfo) blocks with a 4-byte
        /// counter, the last block truncated to what is still needed.
        /// </summary>
        private static byte[] Kdf2(byte[] secret, byte[] sharedInfo, HashAlgorithm hash, int length, int counterStart)
        {
            int hashLength = CryptoHelper2.GetHashSize(hash) / 8;
            // Number of blocks, e.g. 48 bytes with a 32-byte hash gives 47 / 32 + 1 = 2.
            int last = (length - 1) / hashLength + 1; // len(T)
            int counter;
            // Starting at 0 also lowers last by one, so the same number of blocks is produced:
            // counters 0..1 instead of 1..2.
            if (counterStart == 0)
            {
                counter = 0;
                last--;
            }
            else
            {
                counter = 1;
            }

            if (sharedInfo == null)
            {
                sharedInfo = EmptyBytes;
            }
            byte[] output = new byte[length];
            int offset = 0;
            for (; counter <= last; counter++)
            {
                byte[] counterBytes = StringUtil.IntToBytes(counter, 4);
                hash.Initialize();
                // The order inside each block is secret, then counter, then shared info, unlike
                // ConcatKdf, which puts the counter first.
                hash.TransformBlock(secret, 0, secret.Length, secret, 0);
                hash.TransformBlock(counterBytes, 0, counterBytes.Length, counterBytes, 0);
                hash.TransformFinalBlock(sharedInfo, 0, sharedInfo.Length);

                byte[] block = CryptoHelper2.GetHashValue(hash);
                // The final block copies only what is left: in the example 48 − 32 = 16 bytes.
                if (counter == last)
                {
                    Array.Copy(block, 0, output, offset, length - offset);
                }
                else
                {
                    Array.Copy(block, 0, output, offset, hashLength);
                }
                offset += hashLength;
            }
            return output;
        }

        /// <summary>
        /// Same block construction as Kdf2; only the amount copied from the final block is computed
        /// differently.
        /// </summary>
        private static byte[] Kdf2Alt(byte[] secret, byte[] sharedInfo, HashAlgorithm hash, int length, int counterStart)
        {
            int hashLength = CryptoHelper2.GetHashSize(hash) / 8;
            int last = (length - 1) / hashLength + 1; // len(T)
            int counter;
            if (counterStart == 0)
            {
                counter = 0;
                last--;
            }
            else
            {
                counter = 1;
            }

            if (sharedInfo == null)
            {
                sharedInfo = EmptyBytes;
            }
            byte[] output = new byte[length];
            int offset = 0;
            for (; counter <= last; counter++)
            {
                byte[] counterBytes = StringUtil.IntToBytes(counter, 4);
                hash.Initialize();
                hash.TransformBlock(secret, 0, secret.Length, secret, 0);
                hash.TransformBlock(counterBytes, 0, counterBytes.Length, counterBytes, 0);
                hash.TransformFinalBlock(sharedInfo, 0, sharedInfo.Length);

                byte[] block = CryptoHelper2.GetHashValue(hash);
                if (counter == last)
                {
                    // The final block copies length % hashLength bytes, e.g. 48 % 32 = 16 in the
                    // example above.
                    Array.Copy(block, 0, output, offset, length % hashLength);
                }
                else
                {
                    Array.Copy(block, 0, output, offset, hashLength);
                }
                offset += hashLength;
            }
            return output;
        }


        // Ed25519
        private static void SignEd25519(byte[] message, int offset, int count, byte[] publicKey, byte[] secretKey, byte[] signature)
        {
            // Pure Ed25519 signing: the SHA-512 of the secret gives a clamped scalar a (bytes
            // 0–31) and a nonce seed (bytes 32–63). The nonce r = H(seed || M) mod L yields R =
            // r·B in signature bytes 0–31, and S from H(R || A || M), a and r goes into bytes
            // 32–63.
            if (secretKey.Length != 32 || publicKey.Length != 32)
            {
                throw new CryptographicException(BadKeyLength);
            }
            if (signature.Length < SignatureLength)
            {
                throw new CryptographicException(BadSignatureLength);
            }
            IntQuartet rPoint = new IntQuartet();
            HashAlgorithm sha = CryptoHelper2.CreateHashAlgorithm("SHA512");
            // Hashes the 32-byte secret to 64 bytes, split in two halves of 32.
            byte[] az = sha.ComputeHash(secretKey, 0, secretKey.Length);
            // Clamping: & 248 clears the low three bits of the first byte; & 63 | 64 clears the
            // top bit of byte 31 and sets the bit below it.
            az[0] = (byte)(az[0] & 248);
            az[31] = (byte)((az[31] & 63) | 64);
            sha.Initialize();
            // The nonce depends only on the second half of the hash and the message, so the same
            // key and message always give the same signature.
            sha.TransformBlock(az, 32, 32, az, 32);
            sha.TransformFinalBlock(message, offset, count);
            byte[] r = CryptoHelper2.GetHashValue(sha);
            // Reduces the 64-byte hash mod the group order before using it as a scalar.
            WordOps.ReduceScalar25519(r);
            // R = r·B is encoded into the first 32 signature bytes, which the next hash then reads
            // back.
            WordOps.MultiplyBase25519(ref rPoint, r);
            WordOps.EncodePoint25519(signature, rPoint);
            sha.Initialize();
            // The challenge hash covers the encoded R just written, the 32-byte public key, and
            // the message.
            sha.TransformBlock(signature, 0, 32, signature, 0);
            sha.TransformBlock(publicKey, 0, 32, publicKey, 0);
            sha.TransformFinalBlock(message, offset, count);
            byte[] hram = CryptoHelper2.GetHashValue(sha);
            WordOps.ReduceScalar25519(hram);
            // Writes S, computed from the challenge, the clamped scalar and r, into signature
            // bytes 32 onward.
            WordOps.ComputeS25519(signature, 32, hram, az, r);
        }

        /// <summary>
        /// Ed25519 with a context: same steps as SignEd25519, but both hashes start with the
        /// context prefix, the encoded context length and the context itself.
        /// </summary>
        private static void SignEd25519Ctx(byte[] message, int offset, int count, byte[] context, byte[] publicKey, byte[] secretKey, byte[] signature)
        {
            if (secretKey.Length != 32 || publicKey.Length != 32)
            {
                throw new CryptographicException(BadKeyLength);
            }
            // The context must be 1 to 255 bytes here; an empty context is handled by SignEd25519
            // instead.
            if (context.Length == 0 || context.Length > 255)
            {
                throw new CryptographicException(BadContextLength);
            }
            if (signature.Length < SignatureLength)
            {
                throw new CryptographicException(BadSignatureLength);
            }
            IntQuartet rPoint = new IntQuartet();
            HashAlgorithm sha = CryptoHelper2.CreateHashAlgorithm("SHA512");
            byte[] az = sha.ComputeHash(secretKey);
            az[0] = (byte)(az[0] & 248);
            az[31] = (byte)((az[31] & 63) | 64);
            sha.Initialize();

            // The prefix, length and context go in before the nonce seed, and the same sequence is
            // repeated before R in the challenge hash.
            sha.TransformBlock(Ed25519ContextPrefix, 0, Ed25519ContextPrefix.Length, Ed25519ContextPrefix, 0);
            // Encoded once and reused for both hashes.
            byte[] contextLength = StringUtil.EncodeLength(context.Length);
            sha.TransformBlock(contextLength, 0, contextLength.Length, contextLength, 0);
            sha.TransformBlock(context, 0, context.Length, context, 0);
            // Nonce seed from bytes 32–63 of the hashed secret, as in pure signing.
            sha.TransformBlock(az, 32, 32, az, 32);
            sha.TransformFinalBlock(message, offset, count);
            byte[] r = CryptoHelper2.GetHashValue(sha);
            WordOps.ReduceScalar25519(r);
            WordOps.MultiplyBase25519(ref rPoint, r);
            WordOps.EncodePoint25519(signature, rPoint);
            sha.Initialize();

            // The challenge hash repeats the domain prefix before R, the public key and the
            // message.
            sha.TransformBlock(Ed25519ContextPrefix, 0, Ed25519ContextPrefix.Length, Ed25519ContextPrefix, 0);
            sha.TransformBlock(contextLength, 0, contextLength.Length, contextLength, 0);
            sha.TransformBlock(context, 0, context.Length, context, 0);
            sha.TransformBlock(signature, 0, 32, signature, 0);
            sha.TransformBlock(publicKey, 0, 32, publicKey, 0);

            sha.TransformFinalBlock(message, offset, count);

            byte[] hram = CryptoHelper2.GetHashValue(sha);
            WordOps.ReduceScalar25519(hram);
            WordOps.ComputeS25519(signature, 32, hram, az, r);
        }

        /// <summary>
        /// Ed25519 prehash variant: the message is replaced by its 64-byte SHA-512 digest (or taken
        /// as such when prehashed is true), and both hashes use the prehash prefix with a context
        /// of 0 to 255 bytes.
        /// </summary>
        private static void SignEd25519Ph(byte[] message, int offset, int count, bool prehashed,
            byte[] context, byte[] publicKey, byte[] secretKey, byte[] signature)
        {
            if (secretKey.Length != 32 || publicKey.Length != 32)
            {
                throw new CryptographicException(BadKeyLength);
            }
            // Unlike the context variant, an empty context is allowed here.
            if (context.Length > 255)
            {
                throw new CryptographicException(BadContextLength);
            }
            if (signature.Length < SignatureLength)
            {
                throw new CryptographicException(BadSignatureLength);
            }
            IntQuartet rPoint = new IntQuartet();
            HashAlgorithm sha = CryptoHelper2.CreateHashAlgorithm("SHA512");
            byte[] prehash;
            if (prehashed)
            {
                // A supplied digest must be exactly 64 bytes long.
                if (count != SignatureLength)
                {
                    throw new CryptographicException(BadHashLength);
                }
                prehash = new byte[count];
                Array.Copy(message, offset, prehash, 0, count);
            }
            else
            {
                prehash = sha.ComputeHash(message, offset, count);
                sha.Initialize();
            }
            // The secret is hashed after the prehash step; the Initialize calls keep the two
            // computations apart on the shared instance.
            byte[] az = sha.ComputeHash(secretKey, 0, secretKey.Length);
            az[0] = (byte)(az[0] & 248);
            az[31] = (byte)((az[31] & 63) | 64);
            sha.Initialize();

            // The prehash prefix replaces the context prefix and the digest replaces the message;
            // otherwise the steps match SignEd25519Ctx.
            sha.TransformBlock(Ed25519PhPrefix, 0, Ed25519PhPrefix.Length, Ed25519PhPrefix, 0);
            byte[] contextLength = StringUtil.EncodeLength(context.Length);
            sha.TransformBlock(contextLength, 0, contextLength.Length, contextLength, 0);
            sha.TransformBlock(context, 0, context.Length, context, 0);
            sha.TransformBlock(az, 32, 32, az, 32);
            sha.TransformFinalBlock(prehash, 0, prehash.Length);
            byte[] r = CryptoHelper2.GetHashValue(sha);
            WordOps.ReduceScalar25519(r);
            WordOps.MultiplyBase25519(ref rPoint, r);
            WordOps.EncodePoint25519(signature, rPoint);
            sha.Initialize();

            sha.TransformBlock(Ed25519PhPrefix, 0, Ed25519PhPrefix.Length, Ed25519PhPrefix, 0);
            sha.TransformBlock(contextLength, 0, contextLength.Length, contextLength, 0);
            sha.TransformBlock(context, 0, context.Length, context, 0);
            sha.TransformBlock(signature, 0, 32, signature, 0);
            sha.TransformBlock(publicKey, 0, 32, publicKey, 0);
            sha.TransformFinalBlock(prehash, 0, prehash.Length);

            byte[] hram = CryptoHelper2.GetHashValue(sha);
            WordOps.ReduceScalar25519(hram);
            WordOps.ComputeS25519(signature, 32, hram, az, r);
        }

        /// <summary>
        /// Pure Ed25519 verification: rejects an S whose top three bits are set or a public key
        /// that does not decode, recomputes the challenge from R, A and M, computes a candidate R
        /// from S, the challenge and A, and compares its encoding with the signature's first 32
        /// bytes.
        /// </summary>
        private static bool VerifyEd25519(byte[] message, int offset, int count, byte[] publicKey, byte[] signature)
        {
            if (publicKey.Length != 32)
            {
                throw new CryptographicException(BadPublicKeyLength);
            }
            if (signature.Length != SignatureLength)
            {
                throw new CryptographicException(BadSignatureLength);
            }
            IntQuartet aPoint = new IntQuartet();
            IntTriple rPoint = new IntTriple();
            HashAlgorithm sha = CryptoHelper2.CreateHashAlgorithm("SHA512");
            // The mask 0xE0 covers the three top bits of the last S byte; any of them set rejects
            // the signature before hashing.
            if ((signature[63] & 0xE0) != 0 || !WordOps.DecodePoint25519(ref aPoint, publicKey))
            {
                return false;
            }
            byte[] s = new byte[32];
            Array.Copy(signature, 32, s, 0, 32);

            // The challenge uses the signature's R bytes as given, so a signature verifies only if
            // R re-encodes to the same 32 bytes.
            sha.TransformBlock(signature, 0, 32, signature, 0);
            sha.TransformBlock(publicKey, 0, 32, publicKey, 0);
            sha.TransformFinalBlock(message, offset, count);
            byte[] hram = CryptoHelper2.GetHashValue(sha);
            WordOps.ReduceScalar25519(hram);
            // Computes the candidate point from S, the reduced challenge and the decoded public
            // key A.
            WordOps.DoubleMultiply25519(ref rPoint, hram, aPoint, s);

            byte[] check = new byte[32];
            // The projective result is encoded to 32 bytes for a plain byte comparison with R.
            WordOps.EncodeProjective25519(check, rPoint);
            // Compares byte by byte and returns false at the first difference.
            for (int i = 0; i < 32; i++)
            {
                if (check[i] != signature[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Context form of VerifyEd25519; the context must be 1 to 255 bytes and enters the
        /// challenge hash behind the same prefix that SignEd25519Ctx uses.
        /// </summary>
        private static bool VerifyEd25519Ctx(byte[] message, int offset, int count, byte[] context, byte[] publicKey, byte[] signature)
        {
            if (publicKey.Length != 32)
            {
                throw new CryptographicException(BadPublicKeyLength);
            }
            if (signature.Length != SignatureLength)
            {
                throw new CryptographicException(BadSignatureLength);
            }
            // An empty context throws here instead of returning false; VerifyEdSignature routes
            // empty contexts to VerifyEd25519.
            if (context.Length == 0 || context.Length > 255)
            {
                throw new CryptographicException(BadContextLength);
            }
            IntQuartet aPoint = new IntQuartet();
            IntTriple rPoint = new IntTriple();
            HashAlgorithm sha = CryptoHelper2.CreateHashAlgorithm("SHA512");
            if ((signature[63] & 0xE0) != 0 || !WordOps.DecodePoint25519(ref aPoint, publicKey))
            {
                return false;
            }
            byte[] s = new byte[32];
            Array.Copy(signature, 32, s, 0, 32);
            // Prefix, encoded context length and context come before R, A and M, matching the
            // signer.
            sha.TransformBlock(Ed25519ContextPrefix, 0, Ed25519ContextPrefix.Length, Ed25519ContextPrefix, 0);
            byte[] contextLength = StringUtil.EncodeLength(context.Length);

            sha.TransformBlock(contextLength, 0, contextLength.Length, contextLength, 0);
            sha.TransformBlock(context, 0, context.Length, context, 0);

            sha.TransformBlock(signature, 0, 32, signature, 0);
            sha.TransformBlock(publicKey, 0, 32, publicKey, 0);
            sha.TransformFinalBlock(message, offset, count);

            byte[] hram = CryptoHelper2.GetHashValue(sha);
            WordOps.ReduceScalar25519(hram);


            WordOps.DoubleMultiply25519(ref rPoint, hram, aPoint, s);

            byte[] check = new byte[32];
            WordOps.EncodeProjective25519(check, rPoint);
            for (int i = 0; i < 32; i++)
            {
                if (check[i] != signature[i])
                {
                    return false;
                }
            }

            return true;
        }


        /// <summary>
        /// Prehash form of Ed25519 verification, matching SignEd25519Ph: a 64-byte digest stands in
        /// for the message and the prehash prefix with a context of 0 to 255 bytes starts the
        /// challenge hash.
        /// </summary>
        private static bool VerifyEd25519Ph(byte[] message, int offset, int count, bool prehashed, byte[] context, byte[] publicKey, byte[] signature)
        {
            if (publicKey.Length != 32)
            {
                throw new CryptographicException(BadPublicKeyLength);
            }
            if (signature.Length != SignatureLength)
            {
                throw new CryptographicException(BadSignatureLength);
            }
            // Contexts up to 255 bytes are allowed, including empty ones.
            if (context.Length > 255)
            {
                throw new CryptographicException(BadContextLength);
            }
            IntQuartet aPoint = new IntQuartet();
            IntTriple rPoint = new IntTriple();

            // The S range check and key decoding happen before any hashing, so a bad signature
            // never triggers the prehash.
            if ((signature[63] & 0xE0) != 0 || !WordOps.DecodePoint25519(ref aPoint, publicKey))
            {
                return false;
            }

            HashAlgorithm sha = CryptoHelper2.CreateHashAlgorithm("SHA512");
            byte[] prehash;

            // With prehashed true the input must already be the 64-byte digest; otherwise it is
            // hashed here with SHA-512.
            if (prehashed)
            {
                if (count != SignatureLength)
                {
                    throw new CryptographicException(BadHashLength);
                }
                prehash = new byte[count];
                Array.Copy(message, offset, prehash, 0, count);
            }
            else
            {
                prehash = sha.ComputeHash(message, offset, count);
                sha.Initialize();
            }


            byte[] s = new byte[32];
            Array.Copy(signature, 32, s, 0, 32);

            byte[] contextLength = StringUtil.EncodeLength(context.Length);

            // The shared hash instance was reset after any prehash, so the challenge starts clean.
            sha.TransformBlock(Ed25519PhPrefix, 0, Ed25519PhPrefix.Length, Ed25519PhPrefix, 0);
            sha.TransformBlock(contextLength, 0, contextLength.Length, contextLength, 0);
            sha.TransformBlock(context, 0, context.Length, context, 0);

            sha.TransformBlock(signature, 0, 32, signature, 0);
            sha.TransformBlock(publicKey, 0, 32, publicKey, 0);
            sha.TransformFinalBlock(prehash, 0, prehash.Length);

            byte[] hram = CryptoHelper2.GetHashValue(sha);
            WordOps.ReduceScalar25519(hram);
            WordOps.DoubleMultiply25519(ref rPoint, hram, aPoint, s);

            byte[] check = new byte[32];
            WordOps.EncodeProjective25519(check, rPoint);
            for (int i = 0; i < 32; i++)
            {
                if (check[i] != signature[i])
                {
                    return false;
                }
            }
            return true;
        }

     
        // Ed448

        private static void SignEd448(byte[] message, int offset, int count, byte[] context, byte[] publicKey, byte[] secretKey, byte[] signature)
        {
            // Pure Ed448 signing: a 114-byte SHAKE output of the 57-byte secret gives a clamped
            // scalar s (first 57 bytes) and a nonce seed (last 57). Both hashes start with the
            // Ed448 prefix, context length and context; R goes into bytes 0–56, S into bytes
            // 57–112, and byte 113 is zero.
            if (secretKey.Length != 57 || publicKey.Length != 57)
            {
                throw new CryptographicException(BadKeyLength);
            }
            if (context.Length > 255)
            {
                throw new CryptographicException(BadContextLength);
            }
            if (signature.Length != Ed448SignatureLength)
            {
                throw new CryptographicException(BadSignatureLength);
            }
            uint[] s, k, r;
            WordQuint rPoint = new WordQuint();
            KeccakHash512 shake = new KeccakHash512();
            // 912 bits is 114 bytes, two 57-byte halves of the hashed secret.
            shake.SetHashSize(912);
            byte[] az = shake.ComputeHash(secretKey, 0, 57);
            // & 252 clears the two low bits of the first byte and | 128 sets the top bit of byte
            // 55.
            az[0] = (byte)(az[0] & 252);
            az[55] = (byte)(az[55] | 128);
            s = new uint[14];
            // The scalar s is loaded from the clamped bytes into fourteen 32-bit words.
            WordOps.LoadScalar448(ref s, az);
            shake.Initialize();
            shake.SetHashSize(912);
            shake.TransformBlock(Ed448ContextPrefix, 0, Ed448ContextPrefix.Length, Ed448ContextPrefix, 0);
            byte[] contextLength = StringUtil.EncodeLength(context.Length);
            shake.TransformBlock(contextLength, 0, contextLength.Length, contextLength, 0);
            shake.TransformBlock(context, 0, context.Length, context, 0);
            // The nonce seed is the second 57 bytes, starting at offset 57.
            shake.TransformBlock(az, 57, 57, az, 57);
            shake.TransformFinalBlock(message, offset, count);
            byte[] rHash = CryptoHelper2.GetHashValue(shake);
            r = new uint[14];
            // The full 114-byte hash is reduced to a scalar r, whose base-point multiple R is
            // encoded into the first 57 signature bytes.
            WordOps.ReduceScalar448(ref r, rHash, rHash.Length);
            WordOps.MultiplyBase448(rPoint, r);
            WordOps.EncodePoint448(signature, rPoint);
            shake.Initialize();
            shake.SetHashSize(912);
            shake.TransformBlock(Ed448ContextPrefix, 0, Ed448ContextPrefix.Length, Ed448ContextPrefix, 0);
            shake.TransformBlock(contextLength, 0, contextLength.Length, contextLength, 0);
            shake.TransformBlock(context, 0, context.Length, context, 0);
            // The challenge hash covers R, the 57-byte public key and the message behind the same
            // domain prefix.
            shake.TransformBlock(signature, 0, 57, signature, 0);
            shake.TransformBlock(publicKey, 0, 57, publicKey, 0);
            shake.TransformFinalBlock(message, offset, count);
            byte[] kHash = CryptoHelper2.GetHashValue(shake);
            k = new uint[14];
            WordOps.ReduceScalar448(ref k, kHash, kHash.Length);
            // Combines r, the reduced challenge k and s into the S scalar, written back into r and
            // then stored as 56 bytes.
            WordOps.MultiplyAdd448(ref r, 14, k, 14, s, 14, -1);
            byte[] sBytes = new byte[56];
            WordOps.StoreScalar448(ref sBytes, r, 56);
            Array.Copy(sBytes, 0, signature, 57, 56);
            // S fills bytes 57–112, and the last byte is set to zero explicitly; the verifiers
            // reject any signature whose byte 113 is not zero.
            signature[113] = 0;
        }

        /// <summary>
        /// Ed448 prehash variant: the message becomes a 64-byte SHAKE digest (or is taken as one
        /// when prehashed is true), and both hashes use the Ed448 prehash prefix; the other steps
        /// match SignEd448.
        /// </summary>
        private static void SignEd448Ph(byte[] message, int offset, int count, bool prehashed,
            byte[] context, byte[] publicKey, byte[] secretKey, byte[] signature)
        {
            if (secretKey.Length != 57 || publicKey.Length != 57)
            {
                throw new CryptographicException(BadKeyLength);
            }
            if (context.Length > 255)
            {
                throw new CryptographicException(BadContextLength);
            }
            if (signature.Length != Ed448SignatureLength)
            {
                throw new CryptographicException(BadSignatureLength);
            }
            uint[] s, k, r;
            WordQuint rPoint = new WordQuint();
            byte[] prehash;
            KeccakHash512 shake = new KeccakHash512();
            // A supplied digest must be exactly 64 bytes, the same length SignatureLength gives
            // for Ed25519.
            if (prehashed)
            {
                if (count != SignatureLength)
                {
                    throw new CryptographicException(BadHashLength);
                }
                prehash = new byte[count];
                Array.Copy(message, offset, prehash, 0, count);
            }
            else
            {
                // A hash size of 512 bits gives the 64-byte digest used as the prehash.
                shake.SetHashSize(512);
                prehash = shake.ComputeHash(message, offset, count);
            }
            // Reset and switched back to 912 bits before the secret is hashed, so the prehash
            // setting does not carry over.
            shake.Initialize();
            shake.SetHashSize(912);
            byte[] az = shake.ComputeHash(secretKey, 0, 57);
            az[0] = (byte)(az[0] & 252);
            az[55] = (byte)(az[55] | 128);
            s = new uint[14];
            WordOps.LoadScalar448(ref s, az);
            shake.Initialize();
            shake.SetHashSize(912);
            // The prehash prefix and the digest take the place of the context prefix and the
            // message in both hashes.
            shake.TransformBlock(Ed448PhPrefix, 0, Ed448PhPrefix.Length, Ed448PhPrefix, 0);
            byte[] contextLength = StringUtil.EncodeLength(context.Length);
            shake.TransformBlock(contextLength, 0, contextLength.Length, contextLength, 0);
            shake.TransformBlock(context, 0, context.Length, context, 0);
            shake.TransformBlock(az, 57, 57, az, 57);
            shake.TransformFinalBlock(prehash, 0, prehash.Length);
            byte[] rHash = CryptoHelper2.GetHashValue(shake);
            r = new uint[14];
            WordOps.ReduceScalar448(ref r, rHash, rHash.Length);
            WordOps.MultiplyBase448(rPoint, r);
            WordOps.EncodePoint448(signature, rPoint);
            shake.Initialize();
            shake.SetHashSize(912);
            shake.TransformBlock(Ed448PhPrefix, 0, Ed448PhPrefix.Length, Ed448PhPrefix, 0);
            shake.TransformBlock(contextLength, 0, contextLength.Length, contextLength, 0);
            shake.TransformBlock(context, 0, context.Length, context, 0);
            shake.TransformBlock(signature, 0, 57, signature, 0);
            shake.TransformBlock(publicKey, 0, 57, publicKey, 0);
            shake.TransformFinalBlock(prehash, 0, prehash.Length);
            byte[] kHash = CryptoHelper2.GetHashValue(shake);
            k = new uint[14];
            WordOps.ReduceScalar448(ref k, kHash, kHash.Length);
            WordOps.MultiplyAdd448(ref r, 14, k, 14, s, 14, -1);
            byte[] sBytes = new byte[56];
            WordOps.StoreScalar448(ref sBytes, r, 56);
            Array.Copy(sBytes, 0, signature, 57, 56);
            signature[113] = 0;
        }

        /// <summary>
        /// Pure Ed448 verification: requires byte 113 to be zero and both A and R (bytes 0–56) to
        /// decode, loads S from bytes 57–113, then checks S·B against R + k·A, where k is the
        /// reduced challenge hash.
        /// </summary>
        private static bool VerifyEd448(byte[] message, int offset, int count, byte[] context, byte[] publicKey, byte[] signature)
        {
            if (publicKey.Length != 57)
            {
                throw new CryptographicException(BadPublicKeyLength);
            }
            if (signature.Length != Ed448SignatureLength)
            {
                throw new CryptographicException(BadSignatureLength);
            }
            if (context.Length > 255)
            {
                throw new CryptographicException(BadContextLength);
            }
            WordQuintSet left = new WordQuintSet();
            WordQuintSet rExtended = new WordQuintSet();
            WordQuintSet right = new WordQuintSet();
            WordTripleHolder rCached = new WordTripleHolder();
            WordQuint aPoint = new WordQuint();
            WordQuint rPoint = new WordQuint();
            // The three checks run in order and return false at the first failure, so R is decoded
            // only after A decodes.
            if (signature[113] != 0 || !WordOps.DecodePoint448(ref aPoint, publicKey) || !WordOps.DecodePoint448(ref rPoint, signature))
            {
                return false;
            }
            uint[] k, s;
            byte[] sBytes = new byte[57];
            s = new uint[14];
            Array.Copy(signature, 57, sBytes, 0, 57);
            // A zero result from LoadScalar448 rejects S before any hashing takes place.
            if (WordOps.LoadScalar448(ref s, sBytes) == 0u)
            {
                return false;
            }
            KeccakHash512 shake = new KeccakHash512();
            shake.SetHashSize(912);
            shake.TransformBlock(Ed448ContextPrefix, 0, Ed448ContextPrefix.Length, Ed448ContextPrefix, 0);
            byte[] contextLength = StringUtil.EncodeLength(context.Length);
            shake.TransformBlock(contextLength, 0, contextLength.Length, contextLength, 0);
            shake.TransformBlock(context, 0, context.Length, context, 0);
            shake.TransformBlock(signature, 0, 57, signature, 0);
            shake.TransformBlock(publicKey, 0, 57, publicKey, 0);
            shake.TransformFinalBlock(message, offset, count);
            byte[] kHash = CryptoHelper2.GetHashValue(shake);
            k = new uint[14];
            WordOps.ReduceScalar448(ref k, kHash, kHash.Length);
            // The right side is S times the base point.
            WordOps.MultiplyBaseExtended448(ref right, s, 448);
            WordOps.ToExtended448(ref left, aPoint);
            // The left side starts as k·A; R is then converted to cached form and added, giving R
            // + k·A.
            WordOps.MultiplyPoint448(ref left, k);
            WordOps.ToExtended448(ref rExtended, rPoint);
            WordOps.ToCached448(ref rCached, rExtended);
            // Adding R in cached form completes the left side of the check.
            WordOps.AddCached448(ref left, rCached);
            WordOps.Normalize448(right);
            WordOps.Normalize448(left);
            // Both sides are normalized first, so the comparison does not depend on their internal
            // representation.
            return WordOps.PointsEqual448(left, right);
        }

        /// <summary>
        /// Prehash form of Ed448 verification, matching SignEd448Ph: the same point equation as
        /// VerifyEd448, with the 64-byte digest and the prehash prefix used in the challenge hash.
        /// </summary>
        private static bool VerifyEd448Ph(byte[] message, int offset, int count, bool prehashed, byte[] context, byte[] publicKey, byte[] signature)
        {
            if (publicKey.Length != 57)
            {
                throw new CryptographicException(BadPublicKeyLength);
            }
            if (signature.Length != Ed448SignatureLength)
            {
                throw new CryptographicException(BadSignatureLength);
            }
            if (context.Length > 255)
            {
                throw new CryptographicException(BadContextLength);
            }
            WordQuintSet left = new WordQuintSet();
            WordQuintSet rExtended = new WordQuintSet();
            WordQuintSet right = new WordQuintSet();
            WordTripleHolder rCached = new WordTripleHolder();
            WordQuint aPoint = new WordQuint();
            WordQuint rPoint = new WordQuint();
            if (signature[113] != 0 || !WordOps.DecodePoint448(ref aPoint, publicKey) || !WordOps.DecodePoint448(ref rPoint, signature))
            {
                return false;
            }
            uint[] k, s;
            byte[] sBytes = new byte[57];
            s = new uint[14];
            Array.Copy(signature, 57, sBytes, 0, 57);
            if (WordOps.LoadScalar448(ref s, sBytes) == 0u)
            {
                return false;
            }
            byte[] kHash, contextLength, prehash;
            KeccakHash512 shake = new KeccakHash512();
            // The prehash is computed or copied only after the signature has passed its cheap
            // checks.
            if (prehashed)
            {
                if (count != SignatureLength)
                {
                    throw new CryptographicException(BadHashLength);
                }
                prehash = new byte[count];
                Array.Copy(message, offset, prehash, 0, count);
            }
            else
            {
                shake.SetHashSize(512);
                prehash = shake.ComputeHash(message, offset, count);
            }
            shake.Initialize();
            shake.SetHashSize(912);
            shake.TransformBlock(Ed448PhPrefix, 0, Ed448PhPrefix.Length, Ed448PhPrefix, 0);
            contextLength = StringUtil.EncodeLength(context.Length);
            shake.TransformBlock(contextLength, 0, contextLength.Length, contextLength, 0);
            shake.TransformBlock(context, 0, context.Length, context, 0);
            shake.TransformBlock(signature, 0, 57, signature, 0);
            shake.TransformBlock(publicKey, 0, 57, publicKey, 0);
            shake.TransformFinalBlock(prehash, 0, prehash.Length);
            kHash = CryptoHelper2.GetHashValue(shake);
            k = new uint[14];
            WordOps.ReduceScalar448(ref k, kHash, kHash.Length);
            // Same point equation as VerifyEd448: S·B compared with R + k·A after both sides are
            // normalized.
            WordOps.MultiplyBaseExtended448(ref right, s, 448);
            WordOps.ToExtended448(ref left, aPoint);
            WordOps.MultiplyPoint448(ref left, k);
            WordOps.ToExtended448(ref rExtended, rPoint);
            WordOps.ToCached448(ref rCached, rExtended);
            WordOps.AddCached448(ref left, rCached);
            WordOps.Normalize448(right);
            WordOps.Normalize448(left);
            return WordOps.PointsEqual448(left, right);
        }
    }
}

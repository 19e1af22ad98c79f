/*
 * Wraps hashing, HMAC, RSA, DSA, elliptic-curve keys, symmetric ciphers, UMAC, BLAKE2, key
 * derivation and random numbers behind one class. Each instance holds a numeric algorithm id and a
 * single backend object. Each Initialize or Import method validates the request, records the id
 * and picks a backend from the global FIPS flag, the implementation mode and platform support
 * checks. Later calls cast that one object to the interface they need, so they must follow the
 * matching initializer. Static helpers give one-shot operations, id and size tables, and lazily
 * created shared random generators guarded by double-checked locking.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;

namespace PdfSigning2
{
    internal class CryptoProvider
    {
        /// <summary>
        /// The ids fall into ranges that other methods test with comparisons: symmetric ciphers 0
        /// to 16, RSA 17, DSA 18, elliptic-curve keys 22, hashes 23 to 46, HMACs 47 to 54, UMAC 55
        /// and the random generator state 56. Changing a value or inserting an id can break the
        /// range tests in FinalizeProvider and IsAuthenticatedCipherState. Several names share one
        /// value, such as AesCipherId and AesKeyId, so either name selects the same case.
        /// </summary>
        public const int AesCipherId = 0;
        public const int AesKeyId = 0;
        public const int DesCipherId = 1;
        public const int TripleDesCipherId = 2;
        public const int Cast5CipherId = 3;
        public const int BlowfishCipherId = 4;
        public const int TwofishCipherId = 5;
        public const int IdeaCipherId = 6;
        public const int Rc4CipherId = 7;
        public const int Rc2CipherId = 8;
        public const int TeaCipherId = 9;
        public const int XteaCipherId = 10;
        public const int XxteaCipherId = 11;
        public const int RijndaelCipherId = 12;
        public const int ChaCha20CipherId = 13;
        public const int Salsa20CipherId = 14;
        public const int Salsa20Code = 14;
        public const int AesGcmCipherId = 15;
        public const int AesGcmMode = 15;
        public const int ChaCha20Poly1305CipherId = 16;
        public const int ChaCha20Poly1305Mode = 16;
        public const int RsaState = 17;
        public const int DsaState = 18;
        public const int EdDsaState = 22;
        public const int Sha1Id = 23;
        public const int Sha1HashId = 23;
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
        public const int Blake2sHashId = 46;
        public const int HmacSha1Id = 47;
        public const int HmacSha1Code = 47;
        public const int HmacMd5Id = 48;
        public const int HmacSha256Id = 49;
        public const int HmacSha224Id = 50;
        public const int HmacSha512Id = 51;
        public const int HmacSha384Id = 52;
        public const int HmacRipemd160Id = 53;
        public const int HmacBlake2sId = 54;
        public const int HmacBlake2sCode = 54;
        public const int UmacStateId = 55;
        public const int HashDrbgState = 56;
        /// <summary>
        /// Sentinel returned by every lookup that does not recognise a name or id. It is also the
        /// "not set" value of _algorithmId and the size reported for unknown algorithms.
        /// </summary>
        public const int NoAlgorithmId = -1;
        public const string RngGeneratorName = "rng";
        public const string HashDrbgGeneratorName = "hash_drbg";
        public const string Rc4CipherName = "rc4";
        public const int FirstIndex = 0;
        public const int SecondIndex = 1;

        /// <summary>
        /// Cast to CipherMode because the value has no named member in the enum.
        /// IsCngSymmetricSupported compares it as one of the AES modes that count as CNG-capable on
        /// Windows.
        /// </summary>
        private const CipherMode CounterMode = (CipherMode)6;

        /// <summary>
        /// Holds the id of whichever operation was last initialized on this instance. Symmetric,
        /// key, hash and HMAC ids all share this field, and its range decides how FinalizeProvider
        /// treats the backend.
        /// </summary>
        private int _algorithmId;
        /// <summary>
        /// The single backend for the current id. Its concrete type depends on the mode and
        /// platform at initialization time, and the Get accessors below cast it.
        /// </summary>
        private object _implementation;

        /// <summary>
        /// Each accessor is a plain cast of _implementation. A method called before its matching
        /// initializer throws InvalidCastException when another kind of backend is stored, or fails
        /// when the field is null.
        /// </summary>
        private IPdfBuffer GetHashBuffer() { return (IPdfBuffer)_implementation; }
        private IStreamBuffer GetHmacBuffer() { return (IStreamBuffer)_implementation; }
        private IRsaKeyProvider GetRsaProvider() { return (IRsaKeyProvider)_implementation; }
        private IDsaKeyProvider GetDsaProvider() { return (IDsaKeyProvider)_implementation; }
        private ICryptoKeyProvider GetKeyProvider() { return (ICryptoKeyProvider)_implementation; }
        private ISymmetricCipher GetSymmetricCipher() { return (ISymmetricCipher)_implementation; }
        private UmacProvider GetUmac() { return (UmacProvider)_implementation; }
        private Blake2Provider GetBlake2() { return (Blake2Provider)_implementation; }
        private RandomNumberGenerator GetRandom() { return (RandomNumberGenerator)_implementation; }

        /// <summary>
        /// Process-wide generators used by FillRandomBytes. Which one is filled depends on
        /// PdfConstants.RandomGeneratorType and the FIPS flag. Each one starts uninitialized and is
        /// set up on first use.
        /// </summary>
        private static readonly CryptoProvider _sharedRandom = new CryptoProvider();
        private static readonly CryptoProvider _fipsRandom = new CryptoProvider();
        private static readonly CryptoProvider _drbgRandom = new CryptoProvider();
        /// <summary>
        /// Cache of platform support per hash or HMAC id: 0 means not yet checked, 1 supported and
        /// 2 unsupported. All ids up to 56 fit in its 64 slots. It doubles as the lock object for
        /// reads and writes.
        /// </summary>
        private static readonly byte[] _platformSupport = new byte[64];

        /// <summary>
        /// A new instance is uninitialized until an Initialize or Import method sets both the id
        /// and the backend.
        /// </summary>
        public CryptoProvider()
        {
            _algorithmId = NoAlgorithmId;
            _implementation = null;
        }

        /// <summary>
        /// True if either half of the state is missing. The lazy generator setup in FillRandomBytes
        /// checks this before and after taking its lock.
        /// </summary>
        public bool IsUninitialized()
        {
            return (_algorithmId == NoAlgorithmId || _implementation == null);
        }

        /// <summary>
        /// Only ids 15 and 16, AES-GCM and ChaCha20-Poly1305, count as authenticated cipher states;
        /// every other id returns false.
        /// </summary>
        public bool IsAuthenticatedCipherState()
        {
            if (_algorithmId >= AesGcmMode && _algorithmId <= ChaCha20Poly1305Mode) return true;
            return false;
        }

        public int GetAlgorithmId()
        {
            return _algorithmId;
        }

        /// <summary>
        /// Clears key or buffer state according to the id range: RSA and DSA keys are cleared, the
        /// elliptic-curve key state is reset, hash buffers are cleared and HMAC buffers reset.
        /// Symmetric, UMAC and random ids are left alone. CryptographicException from the backend
        /// is swallowed, so clearing does not surface failures.
        /// </summary>
        public void FinalizeProvider()
        {
            try
            {
                if (_algorithmId == RsaState) GetRsaProvider().ClearRsaKey();
                else if (_algorithmId == DsaState) GetDsaProvider().ClearDsaKey();
                else if (_algorithmId == EdDsaState) GetKeyProvider().ResetKeyState();
                else if (_algorithmId >= Sha1HashId && _algorithmId <= Blake2sId) GetHashBuffer().ClearBuffer();
                else if (_algorithmId >= HmacSha1Code && _algorithmId <= HmacBlake2sCode) GetHmacBuffer().Reset();
            }
            catch (CryptographicException) { }
        }

        /// <summary>
        /// Every initializer checks the FIPS flag before the implementation mode, so FIPS overrides
        /// a platform or managed setting.
        /// </summary>
        public static bool IsFipsMode()
        {
            return PdfConstants.FipsMode;
        }

        /// <summary>
        /// Mode 1 forces platform backends and makes unsupported algorithms throw instead of
        /// falling back.
        /// </summary>
        public static bool IsPlatformMode()
        {
            return PdfConstants.ImplementationMode == 1;
        }

        /// <summary>
        /// Mode 2 forces managed backends. Any other mode value leaves the initializers to choose
        /// per algorithm, preferring platform support when available.
        /// </summary>
        public static bool IsManagedMode()
        {
            return PdfConstants.ImplementationMode == 2;
        }

        /// <summary>
        /// Resets only the shared non-FIPS generator, so the next FillRandomBytes that uses it
        /// creates a new one. The FIPS and DRBG instances keep their state.
        /// </summary>
        public static void ClearSharedState()
        {
            _sharedRandom._algorithmId = NoAlgorithmId;
            _sharedRandom._implementation = null;
        }

        #region Hash
        /// <summary>
        /// One-shot hash over a fresh provider: initialize, append all data as the final block,
        /// then read the digest. Any exception, including an unknown or FIPS-rejected name, is
        /// rethrown wrapped in EngineException.
        /// </summary>
        public static byte[] ComputeHash(string algorithm, byte[] data)
        {
            CryptoProvider provider = new CryptoProvider();
            try
            {
                provider.InitializeHash(algorithm);
                provider.AppendHashData(data, true);
                return provider.FinishHash();
            }
            catch (Exception ex)
            {
                throw new EngineException(ex);
            }
        }

        /// <summary>
        /// Reads the digest from the hash buffer. The append before it must have been marked final.
        /// </summary>
        public byte[] FinishHash()
        {
            return GetHashBuffer().GetBufferData();
        }

        public void InitializeHash(string algorithm)
        {
            InitializeHashAlgorithm(algorithm, false);
        }

        /// <summary>
        /// The name is lower-cased once and then validated, so an unknown name or a name FIPS
        /// forbids throws before any state changes. In FIPS mode every accepted hash gets the same
        /// backend type. Platform mode throws when the platform lacks the hash or when forceManaged
        /// is set. The non-short-circuit | runs IsHashSupported, and so fills its cache, even when
        /// forceManaged is true. With neither mode set, the platform digest is preferred and the
        /// managed wrapper is the fallback.
        /// </summary>
        public void InitializeHashAlgorithm(string algorithm, bool forceManaged)
        {
            string name = algorithm.ToLower(CultureInfo.InvariantCulture);
            ValidateHashAlgorithm(name);
            _algorithmId = GetHashId(name);
            if (IsFipsMode())
            {
                _implementation = new Sha1CngHash();
            }
            else if (IsPlatformMode())
            {
                if (!IsHashSupported(name) | forceManaged)
                    throw new CryptographicException("Could not create hash algorithm: \"" + algorithm + "\" is not supported in platform implementations.");
                _implementation = new HashDigest();
            }
            else if (IsManagedMode())
            {
                _implementation = new HashAlgorithmWrapper();
            }
            else if (IsHashSupported(name) && !forceManaged)
            {
                _implementation = new HashDigest();
            }
            else
            {
                _implementation = new HashAlgorithmWrapper();
            }
            // The backend learns the lower-cased name only after construction, so it has to be set
            // here for every branch.
            GetHashBuffer().SetBufferName(name);
        }

        /// <summary>
        /// FinalizeProvider first clears the buffer of an existing hash state, dropping any data
        /// appended earlier, so the result covers only this data. This allows the same provider to
        /// be reused for several independent digests.
        /// </summary>
        public byte[] ComputeHashFinal(byte[] data)
        {
            FinalizeProvider();
            AppendHashData(data, true);
            return FinishHash();
        }

        public void AppendHashData(byte[] data, bool final)
        {
            AppendHashDataRange(data, 0, data.Length, final);
        }

        /// <summary>
        /// The final flag tells the backend this range ends the message. Ranges may be appended
        /// piecewise, with only the last marked final.
        /// </summary>
        public void AppendHashDataRange(byte[] data, int offset, int count, bool final)
        {
            GetHashBuffer().AppendBuffer(data, offset, count, final);
        }

        /// <summary>
        /// Answers from the stored id through the size table, not from the backend, so it works
        /// before any data is hashed.
        /// </summary>
        public int GetHashSize()
        {
            return GetHashSizeById(_algorithmId);
        }

        /// <summary>
        /// The copy shares the id but gets a cloned hash buffer, so the two providers can continue
        /// hashing independently from the same prefix. It is valid only in a hash state, since it
        /// casts the backend to the hash buffer.
        /// </summary>
        public CryptoProvider CloneProvider()
        {
            return new CryptoProvider() { _algorithmId = _algorithmId, _implementation = GetHashBuffer().Clone() };
        }
        #endregion

        /// <summary>
        /// In FIPS mode only SHA-1, SHA-256, SHA-384 and SHA-512 pass. For example "sha-224" is
        /// known but rejected, while "md9" fails the first check as unknown.
        /// </summary>
        private void ValidateHashAlgorithm(string name)
        {
            int id = GetHashId(name);
            if (id == NoAlgorithmId)
            {
                throw new CryptographicException("Could not create hash algorithm: \"" + name + "\" not supported.");
            }
            if (IsFipsMode() && id != Sha1HashId && id != Sha256Id && id != Sha384Id && id != Sha512Id)
            {
                throw new CryptographicException("Hash algorithm \"" + name + "\" is not supported in FIPS compliance mode.");
            }
        }

        public static int GetHashSizeByName(string name)
        {
            return GetHashSizeById(GetHashId(name));
        }

        /// <summary>
        /// Sizes are in bytes. SHAKE gives fixed lengths here, 32 for SHAKE128 and 64 for SHAKE256,
        /// and the combined MD5-SHA1 value is 16 + 20 = 36 bytes. Unknown ids return -1.
        /// </summary>
        public static int GetHashSizeById(int id)
        {
            switch (id)
            {
                case Sha1HashId: return 20;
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
                default: return NoAlgorithmId;
            }
        }

        /// <summary>
        /// One-shot HMAC on a fresh provider. It fails the same way as ComputeHash, with every
        /// exception wrapped in EngineException.
        /// </summary>
        public static byte[] ComputeHmac(string algorithm, byte[] key, byte[] data)
        {
            CryptoProvider provider = new CryptoProvider();
            try
            {
                provider.InitializeHmac(algorithm, key);
                provider.AppendHmacData(data, true);
                return provider.FinishHmac();
            }
            catch (Exception ex)
            {
                throw new EngineException(ex);
            }
        }

        public byte[] FinishHmac()
        {
            return GetHmacBuffer().ToByteArray();
        }

        /// <summary>
        /// The backend is chosen in the same order as for hashes, but platform mode constructs the
        /// HMAC digest before checking support and throws when the platform lacks it. Unlike the
        /// hash path, the key setup call receives the caller's original spelling of the algorithm
        /// rather than the lower-cased name.
        /// </summary>
        public void InitializeHmac(string algorithm, byte[] key)
        {
            string name = algorithm.ToLower(CultureInfo.InvariantCulture);
            ValidateHmacAlgorithm(name);
            _algorithmId = GetHmacId(name);
            if (IsFipsMode())
            {
                _implementation = new HmacHashWrapper();
            }
            else if (IsPlatformMode())
            {
                _implementation = new HmacDigest();
                if (!IsHashSupported(name))
                {
                    throw new CryptographicException("Could not create HMAC algorithm: \"" + algorithm + "\" is not supported in platform implementations.");
                }
            }
            else if (IsManagedMode())
            {
                _implementation = new KeyedHashWrapper();
            }
            else if (IsHashSupported(name))
            {
                _implementation = new HmacDigest();
            }
            else
            {
                _implementation = new KeyedHashWrapper();
            }
            GetHmacBuffer().WriteChunk(algorithm, key);
        }

        public void AppendHmacData(byte[] data, bool final)
        {
            AppendHmacDataRange(data, 0, data.Length, final);
        }

        /// <summary>
        /// Data goes through ReadChunk; the final flag marks the last range, as in the hash path.
        /// </summary>
        public void AppendHmacDataRange(byte[] data, int offset, int count, bool final)
        {
            GetHmacBuffer().ReadChunk(data, offset, count, final);
        }

        public int GetHmacSize()
        {
            return GetHmacSizeById(_algorithmId);
        }

        /// <summary>
        /// In FIPS mode only HMAC with SHA-1, SHA-256, SHA-384 or SHA-512 passes. Unknown and
        /// FIPS-rejected names throw the same message.
        /// </summary>
        private void ValidateHmacAlgorithm(string name)
        {
            int id = GetHmacId(name);
            if (id == NoAlgorithmId)
            {
                throw new CryptographicException("Could not create keyed hash algorithm: \"" + name + "\" not supported.");
            }
            if (IsFipsMode() && id != HmacSha1Code && id != HmacSha256Id && id != HmacSha384Id && id != HmacSha512Id)
            {
                throw new CryptographicException("Could not create keyed hash algorithm: \"" + name + "\" not supported.");
            }
        }

        public static int GetHmacSizeByName(string name)
        {
            return GetHmacSizeById(GetHmacId(name));
        }

        /// <summary>
        /// Tag sizes in bytes match the underlying hash output, and unknown ids return -1.
        /// </summary>
        public static int GetHmacSizeById(int id)
        {
            switch (id)
            {
                case HmacSha1Code: return 20;
                case HmacMd5Id: return 16;
                case HmacSha256Id: return 32;
                case HmacSha224Id: return 28;
                case HmacSha512Id: return 64;
                case HmacSha384Id: return 48;
                case HmacRipemd160Id: return 20;
                case HmacBlake2sCode: return 32;
                default: return NoAlgorithmId;
            }
        }

        public void InitializeFromHandle(IntPtr handle)
        {
            InitializeFromHandleNamed(handle, "");
        }

        /// <summary>
        /// Wraps an existing native key handle as an RSA state regardless of the mode flags. If
        /// loading the handle throws, the instance keeps the new backend and the RSA id.
        /// </summary>
        public void InitializeFromHandleNamed(IntPtr handle, string name)
        {
            _implementation = new CngRsaKey();
            _algorithmId = RsaState;
            ((CngRsaKey)_implementation).LoadKeyHandle(handle, name);
        }

        /// <summary>
        /// In FIPS or platform mode on Windows, a private key with P and Q but any of DP, DQ or
        /// InverseQ missing goes to CngRsaKey. Every other FIPS or platform case uses
        /// RsaCryptoProvider, and the managed default uses RsaSigner.
        /// </summary>
        public void ImportRsaParameters(RSAParameters parameters)
        {
            _algorithmId = RsaState;
            if (IsFipsMode() || IsPlatformMode())
            {
                if (PdfConstants.IsWindows() && parameters.P != null && parameters.Q != null
                    && (parameters.DP == null || parameters.DQ == null || parameters.InverseQ == null))
                {
                    _implementation = new CngRsaKey();
                }
                else
                {
                    _implementation = new RsaCryptoProvider();
                }
            }
            else _implementation = new RsaSigner();
            GetRsaProvider().SetRsaParameters(parameters);
        }

        public byte[] EncryptRsaPkcs1(byte[] data)
        {
            return EncryptRsaCore(data, false, null, null, null);
        }

        /// <summary>
        /// In FIPS mode with OAEP, any setting other than an empty label with SHA1 for both the
        /// hash and the mask function needs the CNG backend. EnsureCngRsa provides that only on
        /// Windows; elsewhere the label error is thrown before the hash error. The label is read
        /// only on the OAEP path, so the PKCS#1 callers may pass null.
        /// </summary>
        public byte[] EncryptRsaCore(byte[] data, bool useOaep, byte[] label, string hashAlgorithm, string mgfHashAlgorithm)
        {
            if (IsFipsMode() & useOaep)
            {
                ValidateRsaHashName(hashAlgorithm);
                ValidateRsaHashName(mgfHashAlgorithm);
                if (label.Length != 0 || !hashAlgorithm.ToUpper(CultureInfo.InvariantCulture).Equals("SHA1") || !mgfHashAlgorithm.ToUpper(CultureInfo.InvariantCulture).Equals("SHA1"))
                {
                    if (!EnsureCngRsa())
                    {
                        if (label.Length != 0) throw new CryptographicException("RSA error: Could not encrypt with RSA: OAEP parameters are not supported in .NET FIPS mode.");
                        throw new CryptographicException("RSA error: The RSA hash algorithm is not supported in .NET FIPS mode. Only SHA1 is supported.");
                    }
                }
            }
            return GetRsaProvider().EncryptRsaData(data, useOaep, label, hashAlgorithm, mgfHashAlgorithm);
        }

        public byte[] DecryptRsaPkcs1(byte[] data)
        {
            return DecryptRsaCore(data, false, null, null, null);
        }

        /// <summary>
        /// FIPS mode applies the same OAEP rules as encryption and also resizes the ciphertext to
        /// the modulus length. For a 2048-bit key, a 255-byte input gains one leading zero byte to
        /// reach 256 bytes, and a 257-byte input loses its first byte.
        /// </summary>
        public byte[] DecryptRsaCore(byte[] data, bool useOaep, byte[] label, string hashAlgorithm, string mgfHashAlgorithm)
        {
            if (IsFipsMode())
            {
                if (useOaep)
                {
                    ValidateRsaHashName(hashAlgorithm);
                    ValidateRsaHashName(mgfHashAlgorithm);
                    if (label.Length != 0 || !hashAlgorithm.ToUpper(CultureInfo.InvariantCulture).Equals("SHA1") || !mgfHashAlgorithm.ToUpper(CultureInfo.InvariantCulture).Equals("SHA1"))
                    {
                        if (!EnsureCngRsa())
                        {
                            if (label.Length != 0) throw new CryptographicException("RSA error: Could not encrypt with RSA: OAEP parameters are not supported in .NET FIPS mode.");
                            throw new CryptographicException("RSA error: The RSA hash algorithm is not supported in .NET FIPS mode. Only SHA1 is supported.");
                        }
                    }
                }
                if (data.Length != GetRsaKeySize() / 8)
                {
                    data = ResizeKeyBytes(GetRsaKeySize() / 8, data);
                }
            }
            return GetRsaProvider().DecryptRsaData(data, useOaep, label, hashAlgorithm, mgfHashAlgorithm);
        }

        /// <summary>
        /// Raw RSA with no padding: the input is raised to the public exponent modulo the modulus.
        /// It is refused in FIPS and platform mode and needs both the modulus and the exponent to
        /// be set.
        /// </summary>
        public byte[] RsaPrimitiveEncrypt(byte[] data)
        {
            if (IsFipsMode()) throw new CryptographicException("RSA Primitive Encrypt is not supported in FIPS mode");
            if (IsPlatformMode()) throw new CryptographicException("RSA Primitive Encrypt is not supported in the platform implementation");
            if (GetRsaProvider().GetRsaParameters().Modulus == null || GetRsaProvider().GetRsaParameters().Exponent == null)
                throw new CryptographicException("RSA parameters not set (public key data missing).");
            BigNumber modulus = new BigNumber(1, GetRsaProvider().GetRsaParameters().Modulus);
            BigNumber exponent = new BigNumber(1, GetRsaProvider().GetRsaParameters().Exponent);
            BigNumber input = new BigNumber(1, data);
            return input.ModPow(exponent, modulus).ToByteArray();
        }

        /// <summary>
        /// The first check throws only when the D and modulus pair and the P, Q and InverseQ set
        /// are both incomplete. The CRT path below, however, also needs DP and DQ, so a key lacking
        /// them falls through to D and the modulus.
        /// </summary>
        public byte[] RsaPrimitiveDecrypt(byte[] data)
        {
            if (IsFipsMode()) throw new CryptographicException("RSA Primitive Decrypt is not supported in FIPS mode");
            if (IsPlatformMode()) throw new CryptographicException("RSA Primitive Decrypt is not supported in the platform implementation");
            if ((GetRsaProvider().GetRsaParameters().D == null || GetRsaProvider().GetRsaParameters().Modulus == null))
                if (GetRsaProvider().GetRsaParameters().P == null || GetRsaProvider().GetRsaParameters().Q == null || GetRsaProvider().GetRsaParameters().InverseQ == null)
                    throw new CryptographicException("RSA parameters not set (private key data missing).");
            BigNumber input = new BigNumber(1, data);
            // CRT decryption: m1 = c^DP mod p and m2 = c^DQ mod q, h = (m1 - m2) * InverseQ mod p,
            // and the result is m2 + q * h. This rebuilds c^D mod n from two half-size
            // exponentiations.
            if (GetRsaProvider().GetRsaParameters().DP != null && GetRsaProvider().GetRsaParameters().DQ != null && GetRsaProvider().GetRsaParameters().P != null && GetRsaProvider().GetRsaParameters().Q != null && GetRsaProvider().GetRsaParameters().InverseQ != null)
            {
                BigNumber dp = new BigNumber(1, GetRsaProvider().GetRsaParameters().DP);
                BigNumber dq = new BigNumber(1, GetRsaProvider().GetRsaParameters().DQ);
                BigNumber p = new BigNumber(1, GetRsaProvider().GetRsaParameters().P);
                BigNumber q = new BigNumber(1, GetRsaProvider().GetRsaParameters().Q);
                BigNumber inverseQ = new BigNumber(1, GetRsaProvider().GetRsaParameters().InverseQ);
                BigNumber m1 = input.ModPow(dp, p);
                BigNumber m2 = input.ModPow(dq, q);
                BigNumber h = m1.Subtract(m2).Multiply(inverseQ).Mod(p);
                BigNumber qh = q.Multiply(h);
                return m2.Add(qh).ToByteArray();
            }
            // Direct c^D mod n, used when the CRT components are incomplete.
            if ((GetRsaProvider().GetRsaParameters().D != null && GetRsaProvider().GetRsaParameters().Modulus != null))
            {
                BigNumber d = new BigNumber(1, GetRsaProvider().GetRsaParameters().D);
                BigNumber modulus = new BigNumber(1, GetRsaProvider().GetRsaParameters().Modulus);
                return input.ModPow(d, modulus).ToByteArray();
            }
            throw new CryptographicException("RSA parameters not set (private key data missing).");
        }

        /// <summary>
        /// PKCS#1 signature with the DigestInfo wrapper, using the same hash for the unused mask
        /// function and -1 as the salt length.
        /// </summary>
        public byte[] SignRsaHash(byte[] hash, string hashAlgorithm)
        {
            return SignRsaHashPss(hash, hashAlgorithm, false, hashAlgorithm, -1);
        }

        public byte[] SignRsaHashPss(byte[] hash, string hashAlgorithm, bool usePss, string mgfHashAlgorithm, int saltLength)
        {
            return SignRsaHashCore(hash, hashAlgorithm, usePss, mgfHashAlgorithm, saltLength, true);
        }

        /// <summary>
        /// FIPS mode first requires a modulus of at least 2048 bits. Then PSS, an unwrapped digest
        /// or any hash other than SHA1 needs the CNG backend; off Windows the error names PSS
        /// first, then the missing wrapper, then the hash.
        /// </summary>
        public byte[] SignRsaHashCore(byte[] hash, string hashAlgorithm, bool usePss, string mgfHashAlgorithm, int saltLength, bool wrapDigestInfo)
        {
            if (IsFipsMode())
            {
                if (GetRsaKeySize() < 2048)
                {
                    throw new CryptographicException("RSA error: Could not generate signature: FIPS mode requires that the RSA modulus size for signature generation must be 2048 bits or more, but the size is only " + GetRsaKeySize().ToString() + " bits.");
                }
                ValidateRsaHashName(hashAlgorithm);
                if (usePss || !wrapDigestInfo || !hashAlgorithm.ToUpper(CultureInfo.InvariantCulture).Equals("SHA1"))
                {
                    if (!EnsureCngRsa())
                    {
                        if (usePss) throw new CryptographicException("RSA error: RSA PSS is not supported in FIPS mode.");
                        else if (!wrapDigestInfo) throw new CryptographicException("RSA error: FIPS crypto implementation requires wrapping DigestInfo.");
                        throw new CryptographicException("RSA error: The RSA hash algorithm is not supported in .NET FIPS mode. Only SHA1 is supported.");
                    }
                }
            }
            return GetRsaProvider().SignRsaData(hash, hashAlgorithm, usePss, mgfHashAlgorithm, saltLength, wrapDigestInfo);
        }

        public bool VerifyRsaSignature(byte[] signature, byte[] hash, string hashAlgorithm)
        {
            return VerifyRsaSignatureCore(signature, hash, hashAlgorithm, false, hashAlgorithm, -1, true);
        }

        /// <summary>
        /// FIPS verification has the same backend rules as signing but no minimum key size. It
        /// resizes the signature to the modulus byte length the same way DecryptRsaCore resizes
        /// ciphertext.
        /// </summary>
        public bool VerifyRsaSignatureCore(byte[] signature, byte[] hash, string hashAlgorithm, bool usePss, string mgfHashAlgorithm, int saltLength, bool wrapDigestInfo)
        {
            if (IsFipsMode())
            {
                ValidateRsaHashName(hashAlgorithm);
                if (usePss || !wrapDigestInfo || !hashAlgorithm.ToUpper(CultureInfo.InvariantCulture).Equals("SHA1"))
                {
                    if (!EnsureCngRsa())
                    {
                        if (usePss) throw new CryptographicException("RSA error: RSA PSS is not supported in FIPS mode.");
                        else if (!wrapDigestInfo) throw new CryptographicException("RSA error: FIPS crypto implementation requires checking DigestInfo.");
                        throw new CryptographicException("RSA error: The RSA hash algorithm is not supported in .NET FIPS mode. Only SHA1 is supported.");
                    }
                }
                if (signature.Length != GetRsaKeySize() / 8)
                {
                    signature = ResizeKeyBytes(GetRsaKeySize() / 8, signature);
                }
            }
            return GetRsaProvider().VerifyRsaData(signature, hash, hashAlgorithm, usePss, mgfHashAlgorithm, saltLength, wrapDigestInfo);
        }

        /// <summary>
        /// Leading zero bytes are skipped and the remaining byte count is rounded up to a multiple
        /// of 8 bytes, then converted to bits. For example, a 257-byte modulus with one leading
        /// zero gives (256 + 7) / 8 * 64 = 2048, and 255 significant bytes also round to 2048.
        /// </summary>
        public static int GetRsaKeySizeBits(RSAParameters parameters)
        {
            int length = parameters.Modulus.Length;
            for (int i = 0; i < length; i++)
            {
                if (parameters.Modulus[i] != 0)
                {
                    length -= i;
                    break;
                }
            }
            return (length + 7) / 8 * 8 * 8;
        }

        public int GetRsaKeySize()
        {
            return GetRsaKeySizeBits(GetRsaProvider().GetRsaParameters());
        }

        /// <summary>
        /// Keeps an existing CNG key. Otherwise, on Windows only, it replaces the backend with a
        /// CNG key built from the current parameters and returns true. Callers use false to decide
        /// which FIPS error to throw.
        /// </summary>
        private bool EnsureCngRsa()
        {
            if (_implementation is CngRsaKey) return true;
            if (PdfConstants.IsWindows())
            {
                CngRsaKey key = new CngRsaKey();
                key.SetRsaParameters(GetRsaProvider().GetRsaParameters());
                _implementation = key;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Generates a new key pair and returns its parameters without storing them on any
        /// instance. The backend follows the same FIPS or platform versus managed split as
        /// ImportRsaParameters.
        /// </summary>
        public static RSAParameters GenerateRsaParameters(int keySize)
        {
            if (IsFipsMode() || IsPlatformMode())
            {
                RsaCryptoProvider platformProvider = new RsaCryptoProvider();
                return platformProvider.ExportRsaParameters(keySize);
            }
            RsaSigner managedProvider = new RsaSigner();
            return managedProvider.ExportRsaParameters(keySize);
        }

        /// <summary>
        /// Null or empty names pass without checking. Other names are compared upper-case against
        /// SHA1, SHA256, SHA384, SHA512 and RAW, so "sha256" passes and "SHA-256" throws.
        /// </summary>
        public static void ValidateRsaHashName(string hashAlgorithm)
        {
            if (hashAlgorithm == null || hashAlgorithm.Length == 0)
            {
                return;
            }
            hashAlgorithm = hashAlgorithm.ToUpper(CultureInfo.InvariantCulture);
            if (hashAlgorithm.Equals("SHA1") || hashAlgorithm.Equals("SHA256") || hashAlgorithm.Equals("SHA384") || hashAlgorithm.Equals("SHA512") || hashAlgorithm.Equals("RAW"))
            {
                return;
            }
            throw new CryptographicException("RSA error: The hash algorithm is not supported in FIPS mode: " + hashAlgorithm);
        }

        /// <summary>
        /// FIPS and platform modes use the CNG DSA key; otherwise the managed signer is used. The
        /// parameters are then loaded into whichever backend was chosen.
        /// </summary>
        public void ImportDsaParameters(DSAParameters parameters)
        {
            _algorithmId = DsaState;
            if (IsFipsMode() || IsPlatformMode()) _implementation = new DsaCngKey();
            else _implementation = new DsaSigner();
            GetDsaProvider().SetDsaParameters(parameters);
        }

        public byte[] SignDsaData(byte[] hash, string hashAlgorithm)
        {
            return SignDsaCore(hash, hashAlgorithm, 0);
        }

        /// <summary>
        /// FIPS signing accepts only 2048- and 3072-bit keys as measured by GetDsaKeySize. The
        /// format value is passed through to the backend unchanged.
        /// </summary>
        public byte[] SignDsaCore(byte[] hash, string hashAlgorithm, int format)
        {
            if (IsFipsMode() && (GetDsaKeySize() != 2048 && GetDsaKeySize() != 3072))
            {
                throw new CryptographicException("DSA error: Could not generate signature: FIPS mode requires that the DSA key size for signature generation must be 2048 or 3072 bits, but the size is " + GetDsaKeySize().ToString() + " bits.");
            }
            return GetDsaProvider().SignDsaData(hash, hashAlgorithm, format);
        }

        /// <summary>
        /// FIPS verification additionally accepts 1024-bit keys.
        /// </summary>
        public bool VerifyDsaSignature(byte[] hash, byte[] signature, string hashAlgorithm)
        {
            if (IsFipsMode() && (GetDsaKeySize() != 1024 && GetDsaKeySize() != 2048 && GetDsaKeySize() != 3072))
            {
                throw new CryptographicException("DSA error: Could not verify signature: FIPS mode requires that the DSA key size for signature verification must be 1024, 2048 or 3072 bits, but the size is " + GetDsaKeySize().ToString() + " bits.");
            }
            return GetDsaProvider().VerifyDsaData(hash, signature, hashAlgorithm);
        }

        /// <summary>
        /// The bit length of P plus 8 is rounded down to a multiple of 64. A 256-byte P gives (2048
        /// + 8) / 64 * 64 = 2048, a 257-byte P with a leading zero still gives 2048, and a 128-byte
        /// P gives 1024.
        /// </summary>
        public int GetDsaKeySize()
        {
            return (((GetDsaProvider().GetDsaParameters().P.Length * 8) + 8) / 64) * 64;
        }

        public DSAParameters ExportDsaParameters()
        {
            return GetDsaProvider().GetDsaParameters();
        }

        public static DSAParameters GenerateDsaParameters(int keySize)
        {
            if (IsFipsMode() || IsPlatformMode())
            {
                DsaCngKey platformProvider = new DsaCngKey();
                return platformProvider.ExportDsaParameters(keySize);
            }
            DsaSigner managedProvider = new DsaSigner();
            return managedProvider.ExportDsaParameters(keySize);
        }

        public void InitializeEdDsaFromHandle(IntPtr handle)
        {
            InitializeEdDsaFromHandleNamed(handle, "");
        }

        /// <summary>
        /// Wraps a native elliptic-curve key handle regardless of the mode flags, in the same way
        /// as the RSA handle path.
        /// </summary>
        public void InitializeEdDsaFromHandleNamed(IntPtr handle, string name)
        {
            _implementation = new EcdsaCngKey();
            _algorithmId = EdDsaState;
            ((EcdsaCngKey)_implementation).LoadKeyHandle(handle, name);
        }

        /// <summary>
        /// FIPS rejects keys whose IsEdDsa returns true. FIPS and platform modes use the CNG key,
        /// and every other mode uses the managed backend.
        /// </summary>
        public void ImportEcKey(CurveNames key)
        {
            _algorithmId = EdDsaState;
            if (IsFipsMode() || IsPlatformMode())
            {
                if (IsFipsMode() && key.IsEdDsa()) throw new CryptographicException("EdDSA is unsupported in FIPS mode.");
                _implementation = new EcdsaCngKey();
            }
            else _implementation = new WrappedCipher();
            GetKeyProvider().SetKeyHandle(key);
        }

        /// <summary>
        /// Always uses the CNG backend. Curve types 3 and 4 are refused with the EdDSA message
        /// before any state changes.
        /// </summary>
        public void ImportEcKeyCng(CurveNames key)
        {
            if (key.CurveType == 3 || key.CurveType == 4) throw new CryptographicException("EdDSA is unsupported in CNG.");
            _algorithmId = EdDsaState;
            _implementation = new EcdsaCngKey();
            GetKeyProvider().SetKeyHandle(key);
        }

        public CurveNames GetEcParameters()
        {
            return GetKeyProvider().GetKeyHandle();
        }

        /// <summary>
        /// Returns the value just assigned, so the caller receives curveType back.
        /// </summary>
        public int SetEcCurveType(int curveType)
        {
            return GetKeyProvider().GetKeyHandle().CurveType = curveType;
        }

        public byte[] SignEcData(byte[] data)
        {
            return SignEcDataWithFormat(data, 0);
        }

        /// <summary>
        /// The output format is set on the backend before signing, so it also applies to later
        /// signatures on this instance until changed.
        /// </summary>
        public byte[] SignEcDataWithFormat(byte[] data, int format)
        {
            GetKeyProvider().SetSignatureOutputFormat(format);
            return GetKeyProvider().EncryptKeyData(data);
        }

        public bool VerifyEcSignature(byte[] data, byte[] signature)
        {
            return GetKeyProvider().VerifyKeyData(data, signature);
        }

        /// <summary>
        /// Uses default options: the flag off and an empty parameter array.
        /// </summary>
        public byte[] EciesEncrypt(byte[] data)
        {
            return EciesEncryptCore(data, false, new byte[0]);
        }

        public byte[] EciesEncryptCore(byte[] data, bool flag, byte[] parameters)
        {
            return GetKeyProvider().WrapKey(data, flag, parameters);
        }

        public bool EciesDecrypt(byte[] data, byte[] output)
        {
            return EciesDecryptCore(data, output, false, new byte[0]);
        }

        public bool EciesDecryptCore(byte[] data, byte[] output, bool flag, byte[] parameters)
        {
            return GetKeyProvider().UnwrapKey(data, output, flag, parameters);
        }

        /// <summary>
        /// Imports the private key into a fresh provider and runs the agreement with mode 99 and
        /// three empty byte arrays. Only CryptographicException is wrapped; other exceptions pass
        /// through unchanged.
        /// </summary>
        public static byte[] ExchangeEcKeys(CurveNames privateKey, CurveNames publicKey)
        {
            try
            {
                CryptoProvider provider = new CryptoProvider();
                provider.ImportEcKey(privateKey);
                return provider.AgreeEcKey(publicKey, 99, new byte[0], new byte[0], new byte[0]);
            }
            catch (CryptographicException ex)
            {
                throw new EngineException((Exception)ex);
            }
        }

        public byte[] AgreeEcKey(CurveNames publicKey, int mode, byte[] extraData1, byte[] extraData2, byte[] extraData3)
        {
            return GetKeyProvider().DeriveKeyMaterial(publicKey, mode, extraData1, extraData2, extraData3);
        }

        /// <summary>
        /// A null or empty hash name defaults to SHA256. The five data arrays are passed through to
        /// the backend in the order given.
        /// </summary>
        public byte[] DeriveHkdfKey(CurveNames publicKey, string hashAlgorithm, byte[] data1, byte[] data2, byte[] data3, byte[] data4, byte[] data5)
        {
            if ((hashAlgorithm == null || hashAlgorithm.Length == 0))
            {
                hashAlgorithm = "SHA256";
            }
            return GetKeyProvider().AgreeSharedSecret(publicKey, hashAlgorithm, data1, data2, data3, data4, data5);
        }

        /// <summary>
        /// Refused in FIPS and platform modes and for EdDSA keys. Otherwise it computes shared
        /// points directly from the stored private key and returns them as byte arrays.
        /// </summary>
        public byte[][] ComputeEcdhRawAgreement(CurveNames publicKey)
        {
            if (IsFipsMode() || IsPlatformMode())
            {
                throw new CryptographicException("ECDH error: The raw agreement is not supported in platform implementations.");
            }
            if (GetEcParameters().IsEdDsa())
            {
                throw new CryptographicException("ECDH error: The raw agreement is not supported for EdDSA.");
            }
            return EccAlgorithm.ComputeSharedPoints(GetEcParameters().GetPrivateKey(), publicKey, false);
        }

        /// <summary>
        /// In FIPS mode curve types 3 and 4 are refused. FIPS and platform modes generate through
        /// the CNG key; otherwise the managed backend generates.
        /// </summary>
        public static CurveNames GenerateEcParameters(int curveType)
        {
            if (IsFipsMode() || IsPlatformMode())
            {
                if (IsFipsMode())
                {
                    if (curveType == 3 || curveType == 4) throw new CryptographicException("EdDSA is unsupported in FIPS mode.");
                }
                EcdsaCngKey platformProvider = new EcdsaCngKey();
                return platformProvider.GetKeyHandleAt(curveType);
            }
            WrappedCipher managedProvider = new WrappedCipher();
            return managedProvider.GetKeyHandleAt(curveType);
        }

        public void InitializeSymmetric(string algorithm, byte[] key, byte[] iv, bool encrypt, CipherMode mode, PaddingMode padding)
        {
            InitializeSymmetricCore(algorithm, key, iv, encrypt, mode, padding, "");
        }

        /// <summary>
        /// Validation runs first and may throw before the id or backend changes. FIPS always uses
        /// the configurator backend. Platform mode refuses the skip-auth-tag option and unsupported
        /// combinations, then prefers the native transform and uses CNG when native support is
        /// missing. Managed mode, or the skip-auth-tag option without a fixed mode, uses the
        /// managed factory. With no fixed mode, supported combinations go to native or CNG and the
        /// rest to the managed factory.
        /// </summary>
        public void InitializeSymmetricCore(string algorithm, byte[] key, byte[] iv, bool encrypt, CipherMode mode, PaddingMode padding, string options)
        {
            string name = algorithm.ToLower(CultureInfo.InvariantCulture);
            ValidateSymmetricAlgorithm(name, key.Length, iv.Length, mode, padding, options);
            _algorithmId = GetSymmetricId(name);
            if (IsFipsMode())
            {
                _implementation = new SymmetricCipherConfigurator();
            }
            else if (IsPlatformMode())
            {
                // The option is matched as an exact, case-sensitive substring of the options
                // string.
                if (options.Contains("AESGCMSkipVerifyAuthTag=true"))
                    throw new CryptographicException("Cloud not skip verifying the authentication tag of AES-GCM in platform implementations.");
                if (!IsSymmetricSupported(name, key.Length, iv.Length, mode, padding, options))
                    throw new CryptographicException("Could not create symmetric algorithm: \"" + algorithm + "\" is not supported in platform implementations.");
                if (!NativeSymmetricTransform.IsSupported(name, mode))
                {
                    _implementation = new CngSymmetricProvider();
                }
                else _implementation = new NativeSymmetricTransform();
            }
            else if (IsManagedMode())
            {
                _implementation = new SymmetricTransformFactory();
            }
            else if (options.Contains("AESGCMSkipVerifyAuthTag=true"))
            {
                _implementation = new SymmetricTransformFactory();
            }
            else if (IsSymmetricSupported(name, key.Length, iv.Length, mode, padding, options))
            {
                if (!NativeSymmetricTransform.IsSupported(name, mode))
                {
                    _implementation = new CngSymmetricProvider();
                }
                else _implementation = new NativeSymmetricTransform();
            }
            else
            {
                _implementation = new SymmetricTransformFactory();
            }
            // The backend receives the lower-cased name with the original key, IV, mode, padding
            // and options. Any further checks specific to the backend happen there.
            GetSymmetricCipher().InitializeCipher(name, key, iv, encrypt, mode, padding, options);
        }

        /// <summary>
        /// The final flag marks the last call of a stream, so block calls can be chained with only
        /// the last one final.
        /// </summary>
        public byte[] EncryptBlocks(byte[] data, int offset, int count, bool final)
        {
            return GetSymmetricCipher().EncryptBlock(data, offset, count, final);
        }

        public byte[] DecryptBlocks(byte[] data, int offset, int count, bool final)
        {
            return GetSymmetricCipher().DecryptBlock(data, offset, count, final);
        }

        public void SetIv(byte[] iv, int offset, byte[] additionalData)
        {
            SetIvCore(iv, offset, additionalData, false);
        }

        /// <summary>
        /// On the FIPS backend, an AES-GCM state needs a 12-byte IV and other lengths throw here.
        /// The IV, offset, additional data and flag are then handed to the cipher.
        /// </summary>
        public void SetIvCore(byte[] iv, int offset, byte[] additionalData, bool flag)
        {
            if (GetSymmetricCipher() is SymmetricCipherConfigurator && _algorithmId == AesGcmCipherId && iv.Length != 12)
            {
                throw new CryptographicException("Invalid IV size: Windows CNG requires that the IV size for AES-GCM must be 96 bits.");
            }
            GetSymmetricCipher().EncryptInto(iv, offset, additionalData, flag);
        }

        public byte[] EncryptFinal(byte[] data, int offset, int count, bool final)
        {
            return GetSymmetricCipher().DecryptFinal(data, offset, count, final);
        }

        public byte[] DecryptFinal(byte[] data, int offset, int count, bool final)
        {
            return GetSymmetricCipher().EncryptFinal(data, offset, count, final);
        }

        /// <summary>
        /// On Windows the CNG AES cipher is used whatever the mode flags. Elsewhere FIPS mode
        /// refuses XTS, and the managed transform is used otherwise. The id is not changed, so
        /// later calls depend only on the backend type.
        /// </summary>
        public void InitializeXtsMode(byte[] key, int blockLength)
        {
            if (PdfConstants.IsWindows())
            {
                _implementation = new AesCngCipher();
                ((AesCngCipher)_implementation).SetKeyWithBlockLength(key, blockLength);
            }
            else if (IsFipsMode())
            {
                throw new CryptographicException("CipherMode XTS is not supported in Java FIPS compliance mode.");
            }
            else
            {
                _implementation = new IAeadTransform(key);
                ((IAeadTransform)_implementation).SetBlockLength(blockLength);
            }
        }

        /// <summary>
        /// Dispatches on the backend type chosen at XTS setup. The data array is passed to the
        /// backend together with the sector number.
        /// </summary>
        public void EncryptXtsSector(byte[] data, long sector)
        {
            if (_implementation is AesCngCipher) ((AesCngCipher)_implementation).EncryptSector(data, sector);
            else ((IAeadTransform)_implementation).EncryptSector(data, sector);
        }

        public void DecryptXtsSector(byte[] data, long sector)
        {
            if (_implementation is AesCngCipher) ((AesCngCipher)_implementation).DecryptSector(data, sector);
            else ((IAeadTransform)_implementation).DecryptSector(data, sector);
        }

        /// <summary>
        /// DES is refused unless PdfConstants.AllowDes is set, in every mode. In FIPS mode only AES
        /// ids pass, which covers "aes", "aes-ccm", "aes-ocb" and "aes-gcm", plus 3DES when
        /// AllowsAesCfbInFips is true. CTS and OFB modes are refused, with a separate message when
        /// the options contain FeedbackSize=8.
        /// </summary>
        private void ValidateSymmetricAlgorithm(string algorithm, int keyLength, int ivLength, CipherMode mode, PaddingMode padding, string options)
        {
            bool skipAuthTag = options.Contains("AESGCMSkipVerifyAuthTag=true");
            int id = GetSymmetricId(algorithm);
            if (id == NoAlgorithmId)
            {
                throw new CryptographicException("Could not create symmetric algorithm: \"" + algorithm + "\" not supported.");
            }
            if (id == DesCipherId && !AllowsDesLegacy()) throw new CryptographicException("DES is deprecated.");
            if (IsFipsMode())
            {
                if (skipAuthTag)
                {
                    throw new CryptographicException("Cloud not skip verifying the authentication tag of AES-GCM in FIPS compliance mode.");
                }
                switch (id)
                {
                    case AesCipherId: break;
                    case AesGcmCipherId: break;
                    default:
                        if (id != TripleDesCipherId || !AllowsAesCfbInFips())
                            throw new CryptographicException("Symmetric algorithm \"" + algorithm + "\" is not supported in FIPS compliance mode.");
                        break;
                }
                if (mode == CipherMode.CTS)
                {
                    throw new CryptographicException("CipherMode CTS is not supported in FIPS compliance mode.");
                }
                else if ((mode == CipherMode.OFB && options.Contains("FeedbackSize=8")))
                {
                    throw new CryptographicException("CipherMode 8OFB is not supported in FIPS compliance mode.");
                }
                else if (mode == CipherMode.OFB)
                {
                    throw new CryptographicException("CipherMode OFB is not supported in .NET FIPS compliance mode.");
                }
            }
        }

        /// <summary>
        /// FIPS and platform modes delegate. The managed path returns a random exponent r and
        /// value^r mod modulus. For example, 128 bits gives a 16-byte r.
        /// </summary>
        public static BigNumber[] GenerateBlindingPair(BigNumber value, BigNumber modulus, int bits)
        {
            if (IsFipsMode() || IsPlatformMode()) return ModularMathProvider.GenerateBlindingPair(value, modulus, bits);
            BigNumber[] pair = new BigNumber[2];
            // The blinding exponent is random bytes of bits/8 length, so bits below 8
            // give an empty value.
            pair[0] = new BigNumber(1, GenerateRandomBytes(bits / 8));
            pair[1] = value.ModPow(pair[0], modulus);
            return pair;
        }

        /// <summary>
        /// The auxiliary value is used only by the FIPS and platform path. The managed path ignores
        /// it and computes value^exponent mod modulus.
        /// </summary>
        public static BigNumber ModularExponentiate(BigNumber value, BigNumber exponent, BigNumber modulus, BigNumber auxiliary)
        {
            if (IsFipsMode() || IsPlatformMode())
            {
                return new BigNumber(1, ModularMathProvider.ModularExponentiate(value, exponent, modulus, auxiliary));
            }
            return value.ModPow(exponent, modulus);
        }

        /// <summary>
        /// A null buffer or zero count is a no-op. A whole-buffer request fills the buffer in
        /// place. Otherwise the count is clamped to the space after offset: a 10-byte buffer with
        /// offset 6 and count 8 receives 4 random bytes at positions 6 to 9.
        /// </summary>
        public void FillAllRandom(byte[] buffer, int offset, int count)
        {
            if (buffer == null || count == 0)
            {
                return;
            }
            if (offset == 0 && count == buffer.Length)
            {
                GetRandom().GetBytes(buffer);
                return;
            }
            count = Math.Min(count, buffer.Length - offset);
            byte[] temp = new byte[count];
            GetRandom().GetBytes(temp);
            Array.Copy(temp, 0, buffer, offset, count);
        }

        /// <summary>
        /// Both generator kinds record the same id. The name is compared case-insensitively with
        /// "hash_drbg", and every other name selects the platform RandomNumberGenerator.
        /// </summary>
        public void InitializeRandom(string generator)
        {
            _algorithmId = HashDrbgState;
            if (generator.ToLower(CultureInfo.InvariantCulture).Equals(HashDrbgGeneratorName))
            {
                if (IsFipsMode()) throw new EngineException("Hash_DRBG is not supported in FIPS mode.");
                try
                {
                    _implementation = new HashDrbgRandom();
                }
                catch (CryptographicException) { }
            }
            else _implementation = RandomNumberGenerator.Create();
        }

        public static byte[] GenerateRandomBytes(int count)
        {
            byte[] buffer = new byte[count];
            FillRandomBytes(buffer, 0, count);
            return buffer;
        }

        /// <summary>
        /// Generator type 2 selects the Hash_DRBG instance, which FIPS mode refuses. Otherwise FIPS
        /// mode uses its own instance and every other case uses the shared one. Each instance is
        /// created under its own lock with a second IsUninitialized check, so concurrent first
        /// calls initialize it once.
        /// </summary>
        public static void FillRandomBytes(byte[] buffer, int offset, int count)
        {
            if (PdfConstants.RandomGeneratorType == 2)
            {
                if (IsFipsMode()) throw new EngineException("Hash_DRBG is not supported in FIPS mode.");
                if (_drbgRandom.IsUninitialized())
                {
                    lock (_drbgRandom)
                    {
                        if (_drbgRandom.IsUninitialized())
                        {
                            _drbgRandom.InitializeRandom(HashDrbgGeneratorName);
                        }
                    }
                }
                _drbgRandom.FillAllRandom(buffer, offset, count);
                return;
            }
            if (IsFipsMode())
            {
                if (_fipsRandom.IsUninitialized())
                {
                    lock (_fipsRandom)
                    {
                        if (_fipsRandom.IsUninitialized())
                        {
                            _fipsRandom.InitializeRandom(RngGeneratorName);
                        }
                    }
                }
                _fipsRandom.FillAllRandom(buffer, offset, count);
                return;
            }
            if (_sharedRandom.IsUninitialized())
            {
                lock (_sharedRandom)
                {
                    if (_sharedRandom.IsUninitialized())
                    {
                        _sharedRandom.InitializeRandom(RngGeneratorName);
                    }
                }
            }
            _sharedRandom.FillAllRandom(buffer, offset, count);
        }

        /// <summary>
        /// Builds a big-endian int from four random bytes. Clearing the sign bit keeps the result
        /// in 0 to Int32.MaxValue.
        /// </summary>
        public static int NextRandomInt()
        {
            byte[] bytes = GenerateRandomBytes(4);
            int value = 0;
            for (int i = 0; i < 4; i++)
            {
                value = (value << 8) + (bytes[i] & 0xff);
            }
            return value & Int32.MaxValue;
        }

        /// <summary>
        /// For a power-of-two bound the top bits are taken. For example, bound 16 and a raw value
        /// of 2^30 give 16 * 2^30 &gt;&gt; 31 = 8. Other bounds use rejection: candidate -
        /// remainder + (bound - 1) overflows to negative when the candidate falls in the last
        /// partial range. With bound 10, the candidate 2147483647 leaves remainder 7 and 2147483640
        /// + 9 overflows, so a new candidate is drawn. A bound of 0 takes the first branch and
        /// returns 0.
        /// </summary>
        public static int NextRandomBounded(int bound)
        {
            int result = NextRandomInt();
            int mask = bound - 1;
            if ((bound & mask) == 0)
            {
                result = (int)(((long)bound * (long)result) >> 31);
            }
            else
            {
                int candidate = result;
                for (; candidate - (result = candidate % bound) + mask < 0; candidate = NextRandomInt()) { }
            }
            return result;
        }

        /// <summary>
        /// The hash name is upper-cased before either path. FIPS requires a salt of at least 16
        /// bytes. FIPS and platform modes derive through CNG and throw on any system other than
        /// Windows. The managed deriver takes the length in bits, so a 32-byte key requests 256
        /// bits.
        /// </summary>
        public static byte[] DeriveKeyPbkdf2(string hashAlgorithm, byte[] password, byte[] salt, int iterations, int keyLength)
        {
            hashAlgorithm = hashAlgorithm.ToUpper(CultureInfo.InvariantCulture);
            if (IsFipsMode() || IsPlatformMode())
            {
                if (IsFipsMode() && salt.Length < 16)
                {
                    throw new CryptographicException("Salt too short. FIPS mode requires that salt must be at least 16 bytes (128 bits), but the salt is only " + salt.Length.ToString() + " bytes.");
                }
                if (PdfConstants.IsWindows())
                {
                    return Pbkdf2Cng.DeriveBytesPbkdf2(iterations, hashAlgorithm, password, salt, keyLength);
                }
                else
                {
                    throw new CryptographicException("FIPS compliant PBKDF2 is supported for Windows only.");
                }
            }
            Pbkdf2KeyDeriver deriver = new Pbkdf2KeyDeriver();
            deriver.SetAlgorithmName(hashAlgorithm);
            deriver.SetDerivedKeyBits(keyLength * 8);
            deriver.SetSecretKey(password);
            deriver.SetIterationCount(iterations);
            deriver.SetSalt(salt);
            return deriver.Derive();
        }

        public static byte[] DeriveKeyArgon2(int type, byte[] password, byte[] salt, int iterations, int memorySize, int parallelism, int outputLength)
        {
            return DeriveKeyArgon2Core(type, password, salt, iterations, memorySize, parallelism, outputLength, new byte[0], new byte[0]);
        }

        /// <summary>
        /// Available only when neither FIPS nor platform mode is set. All parameters are set on a
        /// new provider before the whole password array is passed in. The two-argument overload
        /// supplies empty secret and associated data.
        /// </summary>
        public static byte[] DeriveKeyArgon2Core(int type, byte[] password, byte[] salt, int iterations, int memorySize, int parallelism, int outputLength, byte[] secret, byte[] associatedData)
        {
            if (IsFipsMode())
            {
                throw new CryptographicException("Argon2 is not supported in FIPS mode.");
            }
            if (IsPlatformMode())
            {
                throw new CryptographicException("Argon2 is not supported in this implementation.");
            }
            Argon2Provider argon2 = new Argon2Provider();
            argon2.SetType(type);
            argon2.SetIterations(iterations);
            argon2.SetMemorySize(memorySize);
            argon2.SetParallelism(parallelism);
            argon2.SetOutputLength(outputLength);
            argon2.SetSalt(salt);
            argon2.SetSecret(secret);
            argon2.SetAssociatedData(associatedData);
            return argon2.DeriveKey(password, 0, password.Length);
        }

        /// <summary>
        /// The name is compared case-insensitively: Argon2d is 0, Argon2i is 1 and Argon2id is 2.
        /// Any other name throws.
        /// </summary>
        public static int GetArgon2Type(string name)
        {
            if (StringHelper.EqualsIgnoreCase(name, "Argon2d"))
            {
                return 0;
            }
            else if (StringHelper.EqualsIgnoreCase(name, "Argon2i"))
            {
                return 1;
            }
            else if (StringHelper.EqualsIgnoreCase(name, "Argon2id"))
            {
                return 2;
            }
            throw new CryptographicException("Unsupported Argon2 type.");
        }

        public byte[] ComputeUmacTag()
        {
            return GetUmac().ComputeTag();
        }

        public void InitializeUmac(byte[] key)
        {
            InitializeUmacCore(key, 128);
        }

        /// <summary>
        /// Refused in FIPS and platform modes. An existing UMAC backend is reused and reinitialized
        /// with the new key; any other state gets a new provider. The single-argument overload asks
        /// for 128 tag bits.
        /// </summary>
        public void InitializeUmacCore(byte[] key, int tagBits)
        {
            if (!SupportsUmac()) throw new CryptographicException("UMAC is not supported in " + (IsFipsMode() ? "FIPS mode." : "this implementation."));
            if (_algorithmId != UmacStateId) _implementation = new UmacProvider();
            _algorithmId = UmacStateId;
            GetUmac().Initialize(key, tagBits);
        }

        public void UpdateUmacBytes(byte[] data)
        {
            GetUmac().UpdateBytes(data);
        }

        public void UpdateUmacRange(byte[] data, int offset, int count)
        {
            GetUmac().UpdateRange(data, offset, count);
        }

        public void UpdateUmacBlock(byte[] data)
        {
            GetUmac().UpdateBlock(data);
        }

        /// <summary>
        /// One-shot BLAKE2 on a fresh provider. The output size is given in bits, and any exception
        /// is wrapped in EngineException.
        /// </summary>
        public static byte[] ComputeBlake2Hash(string algorithm, byte[] key, int outputBits, byte[] data)
        {
            CryptoProvider provider = new CryptoProvider();
            try
            {
                provider.InitializeBlake2(algorithm, key, outputBits);
                provider.HashBlake2(data, true);
                return provider.FinishBlake2();
            }
            catch (Exception ex)
            {
                throw new EngineException(ex);
            }
        }

        /// <summary>
        /// Fixes the output at 256 bits for whichever BLAKE2 variant is named.
        /// </summary>
        public void InitializeBlake2s(string algorithm, byte[] key)
        {
            InitializeBlake2(algorithm, key, 256);
        }

        /// <summary>
        /// The type lookup runs first, so an unknown name throws before the backend is replaced.
        /// The recorded id is the hash id for blake2b or blake2s.
        /// </summary>
        public void InitializeBlake2(string algorithm, byte[] key, int outputBits)
        {
            _algorithmId = GetBlake2Type(algorithm);
            _implementation = new Blake2Provider();
            GetBlake2().Initialize(algorithm, key, outputBits);
        }

        public static int GetBlake2Type(string algorithm)
        {
            if (StringHelper.EqualsIgnoreCase(algorithm, "blake2b"))
            {
                return Blake2bId;
            }
            else if (StringHelper.EqualsIgnoreCase(algorithm, "blake2s")) return Blake2sId;
            throw new CryptographicException("Unsupported BLAKE2 type.");
        }

        public void HashBlake2(byte[] data, bool final)
        {
            GetBlake2().Update(data, 0, data.Length, final);
        }

        public byte[] FinishBlake2()
        {
            return GetBlake2().Finish();
        }

        /// <summary>
        /// Hash names are tried first, then HMAC names. A name matching neither throws
        /// EngineException instead of returning false. Hash ids (23 to 46) and HMAC ids (47 to 54)
        /// do not overlap, so both share the cache, and each id is probed on the platform at most
        /// once.
        /// </summary>
        public static bool IsHashSupported(string algorithm)
        {
            int id = GetHashId(algorithm);
            if (id != NoAlgorithmId)
            {
                lock (_platformSupport)
                {
                    if (_platformSupport[id] == 0) _platformSupport[id] = HashDigest.IsSupportedAlgorithm(algorithm) ? (byte)1 : (byte)2;
                    return _platformSupport[id] == 1;
                }
            }
            id = GetHmacId(algorithm);
            if (id != NoAlgorithmId)
            {
                lock (_platformSupport)
                {
                    if (_platformSupport[id] == 0) _platformSupport[id] = (HmacDigest.IsSupportedHmac(algorithm) ? (byte)1 : (byte)2);
                    return _platformSupport[id] == 1;
                }
            }
            throw new EngineException(algorithm + " is not supported.");
        }

        /// <summary>
        /// Unknown names throw EngineException. Known names are supported if the native transform
        /// handles the name and mode, or otherwise if the CNG checks accept them. The key length
        /// and padding do not affect the answer.
        /// </summary>
        public static bool IsSymmetricSupported(string algorithm, int keyLength, int ivLength, CipherMode mode, PaddingMode padding, string options)
        {
            if (GetSymmetricId(algorithm) != NoAlgorithmId)
            {
                if (NativeSymmetricTransform.IsSupported(algorithm, mode))
                {
                    return true;
                }
                return IsCngSymmetricSupported(algorithm, ivLength, mode, options);
            }
            throw new EngineException(algorithm + " is not supported.");
        }

        /// <summary>
        /// "aes-ccm" and "aes-ocb" are never CNG-capable here. On Windows, AES-GCM needs a 12-byte
        /// IV, and plain AES accepts ECB, CBC and CounterMode. CFB is accepted with FeedbackSize=8
        /// and otherwise depends on AesCngCipher.IsAvailable. Systems other than Windows get false.
        /// </summary>
        private static bool IsCngSymmetricSupported(string algorithm, int ivLength, CipherMode mode, string options)
        {
            if ((algorithm.Equals("aes-ccm") || algorithm.Equals("aes-ocb")))
            {
                return false;
            }
            int id = GetSymmetricId(algorithm);
            if (PdfConstants.IsWindows())
            {
                if (id == AesGcmCipherId && ivLength == 12)
                {
                    return true;
                }
                if (id == AesCipherId)
                {
                    if (mode == CipherMode.ECB || mode == CipherMode.CBC || mode == CounterMode)
                    {
                        return true;
                    }
                    else if (mode == CipherMode.CFB)
                    {
                        if (options.Contains("FeedbackSize=8")) return true;
                        return AesCngCipher.IsAvailable;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// These predicates are derived only from the FIPS and implementation-mode flags, apart
        /// from AllowsDesLegacy and AllowsAesCfbInFips, which also read PdfConstants settings.
        /// </summary>
        public static bool AllowsNonFipsMode() { return !IsFipsMode(); }

        public static bool UsesOnlyManagedProviders() { return !IsFipsMode() && !IsPlatformMode(); }

        public static bool SupportsNativeBinding() { return !IsFipsMode() && !IsPlatformMode(); }

        public static bool AllowsHmacNonFips() { return !IsFipsMode(); }

        public static bool AllowsSha1Legacy() { return !IsFipsMode(); }

        public static bool SupportsRsaPrimitive() { return !IsFipsMode() && !IsPlatformMode(); }

        public static bool AllowsDesLegacy() { return PdfConstants.AllowDes; }

        /// <summary>
        /// Outside FIPS mode this is always true. Inside FIPS mode it follows AllowTripleDesInFips,
        /// which is what lets 3DES through validation.
        /// </summary>
        public static bool AllowsAesCfbInFips() { return !IsFipsMode() || PdfConstants.AllowTripleDesInFips; }

        public static bool AllowsEdDsaFallback() { return !IsFipsMode(); }

        public static bool SupportsUmac() { return !IsFipsMode() && !IsPlatformMode(); }

        /// <summary>
        /// Matching is on the lower-cased name with fixed aliases. SHA-2 and SHA-3 accept hyphen
        /// forms, and SHA-3 also accepts an underscore form, so "SHA3_256" and "sha3-256" both map
        /// to 36. Keccak, SHAKE and BLAKE2 accept only the plain spelling.
        /// </summary>
        private static int GetHashId(string algorithm)
        {
            algorithm = algorithm.ToLower(CultureInfo.InvariantCulture);
            if (algorithm.Equals("sha1") || algorithm.Equals("sha-1")) { return Sha1HashId; }
            else if (algorithm.Equals("md5")) { return Md5Id; }
            else if (algorithm.Equals("sha256") || algorithm.Equals("sha-256")) { return Sha256Id; }
            else if (algorithm.Equals("sha224") || algorithm.Equals("sha-224")) { return Sha224Id; }
            else if (algorithm.Equals("sha512") || algorithm.Equals("sha-512")) { return Sha512Id; }
            else if (algorithm.Equals("sha512/224") || algorithm.Equals("sha-512/224")) { return Sha512_224Id; }
            else if (algorithm.Equals("sha512/256") || algorithm.Equals("sha-512/256")) { return Sha512_256Id; }
            else if (algorithm.Equals("sha384") || algorithm.Equals("sha-384")) { return Sha384Id; }
            else if (algorithm.Equals("sha3_224") || algorithm.Equals("sha3-224")) { return Sha3_224Id; }
            else if (algorithm.Equals("sha3_256") || algorithm.Equals("sha3-256")) { return Sha3_256Id; }
            else if (algorithm.Equals("sha3_384") || algorithm.Equals("sha3-384")) { return Sha3_384Id; }
            else if (algorithm.Equals("sha3_512") || algorithm.Equals("sha3-512")) { return Sha3_512Id; }
            else if (algorithm.Equals("keccak224")) { return Keccak224Id; }
            else if (algorithm.Equals("keccak256")) { return Keccak256Id; }
            else if (algorithm.Equals("keccak384")) { return Keccak384Id; }
            else if (algorithm.Equals("keccak512")) { return Keccak512Id; }
            else if (algorithm.Equals("shake128")) { return Shake128Id; }
            else if (algorithm.Equals("shake256")) { return Shake256Id; }
            else if (algorithm.Equals("md4")) { return Md4Id; }
            else if (algorithm.Equals("md2")) { return Md2Id; }
            else if (algorithm.Equals("md5sha1")) { return Md5Sha1Id; }
            else if (algorithm.Equals("blake2b")) { return Blake2bId; }
            else if (algorithm.Equals("blake2s")) { return Blake2sId; }
            else if (algorithm.Equals("ripemd160") || algorithm.Equals("ripemd-160") || algorithm.Equals("md160")) { return Ripemd160Id; }
            return NoAlgorithmId;
        }

        /// <summary>
        /// Hyphens are removed after lower-casing, so "HMAC-SHA-256" and "hmacsha256" both map to
        /// 49.
        /// </summary>
        private static int GetHmacId(string algorithm)
        {
            string name = algorithm.ToLower(CultureInfo.InvariantCulture);
            name = name.Replace("-", "");
            if (name.Equals("hmacsha1")) { return HmacSha1Code; }
            else if (name.Equals("hmacmd5")) { return HmacMd5Id; }
            else if (name.Equals("hmacsha256")) { return HmacSha256Id; }
            else if (name.Equals("hmacsha224")) { return HmacSha224Id; }
            else if (name.Equals("hmacsha384")) { return HmacSha384Id; }
            else if (name.Equals("hmacsha512")) { return HmacSha512Id; }
            else if (name.Equals("hmacripemd160")) { return HmacRipemd160Id; }
            else if (name.Equals("hmacblake2s")) { return HmacBlake2sCode; }
            return NoAlgorithmId;
        }

        /// <summary>
        /// "aes-ccm" and "aes-ocb" share the AES id, so the id alone cannot tell them apart.
        /// GetSymmetricName maps that id back to "aes".
        /// </summary>
        private static int GetSymmetricId(string algorithm)
        {
            string name = algorithm.ToLower(CultureInfo.InvariantCulture);
            if (name.Equals("aes") || name.Equals("aes-ccm") || name.Equals("aes-ocb")) { return AesCipherId; }
            else if (name.Equals("3des") || name.Equals("tripledes")) { return TripleDesCipherId; }
            else if (name.Equals("des")) { return DesCipherId; }
            else if (name.Equals("rc2")) { return Rc2CipherId; }
            else if (name.Equals("cast5") || name.Equals("cast128")) { return Cast5CipherId; }
            else if (name.Equals("blowfish")) { return BlowfishCipherId; }
            else if (name.Equals("twofish")) { return TwofishCipherId; }
            else if (name.Equals("idea")) { return IdeaCipherId; }
            else if (name.Equals(Rc4CipherName) || name.Equals("arcfour")) { return Rc4CipherId; }
            else if (name.Equals("tea")) { return TeaCipherId; }
            else if (name.Equals("xtea") || name.Equals("blocktea")) { return XteaCipherId; }
            else if (name.Equals("xxtea") || name.Equals("correctedblocktea")) { return XxteaCipherId; }
            else if (name.Equals("rijndael")) { return RijndaelCipherId; }
            else if (name.Equals("chacha20")) { return ChaCha20CipherId; }
            else if (name.Equals("salsa20")) { return Salsa20CipherId; }
            else if (name.Equals("aes-gcm")) { return AesGcmCipherId; }
            else if (name.Equals("chacha20-poly1305")) { return ChaCha20Poly1305CipherId; }
            return NoAlgorithmId;
        }

        /// <summary>
        /// Returns the canonical spelling of each id, and an empty string for ids outside the
        /// symmetric range. The empty string then makes the block-size lookup return -1.
        /// </summary>
        private static string GetSymmetricName(int id)
        {
            if (id == AesCipherId) { return "aes"; }
            else if (id == TripleDesCipherId) { return "3des"; }
            else if (id == DesCipherId) { return "des"; }
            else if (id == Rc2CipherId) { return "rc2"; }
            else if (id == Cast5CipherId) { return "cast5"; }
            else if (id == BlowfishCipherId) { return "blowfish"; }
            else if (id == TwofishCipherId) { return "twofish"; }
            else if (id == IdeaCipherId) { return "idea"; }
            else if (id == Rc4CipherId) { return Rc4CipherName; }
            else if (id == TeaCipherId) { return "tea"; }
            else if (id == XteaCipherId) { return "xtea"; }
            else if (id == XxteaCipherId) { return "xxtea"; }
            else if (id == RijndaelCipherId) { return "rijndael"; }
            else if (id == ChaCha20CipherId) { return "chacha20"; }
            else if (id == Salsa20CipherId) { return "salsa20"; }
            else if (id == AesGcmCipherId) { return "aes-gcm"; }
            else if (id == ChaCha20Poly1305CipherId) { return "chacha20-poly1305"; }
            return "";
        }

        /// <summary>
        /// Sizes are in bits, and unknown names return -1.
        /// </summary>
        public static int GetSymmetricMaxKeySize(string algorithm)
        {
            string name = algorithm.ToLower(CultureInfo.InvariantCulture);
            if (name.Equals("aes") || name.Equals("aes-ccm") || name.Equals("aes-ocb")) { return 256; }
            else if (name.Equals("3des") || name.Equals("tripledes")) { return 128; }
            else if (name.Equals("des")) { return 64; }
            else if (name.Equals("rc2")) { return 64; }
            else if (name.Equals("cast5") || name.Equals("cast128")) { return 128; }
            else if (name.Equals("blowfish")) { return 128; }
            else if (name.Equals("twofish")) { return 256; }
            else if (name.Equals("idea")) { return 128; }
            else if (name.Equals(Rc4CipherName) || name.Equals("arcfour")) { return 128; }
            else if (name.Equals("tea")) { return 128; }
            else if (name.Equals("xtea") || name.Equals("blocktea")) { return 128; }
            else if (name.Equals("xxtea") || name.Equals("correctedblocktea")) { return 128; }
            else if (name.Equals("rijndael")) { return 256; }
            else if (name.Equals("chacha20")) { return 256; }
            else if (name.Equals("salsa20")) { return 256; }
            else if (name.Equals("aes-gcm")) { return 256; }
            else if (name.Equals("chacha20-poly1305")) { return 256; }
            return NoAlgorithmId;
        }

        /// <summary>
        /// Goes through the canonical name, so the by-id and by-name lookups agree.
        /// </summary>
        public static int GetSymmetricBlockSizeById(int id)
        {
            return GetSymmetricBlockSize(GetSymmetricName(id));
        }

        /// <summary>
        /// Sizes are in bits; the stream ciphers ChaCha20 and Salsa20 report their 512-bit block.
        /// Unknown names return -1.
        /// </summary>
        public static int GetSymmetricBlockSize(string algorithm)
        {
            string name = algorithm.ToLower(CultureInfo.InvariantCulture);
            if (name.Equals("aes") || name.Equals("aes-ccm") || name.Equals("aes-ocb")) { return 128; }
            else if (name.Equals("3des") || name.Equals("tripledes")) { return 64; }
            else if (name.Equals("des")) { return 64; }
            else if (name.Equals("rc2")) { return 64; }
            else if (name.Equals("cast5") || name.Equals("cast128")) { return 64; }
            else if (name.Equals("blowfish")) { return 64; }
            else if (name.Equals("twofish")) { return 128; }
            else if (name.Equals("idea")) { return 64; }
            else if (name.Equals(Rc4CipherName) || name.Equals("arcfour")) { return 64; }
            else if (name.Equals("tea")) { return 64; }
            else if (name.Equals("xtea") || name.Equals("blocktea")) { return 64; }
            else if (name.Equals("xxtea") || name.Equals("correctedblocktea")) { return 64; }
            else if (name.Equals("rijndael")) { return 128; }
            else if (name.Equals("chacha20")) { return 512; }
            else if (name.Equals("salsa20")) { return 512; }
            else if (name.Equals("aes-gcm")) { return 128; }
            else if (name.Equals("chacha20-poly1305")) { return 128; }
            return NoAlgorithmId;
        }

        public static bool IsValidKeySize(string algorithm, int size)
        {
            return IsValidKeySizeById(GetSymmetricId(algorithm), size);
        }

        public static bool IsValidBlockSizeById(int id, int size)
        {
            int min = 0;
            int max = 0;
            int step = 0;
            // These min/max/step values are block sizes in bits. Step 0 means any size within the
            // range; otherwise the size must be a multiple of step.
            if (id == AesCipherId || id == AesGcmCipherId) { min = 128; max = 128; step = 0; }
            else if (id == DesCipherId) { min = 64; max = 64; step = 0; }
            else if (id == IdeaCipherId) { min = 64; max = 64; step = 0; }
            else if (id == Rc2CipherId) { min = 64; max = 64; step = 0; }
            else if (id == Rc4CipherId) { min = 8; max = 2048; step = 8; }
            else if (id == TripleDesCipherId) { min = 64; max = 64; step = 0; }
            else if (id == BlowfishCipherId) { min = 64; max = 64; step = 0; }
            else if (id == TwofishCipherId) { min = 128; max = 128; step = 0; }
            else if (id == Cast5CipherId) { min = 64; max = 64; step = 0; }
            else if (id == TeaCipherId) { min = 64; max = 64; step = 0; }
            else if (id == XteaCipherId) { min = 64; max = 64; step = 0; }
            else if (id == XxteaCipherId) { min = 64; max = Int32.MaxValue; step = 32; }
            else if (id == RijndaelCipherId) { min = 128; max = 256; step = 64; }
            else if (id == ChaCha20CipherId) { min = 512; max = 512; step = 0; }
            else if (id == ChaCha20Poly1305CipherId) { min = 512; max = 512; step = 0; }
            else if (id == Salsa20CipherId) { min = 512; max = 512; step = 0; }
            // RC4, ChaCha20, ChaCha20-Poly1305 and Salsa20 accept any size. For the rest, the size
            // must lie between min and max and be a multiple of step when step is nonzero.
            // Rijndael accepts 192 (192 % 64 = 0) but rejects 160. An unknown id leaves all three
            // values at 0, so only size 0 passes.
            switch (id)
            {
                case Rc4CipherId: break;
                case ChaCha20CipherId: break;
                case ChaCha20Poly1305CipherId: break;
                default:
                    if (id != Salsa20CipherId)
                    {
                        if (size < min || size > max || step != 0 && (size % step) != 0)
                        {
                            return false;
                        }
                    }
                    break;
            }
            return true;
        }

        public static bool IsValidBlockSize(string algorithm, int size)
        {
            return IsValidBlockSizeById(GetSymmetricId(algorithm), size);
        }

        /// <summary>
        /// Key sizes are in bits. AES accepts 128, 192 or 256, while AES-GCM accepts any multiple
        /// of 8 from 128 to 256, such as 136. PdfConstants.AllowShortKeys lowers the minimum for
        /// RC2, RC4, Blowfish and CAST5 from 112. Salsa20 accepts 128 or 256. An unknown id leaves
        /// all three limits at 0, so only size 0 passes.
        /// </summary>
        public static bool IsValidKeySizeById(int id, int size)
        {
            int min = 0;
            int max = 0;
            int step = 0;
            if (id == AesCipherId || id == RijndaelCipherId) { min = 128; max = 256; step = 64; }
            else if (id == AesGcmCipherId) { min = 128; max = 256; step = 8; }
            else if (id == DesCipherId) { min = 64; max = 64; step = 0; }
            else if (id == IdeaCipherId) { min = 128; max = 128; step = 0; }
            else if (id == Rc2CipherId) { min = ((PdfConstants.AllowShortKeys) ? 8 : 112); max = 128; step = 8; }
            else if (id == Rc4CipherId) { min = ((PdfConstants.AllowShortKeys) ? 8 : 112); max = 2048; step = 8; }
            else if (id == TripleDesCipherId) { min = 128; max = 192; step = 64; }
            else if (id == BlowfishCipherId) { min = ((PdfConstants.AllowShortKeys) ? 32 : 112); max = 448; step = 1; }
            else if (id == TwofishCipherId) { min = 128; max = 256; step = 8; }
            else if (id == Cast5CipherId) { min = ((PdfConstants.AllowShortKeys) ? 40 : 112); max = 128; step = 8; }
            else if ((id == TeaCipherId || id == XteaCipherId || id == XxteaCipherId)) { min = 128; max = 128; step = 0; }
            else if ((id == ChaCha20CipherId || id == ChaCha20Poly1305CipherId)) { min = 256; max = 256; step = 0; }
            else if (id == Salsa20CipherId) { min = 128; max = 256; step = 128; }
            if (size < min || size > max || step != 0 && (size % step) != 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Fits data to length by left-padding with zero bytes or keeping the trailing bytes. With
        /// length 4, {1,2} becomes {0,0,1,2} and {9,1,2,3,4} becomes {1,2,3,4}. Empty input, or
        /// input already the right length, is returned as the same array.
        /// </summary>
        public static byte[] ResizeKeyBytes(int length, byte[] data)
        {
            if (data.Length == 0) return data;
            if (data.Length == length) return data;
            byte[] padded;
            if (data.Length < length)
            {
                padded = new byte[length];
                Array.Copy(data, 0, padded, (length - data.Length), data.Length);
                return padded;
            }
            byte[] trimmed = new byte[length];
            Array.Copy(data, (data.Length - length), trimmed, 0, length);
            return trimmed;
        }
    }
}

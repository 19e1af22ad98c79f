namespace PdfSigning2
{
    using System.Globalization;
    using System.Security.Cryptography;

    /// <summary>
    /// Creates algorithm objects by name for a provider family: 1 the engine's own managed classes,
    /// 2 FIPS (the platform's approved algorithms), 3 the platform classes, 4 CNG. FIPS and CNG are
    /// Windows only. The default is the FIPS family while PdfConstants.FipsMode is set, else 1.
    /// </summary>
    internal class CryptoProviderFactory
    {
        public const int DefaultFamily = 1;
        public const int FipsFamily = 2;
        public const int PlatformFamily = 3;
        public const int CngFamily = 4;

        private readonly int family;

        private CryptoProviderFactory(int family)
        {
            this.family = family;
        }

        public static bool IsFipsMode()
        {
            return PdfConstants.FipsMode;
        }

        /// <summary>
        /// True when keys are to be built by the FIPS provider.
        /// </summary>
        public static bool UseFipsProvider()
        {
            return IsFipsMode();
        }

        public static CryptoProviderFactory GetDefault()
        {
            return GetProvider(IsFipsMode() ? FipsFamily : DefaultFamily);
        }

        /// <summary>
        /// An id outside 1 to 4 gives the default family.
        /// </summary>
        public static CryptoProviderFactory GetProvider(int family)
        {
            if (!PdfConstants.IsWindows())
            {
                if (family == FipsFamily)
                    throw new CryptographicException("FIPS mode is supported for Windows only.");
                if (family == CngFamily)
                    throw new CryptographicException("CNG is supported for Windows only.");
            }
            return new CryptoProviderFactory(family >= DefaultFamily && family <= CngFamily ? family : DefaultFamily);
        }

        private static string Lower(string name) => name.ToLower(CultureInfo.InvariantCulture);

        public AsymmetricAlgorithm CreateAsymmetricAlgorithm(string name)
        {
            string lower = Lower(name);
            if (family == DefaultFamily)
            {
                if (lower == "rsa")
                    return new ManagedRsa();
                if (lower == "dsa")
                    return new ManagedDsa();
                if (lower == "elgamal")
                    return new ElGamalCipher();
                if (lower == "ecc" || lower == "ecdsa" || lower == "ecdh" || lower == "ecies" || lower == "eddsa")
                    return new EccAlgorithm();
            }
            else if (family == FipsFamily || family == PlatformFamily)
            {
                if (lower == "rsa")
                    return RSA.Create();
                if (lower == "dsa")
                    return DSA.Create();
                if (family == FipsFamily && (lower.EndsWith("ecdsa", System.StringComparison.Ordinal) || lower == "ecdh"))
                    return new EcdsaCngKey();
            }
            throw new CryptographicException("Could not create asymmetric algorithm: \"" + name + "\" not supported.");
        }

        public HashAlgorithm CreateHashAlgorithm(string name)
        {
            string lower = Lower(name);
            if (family == DefaultFamily)
            {
                switch (lower)
                {
                    case "sha1": case "sha-1": return new Sha1Hash();
                    case "md2": return new Md2Hash();
                    case "md4": return new Md4Hash();
                    case "md5": return new Md5Hash();
                    case "md5sha1": return new Md5Sha1Hash();
                    case "sha224": case "sha-224": return new Sha224Hash();
                    case "sha256": case "sha-256": return new Sha256Base();
                    case "sha384": case "sha-384": return new Sha384Hash();
                    case "sha512": case "sha-512": return new Sha512Hash();
                    case "sha512/224": case "sha-512/224": return new Sha512224Hash();
                    case "sha512/256": case "sha-512/256": return new Sha512256Hash();
                    case "ripemd160": case "ripemd-160": case "md160": return new Ripemd160Hash();
                    case "sha3_224": case "sha3-224": return new Sha3224Hash();
                    case "sha3_256": case "sha3-256": return new Sha3256Hash();
                    case "sha3_384": case "sha3-384": return new Sha3384Hash();
                    case "sha3_512": case "sha3-512": return new KeccakBase();
                    case "shake256": return new Keccak512Hash();
                    case "shake128": return new Keccak256Hash();
                    case "blake2b": return new Blake2bHash();
                    case "blake2s": return new Blake2sHash();
                }
            }
            else if (family != CngFamily)
            {
                switch (lower)
                {
                    case "sha1": case "sha-1": return SHA1.Create();
                    case "sha256": case "sha-256": return SHA256.Create();
                    case "sha384": case "sha-384": return SHA384.Create();
                    case "sha512": case "sha-512": return SHA512.Create();
                    case "md5":
                        if (family == FipsFamily)
                            throw new CryptographicException("Hash algorithm \"" + name + "\" is not supported in FIPS compliance mode.");
                        return MD5.Create();
                    case "md2":
                        if (family == FipsFamily)
                            throw new CryptographicException("Hash algorithm \"" + name + "\" is not supported in FIPS compliance mode.");
                        break;
                }
            }
            throw new CryptographicException("Could not create hash algorithm: \"" + name + "\" not supported.");
        }

        /// <summary>
        /// The hashes a protocol needs beside the provider's own: MD5 and MD5-SHA1 for TLS 1.0
        /// and 1.1 are taken from the managed classes under FIPS too.
        /// </summary>
        public HashAlgorithm CreateProviderHashAlgorithm(string name)
        {
            string lower = Lower(name);
            if (family != DefaultFamily)
            {
                if (lower == "md5")
                    return new Md5Hash();
                if (lower == "md5sha1")
                    return new Md5Sha1Hash();
            }
            return CreateHashAlgorithm(name);
        }

        public KeyedHashAlgorithm CreateKeyedHashAlgorithm(string name)
        {
            string lower = Lower(name.Replace("-", ""));
            if (family == DefaultFamily)
            {
                switch (lower)
                {
                    case "hmacsha1": return new HmacSha1();
                    case "hmacmd5": return new HmacMd5();
                    case "hmacsha256": return new HmacSha256();
                    case "hmacsha224": return new HmacSha224();
                    case "hmacsha384": return new HmacSha384();
                    case "hmacsha512": return new HmacSha512();
                    case "hmacripemd160": return new HmacRipemd160();
                }
            }
            else if (family != CngFamily)
            {
                switch (lower)
                {
                    case "hmacsha1": return new HMACSHA1();
                    case "hmacsha256": return new HMACSHA256();
                    case "hmacsha384": return new HMACSHA384();
                    case "hmacsha512": return new HMACSHA512();
                    case "hmacmd5":
                        if (family == PlatformFamily)
                            return new HMACMD5();
                        break;
                }
            }
            throw new CryptographicException("Could not create keyed hash algorithm: \"" + name + "\" not supported.");
        }

        public RandomNumberGenerator CreateRandomNumberGenerator(string name)
        {
            string lower = Lower(name);
            if (lower == "rng")
                return RandomNumberGenerator.Create();
            if (family == DefaultFamily)
            {
                if (lower == "rc4")
                    return new Rc4KeyStream();
                if (lower == "hash_drbg")
                    return new HashDrbgRandom();
            }
            throw new CryptographicException("Could not create random number generator: \"" + name + "\" not supported.");
        }

        public SymmetricAlgorithm CreateSymmetricAlgorithm(string name)
        {
            string lower = Lower(name);
            if (family == DefaultFamily)
            {
                switch (lower)
                {
                    case "aes": return new AesEngine();
                    case "3des": case "tripledes": return new TripleDesCore();
                    case "des": return new DesEngine();
                    case "rc2": return new Rc2Engine();
                    case "cast5": case "cast128": return new Cast5Engine();
                    case "blowfish": return new BlowfishEngine();
                    case "twofish": return new TwofishEngine();
                    case "idea": return new IdeaTransform();
                    case "rc4": case "arcfour": return new Rc4Helper();
                    case "tea": return new XteaCore();
                    case "xtea": case "blocktea": return new TeaCore();
                    case "xxtea": case "correctedblocktea": return new XteaCore2();
                    case "rijndael": return new RijndaelEngine();
                    case "aes-gcm": return new AesGcmEngine();
                    case "aes-ccm": return new AesCcmEngine();
                    case "aes-ocb": return new AesOcbEngine();
                    case "chacha20": return new WideBlockCipher2();
                    case "chacha20-poly1305": return new AeadCipher();
                    case "salsa20": return new RoundedCipher();
                }
            }
            else
            {
                if (lower == "aes")
                    return Aes.Create();
                if (family != CngFamily && (lower == "3des" || lower == "tripledes"))
                    return TripleDES.Create();
                if (family == PlatformFamily && lower == "des")
                    return DES.Create();
                if (family == FipsFamily && lower == "aes-gcm")
                    return new CngAesGcm();
            }
            throw new CryptographicException("Could not create symmetric algorithm: \"" + name + "\" not supported.");
        }
    }
}

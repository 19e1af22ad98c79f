/*
 * Provides factories for cryptographic algorithm objects that are looked up by name. An abstract
 * base defines six algorithm families (asymmetric, hash, TLS hash, keyed hash, random generator
 * and symmetric), and each provider both lists the names it advertises and builds instances from a
 * name. The base also holds one static default provider that SetDefaultProvider,
 * SelectProviderByFips and CreateProvider choose among: a general provider, a FIPS-restricted
 * provider, a platform-only provider, a CNG provider, or any type loaded by name through
 * reflection. The rest of the file is a DES algorithm class and its two block transforms, which
 * share one key-schedule routine.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Collections;
using System.Reflection;
using App.Core;

namespace PdfSigning
{
    using ArrayList = System.Collections.ArrayList;
    /// <summary>
    /// Each subclass pairs name lists with factory methods, and the two are independent: in the
    /// concrete providers below, some names can be created without being listed, and the reverse.
    /// The static side keeps a single default provider that the selection methods replace and
    /// GetDefaultProvider returns.
    /// </summary>
    internal abstract class CryptoProviderBase
    {
        public abstract string ProviderName(); // provider name
        public abstract IList AsymmetricAlgorithmNames(); // asymetric algorithms
        public abstract IList HashAlgorithmNames(); // hash algorithms
        public abstract IList TlsHashAlgorithmNames(); // TLS hash algorithms
        public abstract IList KeyedHashAlgorithmNames(); // hmac algorithms
        public abstract IList RandomGeneratorNames(); // rng algorithms
        public abstract IList SymmetricAlgorithmNames(); // symmetric algorithms
        /// <summary>
        /// In the four fixed providers, every factory throws CryptographicException for a name it
        /// cannot build. It never returns null for an unknown name.
        /// </summary>
        public abstract AsymmetricAlgorithm CreateAsymmetricAlgorithm(string sAlgo);
        public abstract HashAlgorithm CreateHashAlgorithm(string sAlgo);
        public abstract HashAlgorithm CreateTlsHashAlgorithm(string sAlgo);
        public abstract KeyedHashAlgorithm CreateKeyedHashAlgorithm(string sAlgo);
        public abstract RandomNumberGenerator CreateRandomGenerator(string sAlgo);
        public abstract SymmetricAlgorithm CreateSymmetricAlgorithm(string sAlgo);
        /// <summary>
        /// True maps to family id 2 (FIPS) and false to id 1 (default). On a non-Windows host, true
        /// makes CreateProvider throw before SetDefaultProvider runs, so the current default is
        /// kept.
        /// </summary>
        public static void SelectProviderByFips(bool useFIPS) {
            SetDefaultProvider(CreateProvider(useFIPS? 2: 1));
        }

        /// <summary>
        /// This is a type test, so it stays true for any way a FipsCryptoProvider was installed: by
        /// the flag, by passing a provider object, or by passing the FIPS name string.
        /// </summary>
        public static bool IsFipsProviderActive() {
            return defaultProvider is FipsCryptoProvider;
        }

        // instance can be a string or a provider class
        public static void SetDefaultProvider(object instance) {
            // if it is a provider class, use it directly
            if (instance is CryptoProviderBase) {
                // A ready provider object, including a reflective one built elsewhere, replaces
                // the shared default as it is.
                defaultProvider = (CryptoProviderBase)instance;
                return;
            }
            // if string, decide what to do
            if (instance is string) {
                // A null argument never gets here, because `null is string` is false, so null
                // falls through and the default is unchanged. An empty string, or the default
                // provider's name in any letter case, installs a fresh DefaultCryptoProvider.
                string name = (string)instance;
                if (name == null || name.Length == 0 || StringUtil.EqualsIgnoreCase(name, DefaultCryptoProvider.DefaultProviderName)) {
                    defaultProvider = new DefaultCryptoProvider();
                    return;
                }
                // The FIPS name is compared case-insensitively. This path builds the FIPS provider
                // directly and does not run the operating-system check that CreateProvider(2)
                // performs.
                if (StringUtil.EqualsIgnoreCase(name, FipsCryptoProvider.FipsProviderName)) {
                    defaultProvider = new FipsCryptoProvider();
                    return;
                }
                // Any other string is treated as a type name to load and instantiate. The
                // assignment happens only if construction succeeds, so on failure the old default
                // stays. Failures, including a name that cannot be resolved, are rethrown as
                // PdfException code 202.
                try {
                    defaultProvider = new ReflectiveCryptoProvider(name);
                } 
                catch (Exception e) {
                    throw new PdfException(e, 202, "Could not set default crypto provider: " + PdfException.GetErrorMessage(e));
                }
            }
            // other cases, don't change
        }

        /// <summary>
        /// Returns the shared instance itself, so all code that asks for the default works with the
        /// same object.
        /// </summary>
        public static CryptoProviderBase GetDefaultProvider() {
            return defaultProvider;
        }

        /// <summary>
        /// Family ids are 1 for default, 2 for FIPS, 3 for platform and 4 for CNG, and any other id
        /// falls through to a new DefaultCryptoProvider. For example, CreateProvider(3) on Linux
        /// returns a PlatformCryptoProvider, and CreateProvider(9) returns the default provider.
        /// </summary>
        public static CryptoProviderBase CreateProvider(int algoFamilyId) {

            // The platform guard runs before the switch, so ids 2 and 4 fail early off Windows
            // with a CryptographicException. Ids 1, 3 and unknown ids are accepted on any
            // platform.
            if (!SecurityProviderBase.IsWindows()) {
                if (algoFamilyId == 2) {
                    throw new CryptographicException("FIPS mode is supported for Windows only.");
                }
                if (algoFamilyId == 4) {
                    throw new CryptographicException("CNG is supported for Windows only.");
                }
            }

            switch (algoFamilyId) {
                case 1: return new DefaultCryptoProvider();
                case 2: return new FipsCryptoProvider();
                case 3: return new PlatformCryptoProvider();
                case 4: return new CngCryptoProvider();
            }
            return new DefaultCryptoProvider(); // defaults to DefaultCryptoProvider
        }

        // aux function
        private bool ContainsAlgorithm(IList list, string item) {
            // A linear, case-insensitive scan of the provider's list. Each element is cast to
            // string, so a non-string entry throws, and the Has* callers turn that into false.
            for (int i = 0; i < list.Count; i++) {
                if (CryptoHelper2.EqualsIgnoreCase(item, (string)list[i])) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The Has* methods consult only the provider's name list, never its factory, so they can
        /// disagree with Create*. Any exception while getting or scanning the list, such as a
        /// reflective target lacking the method, is swallowed and reported as false.
        /// </summary>
        public bool HasAsymmetricAlgorithm(string sAlgo) {
            try {
                return ContainsAlgorithm(AsymmetricAlgorithmNames(), sAlgo);
            }
            catch (Exception) {
            }
            return false;
        }
        public bool HasHashAlgorithm(string sAlgo) {
            try {
                return ContainsAlgorithm(HashAlgorithmNames(), sAlgo);
            }
            catch (Exception) {
            }
            return false;
        }
        public bool HasTlsHashAlgorithm(string sAlgo) {
            try {
                return ContainsAlgorithm(TlsHashAlgorithmNames(), sAlgo);
            }
            catch (Exception) {
            }
            return false;
        }
        public bool HasKeyedHashAlgorithm(string sAlgo) {
            try {
                return ContainsAlgorithm(KeyedHashAlgorithmNames(), sAlgo);
            }
            catch (Exception) {
            }
            return false;
        }
        public bool HasRandomGenerator(string sAlgo) {
            try {
                return ContainsAlgorithm(RandomGeneratorNames(), sAlgo);
            }
            catch (Exception) {
            }
            return false;
        }
        public bool HasSymmetricAlgorithm(string sAlgo) {
            try {
                return ContainsAlgorithm(SymmetricAlgorithmNames(), sAlgo);
            }
            catch (Exception) {
            }
            return false;
        }

        /// <summary>
        /// Subclasses fill their own name lists in their constructors. The base keeps no
        /// per-instance state.
        /// </summary>
        protected CryptoProviderBase() {
        }

        /// <summary>
        /// This starts as a DefaultCryptoProvider. SetDefaultProvider assigns only non-null
        /// providers and ignores null and any other object, so GetDefaultProvider never returns
        /// null.
        /// </summary>
        private static CryptoProviderBase defaultProvider = new DefaultCryptoProvider();
    }

    // Default Crypto Provider (with more algorithms)
    // This provider is meant to be used when non-FIPS algorithms are allowed
    internal class DefaultCryptoProvider : CryptoProviderBase
    {
        public const string DefaultProviderName = "/n software Default Crypto Provider";
        /// <summary>
        /// The lists are filled once in the constructor and returned by reference from the *Names
        /// methods, so each instance has its own lists.
        /// </summary>
        private IList asymmetricAlgorithms = new ObjectList();
        private IList hashAlgorithms = new ObjectList();
        private IList keyedHashAlgorithms = new ObjectList();
        private IList randomGenerators = new ObjectList();
        private IList symmetricAlgorithms = new ObjectList();

        /// <summary>
        /// Several entries are alternate spellings of one algorithm (sha256 and sha-256, 3des and
        /// tripledes, cast5 and cast128), so either form passes a Has* check. The lists are
        /// narrower than the factories: for example, sha3-256 and blake2b can be created, but
        /// HasHashAlgorithm reports false for them.
        /// </summary>
        public DefaultCryptoProvider() {
            asymmetricAlgorithms.Add("rsa");
            asymmetricAlgorithms.Add("dsa");
            asymmetricAlgorithms.Add("elgamal");
            asymmetricAlgorithms.Add("ecdsa");
            asymmetricAlgorithms.Add("eddsa");
            hashAlgorithms.Add("sha1");
            hashAlgorithms.Add("sha256");
            hashAlgorithms.Add("sha-256");
            hashAlgorithms.Add("sha384");
            hashAlgorithms.Add("sha-384");
            hashAlgorithms.Add("sha512");
            hashAlgorithms.Add("sha-512");
            hashAlgorithms.Add("sha224");
            hashAlgorithms.Add("sha-224");
            hashAlgorithms.Add("md2");
            hashAlgorithms.Add("md4");
            hashAlgorithms.Add("md5");
            hashAlgorithms.Add("md5sha1");
            keyedHashAlgorithms.Add("hmacsha1");
            keyedHashAlgorithms.Add("hmacsha256");
            keyedHashAlgorithms.Add("hmacmd5");
            keyedHashAlgorithms.Add("hmacsha224");
            keyedHashAlgorithms.Add("hmacsha384");
            keyedHashAlgorithms.Add("hmacsha512");
            keyedHashAlgorithms.Add("hmacripemd160");
            keyedHashAlgorithms.Add("umac");
            randomGenerators.Add("rng");
            randomGenerators.Add("rc4");
            randomGenerators.Add("hash_drbg");
            symmetricAlgorithms.Add("aes");
            symmetricAlgorithms.Add("aesgcm");
            symmetricAlgorithms.Add("3des");
            symmetricAlgorithms.Add("tripledes");
            symmetricAlgorithms.Add("des");
            symmetricAlgorithms.Add("cast5");
            symmetricAlgorithms.Add("cast128");
            symmetricAlgorithms.Add("blowfish");
            symmetricAlgorithms.Add("arcfour");
            symmetricAlgorithms.Add("chacha20-poly1305");
            symmetricAlgorithms.Add("aes-ccm");
            symmetricAlgorithms.Add("rc2");
        }

        public override string ProviderName() {
            return DefaultProviderName;
        }
        public override IList AsymmetricAlgorithmNames() {
            return asymmetricAlgorithms;
        }
        public override IList HashAlgorithmNames() {
            return hashAlgorithms;
        }
        /// <summary>
        /// The TLS list is the same list object as the general hash list, so both report identical
        /// names.
        /// </summary>
        public override IList TlsHashAlgorithmNames() {
            return HashAlgorithmNames();
        }
        public override IList KeyedHashAlgorithmNames() {
            return keyedHashAlgorithms;
        }
        public override IList RandomGeneratorNames() {
            return randomGenerators;
        }
        public override IList SymmetricAlgorithmNames() {
            return symmetricAlgorithms;
        }

        public override AsymmetricAlgorithm CreateAsymmetricAlgorithm(string sAlgo) {
            // Lower-casing uses the invariant culture, so matching does not depend on the current
            // culture's casing rules. A null name throws NullReferenceException here, before any
            // branch is tried.
            string sAlgoLowerCase = sAlgo.ToLower(System.Globalization.CultureInfo.InvariantCulture);
            if (sAlgoLowerCase.Equals("rsa")) {
                return new RsaManaged();
            } else if (sAlgoLowerCase.Equals("dsa")) {
                return new ManagedDsa();
            } else if (sAlgoLowerCase.Equals("elgamal")) {
                return new ElGamalCore();
            } else if (sAlgoLowerCase.Equals("ecc") || sAlgoLowerCase.Equals("ecdsa") || sAlgoLowerCase.Equals("ecdh") || sAlgoLowerCase.Equals("ecies") || sAlgoLowerCase.Equals("eddsa")) {
                return new EdDsaAlgorithm2();
            } else {
                throw new CryptographicException("Could not create asymmetric algorithm: \"" + sAlgo + "\" not supported.");
            }
        }

        public override HashAlgorithm CreateHashAlgorithm(string sAlgo) {
            // SHA-1 and SHA-2 accept both the plain and the hyphenated form, and SHA-3 accepts an
            // underscore or a hyphen (sha3_256 or sha3-256). An unknown name throws, and the
            // message quotes the caller's original spelling.
            string sAlgoLowerCase = sAlgo.ToLower(System.Globalization.CultureInfo.InvariantCulture);
            if (sAlgoLowerCase.Equals("sha1") || sAlgoLowerCase.Equals("sha-1")) {
                return new Sha1Algorithm();
            } else if (sAlgoLowerCase.Equals("md2")) {
                return new Md2Hash();
            } else if (sAlgoLowerCase.Equals("md4")) {
                return new Md4Hash();
            } else if (sAlgoLowerCase.Equals("md5")) {
                return new Md5Hash();
            } else if (sAlgoLowerCase.Equals("md5sha1")) {
                return new Md5Sha1Hash();
            } else if (sAlgoLowerCase.Equals("sha224") || sAlgoLowerCase.Equals("sha-224")) {
                return new Sha224Algorithm();
            } else if (sAlgoLowerCase.Equals("sha256") || sAlgoLowerCase.Equals("sha-256")) {
                return new Sha256Algorithm();
            } else if (sAlgoLowerCase.Equals("sha384") || sAlgoLowerCase.Equals("sha-384")) {
                return new WideHash384();
            } else if (sAlgoLowerCase.Equals("sha512") || sAlgoLowerCase.Equals("sha-512")) {
                return new Sha512Digest();
            } else if (sAlgoLowerCase.Equals("sha512/224") || sAlgoLowerCase.Equals("sha-512/224")) {
                return new WideHash224();
            } else if (sAlgoLowerCase.Equals("sha512/256") || sAlgoLowerCase.Equals("sha-512/256")) {
                return new WideHash256();
            } else if (sAlgoLowerCase.Equals("ripemd160") || sAlgoLowerCase.Equals("ripemd-160") || sAlgoLowerCase.Equals("md160")) {
                return new Ripemd160Hash();
            } else if (sAlgoLowerCase.Equals("sha3_224") || sAlgoLowerCase.Equals("sha3-224")) {
                return new PermutationHash224();
            } else if (sAlgoLowerCase.Equals("sha3_256") || sAlgoLowerCase.Equals("sha3-256")) {
                return new PermutationHash256();
            } else if (sAlgoLowerCase.Equals("sha3_384") || sAlgoLowerCase.Equals("sha3-384")) {
                return new PermutationHash384();
            } else if (sAlgoLowerCase.Equals("sha3_512") || sAlgoLowerCase.Equals("sha3-512")) {
                return new PermutationHashBase();
            } else if (sAlgoLowerCase.Equals("shake256")) {
                return new KeccakHash512();
            } else if (sAlgoLowerCase.Equals("shake128")) {
                return new KeccakHash256();
            } else if (sAlgoLowerCase.Equals("blake2b")) {
                return new Blake2BHash();
            } else if (sAlgoLowerCase.Equals("blake2s")) {
                return new Blake2sHash();
            } else {
                throw new CryptographicException("Could not create hash algorithm: \"" + sAlgo + "\" not supported.");
            }
        }

        /// <summary>
        /// TLS hashing uses the general factory, so md5 and md5sha1 are available for TLS here
        /// without the special branch the FIPS provider needs.
        /// </summary>
        public override HashAlgorithm CreateTlsHashAlgorithm(string sAlgo) {
            return CreateHashAlgorithm(sAlgo);
        }

        public override KeyedHashAlgorithm CreateKeyedHashAlgorithm(string sAlgo) {
            // Hyphens are removed before lower-casing, so "HMAC-SHA-256" becomes "HMACSHA256" and
            // then "hmacsha256". The error message shows the hyphen-stripped name, not the
            // caller's original.
            sAlgo = sAlgo.Replace("-", "");
            string sAlgoLowerCase = sAlgo.ToLower(System.Globalization.CultureInfo.InvariantCulture);
            if (sAlgoLowerCase.Equals("hmacsha1")) {
                return new HmacSha1();
            } else if (sAlgoLowerCase.Equals("hmacmd5")) {
                return new HmacMd5();
            } else if (sAlgoLowerCase.Equals("hmacsha256")) {
                return new HmacSha256();
            } else if (sAlgoLowerCase.Equals("hmacsha224")) {
                return new HmacSha224();
            } else if (sAlgoLowerCase.Equals("hmacsha384")) {
                return new HmacSha384();
            } else if (sAlgoLowerCase.Equals("hmacsha512")) {
                return new HmacSha512();
            } else if (sAlgoLowerCase.Equals("hmacripemd160")) {
                return new HmacRipemd160();
            } else {
                throw new CryptographicException("Could not create keyed hash algorithm: \"" + sAlgo + "\" not supported.");
            }
        }

        public override RandomNumberGenerator CreateRandomGenerator(string sAlgo) {
            string sAlgoLowerCase = sAlgo.ToLower(System.Globalization.CultureInfo.InvariantCulture);
            // "rng" returns the platform generator from RandomNumberGenerator.Create(). The other
            // two names return this library's own generator classes.
            if (sAlgoLowerCase.Equals("rng")) {
                return RandomNumberGenerator.Create();
            } else if (sAlgoLowerCase.Equals("rc4")) {
                return new Rc4KeystreamGenerator();
            } else if (sAlgoLowerCase.Equals("hash_drbg")) {
                return new HashDrbgRandom();
            } else {
                throw new CryptographicException("Could not create random number generator: \"" + sAlgo + "\" not supported.");
            }
        }

        public override SymmetricAlgorithm CreateSymmetricAlgorithm(string sAlgo) {
            // Each alias pair (3des and tripledes, cast5 and cast128, rc4 and arcfour, xxtea and
            // correctedblocktea) resolves to one class. Anything unmatched throws with the
            // caller's spelling.
            string sAlgoLowerCase = sAlgo.ToLower(System.Globalization.CultureInfo.InvariantCulture);
            if (sAlgoLowerCase.Equals("aes")) {
                return new AesCipher();
            } else if (sAlgoLowerCase.Equals("3des") || sAlgoLowerCase.Equals("tripledes")) {
                return new TripleCipher64Core();
            } else if (sAlgoLowerCase.Equals("des")) {
                return new DesCipher();
            } else if (sAlgoLowerCase.Equals("rc2")) {
                return new Rc2Cipher();
            } else if (sAlgoLowerCase.Equals("cast5") || sAlgoLowerCase.Equals("cast128")) {
                return new Cast5Cipher();
            } else if (sAlgoLowerCase.Equals("blowfish")) {
                return new BlowfishCipher();
            } else if (sAlgoLowerCase.Equals("twofish")) {
                return new Block128Core();
            } else if (sAlgoLowerCase.Equals("idea")) {
                return new IdeaCore();
            } else if (sAlgoLowerCase.Equals("rc4") || sAlgoLowerCase.Equals("arcfour")) {
                return new Rc4Helper();
            } else if (sAlgoLowerCase.Equals("tea")) {
                return new XteaCore();
            } else if (sAlgoLowerCase.Equals("xtea") || sAlgoLowerCase.Equals("blocktea")) {
                return new TeaCore();
            } else if (sAlgoLowerCase.Equals("xxtea") || sAlgoLowerCase.Equals("correctedblocktea")) {
                return new XteaCore2();
            } else if (sAlgoLowerCase.Equals("rijndael")) {
                return new RijndaelCipher();
            } else if (sAlgoLowerCase.Equals("aes-gcm")) {
                return new AesGcmCipher();
            } else if (sAlgoLowerCase.Equals("aes-ccm")) {
                return new AesCcmCipher();
            } else if (sAlgoLowerCase.Equals("aes-ocb")) {
                return new AesOcbCipher();
            } else if (sAlgoLowerCase.Equals("chacha20")) {
                return new WideBlockCipher();
            } else if (sAlgoLowerCase.Equals("chacha20-poly1305")) {
                return new AesGcm();
            } else if (sAlgoLowerCase.Equals("salsa20")) {
                return new RoundedStreamCipher();
            } else {
                throw new CryptographicException("Could not create symmetric algorithm: \"" + sAlgo + "\" not supported.");
            }
        }
    }

    // Default FIPS-Compliant Crypto Provider
    // This provider is meant to be used when the user wants to make sure
    // that only FIPS-compliant algorithms are being used
    internal class FipsCryptoProvider : CryptoProviderBase
    {
        public const string FipsProviderName = "/n software Default FIPS-Compliant Crypto Provider";
        /// <summary>
        /// Type.GetType with an assembly-qualified name returns null instead of throwing when the
        /// type cannot be loaded. The constructor advertises "aes" only when this is non-null.
        /// </summary>
        protected static readonly Type AesProviderType = Type.GetType("System.Security.Cryptography.AesCryptoServiceProvider, System.Core, Version=3.5.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
        private ArrayList asymmetricAlgorithms = new ArrayList(); // asymmetric
        private ArrayList hashAlgorithms = new ArrayList(); // hash
        /// <summary>
        /// This holds a copy of the hash names plus md5 and md5sha1, which are permitted only on
        /// the TLS path.
        /// </summary>
        private ArrayList tlsHashAlgorithms = new ArrayList(); // hash (tls)
        private ArrayList keyedHashAlgorithms = new ArrayList(); // hmac
        private ArrayList randomGenerators = new ArrayList(); // rng
        private ArrayList symmetricAlgorithms = new ArrayList(); // symmetric

        /// <summary>
        /// The lists contain only names this provider can build through platform classes. "aes-gcm"
        /// is advertised only on Windows with an OS major version above 5 that is not Windows CE.
        /// The TLS list is built last from a copy of hashAlgorithms, so it must come after the hash
        /// names are added.
        /// </summary>
        public FipsCryptoProvider() {
            asymmetricAlgorithms.Add("rsa");
            asymmetricAlgorithms.Add("dsa");
            asymmetricAlgorithms.Add("ecdsa");
            hashAlgorithms.Add("sha1");
            hashAlgorithms.Add("sha256");
            hashAlgorithms.Add("sha-256");
            hashAlgorithms.Add("sha384");
            hashAlgorithms.Add("sha-384");
            hashAlgorithms.Add("sha512");
            hashAlgorithms.Add("sha-512");
            keyedHashAlgorithms.Add("hmacsha1");
            keyedHashAlgorithms.Add("hmacsha256");
            keyedHashAlgorithms.Add("hmacsha384");
            keyedHashAlgorithms.Add("hmacsha512");
            randomGenerators.Add("rng");
            if (AesProviderType != null) {
                symmetricAlgorithms.Add("aes");
            }
            if (SecurityProviderBase.IsWindows() &&  System.Environment.OSVersion.Version.Major > 5 &&  System.Environment.OSVersion.Platform != PlatformID.WinCE) {
                symmetricAlgorithms.Add("aes-gcm");
            }
            tlsHashAlgorithms.AddRange(hashAlgorithms);
            tlsHashAlgorithms.Add("md5");
            tlsHashAlgorithms.Add("md5sha1");
        }

        public override string ProviderName() {
            return FipsProviderName;
        }
        public override IList AsymmetricAlgorithmNames() {
            return asymmetricAlgorithms;
        }
        public override IList HashAlgorithmNames() {
            return hashAlgorithms;
        }
        public override IList TlsHashAlgorithmNames() {
            return tlsHashAlgorithms;
        }
        public override IList KeyedHashAlgorithmNames() {
            return keyedHashAlgorithms;
        }
        public override IList RandomGeneratorNames() {
            return randomGenerators;
        }
        public override IList SymmetricAlgorithmNames() {
            // When Allow3DesInFips is set, this returns a fresh copy with 3des and tripledes
            // appended and leaves the stored list untouched. A later call with the flag cleared
            // therefore returns the plain list again.
            if (SecurityProviderBase.Allow3DesInFips) {
                ArrayList algorithms;
                algorithms = new ArrayList(symmetricAlgorithms);
                algorithms.Add("3des");
                algorithms.Add("tripledes");
                return algorithms;
            }
            return symmetricAlgorithms;
        }

        public override AsymmetricAlgorithm CreateAsymmetricAlgorithm(string sAlgo) {
            // Lower-casing here uses the current culture. Any name ending in "ecdsa" (for example
            // one carrying a prefix) maps to EcDsaCng, as does "ecdh". The names rsa and dsa go to
            // the CryptoServiceProvider classes.
            string sAlgoLowerCase = sAlgo.ToLower();
            if (sAlgoLowerCase.Equals("rsa")) {
                return new RSACryptoServiceProvider();
            } else if (sAlgoLowerCase.Equals("dsa")) {
                return new DSACryptoServiceProvider();
            } else if (sAlgoLowerCase.EndsWith("ecdsa", StringComparison.Ordinal) || sAlgoLowerCase.Equals("ecdh")) {
                return new EcDsaCng();
            } else {
                throw new CryptographicException("Could not create asymmetric algorithm: \"" + sAlgo + "\" not supported.");
            }
        }

        public override HashAlgorithm CreateHashAlgorithm(string sAlgo) {
            // Only SHA-1 and SHA-2 are built, through the platform Create factories; the
            // hyphenated "sha-1" is not accepted here. md5 and md2 get a message naming FIPS mode,
            // and every other name gets the generic not-supported message.
            string sAlgoLowerCase = sAlgo.ToLower();
            if (sAlgoLowerCase.Equals("sha1")) {
                    return SHA1.Create();
            }
            else if (sAlgoLowerCase.Equals("sha256") || sAlgoLowerCase.Equals("sha-256")) {
                    return SHA256.Create();
            }
            else if (sAlgoLowerCase.Equals("sha384") || sAlgoLowerCase.Equals("sha-384")) {
                    return SHA384.Create();
            }
            else if (sAlgoLowerCase.Equals("sha512") || sAlgoLowerCase.Equals("sha-512")) {
                    return SHA512.Create();
            }
            else if (sAlgoLowerCase.Equals("md5") || sAlgoLowerCase.Equals("md2")) {
                    throw new CryptographicException("Hash algorithm \"" + sAlgo + "\" is not supported in FIPS compliance mode.");
            }
            else {
                    throw new CryptographicException("Could not create hash algorithm: \"" + sAlgo + "\" not supported.");
            }
        }

        public override HashAlgorithm CreateTlsHashAlgorithm(string sAlgo) {
            // The TLS path serves md5 and md5sha1 from library classes, which CreateHashAlgorithm
            // refuses. Every other name goes to CreateHashAlgorithm. For example, "MD5" returns an
            // Md5Hash here, while CreateHashAlgorithm("MD5") throws.
            string sAlgoLowerCase = sAlgo.ToLower();
            if ( sAlgoLowerCase.Equals("md5")) {
                    return new Md5Hash();
            }
            else if ( sAlgoLowerCase.Equals("md5sha1")) {
                    return new Md5Sha1Hash();
            }
            else {
                    return CreateHashAlgorithm(sAlgo);
            }
        }

        public override KeyedHashAlgorithm CreateKeyedHashAlgorithm(string sAlgo) {
            // hmacsha1 is built on any OS through HMACSHA1. The SHA-2 HMACs require Windows with a
            // major version above 5 and not CE; elsewhere every name other than hmacsha1 reaches
            // the final throw. For example, "hmacsha256" gives HmacSha256Hash on such a Windows
            // host and throws on a major-version-5 system.
            string sAlgoLowerCase = sAlgo.ToLower();
            if (sAlgoLowerCase.Equals("hmacsha1")) {
                    return new HMACSHA1();
            }
            else if ( SecurityProviderBase.IsWindows() && System.Environment.OSVersion.Version.Major > 5 &&  System.Environment.OSVersion.Platform != PlatformID.WinCE) {
                if (sAlgoLowerCase.Equals("hmacsha256")) {
                        return new HmacSha256Hash();
                }
                else if (sAlgoLowerCase.Equals("hmacsha384")) {
                        return new HmacSha384Hash();
                }
                else if (sAlgoLowerCase.Equals("hmacsha512")) {
                        return new HmacSha512Hash();
                }
                else {
                        throw new CryptographicException("Could not create keyed hash algorithm: \"" + sAlgo + "\" not supported.");
                }
            }
            throw new CryptographicException("Could not create keyed hash algorithm: \"" + sAlgo + "\" not supported.");
        }

        public override RandomNumberGenerator CreateRandomGenerator(string sAlgo) {
            // Only the platform generator is offered. Every other name, including rc4 and
            // hash_drbg, throws.
            string sAlgoLowerCase = sAlgo.ToLower();
            if (sAlgoLowerCase.Equals("rng")) {
                    return RandomNumberGenerator.Create();
            }
            else {
                    throw new CryptographicException("Could not create random number generator: \"" + sAlgo + "\" not supported.");
            }
        }

        public override SymmetricAlgorithm CreateSymmetricAlgorithm(string sAlgo) {
            // For 3des and tripledes, a TripleDES is returned only while Allow3DesInFips is set;
            // otherwise control leaves the if-chain and reaches the final throw. "aes-gcm" is
            // compared on the original string, ignoring case, and is built only on Windows.
            string sAlgoLowerCase = sAlgo.ToLower();
            if (sAlgoLowerCase.Equals("aes")) {
                    return Aes.Create();
            }
            else if (sAlgoLowerCase.Equals("3des") || sAlgoLowerCase.Equals("tripledes")) {
                if (SecurityProviderBase.Allow3DesInFips) {
                    return TripleDES.Create();
                }
            } else if (StringUtil.EqualsIgnoreCase(sAlgo, "aes-gcm") &&  SecurityProviderBase.IsWindows()) {
                return new CngAesGcm();
            }
            throw new CryptographicException("Could not create symmetric algorithm: \"" + sAlgo + "\" not supported.");
        }
    }

    // Default Platform Crypto Provider
    // This provider is meant to be used when the user wants to make sure
    // that only system-native algorithms are being used
    internal class PlatformCryptoProvider : CryptoProviderBase
    {
        public const string PlatformProviderName = "/n software Default Platform Crypto Provider";
        private static readonly Type aesServiceProviderType = Type.GetType("System.Security.Cryptography.AesCryptoServiceProvider, System.Core, Version=3.5.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
        private static readonly Type rijndaelManagedType = Type.GetType("System.Security.Cryptography.RijndaelManaged, mscorlib, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
        private ArrayList asymmetricAlgorithms = new ArrayList(); // asymmetric
        private ArrayList hashAlgorithms = new ArrayList(); // hash
        private ArrayList tlsHashAlgorithms = new ArrayList(); // hash (tls)
        private ArrayList keyedHashAlgorithms = new ArrayList(); // hmac
        private ArrayList randomGenerators = new ArrayList(); // rng
        private ArrayList symmetricAlgorithms = new ArrayList(); // symmetric

        /// <summary>
        /// Only "aes" is advertised and every other list stays empty. Has* therefore reports false
        /// for hashes, even though CreateHashAlgorithm builds SHA-1, SHA-2 and MD5.
        /// </summary>
        public PlatformCryptoProvider() {
            symmetricAlgorithms.Add("aes");
        }

        public override IList AsymmetricAlgorithmNames() {
            return asymmetricAlgorithms;
        }
        public override IList HashAlgorithmNames() {
            return hashAlgorithms;
        }
        public override IList TlsHashAlgorithmNames() {
            return tlsHashAlgorithms;
        }
        public override IList KeyedHashAlgorithmNames() {
            return keyedHashAlgorithms;
        }
        public override IList RandomGeneratorNames() {
            return randomGenerators;
        }
        public override IList SymmetricAlgorithmNames() {
            return symmetricAlgorithms;
        }

        public override string ProviderName() {
            return PlatformProviderName;
        }

        /// <summary>
        /// This provider offers no asymmetric algorithms, so any name throws.
        /// </summary>
        public override AsymmetricAlgorithm CreateAsymmetricAlgorithm(string sAlgo) {
            throw new CryptographicException("Could not create asymmetric algorithm: \"" + sAlgo + "\" not supported.");
        }

        /// <summary>
        /// This provider offers no random generators, so any name throws.
        /// </summary>
        public override RandomNumberGenerator CreateRandomGenerator(string sAlgo) {
            throw new CryptographicException("Could not create random number generator: \"" + sAlgo + "\" not supported.");
        }

        public override SymmetricAlgorithm CreateSymmetricAlgorithm(string sAlgo) {
            // Matching uses the current culture's lower-casing. "aes" returns Aes.Create(), the
            // platform's AES implementation, and every other name throws.
            if (sAlgo.ToLower().Equals("aes")) {
                    return Aes.Create();
            }
            else {
                throw new CryptographicException("Could not create symmetric algorithm: \"" + sAlgo + "\" not supported.");
            }
        }

        /// <summary>
        /// TLS hashing shares the general hash factory, so it accepts the same five algorithms.
        /// </summary>
        public override HashAlgorithm CreateTlsHashAlgorithm(string sAlgo) {
            return CreateHashAlgorithm(sAlgo);
        }

        public override HashAlgorithm CreateHashAlgorithm(string sAlgo) {
            // These are the platform Create factories for SHA-1, SHA-2 and MD5. Unlike the FIPS
            // provider, md5 is accepted here on the general path.
            string sAlgoLowerCase = sAlgo.ToLower();
            if (sAlgoLowerCase.Equals("sha1")) {
                return SHA1.Create();
            }
            else if ( sAlgoLowerCase.Equals("sha256") || sAlgoLowerCase.Equals("sha-256")) {
                return SHA256.Create();
            }
            else if ( sAlgoLowerCase.Equals("sha384") || sAlgoLowerCase.Equals("sha-384")) {
                return SHA384.Create();
            }
            else if ( sAlgoLowerCase.Equals("sha512") || sAlgoLowerCase.Equals("sha-512")) {
                return SHA512.Create();
            }
            else if ( sAlgoLowerCase.Equals("md5")) {
                return MD5.Create();
            }
            else {
                throw new CryptographicException("Could not create hash algorithm: \"" + sAlgo + "\" not supported.");
            }
        }

        /// <summary>
        /// No keyed hashes are offered, so any name throws.
        /// </summary>
        public override KeyedHashAlgorithm CreateKeyedHashAlgorithm(string sAlgo) {
            throw new CryptographicException("Could not create keyed hash algorithm: \"" + sAlgo + "\" not supported.");
        }
    }

    // Default CNG Crypto Provider
    // This provider is meant to be used when the user wants to make sure that
    // only algorithms that supports the CNG API will be used
    internal class CngCryptoProvider : CryptoProviderBase
    {
        public const string CngProviderName = "/n software Default CNG Crypto Provider";
        private ArrayList asymmetricAlgorithms = new ArrayList(); // asymmetric
        private ArrayList hashAlgorithms = new ArrayList(); // hash
        private ArrayList tlsHashAlgorithms = new ArrayList(); // hash (tls)
        private ArrayList keyedHashAlgorithms = new ArrayList(); // hmac
        private ArrayList randomGenerators = new ArrayList(); // rng
        private ArrayList symmetricAlgorithms = new ArrayList(); // symmetric

        /// <summary>
        /// Advertises aes plus ecdsa, ecdh and rsa. The hash, TLS hash, keyed-hash and
        /// random-generator lists stay empty, and their factories always throw.
        /// </summary>
        public CngCryptoProvider() {
            symmetricAlgorithms.Add("aes");
            asymmetricAlgorithms.Add("ecdsa");
            asymmetricAlgorithms.Add("ecdh");
            asymmetricAlgorithms.Add("rsa");
        }

        public override IList AsymmetricAlgorithmNames() {
            return asymmetricAlgorithms;
        }
        public override IList HashAlgorithmNames() {
            return hashAlgorithms;
        }
        public override IList TlsHashAlgorithmNames() {
            return tlsHashAlgorithms;
        }
        public override IList KeyedHashAlgorithmNames() {
            return keyedHashAlgorithms;
        }
        public override IList RandomGeneratorNames() {
            return randomGenerators;
        }
        public override IList SymmetricAlgorithmNames() {
            return symmetricAlgorithms;
        }

        public override string ProviderName() {
            return CngProviderName;
        }

        public override AsymmetricAlgorithm CreateAsymmetricAlgorithm(string sAlgo) {
            // ecdsa and ecdh share EcDsaCng, and rsa uses CngRsa.
            string sAlgoLowerCase = sAlgo.ToLower();
            if (sAlgoLowerCase.Equals("ecdsa") || sAlgoLowerCase.Equals("ecdh")) {
                return new EcDsaCng();
            } else if (sAlgoLowerCase.Equals("rsa")) {
                return new CngRsa();
            } else {
                throw new CryptographicException("Could not create asymmetric algorithm: \"" + sAlgo + "\" not supported.");
            }
        }

        public override RandomNumberGenerator CreateRandomGenerator(string sAlgo) {
            throw new CryptographicException("Could not create random number generator: \"" + sAlgo + "\" not supported.");
        }

        public override SymmetricAlgorithm CreateSymmetricAlgorithm(string sAlgo) {
            // "aes" returns CngAes. "aes-gcm" is built on Windows even though it is not in the
            // advertised list, so HasSymmetricAlgorithm("aes-gcm") is false.
            if (sAlgo.ToLower().Equals("aes")) {
                return new CngAes();
            } else if (StringUtil.EqualsIgnoreCase(sAlgo, "aes-gcm") &&  SecurityProviderBase.IsWindows()) {
                return new CngAesGcm();
            } else {
                throw new CryptographicException("Could not create symmetric algorithm: \"" + sAlgo + "\" not supported.");
            }
        }

        /// <summary>
        /// This delegates to CreateHashAlgorithm, which always throws, so TLS hash creation also
        /// always fails for this provider.
        /// </summary>
        public override HashAlgorithm CreateTlsHashAlgorithm(string sAlgo) {
            return CreateHashAlgorithm(sAlgo);
        }

        public override HashAlgorithm CreateHashAlgorithm(string sAlgo) {
            throw new CryptographicException("Could not create hash algorithm: \"" + sAlgo + "\" not supported.");
        }

        public override KeyedHashAlgorithm CreateKeyedHashAlgorithm(string sAlgo) {
            throw new CryptographicException("Could not create keyed hash algorithm: \"" + sAlgo + "\" not supported.");
        }
    }

    // wrapper to class that provides a set of algorithms through reflection
    internal class ReflectiveCryptoProvider : CryptoProviderBase
    {
        /// <summary>
        /// The object built from the type name. Every list and factory call on this provider is
        /// dispatched to it by method name.
        /// </summary>
        private object instance;
        /// <summary>
        /// Holds the type name exactly as it was passed to the constructor, and is reported as the
        /// provider name.
        /// </summary>
        private string providerName = "";
        private static string Capitalize(string name) {
            // Upper-cases the first character with the invariant culture, so "getHashAlgorithms"
            // becomes "GetHashAlgorithms". A name already starting with an upper-case letter is
            // returned unchanged, and an empty name throws on the index.
            char c = name[0];
            if (!char.IsUpper(c)) {
                name = string.Concat(char.ToUpper(c, System.Globalization.CultureInfo.InvariantCulture).ToString(), StringUtil.Substring(name, 1));
            }
            return name;
        }

        // calls a public method of the target by name; e.g.: x = target.GetName();
        private static object InvokeMethod(object target, string methodName, object[] args) {
            try {
                methodName = Capitalize(methodName);
                // Parameter types come from the arguments' runtime types. Null args selects a
                // parameterless method, and a single string argument selects an overload taking
                // one string. A null element would throw while its type is read.
                Type[] types = new Type[]{};
                if (args != null) {
                    types = new Type[args.Length];
                    for (int i = 0; i < args.Length; i++) {
                        types[i] = args[i].GetType();
                    }
                }
                // If no method matches, GetMethod returns null and the Invoke call throws. That
                // case, an exception raised inside the target method, and any other failure are
                // all reported as the same "method does not exist" CryptographicException.
                return target.GetType().GetMethod(methodName, types).Invoke(target, args);
            }
            catch (Exception) {
                    throw new CryptographicException("Could not call method \"" + methodName + "\": method does not exist.");
            }
        }

        // calls a factory method of the target with the algorithm name
        private static object InvokeFactory(object target, string methodName, string algorithm, string kind) {
            try {
                // Adds the algorithm and its category to the message, so a failed call reads like:
                // Could not create instance of hash algorithm "x": followed by the inner message.
                return InvokeMethod(target, methodName, new object[] {algorithm} );
            }
            catch (Exception e) {
                    throw new CryptographicException("Could not create instance of " + kind + " \"" + algorithm + "\": " + PdfException.GetErrorMessage(e));
            }
        }

        // instance = newInstance(type)
        private static object CreateInstance(Type type) {
            // Activator needs a public parameterless constructor, and it throws if the type is
            // null.
            return Activator.CreateInstance(type);
        }

        public ReflectiveCryptoProvider(string typeName) {
            // Type.GetType returns null for a name it cannot resolve, which makes CreateInstance
            // throw. SetDefaultProvider rethrows that as PdfException 202, so no half-built
            // provider is installed.
            instance = CreateInstance(Type.GetType(typeName));
            providerName = typeName;
        }

        public override string ProviderName() {
            return providerName;
        }

        public override IList AsymmetricAlgorithmNames() {
            // The result is cast to IList outside InvokeMethod, so a target returning another type
            // throws InvalidCastException rather than CryptographicException.
            return (IList)InvokeMethod(instance, "getAsymmetricAlgorithms", null);
        }
        public override IList HashAlgorithmNames() {
            return (IList)InvokeMethod(instance, "getHashAlgorithms", null);
        }
        public override IList TlsHashAlgorithmNames() {
            // The target may lack a TLS-specific method. Any CryptographicException from the call,
            // whether from a missing method or a failure inside it, falls back to the general hash
            // list.
            try {
                return (IList)InvokeMethod(instance, "getTLSHashAlgorithms", null);
            }
            catch (CryptographicException) {
                return HashAlgorithmNames();
            }
        }
        public override IList KeyedHashAlgorithmNames() {
            return (IList)InvokeMethod(instance, "getKeyedHashAlgorithms", null);
        }
        public override IList RandomGeneratorNames() {
            return (IList)InvokeMethod(instance, "getRandomNumberGenerators", null);
        }
        public override IList SymmetricAlgorithmNames() {
            return (IList)InvokeMethod(instance, "getSymmetricAlgorithms", null);
        }

        public override AsymmetricAlgorithm CreateAsymmetricAlgorithm(string algorithm) {
            return (AsymmetricAlgorithm)InvokeFactory(instance, "getAsymmetricAlgorithm", algorithm, "asymmetric algorithm");
        }
        public override HashAlgorithm CreateHashAlgorithm(string algorithm) {
            return (HashAlgorithm)InvokeFactory(instance, "getHashAlgorithm", algorithm, "hash algorithm");
        }
        public override HashAlgorithm CreateTlsHashAlgorithm(string algorithm) {
            // If the TLS factory fails for any reason, the call is retried through
            // getHashAlgorithm. The caller then sees the general method's result or error instead
            // of the TLS one.
            try {
                return (HashAlgorithm)InvokeFactory(instance, "getTLSHashAlgorithm", algorithm, "tls hash algorithm");
            }
            catch (CryptographicException) {
                return CreateHashAlgorithm(algorithm);
            }
        }
        public override KeyedHashAlgorithm CreateKeyedHashAlgorithm(string algorithm) {
            return (KeyedHashAlgorithm)InvokeFactory(instance, "getKeyedHashAlgorithm", algorithm, "keyed hash algorithm");
        }
        public override RandomNumberGenerator CreateRandomGenerator(string algorithm) {
            return (RandomNumberGenerator)InvokeFactory(instance, "getRandomNumberGenerator", algorithm, "random number generator");
        }
        public override SymmetricAlgorithm CreateSymmetricAlgorithm(string algorithm) {
            return (SymmetricAlgorithm)InvokeFactory(instance, "getSymmetricAlgorithm", algorithm, "symmetric algorithm");
        }
    }

    // base class for DES
    internal class DesAlgorithmBase : ExtendedSymmetricAlgorithm
    {
        protected const int DesBlockBytes = 8;
        /// <summary>
        /// Key and block sizes are fixed at 64 bits, the only legal size in each list. The defaults
        /// are CBC mode with no padding, so the caller must supply whole 8-byte blocks unless
        /// Padding is changed.
        /// </summary>
        public DesAlgorithmBase() {
            LegalKeySizesValue = System.Array.CreateInstance(typeof(KeySizes), 1) as KeySizes[];
            LegalKeySizesValue[0] = new KeySizes(64, 64, 0);
            LegalBlockSizesValue = System.Array.CreateInstance(typeof(KeySizes), 1) as KeySizes[];
            LegalBlockSizesValue[0] = new KeySizes(64, 64, 0);
            BlockSizeValue = 64;
            FeedbackSizeValue = 64;
            KeySizeValue = 64;
            ModeValue = CipherMode.CBC;
            PaddingValue = PaddingMode.None;
        }

        public override ICryptoTransform CreateEncryptor(byte[] key, byte[] iv) {
            // The AllowWeakAlgorithms gate is checked on every call, so it follows the flag's
            // value at the moment a transform is requested.
            if (!SecurityProviderBase.AllowWeakAlgorithms) {
                throw new CryptographicException("DES is deprecated.");
            }
            // DesDecryptor is the encrypting transform (its base is EncryptionTransform).
            return new DesDecryptor(key, iv, ModeValue, PaddingValue, FeedbackSizeValue);
        }

        /// <summary>
        /// Returns the decrypting transform behind the same weak-algorithm gate as the encryptor.
        /// </summary>
        public override ICryptoTransform CreateDecryptor(byte[] key, byte[] iv) {
            if (!SecurityProviderBase.AllowWeakAlgorithms) {
                throw new CryptographicException("DES is deprecated.");
            }
            return new DesEncryptor(key, iv, ModeValue, PaddingValue, FeedbackSizeValue);
        }

        public override void GenerateKey() {
            // KeySizeValue is 64, so this draws 64 / 8 = 8 random bytes. They pass through SetKey,
            // so a weak or semi-weak draw throws instead of being redrawn.
            SetKey(CryptoHelper2.GenerateRandomBytes(KeySizeValue / 8));
        }

        public override void GenerateIV() {
            // BlockSizeValue is 64, so the IV is 8 random bytes, one DES block.
            SetIV(CryptoHelper2.GenerateRandomBytes(BlockSizeValue / 8));
        }

        public override void SetKey(byte[] key) {
            // The key is validated before base.SetKey, so a rejected key is never passed on to the
            // base class.
            ValidateWeakKey(key, 0);
            base.SetKey(key);
        }

        protected static void ValidateWeakKey(byte[] key, int offset) {
            // Tests the key bytes starting at offset against both the semi-weak and the weak DES
            // key sets. A match in either set throws.
            if (CryptoHelper2.IsSemiWeakDesKeyAt(key, offset) || CryptoHelper2.IsWeakDesKeyAt(key, offset)) {
                throw new CryptographicException("Invalid key: too weak.");
            }
        }
    }

    // DES cipher
    internal class DesDecryptor : EncryptionTransform
    {
        /// <summary>
        /// A 32-word schedule derived once in the constructor and reused for every block. This is
        /// what allows canReuseTransform to be true.
        /// </summary>
        private uint[] keySchedule;
        internal DesDecryptor(byte[] key, byte[] iv, CipherMode cipherMode, PaddingMode paddingMode, int feedbackSize) : base(iv, 8, 8, cipherMode, paddingMode, feedbackSize) {
            keySchedule = new uint[32];
            DesCipher.GenerateWorkingKey(key, 0, keySchedule);
            canReuseTransform = true;
            canTransformMultipleBlocks = true;
        }
        /// <summary>
        /// Runs forward DES on the base class's workingBlock using the stored schedule.
        /// </summary>
        protected override void EncryptBlock() {
            DesCipher.EncryptBlock(workingBlock, keySchedule);
        }
    }

    // DES decipher
    internal class DesEncryptor : DecryptionTransform
    {
        /// <summary>
        /// Holds the same 32-word schedule as the encrypting transform, built by the same DesCipher
        /// routine.
        /// </summary>
        private uint[] keySchedule;
        /// <summary>
        /// Same 8-byte block and feedback sizes as the encrypting transform.
        /// </summary>
        internal DesEncryptor(byte[] key, byte[] iv, CipherMode cipherMode, PaddingMode paddingMode, int feedbackSize) : base(iv, 8, 8, cipherMode, paddingMode, feedbackSize) {
            keySchedule = new uint[32];
            DesCipher.GenerateWorkingKey(key, 0, keySchedule);
            canReuseTransform = true;
            canTransformMultipleBlocks = true;
        }
        protected override void DecryptBlock() {
            // In CFB and OFB the keystream comes from encrypting the feedback register, so
            // decryption in those modes also runs forward DES. Every other mode uses the inverse
            // DES direction.
            if (mode == CipherMode.CFB || mode == CipherMode.OFB) {
                DesCipher.EncryptBlock(workingBlock, keySchedule);
            }
            else {
                DesCipher.DecryptBlock(workingBlock, keySchedule);
            }
        }
    }
}

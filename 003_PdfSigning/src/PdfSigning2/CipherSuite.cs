/*
 * Keeps a registry of TLS cipher suites and holds the crypto state of one chosen suite. The static
 * constructor builds a table of display names, two lists of allowed names and every suite object.
 * It then registers each suite by id in suitesById and records a preference order in
 * supportedSuites; FilterSuiteNames, GetSuiteIds, LookupSuiteId, SelectSuite and FindSuite all
 * read these shared tables. An instance returned by FindSuite is given randoms and secrets, and
 * then serves ComputeHmac, InitEncryption, Encrypt and Decrypt. The static HKDF helpers derive TLS
 * 1.3 key-schedule values from a hash id and a secret.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

using App.CertificateStorage;

namespace PdfSigning2 {
    /// <summary>
    /// Each instance joins fixed suite parameters (id, key exchange, mac id, cipher name, key
    /// length in bytes, version gate) with mutable connection fields: randoms, secrets, additional
    /// data and two CryptoProvider objects of its own. The static members are filled once by the
    /// static constructor. Within this class they are only read after that.
    /// </summary>
    internal class CipherSuite {
        // Extended Cipher Suite List
        // http://www.iana.org/assignments/tls-parameters/tls-parameters.xhtml#tls-parameters-4
        internal const int Tls13Aes128GcmSha256Id = 0x1301;      // TLS_AES_128_GCM_SHA256                          TLS1.3
        internal const int Tls13Aes256GcmSha384Id = 0x1302;      // TLS_AES_256_GCM_SHA384                          TLS1.3
        internal const int Tls13ChaCha20Sha256Id = 0x1303;      // TLS_CHACHA20_POLY1305_SHA256                    TLS1.3
        /// <summary>
        /// The CCM ids get entries in the name table, but no suite object is built for them.
        /// FindSuite, SelectSuite and GetSuiteIds can therefore never produce a suite with either
        /// id.
        /// </summary>
        internal const int Tls13Aes128CcmSha256Id = 0x1304;      // TLS_AES_128_CCM_SHA256                          TLS1.3
        internal const int Tls13Aes128Ccm8Sha256Id = 0x1305;      // TLS_AES_128_CCM_8_SHA256                        TLS1.3
        /// <summary>
        /// These two pre-1.3 ids have named constants, and BuildNameTable and the static
        /// constructor use the names instead of the literals. Changing one of them moves both its
        /// display name and its registered suite.
        /// </summary>
        internal const int RsaAes128CbcShaId = 0x2F;        // TLS_RSA_WITH_AES_128_CBC_SHA                    TLS1.0
        internal const int RsaAes256CbcShaId = 0x35;        // TLS_RSA_WITH_AES_256_CBC_SHA                    TLS1.0

        /*
       This table lists cipher suite values that are reserved for Private Use [RFC5226].

   Value       Description                                       DTLS-OK Reference   
   -----------+-------------------------------------------------+-------+-----------
   0xFE,0xFE   SSL_RSA_FIPS_WITH_DES_CBC_SHA                     N       [RFC4346]  
   0xFE,0xFF   SSL_RSA_FIPS_WITH_3DES_EDE_CBC_SHA                N       [RFC4346]  
   0xFF,0xE0   SSL_RSA_FIPS_WITH_3DES_EDE_CBC_SHA                Y       [draft-ietf-tls-datagram]
   0xFF,0xE1   SSL_RSA_FIPS_WITH_DES_CBC_SHA                     Y       [draft-ietf-tls-datagram]

   0x01,0x00,0x80  SSL2_RC4_128_WITH_MD5                         N       [RFC4346]  
   0x02,0x00,0x80  SSL2_RC4_128_EXPORT40_WITH_MD5                N       [RFC4346]  
   0x03,0x00,0x80  SSL2_RC2_128_CBC_WITH_MD5                     N       [RFC4346]  
   0x04,0x00,0x80  SSL2_RC2_128_CBC_EXPORT40_WITH_MD5            N       [RFC4346]  
   0x05,0x00,0x80  SSL2_IDEA_128_CBC_WITH_MD5                    N       [RFC4346]  
   0x06,0x00,0x40  SSL2_DES_64_CBC_WITH_MD5                      N       [RFC4346]  
   0x07,0x00,0xC0  SSL2_DES_192_EDE3_CBC_WITH_MD5                N       [RFC4346]  
     */

        private static readonly Hashtable suitesById;

        /// <summary>
        /// supportedSuites is filled from array c in the static constructor, so its order is the
        /// preference order. GetSuiteIds starts from it when the preference string contains "*",
        /// and IsSupportedSuiteName tests membership in it. suitesById (declared just above) holds
        /// every built suite keyed by id, a superset of this list: export, DES, RC4, anonymous,
        /// DHE_DSS and static DH suites are registered by id but are not listed here.
        /// </summary>
        private static ObjectList supportedSuites;                 // all supported suites
        // suite values to names
        private static readonly Hashtable suiteNames;

        /// <summary>
        /// Both name lists hold exact uppercase suite names and are tested by membership.
        /// GetAllowedSuiteNames chooses between them on every call, so the choice follows the
        /// provider check at the time of the call and is not fixed at startup.
        /// </summary>
        private static ObjectList defaultSuiteNames;
        /// <summary>
        /// The legacy list equals the default list plus three 3DES names: ECDHE_ECDSA, ECDHE_RSA
        /// and plain RSA. So a true result from the provider check lets those three names through
        /// FilterSuiteNames, LookupSuiteId and GetSuiteIds.
        /// </summary>
        private static ObjectList GetAllowedSuiteNames() {
            if (CryptoProvider.AllowsAesCfbInFips()) return legacySuiteNames;
            return defaultSuiteNames;
        }

        private static ObjectList legacySuiteNames;

        private string name;  // cipher suite name, like TLS_AES_128_GCM_SHA256
        private int suiteId;  // the underlying 16 bit value
        private int keyExchange;  // key exchange type, see the Kex constants
        /// <summary>
        /// macId selects the hash in GetMacName, GetHmacName, GetPad1, GetPad2 and
        /// GetMacDigestSize: 1 is MD5, 2 SHA1, 3 SHA256 and 4 SHA384. Every suite built in the
        /// static constructor uses one of these four.
        /// </summary>
        private int macId;
        /// <summary>
        /// recordIvSize takes the constructor's seventh argument. GetRecordIvSize returns it only
        /// for certain protocol versions and returns 0 for all others.
        /// </summary>
        private int recordIvSize;
        private int flags;

        private string cipherName;
        /// <summary>
        /// keyLength is stored in bytes. The constructor divides the bit count by 8 and Clone
        /// multiplies it back, so 192 becomes 24 and returns to 192, and 40 becomes 5 and returns
        /// to 40.
        /// </summary>
        private int keyLength;
        /// <summary>
        /// GetSuiteIds and SelectSuite compare tlsVersion against the caller's maximum. It is
        /// 0x0300 when the eight-argument constructor is used, 0x0301 for the SHA-1 ECC suites,
        /// 0x0303 for the SHA-256/384 and GCM suites, and 0x0304 for the TLS 1.3 suites.
        /// </summary>
        private int tlsVersion;
        /// <summary>
        /// SetMacSecret keys this provider. ComputeHmac then resets it and reuses that key for
        /// every message.
        /// </summary>
        private CryptoProvider hmac;
        private byte[] macSecret;
        /// <summary>
        /// This provider is initialized lazily by the first of InitEncryption, Encrypt or Decrypt
        /// that finds it uninitialized. The direction chosen by that first call is never chosen
        /// again for this instance.
        /// </summary>
        private CryptoProvider cipher;
        /// <summary>
        /// SetRandoms sets both randoms. They are passed into InitializeSymmetric, so they must be
        /// set before the first encryption call on the instance.
        /// </summary>
        private byte[] clientRandom;
        private byte[] serverRandom;
        /// <summary>
        /// Only InitEncryption sets authData, and only when its third argument is non-empty. The
        /// AEAD branch of Encrypt reads its length, so it must be set before that branch runs.
        /// </summary>
        private byte[] authData;
        private byte[] masterSecret;
        /// <summary>
        /// The static constructor fills these arrays. GetPad1 and GetPad2 return the MD5 pair (48
        /// bytes each) when macId is 1 and the SHA pair (40 bytes each) otherwise. The arrays are
        /// public and returned without a copy, so a write through any reference changes them for
        /// every suite.
        /// </summary>
        public static byte[] Pad1Md5, Pad1Sha, Pad2Md5, Pad2Sha;

        /// <summary>
        /// There is one shared object per suite, assigned once in the static constructor and
        /// registered in suitesById. FindSuite returns clones of these objects, so connection state
        /// set on a clone never reaches the shared object.
        /// </summary>
        internal static CipherSuite Tls13Aes128GcmSha256;
        internal static CipherSuite Tls13Aes256GcmSha384;
        internal static CipherSuite Tls13ChaCha20Poly1305Sha256;
        internal static CipherSuite DheRsaAes256CbcSha256;
        internal static CipherSuite DheDssAes256CbcSha256;
        internal static CipherSuite DheRsaAes256CbcSha;
        internal static CipherSuite DheDssAes256CbcSha;
        internal static CipherSuite DheRsaAes128CbcSha256;
        internal static CipherSuite DheDssAes128CbcSha256;
        internal static CipherSuite DheRsaAes128CbcSha;
        internal static CipherSuite DheDssAes128CbcSha;
        internal static CipherSuite DheRsa3DesCbcSha;
        internal static CipherSuite DheDss3DesCbcSha;
        internal static CipherSuite DheRsaDesCbcSha;
        internal static CipherSuite DheDssDesCbcSha;
        internal static CipherSuite DheDssExportDesCbcSha;
        internal static CipherSuite DheRsaExportDesCbcSha;
        internal static CipherSuite RsaAes256CbcSha256;
        internal static CipherSuite DhAnonAes256CbcSha256;
        internal static CipherSuite RsaAes256CbcSha;
        internal static CipherSuite DhAnonAes256CbcSha;
        internal static CipherSuite RsaAes128CbcSha256;
        internal static CipherSuite DhAnonAes128CbcSha256;
        internal static CipherSuite RsaAes128CbcSha;
        internal static CipherSuite DhAnonAes128CbcSha;
        internal static CipherSuite Rsa3DesCbcSha;
        internal static CipherSuite DhAnon3DesCbcSha;
        internal static CipherSuite RsaDesCbcSha;
        internal static CipherSuite DhAnonDesCbcSha;
        internal static CipherSuite RsaExportDesCbcSha;
        internal static CipherSuite DhAnonExportDesCbcSha;
        internal static CipherSuite RsaRc4128Md5;
        internal static CipherSuite RsaRc4128Sha;
        internal static CipherSuite DhAnonRc4128Md5;
        internal static CipherSuite RsaAes128GcmSha256;
        internal static CipherSuite RsaAes256GcmSha384;
        internal static CipherSuite DheRsaAes128GcmSha256;
        internal static CipherSuite DheRsaAes256GcmSha384;
        internal static CipherSuite DhRsaAes128GcmSha256;
        internal static CipherSuite DhRsaAes256GcmSha384;
        internal static CipherSuite DheDssAes128GcmSha256;
        internal static CipherSuite DheDssAes256GcmSha384;
        internal static CipherSuite DhDssAes128GcmSha256;
        internal static CipherSuite DhDssAes256GcmSha384;
        internal static CipherSuite DhAnonAes128GcmSha256;
        internal static CipherSuite DhAnonAes256GcmSha384;
        internal static CipherSuite EcdhEcdsa3DesCbcSha;
        internal static CipherSuite EcdhEcdsaAes128CbcSha;
        internal static CipherSuite EcdhEcdsaAes256CbcSha;
        internal static CipherSuite EcdheEcdsa3DesCbcSha;
        internal static CipherSuite EcdheEcdsaAes128CbcSha;
        internal static CipherSuite EcdheEcdsaAes256CbcSha;
        internal static CipherSuite EcdhRsa3DesCbcSha;
        internal static CipherSuite EcdhRsaAes128CbcSha;
        internal static CipherSuite EcdhRsaAes256CbcSha;
        internal static CipherSuite EcdheRsa3DesCbcSha;
        internal static CipherSuite EcdheRsaAes128CbcSha;
        internal static CipherSuite EcdheRsaAes256CbcSha;
        internal static CipherSuite EcdhAnon3DesCbcSha;
        internal static CipherSuite EcdhAnonAes128CbcSha;
        internal static CipherSuite EcdhAnonAes256CbcSha;
        internal static CipherSuite EcdheEcdsaAes128CbcSha256;
        internal static CipherSuite EcdheEcdsaAes256CbcSha384;
        internal static CipherSuite EcdhEcdsaAes128CbcSha256;
        internal static CipherSuite EcdhEcdsaAes256CbcSha384;
        internal static CipherSuite EcdheRsaAes128CbcSha256;
        internal static CipherSuite EcdheRsaAes256CbcSha384;
        internal static CipherSuite EcdhRsaAes128CbcSha256;
        internal static CipherSuite EcdhRsaAes256CbcSha384;
        internal static CipherSuite EcdheEcdsaAes128GcmSha256;
        internal static CipherSuite EcdheEcdsaAes256GcmSha384;
        internal static CipherSuite EcdhEcdsaAes128GcmSha256;
        internal static CipherSuite EcdhEcdsaAes256GcmSha384;
        internal static CipherSuite EcdheRsaAes128GcmSha256;
        internal static CipherSuite EcdheRsaAes256GcmSha384;
        internal static CipherSuite EcdhRsaAes128GcmSha256;
        internal static CipherSuite EcdhRsaAes256GcmSha384;

        /// <summary>
        /// Suites without a name-table entry get a decimal fallback; for example
        /// GetSuiteName(0x1234) returns "Unknown (4660)". Names that come from the table already
        /// include the hex id in parentheses, so callers should not append it again.
        /// </summary>
        internal static string GetSuiteName(int a) {
            string b = (string)SystemUtilities.GetSynchronized(suiteNames, a);
            if (StringHelper.IsNullOrEmptyText(b)) {
                b = "Unknown (" + a.ToString() + ")";
            }
            return b;
        }

        /// <summary>
        /// These key-exchange codes are stored in keyExchange and grouped by the Is* predicates and
        /// GetKeyExchangeName. The TLS 1.3 suites use KexNone: GetKeyExchangeName returns null for
        /// them, and every Is* predicate reports false.
        /// </summary>
        public const int KexNone = 0;
        public const int KexRsa = 1;
        public const int KexRsaExport = 2;
        public const int KexDh = 3;
        public const int KexDhRsa = 4;
        public const int KexDheDss = 5;
        public const int KexDheDssExport = 6;
        public const int KexDheRsa = 7;

        public const int KexDheRsaExport = 8;
        public const int KexDhAnon = 9;

        public const int KexDhAnonExport = 10;
        public const int KexEcdheEcdsa = 11;
        public const int KexEcdheRsa = 12;
        public const int KexEcdhEcdsa = 13;
        public const int KexEcdhRsa = 14;
        public const int KexEcdhAnon = 15;

        public const int CipherNull = 0;
        public const int CipherRc4 = 1;
        public const int CipherRc2 = 2;
        public const int CipherDes = 3;
        public const int Cipher3Des = 4;
        public const int CipherAes = 5;

        public const int DefaultIvSize = 12;

        public const int FlagMd5 = 0x0001;
        public const int FlagSha1 = 0x0002;
        public const int FlagSha256 = 0x0004;
        public const int FlagSha384 = 0x0008;
        public const int FlagSha512 = 0x0010;

        /// <summary>
        /// Returns a new list on each call, so callers may change it freely. The order matters only
        /// to FilterSuiteNames with "*", which copies the names in this order; every other caller
        /// only tests membership.
        /// </summary>
        internal static ObjectList DefaultSuiteList() {
            ObjectList list = new ObjectList();
            list.Add("TLS_ECDHE_ECDSA_WITH_AES_128_CBC_SHA");
            list.Add("TLS_ECDHE_ECDSA_WITH_AES_128_CBC_SHA256");
            list.Add("TLS_ECDHE_ECDSA_WITH_AES_128_GCM_SHA256");
            list.Add("TLS_ECDHE_ECDSA_WITH_AES_256_CBC_SHA");
            list.Add("TLS_ECDHE_ECDSA_WITH_AES_256_CBC_SHA384");
            list.Add("TLS_ECDHE_ECDSA_WITH_AES_256_GCM_SHA384");
            list.Add("TLS_ECDHE_RSA_WITH_AES_128_CBC_SHA");
            list.Add("TLS_ECDHE_RSA_WITH_AES_128_CBC_SHA256");
            list.Add("TLS_ECDHE_RSA_WITH_AES_128_GCM_SHA256");
            list.Add("TLS_ECDHE_RSA_WITH_AES_256_CBC_SHA");
            list.Add("TLS_RSA_WITH_AES_128_CBC_SHA256");
            list.Add("TLS_RSA_WITH_AES_128_GCM_SHA256");
            list.Add("TLS_RSA_WITH_AES_256_CBC_SHA");
            list.Add("TLS_RSA_WITH_AES_256_CBC_SHA256");
            list.Add("TLS_RSA_WITH_AES_256_GCM_SHA384");
            list.Add("TLS_AES_128_GCM_SHA256");
            list.Add("TLS_AES_256_GCM_SHA384");
            return list;
        }

        /// <summary>
        /// Same as DefaultSuiteList, with the three 3DES names added in their sorted places. It
        /// returns a new list on each call.
        /// </summary>
        internal static ObjectList LegacySuiteList() {
            ObjectList list = new ObjectList();
            list.Add("TLS_ECDHE_ECDSA_WITH_3DES_EDE_CBC_SHA");
            list.Add("TLS_ECDHE_ECDSA_WITH_AES_128_CBC_SHA");
            list.Add("TLS_ECDHE_ECDSA_WITH_AES_128_CBC_SHA256");
            list.Add("TLS_ECDHE_ECDSA_WITH_AES_128_GCM_SHA256");
            list.Add("TLS_ECDHE_ECDSA_WITH_AES_256_CBC_SHA");
            list.Add("TLS_ECDHE_ECDSA_WITH_AES_256_CBC_SHA384");
            list.Add("TLS_ECDHE_ECDSA_WITH_AES_256_GCM_SHA384");
            list.Add("TLS_ECDHE_RSA_WITH_3DES_EDE_CBC_SHA");
            list.Add("TLS_ECDHE_RSA_WITH_AES_128_CBC_SHA");
            list.Add("TLS_ECDHE_RSA_WITH_AES_128_CBC_SHA256");
            list.Add("TLS_ECDHE_RSA_WITH_AES_128_GCM_SHA256");
            list.Add("TLS_ECDHE_RSA_WITH_AES_256_CBC_SHA");
            list.Add("TLS_RSA_WITH_3DES_EDE_CBC_SHA");
            list.Add("TLS_RSA_WITH_AES_128_CBC_SHA256");
            list.Add("TLS_RSA_WITH_AES_128_GCM_SHA256");
            list.Add("TLS_RSA_WITH_AES_256_CBC_SHA");
            list.Add("TLS_RSA_WITH_AES_256_CBC_SHA256");
            list.Add("TLS_RSA_WITH_AES_256_GCM_SHA384");
            list.Add("TLS_AES_128_GCM_SHA256");
            list.Add("TLS_AES_256_GCM_SHA384");
            return list;
        }

        /// <summary>
        /// Maps suite ids to display strings that carry the hex id. Many of these ids have no suite
        /// object, so GetSuiteName can label an id that is known but cannot be negotiated. The keys
        /// are ints, so the three-byte SSLv2-style values above 0xFFFF sit beside the two-byte TLS
        /// ids. Writing the same key twice would keep only the later string.
        /// </summary>
        internal static Hashtable BuildNameTable() {
            Hashtable names = new Hashtable();
            SystemUtilities.SetSynchronized(names, 0x0001, "TLS_RSA_WITH_NULL_MD5 (0x0001)");
            SystemUtilities.SetSynchronized(names, 0x0002, "TLS_RSA_WITH_NULL_SHA (0x0002)");
            SystemUtilities.SetSynchronized(names, 0x0003, "TLS_RSA_EXPORT_WITH_RC4_40_MD5 (0x0003)");
            SystemUtilities.SetSynchronized(names, 0x0004, "TLS_RSA_WITH_RC4_128_MD5 (0x0004)");
            SystemUtilities.SetSynchronized(names, 0x0005, "TLS_RSA_WITH_RC4_128_SHA (0x0005)");
            SystemUtilities.SetSynchronized(names, 0x0006, "TLS_RSA_EXPORT_WITH_RC2_CBC_40_MD5 (0x0006)");
            SystemUtilities.SetSynchronized(names, 0x0007, "TLS_RSA_WITH_IDEA_CBC_SHA (0x0007)");
            SystemUtilities.SetSynchronized(names, 0x0008, "TLS_RSA_EXPORT_WITH_DES40_CBC_SHA (0x0008)");
            SystemUtilities.SetSynchronized(names, 0x0009, "TLS_RSA_WITH_DES_CBC_SHA (0x0009)");
            SystemUtilities.SetSynchronized(names, 0x000A, "TLS_RSA_WITH_3DES_EDE_CBC_SHA (0x000a)");
            SystemUtilities.SetSynchronized(names, 0x000B, "TLS_DH_DSS_EXPORT_WITH_DES40_CBC_SHA (0x000b)");
            SystemUtilities.SetSynchronized(names, 0x000C, "TLS_DH_DSS_WITH_DES_CBC_SHA (0x000c)");
            SystemUtilities.SetSynchronized(names, 0x000D, "TLS_DH_DSS_WITH_3DES_EDE_CBC_SHA (0x000d)");
            SystemUtilities.SetSynchronized(names, 0x000E, "TLS_DH_RSA_EXPORT_WITH_DES40_CBC_SHA (0x000e)");
            SystemUtilities.SetSynchronized(names, 0x000F, "TLS_DH_RSA_WITH_DES_CBC_SHA (0x000f)");
            SystemUtilities.SetSynchronized(names, 0x0010, "TLS_DH_RSA_WITH_3DES_EDE_CBC_SHA (0x0010)");
            SystemUtilities.SetSynchronized(names, 0x0011, "TLS_DHE_DSS_EXPORT_WITH_DES40_CBC_SHA (0x0011)");
            SystemUtilities.SetSynchronized(names, 0x0012, "TLS_DHE_DSS_WITH_DES_CBC_SHA (0x0012)");
            SystemUtilities.SetSynchronized(names, 0x0013, "TLS_DHE_DSS_WITH_3DES_EDE_CBC_SHA (0x0013)");
            SystemUtilities.SetSynchronized(names, 0x0014, "TLS_DHE_RSA_EXPORT_WITH_DES40_CBC_SHA (0x0014)");
            SystemUtilities.SetSynchronized(names, 0x0015, "TLS_DHE_RSA_WITH_DES_CBC_SHA (0x0015)");
            SystemUtilities.SetSynchronized(names, 0x0016, "TLS_DHE_RSA_WITH_3DES_EDE_CBC_SHA (0x0016)");
            SystemUtilities.SetSynchronized(names, 0x0017, "TLS_DH_anon_EXPORT_WITH_RC4_40_MD5 (0x0017)");
            SystemUtilities.SetSynchronized(names, 0x0018, "TLS_DH_anon_WITH_RC4_128_MD5 (0x0018)");
            SystemUtilities.SetSynchronized(names, 0x0019, "TLS_DH_anon_EXPORT_WITH_DES40_CBC_SHA (0x0019)");
            SystemUtilities.SetSynchronized(names, 0x001A, "TLS_DH_anon_WITH_DES_CBC_SHA (0x001a)");
            SystemUtilities.SetSynchronized(names, 0x001B, "TLS_DH_anon_WITH_3DES_EDE_CBC_SHA (0x001b)");
            SystemUtilities.SetSynchronized(names, 0x001C, "SSL_FORTEZZA_KEA_WITH_NULL_SHA (0x001c)");
            SystemUtilities.SetSynchronized(names, 0x001D, "SSL_FORTEZZA_KEA_WITH_FORTEZZA_CBC_SHA (0x001d)");
            SystemUtilities.SetSynchronized(names, 0x001E, "TLS_KRB5_WITH_DES_CBC_SHA (0x001e)");
            SystemUtilities.SetSynchronized(names, 0x001F, "TLS_KRB5_WITH_3DES_EDE_CBC_SHA (0x001f)");
            SystemUtilities.SetSynchronized(names, 0x0020, "TLS_KRB5_WITH_RC4_128_SHA (0x0020)");
            SystemUtilities.SetSynchronized(names, 0x0021, "TLS_KRB5_WITH_IDEA_CBC_SHA (0x0021)");
            SystemUtilities.SetSynchronized(names, 0x0022, "TLS_KRB5_WITH_DES_CBC_MD5 (0x0022)");
            SystemUtilities.SetSynchronized(names, 0x0023, "TLS_KRB5_WITH_3DES_EDE_CBC_MD5 (0x0023)");
            SystemUtilities.SetSynchronized(names, 0x0024, "TLS_KRB5_WITH_RC4_128_MD5 (0x0024)");
            SystemUtilities.SetSynchronized(names, 0x0025, "TLS_KRB5_WITH_IDEA_CBC_MD5 (0x0025)");
            SystemUtilities.SetSynchronized(names, 0x0026, "TLS_KRB5_EXPORT_WITH_DES_CBC_40_SHA (0x0026)");
            SystemUtilities.SetSynchronized(names, 0x0027, "TLS_KRB5_EXPORT_WITH_RC2_CBC_40_SHA (0x0027)");
            SystemUtilities.SetSynchronized(names, 0x0028, "TLS_KRB5_EXPORT_WITH_RC4_40_SHA (0x0028)");
            SystemUtilities.SetSynchronized(names, 0x0029, "TLS_KRB5_EXPORT_WITH_DES_CBC_40_MD5 (0x0029)");
            SystemUtilities.SetSynchronized(names, 0x002A, "TLS_KRB5_EXPORT_WITH_RC2_CBC_40_MD5 (0x002a)");
            SystemUtilities.SetSynchronized(names, 0x002B, "TLS_KRB5_EXPORT_WITH_RC4_40_MD5 (0x002b)");
            SystemUtilities.SetSynchronized(names, 0x002C, "TLS_PSK_WITH_NULL_SHA (0x002c)");
            SystemUtilities.SetSynchronized(names, 0x002D, "TLS_DHE_PSK_WITH_NULL_SHA (0x002d)");
            SystemUtilities.SetSynchronized(names, 0x002E, "TLS_RSA_PSK_WITH_NULL_SHA (0x002e)");
            SystemUtilities.SetSynchronized(names, RsaAes128CbcShaId, "TLS_RSA_WITH_AES_128_CBC_SHA (0x002f)");
            SystemUtilities.SetSynchronized(names, 0x0030, "TLS_DH_DSS_WITH_AES_128_CBC_SHA (0x0030)");
            SystemUtilities.SetSynchronized(names, 0x0031, "TLS_DH_RSA_WITH_AES_128_CBC_SHA (0x0031)");
            SystemUtilities.SetSynchronized(names, 0x0032, "TLS_DHE_DSS_WITH_AES_128_CBC_SHA (0x0032)");
            SystemUtilities.SetSynchronized(names, 0x0033, "TLS_DHE_RSA_WITH_AES_128_CBC_SHA (0x0033)");
            SystemUtilities.SetSynchronized(names, 0x0034, "TLS_DH_anon_WITH_AES_128_CBC_SHA (0x0034)");
            SystemUtilities.SetSynchronized(names, RsaAes256CbcShaId, "TLS_RSA_WITH_AES_256_CBC_SHA (0x0035)");
            SystemUtilities.SetSynchronized(names, 0x0036, "TLS_DH_DSS_WITH_AES_256_CBC_SHA (0x0036)");
            SystemUtilities.SetSynchronized(names, 0x0037, "TLS_DH_RSA_WITH_AES_256_CBC_SHA (0x0037)");
            SystemUtilities.SetSynchronized(names, 0x0038, "TLS_DHE_DSS_WITH_AES_256_CBC_SHA (0x0038)");
            SystemUtilities.SetSynchronized(names, 0x0039, "TLS_DHE_RSA_WITH_AES_256_CBC_SHA (0x0039)");
            SystemUtilities.SetSynchronized(names, 0x003A, "TLS_DH_anon_WITH_AES_256_CBC_SHA (0x003a)");
            SystemUtilities.SetSynchronized(names, 0x003B, "TLS_RSA_WITH_NULL_SHA256 (0x003b)");
            SystemUtilities.SetSynchronized(names, 0x003C, "TLS_RSA_WITH_AES_128_CBC_SHA256 (0x003c)");
            SystemUtilities.SetSynchronized(names, 0x003D, "TLS_RSA_WITH_AES_256_CBC_SHA256 (0x003d)");
            SystemUtilities.SetSynchronized(names, 0x003E, "TLS_DH_DSS_WITH_AES_128_CBC_SHA256 (0x003e)");
            SystemUtilities.SetSynchronized(names, 0x003F, "TLS_DH_RSA_WITH_AES_128_CBC_SHA256 (0x003f)");
            SystemUtilities.SetSynchronized(names, 0x0040, "TLS_DHE_DSS_WITH_AES_128_CBC_SHA256 (0x0040)");
            SystemUtilities.SetSynchronized(names, 0x0041, "TLS_RSA_WITH_CAMELLIA_128_CBC_SHA (0x0041)");
            SystemUtilities.SetSynchronized(names, 0x0042, "TLS_DH_DSS_WITH_CAMELLIA_128_CBC_SHA (0x0042)");
            SystemUtilities.SetSynchronized(names, 0x0043, "TLS_DH_RSA_WITH_CAMELLIA_128_CBC_SHA (0x0043)");
            SystemUtilities.SetSynchronized(names, 0x0044, "TLS_DHE_DSS_WITH_CAMELLIA_128_CBC_SHA (0x0044)");
            SystemUtilities.SetSynchronized(names, 0x0045, "TLS_DHE_RSA_WITH_CAMELLIA_128_CBC_SHA (0x0045)");
            SystemUtilities.SetSynchronized(names, 0x0046, "TLS_DH_anon_WITH_CAMELLIA_128_CBC_SHA (0x0046)");
            SystemUtilities.SetSynchronized(names, 0x0060, "TLS_RSA_EXPORT1024_WITH_RC4_56_MD5 (0x0060)");
            SystemUtilities.SetSynchronized(names, 0x0061, "TLS_RSA_EXPORT1024_WITH_RC2_CBC_56_MD5 (0x0061)");
            SystemUtilities.SetSynchronized(names, 0x0062, "TLS_RSA_EXPORT1024_WITH_DES_CBC_SHA (0x0062)");
            SystemUtilities.SetSynchronized(names, 0x0063, "TLS_DHE_DSS_EXPORT1024_WITH_DES_CBC_SHA (0x0063)");
            SystemUtilities.SetSynchronized(names, 0x0064, "TLS_RSA_EXPORT1024_WITH_RC4_56_SHA (0x0064)");
            SystemUtilities.SetSynchronized(names, 0x0065, "TLS_DHE_DSS_EXPORT1024_WITH_RC4_56_SHA (0x0065)");
            SystemUtilities.SetSynchronized(names, 0x0066, "TLS_DHE_DSS_WITH_RC4_128_SHA (0x0066)");
            SystemUtilities.SetSynchronized(names, 0x0067, "TLS_DHE_RSA_WITH_AES_128_CBC_SHA256 (0x0067)");
            SystemUtilities.SetSynchronized(names, 0x0068, "TLS_DH_DSS_WITH_AES_256_CBC_SHA256 (0x0068)");
            SystemUtilities.SetSynchronized(names, 0x0069, "TLS_DH_RSA_WITH_AES_256_CBC_SHA256 (0x0069)");
            SystemUtilities.SetSynchronized(names, 0x006A, "TLS_DHE_DSS_WITH_AES_256_CBC_SHA256 (0x006a)");
            SystemUtilities.SetSynchronized(names, 0x006B, "TLS_DHE_RSA_WITH_AES_256_CBC_SHA256 (0x006b)");
            SystemUtilities.SetSynchronized(names, 0x006C, "TLS_DH_anon_WITH_AES_128_CBC_SHA256 (0x006c)");
            SystemUtilities.SetSynchronized(names, 0x006D, "TLS_DH_anon_WITH_AES_256_CBC_SHA256 (0x006d)");
            SystemUtilities.SetSynchronized(names, 0x0080, "TLS_GOSTR341094_WITH_28147_CNT_IMIT (0x0080)");
            SystemUtilities.SetSynchronized(names, 0x0081, "TLS_GOSTR341001_WITH_28147_CNT_IMIT (0x0081)");
            SystemUtilities.SetSynchronized(names, 0x0082, "TLS_GOSTR341094_WITH_NULL_GOSTR3411 (0x0082)");
            SystemUtilities.SetSynchronized(names, 0x0083, "TLS_GOSTR341001_WITH_NULL_GOSTR3411 (0x0083)");
            SystemUtilities.SetSynchronized(names, 0x0084, "TLS_RSA_WITH_CAMELLIA_256_CBC_SHA (0x0084)");
            SystemUtilities.SetSynchronized(names, 0x0085, "TLS_DH_DSS_WITH_CAMELLIA_256_CBC_SHA (0x0085)");
            SystemUtilities.SetSynchronized(names, 0x0086, "TLS_DH_RSA_WITH_CAMELLIA_256_CBC_SHA (0x0086)");
            SystemUtilities.SetSynchronized(names, 0x0087, "TLS_DHE_DSS_WITH_CAMELLIA_256_CBC_SHA (0x0087)");
            SystemUtilities.SetSynchronized(names, 0x0088, "TLS_DHE_RSA_WITH_CAMELLIA_256_CBC_SHA (0x0088)");
            SystemUtilities.SetSynchronized(names, 0x0089, "TLS_DH_anon_WITH_CAMELLIA_256_CBC_SHA (0x0089)");
            SystemUtilities.SetSynchronized(names, 0x008A, "TLS_PSK_WITH_RC4_128_SHA (0x008a)");
            SystemUtilities.SetSynchronized(names, 0x008B, "TLS_PSK_WITH_3DES_EDE_CBC_SHA (0x008b)");
            SystemUtilities.SetSynchronized(names, 0x008C, "TLS_PSK_WITH_AES_128_CBC_SHA (0x008c)");
            SystemUtilities.SetSynchronized(names, 0x008D, "TLS_PSK_WITH_AES_256_CBC_SHA (0x008d)");
            SystemUtilities.SetSynchronized(names, 0x008E, "TLS_DHE_PSK_WITH_RC4_128_SHA (0x008e)");
            SystemUtilities.SetSynchronized(names, 0x008F, "TLS_DHE_PSK_WITH_3DES_EDE_CBC_SHA (0x008f)");
            SystemUtilities.SetSynchronized(names, 0x0090, "TLS_DHE_PSK_WITH_AES_128_CBC_SHA (0x0090)");
            SystemUtilities.SetSynchronized(names, 0x0091, "TLS_DHE_PSK_WITH_AES_256_CBC_SHA (0x0091)");
            SystemUtilities.SetSynchronized(names, 0x0092, "TLS_RSA_PSK_WITH_RC4_128_SHA (0x0092)");
            SystemUtilities.SetSynchronized(names, 0x0093, "TLS_RSA_PSK_WITH_3DES_EDE_CBC_SHA (0x0093)");
            SystemUtilities.SetSynchronized(names, 0x0094, "TLS_RSA_PSK_WITH_AES_128_CBC_SHA (0x0094)");
            SystemUtilities.SetSynchronized(names, 0x0095, "TLS_RSA_PSK_WITH_AES_256_CBC_SHA (0x0095)");
            SystemUtilities.SetSynchronized(names, 0x0096, "TLS_RSA_WITH_SEED_CBC_SHA (0x0096)");
            SystemUtilities.SetSynchronized(names, 0x0097, "TLS_DH_DSS_WITH_SEED_CBC_SHA (0x0097)");
            SystemUtilities.SetSynchronized(names, 0x0098, "TLS_DH_RSA_WITH_SEED_CBC_SHA (0x0098)");
            SystemUtilities.SetSynchronized(names, 0x0099, "TLS_DHE_DSS_WITH_SEED_CBC_SHA (0x0099)");
            SystemUtilities.SetSynchronized(names, 0x009A, "TLS_DHE_RSA_WITH_SEED_CBC_SHA (0x009a)");
            SystemUtilities.SetSynchronized(names, 0x009B, "TLS_DH_anon_WITH_SEED_CBC_SHA (0x009b)");
            SystemUtilities.SetSynchronized(names, 0x009C, "TLS_RSA_WITH_AES_128_GCM_SHA256 (0x009c)");
            SystemUtilities.SetSynchronized(names, 0x009D, "TLS_RSA_WITH_AES_256_GCM_SHA384 (0x009d)");
            SystemUtilities.SetSynchronized(names, 0x009E, "TLS_DHE_RSA_WITH_AES_128_GCM_SHA256 (0x009e)");
            SystemUtilities.SetSynchronized(names, 0x009F, "TLS_DHE_RSA_WITH_AES_256_GCM_SHA384 (0x009f)");
            SystemUtilities.SetSynchronized(names, 0x00A0, "TLS_DH_RSA_WITH_AES_128_GCM_SHA256 (0x00a0)");
            SystemUtilities.SetSynchronized(names, 0x00A1, "TLS_DH_RSA_WITH_AES_256_GCM_SHA384 (0x00a1)");
            SystemUtilities.SetSynchronized(names, 0x00A2, "TLS_DHE_DSS_WITH_AES_128_GCM_SHA256 (0x00a2)");
            SystemUtilities.SetSynchronized(names, 0x00A3, "TLS_DHE_DSS_WITH_AES_256_GCM_SHA384 (0x00a3)");
            SystemUtilities.SetSynchronized(names, 0x00A4, "TLS_DH_DSS_WITH_AES_128_GCM_SHA256 (0x00a4)");
            SystemUtilities.SetSynchronized(names, 0x00A5, "TLS_DH_DSS_WITH_AES_256_GCM_SHA384 (0x00a5)");
            SystemUtilities.SetSynchronized(names, 0x00A6, "TLS_DH_anon_WITH_AES_128_GCM_SHA256 (0x00a6)");
            SystemUtilities.SetSynchronized(names, 0x00A7, "TLS_DH_anon_WITH_AES_256_GCM_SHA384 (0x00a7)");
            SystemUtilities.SetSynchronized(names, 0x00A8, "TLS_PSK_WITH_AES_128_GCM_SHA256 (0x00a8)");
            SystemUtilities.SetSynchronized(names, 0x00A9, "TLS_PSK_WITH_AES_256_GCM_SHA384 (0x00a9)");
            SystemUtilities.SetSynchronized(names, 0x00AA, "TLS_DHE_PSK_WITH_AES_128_GCM_SHA256 (0x00aa)");
            SystemUtilities.SetSynchronized(names, 0x00AB, "TLS_DHE_PSK_WITH_AES_256_GCM_SHA384 (0x00ab)");
            SystemUtilities.SetSynchronized(names, 0x00AC, "TLS_RSA_PSK_WITH_AES_128_GCM_SHA256 (0x00ac)");
            SystemUtilities.SetSynchronized(names, 0x00AD, "TLS_RSA_PSK_WITH_AES_256_GCM_SHA384 (0x00ad)");
            SystemUtilities.SetSynchronized(names, 0x00AE, "TLS_PSK_WITH_AES_128_CBC_SHA256 (0x00ae)");
            SystemUtilities.SetSynchronized(names, 0x00AF, "TLS_PSK_WITH_AES_256_CBC_SHA384 (0x00af)");
            SystemUtilities.SetSynchronized(names, 0x00B0, "TLS_PSK_WITH_NULL_SHA256 (0x00b0)");
            SystemUtilities.SetSynchronized(names, 0x00B1, "TLS_PSK_WITH_NULL_SHA384 (0x00b1)");
            SystemUtilities.SetSynchronized(names, 0x00B2, "TLS_DHE_PSK_WITH_AES_128_CBC_SHA256 (0x00b2)");
            SystemUtilities.SetSynchronized(names, 0x00B3, "TLS_DHE_PSK_WITH_AES_256_CBC_SHA384 (0x00b3)");
            SystemUtilities.SetSynchronized(names, 0x00B4, "TLS_DHE_PSK_WITH_NULL_SHA256 (0x00b4)");
            SystemUtilities.SetSynchronized(names, 0x00B5, "TLS_DHE_PSK_WITH_NULL_SHA384 (0x00b5)");
            SystemUtilities.SetSynchronized(names, 0x00B6, "TLS_RSA_PSK_WITH_AES_128_CBC_SHA256 (0x00b6)");
            SystemUtilities.SetSynchronized(names, 0x00B7, "TLS_RSA_PSK_WITH_AES_256_CBC_SHA384 (0x00b7)");
            SystemUtilities.SetSynchronized(names, 0x00B8, "TLS_RSA_PSK_WITH_NULL_SHA256 (0x00b8)");
            SystemUtilities.SetSynchronized(names, 0x00B9, "TLS_RSA_PSK_WITH_NULL_SHA384 (0x00b9)");
            SystemUtilities.SetSynchronized(names, 0x00BA, "TLS_RSA_WITH_CAMELLIA_128_CBC_SHA256 (0x00ba)");
            SystemUtilities.SetSynchronized(names, 0x00BB, "TLS_DH_DSS_WITH_CAMELLIA_128_CBC_SHA256 (0x00bb)");
            SystemUtilities.SetSynchronized(names, 0x00BC, "TLS_DH_RSA_WITH_CAMELLIA_128_CBC_SHA256 (0x00bc)");
            SystemUtilities.SetSynchronized(names, 0x00BD, "TLS_DHE_DSS_WITH_CAMELLIA_128_CBC_SHA256 (0x00bd)");
            SystemUtilities.SetSynchronized(names, 0x00BE, "TLS_DHE_RSA_WITH_CAMELLIA_128_CBC_SHA256 (0x00be)");
            SystemUtilities.SetSynchronized(names, 0x00BF, "TLS_DH_anon_WITH_CAMELLIA_128_CBC_SHA256 (0x00bf)");
            SystemUtilities.SetSynchronized(names, 0x00C0, "TLS_RSA_WITH_CAMELLIA_256_CBC_SHA256 (0x00c0)");
            SystemUtilities.SetSynchronized(names, 0x00C1, "TLS_DH_DSS_WITH_CAMELLIA_256_CBC_SHA256 (0x00c1)");
            SystemUtilities.SetSynchronized(names, 0x00C2, "TLS_DH_RSA_WITH_CAMELLIA_256_CBC_SHA256 (0x00c2)");
            SystemUtilities.SetSynchronized(names, 0x00C3, "TLS_DHE_DSS_WITH_CAMELLIA_256_CBC_SHA256 (0x00c3)");
            SystemUtilities.SetSynchronized(names, 0x00C4, "TLS_DHE_RSA_WITH_CAMELLIA_256_CBC_SHA256 (0x00c4)");
            SystemUtilities.SetSynchronized(names, 0x00C5, "TLS_DH_anon_WITH_CAMELLIA_256_CBC_SHA256 (0x00c5)");
            SystemUtilities.SetSynchronized(names, 0xC001, "TLS_ECDH_ECDSA_WITH_NULL_SHA (0xc001)");
            SystemUtilities.SetSynchronized(names, 0xC002, "TLS_ECDH_ECDSA_WITH_RC4_128_SHA (0xc002)");
            SystemUtilities.SetSynchronized(names, 0xC003, "TLS_ECDH_ECDSA_WITH_3DES_EDE_CBC_SHA (0xc003)");
            SystemUtilities.SetSynchronized(names, 0xC004, "TLS_ECDH_ECDSA_WITH_AES_128_CBC_SHA (0xc004)");
            SystemUtilities.SetSynchronized(names, 0xC005, "TLS_ECDH_ECDSA_WITH_AES_256_CBC_SHA (0xc005)");
            SystemUtilities.SetSynchronized(names, 0xC006, "TLS_ECDHE_ECDSA_WITH_NULL_SHA (0xc006)");
            SystemUtilities.SetSynchronized(names, 0xC007, "TLS_ECDHE_ECDSA_WITH_RC4_128_SHA (0xc007)");
            SystemUtilities.SetSynchronized(names, 0xC008, "TLS_ECDHE_ECDSA_WITH_3DES_EDE_CBC_SHA (0xc008)");
            SystemUtilities.SetSynchronized(names, 0xC009, "TLS_ECDHE_ECDSA_WITH_AES_128_CBC_SHA (0xc009)");
            SystemUtilities.SetSynchronized(names, 0xC00A, "TLS_ECDHE_ECDSA_WITH_AES_256_CBC_SHA (0xc00a)");
            SystemUtilities.SetSynchronized(names, 0xC00B, "TLS_ECDH_RSA_WITH_NULL_SHA (0xc00b)");
            SystemUtilities.SetSynchronized(names, 0xC00C, "TLS_ECDH_RSA_WITH_RC4_128_SHA (0xc00c)");
            SystemUtilities.SetSynchronized(names, 0xC00D, "TLS_ECDH_RSA_WITH_3DES_EDE_CBC_SHA (0xc00d)");
            SystemUtilities.SetSynchronized(names, 0xC00E, "TLS_ECDH_RSA_WITH_AES_128_CBC_SHA (0xc00e)");
            SystemUtilities.SetSynchronized(names, 0xC00F, "TLS_ECDH_RSA_WITH_AES_256_CBC_SHA (0xc00f)");
            SystemUtilities.SetSynchronized(names, 0xC010, "TLS_ECDHE_RSA_WITH_NULL_SHA (0xc010)");
            SystemUtilities.SetSynchronized(names, 0xC011, "TLS_ECDHE_RSA_WITH_RC4_128_SHA (0xc011)");
            SystemUtilities.SetSynchronized(names, 0xC012, "TLS_ECDHE_RSA_WITH_3DES_EDE_CBC_SHA (0xc012)");
            SystemUtilities.SetSynchronized(names, 0xC013, "TLS_ECDHE_RSA_WITH_AES_128_CBC_SHA (0xc013)");
            SystemUtilities.SetSynchronized(names, 0xC014, "TLS_ECDHE_RSA_WITH_AES_256_CBC_SHA (0xc014)");
            SystemUtilities.SetSynchronized(names, 0xC015, "TLS_ECDH_anon_WITH_NULL_SHA (0xc015)");
            SystemUtilities.SetSynchronized(names, 0xC016, "TLS_ECDH_anon_WITH_RC4_128_SHA (0xc016)");
            SystemUtilities.SetSynchronized(names, 0xC017, "TLS_ECDH_anon_WITH_3DES_EDE_CBC_SHA (0xc017)");
            SystemUtilities.SetSynchronized(names, 0xC018, "TLS_ECDH_anon_WITH_AES_128_CBC_SHA (0xc018)");
            SystemUtilities.SetSynchronized(names, 0xC019, "TLS_ECDH_anon_WITH_AES_256_CBC_SHA (0xc019)");
            SystemUtilities.SetSynchronized(names, 0xC01A, "TLS_SRP_SHA_WITH_3DES_EDE_CBC_SHA (0xc01a)");
            SystemUtilities.SetSynchronized(names, 0xC01B, "TLS_SRP_SHA_RSA_WITH_3DES_EDE_CBC_SHA (0xc01b)");
            SystemUtilities.SetSynchronized(names, 0xC01C, "TLS_SRP_SHA_DSS_WITH_3DES_EDE_CBC_SHA (0xc01c)");
            SystemUtilities.SetSynchronized(names, 0xC01D, "TLS_SRP_SHA_WITH_AES_128_CBC_SHA (0xc01d)");
            SystemUtilities.SetSynchronized(names, 0xC01E, "TLS_SRP_SHA_RSA_WITH_AES_128_CBC_SHA (0xc01e)");
            SystemUtilities.SetSynchronized(names, 0xC01F, "TLS_SRP_SHA_DSS_WITH_AES_128_CBC_SHA (0xc01f)");
            SystemUtilities.SetSynchronized(names, 0xC020, "TLS_SRP_SHA_WITH_AES_256_CBC_SHA (0xc020)");
            SystemUtilities.SetSynchronized(names, 0xC021, "TLS_SRP_SHA_RSA_WITH_AES_256_CBC_SHA (0xc021)");
            SystemUtilities.SetSynchronized(names, 0xC022, "TLS_SRP_SHA_DSS_WITH_AES_256_CBC_SHA (0xc022)");
            SystemUtilities.SetSynchronized(names, 0xC023, "TLS_ECDHE_ECDSA_WITH_AES_128_CBC_SHA256 (0xc023)");
            SystemUtilities.SetSynchronized(names, 0xC024, "TLS_ECDHE_ECDSA_WITH_AES_256_CBC_SHA384 (0xc024)");
            SystemUtilities.SetSynchronized(names, 0xC025, "TLS_ECDH_ECDSA_WITH_AES_128_CBC_SHA256 (0xc025)");
            SystemUtilities.SetSynchronized(names, 0xC026, "TLS_ECDH_ECDSA_WITH_AES_256_CBC_SHA384 (0xc026)");
            SystemUtilities.SetSynchronized(names, 0xC027, "TLS_ECDHE_RSA_WITH_AES_128_CBC_SHA256 (0xc027)");
            SystemUtilities.SetSynchronized(names, 0xC028, "TLS_ECDHE_RSA_WITH_AES_256_CBC_SHA384 (0xc028)");
            SystemUtilities.SetSynchronized(names, 0xC029, "TLS_ECDH_RSA_WITH_AES_128_CBC_SHA256 (0xc029)");
            SystemUtilities.SetSynchronized(names, 0xC02A, "TLS_ECDH_RSA_WITH_AES_256_CBC_SHA384 (0xc02a)");
            SystemUtilities.SetSynchronized(names, 0xC02B, "TLS_ECDHE_ECDSA_WITH_AES_128_GCM_SHA256 (0xc02b)");
            SystemUtilities.SetSynchronized(names, 0xC02C, "TLS_ECDHE_ECDSA_WITH_AES_256_GCM_SHA384 (0xc02c)");
            SystemUtilities.SetSynchronized(names, 0xC02D, "TLS_ECDH_ECDSA_WITH_AES_128_GCM_SHA256 (0xc02d)");
            SystemUtilities.SetSynchronized(names, 0xC02E, "TLS_ECDH_ECDSA_WITH_AES_256_GCM_SHA384 (0xc02e)");
            SystemUtilities.SetSynchronized(names, 0xC02F, "TLS_ECDHE_RSA_WITH_AES_128_GCM_SHA256 (0xc02f)");
            SystemUtilities.SetSynchronized(names, 0xC030, "TLS_ECDHE_RSA_WITH_AES_256_GCM_SHA384 (0xc030)");
            SystemUtilities.SetSynchronized(names, 0xC031, "TLS_ECDH_RSA_WITH_AES_128_GCM_SHA256 (0xc031)");
            SystemUtilities.SetSynchronized(names, 0xC032, "TLS_ECDH_RSA_WITH_AES_256_GCM_SHA384 (0xc032)");
            SystemUtilities.SetSynchronized(names, 0xC033, "TLS_ECDHE_PSK_WITH_RC4_128_SHA (0xc033)");
            SystemUtilities.SetSynchronized(names, 0xC034, "TLS_ECDHE_PSK_WITH_3DES_EDE_CBC_SHA (0xc034)");
            SystemUtilities.SetSynchronized(names, 0xC035, "TLS_ECDHE_PSK_WITH_AES_128_CBC_SHA (0xc035)");
            SystemUtilities.SetSynchronized(names, 0xC036, "TLS_ECDHE_PSK_WITH_AES_256_CBC_SHA (0xc036)");
            SystemUtilities.SetSynchronized(names, 0xC037, "TLS_ECDHE_PSK_WITH_AES_128_CBC_SHA256 (0xc037)");
            SystemUtilities.SetSynchronized(names, 0xC038, "TLS_ECDHE_PSK_WITH_AES_256_CBC_SHA384 (0xc038)");
            SystemUtilities.SetSynchronized(names, 0xC039, "TLS_ECDHE_PSK_WITH_NULL_SHA (0xc039)");
            SystemUtilities.SetSynchronized(names, 0xC03A, "TLS_ECDHE_PSK_WITH_NULL_SHA256 (0xc03a)");
            SystemUtilities.SetSynchronized(names, 0xC03B, "TLS_ECDHE_PSK_WITH_NULL_SHA384 (0xc03b)");
            SystemUtilities.SetSynchronized(names, 0xC03C, "TLS_RSA_WITH_ARIA_128_CBC_SHA256 (0xc03c)");
            SystemUtilities.SetSynchronized(names, 0xC03D, "TLS_RSA_WITH_ARIA_256_CBC_SHA384 (0xc03d)");
            SystemUtilities.SetSynchronized(names, 0xC03E, "TLS_DH_DSS_WITH_ARIA_128_CBC_SHA256 (0xc03e)");
            SystemUtilities.SetSynchronized(names, 0xC03F, "TLS_DH_DSS_WITH_ARIA_256_CBC_SHA384 (0xc03f)");
            SystemUtilities.SetSynchronized(names, 0xC040, "TLS_DH_RSA_WITH_ARIA_128_CBC_SHA256 (0xc040)");
            SystemUtilities.SetSynchronized(names, 0xC041, "TLS_DH_RSA_WITH_ARIA_256_CBC_SHA384 (0xc041)");
            SystemUtilities.SetSynchronized(names, 0xC042, "TLS_DHE_DSS_WITH_ARIA_128_CBC_SHA256 (0xc042)");
            SystemUtilities.SetSynchronized(names, 0xC043, "TLS_DHE_DSS_WITH_ARIA_256_CBC_SHA384 (0xc043)");
            SystemUtilities.SetSynchronized(names, 0xC044, "TLS_DHE_RSA_WITH_ARIA_128_CBC_SHA256 (0xc044)");
            SystemUtilities.SetSynchronized(names, 0xC045, "TLS_DHE_RSA_WITH_ARIA_256_CBC_SHA384 (0xc045)");
            SystemUtilities.SetSynchronized(names, 0xC046, "TLS_DH_anon_WITH_ARIA_128_CBC_SHA256 (0xc046)");
            SystemUtilities.SetSynchronized(names, 0xC047, "TLS_DH_anon_WITH_ARIA_256_CBC_SHA384 (0xc047)");
            SystemUtilities.SetSynchronized(names, 0xC048, "TLS_ECDHE_ECDSA_WITH_ARIA_128_CBC_SHA256 (0xc048)");
            SystemUtilities.SetSynchronized(names, 0xC049, "TLS_ECDHE_ECDSA_WITH_ARIA_256_CBC_SHA384 (0xc049)");
            SystemUtilities.SetSynchronized(names, 0xC04A, "TLS_ECDH_ECDSA_WITH_ARIA_128_CBC_SHA256 (0xc04a)");
            SystemUtilities.SetSynchronized(names, 0xC04B, "TLS_ECDH_ECDSA_WITH_ARIA_256_CBC_SHA384 (0xc04b)");
            SystemUtilities.SetSynchronized(names, 0xC04C, "TLS_ECDHE_RSA_WITH_ARIA_128_CBC_SHA256 (0xc04c)");
            SystemUtilities.SetSynchronized(names, 0xC04D, "TLS_ECDHE_RSA_WITH_ARIA_256_CBC_SHA384 (0xc04d)");
            SystemUtilities.SetSynchronized(names, 0xC04E, "TLS_ECDH_RSA_WITH_ARIA_128_CBC_SHA256 (0xc04e)");
            SystemUtilities.SetSynchronized(names, 0xC04F, "TLS_ECDH_RSA_WITH_ARIA_256_CBC_SHA384 (0xc04f)");
            SystemUtilities.SetSynchronized(names, 0xC050, "TLS_RSA_WITH_ARIA_128_GCM_SHA256 (0xc050)");
            SystemUtilities.SetSynchronized(names, 0xC051, "TLS_RSA_WITH_ARIA_256_GCM_SHA384 (0xc051)");
            SystemUtilities.SetSynchronized(names, 0xC052, "TLS_DHE_RSA_WITH_ARIA_128_GCM_SHA256 (0xc052)");
            SystemUtilities.SetSynchronized(names, 0xC053, "TLS_DHE_RSA_WITH_ARIA_256_GCM_SHA384 (0xc053)");
            SystemUtilities.SetSynchronized(names, 0xC054, "TLS_DH_RSA_WITH_ARIA_128_GCM_SHA256 (0xc054)");
            SystemUtilities.SetSynchronized(names, 0xC055, "TLS_DH_RSA_WITH_ARIA_256_GCM_SHA384 (0xc055)");
            SystemUtilities.SetSynchronized(names, 0xC056, "TLS_DHE_DSS_WITH_ARIA_128_GCM_SHA256 (0xc056)");
            SystemUtilities.SetSynchronized(names, 0xC057, "TLS_DHE_DSS_WITH_ARIA_256_GCM_SHA384 (0xc057)");
            SystemUtilities.SetSynchronized(names, 0xC058, "TLS_DH_DSS_WITH_ARIA_128_GCM_SHA256 (0xc058)");
            SystemUtilities.SetSynchronized(names, 0xC059, "TLS_DH_DSS_WITH_ARIA_256_GCM_SHA384 (0xc059)");
            SystemUtilities.SetSynchronized(names, 0xC05A, "TLS_DH_anon_WITH_ARIA_128_GCM_SHA256 (0xc05a)");
            SystemUtilities.SetSynchronized(names, 0xC05B, "TLS_DH_anon_WITH_ARIA_256_GCM_SHA384 (0xc05b)");
            SystemUtilities.SetSynchronized(names, 0xC05C, "TLS_ECDHE_ECDSA_WITH_ARIA_128_GCM_SHA256 (0xc05c)");
            SystemUtilities.SetSynchronized(names, 0xC05D, "TLS_ECDHE_ECDSA_WITH_ARIA_256_GCM_SHA384 (0xc05d)");
            SystemUtilities.SetSynchronized(names, 0xC05E, "TLS_ECDH_ECDSA_WITH_ARIA_128_GCM_SHA256 (0xc05e)");
            SystemUtilities.SetSynchronized(names, 0xC05F, "TLS_ECDH_ECDSA_WITH_ARIA_256_GCM_SHA384 (0xc05f)");
            SystemUtilities.SetSynchronized(names, 0xC060, "TLS_ECDHE_RSA_WITH_ARIA_128_GCM_SHA256 (0xc060)");
            SystemUtilities.SetSynchronized(names, 0xC061, "TLS_ECDHE_RSA_WITH_ARIA_256_GCM_SHA384 (0xc061)");
            SystemUtilities.SetSynchronized(names, 0xC062, "TLS_ECDH_RSA_WITH_ARIA_128_GCM_SHA256 (0xc062)");
            SystemUtilities.SetSynchronized(names, 0xC063, "TLS_ECDH_RSA_WITH_ARIA_256_GCM_SHA384 (0xc063)");
            SystemUtilities.SetSynchronized(names, 0xC064, "TLS_PSK_WITH_ARIA_128_CBC_SHA256 (0xc064)");
            SystemUtilities.SetSynchronized(names, 0xC065, "TLS_PSK_WITH_ARIA_256_CBC_SHA384 (0xc065)");
            SystemUtilities.SetSynchronized(names, 0xC066, "TLS_DHE_PSK_WITH_ARIA_128_CBC_SHA256 (0xc066)");
            SystemUtilities.SetSynchronized(names, 0xC067, "TLS_DHE_PSK_WITH_ARIA_256_CBC_SHA384 (0xc067)");
            SystemUtilities.SetSynchronized(names, 0xC068, "TLS_RSA_PSK_WITH_ARIA_128_CBC_SHA256 (0xc068)");
            SystemUtilities.SetSynchronized(names, 0xC069, "TLS_RSA_PSK_WITH_ARIA_256_CBC_SHA384 (0xc069)");
            SystemUtilities.SetSynchronized(names, 0xC06A, "TLS_PSK_WITH_ARIA_128_GCM_SHA256 (0xc06a)");
            SystemUtilities.SetSynchronized(names, 0xC06B, "TLS_PSK_WITH_ARIA_256_GCM_SHA384 (0xc06b)");
            SystemUtilities.SetSynchronized(names, 0xC06C, "TLS_DHE_PSK_WITH_ARIA_128_GCM_SHA256 (0xc06c)");
            SystemUtilities.SetSynchronized(names, 0xC06D, "TLS_DHE_PSK_WITH_ARIA_256_GCM_SHA384 (0xc06d)");
            SystemUtilities.SetSynchronized(names, 0xC06E, "TLS_RSA_PSK_WITH_ARIA_128_GCM_SHA256 (0xc06e)");
            SystemUtilities.SetSynchronized(names, 0xC06F, "TLS_RSA_PSK_WITH_ARIA_256_GCM_SHA384 (0xc06f)");
            SystemUtilities.SetSynchronized(names, 0xC070, "TLS_ECDHE_PSK_WITH_ARIA_128_CBC_SHA256 (0xc070)");
            SystemUtilities.SetSynchronized(names, 0xC071, "TLS_ECDHE_PSK_WITH_ARIA_256_CBC_SHA384 (0xc071)");
            SystemUtilities.SetSynchronized(names, 0xC072, "TLS_ECDHE_ECDSA_WITH_CAMELLIA_128_CBC_SHA256 (0xc072)");
            SystemUtilities.SetSynchronized(names, 0xC073, "TLS_ECDHE_ECDSA_WITH_CAMELLIA_256_CBC_SHA384 (0xc073)");
            SystemUtilities.SetSynchronized(names, 0xC074, "TLS_ECDH_ECDSA_WITH_CAMELLIA_128_CBC_SHA256 (0xc074)");
            SystemUtilities.SetSynchronized(names, 0xC075, "TLS_ECDH_ECDSA_WITH_CAMELLIA_256_CBC_SHA384 (0xc075)");
            SystemUtilities.SetSynchronized(names, 0xC076, "TLS_ECDHE_RSA_WITH_CAMELLIA_128_CBC_SHA256 (0xc076)");
            SystemUtilities.SetSynchronized(names, 0xC077, "TLS_ECDHE_RSA_WITH_CAMELLIA_256_CBC_SHA384 (0xc077)");
            SystemUtilities.SetSynchronized(names, 0xC078, "TLS_ECDH_RSA_WITH_CAMELLIA_128_CBC_SHA256 (0xc078)");
            SystemUtilities.SetSynchronized(names, 0xC079, "TLS_ECDH_RSA_WITH_CAMELLIA_256_CBC_SHA384 (0xc079)");
            SystemUtilities.SetSynchronized(names, 0xC07A, "TLS_RSA_WITH_CAMELLIA_128_GCM_SHA256 (0xc07a)");
            SystemUtilities.SetSynchronized(names, 0xC07B, "TLS_RSA_WITH_CAMELLIA_256_GCM_SHA384 (0xc07b)");
            SystemUtilities.SetSynchronized(names, 0xC07C, "TLS_DHE_RSA_WITH_CAMELLIA_128_GCM_SHA256 (0xc07c)");
            SystemUtilities.SetSynchronized(names, 0xC07D, "TLS_DHE_RSA_WITH_CAMELLIA_256_GCM_SHA384 (0xc07d)");
            SystemUtilities.SetSynchronized(names, 0xC07E, "TLS_DH_RSA_WITH_CAMELLIA_128_GCM_SHA256 (0xc07e)");
            SystemUtilities.SetSynchronized(names, 0xC07F, "TLS_DH_RSA_WITH_CAMELLIA_256_GCM_SHA384 (0xc07f)");
            SystemUtilities.SetSynchronized(names, 0xC080, "TLS_DHE_DSS_WITH_CAMELLIA_128_GCM_SHA256 (0xc080)");
            SystemUtilities.SetSynchronized(names, 0xC081, "TLS_DHE_DSS_WITH_CAMELLIA_256_GCM_SHA384 (0xc081)");
            SystemUtilities.SetSynchronized(names, 0xC082, "TLS_DH_DSS_WITH_CAMELLIA_128_GCM_SHA256 (0xc082)");
            SystemUtilities.SetSynchronized(names, 0xC083, "TLS_DH_DSS_WITH_CAMELLIA_256_GCM_SHA384 (0xc083)");
            SystemUtilities.SetSynchronized(names, 0xC084, "TLS_DH_anon_WITH_CAMELLIA_128_GCM_SHA256 (0xc084)");
            SystemUtilities.SetSynchronized(names, 0xC085, "TLS_DH_anon_WITH_CAMELLIA_256_GCM_SHA384 (0xc085)");
            SystemUtilities.SetSynchronized(names, 0xC086, "TLS_ECDHE_ECDSA_WITH_CAMELLIA_128_GCM_SHA256 (0xc086)");
            SystemUtilities.SetSynchronized(names, 0xC087, "TLS_ECDHE_ECDSA_WITH_CAMELLIA_256_GCM_SHA384 (0xc087)");
            SystemUtilities.SetSynchronized(names, 0xC088, "TLS_ECDH_ECDSA_WITH_CAMELLIA_128_GCM_SHA256 (0xc088)");
            SystemUtilities.SetSynchronized(names, 0xC089, "TLS_ECDH_ECDSA_WITH_CAMELLIA_256_GCM_SHA384 (0xc089)");
            SystemUtilities.SetSynchronized(names, 0xC08A, "TLS_ECDHE_RSA_WITH_CAMELLIA_128_GCM_SHA256 (0xc08a)");
            SystemUtilities.SetSynchronized(names, 0xC08B, "TLS_ECDHE_RSA_WITH_CAMELLIA_256_GCM_SHA384 (0xc08b)");
            SystemUtilities.SetSynchronized(names, 0xC08C, "TLS_ECDH_RSA_WITH_CAMELLIA_128_GCM_SHA256 (0xc08c)");
            SystemUtilities.SetSynchronized(names, 0xC08D, "TLS_ECDH_RSA_WITH_CAMELLIA_256_GCM_SHA384 (0xc08d)");
            SystemUtilities.SetSynchronized(names, 0xC08E, "TLS_PSK_WITH_CAMELLIA_128_GCM_SHA256 (0xc08e)");
            SystemUtilities.SetSynchronized(names, 0xC08F, "TLS_PSK_WITH_CAMELLIA_256_GCM_SHA384 (0xc08f)");
            SystemUtilities.SetSynchronized(names, 0xC090, "TLS_DHE_PSK_WITH_CAMELLIA_128_GCM_SHA256 (0xc090)");
            SystemUtilities.SetSynchronized(names, 0xC091, "TLS_DHE_PSK_WITH_CAMELLIA_256_GCM_SHA384 (0xc091)");
            SystemUtilities.SetSynchronized(names, 0xC092, "TLS_RSA_PSK_WITH_CAMELLIA_128_GCM_SHA256 (0xc092)");
            SystemUtilities.SetSynchronized(names, 0xC093, "TLS_RSA_PSK_WITH_CAMELLIA_256_GCM_SHA384 (0xc093)");
            SystemUtilities.SetSynchronized(names, 0xC094, "TLS_PSK_WITH_CAMELLIA_128_CBC_SHA256 (0xc094)");
            SystemUtilities.SetSynchronized(names, 0xC095, "TLS_PSK_WITH_CAMELLIA_256_CBC_SHA384 (0xc095)");
            SystemUtilities.SetSynchronized(names, 0xC096, "TLS_DHE_PSK_WITH_CAMELLIA_128_CBC_SHA256 (0xc096)");
            SystemUtilities.SetSynchronized(names, 0xC097, "TLS_DHE_PSK_WITH_CAMELLIA_256_CBC_SHA384 (0xc097)");
            SystemUtilities.SetSynchronized(names, 0xC098, "TLS_RSA_PSK_WITH_CAMELLIA_128_CBC_SHA256 (0xc098)");
            SystemUtilities.SetSynchronized(names, 0xC099, "TLS_RSA_PSK_WITH_CAMELLIA_256_CBC_SHA384 (0xc099)");
            SystemUtilities.SetSynchronized(names, 0xC09A, "TLS_ECDHE_PSK_WITH_CAMELLIA_128_CBC_SHA256 (0xc09a)");
            SystemUtilities.SetSynchronized(names, 0xC09B, "TLS_ECDHE_PSK_WITH_CAMELLIA_256_CBC_SHA384 (0xc09b)");
            SystemUtilities.SetSynchronized(names, 0xC09C, "TLS_RSA_WITH_AES_128_CCM (0xc09c)");
            SystemUtilities.SetSynchronized(names, 0xC09D, "TLS_RSA_WITH_AES_256_CCM (0xc09d)");
            SystemUtilities.SetSynchronized(names, 0xC09E, "TLS_DHE_RSA_WITH_AES_128_CCM (0xc09e)");
            SystemUtilities.SetSynchronized(names, 0xC09F, "TLS_DHE_RSA_WITH_AES_256_CCM (0xc09f)");
            SystemUtilities.SetSynchronized(names, 0xC0A0, "TLS_RSA_WITH_AES_128_CCM_8 (0xc0a0)");
            SystemUtilities.SetSynchronized(names, 0xC0A1, "TLS_RSA_WITH_AES_256_CCM_8 (0xc0a1)");
            SystemUtilities.SetSynchronized(names, 0xC0A2, "TLS_DHE_RSA_WITH_AES_128_CCM_8 (0xc0a2)");
            SystemUtilities.SetSynchronized(names, 0xC0A3, "TLS_DHE_RSA_WITH_AES_256_CCM_8 (0xc0a3)");
            SystemUtilities.SetSynchronized(names, 0xC0A4, "TLS_PSK_WITH_AES_128_CCM (0xc0a4)");
            SystemUtilities.SetSynchronized(names, 0xC0A5, "TLS_PSK_WITH_AES_256_CCM (0xc0a5)");
            SystemUtilities.SetSynchronized(names, 0xC0A6, "TLS_DHE_PSK_WITH_AES_128_CCM (0xc0a6)");
            SystemUtilities.SetSynchronized(names, 0xC0A7, "TLS_DHE_PSK_WITH_AES_256_CCM (0xc0a7)");
            SystemUtilities.SetSynchronized(names, 0xC0A8, "TLS_PSK_WITH_AES_128_CCM_8 (0xc0a8)");
            SystemUtilities.SetSynchronized(names, 0xC0A9, "TLS_PSK_WITH_AES_256_CCM_8 (0xc0a9)");
            SystemUtilities.SetSynchronized(names, 0xC0AA, "TLS_PSK_DHE_WITH_AES_128_CCM_8 (0xc0aa)");
            SystemUtilities.SetSynchronized(names, 0xC0AB, "TLS_PSK_DHE_WITH_AES_256_CCM_8 (0xc0ab)");
            SystemUtilities.SetSynchronized(names, 0xC0AC, "TLS_ECDHE_ECDSA_WITH_AES_128_CCM (0xc0ac)");
            SystemUtilities.SetSynchronized(names, 0xC0AD, "TLS_ECDHE_ECDSA_WITH_AES_256_CCM (0xc0ad)");
            SystemUtilities.SetSynchronized(names, 0xC0AE, "TLS_ECDHE_ECDSA_WITH_AES_128_CCM_8 (0xc0ae)");
            SystemUtilities.SetSynchronized(names, 0xC0AF, "TLS_ECDHE_ECDSA_WITH_AES_256_CCM_8 (0xc0af)");
            SystemUtilities.SetSynchronized(names, 0xCC13, "TLS_ECDHE_RSA_WITH_CHACHA20_POLY1305_SHA256 (0xcc13)");
            SystemUtilities.SetSynchronized(names, 0xCC14, "TLS_ECDHE_ECDSA_WITH_CHACHA20_POLY1305_SHA256 (0xcc14)");
            SystemUtilities.SetSynchronized(names, 0xCC15, "TLS_DHE_RSA_WITH_CHACHA20_POLY1305_SHA256 (0xcc15)");
            SystemUtilities.SetSynchronized(names, 0xFEFE, "SSL_RSA_FIPS_WITH_DES_CBC_SHA (0xfefe)");
            SystemUtilities.SetSynchronized(names, 0xFEFF, "SSL_RSA_FIPS_WITH_3DES_EDE_CBC_SHA (0xfeff)");
            SystemUtilities.SetSynchronized(names, 0xFFE0, "SSL_RSA_FIPS_WITH_3DES_EDE_CBC_SHA (0xffe0)");
            SystemUtilities.SetSynchronized(names, 0xFFE1, "SSL_RSA_FIPS_WITH_DES_CBC_SHA (0xffe1)");
            SystemUtilities.SetSynchronized(names, 0x010080, "SSL2_RC4_128_WITH_MD5 (0x010080)");
            SystemUtilities.SetSynchronized(names, 0x020080, "SSL2_RC4_128_EXPORT40_WITH_MD5 (0x020080)");
            SystemUtilities.SetSynchronized(names, 0x030080, "SSL2_RC2_128_CBC_WITH_MD5 (0x030080)");
            SystemUtilities.SetSynchronized(names, 0x040080, "SSL2_RC2_128_CBC_EXPORT40_WITH_MD5 (0x040080)");
            SystemUtilities.SetSynchronized(names, 0x050080, "SSL2_IDEA_128_CBC_WITH_MD5 (0x050080)");
            SystemUtilities.SetSynchronized(names, 0x060040, "SSL2_DES_64_CBC_WITH_MD5 (0x060040)");
            SystemUtilities.SetSynchronized(names, 0x0700C0, "SSL2_DES_192_EDE3_CBC_WITH_MD5 (0x0700c0)");
            SystemUtilities.SetSynchronized(names, Tls13Aes128GcmSha256Id, "TLS_AES_128_GCM_SHA256 (0x1301)");
            SystemUtilities.SetSynchronized(names, Tls13Aes256GcmSha384Id, "TLS_AES_256_GCM_SHA384 (0x1302)");
            SystemUtilities.SetSynchronized(names, Tls13ChaCha20Sha256Id, "TLS_CHACHA20_POLY1305_SHA256 (0x1303)");
            SystemUtilities.SetSynchronized(names, Tls13Aes128CcmSha256Id, "TLS_AES_256_GCM_SHA384 (0x1304)");
            SystemUtilities.SetSynchronized(names, Tls13Aes128Ccm8Sha256Id, "TLS_AES_128_GCM_SHA256 (0x1305)");
            return names;
        }

        /// <summary>
        /// Keeps the requested names that are in the currently allowed list, in the order
        /// requested. For example, with the default list,
        /// "TLS_AES_128_GCM_SHA256;FOO;TLS_RSA_WITH_AES_256_CBC_SHA" gives
        /// "TLS_AES_128_GCM_SHA256;TLS_RSA_WITH_AES_256_CBC_SHA". The requested string must not be
        /// null, because IndexOf is called on it.
        /// </summary>
        public static string FilterSuiteNames(string requested) {
            StringBuilder result = new StringBuilder();
            ObjectList allowed = GetAllowedSuiteNames();
            // A "*" anywhere in the string, such as "FOO;*", switches to the whole allowed list
            // and ignores every named entry.
            if (requested.IndexOf("*", StringComparison.Ordinal) == -1) {
                // Empty tokens from input such as "A;;B" are not allowed names, so they drop out.
                // Names are tested exactly as split, with no change of case here.
                string[] names = StringHelper.SplitKeepEmpty(requested, ";", true);
                for (int i = 0; i < names.Length; i++) {
                    if (allowed.Contains(names[i])) {
                        // A separator is added only between kept names, so the result never starts
                        // or ends with ";". An input with no allowed names gives an empty string.
                        if (result.Length > 0) result.Append(";");
                        result.Append(names[i]);
                    }
                }
            } else {
                for (int i = 0; i < allowed.Count; i++) {
                    if (i > 0) result.Append(";");
                    result.Append(allowed[i]);
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// The order of steps matters. The name table and allowed lists come first, then the pad
        /// arrays, then every suite object. Only then are the arrays b and c built from those
        /// static fields, because an array built earlier would hold nulls. Array b feeds suitesById
        /// and array c feeds supportedSuites.
        /// </summary>
        static CipherSuite() {
            suitesById = new Hashtable();
            supportedSuites = new ObjectList();

            suiteNames = BuildNameTable();
            defaultSuiteNames = DefaultSuiteList();
            legacySuiteNames = LegacySuiteList();

            Pad1Md5 = new byte[] {
                0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36,
                0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36,
                0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36,
                0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36,
                0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36,
                0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36
            };

            Pad1Sha = new byte[] {
                0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36,
                0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36,
                0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36,
                0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36,
                0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36
            };

            Pad2Md5 = new byte[] {
                0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C,
                0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C,
                0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C,
                0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C,
                0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C,
                0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C
            };

            Pad2Sha = new byte[] {
                0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C,
                0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C,
                0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C,
                0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C,
                0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C
            };

            // The TLS 1.3 suites use KexNone, flags 0 and version 0x0304. Their macId of 3 or 4
            // selects SHA256 or SHA384 for GetMacName and GetHmacName, and their key lengths come
            // out as 16 or 32 bytes.
            Tls13Aes128GcmSha256 = new CipherSuite("TLS_AES_128_GCM_SHA256", Tls13Aes128GcmSha256Id, KexNone, 3, "AES-GCM", 128, 1, 0, 0x0304);
            Tls13Aes256GcmSha384 = new CipherSuite("TLS_AES_256_GCM_SHA384", Tls13Aes256GcmSha384Id, KexNone, 4, "AES-GCM", 256, 2, 0, 0x0304);
            Tls13ChaCha20Poly1305Sha256 = new CipherSuite("TLS_CHACHA20_POLY1305_SHA256", Tls13ChaCha20Sha256Id, KexNone, 3, "CHACHA20-POLY1305", 256, 1, 0, 0x0304);

            // ephemeral DH
            DheRsaAes256CbcSha256 = new CipherSuite("TLS_DHE_RSA_WITH_AES_256_CBC_SHA256", 0x6B, KexDheRsa, 3, "AES", 256, 1, 12, 0x0303);
            DheDssAes256CbcSha256 = new CipherSuite("TLS_DHE_DSS_WITH_AES_256_CBC_SHA256", 0x6A, KexDheDss, 3, "AES", 256, 1, 12, 0x0303);
            // A suite built with eight arguments gets the default version 0x0300. The version
            // filters in GetSuiteIds and SelectSuite therefore keep it for any maximum of at least
            // 0x0300.
            DheRsaAes256CbcSha = new CipherSuite("TLS_DHE_RSA_WITH_AES_256_CBC_SHA", 0x39, KexDheRsa, 2, "AES", 256, 1, 12);
            DheDssAes256CbcSha = new CipherSuite("TLS_DHE_DSS_WITH_AES_256_CBC_SHA", 0x38, KexDheDss, 2, "AES", 256, 1, 12);
            DheRsaAes128CbcSha256 = new CipherSuite("TLS_DHE_RSA_WITH_AES_128_CBC_SHA256", 0x67, KexDheRsa, 3, "AES", 128, 1, 12, 0x0303);
            DheDssAes128CbcSha256 = new CipherSuite("TLS_DHE_DSS_WITH_AES_128_CBC_SHA256", 0x40, KexDheDss, 3, "AES", 128, 1, 12, 0x0303);
            DheRsaAes128CbcSha = new CipherSuite("TLS_DHE_RSA_WITH_AES_128_CBC_SHA", 0x33, KexDheRsa, 2, "AES", 128, 1, 12);
            DheDssAes128CbcSha = new CipherSuite("TLS_DHE_DSS_WITH_AES_128_CBC_SHA", 0x32, KexDheDss, 2, "AES", 128, 1, 12);
            DheRsa3DesCbcSha = new CipherSuite("TLS_DHE_RSA_WITH_3DES_EDE_CBC_SHA", 0x16, KexDheRsa, 2, "3DES", 192, 1, 12);
            DheDss3DesCbcSha = new CipherSuite("TLS_DHE_DSS_WITH_3DES_EDE_CBC_SHA", 0x13, KexDheDss, 2, "3DES", 192, 1, 12);
            DheRsaDesCbcSha = new CipherSuite("TLS_DHE_RSA_WITH_DES_CBC_SHA", 0x15, KexDheRsa, 2, "DES", 64, 1, 12);
            DheDssDesCbcSha = new CipherSuite("TLS_DHE_DSS_WITH_DES_CBC_SHA", 0x12, KexDheDss, 2, "DES", 64, 1, 12);
            // The export DES suites pass 40 bits, so keyLength is 5 bytes, while
            // GetExportKeyLength reports 8 for them because the cipher is "DES".
            DheDssExportDesCbcSha = new CipherSuite("TLS_DHE_DSS_EXPORT_WITH_DES40_CBC_SHA", 0x11, KexDheDssExport, 2, "DES", 40, 1, 12);
            DheRsaExportDesCbcSha = new CipherSuite("TLS_DHE_RSA_EXPORT_WITH_DES40_CBC_SHA", 0x14, KexDheRsaExport, 2, "DES", 40, 1, 12);

            // RSA and non-ephemeral DH
            RsaAes256CbcSha256 = new CipherSuite("TLS_RSA_WITH_AES_256_CBC_SHA256", 0x3D, KexRsa, 3, "AES", 256, 1, 12, 0x0303);
            // FindSuiteByName and MatchesAnyPattern compare names exactly. A preference string
            // must use the spelling given in this constructor: "DH_ANON" and "ECDH_ANON" for these
            // CBC and 3DES suites, but "DH_anon" for the anonymous export, RC4 and GCM suites.
            DhAnonAes256CbcSha256 = new CipherSuite("TLS_DH_ANON_WITH_AES_256_CBC_SHA256", 0x6D, KexDhAnon, 3, "AES", 256, 1, 12, 0x0303);
            RsaAes256CbcSha = new CipherSuite("TLS_RSA_WITH_AES_256_CBC_SHA", RsaAes256CbcShaId, KexRsa, 2, "AES", 256, 1, 12);
            DhAnonAes256CbcSha = new CipherSuite("TLS_DH_ANON_WITH_AES_256_CBC_SHA", 0x3A, KexDhAnon, 2, "AES", 256, 1, 12);
            RsaAes128CbcSha256 = new CipherSuite("TLS_RSA_WITH_AES_128_CBC_SHA256", 0x3C, KexRsa, 3, "AES", 128, 1, 12, 0x0303);
            DhAnonAes128CbcSha256 = new CipherSuite("TLS_DH_ANON_WITH_AES_128_CBC_SHA256", 0x6C, KexDhAnon, 3, "AES", 128, 1, 12, 0x0303);
            RsaAes128CbcSha = new CipherSuite("TLS_RSA_WITH_AES_128_CBC_SHA", RsaAes128CbcShaId, KexRsa, 2, "AES", 128, 1, 12);
            DhAnonAes128CbcSha = new CipherSuite("TLS_DH_ANON_WITH_AES_128_CBC_SHA", 0x34, KexDhAnon, 2, "AES", 128, 1, 12);
            Rsa3DesCbcSha = new CipherSuite("TLS_RSA_WITH_3DES_EDE_CBC_SHA", 0x0A, KexRsa, 2, "3DES", 192, 1, 12);
            DhAnon3DesCbcSha = new CipherSuite("TLS_DH_ANON_WITH_3DES_EDE_CBC_SHA", 0x1B, KexDhAnon, 2, "3DES", 192, 1, 12);
            RsaDesCbcSha = new CipherSuite("TLS_RSA_WITH_DES_CBC_SHA", 0x09, KexRsa, 2, "DES", 64, 1, 12);
            DhAnonDesCbcSha = new CipherSuite("TLS_DH_ANON_WITH_DES_CBC_SHA", 0x1A, KexDhAnon, 2, "DES", 64, 1, 12);
            RsaExportDesCbcSha = new CipherSuite("TLS_RSA_EXPORT_WITH_DES40_CBC_SHA", 0x08, KexRsaExport, 2, "DES", 40, 1, 12);
            DhAnonExportDesCbcSha = new CipherSuite("TLS_DH_anon_EXPORT_WITH_DES40_CBC_SHA", 0x19, KexDhAnonExport, 2, "DES", 40, 1, 12);
            // The RC4 MD5 suites use macId 1. This is the only case where GetPad1 and GetPad2
            // return the MD5 arrays and GetHmacName returns "HMACMD5".
            RsaRc4128Md5 = new CipherSuite("TLS_RSA_WITH_RC4_128_MD5", 0x04, KexRsa, 1, "RC4", 128, 1, 12);
            RsaRc4128Sha = new CipherSuite("TLS_RSA_WITH_RC4_128_SHA", 0x05, KexRsa, 2, "RC4", 128, 1, 12);
            DhAnonRc4128Md5 = new CipherSuite("TLS_DH_anon_WITH_RC4_128_MD5", 0x18, KexDhAnon, 1, "RC4", 128, 1, 12);
            // The GCM suites set cipherName "AES-GCM", which makes IsAead true. That changes
            // InitEncryption, Encrypt, Decrypt and GetAeadTagLength for these suites.
            RsaAes128GcmSha256 = new CipherSuite("TLS_RSA_WITH_AES_128_GCM_SHA256", 0x9C, KexRsa, 3, "AES-GCM", 128, 1, 12, 0x0303);
            RsaAes256GcmSha384 = new CipherSuite("TLS_RSA_WITH_AES_256_GCM_SHA384", 0x9D, KexRsa, 4, "AES-GCM", 256, 2, 12, 0x0303);
            DheRsaAes128GcmSha256 = new CipherSuite("TLS_DHE_RSA_WITH_AES_128_GCM_SHA256", 0x9E, KexDheRsa, 3, "AES-GCM", 128, 1, 12, 0x0303);
            DheRsaAes256GcmSha384 = new CipherSuite("TLS_DHE_RSA_WITH_AES_256_GCM_SHA384", 0x9F, KexDheRsa, 4, "AES-GCM", 256, 2, 12, 0x0303);
            // The static DH suites (KexDhRsa and KexDh) get the name "DH" from GetKeyExchangeName,
            // so SelectSuite always skips them. GetSuiteIds can still return their ids when a
            // preference string names them.
            DhRsaAes128GcmSha256 = new CipherSuite("TLS_DH_RSA_WITH_AES_128_GCM_SHA256", 0xA0, KexDhRsa, 3, "AES-GCM", 128, 1, 12, 0x0303);
            DhRsaAes256GcmSha384 = new CipherSuite("TLS_DH_RSA_WITH_AES_256_GCM_SHA384", 0xA1, KexDhRsa, 4, "AES-GCM", 256, 2, 12, 0x0303);
            DheDssAes128GcmSha256 = new CipherSuite("TLS_DHE_DSS_WITH_AES_128_GCM_SHA256", 0xA2, KexDheDss, 3, "AES-GCM", 128, 1, 12, 0x0303);
            DheDssAes256GcmSha384 = new CipherSuite("TLS_DHE_DSS_WITH_AES_256_GCM_SHA384", 0xA3, KexDheDss, 4, "AES-GCM", 256, 2, 12, 0x0303);
            DhDssAes128GcmSha256 = new CipherSuite("TLS_DH_DSS_WITH_AES_128_GCM_SHA256", 0xA4, KexDh, 3, "AES-GCM", 128, 1, 12, 0x0303);
            DhDssAes256GcmSha384 = new CipherSuite("TLS_DH_DSS_WITH_AES_256_GCM_SHA384", 0xA5, KexDh, 4, "AES-GCM", 256, 2, 12, 0x0303);
            DhAnonAes128GcmSha256 = new CipherSuite("TLS_DH_anon_WITH_AES_128_GCM_SHA256", 0xA6, KexDhAnon, 3, "AES-GCM", 128, 1, 12, 0x0303);
            DhAnonAes256GcmSha384 = new CipherSuite("TLS_DH_anon_WITH_AES_256_GCM_SHA384", 0xA7, KexDhAnon, 4, "AES-GCM", 256, 2, 12, 0x0303);

            // The SHA-1 ECC suites carry version 0x0301 instead of the 0x0300 default. A
            // GetSuiteIds maximum of 0x0300 therefore removes them while keeping the plain RSA and
            // DHE SHA-1 suites.
            EcdhEcdsa3DesCbcSha = new CipherSuite("TLS_ECDH_ECDSA_WITH_3DES_EDE_CBC_SHA", 0xC003, KexEcdhEcdsa, 2, "3DES", 192, 1, 12, 0x0301);
            EcdhEcdsaAes128CbcSha = new CipherSuite("TLS_ECDH_ECDSA_WITH_AES_128_CBC_SHA", 0xC004, KexEcdhEcdsa, 2, "AES", 128, 1, 12, 0x0301);
            EcdhEcdsaAes256CbcSha = new CipherSuite("TLS_ECDH_ECDSA_WITH_AES_256_CBC_SHA", 0xC005, KexEcdhEcdsa, 2, "AES", 256, 1, 12, 0x0301);

            EcdheEcdsa3DesCbcSha = new CipherSuite("TLS_ECDHE_ECDSA_WITH_3DES_EDE_CBC_SHA", 0xC008, KexEcdheEcdsa, 2, "3DES", 192, 1, 12, 0x0301);   // weak, obsolete
            EcdheEcdsaAes128CbcSha = new CipherSuite("TLS_ECDHE_ECDSA_WITH_AES_128_CBC_SHA", 0xC009, KexEcdheEcdsa, 2, "AES", 128, 1, 12, 0x0301);
            EcdheEcdsaAes256CbcSha = new CipherSuite("TLS_ECDHE_ECDSA_WITH_AES_256_CBC_SHA", 0xC00A, KexEcdheEcdsa, 2, "AES", 256, 1, 12, 0x0301);

            EcdhRsa3DesCbcSha = new CipherSuite("TLS_ECDH_RSA_WITH_3DES_EDE_CBC_SHA", 0xC00D, KexEcdhRsa, 2, "3DES", 192, 1, 12, 0x0301);
            EcdhRsaAes128CbcSha = new CipherSuite("TLS_ECDH_RSA_WITH_AES_128_CBC_SHA", 0xC00E, KexEcdhRsa, 2, "AES", 128, 1, 12, 0x0301);
            EcdhRsaAes256CbcSha = new CipherSuite("TLS_ECDH_RSA_WITH_AES_256_CBC_SHA", 0xC00F, KexEcdhRsa, 2, "AES", 256, 1, 12, 0x0301);

            EcdheRsa3DesCbcSha = new CipherSuite("TLS_ECDHE_RSA_WITH_3DES_EDE_CBC_SHA", 0xC012, KexEcdheRsa, 2, "3DES", 192, 1, 12, 0x0301);      // weak, obsolete
            EcdheRsaAes128CbcSha = new CipherSuite("TLS_ECDHE_RSA_WITH_AES_128_CBC_SHA", 0xC013, KexEcdheRsa, 2, "AES", 128, 1, 12, 0x0301);
            EcdheRsaAes256CbcSha = new CipherSuite("TLS_ECDHE_RSA_WITH_AES_256_CBC_SHA", 0xC014, KexEcdheRsa, 2, "AES", 256, 1, 12, 0x0301);

            EcdhAnon3DesCbcSha = new CipherSuite("TLS_ECDH_ANON_WITH_3DES_EDE_CBC_SHA", 0xC017, KexEcdhAnon, 2, "3DES", 192, 1, 12, 0x0301);
            EcdhAnonAes128CbcSha = new CipherSuite("TLS_ECDH_ANON_WITH_AES_128_CBC_SHA", 0xC018, KexEcdhAnon, 2, "AES", 128, 1, 12, 0x0301);
            EcdhAnonAes256CbcSha = new CipherSuite("TLS_ECDH_ANON_WITH_AES_256_CBC_SHA", 0xC019, KexEcdhAnon, 2, "AES", 256, 1, 12, 0x0301);

            EcdheEcdsaAes128CbcSha256 = new CipherSuite("TLS_ECDHE_ECDSA_WITH_AES_128_CBC_SHA256", 0xC023, KexEcdheEcdsa, 3, "AES", 128, 1, 12, 0x0303);
            EcdheEcdsaAes256CbcSha384 = new CipherSuite("TLS_ECDHE_ECDSA_WITH_AES_256_CBC_SHA384", 0xC024, KexEcdheEcdsa, 4, "AES", 256, 2, 12, 0x0303);

            EcdhEcdsaAes128CbcSha256 = new CipherSuite("TLS_ECDH_ECDSA_WITH_AES_128_CBC_SHA256", 0xC025, KexEcdhEcdsa, 3, "AES", 128, 1, 12, 0x0303);
            EcdhEcdsaAes256CbcSha384 = new CipherSuite("TLS_ECDH_ECDSA_WITH_AES_256_CBC_SHA384", 0xC026, KexEcdhEcdsa, 4, "AES", 256, 2, 12, 0x0303);

            EcdheRsaAes128CbcSha256 = new CipherSuite("TLS_ECDHE_RSA_WITH_AES_128_CBC_SHA256", 0xC027, KexEcdheRsa, 3, "AES", 128, 1, 12, 0x0303);
            EcdheRsaAes256CbcSha384 = new CipherSuite("TLS_ECDHE_RSA_WITH_AES_256_CBC_SHA384", 0xC028, KexEcdheRsa, 4, "AES", 256, 2, 12, 0x0303);

            EcdhRsaAes128CbcSha256 = new CipherSuite("TLS_ECDH_RSA_WITH_AES_128_CBC_SHA256", 0xC029, KexEcdhRsa, 3, "AES", 128, 1, 12, 0x0303);
            EcdhRsaAes256CbcSha384 = new CipherSuite("TLS_ECDH_RSA_WITH_AES_256_CBC_SHA384", 0xC02A, KexEcdhRsa, 4, "AES", 256, 2, 12, 0x0303);

            EcdheEcdsaAes128GcmSha256 = new CipherSuite("TLS_ECDHE_ECDSA_WITH_AES_128_GCM_SHA256", 0xC02B, KexEcdheEcdsa, 3, "AES-GCM", 128, 1, 12, 0x0303);
            EcdheEcdsaAes256GcmSha384 = new CipherSuite("TLS_ECDHE_ECDSA_WITH_AES_256_GCM_SHA384", 0xC02C, KexEcdheEcdsa, 4, "AES-GCM", 256, 2, 12, 0x0303);

            EcdhEcdsaAes128GcmSha256 = new CipherSuite("TLS_ECDH_ECDSA_WITH_AES_128_GCM_SHA256", 0xC02D, KexEcdhEcdsa, 3, "AES-GCM", 128, 1, 12, 0x0303);
            EcdhEcdsaAes256GcmSha384 = new CipherSuite("TLS_ECDH_ECDSA_WITH_AES_256_GCM_SHA384", 0xC02E, KexEcdhEcdsa, 4, "AES-GCM", 256, 2, 12, 0x0303);

            EcdheRsaAes128GcmSha256 = new CipherSuite("TLS_ECDHE_RSA_WITH_AES_128_GCM_SHA256", 0xC02F, KexEcdheRsa, 3, "AES-GCM", 128, 1, 12, 0x0303);
            EcdheRsaAes256GcmSha384 = new CipherSuite("TLS_ECDHE_RSA_WITH_AES_256_GCM_SHA384", 0xC030, KexEcdheRsa, 4, "AES-GCM", 256, 2, 12, 0x0303);

            EcdhRsaAes128GcmSha256 = new CipherSuite("TLS_ECDH_RSA_WITH_AES_128_GCM_SHA256", 0xC031, KexEcdhRsa, 3, "AES-GCM", 128, 1, 12, 0x0303);
            EcdhRsaAes256GcmSha384 = new CipherSuite("TLS_ECDH_RSA_WITH_AES_256_GCM_SHA384", 0xC032, KexEcdhRsa, 4, "AES-GCM", 256, 2, 12, 0x0303);


            // Every suite that FindSuite, SelectSuite or a name lookup should see must appear in
            // array b. Its order does not matter, but a repeated id would keep only the later
            // entry.
            var b = new CipherSuite[] {
                Tls13Aes256GcmSha384,
                Tls13ChaCha20Poly1305Sha256,
                Tls13Aes128GcmSha256,
                EcdheEcdsaAes256GcmSha384,
                EcdheEcdsaAes128GcmSha256,
                EcdheRsaAes128GcmSha256,
                EcdheRsaAes256GcmSha384,
                EcdhEcdsaAes256GcmSha384,
                RsaAes256GcmSha384,
                RsaAes128GcmSha256,
                EcdhEcdsaAes128GcmSha256,
                DheDssAes256GcmSha384,
                DheRsaAes256GcmSha384,
                EcdhRsaAes256GcmSha384,
                EcdhRsaAes128GcmSha256,
                DheRsaAes128GcmSha256,
                DheDssAes128GcmSha256,
                DhRsaAes128GcmSha256,
                DhRsaAes256GcmSha384,
                DhDssAes128GcmSha256,
                DhDssAes256GcmSha384,
                EcdheEcdsaAes256CbcSha384,
                EcdheEcdsaAes128CbcSha256,
                EcdhEcdsaAes256CbcSha384,
                DheDssAes256CbcSha256,
                RsaAes256CbcSha256,
                EcdheRsaAes256CbcSha384,
                EcdhRsaAes256CbcSha384,
                DheRsaAes256CbcSha256,
                DheRsaAes128CbcSha256,
                EcdheRsaAes128CbcSha256,
                RsaAes128CbcSha256,
                EcdhEcdsaAes128CbcSha256,
                EcdhRsaAes128CbcSha256,
                DheDssAes128CbcSha256,
                RsaAes256CbcSha,
                EcdheEcdsaAes256CbcSha,
                EcdheRsaAes256CbcSha,
                EcdhEcdsaAes256CbcSha,
                DheRsaAes256CbcSha,
                EcdhRsaAes256CbcSha,
                DheDssAes256CbcSha,
                RsaAes128CbcSha,
                EcdheRsaAes128CbcSha,
                EcdheEcdsaAes128CbcSha,
                EcdhEcdsaAes128CbcSha,
                EcdhRsaAes128CbcSha,
                DheRsaAes128CbcSha,
                DheDssAes128CbcSha,
                EcdheEcdsa3DesCbcSha,
                EcdheRsa3DesCbcSha,
                EcdhEcdsa3DesCbcSha,
                EcdhRsa3DesCbcSha,
                DheRsa3DesCbcSha,
                DheDss3DesCbcSha,
                Rsa3DesCbcSha,
                RsaDesCbcSha,
                DheRsaDesCbcSha,
                DheDssDesCbcSha,
                RsaRc4128Md5,
                RsaRc4128Sha,
                DheDssExportDesCbcSha,
                DheRsaExportDesCbcSha,
                RsaExportDesCbcSha,
                DhAnonAes256GcmSha384,
                DhAnonAes128GcmSha256,
                DhAnonAes256CbcSha256,
                EcdhAnonAes256CbcSha,
                DhAnonAes256CbcSha,
                DhAnonAes128CbcSha256,
                EcdhAnonAes128CbcSha,
                DhAnonAes128CbcSha,
                EcdhAnon3DesCbcSha,
                DhAnon3DesCbcSha,
                DhAnonDesCbcSha,
                DhAnonExportDesCbcSha,
                DhAnonRc4128Md5,
            };

            // Proper ordering based on presumed cipher strengths and commonality.
            // Example from Firefox: 
            // e011 C014 C013 006b 0039 c00a c009 0038 0088 0087 c007 c011 c005 c04f 009d 003d 0035 c012 c008 0016 c00d c00c c002 c00e c004 009d 003d 0035 003c 002f 00ff 000a c011 c007 c00c c002 0005 0004 
            // where ffdhe3072 and/or s1024 were the dh parameters. The RSA might have been rejected. self-generated big-endian hex.
            var c = new CipherSuite[] {
                Tls13Aes256GcmSha384,
                Tls13ChaCha20Poly1305Sha256,
                Tls13Aes128GcmSha256,
                EcdheEcdsaAes256GcmSha384,
                EcdheEcdsaAes128GcmSha256,
                EcdheRsaAes128GcmSha256,
                EcdheRsaAes256GcmSha384,
                EcdhEcdsaAes256GcmSha384,
                RsaAes256GcmSha384,
                RsaAes128GcmSha256,
                EcdhEcdsaAes128GcmSha256,
                DheRsaAes256GcmSha384,
                EcdhRsaAes256GcmSha384,
                EcdhRsaAes128GcmSha256,
                DheRsaAes128GcmSha256,
                EcdheEcdsaAes256CbcSha384,
                EcdheEcdsaAes128CbcSha256,
                EcdhEcdsaAes256CbcSha384,
                RsaAes256CbcSha256,
                EcdheRsaAes256CbcSha384,
                EcdhRsaAes256CbcSha384,
                DheRsaAes256CbcSha256,
                DheRsaAes128CbcSha256,
                EcdheRsaAes128CbcSha256,
                RsaAes128CbcSha256,
                EcdhEcdsaAes128CbcSha256,
                EcdhRsaAes128CbcSha256,
                RsaAes256CbcSha,
                EcdheEcdsaAes256CbcSha,
                EcdheRsaAes256CbcSha,
                EcdhEcdsaAes256CbcSha,
                DheRsaAes256CbcSha,
                EcdhRsaAes256CbcSha,
                RsaAes128CbcSha,
                EcdheRsaAes128CbcSha,
                EcdheEcdsaAes128CbcSha,
                EcdhEcdsaAes128CbcSha,
                EcdhRsaAes128CbcSha,
                DheRsaAes128CbcSha,
                EcdheEcdsa3DesCbcSha,
                EcdheRsa3DesCbcSha,
                EcdhEcdsa3DesCbcSha,
                EcdhRsa3DesCbcSha,
                DheRsa3DesCbcSha,
                Rsa3DesCbcSha,
            };


            // The collections were created a few statements earlier, so clearing them has no
            // effect here. It does keep the filling below correct if this block is ever run on
            // existing collections.
            supportedSuites.Clear();
            suitesById.Clear();

            // Registers each suite under its own GetSuiteId() value. This lets SelectSuite and
            // FindSuite map ids received from a peer straight to a suite.
            for (int i = 0; i < b.Length; i++) {
                SystemUtilities.SetSynchronized(suitesById, b[i].GetSuiteId(), b[i]);
            }
            // Copies array c in order. That order becomes the default preference, which
            // GetSuiteIds with "*" returns as is.
            for (int i = 0; i < c.Length; i++) {
                supportedSuites.Add(c[i]);
            }
        }

        /// <summary>
        /// Uses 0x0300 as the version gate, the lowest value any suite here carries.
        /// </summary>
        public CipherSuite(string a, int b, int c, int d, string e, int o, int p, int @as)
            : this(a, b, c, d, e, o, p, @as, 0x0300) {
        }

        /// <summary>
        /// Arguments in order: name, suite id, key exchange code, mac id, cipher name, key size in
        /// bits, record IV size, flags and version gate. The bit count is stored as bytes, and the
        /// secrets, randoms and additional data all start null.
        /// </summary>
        public CipherSuite(string a, int b, int c, int d, string e, int o, int p, int @as, int by) {
            name = a;
            suiteId = b;
            keyExchange = c;
            macId = d;

            recordIvSize = p;
            flags = @as;
            cipherName = e;
            keyLength = o / 8;
            tlsVersion = by;
            // Every instance, including each clone, creates its own two providers. HMAC keys and
            // cipher state are never shared between instances.
            hmac = new CryptoProvider();


            cipher = new CryptoProvider();
        }

        public string GetCipherName() {
            return cipherName;
        }
        /// <summary>
        /// Maps macId through GetHmacName and lets CryptoProvider report that HMAC's output size.
        /// For macId 3 this is HMACSHA256.
        /// </summary>
        public int GetMacDigestSize() {
            return CryptoProvider.GetHmacSizeByName(GetHmacName(macId));
        }

        /// <summary>
        /// The block size comes from CryptoProvider for cipherName. GetIvLength divides this value
        /// by 8.
        /// </summary>
        public int GetBlockSize() {
            return CryptoProvider.GetSymmetricBlockSize(cipherName);
        }

        public int GetKeyLength() {
            return keyLength;
        }
        /// <summary>
        /// For export suites the result does not depend on keyLength: 8 for "DES" and 16 for any
        /// other cipher. Other suites return keyLength, so DheRsaExportDesCbcSha gives 8 while
        /// RsaAes256CbcSha gives 32.
        /// </summary>
        public int GetExportKeyLength() {
            if (IsExport()) {
                if (!cipherName.Equals("DES")) return 16;
                return 8;
            }
            return GetKeyLength();
        }

        /// <summary>
        /// The three TLS 1.3 suites use a fixed 12. Every other suite takes GetBlockSize()/8, so a
        /// reported block size of 128 would give 16.
        /// </summary>
        public int GetIvLength() {
            // TLS1.3
            if (suiteId == Tls13Aes128GcmSha256Id || suiteId == Tls13Aes256GcmSha384Id || suiteId == Tls13ChaCha20Sha256Id)
                return 12;
            return GetBlockSize() / 8;
        }

        public int GetKeyExchange() {
            return keyExchange;
        }

        /// <summary>
        /// Groups the key exchange codes into display names. KexDhRsa counts as "DH" even though it
        /// has RSA in its name, and KexNone (all TLS 1.3 suites) or any unknown code gives null, so
        /// callers must allow for null.
        /// </summary>
        public string GetKeyExchangeName() {
            switch (GetKeyExchange()) {
                // pre-authentication
                case KexRsa:
                case KexRsaExport:
                    return "RSA";

                case KexDh:
                case KexDhRsa:
                    return "DH";

                // key exchange
                case KexEcdhEcdsa:
                case KexEcdhRsa:
                    return "ECDH";

                // ephemeral dh
                case KexDheDss:
                case KexDheDssExport:
                case KexDheRsa:
                case KexDheRsaExport:
                    return "DH Ephemeral";

                case KexEcdheEcdsa:
                    return "ECDH Ephemeral ECDSA";

                case KexEcdheRsa:
                    return "ECDH Ephemeral RSA";
                // anonymous dh
                case KexDhAnon:
                case KexDhAnonExport:
                    return "DH Anonymous";

                case KexEcdhAnon:
                    return "ECDH Anonymous";

                default:
                    return null;
            }
        }

        /// <summary>
        /// Stores the caller's arrays without copying them. Later changes to those arrays are seen
        /// when the cipher is first initialized.
        /// </summary>
        public void SetRandoms(byte[] client, byte[] server) {
            clientRandom = client;
            serverRandom = server;
        }

        public byte[] GetClientRandom() {
            return clientRandom;
        }
        /// <summary>
        /// Keys the HMAC provider with the hash chosen by macId and keeps the secret for
        /// GetMacSecret. This must be called before ComputeHmac.
        /// </summary>
        public void SetMacSecret(byte[] secret) {
            hmac.InitializeHmac(GetHmacName(macId), secret);
            macSecret = secret;
        }

        // Use this for key expansion in TLSV1_3
        public void SetMasterSecret(byte[] secret) {
            masterSecret = secret;
        }
        public byte[] GetMasterSecret() {
            return masterSecret;
        }

        /// <summary>
        /// AEAD suites report a 16-byte tag and all others 0. Callers can therefore add this value
        /// to record lengths without checking the suite type.
        /// </summary>
        public int GetAeadTagLength() {
            if (!IsAead()) return 0;
            return 16;
        }

        public byte[] GetMacSecret() {
            return macSecret;
        }

        // RC4 ignores IVs
        public bool IsRc4() {
            return GetCipherName().Equals("RC4");
        }

        // AEADs use explicit nonce
        public bool IsAead() {
            // This test depends only on cipherName, so any suite with "AES-GCM" or
            // "CHACHA20-POLY1305" takes the AEAD paths in InitEncryption, Encrypt and Decrypt.
            return GetCipherName().Equals("AES-GCM") || GetCipherName().Equals("CHACHA20-POLY1305");
        }

        /// <summary>
        /// macId 1 selects the 48-byte MD5 array; every other mac id, including SHA256 and SHA384,
        /// gets the 40-byte SHA array.
        /// </summary>
        public byte[] GetPad1() {
            if (macId == 1) {
                return Pad1Md5;
            }
            return Pad1Sha;
        }

        public byte[] GetPad2() {
            if (macId == 1) {
                return Pad2Md5;
            }
            return Pad2Sha;
        }

        /// <summary>
        /// Maps macId to a plain hash name. Any id outside 1 to 5 gives null.
        /// </summary>
        public string GetMacName() {
            switch (macId) {
                case 1:
                    return "MD5";
                case 2:
                    return "SHA1";
                case 3:
                    return "SHA256";
                case 4:
                    return "SHA384";
                case 5:
                    return "SHA512";
                default:
                    return null;
            }
        }

        public int GetTlsVersion() {
            return tlsVersion;
        }
        public int GetMacId() {
            return macId;
        }

        /// <summary>
        /// This static mapping is shared by instance methods and the HKDF helpers. Ids 1 to 4 give
        /// the HMAC names, and any other id gives an empty string.
        /// </summary>
        public static string GetHmacName(int hashId) {
            switch (hashId) {
                case 1:
                    return "HMACMD5";
                case 2:
                    return "HMACSHA1";
                case 3:
                    return "HMACSHA256";
                case 4:
                    return "HMACSHA384";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Resets the provider, then feeds the whole message and finishes it. Each call therefore
        /// produces an independent HMAC under the key set by SetMacSecret, and no data carries over
        /// from earlier calls.
        /// </summary>
        public byte[] ComputeHmac(byte[] data) {
            hmac.FinalizeProvider();
            hmac.AppendHmacData(data, true);
            return hmac.FinishHmac();
        }

        // this thing applies a cipher
        // Set IV, keys, and behavior of decryption/encryption
        public void InitEncryption(byte[] a, byte[] b, byte[] c) {
            // Non-AEAD suites return here without touching the cipher. For CBC and RC4, the cipher
            // is initialized by the first Encrypt or Decrypt call instead.
            if (!IsAead()) return;
            // A non-empty third argument marks this instance as the encrypting side. It records
            // that argument as the additional data that Encrypt appends.
            if (c != null && c.Length > 0) {
                // Initialization happens only while the provider is still uninitialized. The
                // direction picked by the first InitEncryption, Encrypt or Decrypt call stays for
                // the life of the instance; later calls only change the IV.
                if (cipher.IsUninitialized()) {
                    cipher.InitializeSymmetric(cipherName, clientRandom, serverRandom, true, CipherMode.CBC, PaddingMode.None);
                }
                authData = c;
                cipher.SetIv(a, 16, b);
                return;
            }
            // A null or empty third argument means the decrypting side. Any authData stored
            // earlier is kept.
            if (cipher.IsUninitialized()) {
                cipher.InitializeSymmetric(cipherName, clientRandom, serverRandom, false, CipherMode.CBC, PaddingMode.None);
            }
            cipher.SetIv(a, 16, b);
        }

        // this thing applies a cipher -- 
        public byte[] Decrypt(byte[] data) {
            // Decrypt may be the first call on the instance, so it initializes the cipher here in
            // the decrypting direction.
            if (cipher.IsUninitialized()) {
                cipher.InitializeSymmetric(cipherName, clientRandom, serverRandom, false, CipherMode.CBC, PaddingMode.None);
            }
            // AEAD suites process the whole buffer in one final call. Other suites go through the
            // block call, with the cipher initialized with PaddingMode.None.
            if (IsAead()) {
                return cipher.EncryptFinal(data, 0, data.Length, true);
            }
            return cipher.EncryptBlocks(data, 0, data.Length, false);
        }

        /// <summary>
        /// Encrypt may be the first call on the instance, so it initializes the cipher here in the
        /// encrypting direction.
        /// </summary>
        public byte[] Encrypt(byte[] a) {
            if (cipher.IsUninitialized()) {
                cipher.InitializeSymmetric(cipherName, clientRandom, serverRandom, true, CipherMode.CBC, PaddingMode.None);
            }
            if (IsAead()) {
                // The payload comes first and the stored additional data follows it. For example,
                // a 100-byte payload with 13 bytes of authData makes a 113-byte buffer.
                byte[] b = new byte[a.Length + authData.Length];
                ArrayUtil.CopyElements(a, 0, b, 0, a.Length);
                ArrayUtil.CopyElements(authData, 0, b, a.Length, authData.Length);
                return cipher.DecryptFinal(b, 0, b.Length, true);
            }
            return cipher.DecryptBlocks(a, 0, a.Length, false);
        }

        public string GetName() {
            return name;
        }
        public int GetSuiteId() {
            return suiteId;
        }

        /// <summary>
        /// Plain, export and ECDH anonymous exchanges count as anonymous. SelectSuite accepts these
        /// suites without a certificate unless one is required.
        /// </summary>
        public bool IsAnonymous() {
            return keyExchange == KexDhAnon || keyExchange == KexDhAnonExport || keyExchange == KexEcdhAnon;
        }
        /// <summary>
        /// KexDhRsa and KexDheRsaExport count as RSA-authenticated here too. SelectSuite never
        /// offers KexDhRsa, because its key exchange name is "DH".
        /// </summary>
        public bool IsRsaAuth() {
            return (keyExchange == KexRsa
                  || keyExchange == KexRsaExport
                  || keyExchange == KexDhRsa
                  || keyExchange == KexDheRsa
                   || keyExchange == KexDheRsaExport ||
                   keyExchange == KexEcdheRsa);
        }

        /// <summary>
        /// Only KexDh and the DHE_DSS codes count. In SelectSuite this pairs with certificate key
        /// algorithm id 2, while KexDh suites are skipped earlier as "DH".
        /// </summary>
        public bool IsDiffieHellman() {
            return keyExchange == KexDh || keyExchange == KexDheDss || keyExchange == KexDheDssExport;  // includes DHE_DSS
        }

        /// <summary>
        /// Four codes count as export. GetSuiteIds drops export suites unless its third argument is
        /// true, and SelectSuite drops them unless allowWeak is true.
        /// </summary>
        public bool IsExport() {
            return keyExchange == KexRsaExport || keyExchange == KexDheRsaExport || keyExchange == KexDheDssExport || keyExchange == KexDhAnonExport;
        }

        public bool IsEcdhFamily() {
            return IsEcdheEphemeral() || IsEcdhStatic();
        }

        /// <summary>
        /// Static ECDH includes the anonymous ECDH code. SelectSuite requires a curve match for
        /// these static suites, while the ephemeral ones need only an EC group.
        /// </summary>
        public bool IsEcdhStatic() {
            return keyExchange == KexEcdhEcdsa || keyExchange == KexEcdhRsa || keyExchange == KexEcdhAnon;
        }

        public bool IsEcdheEphemeral() {
            return keyExchange == KexEcdheEcdsa || keyExchange == KexEcdheRsa;
        }

        /// <summary>
        /// Each pattern must equal the suite name exactly, by ordinal comparison, despite the
        /// method's name. A "*" token never matches anything, so SelectSuite handles "*"
        /// separately.
        /// </summary>
        public bool MatchesAnyPattern(string[] a) {
            for (int i = 0; i < a.Length; i++) {
                if (StringHelper.EqualsOrdinal(a[i], name)) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns recordIvSize only for 0x0303, any version SecurityParameters.IsTls13Version
        /// accepts, or 0xFEFD, after masking to 16 bits. For example, 0x0301 gives 0, while 0x0303
        /// on RsaAes256GcmSha384 gives 2.
        /// </summary>
        public int GetRecordIvSize(int version) {
            if (version == 0x0303
                        || SecurityParameters.IsTls13Version((short)(version & 0xFFFF))
                        || (version & 0xFFFF) == 0xFEFD
                ) {
                return recordIvSize;
            }
            return 0;
        }

        public int GetFlags() {
            return flags;
        }

        // ---------------------------------------------------------
        // this section looks up by prefkey

        public static int LookupSuiteId(string a, bool b)  {
            // When b is true, the name must also be in the allowed list. With the default list,
            // "TLS_RSA_WITH_AES_128_CBC_SHA" then gives -1; with b false it gives 0x2F. The
            // allowed check uses the name in upper case, while the search below uses it exactly as
            // given.
            if (b) {
                if (!GetAllowedSuiteNames().Contains(a.ToUpper(CultureInfo.InvariantCulture))) {
                    return(-1);
                }
            }
            CipherSuite c = FindSuiteByName(a);
            if (c != null) {
                return(c.suiteId);
            }
            return(-1);
        }

        /// <summary>
        /// Produces the ordered suite ids to offer. a is the preference string, b the highest
        /// version gate kept, c whether export suites stay, d a mode (0x3000 keeps only TLS 1.3),
        /// and e whether to keep only allowed names. For example, a =
        /// "TLS_AES_128_GCM_SHA256;TLS_RSA_WITH_AES_256_CBC_SHA" with b = 0x0303 gives [0x35]; with
        /// b = 0x0304 and d = 0x3000 it gives [0x1301].
        /// </summary>
        public static int[] GetSuiteIds(string a, int b, bool c, int d, bool e)  {
            ObjectList f = new ObjectList();
            for (int g = 0; g < supportedSuites.Count; g++) {
                f.Add(supportedSuites[g]);
            }

            // filter based on prefkey
            if (a.IndexOf("*", StringComparison.Ordinal) == -1) {
                // Without "*", the named list replaces the default one, in the order written.
                string[] h = StringHelper.SplitKeepEmpty(a, ";", true);

                // build the list and remove unsupported suites (but still in order)
                f = new ObjectList();
                for (int i = 0; i < h.Length; i++) {
                    // Names are resolved through suitesById, so suites outside supportedSuites can
                    // be named here, such as anonymous or DHE_DSS suites. Unknown names are
                    // dropped, and a repeated name is added twice.
                    CipherSuite j = FindSuiteByName(h[i]);
                    if (j != null) {
                        f.Add(j);
                    }
                }
            }

            // remove export suites
            if (!c) {
                // Rebuilds the list without export suites and keeps the order of the rest.
                ObjectList k = f;
                f = new ObjectList();
                for (int l = 0; l < k.Count; l++) {
                    CipherSuite m = (CipherSuite)k[l];
                    if (!m.IsExport()) {
                        f.Add(m);
                    }
                }
            }

            // remove newer suites
            for (int p = f.Count - 1; p >= 0; p--) {
                // Walks backwards so that RemoveAt does not shift entries not yet checked. A suite
                // is removed when its version gate is above b, or when d is 0x3000 and the suite
                // is older than 0x0304.
                CipherSuite q = (CipherSuite)f[p];
                // remove the newer guys right away
                if (q.tlsVersion > b)
                    f.RemoveAt(p);
                // in this mode only the TLS1.3 suites remain
                else if (d == 0x3000
                    && q.tlsVersion < 0x0304)
                    f.RemoveAt(p);
            }

            // filter remaining suites by names in prefs
            if (e) {
                // When e is true, names outside the allowed list are removed. With "*" this keeps
                // only the default or legacy subset of supportedSuites.
                for (int m = f.Count - 1; m >= 0; m--) {
                    CipherSuite r = (CipherSuite)f[m];
                    if(!GetAllowedSuiteNames().Contains(r.name)) {
                        f.RemoveAt(m);
                    }
                }
            }


            // convert the list to an int[]
            int[] s = new int[f.Count];
            // The ids come out in list order, so index 0 is the most preferred. An empty array
            // means nothing survived the filters.
            for (int k = 0; k < s.Length; k++)  {
                s[k] = ((CipherSuite)f[k]).suiteId;
            }

            return s;
        }

        /// <summary>
        /// Returns a new clone built from the registered suite, so secrets and cipher state set on
        /// it stay with that caller. An unknown id gives null.
        /// </summary>
        public static CipherSuite FindSuite(int a)  {
            CipherSuite b = (CipherSuite)SystemUtilities.GetSynchronized(suitesById, a);
            if (b != null) {
                return (b.Clone());
            }
            return null;
        }

        // Find and make a server suite, from specified list and/or cipher suites in preferences, matched to cipher and keyexchange. 
        public static CipherSuite SelectSuite(int[] a, Certificate2 b, ObjectList ecGroups, string prefs, bool requireCertificate, bool allowWeak, bool allowTls13, int maxVersion)  {
            // Picks a suite from a, the client's offered ids, using a certificate b, its EC groups
            // and preferences. With "*" in prefs, only suites in supportedSuites qualify, so
            // anonymous and export suites can be chosen only when named explicitly. Example: with
            // the client offering [0xC02F, 0x1301], an RSA certificate (algorithm id 1) and
            // allowTls13 true, both suites qualify, and 0x1301 is returned even though it was
            // offered second.
            bool anySuite = (prefs.IndexOf("*", StringComparison.Ordinal) >= 0);
            var patterns = StringHelper.SplitKeepEmpty(prefs, ";", true);

            // start collecting potential suites here
            ObjectList candidates = new ObjectList();

            // certificate algorithm
            int certCurve = -1;
            // For key algorithm ids 3 and 4, the certificate's curve is mapped to a group value
            // that can be compared with the entries of ecGroups. With no certificate, or any other
            // key, certCurve stays -1.
            if (b != null && b.GetKeyAlgorithmId() == 3) {
                certCurve = EccKeyState.MapNamedCurveToAlgorithm(((CurveNames)CertificateHelper.GetEcKeyObject(b)).Curve);
            } else if (b != null && b.GetKeyAlgorithmId() == 4) {
                certCurve = EccKeyState.MapNamedCurveToAlgorithm(((CurveNames)CertificateHelper.GetEdKeyObject(b)).Curve);
            }

            // is an EC key in certs
            bool hasEcGroup = false;
            // is EC key matched to certs
            bool curveMatched = false;
            // check if any of the certs supports EC cryptography
            for (int i = 0; (object)ecGroups != null && i < ecGroups.Count; i++) {
                // A null ecGroups skips this loop, which leaves both flags false, so no ECDH suite
                // can qualify.
                int group = (int)ecGroups[i];
                if (TlsConnection.IsEcdhGroup(group)) {
                    hasEcGroup = true;
                }

                if (group == certCurve) {
                    curveMatched = true;
                }
            }

            // Candidates are collected in the client's order, so that order decides among suites
            // that pass every filter.
            for (int k = 0; k < a.Length; k++) {
                CipherSuite suite = (CipherSuite)SystemUtilities.GetSynchronized(suitesById, a[k]);

                // should never happen
                if (suite == null) continue;

                // skip DH since we don't support that
                if (StringHelper.EqualsOrdinal(suite.GetKeyExchangeName(), "DH")) continue;

                // match weak & prefs
                if (!allowWeak && suite.IsExport()) continue;
                // Without "*", the suite's exact name must appear among the preference tokens.
                if (!anySuite && !suite.MatchesAnyPattern(patterns)) continue;
                // With "*", the suite must be one of supportedSuites, which shuts out anonymous,
                // export, RC4, DES and DHE_DSS suites.
                if (anySuite && !IsSupportedSuiteName(suite.GetName())) continue;

                // anonymous suites are accepted without a certificate match
                if (suite.IsAnonymous() && !requireCertificate)  {
                    // An anonymous suite is added before any certificate check, even when b is
                    // null.
                    candidates.Add(suite);
                    continue;
                }

                // match cert, requirement for single cert mode, and was the enabled suite prior to maxversion and ec
                if (b != null) {
                    // 1.3
                    if (allowTls13 && suite.tlsVersion == 0x0304) {
                        // When TLS 1.3 is allowed, any certificate qualifies a 1.3 suite, whatever
                        // its key algorithm.
                        candidates.Add(suite);
                    } else if (b.GetKeyAlgorithmId() == 1 && suite.IsRsaAuth()) {
                        candidates.Add(suite);
                    } else if (b.GetKeyAlgorithmId() == 2 && suite.IsDiffieHellman()) {
                        candidates.Add(suite);
                    } else if (((b.GetKeyAlgorithmId() == 3 || b.GetKeyAlgorithmId() == 4) && suite.IsEcdhFamily()) && hasEcGroup && (!suite.IsEcdhStatic() || curveMatched)) {
                        // An EC or Ed certificate qualifies ECDH suites only if the client sent an
                        // EC group. Static ECDH suites also need the certificate's own curve among
                        // those groups; ephemeral ones do not.
                        candidates.Add(suite);
                    }
                }
            }

            // pick best suite from potential set
            if (candidates.Count > 0)  {
                // 1.3
                if (allowTls13) {
                    // The first pass returns the first TLS 1.3 candidate, ahead of any earlier TLS
                    // 1.2 candidate. maxVersion is not checked in this pass.
                    for (int j = 0; j < candidates.Count; j++) {
                        CipherSuite dd = (CipherSuite)candidates[j];

                        if (dd.tlsVersion == 0x0304) {
                            return dd;
                        }
                    }
                }

                // Falls back to the first candidate whose version gate is within maxVersion. If
                // every candidate is newer, the method returns null.
                for (int i = 0; i < candidates.Count; i++) {
                    CipherSuite ed = (CipherSuite)candidates[i];
                    if (ed.tlsVersion <= maxVersion)
                        return ed;
                }
            }

            // nothing worked
            return null;
        }

        /// <summary>
        /// Formats the suite's own name, not the name-table entry, with its id in hex after it.
        /// </summary>
        public string ToString36()  {
            return this.name + " (0x" + StringHelper.ToPaddedHex(this.suiteId, 2) + ")";
        }

        /// <summary>
        /// Rebuilds the suite from its fixed parameters. The key length is multiplied back to bits
        /// for the constructor, which divides it again. Randoms, secrets, additional data and
        /// provider state are not carried over.
        /// </summary>
        public CipherSuite Clone()  {
            return new CipherSuite(this.name, this.suiteId, this.keyExchange, this.macId, this.cipherName, this.keyLength * 8, this.recordIvSize, this.flags, this.tlsVersion);
        }

        /// <summary>
        /// A linear scan over every registered suite with case-sensitive equality. It returns the
        /// shared instance itself, not a clone, or null when no name matches.
        /// </summary>
        private static CipherSuite FindSuiteByName(string a)  {
            IEnumerator b = SystemUtilities.GetDictionaryKeyEnumerator(suitesById);
            while (b.MoveNext()) {
                int c = (int)b.Current;
                CipherSuite d = (CipherSuite)SystemUtilities.GetSynchronized(suitesById, c);
                if (a.Equals(d.GetName())) {
                    return d;
                }
            }

            return null;
        }

        /// <summary>
        /// Checks membership in supportedSuites by exact ordinal name. SelectSuite uses it to limit
        /// "*" to the preference list.
        /// </summary>
        private static bool IsSupportedSuiteName(string a) {
            for (int i = 0; i < supportedSuites.Count; i++) {
                CipherSuite b = (CipherSuite)supportedSuites[i];
                if (StringHelper.EqualsOrdinal(a, b.GetName())) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A one-shot HMAC with a new key on each call, separate from any instance's hmac provider.
        /// </summary>
        public static byte[] HmacOf(int hashId, byte[] key, byte[] data) {
            return CryptoProvider.ComputeHmac(GetHmacName(hashId), key, data);
        }


        // HKDF-Expand (RFC 5869); HkdfExpandLabel uses it for the TLS 1.3 key schedule
        public static byte[] HkdfExpand(int a, byte[] b, byte[] c, int d) {
            // a is the hash id, b the pseudorandom key, c the info bytes and d the output length.
            // Each block is the HMAC of the previous block, then the info, then a one-byte counter
            // that starts at 1. Blocks are concatenated until d bytes are reached.
            try {
                CryptoProvider k = new CryptoProvider();
                k.InitializeHmac(GetHmacName(a), b);
                int p = d;
                // p becomes at least one hash length and only bounds the loop. A d of zero or less
                // becomes exactly one hash length, so d = 0 with SHA384 gives 48 bytes.
                if (k.GetHmacSize() > p) {
                    p = k.GetHmacSize();
                }
                if (d <= 0) d = p;
                ByteBuffer2 s = new ByteBuffer2();
                byte[] t = new byte[0];

                // Example with SHA256 and d = 48: block 1 gives 32 bytes, which is short of 48, so
                // block 2 follows and the total reaches 64. The loop then stops.
                for (int u = 1; u <= p; u++) {
                    ByteBuffer2 v = new ByteBuffer2(t);
                    v.AppendAll(c);
                    v.AppendByte((byte)(u & 0xff));
                    k.FinalizeProvider();
                    k.AppendHmacData(v.ToArray(), true);
                    byte[] w = k.FinishHmac();
                    s.AppendAll(w);
                    if (s.GetLength() >= d) break;
                    t = w;
                }
                // Cuts the concatenated blocks down to exactly d bytes; in the example above, the
                // first 48 of 64.
                return s.CopyRange(0, d);
            } catch (System.Exception ex) {
                // Any provider failure surfaces as EngineException, with the original exception
                // wrapped inside.
                throw new EngineException(ex);
            }
        }


        /// <summary>
        /// Layout: a two-byte output length, a one-byte length of prefix plus label, the prefix,
        /// the label, a one-byte context length, then the context. For example, length 16, a 6-byte
        /// prefix, label "key" and an empty context give 2+1+9+1 = 13 bytes. Each one-byte field
        /// leaves room for at most 255 bytes.
        /// </summary>
        public static byte[] BuildHkdfLabel(byte[] label, int length, byte[] context, byte[] prefix) {
            PacketBuffer bb = new PacketBuffer();
            bb.WriteUInt16(length);

            bb.WriteByte(prefix.Length + label.Length);
            bb.WriteBytes(prefix);
            bb.WriteBytes(label);

            bb.WriteByte(context.Length);
            bb.WriteBytes(context);
            return bb.ToArray();
        }

        /// <summary>
        /// Builds the label with the same length that is asked of HkdfExpand, so the encoded length
        /// always matches the output size.
        /// </summary>
        public static byte[] HkdfExpandLabel(int hashId, byte[] secret, byte[] label, byte[] context, int length, byte[] prefix) {
            byte[] hkdfLabel = BuildHkdfLabel(label, length, context, prefix);
            return HkdfExpand(hashId, secret, hkdfLabel, length);
        }

        /// <summary>
        /// The output length is the HMAC size for hashId, so macId 3 (HMACSHA256) derives 32-byte
        /// secrets and 4 derives 48-byte ones.
        /// </summary>
        public static byte[] DeriveSecret(int hashId, byte[] secret, byte[] label, byte[] context, byte[] prefix) {
            return HkdfExpandLabel(hashId, secret, label, context, CryptoProvider.GetHmacSizeByName(GetHmacName(hashId)), prefix);
        }

        /// <summary>
        /// Covers the ECDH and ECDHE ranges 0xC001–0xC019 and 0xC023–0xC032. It leaves out the gap
        /// 0xC01A–0xC022, which holds SRP names in the name table, along with everything from
        /// 0xC033 on. For example, 0xC02F is true, while 0xC01D and 0x1301 are false.
        /// </summary>
        public static bool IsEcdhSuiteId(int id) {
            return (
    (id >= 0xC001 && id <= 0xC019)
 || (id >= 0xC023 && id <= 0xC032)
            );
        }

        /// <summary>
        /// Returns true at the first ECDH id; an empty array gives false.
        /// </summary>
        public static bool ContainsEcdhSuite(int[] ids) {
            for (int i = 0; i < ids.Length; i++)
                if (IsEcdhSuiteId(ids[i])) return true;
            return false;
        }
    }
}

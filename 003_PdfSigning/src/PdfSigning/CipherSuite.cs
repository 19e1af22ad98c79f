/*
 * Describes TLS cipher suites and chooses among them. A static registry holds every CipherSuite
 * instance keyed by suite id, alongside a preference-ordered default list, an id-to-display-name
 * table and two lists of permitted suite names. GetSupportedIds turns a semicolon-separated cipher
 * string into an ordered list of ids. SelectSuite picks one suite from a peer's offered ids, using
 * the certificate's key kind and the offered curve groups. Instances from GetSuiteById are clones
 * with their own HMAC and cipher engines, keyed by the caller before ComputeMac, Encrypt or
 * Decrypt; static Prf, EncodeKdfInfo and DeriveKey expand a secret with counter-chained HMAC
 * blocks.
 */
using App.Core;
using System;
using System.Collections;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace PdfSigning
{
	/// <summary>
	/// Each instance is both a descriptor (name, id, key-exchange code, hash, cipher, key size,
	/// minimum version) and per-use keying state. Because of that, the shared registry instances
	/// and caller-owned clones are kept apart by GetSuiteById.
	/// </summary>
	internal class CipherSuite
	{
		/// <summary>
		/// Ids of the five 0x13xx suites. GetFixedIvSize tests the first three by their decimal
		/// values 4865–4867, and CreateSuiteNameTable gives all five a display name.
		/// </summary>
		internal const int Tls13Aes128GcmSha256Id = 0x1301;
		internal const int Tls13Aes256GcmSha384Id = 0x1302;
		internal const int Tls13ChaCha20Poly1305Sha256Id = 0x1303;
		internal const int Tls13Aes256GcmSha384AltId = 0x1304;
		internal const int Tls13Aes128GcmSha256AltId = 0x1305;
		/// <summary>
		/// Used both as named constants and as the id argument of the matching suite instances
		/// below, so changing one changes the registry key of that suite.
		/// </summary>
		internal const int RsaAes128CbcShaId = 47;
		internal const int RsaAes256CbcShaId = 53;

		/// <summary>
		/// Registry of every suite instance, keyed by id and filled only by the static constructor.
		/// GetSuiteById clones out of it, while SelectSuite and FindByName return or read the
		/// shared instances themselves.
		/// </summary>
		private static Hashtable suitesById = new Hashtable();

		/// <summary>
		/// Preference-ordered subset used as the starting list in GetSupportedIds, and as the
		/// allow-list for wildcard cipher strings in SelectSuite through IsDefaultSuite.
		/// </summary>
		private static ObjectList defaultSuites = new ObjectList();

		/// <summary>
		/// Id-to-display-text table ("NAME (0xhhhh)") read by GetSuiteName. Static field
		/// initializers run in declaration order, before the static constructor body, so this is
		/// filled before any suite is registered.
		/// </summary>
		private static Hashtable suiteNames = CreateSuiteNameTable();

		/// <summary>
		/// The 17-name permitted list returned by GetAllowedSuiteNames when
		/// CryptoEngine.IsSymmetricAllowedInFips() is false.
		/// </summary>
		private static ObjectList tls13SuiteNames = CreateTls13SuiteList();

		/// <summary>
		/// The 20-name permitted list returned when CryptoEngine.IsSymmetricAllowedInFips() is
		/// true.
		/// </summary>
		private static ObjectList tls12SuiteNames = CreateTls12SuiteList();

		private string name;
		private int id;
		/// <summary>
		/// One of the KeyExchange* codes below; every key-exchange predicate tests its numeric
		/// value.
		/// </summary>
		private int keyExchange;
		/// <summary>
		/// One of the Hash* codes; chooses the HMAC algorithm, the pad length and GetHashName's
		/// result.
		/// </summary>
		private int hashId;
		/// <summary>
		/// Returned by GetTlsVersionFor for the versions it accepts; 2 for the SHA384 suites and 1
		/// for the others.
		/// </summary>
		private int prfHash;
		private int protocolMask;
		private string cipherName;
		/// <summary>
		/// Key length in bytes, from the constructor's bit count divided by 8.
		/// </summary>
		private int keySize;
		/// <summary>
		/// HMAC engine keyed by SetMacKey and reset on every ComputeMac call.
		/// </summary>
		private CryptoEngine macEngine;
		/// <summary>
		/// The same array the HMAC engine was keyed with, returned by GetMacKey.
		/// </summary>
		private byte[] macKey;
		/// <summary>
		/// Symmetric engine initialized lazily by the first of SetEncryptionKey, Encrypt or
		/// Decrypt, from clientKey and serverKey.
		/// </summary>
		private CryptoEngine cipherEngine;
		private byte[] clientKey;
		private byte[] serverKey;
		/// <summary>
		/// Bytes kept by SetEncryptionKey and appended after the payload in the AEAD branch of
		/// Encrypt; stays null until such a call.
		/// </summary>
		private byte[] additionalData;
		/// <summary>
		/// Only stored and returned by the accessors; nothing else in this class reads it.
		/// </summary>
		private byte[] sessionIv;
		/// <summary>
		/// Lower bound compared against the requested version in GetSupportedIds and SelectSuite;
		/// 768 unless the nine-argument constructor is given another value.
		/// </summary>
		private int minProtocolVersion;
		/// <summary>
		/// 48-byte pad returned by GetInnerPad when hashId is 1 (MD5). Every other hash gets the
		/// 40-byte InnerPadShort. The public static array itself is returned, so any write to it is
		/// seen by every suite.
		/// </summary>
		public static byte[] InnerPad = new byte[]
		{
			54, 54, 54, 54, 54, 54, 54, 54, 54, 54, 54, 54, 54, 54, 54, 54,
			54, 54, 54, 54, 54, 54, 54, 54, 54, 54, 54, 54, 54, 54, 54, 54,
			54, 54, 54, 54, 54, 54, 54, 54, 54, 54, 54, 54, 54, 54, 54, 54
		};
		/// <summary>
		/// 40-byte inner pad used for every hashId except 1.
		/// </summary>
		public static byte[] InnerPadShort = new byte[]
		{
			54, 54, 54, 54, 54, 54, 54, 54, 54, 54, 54, 54, 54, 54, 54, 54,
			54, 54, 54, 54, 54, 54, 54, 54, 54, 54, 54, 54, 54, 54, 54, 54,
			54, 54, 54, 54, 54, 54, 54, 54
		};
		/// <summary>
		/// 48-byte outer pad returned by GetOuterPad when hashId is 1.
		/// </summary>
		public static byte[] OuterPad = new byte[]
		{
			92, 92, 92, 92, 92, 92, 92, 92, 92, 92, 92, 92, 92, 92, 92, 92,
			92, 92, 92, 92, 92, 92, 92, 92, 92, 92, 92, 92, 92, 92, 92, 92,
			92, 92, 92, 92, 92, 92, 92, 92, 92, 92, 92, 92, 92, 92, 92, 92
		};
		/// <summary>
		/// 40-byte outer pad used for every hashId except 1.
		/// </summary>
		public static byte[] OuterPadShort = new byte[]
		{
			92, 92, 92, 92, 92, 92, 92, 92, 92, 92, 92, 92, 92, 92, 92, 92,
			92, 92, 92, 92, 92, 92, 92, 92, 92, 92, 92, 92, 92, 92, 92, 92,
			92, 92, 92, 92, 92, 92, 92, 92
		};
		public const int KeyExchangeNone = 0;
		public const int KeyExchangeRsa = 1;
		public const int KeyExchangeRsaExport = 2;
		public const int KeyExchangeDhDss = 3;
		public const int KeyExchangeDhRsa = 4;
		public const int KeyExchangeDheDss = 5;
		public const int KeyExchangeDheDssExport = 6;
		public const int KeyExchangeDheRsa = 7;
		public const int KeyExchangeDheRsaExport = 8;
		public const int KeyExchangeDhAnonymous = 9;
		public const int KeyExchangeDhAnonymousExport = 10;
		public const int KeyExchangeEcdheEcdsa = 11;
		public const int KeyExchangeEcdheRsa = 12;
		public const int KeyExchangeEcdhEcdsa = 13;
		public const int KeyExchangeEcdhRsa = 14;
		public const int KeyExchangeEcdhAnonymous = 15;
		/// <summary>
		/// Hash codes stored in hashId. GetHashName names 1–5, while GetHmacAlgorithmName only maps
		/// 1–4.
		/// </summary>
		public const int HashNone = 0;
		public const int HashMd5 = 1;
		public const int HashSha1 = 2;
		public const int HashSha256 = 3;
		public const int HashSha384 = 4;
		public const int HashSha512 = 5;
		/// <summary>
		/// Same value as the literal 12 that GetFixedIvSize returns for the first three 0x13xx
		/// suites.
		/// </summary>
		public const int GcmNonceSize = 12;
		public const int ExportFlag = 1;
		public const int RestrictedFlag = 2;
		public const int Des40Flag = 4;
		public const int Key128Flag = 8;
		public const int AesBlockSize = 16;

		/// <summary>
		/// Constructor arguments, in order: name, id, key-exchange code, hashId, cipher name, key
		/// size in bits, prfHash, protocolMask and, optionally, minimum version. The three suites
		/// built with 0x304 use key exchange 0, so GetKeyExchangeName returns null for them.
		/// SelectSuite can admit them only through its tls13_ok branch.
		/// </summary>
		internal static CipherSuite Tls13Aes128GcmSha256Suite = new CipherSuite("TLS_AES_128_GCM_SHA256", Tls13Aes128GcmSha256Id, 0, 3, "AES-GCM", 128, 1, 0, 0x304);

		internal static CipherSuite Tls13Aes256GcmSha384Suite = new CipherSuite("TLS_AES_256_GCM_SHA384", Tls13Aes256GcmSha384Id, 0, 4, "AES-GCM", 256, 2, 0, 0x304);

		internal static CipherSuite Tls13ChaCha20Poly1305Suite = new CipherSuite("TLS_CHACHA20_POLY1305_SHA256", Tls13ChaCha20Poly1305Sha256Id, 0, 3, "CHACHA20-POLY1305", 256, 1, 0, 0x304);

		/// <summary>
		/// Suites given 0x303 get minProtocolVersion 771. GetSupportedIds removes them when the
		/// requested version is lower, and also whenever app_data_type is 12288, because 771 is
		/// below 772.
		/// </summary>
		internal static CipherSuite DheRsaAes256CbcSha256Suite = new CipherSuite("TLS_DHE_RSA_WITH_AES_256_CBC_SHA256", 107, 7, 3, "AES", 256, 1, 12, 0x303);

		internal static CipherSuite DheDssAes256CbcSha256Suite = new CipherSuite("TLS_DHE_DSS_WITH_AES_256_CBC_SHA256", 106, 5, 3, "AES", 256, 1, 12, 0x303);

		/// <summary>
		/// With eight arguments the chained constructor supplies minimum version 768, so these
		/// suites pass the version check in GetSupportedIds for every version of at least 768.
		/// </summary>
		internal static CipherSuite DheRsaAes256CbcShaSuite = new CipherSuite("TLS_DHE_RSA_WITH_AES_256_CBC_SHA", 57, 7, 2, "AES", 256, 1, 12);

		internal static CipherSuite DheDssAes256CbcShaSuite = new CipherSuite("TLS_DHE_DSS_WITH_AES_256_CBC_SHA", 56, 5, 2, "AES", 256, 1, 12);

		internal static CipherSuite DheRsaAes128CbcSha256Suite = new CipherSuite("TLS_DHE_RSA_WITH_AES_128_CBC_SHA256", 103, 7, 3, "AES", 128, 1, 12, 0x303);

		internal static CipherSuite DheDssAes128CbcSha256Suite = new CipherSuite("TLS_DHE_DSS_WITH_AES_128_CBC_SHA256", 64, 5, 3, "AES", 128, 1, 12, 0x303);

		internal static CipherSuite DheRsaAes128CbcShaSuite = new CipherSuite("TLS_DHE_RSA_WITH_AES_128_CBC_SHA", 51, 7, 2, "AES", 128, 1, 12);

		internal static CipherSuite DheDssAes128CbcShaSuite = new CipherSuite("TLS_DHE_DSS_WITH_AES_128_CBC_SHA", 50, 5, 2, "AES", 128, 1, 12);

		internal static CipherSuite DheRsa3DesSuite = new CipherSuite("TLS_DHE_RSA_WITH_3DES_EDE_CBC_SHA", 22, 7, 2, "3DES", 192, 1, 12);

		internal static CipherSuite DheDss3DesSuite = new CipherSuite("TLS_DHE_DSS_WITH_3DES_EDE_CBC_SHA", 19, 5, 2, "3DES", 192, 1, 12);

		internal static CipherSuite DheRsaDesSuite = new CipherSuite("TLS_DHE_RSA_WITH_DES_CBC_SHA", 21, 7, 2, "DES", 64, 1, 12);

		internal static CipherSuite DheDssDesSuite = new CipherSuite("TLS_DHE_DSS_WITH_DES_CBC_SHA", 18, 5, 2, "DES", 64, 1, 12);

		/// <summary>
		/// The 40-bit key gives keySize 5. Key-exchange codes 6 and 8 make IsExport true, so
		/// GetSupportedIds drops these suites when fips_compliance is false, and SelectSuite skips
		/// them when export_ok is false.
		/// </summary>
		internal static CipherSuite DheDssExportDes40Suite = new CipherSuite("TLS_DHE_DSS_EXPORT_WITH_DES40_CBC_SHA", 17, 6, 2, "DES", 40, 1, 12);

		internal static CipherSuite DheRsaExportDes40Suite = new CipherSuite("TLS_DHE_RSA_EXPORT_WITH_DES40_CBC_SHA", 20, 8, 2, "DES", 40, 1, 12);

		internal static CipherSuite RsaAes256CbcSha256Suite = new CipherSuite("TLS_RSA_WITH_AES_256_CBC_SHA256", 61, 1, 3, "AES", 256, 1, 12, 0x303);

		internal static CipherSuite DhAnonAes256CbcSha256Suite = new CipherSuite("TLS_DH_ANON_WITH_AES_256_CBC_SHA256", 109, 9, 3, "AES", 256, 1, 12, 0x303);

		internal static CipherSuite RsaAes256CbcShaSuite = new CipherSuite("TLS_RSA_WITH_AES_256_CBC_SHA", RsaAes256CbcShaId, 1, 2, "AES", 256, 1, 12);

		internal static CipherSuite DhAnonAes256CbcShaSuite = new CipherSuite("TLS_DH_ANON_WITH_AES_256_CBC_SHA", 58, 9, 2, "AES", 256, 1, 12);

		internal static CipherSuite RsaAes128CbcSha256Suite = new CipherSuite("TLS_RSA_WITH_AES_128_CBC_SHA256", 60, 1, 3, "AES", 128, 1, 12, 0x303);

		internal static CipherSuite DhAnonAes128CbcSha256Suite = new CipherSuite("TLS_DH_ANON_WITH_AES_128_CBC_SHA256", 108, 9, 3, "AES", 128, 1, 12, 0x303);

		internal static CipherSuite RsaAes128CbcShaSuite = new CipherSuite("TLS_RSA_WITH_AES_128_CBC_SHA", RsaAes128CbcShaId, 1, 2, "AES", 128, 1, 12);

		internal static CipherSuite DhAnonAes128CbcShaSuite = new CipherSuite("TLS_DH_ANON_WITH_AES_128_CBC_SHA", 52, 9, 2, "AES", 128, 1, 12);

		internal static CipherSuite Rsa3DesSuite = new CipherSuite("TLS_RSA_WITH_3DES_EDE_CBC_SHA", 10, 1, 2, "3DES", 192, 1, 12);

		internal static CipherSuite DhAnon3DesSuite = new CipherSuite("TLS_DH_ANON_WITH_3DES_EDE_CBC_SHA", 27, 9, 2, "3DES", 192, 1, 12);

		internal static CipherSuite RsaDesSuite = new CipherSuite("TLS_RSA_WITH_DES_CBC_SHA", 9, 1, 2, "DES", 64, 1, 12);

		internal static CipherSuite DhAnonDesSuite = new CipherSuite("TLS_DH_ANON_WITH_DES_CBC_SHA", 26, 9, 2, "DES", 64, 1, 12);

		/// <summary>
		/// Key-exchange code 2 counts as export in IsExport and as an RSA signature in
		/// HasRsaSignature.
		/// </summary>
		internal static CipherSuite RsaExportDes40Suite = new CipherSuite("TLS_RSA_EXPORT_WITH_DES40_CBC_SHA", 8, 2, 2, "DES", 40, 1, 12);

		/// <summary>
		/// Code 10 makes this suite both anonymous (IsAnonymousKeyExchange) and export (IsExport).
		/// Unlike most names here, its name is mixed case, which matters for the exact-case lookups
		/// in FindByName.
		/// </summary>
		internal static CipherSuite DhAnonExportDes40Suite = new CipherSuite("TLS_DH_anon_EXPORT_WITH_DES40_CBC_SHA", 25, KeyExchangeDhAnonymousExport, 2, "DES", 40, 1, 12);

		/// <summary>
		/// RC4 suites are the only ones for which IsStreamCipher is true. The MD5 ones (hashId 1)
		/// take the 48-byte pads.
		/// </summary>
		internal static CipherSuite RsaRc4128Md5Suite = new CipherSuite("TLS_RSA_WITH_RC4_128_MD5", 4, 1, 1, "RC4", 128, 1, 12);

		internal static CipherSuite RsaRc4128ShaSuite = new CipherSuite("TLS_RSA_WITH_RC4_128_SHA", 5, 1, 2, "RC4", 128, 1, 12);

		internal static CipherSuite DhAnonRc4128Md5Suite = new CipherSuite("TLS_DH_anon_WITH_RC4_128_MD5", 24, 9, 1, "RC4", 128, 1, 12);

		/// <summary>
		/// In the GCM suites, SHA256 variants carry hashId 3 with prfHash 1, and SHA384 variants
		/// hashId 4 with prfHash 2. All of them make IsAead true.
		/// </summary>
		internal static CipherSuite RsaAes128GcmSha256Suite = new CipherSuite("TLS_RSA_WITH_AES_128_GCM_SHA256", 156, 1, 3, "AES-GCM", 128, 1, 12, 0x303);

		internal static CipherSuite RsaAes256GcmSha384Suite = new CipherSuite("TLS_RSA_WITH_AES_256_GCM_SHA384", 157, 1, 4, "AES-GCM", 256, 2, 12, 0x303);

		internal static CipherSuite DheRsaAes128GcmSha256Suite = new CipherSuite("TLS_DHE_RSA_WITH_AES_128_GCM_SHA256", 158, 7, 3, "AES-GCM", 128, 1, 12, 0x303);

		internal static CipherSuite DheRsaAes256GcmSha384Suite = new CipherSuite("TLS_DHE_RSA_WITH_AES_256_GCM_SHA384", 159, 7, 4, "AES-GCM", 256, 2, 12, 0x303);

		internal static CipherSuite DhRsaAes128GcmSha256Suite = new CipherSuite("TLS_DH_RSA_WITH_AES_128_GCM_SHA256", 160, 4, 3, "AES-GCM", 128, 1, 12, 0x303);

		internal static CipherSuite DhRsaAes256GcmSha384Suite = new CipherSuite("TLS_DH_RSA_WITH_AES_256_GCM_SHA384", 161, 4, 4, "AES-GCM", 256, 2, 12, 0x303);

		internal static CipherSuite DheDssAes128GcmSha256Suite = new CipherSuite("TLS_DHE_DSS_WITH_AES_128_GCM_SHA256", 162, 5, 3, "AES-GCM", 128, 1, 12, 0x303);

		internal static CipherSuite DheDssAes256GcmSha384Suite = new CipherSuite("TLS_DHE_DSS_WITH_AES_256_GCM_SHA384", 163, 5, 4, "AES-GCM", 256, 2, 12, 0x303);

		internal static CipherSuite DhDssAes128GcmSha256Suite = new CipherSuite("TLS_DH_DSS_WITH_AES_128_GCM_SHA256", 164, 3, 3, "AES-GCM", 128, 1, 12, 0x303);

		internal static CipherSuite DhDssAes256GcmSha384Suite = new CipherSuite("TLS_DH_DSS_WITH_AES_256_GCM_SHA384", 165, 3, 4, "AES-GCM", 256, 2, 12, 0x303);

		internal static CipherSuite DhAnonAes128GcmSha256Suite = new CipherSuite("TLS_DH_anon_WITH_AES_128_GCM_SHA256", 166, 9, 3, "AES-GCM", 128, 1, 12, 0x303);

		internal static CipherSuite DhAnonAes256GcmSha384Suite = new CipherSuite("TLS_DH_anon_WITH_AES_256_GCM_SHA384", 167, 9, 4, "AES-GCM", 256, 2, 12, 0x303);

		/// <summary>
		/// These SHA1 ECDH and ECDHE suites start at minimum version 0x301 (769). Their ids lie
		/// within 49153–49177, the first range IsEcdhCipherId accepts.
		/// </summary>
		internal static CipherSuite EcdhEcdsa3DesSuite = new CipherSuite("TLS_ECDH_ECDSA_WITH_3DES_EDE_CBC_SHA", 49155, KeyExchangeEcdhEcdsa, 2, "3DES", 192, 1, 12, 0x301);

		internal static CipherSuite EcdhEcdsaAes128CbcShaSuite = new CipherSuite("TLS_ECDH_ECDSA_WITH_AES_128_CBC_SHA", 49156, KeyExchangeEcdhEcdsa, 2, "AES", 128, 1, 12, 0x301);

		internal static CipherSuite EcdhEcdsaAes256CbcShaSuite = new CipherSuite("TLS_ECDH_ECDSA_WITH_AES_256_CBC_SHA", 49157, KeyExchangeEcdhEcdsa, 2, "AES", 256, 1, 12, 0x301);

		internal static CipherSuite EcdheEcdsa3DesSuite = new CipherSuite("TLS_ECDHE_ECDSA_WITH_3DES_EDE_CBC_SHA", 49160, KeyExchangeEcdheEcdsa, 2, "3DES", 192, 1, 12, 0x301);

		internal static CipherSuite EcdheEcdsaAes128CbcShaSuite = new CipherSuite("TLS_ECDHE_ECDSA_WITH_AES_128_CBC_SHA", 49161, KeyExchangeEcdheEcdsa, 2, "AES", 128, 1, 12, 0x301);

		internal static CipherSuite EcdheEcdsaAes256CbcShaSuite = new CipherSuite("TLS_ECDHE_ECDSA_WITH_AES_256_CBC_SHA", 49162, KeyExchangeEcdheEcdsa, 2, "AES", 256, 1, 12, 0x301);

		internal static CipherSuite EcdhRsa3DesSuite = new CipherSuite("TLS_ECDH_RSA_WITH_3DES_EDE_CBC_SHA", 49165, KeyExchangeEcdhRsa, 2, "3DES", 192, 1, 12, 0x301);

		internal static CipherSuite EcdhRsaAes128CbcShaSuite = new CipherSuite("TLS_ECDH_RSA_WITH_AES_128_CBC_SHA", 49166, KeyExchangeEcdhRsa, 2, "AES", 128, 1, 12, 0x301);

		internal static CipherSuite EcdhRsaAes256CbcShaSuite = new CipherSuite("TLS_ECDH_RSA_WITH_AES_256_CBC_SHA", 49167, KeyExchangeEcdhRsa, 2, "AES", 256, 1, 12, 0x301);

		internal static CipherSuite EcdheRsa3DesSuite = new CipherSuite("TLS_ECDHE_RSA_WITH_3DES_EDE_CBC_SHA", 49170, 12, 2, "3DES", 192, 1, 12, 0x301);

		internal static CipherSuite EcdheRsaAes128CbcShaSuite = new CipherSuite("TLS_ECDHE_RSA_WITH_AES_128_CBC_SHA", 49171, 12, 2, "AES", 128, 1, 12, 0x301);

		internal static CipherSuite EcdheRsaAes256CbcShaSuite = new CipherSuite("TLS_ECDHE_RSA_WITH_AES_256_CBC_SHA", 49172, 12, 2, "AES", 256, 1, 12, 0x301);

		internal static CipherSuite EcdhAnon3DesSuite = new CipherSuite("TLS_ECDH_ANON_WITH_3DES_EDE_CBC_SHA", 49175, KeyExchangeEcdhAnonymous, 2, "3DES", 192, 1, 12, 0x301);

		internal static CipherSuite EcdhAnonAes128CbcShaSuite = new CipherSuite("TLS_ECDH_ANON_WITH_AES_128_CBC_SHA", 49176, KeyExchangeEcdhAnonymous, 2, "AES", 128, 1, 12, 0x301);

		internal static CipherSuite EcdhAnonAes256CbcShaSuite = new CipherSuite("TLS_ECDH_ANON_WITH_AES_256_CBC_SHA", 49177, KeyExchangeEcdhAnonymous, 2, "AES", 256, 1, 12, 0x301);

		/// <summary>
		/// The SHA256/SHA384 ECDH and ECDHE suites from here down have ids 49187–49202, the second
		/// range IsEcdhCipherId accepts.
		/// </summary>
		internal static CipherSuite EcdheEcdsaAes128CbcSha256Suite = new CipherSuite("TLS_ECDHE_ECDSA_WITH_AES_128_CBC_SHA256", 49187, KeyExchangeEcdheEcdsa, 3, "AES", 128, 1, 12, 0x303);

		internal static CipherSuite EcdheEcdsaAes256CbcSha384Suite = new CipherSuite("TLS_ECDHE_ECDSA_WITH_AES_256_CBC_SHA384", 49188, KeyExchangeEcdheEcdsa, 4, "AES", 256, 2, 12, 0x303);

		internal static CipherSuite EcdhEcdsaAes128CbcSha256Suite = new CipherSuite("TLS_ECDH_ECDSA_WITH_AES_128_CBC_SHA256", 49189, KeyExchangeEcdhEcdsa, 3, "AES", 128, 1, 12, 0x303);

		internal static CipherSuite EcdhEcdsaAes256CbcSha384Suite = new CipherSuite("TLS_ECDH_ECDSA_WITH_AES_256_CBC_SHA384", 49190, KeyExchangeEcdhEcdsa, 4, "AES", 256, 2, 12, 0x303);

		internal static CipherSuite EcdheRsaAes128CbcSha256Suite = new CipherSuite("TLS_ECDHE_RSA_WITH_AES_128_CBC_SHA256", 49191, 12, 3, "AES", 128, 1, 12, 0x303);

		internal static CipherSuite EcdheRsaAes256CbcSha384Suite = new CipherSuite("TLS_ECDHE_RSA_WITH_AES_256_CBC_SHA384", 49192, 12, 4, "AES", 256, 2, 12, 0x303);

		internal static CipherSuite EcdhRsaAes128CbcSha256Suite = new CipherSuite("TLS_ECDH_RSA_WITH_AES_128_CBC_SHA256", 49193, KeyExchangeEcdhRsa, 3, "AES", 128, 1, 12, 0x303);

		internal static CipherSuite EcdhRsaAes256CbcSha384Suite = new CipherSuite("TLS_ECDH_RSA_WITH_AES_256_CBC_SHA384", 49194, KeyExchangeEcdhRsa, 4, "AES", 256, 2, 12, 0x303);

		internal static CipherSuite EcdheEcdsaAes128GcmSha256Suite = new CipherSuite("TLS_ECDHE_ECDSA_WITH_AES_128_GCM_SHA256", 49195, KeyExchangeEcdheEcdsa, 3, "AES-GCM", 128, 1, 12, 0x303);

		internal static CipherSuite EcdheEcdsaAes256GcmSha384Suite = new CipherSuite("TLS_ECDHE_ECDSA_WITH_AES_256_GCM_SHA384", 49196, KeyExchangeEcdheEcdsa, 4, "AES-GCM", 256, 2, 12, 0x303);

		internal static CipherSuite EcdhEcdsaAes128GcmSha256Suite = new CipherSuite("TLS_ECDH_ECDSA_WITH_AES_128_GCM_SHA256", 49197, KeyExchangeEcdhEcdsa, 3, "AES-GCM", 128, 1, 12, 0x303);

		internal static CipherSuite EcdhEcdsaAes256GcmSha384Suite = new CipherSuite("TLS_ECDH_ECDSA_WITH_AES_256_GCM_SHA384", 49198, KeyExchangeEcdhEcdsa, 4, "AES-GCM", 256, 2, 12, 0x303);

		internal static CipherSuite EcdheRsaAes128GcmSha256Suite = new CipherSuite("TLS_ECDHE_RSA_WITH_AES_128_GCM_SHA256", 49199, 12, 3, "AES-GCM", 128, 1, 12, 0x303);

		internal static CipherSuite EcdheRsaAes256GcmSha384Suite = new CipherSuite("TLS_ECDHE_RSA_WITH_AES_256_GCM_SHA384", 49200, 12, 4, "AES-GCM", 256, 2, 12, 0x303);

		internal static CipherSuite EcdhRsaAes128GcmSha256Suite = new CipherSuite("TLS_ECDH_RSA_WITH_AES_128_GCM_SHA256", 49201, KeyExchangeEcdhRsa, 3, "AES-GCM", 128, 1, 12, 0x303);

		internal static CipherSuite EcdhRsaAes256GcmSha384Suite = new CipherSuite("TLS_ECDH_RSA_WITH_AES_256_GCM_SHA384", 49202, KeyExchangeEcdhRsa, 4, "AES-GCM", 256, 2, 12, 0x303);

		/// <summary>
		/// Picks one of the two permitted-name lists; the 20-name list differs from the 17-name one
		/// only by three extra 3DES suites. The shared static list is returned, so adding to or
		/// removing from the result changes it for every later caller.
		/// </summary>
		private static ObjectList GetAllowedSuiteNames()
		{
			if (CryptoEngine.IsSymmetricAllowedInFips())
			{
				return tls12SuiteNames;
			}
			return tls13SuiteNames;
		}

		/// <summary>
		/// Gives display text for any id, registered or not, for use in messages.
		/// </summary>
		internal static string GetSuiteName(int suiteId)
		{
			// A missing id and an entry with empty text both fall back to "Unknown (id)". E.g. 47
			// gives "TLS_RSA_WITH_AES_128_CBC_SHA (0x002f)", while 200 gives "Unknown (200)",
			// since the table jumps from 197 to 49153.
			string text = (string)CoreUtilities.SyncGet(suiteNames, suiteId);
			if (StringUtil.IsNullOrEmptyText(text))
			{
				text = "Unknown (" + suiteId + ")";
			}
			return text;
		}

		/// <summary>
		/// Entries must equal registered suite names exactly. The GetSupportedIds filter compares
		/// suite.name against this list, and GetIdByName compares an upper-cased name against it.
		/// </summary>
		internal static ObjectList CreateTls13SuiteList()
		{
			return new ObjectList
			{
				"TLS_ECDHE_ECDSA_WITH_AES_128_CBC_SHA",
				"TLS_ECDHE_ECDSA_WITH_AES_128_CBC_SHA256",
				"TLS_ECDHE_ECDSA_WITH_AES_128_GCM_SHA256",
				"TLS_ECDHE_ECDSA_WITH_AES_256_CBC_SHA",
				"TLS_ECDHE_ECDSA_WITH_AES_256_CBC_SHA384",
				"TLS_ECDHE_ECDSA_WITH_AES_256_GCM_SHA384",
				"TLS_ECDHE_RSA_WITH_AES_128_CBC_SHA",
				"TLS_ECDHE_RSA_WITH_AES_128_CBC_SHA256",
				"TLS_ECDHE_RSA_WITH_AES_128_GCM_SHA256",
				"TLS_ECDHE_RSA_WITH_AES_256_CBC_SHA",
				"TLS_RSA_WITH_AES_128_CBC_SHA256",
				"TLS_RSA_WITH_AES_128_GCM_SHA256",
				"TLS_RSA_WITH_AES_256_CBC_SHA",
				"TLS_RSA_WITH_AES_256_CBC_SHA256",
				"TLS_RSA_WITH_AES_256_GCM_SHA384",
				"TLS_AES_128_GCM_SHA256",
				"TLS_AES_256_GCM_SHA384"
			};
		}

		/// <summary>
		/// Same names as the other list plus ECDHE_ECDSA, ECDHE_RSA and RSA 3DES.
		/// </summary>
		internal static ObjectList CreateTls12SuiteList()
		{
			return new ObjectList
			{
				"TLS_ECDHE_ECDSA_WITH_3DES_EDE_CBC_SHA",
				"TLS_ECDHE_ECDSA_WITH_AES_128_CBC_SHA",
				"TLS_ECDHE_ECDSA_WITH_AES_128_CBC_SHA256",
				"TLS_ECDHE_ECDSA_WITH_AES_128_GCM_SHA256",
				"TLS_ECDHE_ECDSA_WITH_AES_256_CBC_SHA",
				"TLS_ECDHE_ECDSA_WITH_AES_256_CBC_SHA384",
				"TLS_ECDHE_ECDSA_WITH_AES_256_GCM_SHA384",
				"TLS_ECDHE_RSA_WITH_3DES_EDE_CBC_SHA",
				"TLS_ECDHE_RSA_WITH_AES_128_CBC_SHA",
				"TLS_ECDHE_RSA_WITH_AES_128_CBC_SHA256",
				"TLS_ECDHE_RSA_WITH_AES_128_GCM_SHA256",
				"TLS_ECDHE_RSA_WITH_AES_256_CBC_SHA",
				"TLS_RSA_WITH_3DES_EDE_CBC_SHA",
				"TLS_RSA_WITH_AES_128_CBC_SHA256",
				"TLS_RSA_WITH_AES_128_GCM_SHA256",
				"TLS_RSA_WITH_AES_256_CBC_SHA",
				"TLS_RSA_WITH_AES_256_CBC_SHA256",
				"TLS_RSA_WITH_AES_256_GCM_SHA384",
				"TLS_AES_128_GCM_SHA256",
				"TLS_AES_256_GCM_SHA384"
			};
		}

		/// <summary>
		/// Display names only: adding an entry here creates no suite. Keys include ids with no
		/// CipherSuite instance, such as Camellia, ARIA, PSK and the SSL2 values above 0xFFFF. So
		/// GetSuiteName can label an id for which GetSuiteById returns null.
		/// </summary>
		internal static Hashtable CreateSuiteNameTable()
		{
			Hashtable hashtable = new Hashtable();
			CoreUtilities.SyncSet(hashtable, 1, "TLS_RSA_WITH_NULL_MD5 (0x0001)");
			CoreUtilities.SyncSet(hashtable, 2, "TLS_RSA_WITH_NULL_SHA (0x0002)");
			CoreUtilities.SyncSet(hashtable, 3, "TLS_RSA_EXPORT_WITH_RC4_40_MD5 (0x0003)");
			CoreUtilities.SyncSet(hashtable, 4, "TLS_RSA_WITH_RC4_128_MD5 (0x0004)");
			CoreUtilities.SyncSet(hashtable, 5, "TLS_RSA_WITH_RC4_128_SHA (0x0005)");
			CoreUtilities.SyncSet(hashtable, 6, "TLS_RSA_EXPORT_WITH_RC2_CBC_40_MD5 (0x0006)");
			CoreUtilities.SyncSet(hashtable, 7, "TLS_RSA_WITH_IDEA_CBC_SHA (0x0007)");
			CoreUtilities.SyncSet(hashtable, 8, "TLS_RSA_EXPORT_WITH_DES40_CBC_SHA (0x0008)");
			CoreUtilities.SyncSet(hashtable, 9, "TLS_RSA_WITH_DES_CBC_SHA (0x0009)");
			CoreUtilities.SyncSet(hashtable, 10, "TLS_RSA_WITH_3DES_EDE_CBC_SHA (0x000a)");
			CoreUtilities.SyncSet(hashtable, 11, "TLS_DH_DSS_EXPORT_WITH_DES40_CBC_SHA (0x000b)");
			CoreUtilities.SyncSet(hashtable, 12, "TLS_DH_DSS_WITH_DES_CBC_SHA (0x000c)");
			CoreUtilities.SyncSet(hashtable, 13, "TLS_DH_DSS_WITH_3DES_EDE_CBC_SHA (0x000d)");
			CoreUtilities.SyncSet(hashtable, 14, "TLS_DH_RSA_EXPORT_WITH_DES40_CBC_SHA (0x000e)");
			CoreUtilities.SyncSet(hashtable, 15, "TLS_DH_RSA_WITH_DES_CBC_SHA (0x000f)");
			CoreUtilities.SyncSet(hashtable, 16, "TLS_DH_RSA_WITH_3DES_EDE_CBC_SHA (0x0010)");
			CoreUtilities.SyncSet(hashtable, 17, "TLS_DHE_DSS_EXPORT_WITH_DES40_CBC_SHA (0x0011)");
			CoreUtilities.SyncSet(hashtable, 18, "TLS_DHE_DSS_WITH_DES_CBC_SHA (0x0012)");
			CoreUtilities.SyncSet(hashtable, 19, "TLS_DHE_DSS_WITH_3DES_EDE_CBC_SHA (0x0013)");
			CoreUtilities.SyncSet(hashtable, 20, "TLS_DHE_RSA_EXPORT_WITH_DES40_CBC_SHA (0x0014)");
			CoreUtilities.SyncSet(hashtable, 21, "TLS_DHE_RSA_WITH_DES_CBC_SHA (0x0015)");
			CoreUtilities.SyncSet(hashtable, 22, "TLS_DHE_RSA_WITH_3DES_EDE_CBC_SHA (0x0016)");
			CoreUtilities.SyncSet(hashtable, 23, "TLS_DH_anon_EXPORT_WITH_RC4_40_MD5 (0x0017)");
			CoreUtilities.SyncSet(hashtable, 24, "TLS_DH_anon_WITH_RC4_128_MD5 (0x0018)");
			CoreUtilities.SyncSet(hashtable, 25, "TLS_DH_anon_EXPORT_WITH_DES40_CBC_SHA (0x0019)");
			CoreUtilities.SyncSet(hashtable, 26, "TLS_DH_anon_WITH_DES_CBC_SHA (0x001a)");
			CoreUtilities.SyncSet(hashtable, 27, "TLS_DH_anon_WITH_3DES_EDE_CBC_SHA (0x001b)");
			CoreUtilities.SyncSet(hashtable, 28, "SSL_FORTEZZA_KEA_WITH_NULL_SHA (0x001c)");
			CoreUtilities.SyncSet(hashtable, 29, "SSL_FORTEZZA_KEA_WITH_FORTEZZA_CBC_SHA (0x001d)");
			CoreUtilities.SyncSet(hashtable, 30, "TLS_KRB5_WITH_DES_CBC_SHA (0x001e)");
			CoreUtilities.SyncSet(hashtable, 31, "TLS_KRB5_WITH_3DES_EDE_CBC_SHA (0x001f)");
			CoreUtilities.SyncSet(hashtable, 32, "TLS_KRB5_WITH_RC4_128_SHA (0x0020)");
			CoreUtilities.SyncSet(hashtable, 33, "TLS_KRB5_WITH_IDEA_CBC_SHA (0x0021)");
			CoreUtilities.SyncSet(hashtable, 34, "TLS_KRB5_WITH_DES_CBC_MD5 (0x0022)");
			CoreUtilities.SyncSet(hashtable, 35, "TLS_KRB5_WITH_3DES_EDE_CBC_MD5 (0x0023)");
			CoreUtilities.SyncSet(hashtable, 36, "TLS_KRB5_WITH_RC4_128_MD5 (0x0024)");
			CoreUtilities.SyncSet(hashtable, 37, "TLS_KRB5_WITH_IDEA_CBC_MD5 (0x0025)");
			CoreUtilities.SyncSet(hashtable, 38, "TLS_KRB5_EXPORT_WITH_DES_CBC_40_SHA (0x0026)");
			CoreUtilities.SyncSet(hashtable, 39, "TLS_KRB5_EXPORT_WITH_RC2_CBC_40_SHA (0x0027)");
			CoreUtilities.SyncSet(hashtable, 40, "TLS_KRB5_EXPORT_WITH_RC4_40_SHA (0x0028)");
			CoreUtilities.SyncSet(hashtable, 41, "TLS_KRB5_EXPORT_WITH_DES_CBC_40_MD5 (0x0029)");
			CoreUtilities.SyncSet(hashtable, 42, "TLS_KRB5_EXPORT_WITH_RC2_CBC_40_MD5 (0x002a)");
			CoreUtilities.SyncSet(hashtable, 43, "TLS_KRB5_EXPORT_WITH_RC4_40_MD5 (0x002b)");
			CoreUtilities.SyncSet(hashtable, 44, "TLS_PSK_WITH_NULL_SHA (0x002c)");
			CoreUtilities.SyncSet(hashtable, 45, "TLS_DHE_PSK_WITH_NULL_SHA (0x002d)");
			CoreUtilities.SyncSet(hashtable, 46, "TLS_RSA_PSK_WITH_NULL_SHA (0x002e)");
			CoreUtilities.SyncSet(hashtable, 47, "TLS_RSA_WITH_AES_128_CBC_SHA (0x002f)");
			CoreUtilities.SyncSet(hashtable, 48, "TLS_DH_DSS_WITH_AES_128_CBC_SHA (0x0030)");
			CoreUtilities.SyncSet(hashtable, 49, "TLS_DH_RSA_WITH_AES_128_CBC_SHA (0x0031)");
			CoreUtilities.SyncSet(hashtable, 50, "TLS_DHE_DSS_WITH_AES_128_CBC_SHA (0x0032)");
			CoreUtilities.SyncSet(hashtable, 51, "TLS_DHE_RSA_WITH_AES_128_CBC_SHA (0x0033)");
			CoreUtilities.SyncSet(hashtable, 52, "TLS_DH_anon_WITH_AES_128_CBC_SHA (0x0034)");
			CoreUtilities.SyncSet(hashtable, 53, "TLS_RSA_WITH_AES_256_CBC_SHA (0x0035)");
			CoreUtilities.SyncSet(hashtable, 54, "TLS_DH_DSS_WITH_AES_256_CBC_SHA (0x0036)");
			CoreUtilities.SyncSet(hashtable, 55, "TLS_DH_RSA_WITH_AES_256_CBC_SHA (0x0037)");
			CoreUtilities.SyncSet(hashtable, 56, "TLS_DHE_DSS_WITH_AES_256_CBC_SHA (0x0038)");
			CoreUtilities.SyncSet(hashtable, 57, "TLS_DHE_RSA_WITH_AES_256_CBC_SHA (0x0039)");
			CoreUtilities.SyncSet(hashtable, 58, "TLS_DH_anon_WITH_AES_256_CBC_SHA (0x003a)");
			CoreUtilities.SyncSet(hashtable, 59, "TLS_RSA_WITH_NULL_SHA256 (0x003b)");
			CoreUtilities.SyncSet(hashtable, 60, "TLS_RSA_WITH_AES_128_CBC_SHA256 (0x003c)");
			CoreUtilities.SyncSet(hashtable, 61, "TLS_RSA_WITH_AES_256_CBC_SHA256 (0x003d)");
			CoreUtilities.SyncSet(hashtable, 62, "TLS_DH_DSS_WITH_AES_128_CBC_SHA256 (0x003e)");
			CoreUtilities.SyncSet(hashtable, 63, "TLS_DH_RSA_WITH_AES_128_CBC_SHA256 (0x003f)");
			CoreUtilities.SyncSet(hashtable, 64, "TLS_DHE_DSS_WITH_AES_128_CBC_SHA256 (0x0040)");
			CoreUtilities.SyncSet(hashtable, 65, "TLS_RSA_WITH_CAMELLIA_128_CBC_SHA (0x0041)");
			CoreUtilities.SyncSet(hashtable, 66, "TLS_DH_DSS_WITH_CAMELLIA_128_CBC_SHA (0x0042)");
			CoreUtilities.SyncSet(hashtable, 67, "TLS_DH_RSA_WITH_CAMELLIA_128_CBC_SHA (0x0043)");
			CoreUtilities.SyncSet(hashtable, 68, "TLS_DHE_DSS_WITH_CAMELLIA_128_CBC_SHA (0x0044)");
			CoreUtilities.SyncSet(hashtable, 69, "TLS_DHE_RSA_WITH_CAMELLIA_128_CBC_SHA (0x0045)");
			CoreUtilities.SyncSet(hashtable, 70, "TLS_DH_anon_WITH_CAMELLIA_128_CBC_SHA (0x0046)");
			CoreUtilities.SyncSet(hashtable, 96, "TLS_RSA_EXPORT1024_WITH_RC4_56_MD5 (0x0060)");
			CoreUtilities.SyncSet(hashtable, 97, "TLS_RSA_EXPORT1024_WITH_RC2_CBC_56_MD5 (0x0061)");
			CoreUtilities.SyncSet(hashtable, 98, "TLS_RSA_EXPORT1024_WITH_DES_CBC_SHA (0x0062)");
			CoreUtilities.SyncSet(hashtable, 99, "TLS_DHE_DSS_EXPORT1024_WITH_DES_CBC_SHA (0x0063)");
			CoreUtilities.SyncSet(hashtable, 100, "TLS_RSA_EXPORT1024_WITH_RC4_56_SHA (0x0064)");
			CoreUtilities.SyncSet(hashtable, 101, "TLS_DHE_DSS_EXPORT1024_WITH_RC4_56_SHA (0x0065)");
			CoreUtilities.SyncSet(hashtable, 102, "TLS_DHE_DSS_WITH_RC4_128_SHA (0x0066)");
			CoreUtilities.SyncSet(hashtable, 103, "TLS_DHE_RSA_WITH_AES_128_CBC_SHA256 (0x0067)");
			CoreUtilities.SyncSet(hashtable, 104, "TLS_DH_DSS_WITH_AES_256_CBC_SHA256 (0x0068)");
			CoreUtilities.SyncSet(hashtable, 105, "TLS_DH_RSA_WITH_AES_256_CBC_SHA256 (0x0069)");
			CoreUtilities.SyncSet(hashtable, 106, "TLS_DHE_DSS_WITH_AES_256_CBC_SHA256 (0x006a)");
			CoreUtilities.SyncSet(hashtable, 107, "TLS_DHE_RSA_WITH_AES_256_CBC_SHA256 (0x006b)");
			CoreUtilities.SyncSet(hashtable, 108, "TLS_DH_anon_WITH_AES_128_CBC_SHA256 (0x006c)");
			CoreUtilities.SyncSet(hashtable, 109, "TLS_DH_anon_WITH_AES_256_CBC_SHA256 (0x006d)");
			CoreUtilities.SyncSet(hashtable, 128, "TLS_GOSTR341094_WITH_28147_CNT_IMIT (0x0080)");
			CoreUtilities.SyncSet(hashtable, 129, "TLS_GOSTR341001_WITH_28147_CNT_IMIT (0x0081)");
			CoreUtilities.SyncSet(hashtable, 130, "TLS_GOSTR341094_WITH_NULL_GOSTR3411 (0x0082)");
			CoreUtilities.SyncSet(hashtable, 131, "TLS_GOSTR341001_WITH_NULL_GOSTR3411 (0x0083)");
			CoreUtilities.SyncSet(hashtable, 132, "TLS_RSA_WITH_CAMELLIA_256_CBC_SHA (0x0084)");
			CoreUtilities.SyncSet(hashtable, 133, "TLS_DH_DSS_WITH_CAMELLIA_256_CBC_SHA (0x0085)");
			CoreUtilities.SyncSet(hashtable, 134, "TLS_DH_RSA_WITH_CAMELLIA_256_CBC_SHA (0x0086)");
			CoreUtilities.SyncSet(hashtable, 135, "TLS_DHE_DSS_WITH_CAMELLIA_256_CBC_SHA (0x0087)");
			CoreUtilities.SyncSet(hashtable, 136, "TLS_DHE_RSA_WITH_CAMELLIA_256_CBC_SHA (0x0088)");
			CoreUtilities.SyncSet(hashtable, 137, "TLS_DH_anon_WITH_CAMELLIA_256_CBC_SHA (0x0089)");
			CoreUtilities.SyncSet(hashtable, 138, "TLS_PSK_WITH_RC4_128_SHA (0x008a)");
			CoreUtilities.SyncSet(hashtable, 139, "TLS_PSK_WITH_3DES_EDE_CBC_SHA (0x008b)");
			CoreUtilities.SyncSet(hashtable, 140, "TLS_PSK_WITH_AES_128_CBC_SHA (0x008c)");
			CoreUtilities.SyncSet(hashtable, 141, "TLS_PSK_WITH_AES_256_CBC_SHA (0x008d)");
			CoreUtilities.SyncSet(hashtable, 142, "TLS_DHE_PSK_WITH_RC4_128_SHA (0x008e)");
			CoreUtilities.SyncSet(hashtable, 143, "TLS_DHE_PSK_WITH_3DES_EDE_CBC_SHA (0x008f)");
			CoreUtilities.SyncSet(hashtable, 144, "TLS_DHE_PSK_WITH_AES_128_CBC_SHA (0x0090)");
			CoreUtilities.SyncSet(hashtable, 145, "TLS_DHE_PSK_WITH_AES_256_CBC_SHA (0x0091)");
			CoreUtilities.SyncSet(hashtable, 146, "TLS_RSA_PSK_WITH_RC4_128_SHA (0x0092)");
			CoreUtilities.SyncSet(hashtable, 147, "TLS_RSA_PSK_WITH_3DES_EDE_CBC_SHA (0x0093)");
			CoreUtilities.SyncSet(hashtable, 148, "TLS_RSA_PSK_WITH_AES_128_CBC_SHA (0x0094)");
			CoreUtilities.SyncSet(hashtable, 149, "TLS_RSA_PSK_WITH_AES_256_CBC_SHA (0x0095)");
			CoreUtilities.SyncSet(hashtable, 150, "TLS_RSA_WITH_SEED_CBC_SHA (0x0096)");
			CoreUtilities.SyncSet(hashtable, 151, "TLS_DH_DSS_WITH_SEED_CBC_SHA (0x0097)");
			CoreUtilities.SyncSet(hashtable, 152, "TLS_DH_RSA_WITH_SEED_CBC_SHA (0x0098)");
			CoreUtilities.SyncSet(hashtable, 153, "TLS_DHE_DSS_WITH_SEED_CBC_SHA (0x0099)");
			CoreUtilities.SyncSet(hashtable, 154, "TLS_DHE_RSA_WITH_SEED_CBC_SHA (0x009a)");
			CoreUtilities.SyncSet(hashtable, 155, "TLS_DH_anon_WITH_SEED_CBC_SHA (0x009b)");
			CoreUtilities.SyncSet(hashtable, 156, "TLS_RSA_WITH_AES_128_GCM_SHA256 (0x009c)");
			CoreUtilities.SyncSet(hashtable, 157, "TLS_RSA_WITH_AES_256_GCM_SHA384 (0x009d)");
			CoreUtilities.SyncSet(hashtable, 158, "TLS_DHE_RSA_WITH_AES_128_GCM_SHA256 (0x009e)");
			CoreUtilities.SyncSet(hashtable, 159, "TLS_DHE_RSA_WITH_AES_256_GCM_SHA384 (0x009f)");
			CoreUtilities.SyncSet(hashtable, 160, "TLS_DH_RSA_WITH_AES_128_GCM_SHA256 (0x00a0)");
			CoreUtilities.SyncSet(hashtable, 161, "TLS_DH_RSA_WITH_AES_256_GCM_SHA384 (0x00a1)");
			CoreUtilities.SyncSet(hashtable, 162, "TLS_DHE_DSS_WITH_AES_128_GCM_SHA256 (0x00a2)");
			CoreUtilities.SyncSet(hashtable, 163, "TLS_DHE_DSS_WITH_AES_256_GCM_SHA384 (0x00a3)");
			CoreUtilities.SyncSet(hashtable, 164, "TLS_DH_DSS_WITH_AES_128_GCM_SHA256 (0x00a4)");
			CoreUtilities.SyncSet(hashtable, 165, "TLS_DH_DSS_WITH_AES_256_GCM_SHA384 (0x00a5)");
			CoreUtilities.SyncSet(hashtable, 166, "TLS_DH_anon_WITH_AES_128_GCM_SHA256 (0x00a6)");
			CoreUtilities.SyncSet(hashtable, 167, "TLS_DH_anon_WITH_AES_256_GCM_SHA384 (0x00a7)");
			CoreUtilities.SyncSet(hashtable, 168, "TLS_PSK_WITH_AES_128_GCM_SHA256 (0x00a8)");
			CoreUtilities.SyncSet(hashtable, 169, "TLS_PSK_WITH_AES_256_GCM_SHA384 (0x00a9)");
			CoreUtilities.SyncSet(hashtable, 170, "TLS_DHE_PSK_WITH_AES_128_GCM_SHA256 (0x00aa)");
			CoreUtilities.SyncSet(hashtable, 171, "TLS_DHE_PSK_WITH_AES_256_GCM_SHA384 (0x00ab)");
			CoreUtilities.SyncSet(hashtable, 172, "TLS_RSA_PSK_WITH_AES_128_GCM_SHA256 (0x00ac)");
			CoreUtilities.SyncSet(hashtable, 173, "TLS_RSA_PSK_WITH_AES_256_GCM_SHA384 (0x00ad)");
			CoreUtilities.SyncSet(hashtable, 174, "TLS_PSK_WITH_AES_128_CBC_SHA256 (0x00ae)");
			CoreUtilities.SyncSet(hashtable, 175, "TLS_PSK_WITH_AES_256_CBC_SHA384 (0x00af)");
			CoreUtilities.SyncSet(hashtable, 176, "TLS_PSK_WITH_NULL_SHA256 (0x00b0)");
			CoreUtilities.SyncSet(hashtable, 177, "TLS_PSK_WITH_NULL_SHA384 (0x00b1)");
			CoreUtilities.SyncSet(hashtable, 178, "TLS_DHE_PSK_WITH_AES_128_CBC_SHA256 (0x00b2)");
			CoreUtilities.SyncSet(hashtable, 179, "TLS_DHE_PSK_WITH_AES_256_CBC_SHA384 (0x00b3)");
			CoreUtilities.SyncSet(hashtable, 180, "TLS_DHE_PSK_WITH_NULL_SHA256 (0x00b4)");
			CoreUtilities.SyncSet(hashtable, 181, "TLS_DHE_PSK_WITH_NULL_SHA384 (0x00b5)");
			CoreUtilities.SyncSet(hashtable, 182, "TLS_RSA_PSK_WITH_AES_128_CBC_SHA256 (0x00b6)");
			CoreUtilities.SyncSet(hashtable, 183, "TLS_RSA_PSK_WITH_AES_256_CBC_SHA384 (0x00b7)");
			CoreUtilities.SyncSet(hashtable, 184, "TLS_RSA_PSK_WITH_NULL_SHA256 (0x00b8)");
			CoreUtilities.SyncSet(hashtable, 185, "TLS_RSA_PSK_WITH_NULL_SHA384 (0x00b9)");
			CoreUtilities.SyncSet(hashtable, 186, "TLS_RSA_WITH_CAMELLIA_128_CBC_SHA256 (0x00ba)");
			CoreUtilities.SyncSet(hashtable, 187, "TLS_DH_DSS_WITH_CAMELLIA_128_CBC_SHA256 (0x00bb)");
			CoreUtilities.SyncSet(hashtable, 188, "TLS_DH_RSA_WITH_CAMELLIA_128_CBC_SHA256 (0x00bc)");
			CoreUtilities.SyncSet(hashtable, 189, "TLS_DHE_DSS_WITH_CAMELLIA_128_CBC_SHA256 (0x00bd)");
			CoreUtilities.SyncSet(hashtable, 190, "TLS_DHE_RSA_WITH_CAMELLIA_128_CBC_SHA256 (0x00be)");
			CoreUtilities.SyncSet(hashtable, 191, "TLS_DH_anon_WITH_CAMELLIA_128_CBC_SHA256 (0x00bf)");
			CoreUtilities.SyncSet(hashtable, 192, "TLS_RSA_WITH_CAMELLIA_256_CBC_SHA256 (0x00c0)");
			CoreUtilities.SyncSet(hashtable, 193, "TLS_DH_DSS_WITH_CAMELLIA_256_CBC_SHA256 (0x00c1)");
			CoreUtilities.SyncSet(hashtable, 194, "TLS_DH_RSA_WITH_CAMELLIA_256_CBC_SHA256 (0x00c2)");
			CoreUtilities.SyncSet(hashtable, 195, "TLS_DHE_DSS_WITH_CAMELLIA_256_CBC_SHA256 (0x00c3)");
			CoreUtilities.SyncSet(hashtable, 196, "TLS_DHE_RSA_WITH_CAMELLIA_256_CBC_SHA256 (0x00c4)");
			CoreUtilities.SyncSet(hashtable, 197, "TLS_DH_anon_WITH_CAMELLIA_256_CBC_SHA256 (0x00c5)");
			CoreUtilities.SyncSet(hashtable, 49153, "TLS_ECDH_ECDSA_WITH_NULL_SHA (0xc001)");
			CoreUtilities.SyncSet(hashtable, 49154, "TLS_ECDH_ECDSA_WITH_RC4_128_SHA (0xc002)");
			CoreUtilities.SyncSet(hashtable, 49155, "TLS_ECDH_ECDSA_WITH_3DES_EDE_CBC_SHA (0xc003)");
			CoreUtilities.SyncSet(hashtable, 49156, "TLS_ECDH_ECDSA_WITH_AES_128_CBC_SHA (0xc004)");
			CoreUtilities.SyncSet(hashtable, 49157, "TLS_ECDH_ECDSA_WITH_AES_256_CBC_SHA (0xc005)");
			CoreUtilities.SyncSet(hashtable, 49158, "TLS_ECDHE_ECDSA_WITH_NULL_SHA (0xc006)");
			CoreUtilities.SyncSet(hashtable, 49159, "TLS_ECDHE_ECDSA_WITH_RC4_128_SHA (0xc007)");
			CoreUtilities.SyncSet(hashtable, 49160, "TLS_ECDHE_ECDSA_WITH_3DES_EDE_CBC_SHA (0xc008)");
			CoreUtilities.SyncSet(hashtable, 49161, "TLS_ECDHE_ECDSA_WITH_AES_128_CBC_SHA (0xc009)");
			CoreUtilities.SyncSet(hashtable, 49162, "TLS_ECDHE_ECDSA_WITH_AES_256_CBC_SHA (0xc00a)");
			CoreUtilities.SyncSet(hashtable, 49163, "TLS_ECDH_RSA_WITH_NULL_SHA (0xc00b)");
			CoreUtilities.SyncSet(hashtable, 49164, "TLS_ECDH_RSA_WITH_RC4_128_SHA (0xc00c)");
			CoreUtilities.SyncSet(hashtable, 49165, "TLS_ECDH_RSA_WITH_3DES_EDE_CBC_SHA (0xc00d)");
			CoreUtilities.SyncSet(hashtable, 49166, "TLS_ECDH_RSA_WITH_AES_128_CBC_SHA (0xc00e)");
			CoreUtilities.SyncSet(hashtable, 49167, "TLS_ECDH_RSA_WITH_AES_256_CBC_SHA (0xc00f)");
			CoreUtilities.SyncSet(hashtable, 49168, "TLS_ECDHE_RSA_WITH_NULL_SHA (0xc010)");
			CoreUtilities.SyncSet(hashtable, 49169, "TLS_ECDHE_RSA_WITH_RC4_128_SHA (0xc011)");
			CoreUtilities.SyncSet(hashtable, 49170, "TLS_ECDHE_RSA_WITH_3DES_EDE_CBC_SHA (0xc012)");
			CoreUtilities.SyncSet(hashtable, 49171, "TLS_ECDHE_RSA_WITH_AES_128_CBC_SHA (0xc013)");
			CoreUtilities.SyncSet(hashtable, 49172, "TLS_ECDHE_RSA_WITH_AES_256_CBC_SHA (0xc014)");
			CoreUtilities.SyncSet(hashtable, 49173, "TLS_ECDH_anon_WITH_NULL_SHA (0xc015)");
			CoreUtilities.SyncSet(hashtable, 49174, "TLS_ECDH_anon_WITH_RC4_128_SHA (0xc016)");
			CoreUtilities.SyncSet(hashtable, 49175, "TLS_ECDH_anon_WITH_3DES_EDE_CBC_SHA (0xc017)");
			CoreUtilities.SyncSet(hashtable, 49176, "TLS_ECDH_anon_WITH_AES_128_CBC_SHA (0xc018)");
			CoreUtilities.SyncSet(hashtable, 49177, "TLS_ECDH_anon_WITH_AES_256_CBC_SHA (0xc019)");
			CoreUtilities.SyncSet(hashtable, 49178, "TLS_SRP_SHA_WITH_3DES_EDE_CBC_SHA (0xc01a)");
			CoreUtilities.SyncSet(hashtable, 49179, "TLS_SRP_SHA_RSA_WITH_3DES_EDE_CBC_SHA (0xc01b)");
			CoreUtilities.SyncSet(hashtable, 49180, "TLS_SRP_SHA_DSS_WITH_3DES_EDE_CBC_SHA (0xc01c)");
			CoreUtilities.SyncSet(hashtable, 49181, "TLS_SRP_SHA_WITH_AES_128_CBC_SHA (0xc01d)");
			CoreUtilities.SyncSet(hashtable, 49182, "TLS_SRP_SHA_RSA_WITH_AES_128_CBC_SHA (0xc01e)");
			CoreUtilities.SyncSet(hashtable, 49183, "TLS_SRP_SHA_DSS_WITH_AES_128_CBC_SHA (0xc01f)");
			CoreUtilities.SyncSet(hashtable, 49184, "TLS_SRP_SHA_WITH_AES_256_CBC_SHA (0xc020)");
			CoreUtilities.SyncSet(hashtable, 49185, "TLS_SRP_SHA_RSA_WITH_AES_256_CBC_SHA (0xc021)");
			CoreUtilities.SyncSet(hashtable, 49186, "TLS_SRP_SHA_DSS_WITH_AES_256_CBC_SHA (0xc022)");
			CoreUtilities.SyncSet(hashtable, 49187, "TLS_ECDHE_ECDSA_WITH_AES_128_CBC_SHA256 (0xc023)");
			CoreUtilities.SyncSet(hashtable, 49188, "TLS_ECDHE_ECDSA_WITH_AES_256_CBC_SHA384 (0xc024)");
			CoreUtilities.SyncSet(hashtable, 49189, "TLS_ECDH_ECDSA_WITH_AES_128_CBC_SHA256 (0xc025)");
			CoreUtilities.SyncSet(hashtable, 49190, "TLS_ECDH_ECDSA_WITH_AES_256_CBC_SHA384 (0xc026)");
			CoreUtilities.SyncSet(hashtable, 49191, "TLS_ECDHE_RSA_WITH_AES_128_CBC_SHA256 (0xc027)");
			CoreUtilities.SyncSet(hashtable, 49192, "TLS_ECDHE_RSA_WITH_AES_256_CBC_SHA384 (0xc028)");
			CoreUtilities.SyncSet(hashtable, 49193, "TLS_ECDH_RSA_WITH_AES_128_CBC_SHA256 (0xc029)");
			CoreUtilities.SyncSet(hashtable, 49194, "TLS_ECDH_RSA_WITH_AES_256_CBC_SHA384 (0xc02a)");
			CoreUtilities.SyncSet(hashtable, 49195, "TLS_ECDHE_ECDSA_WITH_AES_128_GCM_SHA256 (0xc02b)");
			CoreUtilities.SyncSet(hashtable, 49196, "TLS_ECDHE_ECDSA_WITH_AES_256_GCM_SHA384 (0xc02c)");
			CoreUtilities.SyncSet(hashtable, 49197, "TLS_ECDH_ECDSA_WITH_AES_128_GCM_SHA256 (0xc02d)");
			CoreUtilities.SyncSet(hashtable, 49198, "TLS_ECDH_ECDSA_WITH_AES_256_GCM_SHA384 (0xc02e)");
			CoreUtilities.SyncSet(hashtable, 49199, "TLS_ECDHE_RSA_WITH_AES_128_GCM_SHA256 (0xc02f)");
			CoreUtilities.SyncSet(hashtable, 49200, "TLS_ECDHE_RSA_WITH_AES_256_GCM_SHA384 (0xc030)");
			CoreUtilities.SyncSet(hashtable, 49201, "TLS_ECDH_RSA_WITH_AES_128_GCM_SHA256 (0xc031)");
			CoreUtilities.SyncSet(hashtable, 49202, "TLS_ECDH_RSA_WITH_AES_256_GCM_SHA384 (0xc032)");
			CoreUtilities.SyncSet(hashtable, 49203, "TLS_ECDHE_PSK_WITH_RC4_128_SHA (0xc033)");
			CoreUtilities.SyncSet(hashtable, 49204, "TLS_ECDHE_PSK_WITH_3DES_EDE_CBC_SHA (0xc034)");
			CoreUtilities.SyncSet(hashtable, 49205, "TLS_ECDHE_PSK_WITH_AES_128_CBC_SHA (0xc035)");
			CoreUtilities.SyncSet(hashtable, 49206, "TLS_ECDHE_PSK_WITH_AES_256_CBC_SHA (0xc036)");
			CoreUtilities.SyncSet(hashtable, 49207, "TLS_ECDHE_PSK_WITH_AES_128_CBC_SHA256 (0xc037)");
			CoreUtilities.SyncSet(hashtable, 49208, "TLS_ECDHE_PSK_WITH_AES_256_CBC_SHA384 (0xc038)");
			CoreUtilities.SyncSet(hashtable, 49209, "TLS_ECDHE_PSK_WITH_NULL_SHA (0xc039)");
			CoreUtilities.SyncSet(hashtable, 49210, "TLS_ECDHE_PSK_WITH_NULL_SHA256 (0xc03a)");
			CoreUtilities.SyncSet(hashtable, 49211, "TLS_ECDHE_PSK_WITH_NULL_SHA384 (0xc03b)");
			CoreUtilities.SyncSet(hashtable, 49212, "TLS_RSA_WITH_ARIA_128_CBC_SHA256 (0xc03c)");
			CoreUtilities.SyncSet(hashtable, 49213, "TLS_RSA_WITH_ARIA_256_CBC_SHA384 (0xc03d)");
			CoreUtilities.SyncSet(hashtable, 49214, "TLS_DH_DSS_WITH_ARIA_128_CBC_SHA256 (0xc03e)");
			CoreUtilities.SyncSet(hashtable, 49215, "TLS_DH_DSS_WITH_ARIA_256_CBC_SHA384 (0xc03f)");
			CoreUtilities.SyncSet(hashtable, 49216, "TLS_DH_RSA_WITH_ARIA_128_CBC_SHA256 (0xc040)");
			CoreUtilities.SyncSet(hashtable, 49217, "TLS_DH_RSA_WITH_ARIA_256_CBC_SHA384 (0xc041)");
			CoreUtilities.SyncSet(hashtable, 49218, "TLS_DHE_DSS_WITH_ARIA_128_CBC_SHA256 (0xc042)");
			CoreUtilities.SyncSet(hashtable, 49219, "TLS_DHE_DSS_WITH_ARIA_256_CBC_SHA384 (0xc043)");
			CoreUtilities.SyncSet(hashtable, 49220, "TLS_DHE_RSA_WITH_ARIA_128_CBC_SHA256 (0xc044)");
			CoreUtilities.SyncSet(hashtable, 49221, "TLS_DHE_RSA_WITH_ARIA_256_CBC_SHA384 (0xc045)");
			CoreUtilities.SyncSet(hashtable, 49222, "TLS_DH_anon_WITH_ARIA_128_CBC_SHA256 (0xc046)");
			CoreUtilities.SyncSet(hashtable, 49223, "TLS_DH_anon_WITH_ARIA_256_CBC_SHA384 (0xc047)");
			CoreUtilities.SyncSet(hashtable, 49224, "TLS_ECDHE_ECDSA_WITH_ARIA_128_CBC_SHA256 (0xc048)");
			CoreUtilities.SyncSet(hashtable, 49225, "TLS_ECDHE_ECDSA_WITH_ARIA_256_CBC_SHA384 (0xc049)");
			CoreUtilities.SyncSet(hashtable, 49226, "TLS_ECDH_ECDSA_WITH_ARIA_128_CBC_SHA256 (0xc04a)");
			CoreUtilities.SyncSet(hashtable, 49227, "TLS_ECDH_ECDSA_WITH_ARIA_256_CBC_SHA384 (0xc04b)");
			CoreUtilities.SyncSet(hashtable, 49228, "TLS_ECDHE_RSA_WITH_ARIA_128_CBC_SHA256 (0xc04c)");
			CoreUtilities.SyncSet(hashtable, 49229, "TLS_ECDHE_RSA_WITH_ARIA_256_CBC_SHA384 (0xc04d)");
			CoreUtilities.SyncSet(hashtable, 49230, "TLS_ECDH_RSA_WITH_ARIA_128_CBC_SHA256 (0xc04e)");
			CoreUtilities.SyncSet(hashtable, 49231, "TLS_ECDH_RSA_WITH_ARIA_256_CBC_SHA384 (0xc04f)");
			CoreUtilities.SyncSet(hashtable, 49232, "TLS_RSA_WITH_ARIA_128_GCM_SHA256 (0xc050)");
			CoreUtilities.SyncSet(hashtable, 49233, "TLS_RSA_WITH_ARIA_256_GCM_SHA384 (0xc051)");
			CoreUtilities.SyncSet(hashtable, 49234, "TLS_DHE_RSA_WITH_ARIA_128_GCM_SHA256 (0xc052)");
			CoreUtilities.SyncSet(hashtable, 49235, "TLS_DHE_RSA_WITH_ARIA_256_GCM_SHA384 (0xc053)");
			CoreUtilities.SyncSet(hashtable, 49236, "TLS_DH_RSA_WITH_ARIA_128_GCM_SHA256 (0xc054)");
			CoreUtilities.SyncSet(hashtable, 49237, "TLS_DH_RSA_WITH_ARIA_256_GCM_SHA384 (0xc055)");
			CoreUtilities.SyncSet(hashtable, 49238, "TLS_DHE_DSS_WITH_ARIA_128_GCM_SHA256 (0xc056)");
			CoreUtilities.SyncSet(hashtable, 49239, "TLS_DHE_DSS_WITH_ARIA_256_GCM_SHA384 (0xc057)");
			CoreUtilities.SyncSet(hashtable, 49240, "TLS_DH_DSS_WITH_ARIA_128_GCM_SHA256 (0xc058)");
			CoreUtilities.SyncSet(hashtable, 49241, "TLS_DH_DSS_WITH_ARIA_256_GCM_SHA384 (0xc059)");
			CoreUtilities.SyncSet(hashtable, 49242, "TLS_DH_anon_WITH_ARIA_128_GCM_SHA256 (0xc05a)");
			CoreUtilities.SyncSet(hashtable, 49243, "TLS_DH_anon_WITH_ARIA_256_GCM_SHA384 (0xc05b)");
			CoreUtilities.SyncSet(hashtable, 49244, "TLS_ECDHE_ECDSA_WITH_ARIA_128_GCM_SHA256 (0xc05c)");
			CoreUtilities.SyncSet(hashtable, 49245, "TLS_ECDHE_ECDSA_WITH_ARIA_256_GCM_SHA384 (0xc05d)");
			CoreUtilities.SyncSet(hashtable, 49246, "TLS_ECDH_ECDSA_WITH_ARIA_128_GCM_SHA256 (0xc05e)");
			CoreUtilities.SyncSet(hashtable, 49247, "TLS_ECDH_ECDSA_WITH_ARIA_256_GCM_SHA384 (0xc05f)");
			CoreUtilities.SyncSet(hashtable, 49248, "TLS_ECDHE_RSA_WITH_ARIA_128_GCM_SHA256 (0xc060)");
			CoreUtilities.SyncSet(hashtable, 49249, "TLS_ECDHE_RSA_WITH_ARIA_256_GCM_SHA384 (0xc061)");
			CoreUtilities.SyncSet(hashtable, 49250, "TLS_ECDH_RSA_WITH_ARIA_128_GCM_SHA256 (0xc062)");
			CoreUtilities.SyncSet(hashtable, 49251, "TLS_ECDH_RSA_WITH_ARIA_256_GCM_SHA384 (0xc063)");
			CoreUtilities.SyncSet(hashtable, 49252, "TLS_PSK_WITH_ARIA_128_CBC_SHA256 (0xc064)");
			CoreUtilities.SyncSet(hashtable, 49253, "TLS_PSK_WITH_ARIA_256_CBC_SHA384 (0xc065)");
			CoreUtilities.SyncSet(hashtable, 49254, "TLS_DHE_PSK_WITH_ARIA_128_CBC_SHA256 (0xc066)");
			CoreUtilities.SyncSet(hashtable, 49255, "TLS_DHE_PSK_WITH_ARIA_256_CBC_SHA384 (0xc067)");
			CoreUtilities.SyncSet(hashtable, 49256, "TLS_RSA_PSK_WITH_ARIA_128_CBC_SHA256 (0xc068)");
			CoreUtilities.SyncSet(hashtable, 49257, "TLS_RSA_PSK_WITH_ARIA_256_CBC_SHA384 (0xc069)");
			CoreUtilities.SyncSet(hashtable, 49258, "TLS_PSK_WITH_ARIA_128_GCM_SHA256 (0xc06a)");
			CoreUtilities.SyncSet(hashtable, 49259, "TLS_PSK_WITH_ARIA_256_GCM_SHA384 (0xc06b)");
			CoreUtilities.SyncSet(hashtable, 49260, "TLS_DHE_PSK_WITH_ARIA_128_GCM_SHA256 (0xc06c)");
			CoreUtilities.SyncSet(hashtable, 49261, "TLS_DHE_PSK_WITH_ARIA_256_GCM_SHA384 (0xc06d)");
			CoreUtilities.SyncSet(hashtable, 49262, "TLS_RSA_PSK_WITH_ARIA_128_GCM_SHA256 (0xc06e)");
			CoreUtilities.SyncSet(hashtable, 49263, "TLS_RSA_PSK_WITH_ARIA_256_GCM_SHA384 (0xc06f)");
			CoreUtilities.SyncSet(hashtable, 49264, "TLS_ECDHE_PSK_WITH_ARIA_128_CBC_SHA256 (0xc070)");
			CoreUtilities.SyncSet(hashtable, 49265, "TLS_ECDHE_PSK_WITH_ARIA_256_CBC_SHA384 (0xc071)");
			CoreUtilities.SyncSet(hashtable, 49266, "TLS_ECDHE_ECDSA_WITH_CAMELLIA_128_CBC_SHA256 (0xc072)");
			CoreUtilities.SyncSet(hashtable, 49267, "TLS_ECDHE_ECDSA_WITH_CAMELLIA_256_CBC_SHA384 (0xc073)");
			CoreUtilities.SyncSet(hashtable, 49268, "TLS_ECDH_ECDSA_WITH_CAMELLIA_128_CBC_SHA256 (0xc074)");
			CoreUtilities.SyncSet(hashtable, 49269, "TLS_ECDH_ECDSA_WITH_CAMELLIA_256_CBC_SHA384 (0xc075)");
			CoreUtilities.SyncSet(hashtable, 49270, "TLS_ECDHE_RSA_WITH_CAMELLIA_128_CBC_SHA256 (0xc076)");
			CoreUtilities.SyncSet(hashtable, 49271, "TLS_ECDHE_RSA_WITH_CAMELLIA_256_CBC_SHA384 (0xc077)");
			CoreUtilities.SyncSet(hashtable, 49272, "TLS_ECDH_RSA_WITH_CAMELLIA_128_CBC_SHA256 (0xc078)");
			CoreUtilities.SyncSet(hashtable, 49273, "TLS_ECDH_RSA_WITH_CAMELLIA_256_CBC_SHA384 (0xc079)");
			CoreUtilities.SyncSet(hashtable, 49274, "TLS_RSA_WITH_CAMELLIA_128_GCM_SHA256 (0xc07a)");
			CoreUtilities.SyncSet(hashtable, 49275, "TLS_RSA_WITH_CAMELLIA_256_GCM_SHA384 (0xc07b)");
			CoreUtilities.SyncSet(hashtable, 49276, "TLS_DHE_RSA_WITH_CAMELLIA_128_GCM_SHA256 (0xc07c)");
			CoreUtilities.SyncSet(hashtable, 49277, "TLS_DHE_RSA_WITH_CAMELLIA_256_GCM_SHA384 (0xc07d)");
			CoreUtilities.SyncSet(hashtable, 49278, "TLS_DH_RSA_WITH_CAMELLIA_128_GCM_SHA256 (0xc07e)");
			CoreUtilities.SyncSet(hashtable, 49279, "TLS_DH_RSA_WITH_CAMELLIA_256_GCM_SHA384 (0xc07f)");
			CoreUtilities.SyncSet(hashtable, 49280, "TLS_DHE_DSS_WITH_CAMELLIA_128_GCM_SHA256 (0xc080)");
			CoreUtilities.SyncSet(hashtable, 49281, "TLS_DHE_DSS_WITH_CAMELLIA_256_GCM_SHA384 (0xc081)");
			CoreUtilities.SyncSet(hashtable, 49282, "TLS_DH_DSS_WITH_CAMELLIA_128_GCM_SHA256 (0xc082)");
			CoreUtilities.SyncSet(hashtable, 49283, "TLS_DH_DSS_WITH_CAMELLIA_256_GCM_SHA384 (0xc083)");
			CoreUtilities.SyncSet(hashtable, 49284, "TLS_DH_anon_WITH_CAMELLIA_128_GCM_SHA256 (0xc084)");
			CoreUtilities.SyncSet(hashtable, 49285, "TLS_DH_anon_WITH_CAMELLIA_256_GCM_SHA384 (0xc085)");
			CoreUtilities.SyncSet(hashtable, 49286, "TLS_ECDHE_ECDSA_WITH_CAMELLIA_128_GCM_SHA256 (0xc086)");
			CoreUtilities.SyncSet(hashtable, 49287, "TLS_ECDHE_ECDSA_WITH_CAMELLIA_256_GCM_SHA384 (0xc087)");
			CoreUtilities.SyncSet(hashtable, 49288, "TLS_ECDH_ECDSA_WITH_CAMELLIA_128_GCM_SHA256 (0xc088)");
			CoreUtilities.SyncSet(hashtable, 49289, "TLS_ECDH_ECDSA_WITH_CAMELLIA_256_GCM_SHA384 (0xc089)");
			CoreUtilities.SyncSet(hashtable, 49290, "TLS_ECDHE_RSA_WITH_CAMELLIA_128_GCM_SHA256 (0xc08a)");
			CoreUtilities.SyncSet(hashtable, 49291, "TLS_ECDHE_RSA_WITH_CAMELLIA_256_GCM_SHA384 (0xc08b)");
			CoreUtilities.SyncSet(hashtable, 49292, "TLS_ECDH_RSA_WITH_CAMELLIA_128_GCM_SHA256 (0xc08c)");
			CoreUtilities.SyncSet(hashtable, 49293, "TLS_ECDH_RSA_WITH_CAMELLIA_256_GCM_SHA384 (0xc08d)");
			CoreUtilities.SyncSet(hashtable, 49294, "TLS_PSK_WITH_CAMELLIA_128_GCM_SHA256 (0xc08e)");
			CoreUtilities.SyncSet(hashtable, 49295, "TLS_PSK_WITH_CAMELLIA_256_GCM_SHA384 (0xc08f)");
			CoreUtilities.SyncSet(hashtable, 49296, "TLS_DHE_PSK_WITH_CAMELLIA_128_GCM_SHA256 (0xc090)");
			CoreUtilities.SyncSet(hashtable, 49297, "TLS_DHE_PSK_WITH_CAMELLIA_256_GCM_SHA384 (0xc091)");
			CoreUtilities.SyncSet(hashtable, 49298, "TLS_RSA_PSK_WITH_CAMELLIA_128_GCM_SHA256 (0xc092)");
			CoreUtilities.SyncSet(hashtable, 49299, "TLS_RSA_PSK_WITH_CAMELLIA_256_GCM_SHA384 (0xc093)");
			CoreUtilities.SyncSet(hashtable, 49300, "TLS_PSK_WITH_CAMELLIA_128_CBC_SHA256 (0xc094)");
			CoreUtilities.SyncSet(hashtable, 49301, "TLS_PSK_WITH_CAMELLIA_256_CBC_SHA384 (0xc095)");
			CoreUtilities.SyncSet(hashtable, 49302, "TLS_DHE_PSK_WITH_CAMELLIA_128_CBC_SHA256 (0xc096)");
			CoreUtilities.SyncSet(hashtable, 49303, "TLS_DHE_PSK_WITH_CAMELLIA_256_CBC_SHA384 (0xc097)");
			CoreUtilities.SyncSet(hashtable, 49304, "TLS_RSA_PSK_WITH_CAMELLIA_128_CBC_SHA256 (0xc098)");
			CoreUtilities.SyncSet(hashtable, 49305, "TLS_RSA_PSK_WITH_CAMELLIA_256_CBC_SHA384 (0xc099)");
			CoreUtilities.SyncSet(hashtable, 49306, "TLS_ECDHE_PSK_WITH_CAMELLIA_128_CBC_SHA256 (0xc09a)");
			CoreUtilities.SyncSet(hashtable, 49307, "TLS_ECDHE_PSK_WITH_CAMELLIA_256_CBC_SHA384 (0xc09b)");
			CoreUtilities.SyncSet(hashtable, 49308, "TLS_RSA_WITH_AES_128_CCM (0xc09c)");
			CoreUtilities.SyncSet(hashtable, 49309, "TLS_RSA_WITH_AES_256_CCM (0xc09d)");
			CoreUtilities.SyncSet(hashtable, 49310, "TLS_DHE_RSA_WITH_AES_128_CCM (0xc09e)");
			CoreUtilities.SyncSet(hashtable, 49311, "TLS_DHE_RSA_WITH_AES_256_CCM (0xc09f)");
			CoreUtilities.SyncSet(hashtable, 49312, "TLS_RSA_WITH_AES_128_CCM_8 (0xc0a0)");
			CoreUtilities.SyncSet(hashtable, 49313, "TLS_RSA_WITH_AES_256_CCM_8 (0xc0a1)");
			CoreUtilities.SyncSet(hashtable, 49314, "TLS_DHE_RSA_WITH_AES_128_CCM_8 (0xc0a2)");
			CoreUtilities.SyncSet(hashtable, 49315, "TLS_DHE_RSA_WITH_AES_256_CCM_8 (0xc0a3)");
			CoreUtilities.SyncSet(hashtable, 49316, "TLS_PSK_WITH_AES_128_CCM (0xc0a4)");
			CoreUtilities.SyncSet(hashtable, 49317, "TLS_PSK_WITH_AES_256_CCM (0xc0a5)");
			CoreUtilities.SyncSet(hashtable, 49318, "TLS_DHE_PSK_WITH_AES_128_CCM (0xc0a6)");
			CoreUtilities.SyncSet(hashtable, 49319, "TLS_DHE_PSK_WITH_AES_256_CCM (0xc0a7)");
			CoreUtilities.SyncSet(hashtable, 49320, "TLS_PSK_WITH_AES_128_CCM_8 (0xc0a8)");
			CoreUtilities.SyncSet(hashtable, 49321, "TLS_PSK_WITH_AES_256_CCM_8 (0xc0a9)");
			CoreUtilities.SyncSet(hashtable, 49322, "TLS_PSK_DHE_WITH_AES_128_CCM_8 (0xc0aa)");
			CoreUtilities.SyncSet(hashtable, 49323, "TLS_PSK_DHE_WITH_AES_256_CCM_8 (0xc0ab)");
			CoreUtilities.SyncSet(hashtable, 49324, "TLS_ECDHE_ECDSA_WITH_AES_128_CCM (0xc0ac)");
			CoreUtilities.SyncSet(hashtable, 49325, "TLS_ECDHE_ECDSA_WITH_AES_256_CCM (0xc0ad)");
			CoreUtilities.SyncSet(hashtable, 49326, "TLS_ECDHE_ECDSA_WITH_AES_128_CCM_8 (0xc0ae)");
			CoreUtilities.SyncSet(hashtable, 49327, "TLS_ECDHE_ECDSA_WITH_AES_256_CCM_8 (0xc0af)");
			CoreUtilities.SyncSet(hashtable, 52243, "TLS_ECDHE_RSA_WITH_CHACHA20_POLY1305_SHA256 (0xcc13)");
			CoreUtilities.SyncSet(hashtable, 52244, "TLS_ECDHE_ECDSA_WITH_CHACHA20_POLY1305_SHA256 (0xcc14)");
			CoreUtilities.SyncSet(hashtable, 52245, "TLS_DHE_RSA_WITH_CHACHA20_POLY1305_SHA256 (0xcc15)");
			CoreUtilities.SyncSet(hashtable, 65278, "SSL_RSA_FIPS_WITH_DES_CBC_SHA (0xfefe)");
			CoreUtilities.SyncSet(hashtable, 65279, "SSL_RSA_FIPS_WITH_3DES_EDE_CBC_SHA (0xfeff)");
			CoreUtilities.SyncSet(hashtable, 65504, "SSL_RSA_FIPS_WITH_3DES_EDE_CBC_SHA (0xffe0)");
			CoreUtilities.SyncSet(hashtable, 65505, "SSL_RSA_FIPS_WITH_DES_CBC_SHA (0xffe1)");
			CoreUtilities.SyncSet(hashtable, 65664, "SSL2_RC4_128_WITH_MD5 (0x010080)");
			CoreUtilities.SyncSet(hashtable, 131200, "SSL2_RC4_128_EXPORT40_WITH_MD5 (0x020080)");
			CoreUtilities.SyncSet(hashtable, 196736, "SSL2_RC2_128_CBC_WITH_MD5 (0x030080)");
			CoreUtilities.SyncSet(hashtable, 262272, "SSL2_RC2_128_CBC_EXPORT40_WITH_MD5 (0x040080)");
			CoreUtilities.SyncSet(hashtable, 327808, "SSL2_IDEA_128_CBC_WITH_MD5 (0x050080)");
			CoreUtilities.SyncSet(hashtable, 393280, "SSL2_DES_64_CBC_WITH_MD5 (0x060040)");
			CoreUtilities.SyncSet(hashtable, 458944, "SSL2_DES_192_EDE3_CBC_WITH_MD5 (0x0700c0)");
			CoreUtilities.SyncSet(hashtable, Tls13Aes128GcmSha256Id, "TLS_AES_128_GCM_SHA256 (0x1301)");
			CoreUtilities.SyncSet(hashtable, Tls13Aes256GcmSha384Id, "TLS_AES_256_GCM_SHA384 (0x1302)");
			CoreUtilities.SyncSet(hashtable, Tls13ChaCha20Poly1305Sha256Id, "TLS_CHACHA20_POLY1305_SHA256 (0x1303)");
			CoreUtilities.SyncSet(hashtable, Tls13Aes256GcmSha384AltId, "TLS_AES_256_GCM_SHA384 (0x1304)");
			CoreUtilities.SyncSet(hashtable, Tls13Aes128GcmSha256AltId, "TLS_AES_128_GCM_SHA256 (0x1305)");
			return hashtable;
		}

		/// <summary>
		/// Intersects a semicolon-separated list with the permitted names, keeping the input order
		/// and any repeats; a "*" anywhere returns the whole permitted list instead. E.g.
		/// "TLS_RSA_WITH_AES_256_CBC_SHA;FOO" becomes "TLS_RSA_WITH_AES_256_CBC_SHA". Tokens are
		/// tested as given, with no upper-casing, and a null argument throws at IndexOf.
		/// </summary>
		public static string FilterSuiteNames(string names)
		{
			StringBuilder stringBuilder = new StringBuilder();
			ObjectList collection = GetAllowedSuiteNames();
			if (names.IndexOf("*", StringComparison.Ordinal) == -1)
			{
				// Each token must match a permitted name as ObjectList.Contains compares it;
				// tokens that do not match are dropped silently.
				string[] array = StringUtil.Split(names, ";", true);
				foreach (string text in array)
				{
					if (collection.Contains(text))
					{
						// The separator is written only between kept names, so the result never
						// begins or ends with ";" and is empty when nothing matches.
						if (stringBuilder.Length > 0)
						{
							stringBuilder.Append(";");
						}
						stringBuilder.Append(text);
					}
				}
			}
			else
			{
				// Wildcard path: copies the permitted list in its own order and ignores every
				// other token in the input.
				for (int j = 0; j < collection.Count; j++)
				{
					if (j > 0)
					{
						stringBuilder.Append(";");
					}
					stringBuilder.Append(collection[j]);
				}
			}
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Runs after all static field initializers above, so every suite instance and both
		/// collections already exist, and the Clear calls find them empty. A suite missing from
		/// array cannot be found by id or name, and one missing from array2 is left out of default
		/// lists and wildcard selection.
		/// </summary>
		static CipherSuite()
		{
			defaultSuites.Clear();
			suitesById.Clear();
			// Every registered suite. Order does not matter here, since the entries only go into
			// the id-keyed registry.
			CipherSuite[] array = new CipherSuite[]
			{
				Tls13Aes256GcmSha384Suite, Tls13ChaCha20Poly1305Suite, Tls13Aes128GcmSha256Suite, EcdheEcdsaAes256GcmSha384Suite, EcdheEcdsaAes128GcmSha256Suite, EcdheRsaAes128GcmSha256Suite, EcdheRsaAes256GcmSha384Suite, EcdhEcdsaAes256GcmSha384Suite, RsaAes256GcmSha384Suite, RsaAes128GcmSha256Suite,
				EcdhEcdsaAes128GcmSha256Suite, DheDssAes256GcmSha384Suite, DheRsaAes256GcmSha384Suite, EcdhRsaAes256GcmSha384Suite, EcdhRsaAes128GcmSha256Suite, DheRsaAes128GcmSha256Suite, DheDssAes128GcmSha256Suite, DhRsaAes128GcmSha256Suite, DhRsaAes256GcmSha384Suite, DhDssAes128GcmSha256Suite,
				DhDssAes256GcmSha384Suite, EcdheEcdsaAes256CbcSha384Suite, EcdheEcdsaAes128CbcSha256Suite, EcdhEcdsaAes256CbcSha384Suite, DheDssAes256CbcSha256Suite, RsaAes256CbcSha256Suite, EcdheRsaAes256CbcSha384Suite, EcdhRsaAes256CbcSha384Suite, DheRsaAes256CbcSha256Suite, DheRsaAes128CbcSha256Suite,
				EcdheRsaAes128CbcSha256Suite, RsaAes128CbcSha256Suite, EcdhEcdsaAes128CbcSha256Suite, EcdhRsaAes128CbcSha256Suite, DheDssAes128CbcSha256Suite, RsaAes256CbcShaSuite, EcdheEcdsaAes256CbcShaSuite, EcdheRsaAes256CbcShaSuite, EcdhEcdsaAes256CbcShaSuite, DheRsaAes256CbcShaSuite,
				EcdhRsaAes256CbcShaSuite, DheDssAes256CbcShaSuite, RsaAes128CbcShaSuite, EcdheRsaAes128CbcShaSuite, EcdheEcdsaAes128CbcShaSuite, EcdhEcdsaAes128CbcShaSuite, EcdhRsaAes128CbcShaSuite, DheRsaAes128CbcShaSuite, DheDssAes128CbcShaSuite, EcdheEcdsa3DesSuite,
				EcdheRsa3DesSuite, EcdhEcdsa3DesSuite, EcdhRsa3DesSuite, DheRsa3DesSuite, DheDss3DesSuite, Rsa3DesSuite, RsaDesSuite, DheRsaDesSuite, DheDssDesSuite, RsaRc4128Md5Suite,
				RsaRc4128ShaSuite, DheDssExportDes40Suite, DheRsaExportDes40Suite, RsaExportDes40Suite, DhAnonAes256GcmSha384Suite, DhAnonAes128GcmSha256Suite, DhAnonAes256CbcSha256Suite, EcdhAnonAes256CbcShaSuite, DhAnonAes256CbcShaSuite, DhAnonAes128CbcSha256Suite,
				EcdhAnonAes128CbcShaSuite, DhAnonAes128CbcShaSuite, EcdhAnon3DesSuite, DhAnon3DesSuite, DhAnonDesSuite, DhAnonExportDes40Suite, DhAnonRc4128Md5Suite
			};
			// Default preference order. It omits the DHE_DSS, DH_RSA and DH_DSS, single DES, RC4,
			// export and anonymous suites. For a "*" cipher string, this is the order of ids
			// returned by GetSupportedIds.
			CipherSuite[] array2 = new CipherSuite[]
			{
				Tls13Aes256GcmSha384Suite, Tls13ChaCha20Poly1305Suite, Tls13Aes128GcmSha256Suite, EcdheEcdsaAes256GcmSha384Suite, EcdheEcdsaAes128GcmSha256Suite, EcdheRsaAes128GcmSha256Suite, EcdheRsaAes256GcmSha384Suite, EcdhEcdsaAes256GcmSha384Suite, RsaAes256GcmSha384Suite, RsaAes128GcmSha256Suite,
				EcdhEcdsaAes128GcmSha256Suite, DheRsaAes256GcmSha384Suite, EcdhRsaAes256GcmSha384Suite, EcdhRsaAes128GcmSha256Suite, DheRsaAes128GcmSha256Suite, EcdheEcdsaAes256CbcSha384Suite, EcdheEcdsaAes128CbcSha256Suite, EcdhEcdsaAes256CbcSha384Suite, RsaAes256CbcSha256Suite, EcdheRsaAes256CbcSha384Suite,
				EcdhRsaAes256CbcSha384Suite, DheRsaAes256CbcSha256Suite, DheRsaAes128CbcSha256Suite, EcdheRsaAes128CbcSha256Suite, RsaAes128CbcSha256Suite, EcdhEcdsaAes128CbcSha256Suite, EcdhRsaAes128CbcSha256Suite, RsaAes256CbcShaSuite, EcdheEcdsaAes256CbcShaSuite, EcdheRsaAes256CbcShaSuite,
				EcdhEcdsaAes256CbcShaSuite, DheRsaAes256CbcShaSuite, EcdhRsaAes256CbcShaSuite, RsaAes128CbcShaSuite, EcdheRsaAes128CbcShaSuite, EcdheEcdsaAes128CbcShaSuite, EcdhEcdsaAes128CbcShaSuite, EcdhRsaAes128CbcShaSuite, DheRsaAes128CbcShaSuite, EcdheEcdsa3DesSuite,
				EcdheRsa3DesSuite, EcdhEcdsa3DesSuite, EcdhRsa3DesSuite, DheRsa3DesSuite, Rsa3DesSuite
			};
			CipherSuite[] array3 = array;
			foreach (CipherSuite suite in array3)
			{
				// Keyed by GetId(), so each suite id must be unique among the instances in array.
				CoreUtilities.SyncSet(suitesById, suite.GetId(), suite);
			}
			array3 = array2;
			foreach (CipherSuite item in array3)
			{
				// Insertion order is the preference order that GetSupportedIds preserves.
				defaultSuites.Add(item);
			}
		}

		/// <summary>
		/// Chains with minimum version 768, the lowest value used in this class.
		/// </summary>
		public CipherSuite(string name, int id, int keyExchange, int hashId, string cipherName, int keyBits, int prfHash, int protocolMask)
			: this(name, id, keyExchange, hashId, cipherName, keyBits, prfHash, protocolMask, 768)
		{
		}

		/// <summary>
		/// Stores the descriptor and creates two fresh engines without keys. SetMacKey must run
		/// before ComputeMac, and SetClientServerKeys before the first SetEncryptionKey, Encrypt or
		/// Decrypt, because those calls initialize the cipher engine from clientKey and serverKey.
		/// </summary>
		public CipherSuite(string name, int id, int keyExchange, int hashId, string cipherName, int keyBits, int prfHash, int protocolMask, int minVersion)
		{
			this.name = name;
			this.id = id;
			this.keyExchange = keyExchange;
			this.hashId = hashId;
			this.prfHash = prfHash;
			this.protocolMask = protocolMask;
			this.cipherName = cipherName;
			// Integer division turns bits into bytes: 128→16, 192→24, 40→5. Clone multiplies back
			// by 8, which round-trips because every suite here uses a multiple of 8.
			keySize = keyBits / 8;
			minProtocolVersion = minVersion;
			macEngine = new CryptoEngine();
			cipherEngine = new CryptoEngine();
		}

		public string GetCipherName()
		{
			return cipherName;
		}

		public int GetHmacLength()
		{
			// Sized through the HMAC algorithm name, so only hashId 1–4 map to a named algorithm.
			return CryptoEngine.GetHmacSizeByName(GetHmacAlgorithmName(hashId));
		}

		public int GetCipherBlockSize()
		{
			return CryptoEngine.GetSymmetricBlockSizeByName(cipherName);
		}

		public int GetKeySize()
		{
			return keySize;
		}

		public int GetIvSize()
		{
			// Export suites get 8 bytes for "DES" and 16 for any other cipher. Every registered
			// export suite uses "DES", so each of them gets 8.
			if (IsExport())
			{
				if (!cipherName.Equals("DES"))
				{
					return 16;
				}
				return 8;
			}
			return GetKeySize();
		}

		public int GetFixedIvSize()
		{
			// Ids 4865–4867 (0x1301–0x1303) get 12 bytes, the GcmNonceSize value. Every other
			// suite gets the engine's block size for cipherName divided by 8.
			if (id == 4865 || id == 4866 || id == 4867)
			{
				return 12;
			}
			return GetCipherBlockSize() / 8;
		}

		public int GetKeyExchange()
		{
			return keyExchange;
		}

		/// <summary>
		/// Groups codes into family names, with export variants sharing their family's name: 2 with
		/// 1, 6 and 8 with the DHE codes, 10 with 9. Code 0 falls to default and yields null, which
		/// is the result for the three 0x304 suites.
		/// </summary>
		public string GetKeyExchangeName()
		{
			switch (GetKeyExchange())
			{
			case 1:
			case 2:
				return "RSA";
			case 3:
			case 4:
				return "DH";
			case 13:
			case 14:
				return "ECDH";
			case 5:
			case 6:
			case 7:
			case 8:
				return "DH Ephemeral";
			case 11:
				return "ECDH Ephemeral ECDSA";
			case 12:
				return "ECDH Ephemeral RSA";
			case 9:
			case 10:
				return "DH Anonymous";
			case 15:
				return "ECDH Anonymous";
			default:
				return null;
			}
		}

		/// <summary>
		/// Stores the two array references without copying. They are read only when the cipher
		/// engine is first initialized, so calling this again after that does not re-key the
		/// engine.
		/// </summary>
		public void SetClientServerKeys(byte[] client, byte[] server)
		{
			clientKey = client;
			serverKey = server;
		}

		public byte[] GetClientKey()
		{
			return clientKey;
		}

		/// <summary>
		/// Keys the HMAC engine first and then records the key, so GetMacKey returns exactly the
		/// array the engine was keyed with. The algorithm follows hashId through
		/// GetHmacAlgorithmName.
		/// </summary>
		public void SetMacKey(byte[] key)
		{
			macEngine.InitializeHmac(GetHmacAlgorithmName(hashId), key);
			macKey = key;
		}

		public void SetSessionIv(byte[] iv)
		{
			sessionIv = iv;
		}

		public byte[] GetSessionIv()
		{
			return sessionIv;
		}

		/// <summary>
		/// 0 for CBC and stream suites, 16 for the AES-GCM and ChaCha20-Poly1305 suites.
		/// </summary>
		public int GetExplicitNonceSize()
		{
			if (!IsAead())
			{
				return 0;
			}
			return 16;
		}

		public byte[] GetMacKey()
		{
			return macKey;
		}

		/// <summary>
		/// Exact, case-sensitive comparison with "RC4"; true only for the three RC4 suites.
		/// </summary>
		public bool IsStreamCipher()
		{
			return GetCipherName().Equals("RC4");
		}

		/// <summary>
		/// Exact comparison against the two AEAD cipher names. This result switches
		/// SetEncryptionKey, Encrypt, Decrypt and GetExplicitNonceSize onto their AEAD paths.
		/// </summary>
		public bool IsAead()
		{
			if (!GetCipherName().Equals("AES-GCM"))
			{
				return GetCipherName().Equals("CHACHA20-POLY1305");
			}
			return true;
		}

		/// <summary>
		/// hashId 1 gets the 48-byte pad; every other value, including ones without a hash name,
		/// gets the 40-byte pad. The shared static array is returned, not a copy.
		/// </summary>
		public byte[] GetInnerPad()
		{
			if (hashId == 1)
			{
				return InnerPad;
			}
			return InnerPadShort;
		}

		/// <summary>
		/// Same rule as GetInnerPad, applied to the outer pads.
		/// </summary>
		public byte[] GetOuterPad()
		{
			if (hashId == 1)
			{
				return OuterPad;
			}
			return OuterPadShort;
		}

		/// <summary>
		/// Names hashId 1–5; 0 and any other value give null.
		/// </summary>
		public string GetHashName()
		{
			switch (hashId)
			{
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

		public int GetMinProtocolVersion()
		{
			return minProtocolVersion;
		}

		public int GetHashId()
		{
			return hashId;
		}

		/// <summary>
		/// Maps codes 1–4 to the engine's HMAC names. 5 (HashSha512) has no case, so like 0 or any
		/// other value it yields the empty string, which SetMacKey, GetHmacLength, ComputeHmac and
		/// Prf pass on unchanged.
		/// </summary>
		public static string GetHmacAlgorithmName(int hash)
		{
			switch (hash)
			{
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
		/// Resets the instance's HMAC engine before each call, so the result depends only on data
		/// and the key from SetMacKey, not on earlier calls.
		/// </summary>
		public byte[] ComputeMac(byte[] data)
		{
			macEngine.ResetImpl();
			macEngine.UpdateHmac(data, true);
			return macEngine.FinishHmac();
		}

		/// <summary>
		/// Does nothing for non-AEAD suites. Non-empty data chooses direction flag true for a
		/// not-yet-initialized engine and keeps data for the next Encrypt. Null or empty data
		/// chooses false and leaves additionalData as it was. Either way the nonce and aad are
		/// loaded through SetIv(nonce, 16, aad).
		/// </summary>
		public void SetEncryptionKey(byte[] nonce, byte[] aad, byte[] data)
		{
			if (!IsAead())
			{
				return;
			}
			if (data != null && data.Length != 0)
			{
				// The flag passed to InitializeSymmetric matters only on the first initialization;
				// once the engine is set up, later calls only reload the IV.
				if (cipherEngine.IsUninitialized())
				{
					cipherEngine.InitializeSymmetric(cipherName, clientKey, serverKey, true, CipherMode.CBC, PaddingMode.None);
				}
				// Keeps the reference; Encrypt copies these bytes after the payload.
				additionalData = data;
				cipherEngine.SetIv(nonce, 16, aad);
			}
			else
			{
				if (cipherEngine.IsUninitialized())
				{
					cipherEngine.InitializeSymmetric(cipherName, clientKey, serverKey, false, CipherMode.CBC, PaddingMode.None);
				}
				cipherEngine.SetIv(nonce, 16, aad);
			}
		}

		/// <summary>
		/// Initializes the engine lazily with flag false, so whichever of SetEncryptionKey, Encrypt
		/// or Decrypt runs first fixes the engine's setup for this instance. AEAD suites use the
		/// engine's symmetric call with final flag true, the others its block call with false. Null
		/// data throws at data.Length.
		/// </summary>
		public byte[] Decrypt(byte[] data)
		{
			if (cipherEngine.IsUninitialized())
			{
				cipherEngine.InitializeSymmetric(cipherName, clientKey, serverKey, false, CipherMode.CBC, PaddingMode.None);
			}
			if (IsAead())
			{
				return cipherEngine.EncryptSymmetric(data, 0, data.Length, true);
			}
			return cipherEngine.EncryptBlocks(data, 0, data.Length, false);
		}

		/// <summary>
		/// Initializes lazily with flag true. In the AEAD branch, SetEncryptionKey must first have
		/// been called with non-empty data; otherwise additionalData is null and reading its Length
		/// throws.
		/// </summary>
		public byte[] Encrypt(byte[] data)
		{
			if (cipherEngine.IsUninitialized())
			{
				cipherEngine.InitializeSymmetric(cipherName, clientKey, serverKey, true, CipherMode.CBC, PaddingMode.None);
			}
			if (IsAead())
			{
				// The engine input is the payload followed by the stored bytes. E.g. a 5-byte
				// payload and 16 stored bytes give a 21-byte buffer with the stored bytes at
				// offset 5.
				byte[] array = new byte[data.Length + additionalData.Length];
				Array.Copy(data, 0, array, 0, data.Length);
				Array.Copy(additionalData, 0, array, data.Length, additionalData.Length);
				return cipherEngine.DecryptSymmetric(array, 0, array.Length, true);
			}
			// Non-AEAD suites pass the payload alone to the engine's block call.
			return cipherEngine.DecryptBlocks(data, 0, data.Length, false);
		}

		public string GetName()
		{
			return name;
		}

		public int GetId()
		{
			return id;
		}

		/// <summary>
		/// True for codes 9, 10 and 15; SelectSuite lets these through without a certificate when
		/// hasEc is false.
		/// </summary>
		public bool IsAnonymousKeyExchange()
		{
			if (keyExchange != 9 && keyExchange != 10)
			{
				return keyExchange == 15;
			}
			return true;
		}

		/// <summary>
		/// True for codes 1, 2, 4, 7, 8 and 12. DH_RSA (4) counts, ECDH_RSA (14) does not.
		/// SelectSuite uses this to pair suites with key-kind-1 certificates.
		/// </summary>
		public bool HasRsaSignature()
		{
			if (keyExchange != 1 && keyExchange != 2 && keyExchange != 4 && keyExchange != 7 && keyExchange != 8)
			{
				return keyExchange == 12;
			}
			return true;
		}

		/// <summary>
		/// True for codes 3, 5 and 6; SelectSuite pairs these with key-kind-2 certificates.
		/// </summary>
		public bool IsDsaSignature()
		{
			if (keyExchange != 3 && keyExchange != 5)
			{
				return keyExchange == 6;
			}
			return true;
		}

		/// <summary>
		/// Export codes 2, 6, 8 and 10, which drive GetIvSize and the export filters in
		/// GetSupportedIds and SelectSuite.
		/// </summary>
		public bool IsExport()
		{
			if (keyExchange != 2 && keyExchange != 8 && keyExchange != 6)
			{
				return keyExchange == 10;
			}
			return true;
		}

		/// <summary>
		/// Union of IsEcdheKeyExchange (11, 12) and IsEcdhStatic (13, 14, 15).
		/// </summary>
		public bool IsEllipticCurveKeyExchange()
		{
			if (!IsEcdheKeyExchange())
			{
				return IsEcdhStatic();
			}
			return true;
		}

		/// <summary>
		/// Counts the anonymous ECDH code 15 as static, so SelectSuite requires the certificate's
		/// curve among the groups for it as well.
		/// </summary>
		public bool IsEcdhStatic()
		{
			if (keyExchange != 13 && keyExchange != 14)
			{
				return keyExchange == 15;
			}
			return true;
		}

		public bool IsEcdheKeyExchange()
		{
			if (keyExchange != 11)
			{
				return keyExchange == 12;
			}
			return true;
		}

		/// <summary>
		/// Returns at the first candidate for which StringUtil._H5A(candidate, name) holds. An
		/// empty array gives false; a null array throws.
		/// </summary>
		public bool MatchesAnyName(string[] names)
		{
			foreach (string candidate in names)
			{
				if (StringUtil._H5A(candidate, name))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Returns prfHash for version 771, for any low 16-bit value accepted by
		/// TlsContext.IsTls13Version, and for low 16 bits equal to 65277; every other version gives
		/// 0. E.g. a suite with prfHash 2 yields 2 for 771 and 0 for 769.
		/// </summary>
		public int GetTlsVersionFor(int version)
		{
			if (version == 771 || TlsContext.IsTls13Version((short)(version & 0xFFFF)) || (version & 0xFFFF) == 65277)
			{
				return prfHash;
			}
			return 0;
		}

		public int GetProtocolMask()
		{
			return protocolMask;
		}

		/// <summary>
		/// With restrict, the upper-cased name must appear in the permitted list before any lookup.
		/// FindByName then compares the string as given, ordinally and case-sensitively. E.g.
		/// "TLS_RSA_WITH_AES_256_CBC_SHA" returns 53; an unregistered name returns -1, and a null
		/// name throws.
		/// </summary>
		public static int GetIdByName(string suiteName, bool restrict)
		{
			if (restrict && !GetAllowedSuiteNames().Contains(suiteName.ToUpper(CultureInfo.InvariantCulture)))
			{
				return -1;
			}
			CipherSuite suite = FindByName(suiteName);
			if (suite != null)
			{
				return suite.id;
			}
			return -1;
		}

		/// <summary>
		/// Builds the ordered list of suite ids to offer. It starts from the defaults or from the
		/// names in cipherString, then removes export suites, suites whose version bounds do not
		/// fit, and optionally names outside the permitted list. The order of the ids is the
		/// preference order of the remaining list.
		/// </summary>
		public static int[] GetSupportedIds(string cipherString, int version, bool fips_compliance, int app_data_type, bool filter_on_tls13)
		{
			ObjectList collection = new ObjectList();
			// Works on a copy, so the removals below never touch defaultSuites.
			for (int i = 0; i < defaultSuites.Count; i++)
			{
				collection.Add(defaultSuites[i]);
			}
			int[] array;
			// Without "*", the caller's list replaces the defaults. Names are looked up exactly,
			// unknown ones are dropped, and duplicates are kept. Any registered suite may appear,
			// even ones outside the default list.
			if (cipherString.IndexOf("*", StringComparison.Ordinal) == -1)
			{
				string[] array2 = StringUtil.Split(cipherString, ";", true);
				collection = new ObjectList();
				string[] array3 = array2;
				foreach (string suiteName in array3)
				{
					CipherSuite suite = FindByName(suiteName);
					if (suite != null)
					{
						collection.Add(suite);
					}
				}
			}
			// When fips_compliance is false, export suites are removed; when it is true, they are
			// kept.
			if (!fips_compliance)
			{
				ObjectList collection2 = collection;
				collection = new ObjectList();
				foreach (CipherSuite item in collection2)
				{
					if (!item.IsExport())
					{
						collection.Add(item);
					}
				}
			}
			// Walks backwards so RemoveAt never shifts an unvisited element. A suite is removed if
			// its minimum version exceeds version, or if app_data_type is 12288 and its minimum is
			// below 772. E.g. version 771 removes the three 0x304 suites and keeps those built
			// with 0x303, 0x301 or the default 768.
			for (int num = collection.Count - 1; num >= 0; num--)
			{
				CipherSuite suite2 = (CipherSuite)collection[num];
				if (suite2.minProtocolVersion > version)
				{
					collection.RemoveAt(num);
				}
				else if (app_data_type == 12288 && suite2.minProtocolVersion < 772)
				{
					collection.RemoveAt(num);
				}
			}
			// Keeps only suites whose exact name is in the permitted list for the current
			// GetAllowedSuiteNames result.
			if (filter_on_tls13)
			{
				for (int num2 = collection.Count - 1; num2 >= 0; num2--)
				{
					CipherSuite suite3 = (CipherSuite)collection[num2];
					if (!GetAllowedSuiteNames().Contains(suite3.name))
					{
						collection.RemoveAt(num2);
					}
				}
			}
			// Copies the surviving ids in list order; an empty list gives an empty array, not
			// null.
			array = new int[collection.Count];
			for (int num3 = 0; num3 < array.Length; num3++)
			{
				array[num3] = ((CipherSuite)collection[num3]).id;
			}
			return array;
		}

		/// <summary>
		/// Returns a fresh clone, so keys, MAC state and engines set by one caller never reach the
		/// registry instance or another caller's copy. Unknown ids give null.
		/// </summary>
		public static CipherSuite GetSuiteById(int suiteId)
		{
			CipherSuite suite = (CipherSuite)CoreUtilities.SyncGet(suitesById, suiteId);
			if (suite != null)
			{
				return suite.Clone();
			}
			return null;
		}

		/// <summary>
		/// Walks the peer's offered ids in order and keeps those that pass the name, export and
		/// certificate checks. It then returns the first kept suite with minimum version 772 when
		/// tls13_ok holds, otherwise the first whose minimum version is at most ver. Returns the
		/// shared registry instance, or null.
		/// </summary>
		public static CipherSuite SelectSuite(int[] cs, Certificate2 certs, ObjectList group_ids, string cipherstring, bool hasEc, bool export_ok, bool tls13_ok, int ver)
		{
			// A "*" anywhere means "any default suite"; otherwise suites must match one of the
			// semicolon-separated names.
			bool flag = cipherstring.IndexOf("*", StringComparison.Ordinal) >= 0;
			string[] array = StringUtil.Split(cipherstring, ";", true);
			ObjectList collection = new ObjectList();
			// Curve id of the certificate's key for key kinds 3 and 4; it stays -1 for no
			// certificate or other kinds.
			int num = -1;
			if (certs != null && certs.GetKeyAlgorithmKind() == 3)
			{
				// Key kind 3 reads the curve from the certificate's EC parameters.
				num = EccKeyExchange.ToEccCurveId(((EccCurveParams)CertificateBuilder.ExportEcParameters(certs)).Curve);
			}
			else if (certs != null && certs.GetKeyAlgorithmKind() == 4)
			{
				// Key kind 4 reads the curve from the certificate's Ed parameters.
				num = EccKeyExchange.ToEccCurveId(((EccCurveParams)CertificateBuilder.ExportEdParameters(certs)).Curve);
			}
			bool flag2 = false;
			bool flag3 = false;
			// flag2 records whether any offered group is an ECDHE group, and flag3 whether the
			// certificate's own curve was offered. A null group_ids leaves both false, so no
			// EC-certificate suite can be chosen.
			for (int i = 0; group_ids != null && i < group_ids.Count; i++)
			{
				int num2 = (int)group_ids[i];
				if (ClientHandshake.IsEcdheGroupId(num2))
				{
					flag2 = true;
				}
				if (num2 == num)
				{
					flag3 = true;
				}
			}
			for (int j = 0; j < cs.Length; j++)
			{
				// Looks up the shared registry instance, not a clone.
				CipherSuite suite = (CipherSuite)CoreUtilities.SyncGet(suitesById, cs[j]);
				// Skips ids with no registered suite, and suites for which StringUtil._H5A holds
				// between their key-exchange name and "DH".
				if (suite == null || StringUtil._H5A(suite.GetKeyExchangeName(), "DH"))
				{
					continue;
				}
				if (!export_ok && suite.IsExport())
				{
					continue;
				}
				if (flag || suite.MatchesAnyName(array))
				{
					// Under a wildcard, only suites in the default list qualify.
					if (flag && !IsDefaultSuite(suite.GetName()))
					{
						continue;
					}
					// Anonymous suites need no certificate when hasEc is false. When hasEc is true
					// they fall through to the certificate checks below.
					if (suite.IsAnonymousKeyExchange() && !hasEc)
					{
						collection.Add(suite);
					}
					else
					{
						// Every other path needs a certificate.
						if (certs == null)
						{
							continue;
						}
						// With tls13_ok, a suite with minimum version 772 is accepted whatever the
						// certificate's key kind; these suites have key-exchange code 0 and match
						// none of the checks below.
						if (tls13_ok && suite.minProtocolVersion == 772)
						{
							collection.Add(suite);
						}
						else if (certs.GetKeyAlgorithmKind() == 1 && suite.HasRsaSignature())
						{
							// Reached for a key-kind-1 certificate with a suite for which
							// HasRsaSignature is true.
							collection.Add(suite);
						}
						else if (certs.GetKeyAlgorithmKind() == 2 && suite.IsDsaSignature())
						{
							// Reached for a key-kind-2 certificate with a suite for which
							// IsDsaSignature is true.
							collection.Add(suite);
						}
						else if (((certs.GetKeyAlgorithmKind() == 3 || certs.GetKeyAlgorithmKind() == 4) && suite.IsEllipticCurveKeyExchange()) & flag2 && (!suite.IsEcdhStatic() | flag3))
						{
							// Reached only for a kind 3 or 4 certificate with an EC key-exchange
							// suite, when some ECDHE group was offered. For static codes 13, 14
							// and 15, the certificate's curve must also be among the groups. The
							// single & and | evaluate both sides, which gives the same result here
							// because every operand is a plain boolean or a predicate without side
							// effects.
							collection.Add(suite);
						}
					}
				}
			}
			if (collection.Count > 0)
			{
				// TLS 1.3 preference overrides peer order. E.g. if the candidates are
				// ECDHE_RSA_AES_128_GCM_SHA256 then TLS_AES_128_GCM_SHA256 and tls13_ok holds, the
				// second is returned.
				if (tls13_ok)
				{
					for (int k = 0; k < collection.Count; k++)
					{
						CipherSuite suite2 = (CipherSuite)collection[k];
						if (suite2.minProtocolVersion == 772)
						{
							return suite2;
						}
					}
				}
				// Otherwise the first candidate in peer order whose minimum version is at most
				// ver; if none qualifies, null.
				for (int l = 0; l < collection.Count; l++)
				{
					CipherSuite suite3 = (CipherSuite)collection[l];
					if (suite3.minProtocolVersion <= ver)
					{
						return suite3;
					}
				}
			}
			return null;
		}

		public string ToString17()
		{
			// Name followed by the id in hex inside parentheses, as formatted by
			// StringUtil.ToHexPadded(id, 2, false).
			return string.Concat(name, " (0x", StringUtil.ToHexPadded(id, 2, false), ")");
		}

		public CipherSuite Clone()
		{
			// Copies only the descriptor. Keys, IV, additionalData and engine state are not
			// carried over, and the constructor gives the copy fresh engines.
			return new CipherSuite(name, id, keyExchange, hashId, cipherName, keySize * 8, prfHash, protocolMask, minProtocolVersion);
		}

		/// <summary>
		/// Linear scan over the registry's keys in Hashtable order, which does not affect the
		/// result because registered names are distinct. The comparison is string.Equals, ordinal
		/// and case-sensitive. Returns the shared instance, not a clone, and a null suiteName
		/// throws at Equals.
		/// </summary>
		private static CipherSuite FindByName(string suiteName)
		{
			IEnumerator enumerator = CoreUtilities.GetDictionaryKeyEnumerator(suitesById);
			while (enumerator.MoveNext())
			{
				int num = (int)enumerator.Current;
				CipherSuite suite = (CipherSuite)CoreUtilities.SyncGet(suitesById, num);
				if (suiteName.Equals(suite.GetName()))
				{
					return suite;
				}
			}
			return null;
		}

		/// <summary>
		/// Tests the name against each default suite with StringUtil._H5A and returns at the first
		/// hit.
		/// </summary>
		private static bool IsDefaultSuite(string suiteName)
		{
			for (int i = 0; i < defaultSuites.Count; i++)
			{
				CipherSuite suite = (CipherSuite)defaultSuites[i];
				if (StringUtil._H5A(suiteName, suite.GetName()))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// One-shot HMAC over data with key, using the algorithm chosen by
		/// GetHmacAlgorithmName(hash).
		/// </summary>
		public static byte[] ComputeHmac(int hash, byte[] key, byte[] data)
		{
			return CryptoEngine.ComputeHmac(GetHmacAlgorithmName(hash), key, data);
		}

		/// <summary>
		/// Expands secret by chaining HMAC blocks: each block is HMAC(secret, previous block ‖
		/// raw_label ‖ counter byte), and blocks are concatenated until req_length bytes exist.
		/// E.g. with SHA256 (32-byte blocks) and req_length 48, two blocks give 64 bytes, and the
		/// first 48 are returned. Any exception is rethrown wrapped in PdfException.
		/// </summary>
		public static byte[] Prf(int p_hash, byte[] secret, byte[] raw_label, int req_length)
		{
			try
			{
				CryptoEngine engine = new CryptoEngine();
				engine.InitializeHmac(GetHmacAlgorithmName(p_hash), secret);
				// The loop bound is the larger of req_length and the HMAC size; every round adds
				// at least one byte, so the loop always reaches req_length first.
				int num = req_length;
				if (engine.GetHmacSize() > num)
				{
					num = engine.GetHmacSize();
				}
				// A zero or negative req_length becomes that bound, which is then the HMAC size,
				// so the caller gets exactly one block.
				if (req_length <= 0)
				{
					req_length = num;
				}
				ByteBuffer output = new ByteBuffer();
				byte[] array = new byte[0];
				for (int i = 1; i <= num; i++)
				{
					// Each round's input is built from the previous block (empty on the first
					// round), then the label, then the counter.
					ByteBuffer block = new ByteBuffer(array);
					block.AppendAll(raw_label);
					// The counter starts at 1 and keeps only its low 8 bits, so round 256 would
					// repeat counter 0.
					block.AppendByte((byte)(i & 0xFF));
					// Resets the single engine so each block is computed over its own input only.
					engine.ResetImpl();
					engine.UpdateHmac(block.ToByteArray(), true);
					byte[] array2 = engine.FinishHmac();
					output.AppendAll(array2);
					// Stops as soon as enough bytes exist, so no extra HMAC is computed.
					if (output.Size() >= req_length)
					{
						break;
					}
					array = array2;
				}
				// Trims the last block, so the result is exactly req_length bytes long.
				return output.GetRange(0, req_length);
			}
			catch (Exception ex)
			{
				throw new PdfException(ex);
			}
		}

		/// <summary>
		/// Builds the info bytes for DeriveKey: a 16-bit p_hash, a one-byte length for o_finished
		/// plus label, those two byte strings, then a one-byte length for extra and extra itself.
		/// Both length fields are single bytes, so o_finished plus label and extra are each
		/// expected to stay below 256 bytes.
		/// </summary>
		public static byte[] EncodeKdfInfo(byte[] label, int p_hash, byte[] extra, byte[] o_finished)
		{
			TlsBuffer buffer = new TlsBuffer();
			buffer.WriteUInt16(p_hash);
			buffer.WriteByte(o_finished.Length + label.Length);
			buffer.WriteBytes(o_finished);
			buffer.WriteBytes(label);
			buffer.WriteByte(extra.Length);
			buffer.WriteBytes(extra);
			return buffer.ToByteArray();
		}

		/// <summary>
		/// Passes its arguments into EncodeKdfInfo shifted: c_finished becomes the label,
		/// o_finished becomes extra, and o_payload is written first. So the encoding reads p_hash,
		/// len(o_payload)+len(c_finished), o_payload, c_finished, len(o_finished), o_finished.
		/// p_hash is both the encoded length and the number of bytes Prf returns, keyed by
		/// master_hash under d_hash.
		/// </summary>
		public static byte[] DeriveKey(int d_hash, byte[] master_hash, byte[] c_finished, byte[] o_finished, int p_hash, byte[] o_payload)
		{
			byte[] raw_label = EncodeKdfInfo(c_finished, p_hash, o_finished, o_payload);
			return Prf(d_hash, master_hash, raw_label, p_hash);
		}

		/// <summary>
		/// Uses the HMAC size of d_hash as the output length, e.g. 32 bytes for hash 3
		/// (HMACSHA256).
		/// </summary>
		public static byte[] DeriveKeyWithHashSize(int d_hash, byte[] master_hash, byte[] c_finished, byte[] o_finished, byte[] o_payload)
		{
			return DeriveKey(d_hash, master_hash, c_finished, o_finished, CryptoEngine.GetHmacSizeByName(GetHmacAlgorithmName(d_hash)), o_payload);
		}

		/// <summary>
		/// True for 49153–49177 (0xC001–0xC019) and 49187–49202 (0xC023–0xC032). Ids in between,
		/// such as the SRP suites 49178–49186, are not counted.
		/// </summary>
		public static bool IsEcdhCipherId(int suiteId)
		{
			if (suiteId >= 49153 && suiteId <= 49177)
			{
				return true;
			}
			if (suiteId >= 49187 && suiteId <= 49202)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// True as soon as one offered id falls in those ranges; an empty array gives false.
		/// </summary>
		public static bool ContainsEcdhCipher(int[] cs)
		{
			for (int i = 0; i < cs.Length; i++)
			{
				if (IsEcdhCipherId(cs[i]))
				{
					return true;
				}
			}
			return false;
		}
	}
}

/*
 * Maps between dotted object identifier strings and algorithm names. The constants give the OIDs
 * as named values. The static helpers translate digest OIDs to lowercase hash names and back, pick
 * an RSA key-wrap or signature scheme name from an OID, and give cipher key sizes in bits. Every
 * lookup compares strings exactly, so an OID must be passed in plain dotted form.
 */
using PdfSigning2;
using System;

namespace PdfSigning2
{
	/// <summary>
	/// Holds only constants and static helpers and has no instance state.
	/// </summary>
	internal class ObjectIdentifiers
	{
		public const string DsaOid = "1.2.840.10040.4.1";

		public const string DsaWithSha1Oid = "1.2.840.10040.4.3";

		public const string DsaWithSha256Oid = "2.16.840.1.101.3.4.3.2";

		public const string RsaEncryptionOid = "1.2.840.113549.1.1.1";

		public const string Md2WithRsaOid = "1.2.840.113549.1.1.2";

		public const string Md5WithRsaOid = "1.2.840.113549.1.1.4";

		public const string Sha1WithRsaOid = "1.2.840.113549.1.1.5";

		public const string Mgf1Oid = "1.2.840.113549.1.1.8";

		public const string PSpecifiedOid = "1.2.840.113549.1.1.9";

		public const string RsaSsaPssOid = "1.2.840.113549.1.1.10";

		public const string Sha256WithRsaOid = "1.2.840.113549.1.1.11";

		public const string Sha384WithRsaOid = "1.2.840.113549.1.1.12";

		public const string Sha512WithRsaOid = "1.2.840.113549.1.1.13";

		public const string Sha224WithRsaOid = "1.2.840.113549.1.1.14";

		public const string RsaesOaepOid = "1.2.840.113549.1.1.7";

		public const string EcPublicKeyOid = "1.2.840.10045.2.1";

		public const string EcdsaWithSha1Oid = "1.2.840.10045.4.1";

		public const string EcdsaWithSha224Oid = "1.2.840.10045.4.3.1";

		public const string EcdsaWithSha256Oid = "1.2.840.10045.4.3.2";

		public const string EcdsaWithSha384Oid = "1.2.840.10045.4.3.3";

		public const string EcdsaWithSha512Oid = "1.2.840.10045.4.3.4";

		public const string X25519Oid = "1.3.101.110";

		public const string X448Oid = "1.3.101.111";

		public const string Ed25519Oid = "1.3.101.112";

		public const string Ed448Oid = "1.3.101.113";

		public const string P256CurveOid = "1.2.840.10045.3.1.7";

		public const string P384CurveOid = "1.3.132.0.34";

		public const string P521CurveOid = "1.3.132.0.35";

		public const string DataContentOid = "1.2.840.113549.1.7.1";

		public const string EnvelopedDataOid = "1.2.840.113549.1.7.3";

		public const string SignedDataOid = "1.2.840.113549.1.7.2";

		public const string EncryptedDataOid = "1.2.840.113549.1.7.6";

		public const string SmimeId23Oid = "1.2.840.113549.1.9.16.1.23";

		public const string TstInfoOid = "1.2.840.113549.1.9.16.1.4";

		public const string UnstructuredNameOid = "1.2.840.113549.1.9.2";

		public const string ContentTypeOid = "1.2.840.113549.1.9.3";

		public const string MessageDigestOid = "1.2.840.113549.1.9.4";

		public const string SigningTimeOid = "1.2.840.113549.1.9.5";

		public const string UnstructuredAddressOid = "1.2.840.113549.1.9.8";

		public const string SmimeCapabilitiesOid = "1.2.840.113549.1.9.15";

		public const string SmimeId1Is9Oid = "1.2.840.113549.1.9.16.1.9";

		public const string SmimeId0Is11Oid = "1.2.840.113549.1.9.16.0.11";

		public const string SmimeId3Is8Oid = "1.2.840.113549.1.9.16.3.8";

		public const string FriendlyNameOid = "1.2.840.113549.1.9.20";

		public const string LocalKeyIdOid = "1.2.840.113549.1.9.21";

		public const string X509CertTypeOid = "1.2.840.113549.1.9.22.1";

		public const string Pkcs12KeyBagOid = "1.2.840.113549.1.12.1.1";

		public const string Pkcs12ShroudedKeyBagOid = "1.2.840.113549.1.12.1.2";

		public const string Pkcs12CertBagOid = "1.2.840.113549.1.12.1.3";

		public const string Pkcs12CrlBagOid = "1.2.840.113549.1.12.1.4";

		public const string Pkcs12SecretBagOid = "1.2.840.113549.1.12.1.5";

		public const string Pkcs12SafeContentsBagOid = "1.2.840.113549.1.12.1.6";

		public const string Pkcs12X509CertBagOid = "1.2.840.113549.1.12.10.1.1";

		public const string Pkcs12SdsiCertBagOid = "1.2.840.113549.1.12.10.1.2";

		public const string Pkcs12X509CrlBagOid = "1.2.840.113549.1.12.10.1.3";

		public const string Md5Oid = "1.2.840.113549.2.5";

		public const string HmacSha1Oid = "1.2.840.113549.2.7";

		public const string HmacSha256Oid = "1.2.840.113549.2.9";

		public const string Rc2CbcOid = "1.2.840.113549.3.2";

		public const string Rc4Oid = "1.2.840.113549.3.4";

		public const string TripleDesCbcOid = "1.2.840.113549.3.7";

		public const string MicrosoftLocalKeySetOid = "1.3.6.1.4.1.311.17.1";

		public const string MicrosoftUpnOid = "1.3.6.1.4.1.311.20.2.3";

		public const string MicrosoftExtensionOid = "1.3.6.1.4.1.311.25.1";

		public const string PkixExtension12Is3Oid = "1.3.6.1.5.5.7.12.3";

		public const string DesCbcOid = "1.3.14.3.2.7";

		/// <summary>
		/// RsaOaepParameters compares against the same SHA-1 string as its default and omission
		/// test, using a literal rather than this constant.
		/// </summary>
		public const string Sha1Oid = "1.3.14.3.2.26";

		public const string Sha1WithRsaOiwOid = "1.3.14.3.2.29";

		public const string Sha256Oid = "2.16.840.1.101.3.4.2.1";

		public const string Sha384Oid = "2.16.840.1.101.3.4.2.2";

		public const string Sha512Oid = "2.16.840.1.101.3.4.2.3";

		public const string Sha224Oid = "2.16.840.1.101.3.4.2.4";

		/// <summary>
		/// This is the arc shared by the AES OIDs below; no helper here matches it on its own.
		/// </summary>
		public const string AesOid = "2.16.840.1.101.3.4.1";

		public const string Aes128CbcOid = "2.16.840.1.101.3.4.1.2";

		public const string Aes192CbcOid = "2.16.840.1.101.3.4.1.22";

		public const string Aes256CbcOid = "2.16.840.1.101.3.4.1.42";

		/// <summary>
		/// AlgorithmIdentifier2 decodes the parameters of these three GCM OIDs with PbeParameters2.
		/// KeySizeFromOid does not list them or the CCM OIDs, so it returns -1 for all six.
		/// </summary>
		public const string Aes128GcmOid = "2.16.840.1.101.3.4.1.6";

		public const string Aes192GcmOid = "2.16.840.1.101.3.4.1.26";

		public const string Aes256GcmOid = "2.16.840.1.101.3.4.1.46";

		public const string Aes128CcmOid = "2.16.840.1.101.3.4.1.7";

		public const string Aes192CcmOid = "2.16.840.1.101.3.4.1.27";

		public const string Aes256CcmOid = "2.16.840.1.101.3.4.1.47";

		public const string SmimeAuthEnvelopedOid = "1.2.840.113549.1.9.16.3.18";

		public const string CommonNameOid = "2.5.4.3";

		public const string SurnameOid = "2.5.4.4";

		public const string SerialNumberOid = "2.5.4.5";

		public const string CountryNameOid = "2.5.4.6";

		public const string LocalityNameOid = "2.5.4.7";

		public const string StateOrProvinceNameOid = "2.5.4.8";

		public const string StreetAddressOid = "2.5.4.9";

		public const string OrganizationNameOid = "2.5.4.10";

		public const string OrganizationalUnitNameOid = "2.5.4.11";

		public const string TitleOid = "2.5.4.12";

		public const string PostalCodeOid = "2.5.4.17";

		public const string TelephoneNumberOid = "2.5.4.20";

		public const string GivenNameOid = "2.5.4.42";

		public const string InitialsOid = "2.5.4.43";

		public const string OrganizationIdentifierOid = "2.5.4.97";

		public const string UserIdOid = "0.9.2342.19200300.100.1.1";

		public const string MailOid = "0.9.2342.19200300.100.1.3";

		public const string EmailAddressOid = "1.2.840.113549.1.9.1";

		public const string DomainComponentOid = "0.9.2342.19200300.100.1.25";

		public const string SubjectKeyIdentifierOid = "2.5.29.14";

		public const string KeyUsageOid = "2.5.29.15";

		public const string SubjectAlternativeNameOid = "2.5.29.17";

		public const string BasicConstraintsOid = "2.5.29.19";

		public const string CrlDistributionPointsOid = "2.5.29.31";

		public const string CertificatePoliciesOid = "2.5.29.32";

		public const string AuthorityKeyIdentifierOid = "2.5.29.35";

		public const string ExtendedKeyUsageOid = "2.5.29.37";

		public const string AuthorityInfoAccessOid = "1.3.6.1.5.5.7.1.1";

		public const string OcspOid = "1.3.6.1.5.5.7.48.1";

		public const string CaIssuersOid = "1.3.6.1.5.5.7.48.2";

		public const string ExtensionRequestOid = "1.2.840.113549.1.9.14";

		/// <summary>
		/// The four scheme names below are the values returned by KeyWrapNameFromOid and
		/// SignatureSchemeNameFromOid.
		/// </summary>
		public const string RsaesOaepName = "RSAES-OAEP";

		public const string RsaesPkcs1v15Name = "RSAES-PKCS1-v1_5";

		public const string RsaSsaPssName = "RSASSA-PSS";

		public const string RsaSsaPkcs1v15Name = "RSASSA-PKCS1-v1_5";

		/// <summary>
		/// Runs the same lookup as HashNameFromOid, but any exception, including the unknown-OID
		/// EngineException or a null argument, yields an empty string.
		/// </summary>
		public static string HashNameFromOidOrEmpty(string oid)
		{
			try
			{
				return ObjectIdentifiers.HashNameFromOid(oid);
			}
			catch (Exception)
			{
				return "";
			}
		}

		/// <summary>
		/// Accepts bare digest OIDs as well as the RSA and DSA signature OIDs that name a digest,
		/// and returns the digest's lowercase name. Example: 1.2.840.113549.1.1.11 and
		/// 2.16.840.1.101.3.4.2.1 both give sha256. Any other string throws EngineException 508,
		/// and a null oid throws on the first Equals call.
		/// </summary>
		public static string HashNameFromOid(string oid)
		{
			if (oid.Equals("1.2.840.113549.2.5"))
			{
				return "md5";
			}
			if (oid.Equals("1.3.14.3.2.26") || oid.Equals("1.2.840.113549.1.1.5"))
			{
				return "sha1";
			}
			if (oid.Equals("2.16.840.1.101.3.4.2.1") || oid.Equals("1.2.840.113549.1.1.11") || oid.Equals("2.16.840.1.101.3.4.3.2"))
			{
				return "sha256";
			}
			if (oid.Equals("2.16.840.1.101.3.4.2.2") || oid.Equals("1.2.840.113549.1.1.12"))
			{
				return "sha384";
			}
			if (oid.Equals("2.16.840.1.101.3.4.2.3") || oid.Equals("1.2.840.113549.1.1.13"))
			{
				return "sha512";
			}
			if (oid.Equals("2.16.840.1.101.3.4.2.4") || oid.Equals("1.2.840.113549.1.1.14"))
			{
				return "sha224";
			}
			throw new EngineException(508, "Unknown hash oid:" + oid);
		}

		/// <summary>
		/// Reverse lookup that ignores case and accepts names with or without a hyphen: SHA-256 and
		/// sha256 both give 2.16.840.1.101.3.4.2.1. Only bare digest OIDs come back, so a signature
		/// OID passed through HashNameFromOid and then back here becomes its digest OID.
		/// </summary>
		public static string HashOidFromName(string name)
		{
			if (StringHelper.EqualsIgnoreCase(name, "md5"))
			{
				return "1.2.840.113549.2.5";
			}
			if (StringHelper.EqualsIgnoreCase(name, "sha1") || StringHelper.EqualsIgnoreCase(name, "sha-1"))
			{
				return "1.3.14.3.2.26";
			}
			if (StringHelper.EqualsIgnoreCase(name, "sha256") || StringHelper.EqualsIgnoreCase(name, "sha-256"))
			{
				return "2.16.840.1.101.3.4.2.1";
			}
			if (StringHelper.EqualsIgnoreCase(name, "sha384") || StringHelper.EqualsIgnoreCase(name, "sha-384"))
			{
				return "2.16.840.1.101.3.4.2.2";
			}
			if (StringHelper.EqualsIgnoreCase(name, "sha512") || StringHelper.EqualsIgnoreCase(name, "sha-512"))
			{
				return "2.16.840.1.101.3.4.2.3";
			}
			if (StringHelper.EqualsIgnoreCase(name, "sha224") || StringHelper.EqualsIgnoreCase(name, "sha-224"))
			{
				return "2.16.840.1.101.3.4.2.4";
			}
			// Unrecognised names throw with the same code 508 as the forward lookup.
			throw new EngineException(508, "Unknown hash oid:" + name);
		}

		/// <summary>
		/// Only the RSAES-OAEP OID yields the OAEP name; every other string, known or not, falls
		/// back to the PKCS #1 v1.5 name.
		/// </summary>
		public static string KeyWrapNameFromOid(string oid)
		{
			if (oid.Equals("1.2.840.113549.1.1.7"))
			{
				return "RSAES-OAEP";
			}
			return "RSAES-PKCS1-v1_5";
		}

		/// <summary>
		/// Follows the same fallback pattern: only the RSASSA-PSS OID gives the PSS name, and
		/// anything else gives the PKCS #1 v1.5 signature name.
		/// </summary>
		public static string SignatureSchemeNameFromOid(string oid)
		{
			if (oid.Equals("1.2.840.113549.1.1.10"))
			{
				return "RSASSA-PSS";
			}
			return "RSASSA-PKCS1-v1_5";
		}

		/// <summary>
		/// Returns the key size in bits for the listed cipher OIDs and -1 for any other. Example:
		/// the triple-DES CBC OID gives 192 and the DES CBC OID gives 64.
		/// </summary>
		public static int KeySizeFromOid(string oid)
		{
			if (oid.Equals("1.2.840.113549.3.2"))
			{
				// RC2-CBC reports 128 here, independent of the key-size code that Rc2CbcParameters
				// may carry.
				return 128;
			}
			if (oid.Equals("1.2.840.113549.3.7"))
			{
				return 192;
			}
			if (oid.Equals("1.3.14.3.2.7"))
			{
				return 64;
			}
			if (oid.Equals("1.2.840.113549.3.4"))
			{
				return 128;
			}
			if (oid.Equals("2.16.840.1.101.3.4.1.2"))
			{
				return 128;
			}
			if (oid.Equals("2.16.840.1.101.3.4.1.22"))
			{
				return 192;
			}
			if (oid.Equals("2.16.840.1.101.3.4.1.42"))
			{
				return 256;
			}
			// Callers can test for -1 to detect an OID that is not listed above.
			return -1;
		}
	}
}

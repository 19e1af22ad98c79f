/*
 * Central table of dotted object identifier strings for algorithms, curves, content types, bag
 * types, name attributes and certificate extensions, plus static helpers that translate between
 * them and names. HashNameFromOid and HashOidFromName convert digest identifiers to lower-case
 * names and back. The padding helpers pick an RSA scheme name from a single OID, and
 * KeySizeFromOid gives a cipher key length in bits. Every lookup is an exact, case-sensitive
 * string comparison against these constants, so an OID must arrive in exactly this dotted form to
 * match.
 */
using System;
namespace PdfSigning
{
    class AlgorithmNameNormalizer
    {
        /// <summary>
        /// DSA key and DSA signature identifiers. DsaSha256Oid is the only one of them that
        /// HashNameFromOid recognises.
        /// </summary>
        public const string DsaKeyOid = "1.2.840.10040.4.1";
        public const string DsaSha1Oid = "1.2.840.10040.4.3";
        public const string DsaSha256Oid = "2.16.840.1.101.3.4.3.2";
        /// <summary>
        /// RSA key, padding and RSA-with-digest signature identifiers. HashNameFromOid maps the
        /// SHA-1 and SHA-2 signature OIDs here to digest names, but RsaMd2Oid and RsaMd5Oid make it
        /// throw.
        /// </summary>
        public const string RsaEncryptionOid = "1.2.840.113549.1.1.1";
        public const string RsaMd2Oid = "1.2.840.113549.1.1.2";
        public const string RsaMd5Oid = "1.2.840.113549.1.1.4";
        public const string RsaSha1Oid = "1.2.840.113549.1.1.5";
        public const string RsaMgf1Oid = "1.2.840.113549.1.1.8";
        public const string RsaPSpecifiedOid = "1.2.840.113549.1.1.9";
        public const string RsaPssOid = "1.2.840.113549.1.1.10";
        public const string RsaSha256Oid = "1.2.840.113549.1.1.11";
        public const string RsaSha384Oid = "1.2.840.113549.1.1.12";
        public const string RsaSha512Oid = "1.2.840.113549.1.1.13";
        public const string RsaSha224Oid = "1.2.840.113549.1.1.14";
        public const string RsaOaepOid = "1.2.840.113549.1.1.7";
        /// <summary>
        /// Elliptic-curve key and signature identifiers. HashNameFromOid recognises none of them,
        /// so passing one throws error 508.
        /// </summary>
        public const string EcPublicKeyOid = "1.2.840.10045.2.1";
        public const string EcdsaOid = "1.2.840.10045.4.1";
        public const string EcdsaSha1Oid = "1.2.840.10045.4.3.1";
        public const string EcdsaSha224Oid = "1.2.840.10045.4.3.2";
        public const string EcdsaSha256Oid = "1.2.840.10045.4.3.3";
        public const string EcdsaSha384Oid = "1.2.840.10045.4.3.4";
        /// <summary>
        /// Identifiers for the X25519, X448, Ed25519 and Ed448 key types; no helper in this class
        /// reads them.
        /// </summary>
        public const string X25519Oid = "1.3.101.110";
        public const string X448Oid = "1.3.101.111";
        public const string Ed25519Oid = "1.3.101.112";
        public const string Ed448Oid = "1.3.101.113";
        /// <summary>
        /// Named-curve identifiers; no helper in this class compares against them.
        /// </summary>
        public const string P256CurveOid = "1.2.840.10045.3.1.7";
        public const string P384CurveOid = "1.3.132.0.34";
        public const string P521CurveOid = "1.3.132.0.35";
        /// <summary>
        /// Content-type and attribute-type identifiers from the PKCS #7 and PKCS #9 arcs. They are
        /// lookup values only, and no method here compares against them.
        /// </summary>
        public const string Pkcs7DataOid = "1.2.840.113549.1.7.1";
        public const string Pkcs7EnvelopedOid = "1.2.840.113549.1.7.3";
        public const string Pkcs7SignedOid = "1.2.840.113549.1.7.2";
        public const string Pkcs7EncryptedOid = "1.2.840.113549.1.7.6";
        public const string SmimeAttrOid = "1.2.840.113549.1.9.16.1.23";
        public const string TstInfoOid = "1.2.840.113549.1.9.16.1.4";
        public const string UnstructuredNameOid = "1.2.840.113549.1.9.2";
        public const string ContentTypeOid = "1.2.840.113549.1.9.3";
        public const string MessageDigestOid = "1.2.840.113549.1.9.4";
        public const string SigningTimeOid = "1.2.840.113549.1.9.5";
        public const string CounterSignatureOid = "1.2.840.113549.1.9.8";
        public const string SmimeCapabilitiesOid = "1.2.840.113549.1.9.15";
        public const string SigningCertificateOid = "1.2.840.113549.1.9.16.1.9";
        public const string SmimeOtherOid = "1.2.840.113549.1.9.16.0.11";
        public const string SmimeSigningOid = "1.2.840.113549.1.9.16.3.8";
        public const string FriendlyNameOid = "1.2.840.113549.1.9.20";
        public const string LocalKeyIdOid = "1.2.840.113549.1.9.21";
        public const string X509CertificateBagOid = "1.2.840.113549.1.9.22.1";
        /// <summary>
        /// Password-based encryption identifiers under the PKCS #12 arc. KeySizeFromOid does not
        /// list them, so it returns -1 for each.
        /// </summary>
        public const string PbeSha1Rc4128Oid = "1.2.840.113549.1.12.1.1";
        public const string PbeSha1Rc440Oid = "1.2.840.113549.1.12.1.2";
        public const string PbeSha1TripleDes3Oid = "1.2.840.113549.1.12.1.3";
        public const string PbeSha1TripleDes2Oid = "1.2.840.113549.1.12.1.4";
        public const string PbeSha1Rc2128Oid = "1.2.840.113549.1.12.1.5";
        public const string PbeSha1Rc240Oid = "1.2.840.113549.1.12.1.6";
        /// <summary>
        /// PKCS #12 bag types. SafeBagEntry compares its content type against these same strings
        /// written as literals.
        /// </summary>
        public const string KeyBagOid = "1.2.840.113549.1.12.10.1.1";
        public const string ShroudedKeyBagOid = "1.2.840.113549.1.12.10.1.2";
        public const string CertBagOid = "1.2.840.113549.1.12.10.1.3";
        /// <summary>
        /// HashNameFromOid accepts only the bare MD5 OID from this group; the HMAC identifiers are
        /// not mapped to any name.
        /// </summary>
        public const string Md5Oid = "1.2.840.113549.2.5";
        public const string HmacSha1Oid = "1.2.840.113549.2.7";
        public const string HmacSha256Oid = "1.2.840.113549.2.9";
        /// <summary>
        /// Symmetric cipher identifiers that KeySizeFromOid maps to key lengths.
        /// </summary>
        public const string Rc2CbcOid = "1.2.840.113549.3.2";
        public const string Rc4Oid = "1.2.840.113549.3.4";
        public const string TripleDesCbcOid = "1.2.840.113549.3.7";
        /// <summary>
        /// Identifiers under the 1.3.6.1.4.1 private-enterprise arc; no helper in this class reads
        /// them.
        /// </summary>
        public const string LocalKeySetOid = "1.3.6.1.4.1.311.17.1";
        public const string MsUpnOid = "1.3.6.1.4.1.311.20.2.3";
        public const string MsDomainOid = "1.3.6.1.4.1.311.25.1";
        public const string PkixPrivateOid = "1.3.6.1.5.5.7.12.3";
        public const string DesCbcOid = "1.3.14.3.2.7";
        /// <summary>
        /// Bare digest identifiers. HashOidFromName always returns one of these and never a
        /// signature OID.
        /// </summary>
        public const string Sha1Oid = "1.3.14.3.2.26";
        /// <summary>
        /// Sha1RsaSignOid is not among the OIDs that HashNameFromOid accepts for sha1, so passing
        /// it throws.
        /// </summary>
        public const string Sha1RsaSignOid = "1.3.14.3.2.29";
        public const string Sha256Oid = "2.16.840.1.101.3.4.2.1";
        public const string Sha384Oid = "2.16.840.1.101.3.4.2.2";
        public const string Sha512Oid = "2.16.840.1.101.3.4.2.3";
        public const string Sha224Oid = "2.16.840.1.101.3.4.2.4";
        /// <summary>
        /// AES arc plus the CBC, GCM and CCM modes. Only the three CBC identifiers get key sizes in
        /// KeySizeFromOid; the others give -1.
        /// </summary>
        public const string AesArcOid = "2.16.840.1.101.3.4.1";
        public const string Aes128CbcOid = "2.16.840.1.101.3.4.1.2";
        public const string Aes192CbcOid = "2.16.840.1.101.3.4.1.22";
        public const string Aes256CbcOid = "2.16.840.1.101.3.4.1.42";
        public const string Aes128GcmOid = "2.16.840.1.101.3.4.1.6";
        public const string Aes192GcmOid = "2.16.840.1.101.3.4.1.26";
        public const string Aes256GcmOid = "2.16.840.1.101.3.4.1.46";
        public const string Aes128CcmOid = "2.16.840.1.101.3.4.1.7";
        public const string Aes192CcmOid = "2.16.840.1.101.3.4.1.27";
        public const string Aes256CcmOid = "2.16.840.1.101.3.4.1.47";
        public const string SmimeEncryptionOid = "1.2.840.113549.1.9.16.3.18";
        /// <summary>
        /// Attribute types for name components such as common name, country and organisation, plus
        /// e-mail and domain-component types.
        /// </summary>
        public const string CommonNameOid = "2.5.4.3";
        public const string SurnameOid = "2.5.4.4";
        public const string SerialNumberOid = "2.5.4.5";
        public const string CountryOid = "2.5.4.6";
        public const string LocalityOid = "2.5.4.7";
        public const string StateOid = "2.5.4.8";
        public const string StreetOid = "2.5.4.9";
        public const string OrganizationOid = "2.5.4.10";
        public const string OrganizationalUnitOid = "2.5.4.11";
        public const string TitleOid = "2.5.4.12";
        public const string PostalCodeOid = "2.5.4.17";
        public const string TelephoneOid = "2.5.4.20";
        public const string GivenNameOid = "2.5.4.42";
        public const string InitialsOid = "2.5.4.43";
        public const string OrganizationIdentifierOid = "2.5.4.97";
        public const string UidOid = "0.9.2342.19200300.100.1.1";
        public const string MailOid = "0.9.2342.19200300.100.1.3";
        public const string EmailAddressOid = "1.2.840.113549.1.9.1";
        public const string DomainComponentOid = "0.9.2342.19200300.100.1.25";
        /// <summary>
        /// Certificate extension and access-method identifiers, kept for lookup only.
        /// </summary>
        public const string SubjectKeyIdOid = "2.5.29.14";
        public const string KeyUsageOid = "2.5.29.15";
        public const string SubjectAltNameOid = "2.5.29.17";
        public const string BasicConstraintsOid = "2.5.29.19";
        public const string CrlDistPointsOid = "2.5.29.31";
        public const string CertPoliciesOid = "2.5.29.32";
        public const string AuthorityKeyIdOid = "2.5.29.35";
        public const string ExtendedKeyUsageOid = "2.5.29.37";
        public const string AuthorityInfoAccessOid = "1.3.6.1.5.5.7.1.1";
        public const string OcspOid = "1.3.6.1.5.5.7.48.1";
        public const string CaIssuersOid = "1.3.6.1.5.5.7.48.2";
        public const string ExtensionRequestOid = "1.2.840.113549.1.9.14";
        /// <summary>
        /// Wraps HashNameFromOid and turns any exception into an empty string. An unknown OID and a
        /// null OID both end up here, because a null fails at oid.Equals inside the call.
        /// </summary>
        public static string HashNameFromOidSafe(string oid)
        {
            try
            {
                return HashNameFromOid(oid);
            }
            catch (Exception)
            {
                return "";
            }
        }
        /// <summary>
        /// Tests the OID against each digest family in turn and accepts both the bare digest OID
        /// and the matching RSA signature OID, so RsaSha384Oid and Sha384Oid both give sha384. The
        /// sha256 branch also accepts DsaSha256Oid. Anything else, including RsaMd5Oid, throws
        /// PdfException 508, and a null oid throws at the first Equals call.
        /// </summary>
        public static string HashNameFromOid(string oid)
        {
            if (oid.Equals(Md5Oid))
            {
                return "md5";
            }
            if (oid.Equals(Sha1Oid) || oid.Equals(RsaSha1Oid))
            {
                return "sha1";
            }
            if (oid.Equals(Sha256Oid) || oid.Equals(RsaSha256Oid) || oid.Equals(DsaSha256Oid))
            {
                return "sha256";
            }
            if (oid.Equals(Sha384Oid) || oid.Equals(RsaSha384Oid))
            {
                return "sha384";
            }
            if (oid.Equals(Sha512Oid) || oid.Equals(RsaSha512Oid))
            {
                return "sha512";
            }
            if (oid.Equals(Sha224Oid) || oid.Equals(RsaSha224Oid))
            {
                return "sha224";
            }
            throw new PdfException(508, "Unknown hash oid:" + oid);
        }
        /// <summary>
        /// Comparison is case-insensitive and accepts names with or without the hyphen, such as
        /// sha256 or SHA-256; md5 has only one accepted spelling. The result is always the bare
        /// digest OID, so RsaSha256Oid passed through HashNameFromOid and back gives Sha256Oid, not
        /// the signature OID. Unknown names throw PdfException 508.
        /// </summary>
        public static string HashOidFromName(string name)
        {
            if (StringUtil.EqualsIgnoreCase(name, "md5"))
            {
                return Md5Oid;
            }
            if (StringUtil.EqualsIgnoreCase(name, "sha1") || StringUtil.EqualsIgnoreCase(name, "sha-1"))
            {
                return Sha1Oid;
            }
            if (StringUtil.EqualsIgnoreCase(name, "sha256") || StringUtil.EqualsIgnoreCase(name, "sha-256"))
            {
                return Sha256Oid;
            }
            if (StringUtil.EqualsIgnoreCase(name, "sha384") || StringUtil.EqualsIgnoreCase(name, "sha-384"))
            {
                return Sha384Oid;
            }
            if (StringUtil.EqualsIgnoreCase(name, "sha512") || StringUtil.EqualsIgnoreCase(name, "sha-512"))
            {
                return Sha512Oid;
            }
            if (StringUtil.EqualsIgnoreCase(name, "sha224") || StringUtil.EqualsIgnoreCase(name, "sha-224"))
            {
                return Sha224Oid;
            }
            throw new PdfException(508, "Unknown hash oid:" + name);
        }
        /// <summary>
        /// Only RsaOaepOid yields the OAEP name. Every other OID, including non-RSA ones, falls
        /// through to the PKCS #1 v1.5 encryption name.
        /// </summary>
        public static string EncryptionPaddingName(string oid)
        {
            if (oid.Equals(RsaOaepOid))
            {
                return RsaesOaepName;
            }
            return RsaesPkcs1Name;
        }
        /// <summary>
        /// Only RsaPssOid gives the PSS name, so RsaSha256Oid or any unknown OID gives
        /// RSASSA-PKCS1-v1_5.
        /// </summary>
        public static string SignaturePaddingName(string oid)
        {
            if (oid.Equals(RsaPssOid))
            {
                return RsassaPssName;
            }
            return RsassaPkcs1Name;
        }
        /// <summary>
        /// Returns the key length in bits; for example, Aes192CbcOid and TripleDesCbcOid both give
        /// 192 and DesCbcOid gives 64. RC2 reports 128 here without reading any Rc2Parameters. Any
        /// unlisted OID, including the AES GCM and CCM ones, returns -1, so callers must check for
        /// that value.
        /// </summary>
        public static int KeySizeFromOid(string oid)
        {
            if (oid.Equals(Rc2CbcOid))
            {
                return 128;
            }
            if (oid.Equals(TripleDesCbcOid))
            {
                return 192;
            }
            if (oid.Equals(DesCbcOid))
            {
                return 64;
            }
            if (oid.Equals(Rc4Oid))
            {
                return 128;
            }
            if (oid.Equals(Aes128CbcOid))
            {
                return 128;
            }
            if (oid.Equals(Aes192CbcOid))
            {
                return 192;
            }
            if (oid.Equals(Aes256CbcOid))
            {
                return 256;
            }
            return -1;
        }
        /// <summary>
        /// Scheme names returned by EncryptionPaddingName and SignaturePaddingName.
        /// </summary>
        public const string RsaesOaepName = "RSAES-OAEP";
        public const string RsaesPkcs1Name = "RSAES-PKCS1-v1_5";
        public const string RsassaPssName = "RSASSA-PSS";
        public const string RsassaPkcs1Name = "RSASSA-PKCS1-v1_5";
        public AlgorithmNameNormalizer()
        {
        }
    }
}

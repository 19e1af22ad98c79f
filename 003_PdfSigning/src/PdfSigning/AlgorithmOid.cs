/*
 * Translates between short algorithm names and dotted object-identifier strings using one fixed
 * static table of name/OID pairs. NameToOid and OidToName each scan that table front to back and
 * return the first match. Both return their input unchanged when nothing matches, so callers may
 * pass either form and still get a usable string. Because several names share one OID, the reverse
 * lookup returns whichever of those names comes first in the table.
 */
using System;

namespace PdfSigning
{
    /// <summary>
    /// Maps algorithm names to their object identifiers and back.
    /// </summary>
    internal class AlgorithmOid
    {
        /// <summary>
        /// Only some of these constants appear in KnownAlgorithms. RsaEncryptionOid, RsaOaepOid,
        /// Mgf1Oid, Md4Oid, Rc5CbcOid and AesRootOid are not in the table, so OidToName returns
        /// them unchanged.
        /// </summary>
        public const string RsaEncryptionOid = "1.2.840.113549.1.1.1";
        public const string Md2WithRsaOid = "1.2.840.113549.1.1.2";
        public const string Md4WithRsaOid = "1.2.840.113549.1.1.3";
        public const string Md5WithRsaOid = "1.2.840.113549.1.1.4";
        public const string Sha1WithRsaOid = "1.2.840.113549.1.1.5";
        public const string RsaOaepOid = "1.2.840.113549.1.1.6";
        public const string Mgf1Oid = "1.2.840.113549.1.1.8";
        public const string Md2Oid = "1.2.840.113549.2.2";
        public const string Md4Oid = "1.2.840.113549.2.4";
        public const string Md5Oid = "1.2.840.113549.2.5";
        public const string Rc2CbcOid = "1.2.840.113549.3.2";
        public const string Rc4Oid = "1.2.840.113549.3.4";
        public const string TripleDesOid = "1.2.840.113549.3.7";
        public const string Rc5CbcOid = "1.2.840.113549.3.9";
        public const string Sha1Oid = "1.3.14.3.2.26";
        public const string DesCbcOid = "1.3.14.3.2.7";
        public const string AesRootOid = "2.16.840.1.101.3.4.1";
        public const string AesGcm128Oid = "2.16.840.1.101.3.4.1.6";
        public const string AesGcm192Oid = "2.16.840.1.101.3.4.1.26";
        public const string AesGcm256Oid = "2.16.840.1.101.3.4.1.46";
        public const string AesCbc128Oid = "2.16.840.1.101.3.4.1.2";
        public const string AesCbc192Oid = "2.16.840.1.101.3.4.1.22";
        public const string AesCbc256Oid = "2.16.840.1.101.3.4.1.42";
        public const string Sha256Oid = "2.16.840.1.101.3.4.2.1";
        public const string Sha384Oid = "2.16.840.1.101.3.4.2.2";
        public const string Sha512Oid = "2.16.840.1.101.3.4.2.3";
        public const string Sha224Oid = "2.16.840.1.101.3.4.2.4";

        public string Name = "";
        public string Oid = "";

        public AlgorithmOid(string name, string oid)
        {
            Name = name;
            Oid = oid;
        }

        /// <summary>
        /// Returns the object identifier for a known algorithm name, or the input unchanged.
        /// </summary>
        internal static string NameToOid(string name)
        {
            // A null or empty name is returned as is, so null in gives null out rather than an
            // exception.
            if (name == null || name.Length <= 0)
            {
                return name;
            }
            // The match uses string.Equals, which is ordinal and case-sensitive. "SHA-256" and
            // "SHA256" both map to Sha256Oid, but "sha256" matches nothing and comes back
            // unchanged.
            for (int i = 0; i < KnownAlgorithms.Length; i++)
            {
                if (name.Equals(KnownAlgorithms[i].Name))
                {
                    return KnownAlgorithms[i].Oid;
                }
            }
            return name;
        }

        /// <summary>
        /// Returns the algorithm name for a known object identifier, or the input unchanged.
        /// </summary>
        internal static string OidToName(string oid)
        {
            if (oid == null || oid.Length <= 0)
            {
                return oid;
            }
            // Several names share an OID, so the first table entry wins: Rc2CbcOid gives "RC2",
            // DesCbcOid "DES", TripleDesOid "3DES", AesCbc128Oid "AES" and Sha256Oid "SHA256". A
            // round trip is therefore not always the identity: NameToOid("RC2CBC40") followed by
            // OidToName yields "RC2".
            for (int i = 0; i < KnownAlgorithms.Length; i++)
            {
                if (oid.Equals(KnownAlgorithms[i].Oid))
                {
                    return KnownAlgorithms[i].Name;
                }
            }
            return oid;
        }

        /// <summary>
        /// Entry order matters to OidToName, which returns the first name listed for a shared OID.
        /// Moving an alias such as "AESCBC128" above "AES" would change what that lookup returns.
        /// </summary>
        private static AlgorithmOid[] KnownAlgorithms = new AlgorithmOid[]
        {
            new AlgorithmOid("RC2", Rc2CbcOid),
            new AlgorithmOid("RC2CBC40", Rc2CbcOid),
            new AlgorithmOid("RC2CBC64", Rc2CbcOid),
            new AlgorithmOid("RC2CBC128", Rc2CbcOid),
            new AlgorithmOid("SHA1", Sha1Oid),
            new AlgorithmOid("MD2", Md2Oid),
            new AlgorithmOid("MD5", Md5Oid),
            new AlgorithmOid("MD2RSA", Md2WithRsaOid),
            new AlgorithmOid("MD4RSA", Md4WithRsaOid),
            new AlgorithmOid("MD5RSA", Md5WithRsaOid),
            new AlgorithmOid("SHA1RSA", Sha1WithRsaOid),
            new AlgorithmOid("RC2CBC", Rc2CbcOid),
            new AlgorithmOid("RC4", Rc4Oid),
            new AlgorithmOid("DES", DesCbcOid),
            new AlgorithmOid("3DES", TripleDesOid),
            new AlgorithmOid("DESCBC", DesCbcOid),
            new AlgorithmOid("3DESCBC", TripleDesOid),
            new AlgorithmOid("DES_EDE3_CBC", TripleDesOid),
            new AlgorithmOid("AES", AesCbc128Oid),
            new AlgorithmOid("AESCBC128", AesCbc128Oid),
            new AlgorithmOid("AESCBC192", AesCbc192Oid),
            new AlgorithmOid("AESCBC256", AesCbc256Oid),
            new AlgorithmOid("AESGCM", AesGcm128Oid),
            new AlgorithmOid("AESGCM128", AesGcm128Oid),
            new AlgorithmOid("AESGCM192", AesGcm192Oid),
            new AlgorithmOid("AESGCM256", AesGcm256Oid),
            new AlgorithmOid("SHA256", Sha256Oid),
            new AlgorithmOid("SHA-256", Sha256Oid),
            new AlgorithmOid("SHA384", Sha384Oid),
            new AlgorithmOid("SHA-384", Sha384Oid),
            new AlgorithmOid("SHA512", Sha512Oid),
            new AlgorithmOid("SHA-512", Sha512Oid),
            new AlgorithmOid("SHA224", Sha224Oid),
            new AlgorithmOid("SHA-224", Sha224Oid)
        };
    }
}

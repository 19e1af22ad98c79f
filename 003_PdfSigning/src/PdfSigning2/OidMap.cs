namespace PdfSigning2
{
    using System;

    /// <summary>
    /// Maps algorithm names to dotted OIDs in both directions; several names share one OID, so
    /// ToName returns whichever entry comes first in the table.
    /// </summary>
    internal class OidMap
    {
        public const String RsaEncryption     = "1.2.840.113549.1.1.1";
        public const String Md2WithRsa     = "1.2.840.113549.1.1.2";
        public const String Md4WithRsa     = "1.2.840.113549.1.1.3";		
        public const String Md5WithRsa     = "1.2.840.113549.1.1.4";		
        public const String Sha1WithRsa     = "1.2.840.113549.1.1.5";		
        public const String RsaOaep     = "1.2.840.113549.1.1.6";		
        public const String Mgf1     = "1.2.840.113549.1.1.8";		
        public const String Md2     = "1.2.840.113549.2.2";		
        public const String Md4     = "1.2.840.113549.2.4";		
        public const String Md5     = "1.2.840.113549.2.5";		
        public const String Rc2Cbc     = "1.2.840.113549.3.2";		
        public const String Rc4     = "1.2.840.113549.3.4";		
        public const String TripleDesCbc     = "1.2.840.113549.3.7";
        public const String Rc5Cbc    = "1.2.840.113549.3.9";		
        public const String Sha1    = "1.3.14.3.2.26";		
        public const String DesCbc    = "1.3.14.3.2.7";		
        public const String Aes   = "2.16.840.1.101.3.4.1";		
        public const String AesGcm   = "2.16.840.1.101.3.4.1.6";		
        public const String AesGcm192   = "2.16.840.1.101.3.4.1.26";		
        public const String AesGcm256   = "2.16.840.1.101.3.4.1.46";
        public const String AesCbc128    = "2.16.840.1.101.3.4.1.2";		
        public const String AesCbc192    = "2.16.840.1.101.3.4.1.22";		
        public const String AesCbc256    = "2.16.840.1.101.3.4.1.42";

        public const String Sha256    = "2.16.840.1.101.3.4.2.1";		
        public const String Sha384    = "2.16.840.1.101.3.4.2.2";
        public const String Sha512   = "2.16.840.1.101.3.4.2.3";		
        public const String Sha224   = "2.16.840.1.101.3.4.2.4";		

        public String Name = "", Oid = "";


        public OidMap(String name, String oid)
        {
            this.Name = name;
            this.Oid = oid;
        }

        /// <summary>
        /// Returns the OID for an exact, case-sensitive name match; an unknown, null or empty name
        /// comes back unchanged, so callers may pass an OID straight through.
        /// </summary>
        internal static String ToOid(String name)
        {
            if (name != null && name.Length > 0)
            {
                for (int i = 0; i < (Entries).Length; i++)
                {
                    if (name.Equals((Entries)[i].Name))
                    {
                        return (Entries)[i].Oid;
                    }
                }
            }
            return name;
        }

        /// <summary>
        /// Reverse lookup picks the first matching entry, so "1.2.840.113549.3.2" maps to "RC2" and
        /// never to the RC2CBC variants listed after it.
        /// </summary>
        internal static String ToName(String oid)
        {
            if (oid != null && oid.Length > 0)
            {
                for (int i = 0; i < (Entries).Length; i++)
                {
                    if (oid.Equals((Entries)[i].Oid))
                    {
                        return (Entries)[i].Name;
                    }
                }
            }
            return oid;
        }

        /// <summary>
        /// Order matters for ToName: the first entry with a given OID decides the name returned.
        /// "AES" maps to the 128-bit CBC OID, not the bare AES arc.
        /// </summary>
        private static OidMap[] Entries = new OidMap[] {
			new OidMap("RC2","1.2.840.113549.3.2"),
			new OidMap("RC2CBC40","1.2.840.113549.3.2"),
			new OidMap("RC2CBC64","1.2.840.113549.3.2"),
			new OidMap("RC2CBC128","1.2.840.113549.3.2"),
			new OidMap("SHA1","1.3.14.3.2.26"),
			new OidMap("MD2","1.2.840.113549.2.2"),
			new OidMap("MD5","1.2.840.113549.2.5"),
			new OidMap("MD2RSA","1.2.840.113549.1.1.2"),
			new OidMap("MD4RSA","1.2.840.113549.1.1.3"),
			new OidMap("MD5RSA","1.2.840.113549.1.1.4"),
			new OidMap("SHA1RSA","1.2.840.113549.1.1.5"),				
			new OidMap("RC2CBC","1.2.840.113549.3.2"),
			new OidMap("RC4","1.2.840.113549.3.4"),
			new OidMap("DES","1.3.14.3.2.7"),
			new OidMap("3DES","1.2.840.113549.3.7"),			
			new OidMap("DESCBC","1.3.14.3.2.7"),
			new OidMap("3DESCBC","1.3.14.3.2.7"),
			new OidMap("DES_EDE3_CBC","1.2.840.113549.3.7"),
            new OidMap("AES","2.16.840.1.101.3.4.1.2"),
            new OidMap("AESCBC128","2.16.840.1.101.3.4.1.2"),
            new OidMap("AESCBC192","2.16.840.1.101.3.4.1.22"),
            new OidMap("AESCBC256","2.16.840.1.101.3.4.1.42"),
            new OidMap("AESGCM","2.16.840.1.101.3.4.1.6"),
            new OidMap("AESGCM128","2.16.840.1.101.3.4.1.6"),
            new OidMap("AESGCM192","2.16.840.1.101.3.4.1.26"),
            new OidMap("AESGCM256","2.16.840.1.101.3.4.1.46"),
            new OidMap("SHA256","2.16.840.1.101.3.4.2.1"),
            new OidMap("SHA-256", "2.16.840.1.101.3.4.2.1"),
            new OidMap("SHA384","2.16.840.1.101.3.4.2.2"),
            new OidMap("SHA-384", "2.16.840.1.101.3.4.2.2"),
            new OidMap("SHA512","2.16.840.1.101.3.4.2.3"),
            new OidMap("SHA-512", "2.16.840.1.101.3.4.2.3"),
            new OidMap("SHA224","2.16.840.1.101.3.4.2.4"),
            new OidMap("SHA-224", "2.16.840.1.101.3.4.2.4")
		};
    }
}

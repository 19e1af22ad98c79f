/*
 * Derives e bytes of PBKDF2 key material through BCrypt, using a hash-algorithm handle from a
 * static cache shared by all calls.
 */
namespace PdfSigning
{
    using System.Security.Cryptography;

    internal class Pbkdf2Derivation
    {
        private static AlgorithmHandleCache _algorithmCache = new AlgorithmHandleCache();

        public static byte[] DerivePbkdf2Key(int a, string b, byte[] c, byte[] d, int e)
        {
            string pszHashFunction;
            // Only the four exact upper-case HMACSHA names are accepted, so "hmacsha256" throws.
            // Each name maps to the BCrypt name of its hash.
            if ("HMACSHA1" == b)
            {
                pszHashFunction = BCryptNative2.Sha1Algorithm;
            }
            else if ("HMACSHA384" == b)
            {
                pszHashFunction = BCryptNative2.Sha384Algorithm;
            }
            else if ("HMACSHA256" == b)
            {
                pszHashFunction = BCryptNative2.Sha256Algorithm;
            }
            else
            {
                if ("HMACSHA512" != b)
                {
                    throw new CryptographicException("Unsupported PBKDF2 hash algorithm in FIPS compliant mode: " + b);
                }
                pszHashFunction = BCryptNative2.Sha512Algorithm;
            }
            byte[] pbResult = new byte[e];
            int errorCode = BCryptNative2.DeriveKeyPbkdf2(_algorithmCache.GetAlgorithmHandle(pszHashFunction), c, c.Length, d, d.Length, a, pbResult, e, 0);
            // A nonzero native status throws PdfException with code 0x3ed and the status in its
            // message.
            if (errorCode != 0)
            {
                throw new PdfException(0x3ed, "Derive Key Error: " + errorCode.ToString());
            }
            return pbResult;
        }
    }
}

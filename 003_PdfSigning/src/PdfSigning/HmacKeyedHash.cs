/*
 * Exposes a keyed hash through IStreamWriter. WriteNamed picks and keys the algorithm. WriteRange
 * feeds data and, on the final block, stores the digest that ReadAll returns. FlushAll
 * reinitializes the algorithm for reuse. WriteNamed must run before the other calls, which use
 * _algorithm directly.
 */
namespace PdfSigning
{
    using System;
    using System.Security.Cryptography;

    internal class HmacKeyedHash : IStreamWriter
    {
        private KeyedHashAlgorithm _algorithm;
        private byte[] _hash = new byte[0];

        public void WriteNamed(string a, byte[] b)
        {
            this._algorithm = null;
            // Names are matched case-insensitively. HMACSHA1 uses the framework class everywhere.
            // The SHA-2 variants use BCryptKeyedHashBase subclasses, only on Windows with major
            // version above 5 and not Windows CE; any other name throws.
            string str = a.ToLower();
            if (str.Equals("hmacsha1"))
            {
                this._algorithm = new HMACSHA1();
            }
            if (SecurityProviderBase.IsWindows() && ((Environment.OSVersion.Version.Major > 5) && (Environment.OSVersion.Platform != PlatformID.WinCE)))
            {
                if (str.Equals("hmacsha256"))
                {
                    this._algorithm = new HmacSha256Hash();
                }
                if (str.Equals("hmacsha384"))
                {
                    this._algorithm = new HmacSha384Hash();
                }
                if (str.Equals("hmacsha512"))
                {
                    this._algorithm = new HmacSha512Hash();
                }
            }
            if (this._algorithm == null)
            {
                throw new CryptographicException("Could not create keyed hash algorithm: \"" + a + "\" not supported.");
            }
            this._algorithm.Key = b;
            this._algorithm.Initialize();
        }

        public byte[] ReadAll() => 
            this._hash;

        public void WriteRange(byte[] a, int b, int c, bool d)
        {
            if (d)
            {
                this._algorithm.TransformFinalBlock(a, b, c);
                this._hash = this._algorithm.Hash;
            }
            else
            {
                this._algorithm.TransformBlock(a, b, c, null, 0);
            }
        }

        public void FlushAll()
        {
            this._algorithm.Initialize();
        }
    }
}

/*
 * Performs RSA encryption, decryption, signing and verification through an NCrypt key handle, and
 * reads the key back as RSAParameters by parsing the exported key blob. Each native call that
 * produces data is made twice: first with a null buffer to learn the output length, then with an
 * array of that length. The crypto methods require keyHandle to be set and throw otherwise.
 * ExportKeyBlob generates a key when none exists, and EnsureExportable imports parameters, enables
 * plaintext export and reads the full private blob back. CheckStatus turns native failures into
 * PdfException messages, except in VerifyRsa, which reports them as false.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace PdfSigning
{
    internal partial class CngRsa : AsymmetricAlgorithm, IRsaKeyOps
    {
        private static string algorithmName = "RSA";

        /// <summary>
        /// Zero means no key. The encrypt, decrypt, sign and verify methods throw while it is zero.
        /// </summary>
        private IntPtr keyHandle = IntPtr.Zero;

        /// <summary>
        /// Holds the parameters last read by ExportKeyBlob. GetRsaParameters returns this field
        /// without consulting the key.
        /// </summary>
        private RSAParameters rsaParameters;

        public void SetRsaParameters(RSAParameters parameters)
        {
            ImportKeyParameters(parameters);
        }

        public RSAParameters GetRsaParameters()
        {
            return rsaParameters;
        }

        public RSAParameters GetRsaParametersFor(int keySize)
        {
            // Always requests the private parts. keySize only matters when no key exists yet.
            return ExportKeyBlob(keySize, true);
        }

        public RSAParameters ExportKeyBlob(int keySize, bool includePrivate)
        {
            // keySize is used only here, so an existing key is exported at whatever size it
            // already has.
            if (keyHandle == IntPtr.Zero)
            {
                GenerateKey(keySize);
            }
            // Overwrites the cached field, so afterwards the returned struct and GetRsaParameters
            // agree.
            ReadKeyBlob(includePrivate, ref rsaParameters);
            return rsaParameters;
        }

        private void ReadKeyBlob(bool includePrivate, ref RSAParameters parameters)
        {
            uint status = 0u;
            int blobLength = 0;
            // The blob type names are passed as strings to the export call: the full private form
            // for private export and the public form otherwise.
            string blobType = includePrivate ? "RSAFULLPRIVATEBLOB" : "RSAPUBLICBLOB";
            // This is the size query: a null buffer returns the required length in blobLength.
            status = NCryptNative.ExportKey(keyHandle, IntPtr.Zero, blobType, IntPtr.Zero, null, 0, out blobLength, 0);
            if (status != 0)
            {
                CheckStatus(status);
            }
            byte[] array = new byte[blobLength];
            status = NCryptNative.ExportKey(keyHandle, IntPtr.Zero, blobType, IntPtr.Zero, array, array.Length, out blobLength, 0);
            if (status != 0)
            {
                CheckStatus(status);
            }
            // The caller's struct is reset first, so any part that is absent from the blob stays
            // null.
            parameters = default(RSAParameters);
            // If no magic matches, text stays empty and the blob is parsed like a public one.
            string text = "";
            int offset = 0;
            if (ByteBuffer.RegionMatches(array, 0, BCryptNative2.RsaFullPrivateBlobMagic, offset, 4))
            {
                text = BCryptNative2.RsaFullPrivateBlob;
            }
            else if (ByteBuffer.RegionMatches(array, 0, BCryptNative2.RsaPrivateBlobMagic, offset, 4))
            {
                text = BCryptNative2.RsaPrivateBlob;
            }
            else if (ByteBuffer.RegionMatches(array, 0, BCryptNative2.RsaPublicBlobMagic, offset, 4))
            {
                text = BCryptNative2.RsaPublicBlob;
            }
            offset += 4;
            // This 4-byte field is read and skipped. The header is four 4-byte fields, then two
            // more prime lengths that only private blobs use.
            StringUtil.ReadLittleEndian(array, offset, 4);
            offset += 4;
            // The header fields are little-endian 4-byte lengths. The key values after them are
            // copied as stored, without byte reversal.
            int exponentLength = (int)StringUtil.ReadLittleEndian(array, offset, 4);
            offset += 4;
            int modulusLength = (int)StringUtil.ReadLittleEndian(array, offset, 4);
            offset += 4;
            int prime1Length = 0;
            int prime2Length = 0;
            // Every blob kind carries the prime-length fields, but only the two private blob kinds
            // use them. For other kinds the 8 bytes are skipped.
            if (text == BCryptNative2.RsaFullPrivateBlob || text == BCryptNative2.RsaPrivateBlob)
            {
                prime1Length = (int)StringUtil.ReadLittleEndian(array, offset, 4);
                offset += 4;
                prime2Length = (int)StringUtil.ReadLittleEndian(array, offset, 4);
                offset += 4;
            }
            else
            {
                offset += 8;
            }
            // The values follow the header back to back. For a full private blob with a 3-byte
            // exponent, a 256-byte modulus and 128-byte primes, the exponent starts at 24 and the
            // modulus at 27. P follows at 283, Q at 411, DP at 539, DQ at 667, InverseQ at 795 and
            // D at 923, for 1179 bytes in total.
            parameters.Exponent = new byte[exponentLength];
            Array.Copy(array, offset, parameters.Exponent, 0, exponentLength);
            offset += exponentLength;
            parameters.Modulus = new byte[modulusLength];
            Array.Copy(array, offset, parameters.Modulus, 0, modulusLength);
            offset += modulusLength;
            if (text == BCryptNative2.RsaFullPrivateBlob || text == BCryptNative2.RsaPrivateBlob)
            {
                parameters.P = new byte[prime1Length];
                Array.Copy(array, offset, parameters.P, 0, prime1Length);
                offset += prime1Length;
                parameters.Q = new byte[prime2Length];
                Array.Copy(array, offset, parameters.Q, 0, prime2Length);
                offset += prime2Length;
                // Only the full private blob carries the CRT values and D. The plain private blob
                // ends after Q, so those fields stay null.
                if (text == BCryptNative2.RsaFullPrivateBlob)
                {
                    parameters.DP = new byte[prime1Length];
                    Array.Copy(array, offset, parameters.DP, 0, prime1Length);
                    offset += prime1Length;
                    parameters.DQ = new byte[prime2Length];
                    Array.Copy(array, offset, parameters.DQ, 0, prime2Length);
                    offset += prime2Length;
                    parameters.InverseQ = new byte[prime1Length];
                    Array.Copy(array, offset, parameters.InverseQ, 0, prime1Length);
                    offset += prime1Length;
                    // D is as long as the modulus, while DP, DQ and InverseQ use the prime
                    // lengths.
                    parameters.D = new byte[modulusLength];
                    Array.Copy(array, offset, parameters.D, 0, modulusLength);
                }
            }
        }

        /// <summary>
        /// Encrypts with the key handle, using either OAEP with a normalized hash name and the
        /// given label, or PKCS#1 padding. label must be non-null when useOaep is set, because its
        /// Length is read.
        /// </summary>
        public byte[] EncryptRsaData(byte[] input, bool useOaep, byte[] label, string hashAlgorithm, string options)
        {
            byte[] array = null;
            int resultLength = 0;
            uint status = 0u;
            if (keyHandle == IntPtr.Zero)
            {
                throw new PdfException("Specified RSA keys are invalid.");
            }
            if (useOaep)
            {
                BCryptNative2.OaepPaddingInfo paddingInfo = default(BCryptNative2.OaepPaddingInfo);
                // An unrecognised hash name becomes an empty string here rather than causing an
                // error.
                paddingInfo._tx = NormalizeHashName(hashAlgorithm);
                paddingInfo.Label = label;
                paddingInfo.LabelLength = label.Length;
                // The first call sizes the output and the second fills it. CheckStatus throws on
                // any non-zero status.
                status = NCryptNative.EncryptOaep(keyHandle, input, input.Length, ref paddingInfo, null, 0, out resultLength, NCryptNative.PadOaepFlag);
                if (status != 0)
                {
                    CheckStatus(status);
                }
                array = new byte[resultLength];
                status = NCryptNative.EncryptOaep(keyHandle, input, input.Length, ref paddingInfo, array, array.Length, out resultLength, NCryptNative.PadOaepFlag);
                if (status != 0)
                {
                    CheckStatus(status);
                }
            }
            else
            {
                status = NCryptNative.Encrypt(keyHandle, input, input.Length, IntPtr.Zero, null, 0, out resultLength, NCryptNative.PadPkcs1Flag);
                if (status != 0)
                {
                    CheckStatus(status);
                }
                // The returned array keeps the size that the first call reported.
                array = new byte[resultLength];
                status = NCryptNative.Encrypt(keyHandle, input, input.Length, IntPtr.Zero, array, array.Length, out resultLength, NCryptNative.PadPkcs1Flag);
                if (status != 0)
                {
                    CheckStatus(status);
                }
            }
            return array;
        }

        /// <summary>
        /// This mirrors EncryptRsaData but calls a different pair of native entry points. The same
        /// non-null label rule applies when useOaep is set.
        /// </summary>
        public byte[] DecryptRsaData(byte[] input, bool useOaep, byte[] label, string hashAlgorithm, string options)
        {
            byte[] array = null;
            int resultLength = 0;
            uint status = 0u;
            if (keyHandle == IntPtr.Zero)
            {
                throw new PdfException("Specified RSA keys are invalid.");
            }
            if (useOaep)
            {
                BCryptNative2.OaepPaddingInfo paddingInfo = default(BCryptNative2.OaepPaddingInfo);
                paddingInfo._tx = NormalizeHashName(hashAlgorithm);
                paddingInfo.Label = label;
                paddingInfo.LabelLength = label.Length;
                status = NCryptNative.DecryptOaep(keyHandle, input, input.Length, ref paddingInfo, null, 0, out resultLength, NCryptNative.PadOaepFlag);
                if (status != 0)
                {
                    CheckStatus(status);
                }
                array = new byte[resultLength];
                status = NCryptNative.DecryptOaep(keyHandle, input, input.Length, ref paddingInfo, array, array.Length, out resultLength, NCryptNative.PadOaepFlag);
                if (status != 0)
                {
                    CheckStatus(status);
                }
            }
            else
            {
                // The PKCS#1 branch passes no padding-info pointer, so the flag alone selects the
                // padding.
                status = NCryptNative.Decrypt(keyHandle, input, input.Length, IntPtr.Zero, null, 0, out resultLength, NCryptNative.PadPkcs1Flag);
                if (status != 0)
                {
                    CheckStatus(status);
                }
                array = new byte[resultLength];
                status = NCryptNative.Decrypt(keyHandle, input, input.Length, IntPtr.Zero, array, array.Length, out resultLength, NCryptNative.PadPkcs1Flag);
                if (status != 0)
                {
                    CheckStatus(status);
                }
            }
            return array;
        }

        /// <summary>
        /// Signs a hash that has already been computed. With PSS, a saltLength of -1 means the hash
        /// length; for example, a SHA-256 hash gives 32. When useHashAlgorithm is false, no hash
        /// name is passed to the native call.
        /// </summary>
        public byte[] SignRsaData(byte[] hash, string hashAlgorithm, bool usePss, string options, int saltLength, bool useHashAlgorithm)
        {
            byte[] array = null;
            uint status = 0u;
            int resultLength = 0;
            if (keyHandle == IntPtr.Zero)
            {
                throw new PdfException("Specified RSA keys are invalid.");
            }
            if (usePss)
            {
                BCryptNative2.PssPaddingInfo pssInfo = default(BCryptNative2.PssPaddingInfo);
                if (saltLength == -1)
                {
                    saltLength = hash.Length;
                }
                pssInfo.SaltLength = saltLength;
                pssInfo.HashName = (useHashAlgorithm ? NormalizeHashName(hashAlgorithm) : null);
                status = NCryptNative.SignHashPss(keyHandle, ref pssInfo, hash, hash.Length, null, 0, out resultLength, NCryptNative.PadPssFlag);
                if (status != 0)
                {
                    CheckStatus(status);
                }
                array = new byte[resultLength];
                status = NCryptNative.SignHashPss(keyHandle, ref pssInfo, hash, hash.Length, array, array.Length, out resultLength, NCryptNative.PadPssFlag);
                if (status != 0)
                {
                    CheckStatus(status);
                }
            }
            else
            {
                BCryptNative2.HashPaddingInfo hashInfo = default(BCryptNative2.HashPaddingInfo);
                hashInfo.DigestAlgorithm = (useHashAlgorithm ? NormalizeHashName(hashAlgorithm) : null);
                // The PKCS#1 branch calls NCryptNative._tld twice, first to size the output and
                // then to fill it, with the digest name held in hashInfo.
                status = NCryptNative._tld(keyHandle, ref hashInfo, hash, hash.Length, null, 0, out resultLength, NCryptNative.PadPkcs1Flag);
                if (status != 0)
                {
                    CheckStatus(status);
                }
                array = new byte[resultLength];
                status = NCryptNative._tld(keyHandle, ref hashInfo, hash, hash.Length, array, array.Length, out resultLength, NCryptNative.PadPkcs1Flag);
                if (status != 0)
                {
                    CheckStatus(status);
                }
            }
            return array;
        }

        /// <summary>
        /// Returns true only when the native verification reports status 0. Any other status,
        /// including errors, gives false instead of an exception. The salt and hash-name rules
        /// match SignRsaData, so both must be called with the same options for a signature to
        /// verify.
        /// </summary>
        public bool VerifyRsa(byte[] signature, byte[] hash, string hashAlgorithm, bool usePss, string options, int saltLength, bool useHashAlgorithm)
        {
            if (keyHandle == IntPtr.Zero)
            {
                throw new PdfException("Specified ECC keys are invalid.");
            }
            uint status = 0u;
            if (usePss)
            {
                BCryptNative2.PssPaddingInfo pssInfo = default(BCryptNative2.PssPaddingInfo);
                if (saltLength == -1)
                {
                    saltLength = hash.Length;
                }
                pssInfo.SaltLength = saltLength;
                pssInfo.HashName = (useHashAlgorithm ? NormalizeHashName(hashAlgorithm) : null);
                status = NCryptNative.VerifySignaturePss(keyHandle, ref pssInfo, hash, hash.Length, signature, signature.Length, NCryptNative.PadPssFlag);
            }
            else
            {
                BCryptNative2.HashPaddingInfo hashInfo = default(BCryptNative2.HashPaddingInfo);
                hashInfo.DigestAlgorithm = (useHashAlgorithm ? NormalizeHashName(hashAlgorithm) : null);
                status = NCryptNative.VerifySignaturePkcs1(keyHandle, ref hashInfo, hash, hash.Length, signature, signature.Length, NCryptNative.PadPkcs1Flag);
            }
            return status == 0;
        }

        /// <summary>
        /// Upper-cases the name and accepts only exact matches. So "sha256" gives "SHA256", but
        /// "SHA-256" gives an empty string, and null or empty input gives "SHA1".
        /// </summary>
        public string NormalizeHashName(string hashAlgorithm)
        {
            if (StringUtil.IsNullOrEmptyText(hashAlgorithm))
            {
                return "SHA1";
            }
            // ToUpper uses the current culture.
            hashAlgorithm = hashAlgorithm.ToUpper();
            if (hashAlgorithm.Equals("SHA1"))
            {
                return "SHA1";
            }
            if (hashAlgorithm.Equals("SHA256"))
            {
                return "SHA256";
            }
            if (hashAlgorithm.Equals("SHA384"))
            {
                return "SHA384";
            }
            if (hashAlgorithm.Equals("SHA512"))
            {
                return "SHA512";
            }
            if (hashAlgorithm.Equals("MD2"))
            {
                return "MD2";
            }
            if (hashAlgorithm.Equals("MD4"))
            {
                return "MD4";
            }
            if (hashAlgorithm.Equals("MD5"))
            {
                return "MD5";
            }
            return "";
        }

        /// <summary>
        /// Completes a key that has the modulus, exponent and both primes but lacks some private
        /// parts. It imports them, allows plaintext export on the key and reads the full private
        /// blob back into parameters. A key that is missing any public or prime part, or that
        /// already holds D, DP, DQ and InverseQ, is returned unchanged.
        /// </summary>
        public void EnsureExportable(ref RSAParameters parameters)
        {
            if (parameters.Exponent == null || parameters.Exponent.Length == 0 || parameters.Modulus == null || parameters.Modulus.Length == 0 || parameters.P == null || parameters.P.Length == 0 || parameters.Q == null || parameters.Q.Length == 0)
            {
                return;
            }
            if (parameters.D != null && parameters.D.Length != 0 && parameters.DP != null && parameters.DP.Length != 0 && parameters.DQ != null && parameters.DQ.Length != 0 && parameters.InverseQ != null && parameters.InverseQ.Length != 0)
            {
                return;
            }
            // The import must come first, because the export policy is then set on keyHandle.
            ImportKeyParameters(parameters);
            uint dwFlags = 0u;
            byte[] bytes = BitConverter.GetBytes(NCryptNative.AllowPlaintextExport);
            // Sets the "Export Policy" property on keyHandle to the plaintext-export value. A
            // non-zero status throws through CheckStatus.
            dwFlags = NCryptNative.SetProperty(keyHandle, "Export Policy", bytes, bytes.Length, 0x80000000u);
            if (dwFlags != 0)
            {
                CheckStatus(dwFlags);
            }
            // Overwrites every field of parameters, so the values passed in are replaced by those
            // the key exports.
            ReadKeyBlob(true, ref parameters);
        }

        /// <summary>
        /// Maps five known status codes to fixed messages. Any other non-zero code becomes
        /// lowercase hex without leading zeros; for example, 0xABC gives "Inner Error: 0xabc". Zero
        /// returns without effect.
        /// </summary>
        private void CheckStatus(uint status)
        {
            if (status != 0)
            {
                if (status == 0x80090026u)
                {
                    throw new PdfException("Inner Error: The supplied handle is invalid.");
                }
                if (status == 0x80090028u)
                {
                    throw new PdfException("Inner Error: The buffer supplied to a function was too small.");
                }
                if (status == 0x80090029u)
                {
                    throw new PdfException("Inner Error: The requested operation is not supported.");
                }
                if (status == 0x80090027u)
                {
                    throw new PdfException("Inner Error: The parameter is incorrect.");
                }
                if (status == 0x8010006Eu)
                {
                    throw new PdfException("Inner Error: The action was canceled by the user.");
                }
                throw new PdfException("Inner Error: 0x" + Convert.ToString(status, 16));
            }
        }

        public override string SignatureAlgorithm
        {
            get
            {
                return "RSA";
            }
        }

        /// <summary>
        /// No key exchange algorithm name is reported.
        /// </summary>
        public override string KeyExchangeAlgorithm
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Ignores its input and changes nothing.
        /// </summary>
        public override void FromXmlString(string xmlString)
        {
        }

        /// <summary>
        /// Returns an empty string whether or not private parameters are requested.
        /// </summary>
        public override string ToXmlString(bool includePrivateParameters)
        {
            return "";
        }
    }
}

/*
 * Adapts a native NCrypt ECC key to AsymmetricAlgorithm and ICryptoKeyOps for signing,
 * verification and key agreement. _parameters holds the curve id and key material, and _keyHandle
 * holds the matching native key. ImportEccParameters copies validated parameters in and imports
 * them as a blob, while CloneKeyParameters generates and exports a key when none is present.
 * Signing and verification check the parameters, call NCrypt on the handle, and convert between
 * raw and DER signatures. Small helpers map integer codes to curve, algorithm and hash names and
 * map status codes to messages.
 */
namespace PdfSigning
{
    using System;
    using System.Security.Cryptography;

    internal partial class EcDsaCng : AsymmetricAlgorithm, ICryptoKeyOps
    {
        /// <summary>
        /// Curve names that GetCurveName returns for curve ids 7 to 10.
        /// </summary>
        private static string _secp160k1Name = "secP160k1";
        private static string _secp192k1Name = "secP192k1";
        private static string _secp224k1Name = "secP224k1";
        private static string _secp256k1Name = "secP256k1";
        private static string _curveNameProperty = "ECCCurveName";
        /// <summary>
        /// These integer codes are shared with GetHashAlgorithmName and DeriveKey. Codes 0 to 5
        /// name hashes, and 8 to 10 coincide with the k1 curve ids in GetCurveName. Code 11 falls
        /// in DeriveKey's HMAC range and maps to MD5, and 12 selects TLS_PRF there.
        /// </summary>
        public const int Sha256Algorithm = 1;
        public const int Sha384Algorithm = 2;
        public const int Sha1Algorithm = 0;
        public const int Sha512Algorithm = 3;
        public const int Md2Algorithm = 4;
        public const int Md4Algorithm = 5;
        public const int Secp192k1Curve = 8;
        public const int Secp224k1Curve = 9;
        public const int Secp256k1Curve = 10;
        public const int Md5Algorithm = 11;
        public const int TlsPrfAlgorithm = 12;
        /// <summary>
        /// Key-derivation function names that DeriveKey passes to DeriveSecret.
        /// </summary>
        public static string HashPurpose = "HASH";
        public static string HmacPurpose = "HMAC";
        public static string TlsPrfPurpose = "TLS_PRF";
        public static string ConcatKdfPurpose = "SP800_56A_CONCAT";
        public static string TruncatePurpose = "TRUNCATE";
        /// <summary>
        /// GetAlgorithmName returns the three named-curve algorithms for curve ids 0 to 2 and plain
        /// ECDSA for every other id.
        /// </summary>
        private static string _ecdsaP256Algorithm = "ECDSA_P256";
        private static string _ecdsaP384Algorithm = "ECDSA_P384";
        private static string _ecdsaP521Algorithm = "ECDSA_P521";
        private static string _ecdsaAlgorithm = "ECDSA";
        /// <summary>
        /// Passed to IsValid by ImportEccParameters, so validation follows the public-only setting.
        /// </summary>
        private bool _publicOnly;
        /// <summary>
        /// A value of 1 makes SignHashWithKey return DER; any other value leaves the native raw
        /// signature.
        /// </summary>
        private int _signatureFormat;
        private IntPtr _keyHandle = IntPtr.Zero;
        private EccCurveParams _parameters = new EccCurveParams();

        public void SetKey(EccCurveParams a)
        {
            this.ImportEccParameters(a);
        }

        public EccCurveParams GetKey() => 
            this._parameters;

        /// <summary>
        /// A different curve id discards the current parameters and key, so the following clone
        /// generates a fresh key for that curve. The same id keeps the existing key.
        /// </summary>
        public EccCurveParams GetKeyAt(int a)
        {
            if (this._parameters.CurveId != a)
            {
                this._parameters = new EccCurveParams();
            }
            this._parameters.CurveId = a;
            return this.CloneKeyParameters(true);
        }

        /// <summary>
        /// Forwards to SignHashCore, so the input is treated as a hash and the result is a
        /// signature.
        /// </summary>
        public byte[] Encrypt(byte[] a) => 
            this.SignHashCore(a);

        public bool VerifyData(byte[] a, byte[] b) => 
            this.VerifyHashCore(a, b);

        public byte[] Decrypt(byte[] a, bool b, byte[] c) => 
            throw new CryptographicException("EdDSA CNG Unsupported");

        public bool Verify(byte[] a, byte[] b, bool c, byte[] d) => 
            throw new CryptographicException("EdDSA CNG Unsupported");

        public void SetSignatureOutputFormat(int a)
        {
            this._signatureFormat = a;
        }

        public void SetCurveId(int a)
        {
            this._parameters.CurveId = a;
        }

        public int GetCurveId() => 
            this._parameters.CurveId;

        public void SetPublicOnly(bool a)
        {
            this._publicOnly = a;
        }

        public bool IsPublicOnly() => 
            this._publicOnly;

        public EccCurveParams GetCurrentParameters() => 
            this._parameters;

        /// <summary>
        /// If _parameters lacks key material, a key is generated when the parameters allow it, and
        /// the private blob is read back into _parameters so later calls reuse it. The caller
        /// always gets a new EccCurveParams copied with flag a, never the cached instance.
        /// </summary>
        public EccCurveParams CloneKeyParameters(bool a)
        {
            if (!this._parameters.HasKeyMaterial())
            {
                if (!this._parameters.CanGenerateKey())
                {
                    throw new PdfException("Cannot create key with CNG.");
                }
                this.GenerateKey();
                this.ExportKeyBlob(true, this._keyHandle, ref this._parameters);
            }
            EccCurveParams o = new EccCurveParams();
            o.CopyFrom(this._parameters, a);
            return o;
        }

        public void ImportKeyHandle(IntPtr a)
        {
            this.AttachKeyHandle(a, "");
        }

        /// <summary>
        /// A provider is opened just for this import and freed right after, while _keyHandle,
        /// replaced inside ImportKeyBlob, outlives it. HasPrivateKey decides whether a private or
        /// public blob is imported.
        /// </summary>
        public void ImportEccParameters(EccCurveParams a)
        {
            if (!a.IsValid(this._publicOnly))
            {
                throw new CryptographicException("Specified ECC parameters are invalid.");
            }
            this._parameters.CopyFrom(a, true);
            IntPtr zero = IntPtr.Zero;
            this.ImportKeyBlob(this._parameters, a.HasPrivateKey(), false, ref this._keyHandle, ref zero);
            NCryptNative.FreeObject(ref zero);
        }

        /// <summary>
        /// EdDSA parameters are rejected, and the public point is required even when signing with a
        /// private key.
        /// </summary>
        public byte[] SignHashCore(byte[] a)
        {
            if (this._parameters.IsEdDsa())
            {
                throw new PdfException("EdDSA is not available in CNG.");
            }
            if (a == null)
            {
                throw new ArgumentNullException("rgbHash");
            }
            if ((this._parameters.PublicX == null) || (this._parameters.PublicY == null))
            {
                throw new CryptographicException("Specified ECC parameters are invalid.");
            }
            return this.SignHashWithKey(a);
        }

        /// <summary>
        /// Runs the same checks as SignHashCore plus a null check on the signature, whose encoding
        /// is normalized in VerifyHashWithKey.
        /// </summary>
        public bool VerifyHashCore(byte[] a, byte[] b)
        {
            if (this._parameters.IsEdDsa())
            {
                throw new PdfException("EdDSA is not available in CNG.");
            }
            if (a == null)
            {
                throw new ArgumentNullException("rgbHash");
            }
            if (b == null)
            {
                throw new ArgumentNullException("rgbSignature");
            }
            if ((this._parameters.PublicX == null) || (this._parameters.PublicY == null))
            {
                throw new CryptographicException("Specified ECC parameters are invalid.");
            }
            return this.VerifyHashWithKey(a, b);
        }

        /// <summary>
        /// X25519 and X448 are refused first. The KDF name then comes from b: 7 to 11 give HMAC, 12
        /// gives TLS_PRF, 0x63 gives TRUNCATE, and anything else gives HASH. So b = 8 selects HMAC
        /// and b = 1 selects HASH.
        /// </summary>
        public byte[] DeriveKey(EccCurveParams a, int b, byte[] c, byte[] d, byte[] e)
        {
            if (this._parameters.IsX25519() || this._parameters.IsX448())
            {
                throw new CryptographicException("X25519/X448 is not supported by CNG.");
            }
            string szFunction = HashPurpose;
            if ((b >= 7) && (b <= 11))
            {
                szFunction = HmacPurpose;
            }
            else if (b == 12)
            {
                szFunction = TlsPrfPurpose;
            }
            else if (b == 0x63)
            {
                szFunction = TruncatePurpose;
            }
            return this.DeriveSecret(a, szFunction, b, c, d, e);
        }

        public byte[] DeriveKeyEx(EccCurveParams a, string b, byte[] c, byte[] d, byte[] e, byte[] o, byte[] p) => 
            this.DeriveKeyMaterial(a, c, d, e, o, p);

        /// <summary>
        /// Signs in two NCrypt calls: the first sizes the signature, and the second writes it.
        /// </summary>
        private byte[] SignHashWithKey(byte[] a)
        {
            byte[] buffer = null;
            uint num = 0;
            int pcbResult = 0;
            if (this._keyHandle == IntPtr.Zero)
            {
                throw new PdfException("Specified ECC keys are invalid.");
            }
            num = NCryptNative.SignHash(this._keyHandle, IntPtr.Zero, a, a.Length, null, 0, out pcbResult, 0);
            if (num != 0)
            {
                this.CheckError(num);
            }
            buffer = new byte[pcbResult];
            num = NCryptNative.SignHash(this._keyHandle, IntPtr.Zero, a, a.Length, buffer, buffer.Length, out pcbResult, 0);
            if (num != 0)
            {
                this.CheckError(num);
            }
            if (this._signatureFormat == 1)
            {
                buffer = EccCurveParams.ToDerSignature(buffer);
            }
            return buffer;
        }

        private bool VerifyHashWithKey(byte[] a, byte[] b)
        {
            if (this._keyHandle == IntPtr.Zero)
            {
                throw new PdfException("Specified ECC keys are invalid.");
            }
            // The signature is converted with ToRawSignature for the current curve id before
            // NCrypt sees it. A nonzero verification status returns false rather than throwing.
            b = EccCurveParams.ToRawSignature(b, this._parameters.CurveId);
            return (NCryptNative.VerifySignature(this._keyHandle, IntPtr.Zero, a, a.Length, b, b.Length, 0) == 0);
        }

        /// <summary>
        /// Imports this object's private key and the public key a into one provider, then asks
        /// NCrypt for a secret-agreement handle. Both key handles and the provider are freed in
        /// finally, also on success, so only the returned agreement handle survives and the caller
        /// owns it.
        /// </summary>
        private IntPtr CreateSecretAgreement(EccCurveParams a)
        {
            IntPtr ptr = IntPtr.Zero;
            IntPtr handle = IntPtr.Zero;
            IntPtr phAlgorithm = IntPtr.Zero;
            IntPtr phKey = IntPtr.Zero;
            try
            {
                // The first import opens the provider into phKey. The second finds it nonzero and
                // reuses it, so both keys share one provider.
                this.ImportKeyBlob(this._parameters, true, true, ref handle, ref phKey);
                this.ImportKeyBlob(a, false, true, ref phAlgorithm, ref phKey);
                uint num = NCryptNative.SecretAgreement(handle, phAlgorithm, out ptr, 0);
                if (num != 0)
                {
                    this.CheckError(num);
                }
                return ptr;
            }
            finally
            {
                NCryptNative.FreeObject(ref phKey);
                NCryptNative.FreeObject(ref phAlgorithm);
                NCryptNative.FreeObject(ref handle);
            }
        }

        /// <summary>
        /// Exports the key at handle b as a private or public blob, chosen by a, with the two-call
        /// pattern, then parses it into c via LoadFromBlob.
        /// </summary>
        private void ExportKeyBlob(bool a, IntPtr b, ref EccCurveParams c)
        {
            uint num = 0;
            int pcbResult = 0;
            string szBlobType = a ? "ECCPRIVATEBLOB" : "ECCPUBLICBLOB";
            num = NCryptNative.ExportKey(b, IntPtr.Zero, szBlobType, IntPtr.Zero, null, 0, out pcbResult, 0);
            if (num != 0)
            {
                this.CheckError(num);
            }
            byte[] pbOutput = new byte[pcbResult];
            num = NCryptNative.ExportKey(b, IntPtr.Zero, szBlobType, IntPtr.Zero, pbOutput, pbOutput.Length, out pcbResult, 0);
            if (num != 0)
            {
                this.CheckError(num);
            }
            c.LoadFromBlob(pbOutput);
        }

        /// <summary>
        /// Builds the blob from a with flags b and c and opens the provider into e if it is still
        /// zero. The old key in d is freed before ImportKey writes a new handle into it.
        /// </summary>
        private void ImportKeyBlob(EccCurveParams a, bool b, bool c, ref IntPtr d, ref IntPtr e)
        {
            byte[] pbInput = EccCurveParams.ToBlob(a, b, c);
            this.EnsureProvider(ref e);
            NCryptNative.FreeObject(ref d);
            uint num = NCryptNative.ImportKey(e, IntPtr.Zero, b ? "ECCPRIVATEBLOB" : "ECCPUBLICBLOB", IntPtr.Zero, out d, pbInput, pbInput.Length, 0);
            if (num != 0)
            {
                this.CheckError(num);
            }
        }

        /// <summary>
        /// Opens the software key storage provider only when a is zero, so a provider the caller
        /// already holds is reused.
        /// </summary>
        private void EnsureProvider(ref IntPtr a)
        {
            uint num = 0;
            if (a.Equals(IntPtr.Zero))
            {
                num = NCryptNative.OpenStorageProvider(out a, NCryptNative.SoftwareKeyStorageProvider, 0);
                if (num != 0)
                {
                    this.CheckError(num);
                }
            }
        }

        /// <summary>
        /// Uses the same status mapping as DsaCng plus a user-cancellation code. Other nonzero
        /// codes are printed in hex, for example 0x1 gives "Inner Error: 0x1".
        /// </summary>
        private void CheckError(uint a)
        {
            if (a != 0)
            {
                if (a == 0x80090026)
                {
                    throw new PdfException("Inner Error: The supplied handle is invalid.");
                }
                if (a == 0x80090028)
                {
                    throw new PdfException("Inner Error: The buffer supplied to a function was too small.");
                }
                if (a == 0x80090029)
                {
                    throw new PdfException("Inner Error: The requested operation is not supported.");
                }
                if (a == 0x80090027)
                {
                    throw new PdfException("Inner Error: The parameter is incorrect.");
                }
                if (a == 0x8010006e)
                {
                    throw new PdfException("Inner Error: The action was canceled by the user.");
                }
                throw new PdfException("Inner Error: 0x" + Convert.ToString((long) a, 0x10));
            }
        }

        /// <summary>
        /// Curve ids 0, 1 and 2 select the P256, P384 and P521 algorithm names. Every other id,
        /// including the k1 curves, gets the generic ECDSA name.
        /// </summary>
        private string GetAlgorithmName()
        {
            if (this._parameters.CurveId == 0)
            {
                return _ecdsaP256Algorithm;
            }
            if (this._parameters.CurveId == 1)
            {
                return _ecdsaP384Algorithm;
            }
            if (this._parameters.CurveId == 2)
            {
                return _ecdsaP521Algorithm;
            }
            return _ecdsaAlgorithm;
        }

        /// <summary>
        /// Only ids 7 to 10 have a curve name; every other id gets an empty string.
        /// </summary>
        private string GetCurveName()
        {
            if (this._parameters.CurveId == 7)
            {
                return _secp160k1Name;
            }
            if (this._parameters.CurveId == 8)
            {
                return _secp192k1Name;
            }
            if (this._parameters.CurveId == 9)
            {
                return _secp224k1Name;
            }
            if (this._parameters.CurveId == 10)
            {
                return _secp256k1Name;
            }
            return "";
        }

        /// <summary>
        /// Codes 0 to 6 and 7 to 11 both map onto hash names, so 1 and 8 each give SHA256, and 6
        /// and 11 give MD5. Code 12 and any unknown code give an empty string.
        /// </summary>
        private static string GetHashAlgorithmName(int a)
        {
            switch (a)
            {
                case 0:
                case 7:
                    return "SHA1";

                case 1:
                case 8:
                    return "SHA256";

                case 2:
                case 9:
                    return "SHA384";

                case 3:
                case 10:
                    return "SHA512";

                case 4:
                    return "MD2";

                case 5:
                    return "MD4";

                case 6:
                case 11:
                    return "MD5";

                case 12:
                    return "";
            }
            return "";
        }

        /// <summary>
        /// Fixed metadata: XML import does nothing and XML export returns an empty string.
        /// </summary>
        public override string SignatureAlgorithm => 
            "ECDsa";

        public override string KeyExchangeAlgorithm => 
            null;

        public override void FromXmlString(string a)
        {
        }

        public override string ToXmlString(bool a) => 
            "";
    }
}

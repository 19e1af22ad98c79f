using System;
using System.Text;
using System.Security;
using System.Security.Cryptography;

namespace PdfSigning2 {
internal partial class CngRsaKey : System.Security.Cryptography.AsymmetricAlgorithm, IRsaKeyProvider {

    private nint keyHandle = IntPtr.Zero;
    private RSAParameters rsaParameters;
    private static string algorithmName = "RSA";

    public override string SignatureAlgorithm {
    get {
      return "RSA";
    }
}
    public override string KeyExchangeAlgorithm {
    get {
      return null;
    }
}
    public void SetRsaParameters(System.Security.Cryptography.RSAParameters parameters) {
        ImportKeyParameters(parameters);
    }

    public RSAParameters GetRsaParameters() {
        return rsaParameters;
    }

    public RSAParameters ExportRsaParameters(int keySize) {
        return ExportKeyParameters(keySize, true);
    }

    public RSAParameters ExportKeyParameters(int keySize, bool includePrivate) {
        if(keyHandle == IntPtr.Zero) {
            GenerateKey(keySize);
        }

        // Refreshes the cached rsaParameters from the key handle, so the returned value reflects
        // the key after any lazy creation above; includePrivate selects the full private blob.
        ExportKeyBlob(includePrivate, ref rsaParameters);

        return rsaParameters;
    }

    /// <summary>
    /// Reads the key as a CNG blob with the usual two-call pattern (size query, then fill), then
    /// parses it field by field; parameters is replaced, not merged.
    /// </summary>
    private void ExportKeyBlob(bool includePrivate, ref System.Security.Cryptography.RSAParameters parameters) {
        uint status = 0;
        int size = 0;
        string blobType = includePrivate ? "RSAFULLPRIVATEBLOB" : "RSAPUBLICBLOB";

        // See how large the blob is.
        status = NCryptApi.ExportKey(keyHandle, IntPtr.Zero, blobType, IntPtr.Zero, null, 0, out size, 0);
        if(status != 0) {
            CheckStatus(status);
        }

        // Get the blob.
        byte[] blob = new byte[size];
        status = NCryptApi.ExportKey(keyHandle, IntPtr.Zero, blobType, IntPtr.Zero, blob, blob.Length, out size, 0);
        if(status != 0) {
            CheckStatus(status);
        }

        // Done. Now make the blob into a RSAParameters.

        parameters = new RSAParameters();

        string keyType = "";
        int offset = 0;
        // The first four bytes are the magic, which tells which sections follow; if none matches,
        // keyType stays empty and only exponent and modulus are read.
        if(ByteBuffer2.RegionMatches(blob, 0, BCryptNative.RsaFullPrivateBlobMagic, offset, 4)) {
            keyType = BCryptNative.RsaFullPrivateBlob;
        }
        else if(ByteBuffer2.RegionMatches(blob, 0, BCryptNative.RsaPrivateBlobMagic, offset, 4)) {
            keyType = BCryptNative.RsaPrivateBlob;
        }
        else if(ByteBuffer2.RegionMatches(blob, 0, BCryptNative.RsaPublicBlobMagic, offset, 4)) {
            keyType = BCryptNative.RsaPublicBlob;
        }

        offset += 4; // blobtype

        StringHelper.ReadLittleEndian(blob, offset, 4); // version is ignored for now.
        offset += 4;

        // Header layout after magic and bit length: exponent length, modulus length, then the
        // two prime lengths, which a public blob carries as well (as zero).
        int exponentLength = (int)StringHelper.ReadLittleEndian(blob, offset, 4);
        offset += 4;
        int modulusLength = (int)StringHelper.ReadLittleEndian(blob, offset, 4);
        offset += 4;

        int pLength = (int)StringHelper.ReadLittleEndian(blob, offset, 4);
        offset += 4;
        int qLength = (int)StringHelper.ReadLittleEndian(blob, offset, 4);
        offset += 4;

        // Fields follow the header back to back in this order, so each copy advances offset by the
        // length just read.
        parameters.Exponent = new byte[exponentLength];
        Array.Copy(blob, offset, parameters.Exponent, 0, exponentLength);
        offset += exponentLength;

        parameters.Modulus = new byte[modulusLength];
        Array.Copy(blob, offset, parameters.Modulus, 0, modulusLength);
        offset += modulusLength;

        if(keyType == BCryptNative.RsaFullPrivateBlob || keyType == BCryptNative.RsaPrivateBlob) {
            parameters.P = new byte[pLength];
            Array.Copy(blob, offset, parameters.P, 0, pLength);
            offset += pLength;
            parameters.Q = new byte[qLength];
            Array.Copy(blob, offset, parameters.Q, 0, qLength);
            offset += qLength;

            // Only the full private blob carries DP, DQ and InverseQ (prime-sized) and D
            // (modulus-sized).
            if(keyType == BCryptNative.RsaFullPrivateBlob) {
                parameters.DP = new byte[pLength];
                Array.Copy(blob, offset, parameters.DP, 0, pLength);
                offset += pLength;
                parameters.DQ = new byte[qLength];
                Array.Copy(blob, offset, parameters.DQ, 0, qLength);
                offset += qLength;

                parameters.InverseQ = new byte[pLength];
                Array.Copy(blob, offset, parameters.InverseQ, 0, pLength);
                offset += pLength;

                parameters.D = new byte[modulusLength];
                Array.Copy(blob, offset, parameters.D, 0, modulusLength);
            }
        }
    }

    /// <summary>
    /// useOaep selects OAEP, with label and hashAlgorithm; otherwise PKCS#1 v1.5 is used.
    /// Both paths ask for the output size first, then encrypt into a buffer of exactly that size.
    /// </summary>
    public byte[] EncryptRsaData(byte[] data, bool useOaep, byte[] label, string hashAlgorithm, string mgfHashAlgorithm) {
        byte[] result = null;
        int size = 0;
        uint status = 0;

        if(keyHandle == IntPtr.Zero) {
            throw new EngineException("Specified RSA keys are invalid.");
        }

        if(useOaep) {
            BCryptNative.OaepPadding padding = new BCryptNative.OaepPadding();
            padding.HashAlgorithm = GetHashAlgorithmName(hashAlgorithm);
            padding.Label = label;
            padding.LabelLength = label.Length;

            status = NCryptApi.EncryptOaep(keyHandle, data, data.Length, ref padding, null, 0, out size, NCryptApi.PadOaepFlag);
            if(status != 0) {
                CheckStatus(status);
            }
            result = new byte[size];
            status = NCryptApi.EncryptOaep(keyHandle, data, data.Length, ref padding, result, result.Length, out size, NCryptApi.PadOaepFlag);
            if(status != 0) {
                CheckStatus(status);
            }
        }
        else {
            status = NCryptApi.Encrypt(keyHandle, data, data.Length, IntPtr.Zero, null, 0, out size, NCryptApi.PadPkcs1Flag);
            if(status != 0) {
                CheckStatus(status);
            }
            result = new byte[size];
            status = NCryptApi.Encrypt(keyHandle, data, data.Length, IntPtr.Zero, result, result.Length, out size, NCryptApi.PadPkcs1Flag);
            if(status != 0) {
                CheckStatus(status);
            }
        }

        return result;
    }

    /// <summary>
    /// Mirrors EncryptRsaData: OAEP when useOaep is set, otherwise PKCS#1 v1.5, each through a size query
    /// followed by the real call.
    /// </summary>
    public byte[] DecryptRsaData(byte[] data, bool useOaep, byte[] label, string hashAlgorithm, string mgfHashAlgorithm) {
        byte[] result = null;
        int size = 0;
        uint status = 0;

        if(keyHandle == IntPtr.Zero) {
            throw new EngineException("Specified RSA keys are invalid.");
        }

        if(useOaep) {
            BCryptNative.OaepPadding padding = new BCryptNative.OaepPadding();
            padding.HashAlgorithm = GetHashAlgorithmName(hashAlgorithm);
            padding.Label = label;
            padding.LabelLength = label.Length;

            status = NCryptApi.DecryptOaep(keyHandle, data, data.Length, ref padding, null, 0, out size, NCryptApi.PadOaepFlag);
            if(status != 0) {
                CheckStatus(status);
            }
            result = new byte[size];
            status = NCryptApi.DecryptOaep(keyHandle, data, data.Length, ref padding, result, result.Length, out size, NCryptApi.PadOaepFlag);
            if(status != 0) {
                CheckStatus(status);
            }
        }
        else {
            status = NCryptApi.Decrypt(keyHandle, data, data.Length, IntPtr.Zero, null, 0, out size, NCryptApi.PadPkcs1Flag);
            if(status != 0) {
                CheckStatus(status);
            }
            result = new byte[size];
            status = NCryptApi.Decrypt(keyHandle, data, data.Length, IntPtr.Zero, result, result.Length, out size, NCryptApi.PadPkcs1Flag);
            if(status != 0) {
                CheckStatus(status);
            }
        }

        return result;
    }

    /// <summary>
    /// usePss selects PSS, otherwise PKCS#1 v1.5. With includeHashName false no hash name is passed, so hash is signed as
    /// given.
    /// </summary>
    public byte[] SignRsaData(byte[] hash, string hashAlgorithm, bool usePss, string mgfHashAlgorithm, int saltLength, bool includeHashName) {
        byte[] signature = null;
        uint status = 0;
        int size = 0;

        if(keyHandle == IntPtr.Zero) {
            throw new EngineException("Specified RSA keys are invalid.");
        }

        if(usePss) {
            BCryptNative.PssPadding pssPadding = new BCryptNative.PssPadding();
            // A salt length of -1 means the salt is as long as the input hash; for example, a
            // 32-byte hash gives a 32-byte salt.
            if(saltLength == -1) {
                saltLength = hash.Length;
            }
            pssPadding.SaltLength = saltLength;
            pssPadding.HashName = (includeHashName ? GetHashAlgorithmName(hashAlgorithm) : null);
            status = NCryptApi.SignHashPss(keyHandle, ref pssPadding, hash, hash.Length, null, 0, out size, NCryptApi.PadPssFlag);
            if(status != 0) {
                CheckStatus(status);
            }
            signature = new byte[size];
            status = NCryptApi.SignHashPss(keyHandle, ref pssPadding, hash, hash.Length, signature, signature.Length, out size, NCryptApi.PadPssFlag);
            if(status != 0) {
                CheckStatus(status);
            }
        }
        else {
            BCryptNative.Pkcs1Padding pkcs1Padding = new BCryptNative.Pkcs1Padding();
            pkcs1Padding.DigestAlgorithm = (includeHashName ? GetHashAlgorithmName(hashAlgorithm) : null);
            status = NCryptApi.SignHashPkcs1(keyHandle, ref pkcs1Padding, hash, hash.Length, null, 0, out size, NCryptApi.PadPkcs1Flag);
            if(status != 0) {
                CheckStatus(status);
            }
            signature = new byte[size];
            status = NCryptApi.SignHashPkcs1(keyHandle, ref pkcs1Padding, hash, hash.Length, signature, signature.Length, out size, NCryptApi.PadPkcs1Flag);
            if(status != 0) {
                CheckStatus(status);
            }
        }

        return signature;
    }

    /// <summary>
    /// Any nonzero status, including a plain signature mismatch, yields false here rather than an
    /// exception.
    /// </summary>
    public bool VerifyRsaData(byte[] signature, byte[] hash, string hashAlgorithm, bool usePss, string mgfHashAlgorithm, int saltLength, bool includeHashName) {
        if(keyHandle == IntPtr.Zero) {
            throw new EngineException("Specified ECC keys are invalid.");
        }

        uint status = 0;
        if(usePss) {
            BCryptNative.PssPadding pssPadding = new BCryptNative.PssPadding();
            // As in signing, -1 makes the salt length equal the hash length.
            if(saltLength == -1) {
                saltLength = hash.Length;
            }
            pssPadding.SaltLength = saltLength;
            pssPadding.HashName = (includeHashName ? GetHashAlgorithmName(hashAlgorithm) : null);
            status = NCryptApi.VerifySignaturePss(keyHandle, ref pssPadding, hash, hash.Length, signature, signature.Length, NCryptApi.PadPssFlag);
        }
        else {
            BCryptNative.Pkcs1Padding pkcs1Padding = new BCryptNative.Pkcs1Padding();
            pkcs1Padding.DigestAlgorithm = (includeHashName ? GetHashAlgorithmName(hashAlgorithm) : null);
            status = NCryptApi.VerifySignaturePkcs1(keyHandle, ref pkcs1Padding, hash, hash.Length, signature, signature.Length, NCryptApi.PadPkcs1Flag);
        }

        return (status == 0);
    }

    /// <summary>
    /// An empty or null name falls back to SHA1; unknown names return an empty string, which is
    /// then passed on to CNG as is.
    /// </summary>
    public string GetHashAlgorithmName(string name) {
        if(StringHelper.IsNullOrEmptyText(name)) {
            return "SHA1";
        }

        // Matching ignores case, so "sha256" maps to "SHA256".
        name = name.ToUpper();
        if(name.Equals("SHA1")) {
            return "SHA1";
        }
        else if(name.Equals("SHA256")) {
            return "SHA256";
        }
        else if(name.Equals("SHA384")) {
            return "SHA384";
        }
        else if(name.Equals("SHA512")) {
            return "SHA512";
        }
        else if(name.Equals("MD2")) {
            return "MD2";
        }
        else if(name.Equals("MD4")) {
            return "MD4";
        }
        else if(name.Equals("MD5")) {
            return "MD5";
        }

        return "";
    }

    /// <summary>
    /// Fills in missing CRT and private fields by importing the primes and exporting the full
    /// private blob back into parameters.
    /// </summary>
    public void RestoreKeyParameters(ref System.Security.Cryptography.RSAParameters parameters) {
        // Without the public key and both primes there is nothing to restore.
        if(parameters.Exponent == null || parameters.Exponent.Length == 0 ||
          parameters.Modulus == null || parameters.Modulus.Length == 0 ||
          parameters.P == null || parameters.P.Length == 0 ||
          parameters.Q == null || parameters.Q.Length == 0) {
            return;
        }

        // If we already have the private key, no need to proceed further.
        if(parameters.D != null && parameters.D.Length != 0 && parameters.DP != null && parameters.DP.Length != 0 &&
          parameters.DQ != null && parameters.DQ.Length != 0 && parameters.InverseQ != null && parameters.InverseQ.Length != 0) {
            return;
        }

        // The export policy must be set on the imported key before ExportKeyBlob(true) can read
        // its private parts.
        ImportKeyParameters(parameters);

        // Set the key's export policy so the private parameters can be read back.
        uint status = 0;
        byte[] policy = BitConverter.GetBytes(NCryptApi.AllowPlaintextExport);
        status = NCryptApi.SetProperty(keyHandle, "Export Policy", policy, policy.Length, 0x80000000u);
        if(status != 0) {
            CheckStatus(status);
        }

        ExportKeyBlob(true, ref parameters);
    }

    /// <summary>
    /// Maps common NCrypt status codes to readable messages; any other nonzero code is reported in
    /// hex.
    /// </summary>
    private void CheckStatus(uint status) {
        if(status == 0) {
            return;
        }

        if(status == 0x80090026u) {
            throw new EngineException("Inner Error: The supplied handle is invalid.");
        }

        if(status == 0x80090028u) {
            throw new EngineException("Inner Error: The buffer supplied to a function was too small.");
        }

        if(status == 0x80090029u) {
            throw new EngineException("Inner Error: The requested operation is not supported.");
        }

        if(status == 0x80090027u) {
            throw new EngineException("Inner Error: The parameter is incorrect.");
        }

        if(status == 0x8010006Eu) {
            throw new EngineException("Inner Error: The action was canceled by the user.");
        }

        throw new EngineException("Inner Error: 0x" + Convert.ToString((long)status, 16));
    }

    public CngRsaKey() {
    }

    /// <summary>
    /// Imports parameters as the key (a BCRYPT_RSAKEY_BLOB): the full private blob when every private part
    /// is there, the private blob with P and Q only (CNG then works out the CRT values), else the
    /// public blob. Any earlier key is freed first.
    /// </summary>
    private void ImportKeyParameters(System.Security.Cryptography.RSAParameters parameters) {
        if(parameters.Exponent == null || parameters.Exponent.Length == 0 || parameters.Modulus == null || parameters.Modulus.Length == 0) {
            throw new EngineException("Specified RSA keys are invalid.");
        }
        bool primes = parameters.P != null && parameters.P.Length > 0 && parameters.Q != null && parameters.Q.Length > 0;
        bool full = primes && parameters.D != null && parameters.D.Length > 0 && parameters.DP != null && parameters.DP.Length > 0 &&
          parameters.DQ != null && parameters.DQ.Length > 0 && parameters.InverseQ != null && parameters.InverseQ.Length > 0;
        string blobType = full ? BCryptNative.RsaFullPrivateBlob : (primes ? BCryptNative.RsaPrivateBlob : BCryptNative.RsaPublicBlob);
        int pLength = primes ? parameters.P.Length : 0;
        int qLength = primes ? parameters.Q.Length : 0;

        ByteBuffer2 blob = new ByteBuffer2();
        blob.Append(full ? BCryptNative.RsaFullPrivateBlobMagic : (primes ? BCryptNative.RsaPrivateBlobMagic : BCryptNative.RsaPublicBlobMagic));
        blob.Append(BitConverter.GetBytes((int)new System.Numerics.BigInteger(parameters.Modulus, true, true).GetBitLength()));
        blob.Append(BitConverter.GetBytes(parameters.Exponent.Length));
        blob.Append(BitConverter.GetBytes(parameters.Modulus.Length));
        blob.Append(BitConverter.GetBytes(pLength));
        blob.Append(BitConverter.GetBytes(qLength));
        blob.Append(parameters.Exponent);
        blob.Append(parameters.Modulus);
        if(primes) {
            blob.Append(parameters.P);
            blob.Append(parameters.Q);
        }
        if(full) {
            blob.Append(PadLeft(parameters.DP, pLength));
            blob.Append(PadLeft(parameters.DQ, qLength));
            blob.Append(PadLeft(parameters.InverseQ, pLength));
            blob.Append(PadLeft(parameters.D, parameters.Modulus.Length));
        }

        nint provider = IntPtr.Zero;
        try {
            CheckStatus(NCryptApi.OpenStorageProvider(out provider, NCryptApi.SoftwareKeyStorageProvider, 0));
            NCryptApi.FreeObject(ref keyHandle);
            byte[] data = blob.ToArray();
            CheckStatus(NCryptApi.ImportKey(provider, IntPtr.Zero, blobType, IntPtr.Zero, out keyHandle, data, data.Length, 0));
        }
        finally {
            NCryptApi.FreeObject(ref provider);
        }
        rsaParameters = parameters;
    }

    /// <summary>
    /// Creates a new exportable key of keySize bits in place of any earlier one.
    /// </summary>
    private void GenerateKey(int keySize) {
        nint provider = IntPtr.Zero;
        try {
            CheckStatus(NCryptApi.OpenStorageProvider(out provider, NCryptApi.SoftwareKeyStorageProvider, 0));
            NCryptApi.FreeObject(ref keyHandle);
            CheckStatus(NCryptApi.CreatePersistedKey(provider, out keyHandle, algorithmName, null, 0, 0));
            byte[] length = BitConverter.GetBytes(keySize);
            CheckStatus(NCryptApi.SetProperty(keyHandle, "Length", length, length.Length, 0));
            byte[] policy = BitConverter.GetBytes(NCryptApi.AllowPlaintextExport);
            CheckStatus(NCryptApi.SetProperty(keyHandle, "Export Policy", policy, policy.Length, 0));
            CheckStatus(NCryptApi.FinalizeKey(keyHandle, 0));
        }
        finally {
            NCryptApi.FreeObject(ref provider);
        }
    }

    /// <summary>
    /// Frees the key; the next export creates a new one.
    /// </summary>
    public void ClearRsaKey() {
        NCryptApi.FreeObject(ref keyHandle);
        rsaParameters = new RSAParameters();
    }

    /// <summary>
    /// Takes over the CNG key handle (it is freed with this key), or with a zero handle opens the
    /// key that the software key storage provider keeps under name. The public part is read
    /// into the parameters.
    /// </summary>
    public void LoadKeyHandle(nint handle, string name) {
        NCryptApi.FreeObject(ref keyHandle);
        if(handle == IntPtr.Zero && !StringHelper.IsNullOrEmptyText(name)) {
            nint provider = IntPtr.Zero;
            try {
                CheckStatus(NCryptApi.OpenStorageProvider(out provider, NCryptApi.SoftwareKeyStorageProvider, 0));
                CheckStatus(NCryptApi.OpenKey(provider, out keyHandle, name, 0, 0));
            }
            finally {
                NCryptApi.FreeObject(ref provider);
            }
        }
        else {
            keyHandle = handle;
        }
        if(keyHandle == IntPtr.Zero) {
            throw new EngineException("Specified RSA keys are invalid.");
        }
        ExportKeyBlob(false, ref rsaParameters);
    }

    /// <summary>
    /// value left-padded with zeros to length bytes (CNG blobs hold each value at its full size).
    /// </summary>
    private static byte[] PadLeft(byte[] value, int length) {
        if(value.Length >= length) {
            return value;
        }
        byte[] padded = new byte[length];
        Array.Copy(value, 0, padded, length - value.Length, value.Length);
        return padded;
    }

	public override void FromXmlString(string xmlString) {
	}

	public override string ToXmlString(bool includePrivateParameters) {
		return "";
	}
}
}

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
    public void SetRsaParameters(System.Security.Cryptography.RSAParameters a) {
        ImportKeyParameters(a);
    }

    public RSAParameters GetRsaParameters() {
        return rsaParameters;
    }

    public RSAParameters ExportRsaParameters(int a) {
        return ExportKeyParameters(a, true);
    }

    public RSAParameters ExportKeyParameters(int a, bool b) {
        if(keyHandle == IntPtr.Zero) {
            GenerateKey(a);
        }

        // Refreshes the cached rsaParameters from the key handle, so the returned value reflects
        // the key after any lazy creation above; b selects the full private blob.
        ExportKeyBlob(b, ref rsaParameters);

        return rsaParameters;
    }

    /// <summary>
    /// Reads the key as a CNG blob with the usual two-call pattern (size query, then fill), then
    /// parses it field by field; b is replaced, not merged.
    /// </summary>
    private void ExportKeyBlob(bool a, ref System.Security.Cryptography.RSAParameters b) {
        uint c = 0;
        int d = 0;
        string e = a ? "RSAFULLPRIVATEBLOB" : "RSAPUBLICBLOB";

        // See how large the blob is.
        c = NCryptApi.ExportKey(keyHandle, IntPtr.Zero, e, IntPtr.Zero, null, 0, out d, 0);
        if(c != 0) {
            CheckStatus(c);
        }

        // Get the blob.
        byte[] f = new byte[d];
        c = NCryptApi.ExportKey(keyHandle, IntPtr.Zero, e, IntPtr.Zero, f, f.Length, out d, 0);
        if(c != 0) {
            CheckStatus(c);
        }

        // Done. Now make the blob into a RSAParameters.

        b = new RSAParameters();

        string g = "";
        int h = 0;
        // The first four bytes are the magic, which tells which sections follow; if none matches,
        // g stays empty and only exponent and modulus are read.
        if(ByteBuffer2.RegionMatches(f, 0, BCryptNative.RsaFullPrivateBlobMagic, h, 4)) {
            g = BCryptNative.RsaFullPrivateBlob;
        }
        else if(ByteBuffer2.RegionMatches(f, 0, BCryptNative.RsaPrivateBlobMagic, h, 4)) {
            g = BCryptNative.RsaPrivateBlob;
        }
        else if(ByteBuffer2.RegionMatches(f, 0, BCryptNative.RsaPublicBlobMagic, h, 4)) {
            g = BCryptNative.RsaPublicBlob;
        }

        h += 4; // blobtype

        StringHelper.ReadLittleEndian(f, h, 4); // version is ignored for now.
        h += 4;

        // Header layout after magic and bit length: exponent length, modulus length, then the
        // two prime lengths, which a public blob carries as well (as zero).
        int i = (int)StringHelper.ReadLittleEndian(f, h, 4);
        h += 4;
        int j = (int)StringHelper.ReadLittleEndian(f, h, 4);
        h += 4;

        int k = (int)StringHelper.ReadLittleEndian(f, h, 4);
        h += 4;
        int l = (int)StringHelper.ReadLittleEndian(f, h, 4);
        h += 4;

        // Fields follow the header back to back in this order, so each copy advances h by the
        // length just read.
        b.Exponent = new byte[i];
        Array.Copy(f, h, b.Exponent, 0, i);
        h += i;

        b.Modulus = new byte[j];
        Array.Copy(f, h, b.Modulus, 0, j);
        h += j;

        if(g == BCryptNative.RsaFullPrivateBlob || g == BCryptNative.RsaPrivateBlob) {
            b.P = new byte[k];
            Array.Copy(f, h, b.P, 0, k);
            h += k;
            b.Q = new byte[l];
            Array.Copy(f, h, b.Q, 0, l);
            h += l;

            // Only the full private blob carries DP, DQ and InverseQ (prime-sized) and D
            // (modulus-sized).
            if(g == BCryptNative.RsaFullPrivateBlob) {
                b.DP = new byte[k];
                Array.Copy(f, h, b.DP, 0, k);
                h += k;
                b.DQ = new byte[l];
                Array.Copy(f, h, b.DQ, 0, l);
                h += l;

                b.InverseQ = new byte[k];
                Array.Copy(f, h, b.InverseQ, 0, k);
                h += k;

                b.D = new byte[j];
                Array.Copy(f, h, b.D, 0, j);
            }
        }
    }

    /// <summary>
    /// b selects OAEP, with c as the label and d as the hash name; otherwise PKCS#1 v1.5 is used.
    /// Both paths ask for the output size first, then encrypt into a buffer of exactly that size.
    /// </summary>
    public byte[] EncryptRsaData(byte[] a, bool b, byte[] c, string d, string e) {
        byte[] f = null;
        int g = 0;
        uint h = 0;

        if(keyHandle == IntPtr.Zero) {
            throw new EngineException("Specified RSA keys are invalid.");
        }

        if(b) {
            BCryptNative.OaepPadding j = new BCryptNative.OaepPadding();
            j.HashAlgorithm = GetHashAlgorithmName(d);
            j.Label = c;
            j.LabelLength = c.Length;

            h = NCryptApi.EncryptOaep(keyHandle, a, a.Length, ref j, null, 0, out g, NCryptApi.PadOaepFlag);
            if(h != 0) {
                CheckStatus(h);
            }
            f = new byte[g];
            h = NCryptApi.EncryptOaep(keyHandle, a, a.Length, ref j, f, f.Length, out g, NCryptApi.PadOaepFlag);
            if(h != 0) {
                CheckStatus(h);
            }
        }
        else {
            h = NCryptApi.Encrypt(keyHandle, a, a.Length, IntPtr.Zero, null, 0, out g, NCryptApi.PadPkcs1Flag);
            if(h != 0) {
                CheckStatus(h);
            }
            f = new byte[g];
            h = NCryptApi.Encrypt(keyHandle, a, a.Length, IntPtr.Zero, f, f.Length, out g, NCryptApi.PadPkcs1Flag);
            if(h != 0) {
                CheckStatus(h);
            }
        }

        return f;
    }

    /// <summary>
    /// Mirrors EncryptRsaData: OAEP when b is set, otherwise PKCS#1 v1.5, each through a size query
    /// followed by the real call.
    /// </summary>
    public byte[] DecryptRsaData(byte[] a, bool b, byte[] c, string d, string e) {
        byte[] f = null;
        int g = 0;
        uint h = 0;

        if(keyHandle == IntPtr.Zero) {
            throw new EngineException("Specified RSA keys are invalid.");
        }

        if(b) {
            BCryptNative.OaepPadding j = new BCryptNative.OaepPadding();
            j.HashAlgorithm = GetHashAlgorithmName(d);
            j.Label = c;
            j.LabelLength = c.Length;

            h = NCryptApi.DecryptOaep(keyHandle, a, a.Length, ref j, null, 0, out g, NCryptApi.PadOaepFlag);
            if(h != 0) {
                CheckStatus(h);
            }
            f = new byte[g];
            h = NCryptApi.DecryptOaep(keyHandle, a, a.Length, ref j, f, f.Length, out g, NCryptApi.PadOaepFlag);
            if(h != 0) {
                CheckStatus(h);
            }
        }
        else {
            h = NCryptApi.Decrypt(keyHandle, a, a.Length, IntPtr.Zero, null, 0, out g, NCryptApi.PadPkcs1Flag);
            if(h != 0) {
                CheckStatus(h);
            }
            f = new byte[g];
            h = NCryptApi.Decrypt(keyHandle, a, a.Length, IntPtr.Zero, f, f.Length, out g, NCryptApi.PadPkcs1Flag);
            if(h != 0) {
                CheckStatus(h);
            }
        }

        return f;
    }

    /// <summary>
    /// c selects PSS, otherwise PKCS#1 v1.5. With o false no hash name is passed, so a is signed as
    /// given.
    /// </summary>
    public byte[] SignRsaData(byte[] a, string b, bool c, string d, int e, bool o) {
        byte[] p = null;
        uint q = 0;
        int r = 0;

        if(keyHandle == IntPtr.Zero) {
            throw new EngineException("Specified RSA keys are invalid.");
        }

        if(c) {
            BCryptNative.PssPadding s = new BCryptNative.PssPadding();
            // A salt length of -1 means the salt is as long as the input hash; for example, a
            // 32-byte hash gives a 32-byte salt.
            if(e == -1) {
                e = a.Length;
            }
            s.SaltLength = e;
            s.HashName = (o ? GetHashAlgorithmName(b) : null);
            q = NCryptApi.SignHashPss(keyHandle, ref s, a, a.Length, null, 0, out r, NCryptApi.PadPssFlag);
            if(q != 0) {
                CheckStatus(q);
            }
            p = new byte[r];
            q = NCryptApi.SignHashPss(keyHandle, ref s, a, a.Length, p, p.Length, out r, NCryptApi.PadPssFlag);
            if(q != 0) {
                CheckStatus(q);
            }
        }
        else {
            BCryptNative.Pkcs1Padding t = new BCryptNative.Pkcs1Padding();
            t.DigestAlgorithm = (o ? GetHashAlgorithmName(b) : null);
            q = NCryptApi.SignHashPkcs1(keyHandle, ref t, a, a.Length, null, 0, out r, NCryptApi.PadPkcs1Flag);
            if(q != 0) {
                CheckStatus(q);
            }
            p = new byte[r];
            q = NCryptApi.SignHashPkcs1(keyHandle, ref t, a, a.Length, p, p.Length, out r, NCryptApi.PadPkcs1Flag);
            if(q != 0) {
                CheckStatus(q);
            }
        }

        return p;
    }

    /// <summary>
    /// Any nonzero status, including a plain signature mismatch, yields false here rather than an
    /// exception. a is the signature and b the hash.
    /// </summary>
    public bool VerifyRsaData(byte[] a, byte[] b, string c, bool d, string e, int o, bool p) {
        if(keyHandle == IntPtr.Zero) {
            throw new EngineException("Specified ECC keys are invalid.");
        }

        uint q = 0;
        if(d) {
            BCryptNative.PssPadding r = new BCryptNative.PssPadding();
            // As in signing, -1 makes the salt length equal the hash length.
            if(o == -1) {
                o = b.Length;
            }
            r.SaltLength = o;
            r.HashName = (p ? GetHashAlgorithmName(c) : null);
            q = NCryptApi.VerifySignaturePss(keyHandle, ref r, b, b.Length, a, a.Length, NCryptApi.PadPssFlag);
        }
        else {
            BCryptNative.Pkcs1Padding s = new BCryptNative.Pkcs1Padding();
            s.DigestAlgorithm = (p ? GetHashAlgorithmName(c) : null);
            q = NCryptApi.VerifySignaturePkcs1(keyHandle, ref s, b, b.Length, a, a.Length, NCryptApi.PadPkcs1Flag);
        }

        return (q == 0);
    }

    /// <summary>
    /// An empty or null name falls back to SHA1; unknown names return an empty string, which is
    /// then passed on to CNG as is.
    /// </summary>
    public string GetHashAlgorithmName(string a) {
        if(StringHelper.IsNullOrEmptyText(a)) {
            return "SHA1";
        }

        // Matching ignores case, so "sha256" maps to "SHA256".
        a = a.ToUpper();
        if(a.Equals("SHA1")) {
            return "SHA1";
        }
        else if(a.Equals("SHA256")) {
            return "SHA256";
        }
        else if(a.Equals("SHA384")) {
            return "SHA384";
        }
        else if(a.Equals("SHA512")) {
            return "SHA512";
        }
        else if(a.Equals("MD2")) {
            return "MD2";
        }
        else if(a.Equals("MD4")) {
            return "MD4";
        }
        else if(a.Equals("MD5")) {
            return "MD5";
        }

        return "";
    }

    /// <summary>
    /// Fills in missing CRT and private fields by importing the primes and exporting the full
    /// private blob back into a.
    /// </summary>
    public void RestoreKeyParameters(ref System.Security.Cryptography.RSAParameters a) {
        // Without the public key and both primes there is nothing to restore.
        if(a.Exponent == null || a.Exponent.Length == 0 ||
          a.Modulus == null || a.Modulus.Length == 0 ||
          a.P == null || a.P.Length == 0 ||
          a.Q == null || a.Q.Length == 0) {
            return;
        }

        // If we already have the private key, no need to proceed further.
        if(a.D != null && a.D.Length != 0 && a.DP != null && a.DP.Length != 0 &&
          a.DQ != null && a.DQ.Length != 0 && a.InverseQ != null && a.InverseQ.Length != 0) {
            return;
        }

        // The export policy must be set on the imported key before ExportKeyBlob(true) can read
        // its private parts.
        ImportKeyParameters(a);

        // Set the key's export policy so the private parameters can be read back.
        uint b = 0;
        byte[] c = BitConverter.GetBytes(NCryptApi.AllowPlaintextExport);
        b = NCryptApi.SetProperty(keyHandle, "Export Policy", c, c.Length, 0x80000000u);
        if(b != 0) {
            CheckStatus(b);
        }

        ExportKeyBlob(true, ref a);
    }

    /// <summary>
    /// Maps common NCrypt status codes to readable messages; any other nonzero code is reported in
    /// hex.
    /// </summary>
    private void CheckStatus(uint a) {
        if(a == 0) {
            return;
        }

        if(a == 0x80090026u) {
            throw new EngineException("Inner Error: The supplied handle is invalid.");
        }

        if(a == 0x80090028u) {
            throw new EngineException("Inner Error: The buffer supplied to a function was too small.");
        }

        if(a == 0x80090029u) {
            throw new EngineException("Inner Error: The requested operation is not supported.");
        }

        if(a == 0x80090027u) {
            throw new EngineException("Inner Error: The parameter is incorrect.");
        }

        if(a == 0x8010006Eu) {
            throw new EngineException("Inner Error: The action was canceled by the user.");
        }

        throw new EngineException("Inner Error: 0x" + Convert.ToString((long)a, 16));
    }

    public CngRsaKey() {
    }

    /// <summary>
    /// Imports a as the key (a BCRYPT_RSAKEY_BLOB): the full private blob when every private part
    /// is there, the private blob with P and Q only (CNG then works out the CRT values), else the
    /// public blob. Any earlier key is freed first.
    /// </summary>
    private void ImportKeyParameters(System.Security.Cryptography.RSAParameters a) {
        if(a.Exponent == null || a.Exponent.Length == 0 || a.Modulus == null || a.Modulus.Length == 0) {
            throw new EngineException("Specified RSA keys are invalid.");
        }
        bool primes = a.P != null && a.P.Length > 0 && a.Q != null && a.Q.Length > 0;
        bool full = primes && a.D != null && a.D.Length > 0 && a.DP != null && a.DP.Length > 0 &&
          a.DQ != null && a.DQ.Length > 0 && a.InverseQ != null && a.InverseQ.Length > 0;
        string blobType = full ? BCryptNative.RsaFullPrivateBlob : (primes ? BCryptNative.RsaPrivateBlob : BCryptNative.RsaPublicBlob);
        int p = primes ? a.P.Length : 0;
        int q = primes ? a.Q.Length : 0;

        ByteBuffer2 blob = new ByteBuffer2();
        blob.Append(full ? BCryptNative.RsaFullPrivateBlobMagic : (primes ? BCryptNative.RsaPrivateBlobMagic : BCryptNative.RsaPublicBlobMagic));
        blob.Append(BitConverter.GetBytes((int)new System.Numerics.BigInteger(a.Modulus, true, true).GetBitLength()));
        blob.Append(BitConverter.GetBytes(a.Exponent.Length));
        blob.Append(BitConverter.GetBytes(a.Modulus.Length));
        blob.Append(BitConverter.GetBytes(p));
        blob.Append(BitConverter.GetBytes(q));
        blob.Append(a.Exponent);
        blob.Append(a.Modulus);
        if(primes) {
            blob.Append(a.P);
            blob.Append(a.Q);
        }
        if(full) {
            blob.Append(PadLeft(a.DP, p));
            blob.Append(PadLeft(a.DQ, q));
            blob.Append(PadLeft(a.InverseQ, p));
            blob.Append(PadLeft(a.D, a.Modulus.Length));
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
        rsaParameters = a;
    }

    /// <summary>
    /// Creates a new exportable key of a bits in place of any earlier one.
    /// </summary>
    private void GenerateKey(int a) {
        nint provider = IntPtr.Zero;
        try {
            CheckStatus(NCryptApi.OpenStorageProvider(out provider, NCryptApi.SoftwareKeyStorageProvider, 0));
            NCryptApi.FreeObject(ref keyHandle);
            CheckStatus(NCryptApi.CreatePersistedKey(provider, out keyHandle, algorithmName, null, 0, 0));
            byte[] length = BitConverter.GetBytes(a);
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
    /// Takes over the CNG key handle a (it is freed with this key), or with a zero handle opens the
    /// key that the software key storage provider keeps under the name b. The public part is read
    /// into the parameters.
    /// </summary>
    public void LoadKeyHandle(nint a, string b) {
        NCryptApi.FreeObject(ref keyHandle);
        if(a == IntPtr.Zero && !StringHelper.IsNullOrEmptyText(b)) {
            nint provider = IntPtr.Zero;
            try {
                CheckStatus(NCryptApi.OpenStorageProvider(out provider, NCryptApi.SoftwareKeyStorageProvider, 0));
                CheckStatus(NCryptApi.OpenKey(provider, out keyHandle, b, 0, 0));
            }
            finally {
                NCryptApi.FreeObject(ref provider);
            }
        }
        else {
            keyHandle = a;
        }
        if(keyHandle == IntPtr.Zero) {
            throw new EngineException("Specified RSA keys are invalid.");
        }
        ExportKeyBlob(false, ref rsaParameters);
    }

    /// <summary>
    /// a left-padded with zeros to length bytes (CNG blobs hold each value at its full size).
    /// </summary>
    private static byte[] PadLeft(byte[] a, int length) {
        if(a.Length >= length) {
            return a;
        }
        byte[] b = new byte[length];
        Array.Copy(a, 0, b, length - a.Length, a.Length);
        return b;
    }

	public override void FromXmlString(string a) {
	}

	public override string ToXmlString(bool a) {
		return "";
	}
}
}

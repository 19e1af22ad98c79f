// Stand-in for the SBPDF namespace that 001 imports: the standard security handler's key derivation
// (revisions 2 to 4 and 6) and object encryption, for the objects the stand-in appends to an
// encrypted file itself.
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace SBPDF;

internal sealed class PdfStandardEncryption
{
    private static readonly byte[] Padding = Convert.FromHexString(
        "28BF4E5E4E758A4164004E56FFFA01082E2E00B6D0683E802F0CA9FE6453697A");

    private int revision;
    private int keyBytes;
    private byte[] o, u, oe, ue;
    private int p;
    private bool encryptMetadata = true;
    private byte[] id0;

    /// <summary>AES (AESV2 or AESV3) rather than RC4.</summary>
    public bool Aes { get; private set; }

    public int V { get; private set; }

    public int R => revision;

    public int P => p;

    public int KeyBits => keyBytes * 8;

    public byte[] FileKey { get; private set; }

    /// <summary>Reads the encryption dictionary of the file's last trailer, or returns null when it has none.</summary>
    public static PdfStandardEncryption FromFile(byte[] file)
    {
        var reader = new PdfSyntaxReader(file);
        Dictionary<string, object> trailer = reader.LastTrailer();
        if (!trailer.TryGetValue("Encrypt", out object value) || value == null)
            return null;
        if (reader.Resolve(value) is not Dictionary<string, object> dict)
            throw new InvalidDataException("The encryption dictionary cannot be read.");
        if ((dict.GetValueOrDefault("Filter") as PdfNameValue)?.Name != "Standard")
            throw new NotSupportedException("Only the standard (password) security handler is supported.");

        var e = new PdfStandardEncryption
        {
            V = Convert.ToInt32(dict.GetValueOrDefault("V") ?? 0d),
            revision = Convert.ToInt32(dict["R"]),
            o = ((PdfBytes)dict["O"]).Value,
            u = ((PdfBytes)dict["U"]).Value,
            oe = (dict.GetValueOrDefault("OE") as PdfBytes)?.Value,
            ue = (dict.GetValueOrDefault("UE") as PdfBytes)?.Value,
            p = unchecked((int)(long)Convert.ToDouble(dict["P"])),
            encryptMetadata = dict.GetValueOrDefault("EncryptMetadata") as bool? ?? true,
            id0 = trailer.GetValueOrDefault("ID") is List<object> { Count: > 0 } ids ? ((PdfBytes)ids[0]).Value : Array.Empty<byte>()
        };
        e.keyBytes = e.revision == 2 ? 5 : Convert.ToInt32(dict.GetValueOrDefault("Length") ?? 40d) / 8;
        if (e.V >= 4)
        {
            string method = "V2";
            if (dict.GetValueOrDefault("CF") is Dictionary<string, object> filters
                && (dict.GetValueOrDefault("StmF") as PdfNameValue)?.Name is { } name
                && filters.GetValueOrDefault(name) is Dictionary<string, object> filter)
                method = (filter.GetValueOrDefault("CFM") as PdfNameValue)?.Name ?? "None";
            e.Aes = method is "AESV2" or "AESV3";
            if (e.V == 4)
                e.keyBytes = 16;
        }

        if (e.revision >= 5)
            e.keyBytes = 32;
        return e;
    }

    /// <summary>Derives the file key from the password (owner or user); false when it is neither.</summary>
    public bool TrySetPassword(string password)
    {
        password ??= string.Empty;
        if (revision >= 5)
        {
            byte[] pw = Encoding.UTF8.GetBytes(password);
            if (pw.Length > 127)
                Array.Resize(ref pw, 127);
            if (Hash(pw, o.AsSpan(32, 8), u.AsSpan(0, 48)).AsSpan().SequenceEqual(o.AsSpan(0, 32)))
            {
                FileKey = AesNoPadding(Hash(pw, o.AsSpan(40, 8), u.AsSpan(0, 48)), oe, false);
                return true;
            }

            if (Hash(pw, u.AsSpan(32, 8), ReadOnlySpan<byte>.Empty).AsSpan().SequenceEqual(u.AsSpan(0, 32)))
            {
                FileKey = AesNoPadding(Hash(pw, u.AsSpan(40, 8), ReadOnlySpan<byte>.Empty), ue, false);
                return true;
            }

            return false;
        }

        byte[] latin = Encoding.Latin1.GetBytes(password);
        // The owner password decrypts O back to the padded user password.
        byte[] ownerKey = MD5.HashData(Pad(latin));
        if (revision >= 3)
            for (int i = 0; i < 50; i++)
                ownerKey = MD5.HashData(ownerKey.AsSpan(0, keyBytes));
        ownerKey = ownerKey.AsSpan(0, keyBytes).ToArray();
        byte[] userPassword = o.ToArray();
        if (revision == 2)
        {
            userPassword = Rc4(ownerKey, userPassword);
        }
        else
        {
            for (int i = 19; i >= 0; i--)
                userPassword = Rc4(ownerKey.Select(b => (byte)(b ^ i)).ToArray(), userPassword);
        }

        return TryUserPassword(userPassword) || TryUserPassword(latin);
    }

    private bool TryUserPassword(byte[] password)
    {
        using var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        md5.AppendData(Pad(password));
        md5.AppendData(o.AsSpan(0, 32));
        md5.AppendData(BitConverter.GetBytes(p));
        md5.AppendData(id0);
        if (revision >= 4 && !encryptMetadata)
            md5.AppendData(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF });
        byte[] key = md5.GetHashAndReset();
        if (revision >= 3)
            for (int i = 0; i < 50; i++)
                key = MD5.HashData(key.AsSpan(0, keyBytes));
        key = key.AsSpan(0, keyBytes).ToArray();

        bool valid;
        if (revision == 2)
        {
            valid = Rc4(key, Padding).AsSpan().SequenceEqual(u.AsSpan(0, 32));
        }
        else
        {
            byte[] check = MD5.HashData(Padding.Concat(id0).ToArray());
            for (int i = 0; i < 20; i++)
                check = Rc4(key.Select(b => (byte)(b ^ i)).ToArray(), check);
            valid = check.AsSpan(0, 16).SequenceEqual(u.AsSpan(0, 16));
        }

        if (valid)
            FileKey = key;
        return valid;
    }

    /// <summary>Encrypts a string or stream of the object with the file key.</summary>
    public byte[] Encrypt(int number, int generation, byte[] data)
    {
        byte[] key = FileKey;
        if (revision < 5)
        {
            byte[] extra = { (byte)number, (byte)(number >> 8), (byte)(number >> 16), (byte)generation, (byte)(generation >> 8) };
            byte[] material = FileKey.Concat(extra).Concat(Aes ? "sAlT"u8.ToArray() : Array.Empty<byte>()).ToArray();
            key = MD5.HashData(material).AsSpan(0, Math.Min(keyBytes + 5, 16)).ToArray();
        }

        if (!Aes)
            return Rc4(key, data);
        using var aes = System.Security.Cryptography.Aes.Create();
        aes.Key = key;
        byte[] iv = RandomNumberGenerator.GetBytes(16);
        return iv.Concat(aes.EncryptCbc(data, iv, PaddingMode.PKCS7)).ToArray();
    }

    private static byte[] Pad(byte[] password) => password.Concat(Padding).Take(32).ToArray();

    private static byte[] Rc4(byte[] key, byte[] data)
    {
        var engine = new RC4Engine();
        engine.Init(true, new KeyParameter(key));
        byte[] output = new byte[data.Length];
        engine.ProcessBytes(data, 0, data.Length, output, 0);
        return output;
    }

    private static byte[] AesNoPadding(byte[] key, byte[] data, bool encrypt)
    {
        using var aes = System.Security.Cryptography.Aes.Create();
        aes.Key = key;
        byte[] iv = new byte[16];
        return encrypt ? aes.EncryptCbc(data, iv, PaddingMode.None) : aes.DecryptCbc(data, iv, PaddingMode.None);
    }

    /// <summary>The password hash of revision 6 (SHA-256 alone for revision 5).</summary>
    private byte[] Hash(byte[] password, ReadOnlySpan<byte> salt, ReadOnlySpan<byte> userData)
    {
        byte[] k = SHA256.HashData(password.Concat(salt.ToArray()).Concat(userData.ToArray()).ToArray());
        if (revision == 5)
            return k;
        byte[] udata = userData.ToArray();
        for (int round = 0; ; round++)
        {
            byte[] unit = password.Concat(k).Concat(udata).ToArray();
            byte[] k1 = new byte[unit.Length * 64];
            for (int i = 0; i < 64; i++)
                unit.CopyTo(k1, i * unit.Length);
            using var aes = System.Security.Cryptography.Aes.Create();
            aes.Key = k.AsSpan(0, 16).ToArray();
            byte[] e = aes.EncryptCbc(k1, k.AsSpan(16, 16), PaddingMode.None);
            int mod = 0;
            for (int i = 0; i < 16; i++)
                mod += e[i];
            k = (mod % 3) switch
            {
                0 => SHA256.HashData(e),
                1 => SHA384.HashData(e),
                _ => SHA512.HashData(e)
            };
            if (round >= 63 && e[^1] <= round - 31)
                break;
        }

        return k.AsSpan(0, 32).ToArray();
    }
}

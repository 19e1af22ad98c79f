// Stand-in for the SBRSA namespace that 001 imports: RSA key material and detached PKCS#1 v1.5 / PSS
// signing, handed to .NET RSA (BouncyCastle for PKCS#1 padding without the DigestInfo prefix).
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Security;
using SBPublicKeyCrypto;

namespace SBRSA;

public enum TSBRSAPublicKeyCryptoType
{
    rsapktPKCS1,
    rsapktPSS
}

public class TElRSAKeyMaterial : TElPublicKeyMaterial
{
    internal TElRSAKeyMaterial(RSA key)
    {
        Key = key;
    }

    internal RSA Key { get; private set; }

    /// <summary>The certificate's RSA key, private when the certificate holds it; null for another kind of key.</summary>
    internal static TElRSAKeyMaterial FromCertificate(SBX509.TElX509Certificate certificate)
    {
        if (certificate?.PrivateKey is RsaPrivateCrtKeyParameters privateKey)
            return new TElRSAKeyMaterial(RSA.Create(DotNetUtilities.ToRSAParameters(privateKey)));
        if (certificate?.Certificate?.GetPublicKey() is RsaKeyParameters publicKey)
            return new TElRSAKeyMaterial(RSA.Create(DotNetUtilities.ToRSAParameters(publicKey)));
        return null;
    }

    /// <summary>The hash a signature with this key uses where the method leaves it to the key.</summary>
    public int HashAlgorithm { get; set; } = SBUtils.__Global.HashAlgorithmSha512;

    public override void Dispose()
    {
        Key?.Dispose();
        Key = null;
    }
}

public class TElRSAPublicKeyCrypto
{
    /// <summary>The signature format the XML signer passes for PSS; any other gives PKCS#1 v1.5.</summary>
    private const int SignatureFormatPss = 11;

    /// <summary>
    /// .NET serves RSA itself, so no crypto provider is chosen and the two provider arguments are
    /// not read.
    /// </summary>
    public TElRSAPublicKeyCrypto(int signatureFormat, object cryptoProviderManager, object cryptoProvider)
    {
        CryptoType = signatureFormat == SignatureFormatPss ? TSBRSAPublicKeyCryptoType.rsapktPSS : TSBRSAPublicKeyCryptoType.rsapktPKCS1;
    }

    public TElRSAKeyMaterial KeyMaterial { get; set; }

    public TSBPublicKeyCryptoEncoding InputEncoding { get; set; }

    public TSBPublicKeyCryptoEncoding OutputEncoding { get; set; }

    /// <summary>The input is already the hash; otherwise it is hashed with HashAlgorithm first.</summary>
    public bool InputIsHash { get; set; }

    public int HashAlgorithm { get; set; } = SBUtils.__Global.HashAlgorithmSha512;

    /// <summary>PKCS#1 v1.5 wraps the hash in a DigestInfo before padding.</summary>
    public bool UseAlgorithmPrefix { get; set; } = true;

    public TSBRSAPublicKeyCryptoType CryptoType { get; set; }

    /// <summary>
    /// Signs input[offset, offset + count). When outSize is smaller than the signature, only sets
    /// outSize to the size needed; otherwise writes the signature at output[outOffset] and sets
    /// outSize to its length.
    /// </summary>
    public void SignDetached(byte[] input, int offset, int count, ref byte[] output, int outOffset, ref int outSize)
    {
        RSA key = KeyMaterial?.Key ?? throw new CryptographicException("No RSA key material to sign with.");
        int size = (key.KeySize + 7) / 8;
        if (outSize < size || output == null || output.Length - outOffset < size)
        {
            outSize = size;
            return;
        }

        byte[] data = input.AsSpan(offset, count).ToArray();
        HashAlgorithmName hashName = SBHashFunction.__Global.HashAlgorithmName(HashAlgorithm);
        byte[] hash = InputIsHash ? data : SBUtils.__Global.Hash(HashAlgorithm, data);
        byte[] signature;
        if (CryptoType == TSBRSAPublicKeyCryptoType.rsapktPSS)
            signature = key.SignHash(hash, hashName, RSASignaturePadding.Pss);
        else if (UseAlgorithmPrefix)
            signature = key.SignHash(hash, hashName, RSASignaturePadding.Pkcs1);
        else
        {
            var engine = new Pkcs1Encoding(new RsaBlindedEngine());
            engine.Init(true, DotNetUtilities.GetRsaKeyPair(key.ExportParameters(true)).Private);
            signature = engine.ProcessBlock(hash, 0, hash.Length);
        }
        signature.CopyTo(output, outOffset);
        outSize = signature.Length;
    }
}

// Stand-in for the SBUtils namespace that 001 imports: the hash algorithm ids the callers pass
// (28934 = SHA-512), mapped to digests and OIDs.
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;

namespace SBUtils;

public static partial class __Global
{
    internal const int HashAlgorithmSha512 = 28934;

    /// <summary>The OID of the hash algorithm with the given id.</summary>
    internal static string HashAlgorithmOid(int id) => id switch
    {
        HashAlgorithmSha512 => NistObjectIdentifiers.IdSha512.Id,
        _ => throw new NotSupportedException($"Hash algorithm {id} is not supported.")
    };

    internal static IDigest CreateDigest(int id) => id switch
    {
        HashAlgorithmSha512 => new Sha512Digest(),
        _ => throw new NotSupportedException($"Hash algorithm {id} is not supported.")
    };

    internal static byte[] Hash(int id, byte[] data)
    {
        IDigest digest = CreateDigest(id);
        digest.BlockUpdate(data, 0, data.Length);
        byte[] result = new byte[digest.GetDigestSize()];
        digest.DoFinal(result, 0);
        return result;
    }
}

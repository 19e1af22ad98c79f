// Stand-in for the SBHashFunction namespace that 001 imports: the .NET name of a hash algorithm number
// (hashing itself is SBUtils.__Global.Hash).
using System.Security.Cryptography;

namespace SBHashFunction;

internal static class __Global
{
    internal static HashAlgorithmName HashAlgorithmName(int algorithm) => algorithm switch
    {
        SBUtils.__Global.HashAlgorithmSha512 => System.Security.Cryptography.HashAlgorithmName.SHA512,
        _ => throw new CryptographicException($"Hash algorithm {algorithm} is not supported.")
    };
}

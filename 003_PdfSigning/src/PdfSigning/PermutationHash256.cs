using System.Security.Cryptography;
namespace PdfSigning {
/// <summary>Computes the SHA3-256 hash for the input data.</summary>
internal class PermutationHash256 : PermutationHashBase
{
    public PermutationHash256()
    {
        HashSizeValue = 256;
        // The rate in bytes is 200 minus twice the digest size in bytes, which is 200 - 64 = 136.
        RateBytes = 136;
        Initialize();
    }

    /// <summary>Performs a deep copy of the transformation.</summary>
    /// <returns>A new object with the same value as the original.</returns>
    public override object Clone()
    {
        PermutationHash256 copy = new PermutationHash256();
        CopyStateTo(copy);
        return copy;
    }
}
}

using System.Security.Cryptography;
namespace PdfSigning {
/// <summary>Computes the SHA3-384 hash for the input data.</summary>
internal class PermutationHash384 : PermutationHashBase
{
    public PermutationHash384()
    {
        HashSizeValue = 384;
        // The rate in bytes is 200 minus twice the digest size in bytes, which is 200 - 96 = 104.
        RateBytes = 104;
        Initialize();
    }

    /// <summary>Performs a deep copy of the transformation.</summary>
    /// <returns>A new object with the same value as the original.</returns>
    public override object Clone()
    {
        PermutationHash384 copy = new PermutationHash384();
        CopyStateTo(copy);
        return copy;
    }
}
}

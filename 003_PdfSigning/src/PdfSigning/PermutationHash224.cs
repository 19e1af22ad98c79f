using System.Security.Cryptography;
namespace PdfSigning {
/// <summary>Computes the SHA3-224 hash for the input data.</summary>
internal class PermutationHash224 : PermutationHashBase
{
    public PermutationHash224()
    {
        HashSizeValue = 224;
        // The rate in bytes is 200 minus twice the digest size in bytes, which is 200 - 56 = 144.
        RateBytes = 144;
        Initialize();
    }

    /// <summary>Performs a deep copy of the transformation.</summary>
    /// <returns>A new object with the same value as the original.</returns>
    public override object Clone()
    {
        PermutationHash224 copy = new PermutationHash224();
        CopyStateTo(copy);
        return copy;
    }
}
}

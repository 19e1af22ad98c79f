using System.Security.Cryptography;
namespace PdfSigning {
/// <summary>Computes the SHA-384 hash for the input data.</summary>
internal class WideHash384 : Sha512Digest
{
    /// <summary>Initializes a new instance of the SHA-384 hash algorithm.</summary>
    public WideHash384()
    {
        HashSizeValue = 384;
        Initialize();
    }

    /// <summary>Performs a deep copy of the transformation.</summary>
    /// <returns>A new object with the same value as the original.</returns>
    public override object CreateCopy()
    {
        WideHash384 copy = new WideHash384();
        CopyStateTo(copy);
        return copy;
    }

    /// <summary>Initializes the SHA-384 hash state.</summary>
    public override void Initialize()
    {
        // The base call resets the counters. The initial values for SHA-384 then overwrite the
        // SHA-512 ones.
        base.Initialize();
        // given by: Take the first 64 bits of the fractional parts of the square roots of the ninth through sixteenth prime numbers
        State[0] = 0xcbbb9d5dc1059ed8L;
        State[1] = 0x629a292a367cd507L;
        State[2] = 0x9159015a3070dd17L;
        State[3] = 0x152fecd8f70e5939L;
        State[4] = 0x67332667ffc00b31L;
        State[5] = 0x8eb44a8768581511L;
        State[6] = 0xdb0c2e0d64f98fa7L;
        State[7] = 0x47b5481dbefa4fa4L;
    }
}
}

using System.Security.Cryptography;
namespace PdfSigning {
/// <summary>Computes the SHA-512/256 hash for the input data.</summary>
internal class WideHash256 : Sha512Digest
{
    /// <summary>Initializes a new instance of the SHA-512/256 hash algorithm.</summary>
    public WideHash256()
    {
        // The hash size is set before Initialize, and the digest is the first 32 bytes of the
        // state.
        HashSizeValue = 256;
        Initialize();
    }

    /// <summary>Performs a deep copy of the transformation.</summary>
    /// <returns>A new object with the same value as the original.</returns>
    public override object CreateCopy()
    {
        WideHash256 copy = new WideHash256();
        CopyStateTo(copy);
        return copy;
    }

    /// <summary>Initializes the SHA-512/256 hash state.</summary>
    public override void Initialize()
    {
        // The base call resets the state, and then the initial values specific to SHA-512/256
        // replace those of SHA-512.
        base.Initialize();
        State[0] = 0x22312194fc2bf72cL;
        State[1] = 0x9f555fa3c84c64c2L;
        State[2] = 0x2393b86b6f53b151L;
        State[3] = 0x963877195940eabdL;
        State[4] = 0x96283ee2a88effe3L;
        State[5] = 0xbe5e1e2553863992L;
        State[6] = 0x2b0199fc2c85b8aaL;
        State[7] = 0x0eb72ddc81c52ca2L;
    }
}
}

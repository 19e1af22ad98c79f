using System.Security.Cryptography;
namespace PdfSigning {
/// <summary>Computes the SHA-512/224 hash for the input data.</summary>
internal class WideHash224 : Sha512Digest
{
    /// <summary>Initializes a new instance of the SHA-512/224 hash algorithm.</summary>
    public WideHash224()
    {
        // The hash size is set before Initialize, and the digest is the first 28 bytes of the
        // state.
        HashSizeValue = 224;
        Initialize();
    }

    /// <summary>Performs a deep copy of the transformation.</summary>
    /// <returns>A new object with the same value as the original.</returns>
    public override object CreateCopy()
    {
        WideHash224 copy = new WideHash224();
        CopyStateTo(copy);
        return copy;
    }

    /// <summary>Initializes the SHA-512/224 hash state.</summary>
    public override void Initialize()
    {
        // The base call resets the state, and then the initial values specific to SHA-512/224
        // replace those of SHA-512.
        base.Initialize();
        State[0] = 0x8c3d37c819544da2L;
        State[1] = 0x73e1996689dcd4d6L;
        State[2] = 0x1dfab7ae32ff9c82L;
        State[3] = 0x679dd514582f9fcfL;
        State[4] = 0x0f6d2b697bd44da8L;
        State[5] = 0x77e36f7304c48942L;
        State[6] = 0x3f9d85a86a1d36c8L;
        State[7] = 0x1112e6ad91d692a1L;
    }
}
}

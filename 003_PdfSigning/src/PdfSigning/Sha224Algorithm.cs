using System.Security.Cryptography;
namespace PdfSigning {
/// <summary>Computes the SHA-224 hash for the input data.</summary>
internal class Sha224Algorithm : Sha256Algorithm
{
    /// <summary>Initializes a new instance of the SHA-224 hash algorithm.</summary>
    public Sha224Algorithm()
    {
        // The hash size must be set before Initialize, because HashFinal sizes its output from
        // HashSizeValue. At 224 bits that gives 28 bytes, which is the first seven state words.
        HashSizeValue = 224;
        Initialize();
    }

    public override object Clone()
    {
        Sha224Algorithm copy = new Sha224Algorithm();
        CopyHashState(copy);
        return copy;
    }

    /// <summary>Initializes the SHA-224 hash state.</summary>
    public override void Initialize()
    {
        // The base call resets the counters and flags. The initial values for SHA-224 then
        // overwrite the SHA-256 ones.
        base.Initialize();

        HashState[0] = 0xc1059ed8;
        HashState[1] = 0x367cd507;
        HashState[2] = 0x3070dd17;
        HashState[3] = 0xf70e5939;
        HashState[4] = 0xffc00b31;
        HashState[5] = 0x68581511;
        HashState[6] = 0x64f98fa7;
        HashState[7] = 0xbefa4fa4;

    }
}
}

/*
 * Decrypts by handing each working block from the base transform to a SalsaEngine that is set up
 * once, in the constructor.
 */
using System.Security.Cryptography;
namespace PdfSigning {
/// <summary>Transforms data with the stream cipher on the decryption side.</summary>
internal class RoundedStreamDecryptor : DecryptionTransform
{
    // Member variables.
    private SalsaEngine engine = new SalsaEngine();

    internal RoundedStreamDecryptor(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, ulong counter, int rounds, int startCounter) : base(iv, 64, 64, mode, padding, 64)
    {
        // Counter, rounds and start counter arrive as copied values, so later setter calls on the
        // creating cipher leave this transform unchanged.
        engine.Initialize(key, iv, counter, rounds, startCounter);

        singleShot = true;
        canReuseTransform = true;
        canTransformMultipleBlocks = true;
    }

    protected override void DecryptBlock()
    {
        engine.ProcessBlock(workingBlock);
    }
}
}

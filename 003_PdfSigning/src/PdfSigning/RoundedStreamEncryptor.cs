/*
 * Encrypts by passing each working block from the base transform to a SalsaEngine that is
 * initialized once, in the constructor.
 */
using System.Security.Cryptography;

namespace PdfSigning {
/// <summary>Transforms data with the stream cipher on the encryption side.</summary>
internal class RoundedStreamEncryptor : EncryptionTransform
{
    // Member variables.
    private SalsaEngine engine = new SalsaEngine();

    internal RoundedStreamEncryptor(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, ulong counter, int rounds, int startCounter)
        : base(iv, 64, 64, mode, padding, 64)
    {
        // The engine gets the cipher's counter, round count and start counter as they stood when
        // this transform was created; later changes to the cipher don't reach it.
        engine.Initialize(key, iv, counter, rounds, startCounter);

        singleShot = true;
        canReuseTransform = true;
        canTransformMultipleBlocks = true;
    }

    protected override void EncryptBlock()
    {
        engine.ProcessBytes(workingBlock);
    }
}
}

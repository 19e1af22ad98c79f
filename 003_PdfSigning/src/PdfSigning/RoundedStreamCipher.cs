using System.Security.Cryptography;

namespace PdfSigning {
/// <summary>
///  Represents a stream cipher with a configurable
///  number of rounds and a settable block counter.
/// </summary>
internal class RoundedStreamCipher : ExtendedSymmetricAlgorithm
{
    // Member variables.
    protected ulong Counter;
    private int rounds;
    private int startCounter = 1;

    public RoundedStreamCipher()
    {
        // Keys may be 128 or 256 bits, in steps of 128, and 256 is the default.
        LegalKeySizesValue = new KeySizes[] { new KeySizes(128, 256, 128) };
        // A block is 64 bytes (512 bits), so the block, feedback and IV sizes all share this
        // value.
        LegalBlockSizesValue = new KeySizes[] { new KeySizes(512, 512, 0) };
        BlockSizeValue = 512;
        FeedbackSizeValue = 512;
        KeySizeValue = 256;
        rounds = 20;
        // No padding is applied, because a stream cipher output has the same length as its input.
        PaddingValue = PaddingMode.None;
    }

    /// <summary>
    /// The counter is passed to each transform when it is created, so changing it later does not
    /// affect transforms that already exist.
    /// </summary>
    public void SetCounter(ulong counter)
    {
        Counter = counter;
    }

    public ulong GetCounter()
    {
        return Counter;
    }

    /// <summary>
    /// Only 8, 12 and 20 rounds are accepted, and any other value throws. The default of 20 set in
    /// the constructor stays unchanged after a rejected call.
    /// </summary>
    public void SetRoundCount(int roundCount)
    {
        switch (roundCount) {
            case 8:
            case 12:
            case 20:
                rounds = roundCount;
                return;
            default:
                throw new CryptographicException("The number of rounds must be 8, 12, or 20.");
        }
    }

    public void SetStartCounter(int value)
    {
        startCounter = value;
    }

    public int GetStartCounter()
    {
        return startCounter;
    }

    /// <summary>Get or set the initialization vector (IV) for the symmetric algorithm.</summary>
    /// <returns>The initialization vector (IV) for the symmetric algorithm.</returns>
    public override byte[] IV { get { return GetIV(); } set { SetIV(value); } }

    /// <summary>Sets the initialization vector (IV) for the symmetric algorithm. The IV is specified in an array of bytes.</summary>
    /// <param name="iv">The initialization vector (IV) for the symmetric algorithm.</param>
    public override void SetIV(byte[] iv)
    {
        // The IV is cloned, so later changes to the caller's array do not alter the stored IV.
        IVValue = (byte[]) iv.Clone();
    }

    public override byte[] GetIV()
    {
        return IVValue;
    }

    public override void GenerateKey()
    {
        // The key length in bytes is the key size in bits divided by 8, which gives 32 bytes for
        // the default of 256 bits.
        SetKey(CryptoHelper2.GenerateRandomBytes(KeySizeValue / 8));
    }

    public override void GenerateIV()
    {
        // The IV length comes from the feedback size, so 512 / 8 gives 64 bytes.
        SetIV(CryptoHelper2.GenerateRandomBytes(FeedbackSizeValue / 8));
    }

    public override ICryptoTransform CreateEncryptor(byte[] key, byte[] iv)
    {
        return new RoundedStreamEncryptor(key, iv, ModeValue, PaddingValue, Counter, rounds, startCounter);
    }

    public override ICryptoTransform CreateDecryptor(byte[] key, byte[] iv)
    {
        return new RoundedStreamDecryptor(key, iv, ModeValue, PaddingValue, Counter, rounds, startCounter);
    }
}
}

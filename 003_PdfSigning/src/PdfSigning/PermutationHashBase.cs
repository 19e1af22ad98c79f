using System;
using System.Security.Cryptography;

namespace PdfSigning {
/// <summary>Represents the class from which the SHA3 hash algorithms are derived; on its own it computes SHA3-512.</summary>
internal class PermutationHashBase : HashAlgorithm
{
    protected const byte SuffixBitsOne = 0x01;
    protected const byte SuffixBitsTwo = 0x02;

    protected const byte SuffixBitsFour = 0x04;
    protected const byte SuffixBitsFive = 0x05;
    protected const byte SuffixBitsSix = 0x06;
    protected const byte SuffixBitsSeven = 0x07;

    protected const int ModeOne = 1;
    protected const int ModeTwo = 2;

    /// <summary>Defines the width, in bits, of one lane of the state.</summary>
    public const int WordBits = 64;  // w

    /// <summary>
    /// The state is 5x5 lanes of 64 bits (1600 bits), indexed as State[x][y].
    /// </summary>
    protected ulong[][] State;
    protected byte[] Block;
    protected int BufferedBytes;
    /// <summary>
    /// The rate is the number of bytes absorbed per permutation. It must be a multiple of 8, so
    /// that whole lanes are XORed in.
    /// </summary>
    protected int RateBytes; // rate in bytes
    protected bool UseLegacyPadding;

    /// <summary>Initializes a new instance of the <see cref="PermutationHashBase"/> class.</summary>
    public PermutationHashBase()
    {
        HashSizeValue = 512;
        // For a 512-bit digest, the rate is 200 - 2 * 64 = 72 bytes.
        RateBytes = 72;
        UseLegacyPadding = false;
        Initialize();
    }

    /// <summary>Selects the original Keccak padding instead of the FIPS 202 padding.</summary>
    public void SetLegacyPadding(bool value)
    {
        // This affects only the padding byte chosen in Pad, so it must be set before HashFinal.
        UseLegacyPadding = value;
    }

    protected void CopyStateTo(PermutationHashBase target)
    {
        for (int i = 0; i < 5; i++)
            for (int j = 0; j < 5; j++)
                target.State[i][j] = State[i][j];
        Array.Copy(Block, 0, target.Block, 0, Block.Length);
        target.BufferedBytes = BufferedBytes;
        // The rate and size are copied as well, so the copy matches even when the target's
        // constructor set different values.
        target.RateBytes = RateBytes;
        target.HashSizeValue = HashSizeValue;
        target.UseLegacyPadding = UseLegacyPadding;
    }

    /// <summary>Performs a deep copy of the transformation.</summary>
    /// <returns>A new object with the same value as the original.</returns>
    public virtual object Clone()
    {
        PermutationHashBase copy = new PermutationHashBase();
        CopyStateTo(copy);
        return copy;
    }

    /// <summary>Pads the data and returns the final hash code.</summary>
    protected override byte[] HashFinal()
    {
        // The buffered bytes, which are always fewer than RateBytes, are padded to exactly one
        // rate block.
        byte[] Min = Pad(Block, BufferedBytes);
        AbsorbBlocks(Min, RateBytes);

        // Take only the bits needed for the correct digest
        HashValue = new byte[HashSizeValue / 8];
        int k = 0;
        for (int y = 0; y < 5; y++) {
            for (int x = 0; x < 5; x++) {
                // Only lanes that fall within the rate are read for output. Lanes are read in
                // x-then-y order, each lane as little-endian bytes.
                if (x + 5 * y < RateBytes / 8) {
                    ulong currState = State[x][y];
                    // Output stops at the digest length. For example, SHA3-224 takes 3 full lanes
                    // plus 4 bytes of a fourth lane.
                    for (int n = 0; n < 8 && (k < (HashSizeValue / 8)); n++) {
                        HashValue[k] = (byte) (uint) (currState & 0xFF);
                        k += 1;
                        currState >>= 8;
                    }
                }
            }
        }

        return HashValue;
    }

    /// <summary>Routes the data written to the object into the hash algorithm for computing the hash.</summary>
    /// <param name="data">The input to compute the hash code for.</param>
    /// <param name="offset">The offset into the byte array from which to begin using data.</param>
    /// <param name="count">The number of bytes in the byte array to use as data.</param>
    protected override void HashCore(byte[] data, int offset, int count)
    {
        if (data == null)
            throw new ArgumentNullException("data");

        // If we won't be full, fill the block buffer and return.
        if (count < (RateBytes - BufferedBytes)) {
            Array.Copy(data, offset, Block, BufferedBytes, count);
            BufferedBytes += count;
            return;
        }

        // Fill the block buffer with the start of the data.
        int filled = 0;
        // The buffered partial block is topped up to a full rate block and absorbed first.
        if (BufferedBytes > 0) {
            filled = RateBytes - BufferedBytes;
            Array.Copy(data, offset, Block, BufferedBytes, filled);
            AbsorbBlocks(Block, RateBytes);
        }
        // Hash as much data as a multiple of the rate as possible.
        if (count - filled >= RateBytes) {
            // The length is rounded down to a whole number of rate blocks. For example, 300 bytes
            // at a rate of 136 gives 272 bytes.
            byte[] buff = new byte[count - filled - ((count - filled) % RateBytes)];
            Array.Copy(data, offset + filled, buff, 0, buff.Length);
            AbsorbBlocks(buff, buff.Length);
        }
        // Stuff any unused data into the block buffer.
        BufferedBytes = (count - filled) % RateBytes;
        if (BufferedBytes > 0) {
            Array.Copy(data, offset + count - BufferedBytes, Block, 0, BufferedBytes);
        }
    }

    /// <summary>Initializes the hash algorithm.</summary>
    public override void Initialize()
    {
        BufferedBytes = 0;
        State = new ulong[5][];
        for (int i = 0; i < State.Length; i++)
            State[i] = new ulong[5];
        // The buffer is sized for 144 bytes, the largest rate used here, so it can hold any
        // partial block.
        Block = new byte[144];
    }

    private byte[] Pad(byte[] data, int length)
    {
        // This always adds at least one byte. For example, 136 buffered bytes at a rate of 136
        // give 272 bytes in total.
        int paddedLength = length + RateBytes - (length % RateBytes);
        byte[] padded = new byte[paddedLength];
        Array.Copy(data, 0, padded, 0, length);
        // When only one byte is left in the block, the domain suffix and the final 0x80 bit share
        // that byte.
        if (length % RateBytes == (RateBytes - 1)) {        // last byte available is the last byte of the block
            padded[length] = UseLegacyPadding ? (byte)0x81 : (byte)0x86;  // suffix and final 0x80 in one byte
        } else {
            if (UseLegacyPadding)
                padded[length] = 0x01;                 // Apply padding: 0x01 <padding> 0x80
            else
                padded[length] = 0x06;                 // Apply padding 0x06 <padding> 0x80 for FIPS202 version
            padded[paddedLength-1] = 0x80;
        }
        return padded;
    } // Pad

    /// <summary>Absorbs into the state.</summary>
    protected void AbsorbBlocks(byte[] data, int length)
    {
        if ((length % RateBytes) != 0) {
            throw new PdfException("The message size must be an integral multiple of the block size.");
        }

        int lanes = RateBytes / 8;
        for (int k = 0; k < (length / RateBytes); k++) {
            for (int y = 0; y < 5; y++) {
                for (int x = 0; x < 5; x++) {
                    if ((x + (5 * y)) < lanes) {
                        // Byte offsets follow the lane order (x + 5y) inside block k.
                        ulong temp = ReadUInt64LittleEndian(data, ((x + (k * lanes) + 5 * y) * 8));
                        State[x][y] ^= temp;
                    }
                }
            }
            KeccakF(State);
        }
    }

    private static ulong ReadUInt64LittleEndian(byte[] data, int offset)
    {
        return (((ulong) (data[offset + 7] & 0xFF)) << 56) | (((ulong) (data[offset + 6] & 0xFF)) << 48) | (((ulong) (data[offset + 5] & 0xFF)) << 40)
            | (((ulong) (data[offset + 4] & 0xFF)) << 32) | (((ulong) (data[offset + 3] & 0xFF)) << 24) | (((ulong) (data[offset + 2] & 0xFF)) << 16)
            | (((ulong) (data[offset + 1] & 0xFF)) << 8) | ((ulong) (data[offset + 0] & 0xFF)); // Little endian
    }

    /// <summary>Keccack function with b=1600.</summary>
    private static void KeccakF(ulong[][] state)
    {
        for (int i = 0; i < RoundCount; i++) {
            KeccakRound(state, RoundConstants[i]);
        }
    }

    private static void KeccakRound(ulong[][] state, ulong roundConstant)
    {
        ulong[] bc = new ulong[5];
        ulong[] d = new ulong[5];
        ulong[][] bp = new ulong[5][];
        for (int i = 0; i < 5; i++)
            bp[i] = new ulong[5];

        for (int i = 0; i < 5; i++) {
            bc[i] = state[i][0] ^ state[i][1] ^ state[i][2] ^ state[i][3] ^ state[i][4];
        }

        for (int i = 0; i < 5; i++) {
            d[i] = bc[(i + 4) % 5] ^ ((bc[(i + 1) % 5] << 1) | (bc[(i + 1) % 5] >> (64 - 1)));
        }
        for (int i = 0; i < 5; i++) {
            for (int j = 0; j < 5; j++) {
                state[i][j] = state[i][j] ^ d[i];
            }
        }
        // rho and pi steps
        for (int i = 0; i < 5; i++) {
            for (int j = 0; j < 5; j++) {
                // These two steps together rotate each lane and move it to a new position, using
                // indexes taken modulo 5.
                bp[j][Mod(2 * i + 3 * j, 5)] = (state[i][j] << (int) RotationOffsets[i][j]) |
                     (state[i][j] >> (WordBits - (int) RotationOffsets[i][j]));
            }
        }
        // chi step
        for (int i = 0; i < 5; i++) {
            for (int j = 0; j < 5; j++) {
                // Each lane is combined with its two neighbours along x, using the copy made in
                // the previous step.
                state[i][j] = bp[i][j] ^ (~bp[Mod(i + 1, 5)][j]) & bp[Mod(i + 2, 5)][j];
            }
        }
        // iota step
        state[0][0] = state[0][0] ^ roundConstant;
    }

    /// <summary>
    /// The result is always in the range 0 to modulus - 1, even for a negative value.
    /// </summary>
    private static int Mod(int value, int modulus)
    {
        if (modulus < 0)
            return Mod(-value, -modulus);
        int ret = value % modulus;
        if (ret < 0) {
            ret += modulus;
        }
        return ret;
    }

    /// <summary>Defines the number of rounds of the permutation.</summary>
    private const int RoundCount = 24;

    /// <summary>Defines round constants, one for each of the 24 rounds.</summary>
    public static ulong[] RoundConstants = new ulong[RoundCount] {
        0x0000000000000001L,
        0x0000000000008082L,
        0x800000000000808aL,
        0x8000000080008000L,
        0x000000000000808bL,
        0x0000000080000001L,
        0x8000000080008081L,
        0x8000000000008009L,
        0x000000000000008aL,
        0x0000000000000088L,
        0x0000000080008009L,
        0x000000008000000aL,
        0x000000008000808bL,
        0x800000000000008bL,
        0x8000000000008089L,
        0x8000000000008003L,
        0x8000000000008002L,
        0x8000000000000080L,
        0x000000000000800aL,
        0x800000008000000aL,
        0x8000000080008081L,
        0x8000000000008080L,
        0x0000000080000001L,
        0x8000000080008008L
    };

    /// <summary>Defines the rotation offsets used in the rho step.</summary>
    public static ulong[][] RotationOffsets = new ulong[5][] {
        new ulong[5] {0, 36,  3, 41, 18 },
        new ulong[5] {1, 44, 10, 45,  2 },
        new ulong[5] {62,  6, 43, 15, 61 },
        new ulong[5] {28, 55, 25, 21, 56 },
        new ulong[5] {27, 20, 39,  8, 14 }
    };
}
}

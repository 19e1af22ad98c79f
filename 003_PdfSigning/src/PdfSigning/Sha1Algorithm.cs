using System;
using System.Security.Cryptography;

namespace PdfSigning {
/// <summary>Computes the SHA-1 hash for the input data.</summary>
internal class Sha1Algorithm : HashAlgorithm
{
    /// <summary>Defines the size, in bytes, of the hash value.</summary>
    private const int HashSizeBytes = 20;
    /// <summary>
    /// This holds the number of bytes buffered in the block. It runs from 0 to 64, and it is reset
    /// to 0 after each block is processed.
    /// </summary>
    private int bufferLength; // Number of bytes in the message block.
    private uint bitCountHigh; // Upper part of the bit count.
    // Lower part of the bit count.
    private uint bitCountLow;
    // Padding has been done.
    private bool finalized;

    /// <summary>
    /// Only the first five words are used, because the digest is five 32-bit words (20 bytes).
    /// </summary>
    private uint[] hashState = new uint[HashSizeBytes]; // Assembles the hash, 32 bits at a time.
    // Message block.
    private byte[] block = new byte[64];
    private uint[] schedule = new uint[80]; // Message schedule.

    // Round constants.
    private static uint[] roundConstants = {
        0x5a827999,
        0x6ed9eba1,
        0x8f1bbcdc,
        0xca62c1d6
    };

    /// <summary>Initializes a new instance of the SHA-1 hash algorithm.</summary>
    public Sha1Algorithm()
    {
        // The hash size is 20 bytes, so HashSizeValue is 20 * 8 = 160 bits.
        HashSizeValue = HashSizeBytes * 8; // 160
        Initialize();
    }

    /// <summary>
    /// The copy is deep, so it can be finished without disturbing this running hash.
    /// </summary>
    public virtual object Clone()
    {
        Sha1Algorithm copy = new Sha1Algorithm();
        for (int i = 0; i < HashSizeBytes; i++)
            copy.hashState[i] = hashState[i];
        copy.bufferLength = bufferLength;
        for (int i = 0; i < block.Length; i++)
            copy.block[i] = block[i];
        copy.bitCountHigh = bitCountHigh;
        copy.bitCountLow = bitCountLow;
        copy.finalized = finalized;
        for (int i = 0; i < schedule.Length; i++)
            copy.schedule[i] = schedule[i];
        return copy;
    }

    /// <summary>Initializes the SHA-1 hash state.</summary>
    public override void Initialize()
    {
        bitCountLow = bitCountHigh = 0;
        bufferLength = 0;

        hashState[0] = 0x67452301;
        hashState[1] = 0xefcdab89;
        hashState[2] = 0x98badcfe;
        hashState[3] = 0x10325476;
        hashState[4] = 0xc3d2e1f0;

        finalized = false;
    }

    /// <summary>Finalizes the SHA-1 hash calculations after all data has been processed.</summary>
    protected override byte[] HashFinal()
    {
        // SHA-1 output is refused unless weak algorithms are allowed explicitly.
        if (!SecurityProviderBase.AllowWeakAlgorithms)
            throw new PdfException(702, "SHA1 is deprecated.");

        // Padding is applied only once, so a repeated call returns the same digest.
        if (!finalized) {
            PadMessage();
            // Clear out buffer and state information.
            for (int i = 0; i < 64; i++)
                block[i] = 0;
            bitCountLow = bitCountHigh = 0;
            finalized = true;
        }

        HashValue = new byte[HashSizeBytes];
        for (int i = 0; i < HashSizeBytes; i++) {
            // Words are written out big-endian. For example, i = 5 takes word 1 shifted right by
            // 24, which gives its top byte.
            HashValue[i] = (byte)(hashState[i >> 2] >> (8 * (3 - (i & 3))));
        }
        return HashValue;
    }

    /// <summary>Routes data written to the object into the SHA-1 hash computation.</summary>
    /// <param name="data">The input to compute the hash code for.</param>
    /// <param name="offset">The offset into the byte array from which to begin using data.</param>
    /// <param name="count">The number of bytes in the byte array to use as data.</param>
    protected override void HashCore(byte[] data, int offset, int count)
    {
        // The same check as in HashFinal, so no data is hashed while weak algorithms are
        // disallowed.
        if (!SecurityProviderBase.AllowWeakAlgorithms) {
            throw new PdfException(702, "SHA1 is deprecated.");
        }

        if (data == null) {
            throw new ArgumentNullException("data");
        }

        while (count > 0) {
            // Fill the rest of the message block.
            int chunk = Math.Min(count, 64-bufferLength);
            CoreUtilities.CopyBytes(data, offset, block, bufferLength, chunk);
            offset += chunk;
            count -= chunk;
            bufferLength += chunk;
            // Update the total number of bytes.
            uint newCount = bitCountLow + (uint)chunk * 8;
            // If the new 32-bit low count is smaller than the old one, it wrapped around, so the
            // carry goes into the high word.
            if (newCount < bitCountLow) {
                bitCountHigh++;
                if (bitCountHigh == 0)
                    // Input message must be less than 2^64 bits.
                    break;
            }
            bitCountLow = newCount;
            // If message block is full, process it.
            if (bufferLength == 64)
                ProcessBlock();
        }
    }

    // Processes the SHA-1 message block.
    private void ProcessBlock()
    {
        int i;
        for (i = 0; i < 16; i++) {
            // Split the 64-byte message block into 16 4-byte words.
            schedule[i] = (uint)((block[i * 4] << 24) & 0xff000000);
            schedule[i] |= (uint)(block[i * 4 + 1] << 16) & 0x00ff0000;
            schedule[i] |= (uint)(block[i * 4 + 2] << 8) & 0x0000ff00;
            schedule[i] |= (uint)(block[i * 4 + 3] & 0x000000ff);
        }
        for (i = 16; i < 80; i++) {
            // Add four 16-word blocks to w[].
            uint t = schedule[i - 3] ^ schedule[i - 8] ^ schedule[i - 14] ^ schedule[i - 16];
            // Rotate t left once before storing it in the message schedule.
            schedule[i] = (t << 1) | (t >> 31);
        }
        // Process the 80-word chunk.
        uint A = hashState[0];
        uint B = hashState[1];
        uint C = hashState[2];
        uint D = hashState[3];
        uint E = hashState[4];
        uint T;
        // Here HashSizeBytes is 20, so this loop runs the first 20 rounds.
        for (i = 0; i < HashSizeBytes; i++) {
            // Rounds 0 thru 19.
            T = ((A << 5) | (A >> 27)) + ((B & C) | (~B & D)) + E + schedule[i] + roundConstants[0];
            E = D;
            D = C;
            C = ((B << 30) | (B >> 2));
            B = A;
            A = T;
        }
        for (i = HashSizeBytes; i < 40; i++) {
            // Rounds 20 thru 39.
            T = ((A << 5) | (A >> 27)) + (B ^ C ^ D) + E + schedule[i] + roundConstants[1];
            E = D;
            D = C;
            C = ((B << 30) | (B >> 2));
            B = A;
            A = T;
        }
        for (i = 40; i < 60; i++) {
            // Rounds 40 thru 59.
            T = ((A << 5) | (A >> 27)) + ((B & C) | (B & D) | (C & D))
                 + E + schedule[i] + roundConstants[2];
            E = D;
            D = C;
            C = ((B << 30) | (B >> 2));
            B = A;
            A = T;
        }
        for (i = 60; i < 80; i++) {
            // Rounds 60 thru 79.
            T = ((A << 5) | (A >> 27)) + (B ^ C ^ D) + E + schedule[i] + roundConstants[3];
            E = D;
            D = C;
            C = ((B << 30) | (B >> 2));
            B = A;
            A = T;
        }
        hashState[0] += A; hashState[1] += B; hashState[2] += C; hashState[3] += D; hashState[4] += E;
        // The block is now consumed, so the next input starts at offset 0.
        bufferLength = 0;
    }

    /// <summary>Adds padding to the end of the message, and appends the length.</summary>
    private void PadMessage()
    {
        // The 0x80 marker and the 8-byte length need 9 bytes. With more than 55 bytes buffered,
        // they cannot both fit, so a second block is needed.
        if (bufferLength > (64 - 9)) {
            // Length doesn't fit in this block. Need an extra padding block.
            block[bufferLength++] = 0x80;
            // Pad with 0x00 to end of block.
            while (bufferLength < 64)
                block[bufferLength++] = 0;
            // Fill in block.
            ProcessBlock();
            // Pad with 0x00 to (end - 8) bytes.
            while (bufferLength < 56)
                block[bufferLength++] = 0;
        } else {
            // Append the bit 1.
            block[bufferLength++] = 0x80;
            // Pad with 0x00 to (end - 8) bytes.
            while (bufferLength < (64 - 8))
                block[bufferLength++] = 0;
        }

        // The 64-bit bit count is stored big-endian in bytes 56 to 63, with the high word first.
        block[56] = (byte) (bitCountHigh >> 24);
        block[57] = (byte) (bitCountHigh >> 16);
        block[58] = (byte) (bitCountHigh >> 8);
        block[59] = (byte) bitCountHigh;

        block[60] = (byte) (bitCountLow >> 24);
        block[61] = (byte) (bitCountLow >> 16);
        block[62] = (byte) (bitCountLow >> 8);
        block[63] = (byte) bitCountLow;

        ProcessBlock();    // Process length block.
    }
}
}

using System;
using System.Security.Cryptography;
namespace PdfSigning {
/// <summary>Computes the SHA-256 hash for the input data.</summary>
internal class Sha256Algorithm : HashAlgorithm
{
    /// <summary>
    /// This holds the number of bytes buffered in the block, from 0 to 64.
    /// </summary>
    private int blockLength;     // Message block length.

    /// <summary>Defines the size, in bytes, of the SHA-256 message block.</summary>
    private const int BlockSizeBytes = 64;
    private uint bitCountHigh; // Upper part of the bit count.

    // Lower part of the bit count.
    private uint bitCountLow;

    // Padding has been done.
    private bool finalized;

    // Buffer overflow.
    private bool overflow;

    protected uint[] HashState = new uint[8]; // Assembles the hash, 32 bits at a time.
    // Message block.
    private byte[] block = new byte[BlockSizeBytes];

    /// <summary>Initializes a new instance of the SHA-256 hash algorithm.</summary>
    public Sha256Algorithm()
    {
        HashSizeValue = 256;
        Initialize();
    }

    /// <summary>
    /// Every field of the running state is copied, so a derived class only needs to create its own
    /// instance before calling this.
    /// </summary>
    protected void CopyHashState(Sha256Algorithm target)
    {
        for (int i = 0; i < HashState.Length; i++)
            target.HashState[i] = HashState[i];
        target.blockLength = blockLength;
        for (int i = 0; i < block.Length; i++)
            target.block[i] = block[i];
        target.bitCountHigh = bitCountHigh;
        target.bitCountLow = bitCountLow;
        target.finalized = finalized;
        target.overflow = overflow;
    }

    public virtual object Clone()
    {
        Sha256Algorithm copy = new Sha256Algorithm();
        CopyHashState(copy);
        return copy;
    }

    /// <summary>Initializes the SHA-256 hash state.</summary>
    public override void Initialize()
    {
        bitCountLow = bitCountHigh = 0;
        blockLength = 0;

        HashState[0] = 0x6a09e667;
        HashState[1] = 0xbb67ae85;
        HashState[2] = 0x3c6ef372;
        HashState[3] = 0xa54ff53a;
        HashState[4] = 0x510e527f;
        HashState[5] = 0x9b05688c;
        HashState[6] = 0x1f83d9ab;
        HashState[7] = 0x5be0cd19;
        
        finalized = false;
        overflow = false;
    }

    private uint RotateRight(uint value, int bits)
    {
        return (value >> bits) | (value << (32 - bits));
    }

    /// <summary>Finalizes the hash value.</summary>
    protected override byte[] HashFinal()
    {
        // Padding is applied only once, so a repeated call returns the same digest.
        if (!finalized) {
            PadMessage();
            // Clear out message block buffer.
            for (int i = 0; i < block.Length; i++)
                block[i] = 0;
            bitCountHigh = bitCountLow = 0;
            finalized = true;
        }

        HashValue = new byte[HashSizeValue / 8];
        for (int i = 0; i < HashValue.Length; i++)
            HashValue[i] = (byte) (HashState[i >> 2] >> (((3-i) & 3) << 3));
        return HashValue;
    }

    /// <summary>Routes data to compute a hash value.</summary>
    /// <param name="data">The input to compute the hash code for.</param>
    /// <param name="offset">The offset into the byte array from which to begin using data.</param>
    /// <param name="count">The number of bytes in the byte array to use as data.</param>
    protected override void HashCore(byte[] data, int offset, int count)
    {
        if (data == null)
            throw new ArgumentNullException("data");

        // Counting down from count - 1 to 0 processes exactly count bytes. A count of 0 processes
        // nothing.
        count -= 1;
        while (count >= 0 && !overflow) {
            block[blockLength++] = data[offset++];
            bitCountLow += 8;
            // If a 32-bit rollover occurs, enable buffer overflow.
            if (bitCountLow == 0) {
                bitCountHigh += 1;
                // When both counters wrap, the input has passed 2^64 bits, and all further input
                // is ignored.
                if (bitCountHigh == 0) overflow = true;
            }
            // Process the block whenever it accumulates the correct size.
            if (blockLength == BlockSizeBytes) {
                ProcessBlock();
            }
            count -= 1;
        }
    }

    // Processes the message block. The first 16 words are filled with the
    // bytes of the actual message. The remainder of the word array is filled
    // with the result of the sigma functions using the lower schedule.
    private void ProcessBlock()
    {
        // SHA-256 has 64 rounds, so the schedule reuses the 64 from BlockSizeBytes as its length.
        uint[] w = new uint[BlockSizeBytes];
        // Split the 64-byte message block into 16 4-byte words.
        for (int i = 0; i < 16; i++) {
            w[i] = (uint)((block[i * 4] << 24) & (0xff << 24));
            w[i] |= (uint)((block[i * 4 + 1] << 16) & (0xff << 16));
            w[i] |= (uint)((block[i * 4 + 2] << 8) & (0xff << 8));
            w[i] |= (uint)((block[i * 4 + 3]) & 0xff);
        }
        // Add four 16-word blocks to w[].
        for (int i = 16; i < BlockSizeBytes; i++) {
            uint s0 = RotateRight(w[i - 15], 7) ^ RotateRight(w[i - 15], 18) ^ (w[i - 15] >> 3);
            uint s1 = RotateRight(w[i - 2], 17) ^ RotateRight(w[i - 2], 19) ^ (w[i - 2] >> 10);
            w[i] = w[i - 16] + s0 + w[i - 7] + s1;
        }
        uint K0 = HashState[0];
        uint K1 = HashState[1];
        uint K2 = HashState[2];
        uint K3 = HashState[3];
        uint K4 = HashState[4];
        uint K5 = HashState[5];
        uint K6 = HashState[6];
        uint K7 = HashState[7];

        for (int i = 0; i < BlockSizeBytes; i++) {
            uint sum0 = RotateRight(K0, 2) ^ RotateRight(K0, 13) ^ RotateRight(K0, 22);
            uint maj = (K0 & K1) ^ (K0 & K2) ^ (K1 & K2);
            uint t2 = sum0 + maj;

            uint sum1 = RotateRight(K4, 6) ^ RotateRight(K4, 11) ^ RotateRight(K4, 25);
            uint ch1 = (K4 & K5) ^ (~K4 & K6);

            // RoundConstants holds 64 entries, one for each round.
            uint t1 = K7 + sum1 + ch1 + RoundConstants[i] + w[i];

            K7 = K6;
            K6 = K5;
            K5 = K4;
            K4 = K3 + t1;
            K3 = K2;
            K2 = K1;
            K1 = K0;
            K0 = t1 + t2;
        }

        HashState[0] += K0;
        HashState[1] += K1;
        HashState[2] += K2;
        HashState[3] += K3;
        HashState[4] += K4;
        HashState[5] += K5;
        HashState[6] += K6;
        HashState[7] += K7;

        blockLength = 0;
    }

    // Adds padding to the message block, according to the FIPS spec.
    private void PadMessage()
    {
        // The 0x80 marker and the 8-byte length need 9 bytes, so a block with more than 55 bytes
        // already buffered needs an extra block.
        if (blockLength > 55) {
            block[blockLength++] = 0x80;
            while (blockLength < BlockSizeBytes)
                block[blockLength++] = 0;
            // Process this block.
            ProcessBlock();
            // Pad with 0's until start of length field.
            while (blockLength < 56)
                block[blockLength++] = 0;
        } else {
            // Append a 1 bit (plus seven 0's).
            block[blockLength++] = 0x80;
            // Pad with 0's until start of length field.
            while (blockLength < 56)
                block[blockLength++] = 0;
        }

        // Place the 64-bit message length in the last 8 bytes.
        block[56] = (byte) (bitCountHigh >> 24);
        block[57] = (byte) (bitCountHigh >> 16);
        block[58] = (byte) (bitCountHigh >> 8);
        block[59] = (byte) bitCountHigh;

        block[60] = (byte) (bitCountLow >> 24);
        block[61] = (byte) (bitCountLow >> 16);
        block[62] = (byte) (bitCountLow >> 8);
        block[63] = (byte) bitCountLow;

        ProcessBlock();
    }

    /// <summary>Defines the SHA-256 round constants.</summary>
    public static uint[] RoundConstants = {
        0x428a2f98U,
        0x71374491U,
        0xb5c0fbcfU,
        0xe9b5dba5U,
        0x3956c25bU,
        0x59f111f1U,
        0x923f82a4U,
        0xab1c5ed5U,
        0xd807aa98U,
        0x12835b01U,
        0x243185beU,
        0x550c7dc3U,
        0x72be5d74U,
        0x80deb1feU,
        0x9bdc06a7U,
        0xc19bf174U,
        0xe49b69c1U,
        0xefbe4786U,
        0x0fc19dc6U,
        0x240ca1ccU,
        0x2de92c6fU,
        0x4a7484aaU,
        0x5cb0a9dcU,
        0x76f988daU,
        0x983e5152U,
        0xa831c66dU,
        0xb00327c8U,
        0xbf597fc7U,
        0xc6e00bf3U,
        0xd5a79147U,
        0x06ca6351U,
        0x14292967U,
        0x27b70a85U,
        0x2e1b2138U,
        0x4d2c6dfcU,
        0x53380d13U,
        0x650a7354U,
        0x766a0abbU,
        0x81c2c92eU,
        0x92722c85U,
        0xa2bfe8a1U,
        0xa81a664bU,
        0xc24b8b70U,
        0xc76c51a3U,
        0xd192e819U,
        0xd6990624U,
        0xf40e3585U,
        0x106aa070U,
        0x19a4c116U,
        0x1e376c08U,
        0x2748774cU,
        0x34b0bcb5U,
        0x391c0cb3U,
        0x4ed8aa4aU,
        0x5b9cca4fU,
        0x682e6ff3U,
        0x748f82eeU,
        0x78a5636fU,
        0x84c87814U,
        0x8cc70208U,
        0x90befffaU,
        0xa4506cebU,
        0xbef9a3f7U,
        0xc67178f2U
    };
} // SHA256
}

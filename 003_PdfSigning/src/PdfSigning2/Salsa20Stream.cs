/*
 * Generates a Salsa20 or XSalsa20 keystream and XORs it into data in place, so the same call
 * encrypts and decrypts. Initialize lays out key, nonce, counter and constants in a 16-word state;
 * for XSalsa20 it first derives a subkey from the key and the first 16 nonce bytes. Each 64-byte
 * keystream block comes from SalsaCore over the state, after which the 64-bit block counter in
 * words 8 and 9 is increased. position and the kept keystream buffer let consecutive
 * TransformBytes calls continue mid-block, so data split over several calls gives the same result
 * as one call.
 */
using System;
using System.Security.Cryptography;

#nullable disable
namespace PdfSigning2
{
  internal class Salsa20Stream
  {
    private static readonly uint[] Constants256 = new uint[4]
    {
      1634760805U,
      857760878U,
      2036477234U,
      1797285236U
    };
    private static readonly uint[] Constants128 = new uint[4]
    {
      1634760805U,
      824206446U,
      2036477238U,
      1797285236U
    };
    /// <summary>
    /// state holds the input words; workingState is scratch space for SalsaCore.
    /// </summary>
    private uint[] state = new uint[16 /*0x10*/];
    private uint[] workingState = new uint[16 /*0x10*/];
    public const int StandardRounds = 20;
    public const int StateSize = 16;
    public const int Salsa20Variant = 0;
    public const int XSalsa20Variant = 1;
    private byte[] keystream = new byte[64 /*0x40*/];
    /// <summary>
    /// Offset within the current 64-byte keystream block, from 0 to 63.
    /// </summary>
    private int position;
    private int rounds = 20;
    /// <summary>
    /// Set to the extended variant until Initialize replaces it.
    /// </summary>
    private int variant = 1;

    public int GetVariant() => this.variant;

    public void SetVariant(int value) => this.variant = value;

    /// <summary>
    /// Must run before TransformBytes. rounds is used as given for keystream blocks.
    /// </summary>
    public void Initialize(byte[] key, byte[] iv, ulong counter, int rounds, int variant)
    {
      Salsa20Stream.SetupState(this.state, key, iv, counter, variant);
      this.variant = variant;
      this.rounds = rounds;
      this.position = 0;
    }

    public void TransformBytes(byte[] data)
    {
      Salsa20Stream.ApplyKeystream(data, this.state, this.workingState, this.keystream, this.position, this.rounds);
      this.position += data.Length;
      // For example, 100 bytes from position 0 leave position 36, and the next call uses keystream
      // bytes 36 to 63 of the same block before generating a new one.
      this.position &= 63 /*0x3F*/;
    }

    public void ProcessBytes(byte[] data) => this.TransformBytes(data);

    private static void SalsaCore(int rounds, uint[] input, uint[] x, byte[] output)
    {
      Array.Copy((Array) input, 0, (Array) x, 0, 16 /*0x10*/);
      // Each pass does a column round and then a row round, so 20 rounds take 10 passes. An odd
      // count runs one extra pass; for example, 5 runs 3 passes.
      for (int index = rounds; index > 0; index -= 2)
      {
        x[4] ^= Salsa20Stream.RotateLeft(x[0] + x[12], 7);
        x[8] ^= Salsa20Stream.RotateLeft(x[4] + x[0], 9);
        x[12] ^= Salsa20Stream.RotateLeft(x[8] + x[4], 13);
        x[0] ^= Salsa20Stream.RotateLeft(x[12] + x[8], 18);
        x[9] ^= Salsa20Stream.RotateLeft(x[5] + x[1], 7);
        x[13] ^= Salsa20Stream.RotateLeft(x[9] + x[5], 9);
        x[1] ^= Salsa20Stream.RotateLeft(x[13] + x[9], 13);
        x[5] ^= Salsa20Stream.RotateLeft(x[1] + x[13], 18);
        x[14] ^= Salsa20Stream.RotateLeft(x[10] + x[6], 7);
        x[2] ^= Salsa20Stream.RotateLeft(x[14] + x[10], 9);
        x[6] ^= Salsa20Stream.RotateLeft(x[2] + x[14], 13);
        x[10] ^= Salsa20Stream.RotateLeft(x[6] + x[2], 18);
        x[3] ^= Salsa20Stream.RotateLeft(x[15] + x[11], 7);
        x[7] ^= Salsa20Stream.RotateLeft(x[3] + x[15], 9);
        x[11] ^= Salsa20Stream.RotateLeft(x[7] + x[3], 13);
        x[15] ^= Salsa20Stream.RotateLeft(x[11] + x[7], 18);
        x[1] ^= Salsa20Stream.RotateLeft(x[0] + x[3], 7);
        x[2] ^= Salsa20Stream.RotateLeft(x[1] + x[0], 9);
        x[3] ^= Salsa20Stream.RotateLeft(x[2] + x[1], 13);
        x[0] ^= Salsa20Stream.RotateLeft(x[3] + x[2], 18);
        x[6] ^= Salsa20Stream.RotateLeft(x[5] + x[4], 7);
        x[7] ^= Salsa20Stream.RotateLeft(x[6] + x[5], 9);
        x[4] ^= Salsa20Stream.RotateLeft(x[7] + x[6], 13);
        x[5] ^= Salsa20Stream.RotateLeft(x[4] + x[7], 18);
        x[11] ^= Salsa20Stream.RotateLeft(x[10] + x[9], 7);
        x[8] ^= Salsa20Stream.RotateLeft(x[11] + x[10], 9);
        x[9] ^= Salsa20Stream.RotateLeft(x[8] + x[11], 13);
        x[10] ^= Salsa20Stream.RotateLeft(x[9] + x[8], 18);
        x[12] ^= Salsa20Stream.RotateLeft(x[15] + x[14], 7);
        x[13] ^= Salsa20Stream.RotateLeft(x[12] + x[15], 9);
        x[14] ^= Salsa20Stream.RotateLeft(x[13] + x[12], 13);
        x[15] ^= Salsa20Stream.RotateLeft(x[14] + x[13], 18);
      }
      for (int index = 0; index < 16 /*0x10*/; ++index)
      {
        // Adding the input words back after the rounds is part of the block function; SetupState
        // relies on this when it subtracts them again.
        x[index] += input[index];
        Salsa20Stream.WriteUInt32(x[index], output, index * 4);
      }
    }

    private static void SetupState(uint[] state, byte[] key, byte[] iv, ulong counter, int variant)
    {
      bool extended = variant == 1;
      if (!extended && key.Length != 32 /*0x20*/ && key.Length != 16 /*0x10*/)
        throw new CryptographicException("salsa20 requires a 128 or 256 bit key");
      if (extended && key.Length != 32 /*0x20*/)
        throw new CryptographicException("xsalsa20 requires a 256 bit key");
      if (!extended && iv.Length != 8)
        throw new CryptographicException("salsa20 requires exactly 64 bit iv");
      if (extended && iv.Length != 24)
        throw new CryptographicException("xsalsa20 requires exactly 192 bit iv");
      // A 16-byte key is placed twice, in words 1 to 4 and again in words 11 to 14, and selects
      // the other constant set.
      bool shortKey = key.Length == 16 /*0x10*/;
      // Constants go to words 0, 5, 10 and 15.
      for (int index = 0; index < 4; ++index)
        state[index * 5] = shortKey ? Salsa20Stream.Constants128[index] : Salsa20Stream.Constants256[index];
      state[1] = Salsa20Stream.ReadUInt32(key, 0);
      state[2] = Salsa20Stream.ReadUInt32(key, 4);
      state[3] = Salsa20Stream.ReadUInt32(key, 8);
      state[4] = Salsa20Stream.ReadUInt32(key, 12);
      state[11] = Salsa20Stream.ReadUInt32(key, shortKey ? 0 : 16 /*0x10*/);
      state[12] = Salsa20Stream.ReadUInt32(key, shortKey ? 4 : 20);
      state[13] = Salsa20Stream.ReadUInt32(key, shortKey ? 8 : 24);
      state[14] = Salsa20Stream.ReadUInt32(key, shortKey ? 12 : 28);
      state[6] = Salsa20Stream.ReadUInt32(iv, 0);
      state[7] = Salsa20Stream.ReadUInt32(iv, 4);
      state[8] = (uint) counter;
      state[9] = (uint) (counter >> 32 /*0x20*/);
      if (!extended)
        return;
      // For XSalsa20, nonce bytes 8 to 15 go where the counter would be, so words 6 to 9 hold the
      // first 16 nonce bytes for the subkey step.
      state[8] = Salsa20Stream.ReadUInt32(iv, 8);
      state[9] = Salsa20Stream.ReadUInt32(iv, 12);
      uint[] subState = new uint[16 /*0x10*/];
      // Always runs 20 rounds here, whatever rounds was requested.
      Salsa20Stream.SalsaCore(20, state, subState, new byte[64 /*0x40*/]);
      // SalsaCore added the input words to its result, so subtracting them recovers the raw round
      // output. Words 0, 5, 10, 15, 6, 7, 8 and 9 of that output become the 256-bit subkey.
      state[1] = subState[0] - state[0];
      state[2] = subState[5] - state[5];
      state[3] = subState[10] - state[10];
      state[4] = subState[15] - state[15];
      state[11] = subState[6] - state[6];
      state[12] = subState[7] - state[7];
      state[13] = subState[8] - state[8];
      state[14] = subState[9] - state[9];
      // The remaining 8 nonce bytes and the real counter then take their usual places.
      state[6] = Salsa20Stream.ReadUInt32(iv, 16 /*0x10*/);
      state[7] = Salsa20Stream.ReadUInt32(iv, 20);
      state[8] = (uint) counter;
      state[9] = (uint) (counter >> 32 /*0x20*/);
    }

    internal static void ApplyKeystream(
      byte[] data,
      uint[] state,
      uint[] workingState,
      byte[] keystream,
      int offset,
      int rounds)
    {
      for (int index = 0; index < data.Length; ++index)
      {
        // A new block is generated only when the index reaches a block boundary, so a call that
        // starts at offset 36 reuses the keystream bytes left from the previous call.
        int blockIndex = (index + offset) % 64 /*0x40*/;
        if (blockIndex == 0)
        {
          Salsa20Stream.SalsaCore(rounds, state, workingState, keystream);
          Salsa20Stream.IncrementCounter(state);
        }
        data[index] = (byte) ((int) keystream[blockIndex] ^ (int) data[index]);
      }
    }

    /// <summary>
    /// Reads four bytes as a little-endian word.
    /// </summary>
    private static uint ReadUInt32(byte[] buffer, int offset) => (uint) buffer[offset] & (uint)byte.MaxValue | (uint) buffer[offset + 1] << 8 & 65280U | (uint) buffer[offset + 2] << 16 /*0x10*/ & 16711680U | (uint) buffer[offset + 3] << 24 & 4278190080U;

    private static void WriteUInt32(uint value, byte[] buffer, int offset)
    {
      buffer[offset++] = (byte) value;
      buffer[offset++] = (byte) (value >> 8);
      buffer[offset++] = (byte) (value >> 16 /*0x10*/);
      buffer[offset] = (byte) (value >> 24);
    }

    /// <summary>
    /// C# masks a uint shift count to its low 5 bits, so shifting by -count shifts right by 32
    /// minus count; for example, 25 for a count of 7.
    /// </summary>
    private static uint RotateLeft(uint value, int count) => value << count | value >> -count;

    private static void IncrementCounter(uint[] state)
    {
      // Carries into word 9 when word 8 wraps to 0, so the two words act as one 64-bit counter.
      if (++state[8] == 0U)
        ++state[9];
    }
  }
}

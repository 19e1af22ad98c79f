/*
 * Expands a seed into a requested number of bytes by hashing the seed followed by a 4-byte
 * big-endian counter, using counter 0, 1, 2 and so on until the output is full. The hash defaults
 * to SHA1 and can be changed by name before Transform is called. Each call creates its own hash
 * instance.
 */
using System;
using System.Security.Cryptography;

#nullable disable
namespace PdfSigning2
{
  internal class HashDeriveBytes : BlockTransform
  {
    private string hashName;

    public HashDeriveBytes() => this.hashName = "SHA1";

    public string GetHashAlgorithmName() => this.hashName;

    public void SetHashAlgorithmName(string value)
    {
      if (value == null)
        throw new ArgumentNullException("value");
      this.hashName = value;
    }

    public string HashAlgorithmName
    {
      get => this.GetHashAlgorithmName();
      set => this.SetHashAlgorithmName(value);
    }

    public override byte[] Transform(byte[] seed, int length)
    {
      if (seed == null)
        throw new ArgumentNullException("rgbSeed");
      if (length < 0)
        throw new ArgumentOutOfRangeException("Argument cannot be neagtive (cbReturn).");
      // With length 0 the loop never runs, and an empty array is returned.
      byte[] output = new byte[length];
      HashAlgorithm _hashAlgorithm = CryptoHelpers.CreateHashAlgorithm(this.hashName);
      byte[] counterBytes = new byte[4];
      int hashLength = CryptoHelpers.GetHashSize(_hashAlgorithm) / 8;
      int counter = 0;
      // For example, a 20-byte hash and a length of 50 run counters 0, 1 and 2, copying 20, 20 and
      // then the last 10 bytes.
      for (int index = 0; index < length; index += hashLength)
      {
        counterBytes[0] = (byte) (counter >> 24);
        counterBytes[1] = (byte) (counter >> 16 /*0x10*/);
        counterBytes[2] = (byte) (counter >> 8);
        counterBytes[3] = (byte) counter;
        // scratch only receives the copy that TransformBlock writes; the result comes from the
        // hash state.
        byte[] scratch = new byte[seed.Length];
        _hashAlgorithm.TransformBlock(seed, 0, seed.Length, scratch, 0);
        _hashAlgorithm.TransformFinalBlock(counterBytes, 0, 4);
        byte[] sourceArray = CryptoHelpers.GetHashValue(_hashAlgorithm);
        if (hashLength <= length - index)
          Array.Copy((Array) sourceArray, 0, (Array) output, index, hashLength);
        else
          Array.Copy((Array) sourceArray, 0, (Array) output, index, length - index);
        // Resets the hash so that each counter block starts from an empty state.
        _hashAlgorithm.Initialize();
        ++counter;
      }
      return output;
    }
  }
}

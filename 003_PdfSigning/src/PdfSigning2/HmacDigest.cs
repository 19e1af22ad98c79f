/*
 * Computes an HMAC. WriteChunk selects the keyed hash by name and sets its key, ReadChunk feeds
 * data and stores the MAC on the final chunk, and ToByteArray returns it. WriteChunk must run
 * before ReadChunk or Reset.
 */
using System;
using System.Security.Cryptography;

#nullable disable
namespace PdfSigning2
{
  internal class HmacDigest : IStreamBuffer
  {
    private KeyedHashAlgorithm keyedHash;
    private byte[] macValue = new byte[0];

    public void WriteChunk(string name, byte[] key)
    {
      // Cleared first, so that an unknown name leaves no earlier algorithm in place and is caught
      // by the null check below.
      this.keyedHash = (KeyedHashAlgorithm) null;
      switch (name.ToLower())
      {
        case "hmacmd5":
          this.keyedHash = (KeyedHashAlgorithm) new HMACMD5();
          break;
        case "hmacsha1":
          this.keyedHash = (KeyedHashAlgorithm) new HMACSHA1();
          break;
        case "hmacsha256":
          this.keyedHash = (KeyedHashAlgorithm) new HMACSHA256();
          break;
        case "hmacsha384":
          this.keyedHash = (KeyedHashAlgorithm) new HMACSHA384();
          break;
        case "hmacsha512":
          this.keyedHash = (KeyedHashAlgorithm) new HMACSHA512();
          break;
      }
      if (this.keyedHash == null)
        throw new CryptographicException("Could not create keyed hash algorithm: \"" + name + "\" not supported.");
      this.keyedHash.Key = key;
      this.keyedHash.Initialize();
    }

    public void ReadChunk(byte[] data, int offset, int count, bool final)
    {
      if (final)
      {
        this.keyedHash.TransformFinalBlock(data, offset, count);
        // Before a final chunk, ToByteArray returns the empty array from construction.
        this.macValue = this.keyedHash.Hash;
      }
      else
        this.keyedHash.TransformBlock(data, offset, count, (byte[]) null, 0);
    }

    public void Reset() => this.keyedHash.Initialize();

    public byte[] ToByteArray() => this.macValue;

    /// <summary>
    /// Uses an exact, case-sensitive comparison, unlike the lowercased match in WriteChunk.
    /// </summary>
    public static bool IsSupportedHmac(string name) => name == "hmacsha1" || name == "hmacsha256" || name == "hmacsha384" || name == "hmacsha512" || name == "hmacmd5";
  }
}

/*
 * Computes a digest over data that is fed in one or more pieces. SetBufferName picks the hash by
 * name, and AppendBuffer feeds data; its final call stores the digest, which GetBufferData then
 * returns. SetBufferName must come first, because the other methods use the hash it creates.
 */
using System.Security.Cryptography;

#nullable disable
namespace PdfSigning2
{
  internal class HashDigest : IPdfBuffer
  {
    protected HashAlgorithm hashAlgorithm;
    protected byte[] digestValue = new byte[0];

    public virtual void SetBufferName(string name)
    {
      // Matching uses the lowercased name, so "SHA-256" and "sha256" select the same hash; any
      // other name throws CryptographicException.
      string lower = name.ToLower();
      if (lower.Equals("sha1") || lower.Equals("sha-1"))
        this.hashAlgorithm = (HashAlgorithm) SHA1.Create();
      else if (lower.Equals("sha256") || lower.Equals("sha-256"))
        this.hashAlgorithm = (HashAlgorithm) SHA256.Create();
      else if (lower.Equals("sha384") || lower.Equals("sha-384"))
        this.hashAlgorithm = (HashAlgorithm) SHA384.Create();
      else if (lower.Equals("sha512") || lower.Equals("sha-512"))
        this.hashAlgorithm = (HashAlgorithm) SHA512.Create();
      else
        this.hashAlgorithm = lower.Equals("md5") ? (HashAlgorithm) MD5.Create() : throw new CryptographicException("Could not create hash algorithm: \"" + name + "\" not supported.");
      this.hashAlgorithm.Initialize();
    }

    public void AppendBuffer(byte[] data, int offset, int count, bool final)
    {
      if (final)
      {
        this.hashAlgorithm.TransformFinalBlock(data, offset, count);
        // Until a final append, GetBufferData returns the empty array set at construction.
        this.digestValue = this.hashAlgorithm.Hash;
      }
      else
        this.hashAlgorithm.TransformBlock(data, offset, count, (byte[]) null, 0);
    }

    /// <summary>
    /// Resets the hash state for new data but leaves the last stored digest in place.
    /// </summary>
    public void ClearBuffer() => this.hashAlgorithm.Initialize();

    public byte[] GetBufferData() => this.digestValue;

    public IPdfBuffer Clone() => throw new EngineException("The clone method is not supported in .NET platform implementation");

    public static bool IsSupportedAlgorithm(string name)
    {
      // The name is compared as given, without lowercasing, so only lowercase names are reported
      // as supported, even though SetBufferName accepts any case.
      switch (name)
      {
        case "sha1":
        case "sha-1":
        case "sha256":
        case "sha-256":
        case "sha384":
        case "sha-384":
        case "sha512":
        case "sha-512":
        case "md5":
          return true;
        default:
          return false;
      }
    }
  }
}

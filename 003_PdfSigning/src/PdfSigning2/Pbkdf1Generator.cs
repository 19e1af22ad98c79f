/*
 * Derives key and IV bytes from a password and salt with a repeated-hash scheme. The hash name,
 * password and salt are set first. GenerateInto then asks DeriveBytes for the key length plus the
 * IV length in one run and splits the result, key first. A hash name containing "hmac" sends the
 * work to PBKDF2 instead.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;

#nullable disable
namespace PdfSigning2
{
  internal class Pbkdf1Generator
  {
    private string hashName = "MD5";
    private string password = "";
    private byte[] salt = new byte[0];
    private static byte[] Empty = new byte[0];

    public string GetAlgorithm() => this.hashName;

    public void SetAlgorithm(string value) => this.hashName = value;

    public string GetPassword() => this.password;

    public void SetPassword(string value) => this.password = value;

    public byte[] GetSalt() => this.salt;

    public void SetSalt(byte[] value) => this.salt = value;

    public void Generate(byte[] key, byte[] iv) => this.GenerateInto(1, key, iv, false);

    public void GenerateWithIterations(int iterations, byte[] key, byte[] iv) => this.GenerateInto(iterations, key, iv, false);

    /// <summary>
    /// A null key or IV takes no bytes. For example, a 16-byte key and an 8-byte IV request 24
    /// bytes: bytes 0 to 15 fill the key and bytes 16 to 23 fill the IV.
    /// </summary>
    public void GenerateInto(int iterations, byte[] key, byte[] iv, bool digestAfterPassword)
    {
      int length = 0;
      if (key != null)
        length += key.Length;
      if (iv != null)
        length += iv.Length;
      byte[] numArray = Pbkdf1Generator.DeriveBytes(iterations, this.hashName, this.password, this.salt, length, digestAfterPassword);
      int sourceIndex = 0;
      if (key != null)
      {
        Array.Copy((Array) numArray, sourceIndex, (Array) key, 0, key.Length);
        sourceIndex += key.Length;
      }
      if (iv == null)
        return;
      Array.Copy((Array) numArray, sourceIndex, (Array) iv, 0, iv.Length);
    }

    public static byte[] DeriveKeyBytes(int iterations, string hashName, string password, byte[] salt, int length) => Pbkdf1Generator.DeriveBytes(iterations, hashName, password, salt, length, false);

    public static byte[] DeriveBytes(int iterations, string hashName, string password, byte[] salt, int length, bool digestAfterPassword)
    {
      // Checked case-insensitively, so "HMACSHA256" goes to PBKDF2 and skips the FIPS check below.
      if (hashName.ToLower(CultureInfo.InvariantCulture).IndexOf("hmac", StringComparison.Ordinal) >= 0)
        return CryptoProvider.DeriveKeyPbkdf2(hashName, StringHelper.ToBytes(password), salt, iterations, length);
      if (CryptoProvider.IsFipsMode())
        throw new CryptographicException("PBKDF1 is not supported in FIPS approved mode.");
      CryptoProvider provider = new CryptoProvider();
      provider.InitializeHash(hashName);
      byte[] passwordBytes = Pbkdf1Generator.Empty;
      if (password != null && password.Length > 0)
        passwordBytes = StringHelper.ToBytes(password);
      if (salt == null)
        salt = Pbkdf1Generator.Empty;
      byte[] array = new byte[length];
      byte[] digest = Pbkdf1Generator.Empty;
      int digestIndex = 0;
      int outputIndex = 0;
      // Each round hashes the previous round's digest (empty at first) with the password and salt,
      // then rehashes that digest iterations minus 1 more times; digestAfterPassword moves the
      // previous digest after the password. Rounds continue until length bytes are filled; for
      // example, MD5 with a length of 40 takes 16, 16 and then 8 bytes.
      while (outputIndex < length)
      {
        provider.FinalizeProvider();
        if (!digestAfterPassword)
          provider.AppendHashData(digest, false);
        provider.AppendHashData(passwordBytes, false);
        if (digestAfterPassword)
          provider.AppendHashData(digest, false);
        provider.AppendHashData(salt, true);
        digest = provider.FinishHash();
        // An iterations value of 0 or 1 gives a single hash per round.
        for (int index = 1; index < iterations; ++index)
          digest = provider.ComputeHashFinal(digest);
        while (outputIndex < length && digestIndex < digest.Length)
          array[outputIndex++] = digest[digestIndex++];
        digestIndex = 0;
      }
      return array;
    }
  }
}

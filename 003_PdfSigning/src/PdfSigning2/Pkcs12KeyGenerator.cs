/*
 * Derives key, IV or MAC bytes from a password and salt, using a 64-byte diversifier filled with
 * 1, 2 or 3 to keep the three outputs apart. DeriveMaterial pads the salt and password into whole
 * 64-byte blocks, then repeatedly hashes the diversifier with them. It folds each digest back into
 * those blocks and joins the digests until there are enough bytes. The hash name, password and
 * salt are set before deriving.
 */
using System;
using System.Security.Cryptography;

#nullable disable
namespace PdfSigning2
{
  internal class Pkcs12KeyGenerator
  {
    private const int BlockLength = 64 /*0x40*/;
    private string hashName = "MD5";
    private string password = "";
    private byte[] salt = new byte[0];

    public string GetHashName() => this.hashName;

    public void SetHashName(string value) => this.hashName = value;

    public string GetPassword() => this.password;

    public void SetPassword(string value) => this.password = value;

    public byte[] GetSalt() => this.salt;

    public void SetSalt(byte[] value) => this.salt = value;

    public byte[] DeriveKeyMaterial(int iterations, int length)
    {
      byte[] diversifier = new byte[64 /*0x40*/];
      for (int index = 0; index < 64 /*0x40*/; ++index)
        diversifier[index] = (byte) 1;
      return this.DeriveMaterial(iterations, diversifier, length);
    }

    public byte[] DeriveIVMaterial(int iterations, int length)
    {
      byte[] diversifier = new byte[64 /*0x40*/];
      for (int index = 0; index < 64 /*0x40*/; ++index)
        diversifier[index] = (byte) 2;
      return this.DeriveMaterial(iterations, diversifier, length);
    }

    public byte[] DeriveMacMaterial(int iterations, int length)
    {
      byte[] diversifier = new byte[64 /*0x40*/];
      for (int index = 0; index < 64 /*0x40*/; ++index)
        diversifier[index] = (byte) 3;
      return this.DeriveMaterial(iterations, diversifier, length);
    }

    private byte[] DeriveMaterial(int iterations, byte[] diversifier, int length)
    {
      if (PdfConstants.FipsMode)
        throw new EngineException(PdfConstants.FipsNotSupportedError, "PKCS12KDF is not supported in FIPS mode.");
      // Used below to count how many digests the requested length needs.
      int hashSize = CryptoProvider.GetHashSizeByName(this.hashName);
      byte[] saltBlock = (byte[]) null;
      if (this.salt == null || this.salt.Length == 0)
      {
        saltBlock = PdfConstants.EmptyBytes;
      }
      else
      {
        // The salt is repeated to fill a multiple of 64 bytes; for example, an 8-byte salt is
        // repeated 8 times into 64 bytes, and a 70-byte salt fills 128. A null or empty salt adds
        // no block.
        saltBlock = new byte[64 /*0x40*/ * (int) Math.Ceiling((double) this.salt.Length / 64.0)];
        for (int index = 0; index < saltBlock.Length; ++index)
          saltBlock[index] = this.salt[index % this.salt.Length];
      }
      byte[] passwordBlock = (byte[]) null;
      byte[] passwordBytes = this.GetPasswordBytes();
      if (passwordBytes == null || passwordBytes.Length == 0)
      {
        passwordBlock = PdfConstants.EmptyBytes;
      }
      else
      {
        // Padded the same way as the salt; an empty password adds no block.
        passwordBlock = new byte[64 /*0x40*/ * (int) Math.Ceiling((double) passwordBytes.Length / 64.0)];
        for (int index = 0; index < passwordBlock.Length; ++index)
          passwordBlock[index] = passwordBytes[index % passwordBytes.Length];
      }
      ByteBuffer2 buffer = new ByteBuffer2();
      buffer.Append(saltBlock);
      buffer.Append(passwordBlock);
      byte[] input = buffer.ToArray();
      // For example, 24 bytes from a 20-byte hash need 2 digests, and the extra 16 bytes are cut
      // off at the end.
      int blockCount = (int) Math.Ceiling((double) length / (double) hashSize);
      byte[] output = PdfConstants.EmptyBytes;
      CryptoProvider provider = new CryptoProvider();
      provider.InitializeHash(this.hashName);
      for (int index1 = 0; index1 < blockCount; ++index1)
      {
        provider.FinalizeProvider();
        provider.AppendHashData(diversifier, false);
        provider.AppendHashData(input, true);
        byte[] digest = provider.FinishHash();
        for (int index2 = 1; index2 < iterations; ++index2)
          digest = provider.ComputeHashFinal(digest);
        // The digest is repeated to 64 bytes, so a 20-byte digest fills bytes 0 to 19, 20 to 39
        // and 40 to 59, then its first 4 bytes.
        byte[] expanded = new byte[64 /*0x40*/];
        for (int index3 = 0; index3 < expanded.Length; ++index3)
          expanded[index3] = digest[index3 % digest.Length];
        // For each 64-byte block of input, expanded plus 1 is added as a big-endian number; the
        // starting carry of 1 supplies the plus 1, and any carry out of the top byte is dropped.
        // input is changed in place, so the next round hashes the updated blocks.
        for (int index4 = 0; index4 < input.Length / 64 /*0x40*/; ++index4)
        {
          int carry = 1;
          for (int index5 = 63 /*0x3F*/; index5 >= 0; --index5)
          {
            carry += ((int) input[index4 * 64 /*0x40*/ + index5] & (int) byte.MaxValue) + ((int) expanded[index5] & (int) byte.MaxValue);
            input[index4 * 64 /*0x40*/ + index5] = (byte) carry;
            carry >>= 8;
          }
        }
        byte[] previous = StringHelper.CopyBytes(output);
        output = new byte[previous.Length + digest.Length];
        Array.Copy((Array) previous, 0, (Array) output, 0, previous.Length);
        Array.Copy((Array) digest, 0, (Array) output, previous.Length, digest.Length);
      }
      ByteBuffer2 result = new ByteBuffer2();
      result.Append(output);
      // output holds a whole number of digests and is at least length long, so only its first
      // length bytes are kept.
      return result.GetRange(0, length);
    }

    private byte[] GetPasswordBytes()
    {
      if (this.password.Length == 0)
        return PdfConstants.EmptyBytes;
      // The password is encoded as big-endian UTF-16, and one extra character's worth of space is
      // left zero, giving two trailing zero bytes; for example, "ab" becomes 0, 97, 0, 98, 0, 0.
      byte[] bytes = new byte[(this.password.Length + 1) * 2];
      System.Text.Encoding.BigEndianUnicode.GetBytes(this.password, 0, this.password.Length, bytes, 0);
      return bytes;
    }
  }
}

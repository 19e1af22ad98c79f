/*
 * Sets up encryption or decryption with the platform's AES, Triple DES, DES or RC2
 * implementations. InitializeCipher builds the algorithm from its name, applies optional BlockSize
 * and FeedbackSize values from a comma-separated name=value string, then sets key, IV, mode and
 * padding. Last, it creates the decryptor or encryptor that the base class uses.
 * TransformTrimZeroPadding adds zero-byte trimming to the last decrypted block, and IsSupported
 * tells callers which names and modes this class accepts.
 */
using System;
using System.IO;
using System.Security.Cryptography;

#nullable disable
namespace PdfSigning2
{
  internal class NativeSymmetricTransform : SymmetricTransformBase
  {
    protected static readonly Type AesProviderType = Type.GetType("System.Security.Cryptography.AesCryptoServiceProvider, System.Core, Version=3.5.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");

    public override void InitializeCipher(
      string algorithmName,
      byte[] key,
      byte[] iv,
      bool decrypt,
      CipherMode mode,
      PaddingMode padding,
      string options)
    {
      string lower = algorithmName.ToLower();
      if (lower.Equals("aes"))
        this.algorithm = Aes.Create();
      else if (lower.Equals("3des") || lower.Equals("tripledes"))
        this.algorithm = TripleDES.Create();
      else if (lower.Equals("des"))
        this.algorithm = DES.Create();
      else if (lower.Equals("rc2"))
        this.algorithm = RC2.Create();
      else
        throw new CryptographicException("Could not create symmetric algorithm: \"" + algorithmName + "\" not supported.");
      // Options look like "BlockSize=128,FeedbackSize=8". Entries that do not split into exactly
      // two parts around '=' are skipped, and unknown names are ignored.
      if (options.Length > 0)
      {
        foreach (string input in StringHelper.Split(options, ","))
        {
          string[] pair = StringHelper.Split(input, "=");
          if (pair.Length == 2)
          {
            TextBuilder name = new TextBuilder();
            TextBuilder value = new TextBuilder();
            name.Append(pair[0]);
            value.Append(pair[1]);
            if (name.Matches("BlockSize"))
              this.algorithm.BlockSize = value.ToInt32();
            else if (name.Matches("FeedbackSize"))
              this.algorithm.FeedbackSize = value.ToInt32();
          }
        }
      }
      // Options are applied before the IV, because the IV setter checks the IV length against the
      // block size in effect.
      this.algorithm.Key = key;
      // An empty IV keeps the IV that the algorithm created itself.
      if (iv.Length != 0)
        this.algorithm.IV = iv;
      // CipherMode and PaddingMode members start at 1, so 0 means keep the algorithm's default.
      if ((int) mode > 0)
        this.algorithm.Mode = mode;
      if ((int) padding > 0)
        this.algorithm.Padding = padding;
      // TransformTrimZeroPadding reads decrypting to decide whether to trim.
      this.decrypting = decrypt;
      if (decrypt)
        this.transform = this.algorithm.CreateDecryptor();
      else
        this.transform = this.algorithm.CreateEncryptor();
    }

    /// <summary>
    /// With zero padding, trailing zero bytes are stripped from the final decrypted output, which also
    /// removes any genuine trailing zeros in the data. At least one byte is always kept, so output
    /// of all zeros becomes a single zero byte.
    /// </summary>
    public override byte[] TransformTrimZeroPadding(byte[] data, int offset, int count, bool final)
    {
      if (final && this.decrypting && this.algorithm.Padding == PaddingMode.Zeros)
      {
        byte[] transformed = base.TransformTrimZeroPadding(data, offset, count, final);
        // For example, decrypted bytes 5, 0, 0 give length 2; the loop stops at 0, and one byte,
        // 5, is returned. A one-byte result is returned as it is.
        int length = transformed.Length - 1;
        if (length > 0)
        {
          while (length > 0 && transformed[length] == (byte) 0)
            --length;
          byte[] destinationArray = new byte[length + 1];
          Array.Copy((Array) transformed, 0, (Array) destinationArray, 0, length + 1);
          return destinationArray;
        }
        return transformed;
      }
      return base.TransformTrimZeroPadding(data, offset, count, final);
    }

    public static bool IsSupported(string name, CipherMode mode)
    {
      // Returns false for CFB, OFB, CTS and the values 6 and 7, whatever the name. Names are
      // compared exactly, so only lowercase forms match.
      if (mode == CipherMode.CFB || mode == CipherMode.OFB || mode == CipherMode.CTS || mode == (CipherMode) 6 || mode == (CipherMode) 7)
        return false;
      return name == "aes" || name == "3des" || name == "tripledes" || name == "des" || name == "rc2";
    }
  }
}

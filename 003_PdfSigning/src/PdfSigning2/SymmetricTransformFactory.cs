/*
 * Sets up encryption or decryption with engine classes chosen by name, covering AES, DES variants,
 * RC2, CAST5, Blowfish, Twofish, IDEA, RC4, the TEA family, Rijndael, AES GCM, CCM and OCB,
 * ChaCha20 and Salsa20. InitializeCipher creates the engine and reads comma-separated name=value
 * options. It then sets key, IV, feedback size, mode and padding, and creates the decryptor or
 * encryptor for the base class. The AESXTSInitialTweak and AESXTSDataUnitLength options are held
 * until the transform exists, and they reach it only if it implements IAeadTransform.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;

#nullable disable
namespace PdfSigning2
{
  internal class SymmetricTransformFactory : SymmetricTransformBase
  {
    public override void InitializeCipher(
      string algorithmName,
      byte[] key,
      byte[] iv,
      bool decrypt,
      CipherMode mode,
      PaddingMode padding,
      string options)
    {
      // Lowercased with the invariant culture, so names match the same way under any current
      // culture.
      string lower = algorithmName.ToLower(CultureInfo.InvariantCulture);
      if (lower.Equals("aes"))
        this.algorithm = (ExtendedSymmetricAlgorithm) new AesEngine();
      else if (lower.Equals("3des") || lower.Equals("tripledes"))
        this.algorithm = (ExtendedSymmetricAlgorithm) new TripleDesCore();
      else if (lower.Equals("des"))
        this.algorithm = (ExtendedSymmetricAlgorithm) new DesEngine();
      else if (lower.Equals("rc2"))
        this.algorithm = (ExtendedSymmetricAlgorithm) new Rc2Engine();
      else if (lower.Equals("cast5") || lower.Equals("cast128"))
        this.algorithm = (ExtendedSymmetricAlgorithm) new Cast5Engine();
      else if (lower.Equals("blowfish"))
        this.algorithm = (ExtendedSymmetricAlgorithm) new BlowfishEngine();
      else if (lower.Equals("twofish"))
        this.algorithm = (ExtendedSymmetricAlgorithm) new TwofishEngine();
      else if (lower.Equals("idea"))
        this.algorithm = (ExtendedSymmetricAlgorithm) new IdeaTransform();
      else if (lower.Equals("rc4") || lower.Equals("arcfour"))
        this.algorithm = (ExtendedSymmetricAlgorithm) new Rc4Helper();
      else if (lower.Equals("tea"))
        this.algorithm = (ExtendedSymmetricAlgorithm) new XteaCore();
      else if (lower.Equals("xtea") || lower.Equals("blocktea"))
        this.algorithm = (ExtendedSymmetricAlgorithm) new TeaCore();
      else if (lower.Equals("xxtea") || lower.Equals("correctedblocktea"))
        this.algorithm = (ExtendedSymmetricAlgorithm) new XteaCore2();
      else if (lower.Equals("rijndael"))
        this.algorithm = (ExtendedSymmetricAlgorithm) new RijndaelEngine();
      else if (lower.Equals("aes-gcm"))
        this.algorithm = (ExtendedSymmetricAlgorithm) new AesGcmEngine();
      else if (lower.Equals("aes-ccm"))
        this.algorithm = (ExtendedSymmetricAlgorithm) new AesCcmEngine();
      else if (lower.Equals("aes-ocb"))
        this.algorithm = (ExtendedSymmetricAlgorithm) new AesOcbEngine();
      else if (lower.Equals("chacha20"))
        this.algorithm = (ExtendedSymmetricAlgorithm) new WideBlockCipher2();
      else if (lower.Equals("chacha20-poly1305"))
        this.algorithm = (ExtendedSymmetricAlgorithm) new AeadCipher();
      else
        this.algorithm = lower.Equals("salsa20") ? (ExtendedSymmetricAlgorithm) new RoundedCipher() : throw new CryptographicException("Could not create symmetric algorithm: \"" + algorithmName + "\" not supported.");
      // These locals hold option values that are not applied to the engine right away. The two
      // AESXTS values go to the transform later, and FeedbackSize is applied after the key and IV.
      int feedbackSize = 0;
      long initialTweak = 0;
      int dataUnitLength = 0;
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
            // Option names that do not fit the chosen engine are ignored; for example, SalsaRounds
            // with "aes" has no effect.
            if (name.Matches("AESXTSInitialTweak"))
              initialTweak = value.ToInt64();
            else if (name.Matches("AESXTSDataUnitLength"))
              dataUnitLength = value.ToInt32();
            else if (name.Matches("ChaChaInitialCounter"))
            {
              if (this.algorithm is WideBlockCipher2)
                ((WideBlockCipher2) this.algorithm).SetInitialCounter(value.ToInt64());
              else if (this.algorithm is AeadCipher)
                ((AeadCipher) this.algorithm).SetInitialCounter(value.ToInt64());
            }
            else if (name.Matches("Salsa20Algorithm"))
            {
              if (this.algorithm is RoundedCipher)
                ((RoundedCipher) this.algorithm).SetStartBlock(value.ToInt32());
            }
            else if (name.Matches("SalsaRounds"))
            {
              if (this.algorithm is RoundedCipher)
                ((RoundedCipher) this.algorithm).SetRounds(value.ToInt32());
            }
            else if (name.Matches("TeaRounds"))
            {
              if (this.algorithm is XteaCore)
                ((XteaCore) this.algorithm).SetRounds(value.ToInt32());
              else if (this.algorithm is TeaCore)
                ((TeaCore) this.algorithm).SetRounds(value.ToInt32());
            }
            else if (name.Matches("XTEAAlgorithm"))
            {
              if (this.algorithm is TeaCore)
                ((TeaCore) this.algorithm).SetVariant(value.ToInt32());
            }
            else if (name.Matches("BlockSize"))
              this.algorithm.BlockSize = value.ToInt32();
            else if (name.Matches("FeedbackSize"))
              feedbackSize = value.ToInt32();
          }
        }
      }
      ((ExtendedSymmetricAlgorithm) this.algorithm).SetKey(key);
      // An empty IV skips SetIV and leaves the engine's own IV.
      if (iv.Length != 0)
        ((ExtendedSymmetricAlgorithm) this.algorithm).SetIV(iv);
      // A feedback size of 0 or less keeps the engine's default.
      if (feedbackSize > 0)
        this.algorithm.FeedbackSize = feedbackSize;
      // Enum members start at 1, so 0 for mode or padding keeps the engine's default.
      if ((int) mode > 0)
        this.algorithm.Mode = mode;
      if ((int) padding > 0)
        this.algorithm.Padding = padding;
      this.decrypting = decrypt;
      if (this.decrypting)
        this.transform = this.algorithm.CreateDecryptor();
      else
        this.transform = this.algorithm.CreateEncryptor();
      // Only transforms implementing IAeadTransform take the tweak and data-unit length; for other
      // transforms those options have no effect.
      if (!(this.transform is IAeadTransform))
        return;
      // A value of 0 or less leaves the transform's own setting in place.
      if (initialTweak > 0L)
        ((IAeadTransform) this.transform).SetInitialTweak(initialTweak);
      if (dataUnitLength <= 0)
        return;
      ((IAeadTransform) this.transform).SetDataUnitLength(dataUnitLength);
    }
  }
}

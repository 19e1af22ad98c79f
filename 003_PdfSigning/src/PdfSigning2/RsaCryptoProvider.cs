/*
 * Wraps RSACryptoServiceProvider behind IRsaKeyProvider to encrypt, decrypt, sign and verify with
 * one RSA key. That key is either imported from parameters or newly generated.
 */
using System.Security.Cryptography;

#nullable disable
namespace PdfSigning2
{
  public class RsaCryptoProvider : IRsaKeyProvider
  {
    private RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
    private RSAParameters parameters;
    private int keySize;

    /// <summary>
    /// Parameters are normalized before import, and the normalized copy is what GetRsaParameters
    /// later returns.
    /// </summary>
    public void SetRsaParameters(RSAParameters value)
    {
      CryptoHelpers.NormalizeRsaParameters(ref value);
      this.rsa = new RSACryptoServiceProvider();
      this.rsa.ImportParameters(value);
      this.parameters = value;
      // The modulus byte length is rounded to a multiple of 8 and converted to bits; for example,
      // 256 bytes gives 2048, and 257 bytes gives 2048.
      this.keySize = (this.parameters.Modulus.Length + 4) / 8 * 8 * 8;
    }

    public RSAParameters GetRsaParameters() => this.parameters;

    /// <summary>
    /// Replaces the current key with a newly generated key of size bits and returns its private
    /// parameters. parameters and keySize keep the values the last SetRsaParameters left.
    /// </summary>
    public RSAParameters ExportRsaParameters(int size)
    {
      this.rsa = new RSACryptoServiceProvider(size);
      return this.rsa.ExportParameters(true);
    }

    /// <summary>
    /// Replaces the key with a newly generated one of the size recorded by the last
    /// SetRsaParameters.
    /// </summary>
    public void ClearRsaKey() => this.rsa = new RSACryptoServiceProvider(this.keySize);

    /// <summary>
    /// useOaep chooses OAEP padding instead of PKCS#1 v1.5 padding.
    /// </summary>
    public byte[] EncryptRsaData(byte[] data, bool useOaep, byte[] label, string hashAlgorithm, string mgfAlgorithm) => this.rsa.Encrypt(data, useOaep);

    public byte[] DecryptRsaData(byte[] data, bool useOaep, byte[] label, string hashAlgorithm, string mgfAlgorithm) => this.rsa.Decrypt(data, useOaep);

    public byte[] SignRsaData(byte[] hash, string hashAlgorithm, bool usePss, string mgfAlgorithm, int saltLength, bool option) => this.rsa.SignHash(hash, hashAlgorithm);

    public bool VerifyRsaData(
      byte[] signature,
      byte[] hash,
      string hashAlgorithm,
      bool usePss,
      string mgfAlgorithm,
      int saltLength,
      bool option)
    {
      return this.rsa.VerifyHash(hash, hashAlgorithm, signature);
    }
  }
}

/*
 * Wraps an RSACryptoServiceProvider for encrypting, decrypting, signing and verifying. Only the
 * OAEP flag and the hash OID reach the provider; the label, hash, mask-hash and PSS arguments are
 * accepted and ignored.
 */
using System.Security.Cryptography;

namespace PdfSigning;

public class RsaKeyWrapper : IRsaKeyOps
{
	private RSACryptoServiceProvider rsaProvider = new RSACryptoServiceProvider();

	private RSAParameters parameters;

	private int keySize;

	public void SetRsaParameters(RSAParameters value)
	{
		CryptoHelper2.NormalizeRsaParameters(ref value);
		rsaProvider = new RSACryptoServiceProvider();
		rsaProvider.ImportParameters(value);
		parameters = value;
		// Key size in bits from the modulus length rounded to a multiple of 8 bytes: 256 bytes
		// give 2048, and a 129-byte modulus with a leading zero still gives 1024.
		keySize = (parameters.Modulus.Length + 4) / 8 * 8 * 8;
	}

	public RSAParameters GetRsaParameters()
	{
		return parameters;
	}

	public RSAParameters GetRsaParametersFor(int size)
	{
		// Replaces the current provider with a newly generated key of this size; the stored
		// parameters and keySize stay as they were.
		rsaProvider = new RSACryptoServiceProvider(size);
		return rsaProvider.ExportParameters(includePrivateParameters: true);
	}

	public void ResetRsa()
	{
		// The new provider has the stored size but not the imported key.
		rsaProvider = new RSACryptoServiceProvider(keySize);
	}

	public byte[] EncryptRsaData(byte[] data, bool useOaep, byte[] label, string hashAlgorithm, string maskHashAlgorithm)
	{
		return rsaProvider.Encrypt(data, useOaep);
	}

	public byte[] DecryptRsaData(byte[] data, bool useOaep, byte[] label, string hashAlgorithm, string maskHashAlgorithm)
	{
		return rsaProvider.Decrypt(data, useOaep);
	}

	public byte[] SignRsaData(byte[] hash, string hashOid, bool usePss, string pssHashAlgorithm, int saltLength, bool reserved)
	{
		return rsaProvider.SignHash(hash, hashOid);
	}

	public bool VerifyRsa(byte[] signature, byte[] hash, string hashOid, bool usePss, string pssHashAlgorithm, int saltLength, bool reserved)
	{
		return rsaProvider.VerifyHash(hash, hashOid, signature);
	}
}

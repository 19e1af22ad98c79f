/*
 * Computes a digest over data fed in chunks, using SHA-1, SHA-256, SHA-384, SHA-512 or MD5. Update
 * picks and initializes the algorithm, UpdateRange feeds chunks until the final one, which stores
 * the digest, and GetHash returns that stored value. Update must run first, since the algorithm
 * field starts null.
 */
using System.Security.Cryptography;

namespace PdfSigning;

internal class HashAlgorithmWrapper : IDigestSink
{
	protected HashAlgorithm hashAlgorithm = null;

	protected byte[] hashValue = new byte[0];

	public virtual void Update(string name)
	{
		// Lowercasing lets "SHA-256" and "sha256" select the same algorithm; a name matching none
		// of the branches ends at the md5 test and throws.
		string algorithmName = name.ToLower();
		if (algorithmName.Equals("sha1") || algorithmName.Equals("sha-1"))
		{
			hashAlgorithm = SHA1.Create();
		}
		else if (algorithmName.Equals("sha256") || algorithmName.Equals("sha-256"))
		{
			hashAlgorithm = SHA256.Create();
		}
		else if (algorithmName.Equals("sha384") || algorithmName.Equals("sha-384"))
		{
			hashAlgorithm = SHA384.Create();
		}
		else if (algorithmName.Equals("sha512") || algorithmName.Equals("sha-512"))
		{
			hashAlgorithm = SHA512.Create();
		}
		else
		{
			if (!algorithmName.Equals("md5"))
			{
				throw new CryptographicException("Could not create hash algorithm: \"" + name + "\" not supported.");
			}
			hashAlgorithm = MD5.Create();
		}
		hashAlgorithm.Initialize();
	}

	public void UpdateRange(byte[] data, int offset, int count, bool final)
	{
		if (final)
		{
			hashAlgorithm.TransformFinalBlock(data, offset, count);
			// Until a final block has been processed GetHash returns the initial empty array;
			// Finish resets the algorithm but keeps this value.
			hashValue = hashAlgorithm.Hash;
		}
		else
		{
			hashAlgorithm.TransformBlock(data, offset, count, null, 0);
		}
	}

	public void Finish()
	{
		hashAlgorithm.Initialize();
	}

	public byte[] GetHash()
	{
		return hashValue;
	}

	public IDigestSink Clone()
	{
		throw new PdfException("The clone method is not supported in .NET platform implementation");
	}

	public static bool IsSupportedHashName(string name)
	{
		// Exact, case-sensitive match: "SHA256" returns false here although Update accepts it.
		if (name == "sha1" || name == "sha-1" || name == "sha256" || name == "sha-256" || name == "sha384" || name == "sha-384" || name == "sha512" || name == "sha-512" || name == "md5")
		{
			return true;
		}
		return false;
	}
}

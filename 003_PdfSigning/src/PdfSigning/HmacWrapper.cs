/*
 * Computes an HMAC over SHA-1, SHA-256, SHA-384, SHA-512 or MD5 for data written in chunks.
 * WriteNamed selects the algorithm and sets the key, WriteRange feeds chunks until the final one
 * stores the MAC, ReadAll returns it, and FlushAll resets the algorithm for another message.
 */
using System.Security.Cryptography;

namespace PdfSigning;

internal class HmacWrapper : IStreamWriter
{
	private KeyedHashAlgorithm keyedHashAlgorithm;

	private byte[] hashValue = new byte[0];

	public void WriteNamed(string name, byte[] key)
	{
		// Clearing first makes an unknown name throw even when an earlier call left an algorithm
		// in place.
		keyedHashAlgorithm = null;
		string algorithmName = name.ToLower();
		if (algorithmName.Equals("hmacsha1"))
		{
			keyedHashAlgorithm = new HMACSHA1();
		}
		else if (algorithmName.Equals("hmacsha256"))
		{
			keyedHashAlgorithm = new HMACSHA256();
		}
		else if (algorithmName.Equals("hmacsha384"))
		{
			keyedHashAlgorithm = new HMACSHA384();
		}
		else if (algorithmName.Equals("hmacsha512"))
		{
			keyedHashAlgorithm = new HMACSHA512();
		}
		else if (algorithmName.Equals("hmacmd5"))
		{
			keyedHashAlgorithm = new HMACMD5();
		}
		if (keyedHashAlgorithm == null)
		{
			throw new CryptographicException("Could not create keyed hash algorithm: \"" + name + "\" not supported.");
		}
		keyedHashAlgorithm.Key = key;
		keyedHashAlgorithm.Initialize();
	}

	public void WriteRange(byte[] data, int offset, int count, bool final)
	{
		if (final)
		{
			keyedHashAlgorithm.TransformFinalBlock(data, offset, count);
			// ReadAll keeps returning this value, or the initial empty array, until the next final
			// block.
			hashValue = keyedHashAlgorithm.Hash;
		}
		else
		{
			keyedHashAlgorithm.TransformBlock(data, offset, count, null, 0);
		}
	}

	public void FlushAll()
	{
		keyedHashAlgorithm.Initialize();
	}

	public byte[] ReadAll()
	{
		return hashValue;
	}

	/// <summary>
	/// Case-sensitive, unlike WriteNamed, which lowercases the name first.
	/// </summary>
	public static bool IsSupportedHmacName(string name)
	{
		if (name == "hmacsha1" || name == "hmacsha256" || name == "hmacsha384" || name == "hmacsha512" || name == "hmacmd5")
		{
			return true;
		}
		return false;
	}
}

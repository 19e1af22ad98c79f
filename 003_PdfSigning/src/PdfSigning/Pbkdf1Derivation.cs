/*
 * Expands a seed into any number of bytes by hashing the seed followed by a 4-byte big-endian
 * counter, 0, 1, 2 and so on, and concatenating the digests. The hash defaults to SHA1 and is
 * chosen by name; a null name is rejected.
 */
using System;
using System.Security.Cryptography;

namespace PdfSigning;

internal class Pbkdf1Derivation : ByteTransform
{
	private string hashName;

	public string GetHashAlgorithmName()
	{
		return hashName;
	}

	public void SetHashAlgorithmName(string value)
	{
		if (value == null)
		{
			throw new ArgumentNullException("value");
		}
		hashName = value;
	}

	public string HashAlgorithmName
	{
		get
		{
			return GetHashAlgorithmName();
		}
		set
		{
			SetHashAlgorithmName(value);
		}
	}

	public Pbkdf1Derivation()
	{
		hashName = "SHA1";
	}

	public override byte[] Transform(byte[] seed, int length)
	{
		if (seed == null)
		{
			throw new ArgumentNullException("rgbSeed");
		}
		if (length < 0)
		{
			throw new Exception("Argument cannot be neagtive (cbReturn).");
		}
		byte[] result = new byte[length];
		HashAlgorithm hash = CryptoHelper2.CreateHashAlgorithm(hashName);
		byte[] counterBytes = new byte[4];
		int hashLength = CryptoHelper2.GetHashSize(hash) / 8;
		int counter = 0;
		int offset = 0;
		while (offset < length)
		{
			counterBytes[0] = (byte)(counter >> 24);
			counterBytes[1] = (byte)(counter >> 16);
			counterBytes[2] = (byte)(counter >> 8);
			counterBytes[3] = (byte)counter;
			byte[] scratch = new byte[seed.Length];
			hash.TransformBlock(seed, 0, seed.Length, scratch, 0);
			hash.TransformFinalBlock(counterBytes, 0, 4);
			byte[] digest = CryptoHelper2.GetHashValue(hash);
			// Only the last block is cut short: with a 20-byte digest and length 50, counters 0 to
			// 2 give 20, 20 and 10 bytes.
			if (hashLength <= length - offset)
			{
				Array.Copy(digest, 0, result, offset, hashLength);
			}
			else
			{
				Array.Copy(digest, 0, result, offset, length - offset);
			}
			// Resets the hash so the next counter's digest starts fresh.
			hash.Initialize();
			counter++;
			offset += hashLength;
		}
		return result;
	}
}

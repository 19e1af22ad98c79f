/*
 * Derives key, IV or MAC bytes from a password and salt in the PKCS #12 style, where a 64-byte
 * diversifier filled with 1, 2 or 3 keeps the three outputs distinct. Hash name (MD5 default),
 * password and salt are instance state; each Derive* method fills its diversifier and calls
 * Derive, which refuses to run when the FIPS-compliant flag is set.
 */
using System;

namespace PdfSigning;

internal class Pkcs12KeyDerivation
{
	private const int BlockLength = 64;

	private string hashName = "MD5";

	private string password = "";

	private byte[] salt = new byte[0];

	public string GetHashName()
	{
		return hashName;
	}

	public void SetHashName(string value)
	{
		hashName = value;
	}

	public string GetPassword()
	{
		return password;
	}

	public void SetPassword(string value)
	{
		password = value;
	}

	public byte[] GetSalt()
	{
		return salt;
	}

	public void SetSalt(byte[] value)
	{
		salt = value;
	}

	public byte[] DeriveKey(int iterations, int length)
	{
		byte[] diversifier = new byte[64];
		for (int i = 0; i < 64; i++)
		{
			diversifier[i] = 1;
		}
		return Derive(iterations, diversifier, length);
	}

	public byte[] DeriveIV(int iterations, int length)
	{
		byte[] diversifier = new byte[64];
		for (int i = 0; i < 64; i++)
		{
			diversifier[i] = 2;
		}
		return Derive(iterations, diversifier, length);
	}

	public byte[] DeriveMac(int iterations, int length)
	{
		byte[] diversifier = new byte[64];
		for (int i = 0; i < 64; i++)
		{
			diversifier[i] = 3;
		}
		return Derive(iterations, diversifier, length);
	}

	private byte[] Derive(int iterations, byte[] diversifier, int length)
	{
		if (SecurityProviderBase.UseFipsCompliantApi)
		{
			throw new PdfException(9999, "PKCS12KDF is not supported in FIPS mode.");
		}
		int hashSize = CryptoEngine.GetHashSizeByName(hashName);
		byte[] saltBlock = null;
		// Salt and password are each repeated to a multiple of 64 bytes: a 20-byte salt fills 64
		// bytes as the salt three times plus its first 4 bytes. An empty salt or password
		// contributes nothing.
		if (salt == null || salt.Length == 0)
		{
			saltBlock = SecurityProviderBase.EmptyBytes;
		}
		else
		{
			saltBlock = new byte[64 * (int)Math.Ceiling((double)salt.Length / 64.0)];
			for (int i = 0; i < saltBlock.Length; i++)
			{
				saltBlock[i] = salt[i % salt.Length];
			}
		}
		byte[] passwordBlock = null;
		byte[] passwordBytes = GetPasswordBytes();
		if (passwordBytes == null || passwordBytes.Length == 0)
		{
			passwordBlock = SecurityProviderBase.EmptyBytes;
		}
		else
		{
			passwordBlock = new byte[64 * (int)Math.Ceiling((double)passwordBytes.Length / 64.0)];
			for (int j = 0; j < passwordBlock.Length; j++)
			{
				passwordBlock[j] = passwordBytes[j % passwordBytes.Length];
			}
		}
		ByteBuffer inputBuffer = new ByteBuffer();
		inputBuffer.Append(saltBlock);
		inputBuffer.Append(passwordBlock);
		byte[] input = inputBuffer.ToArray();
		// Rounds up: a 20-byte digest size and length 24 give 2 blocks, 40 bytes, of which
		// GetRange keeps the first 24.
		int blockCount = (int)Math.Ceiling((double)length / (double)hashSize);
		byte[] result = SecurityProviderBase.EmptyBytes;
		CryptoEngine engine = new CryptoEngine();
		engine.InitializeHash(hashName);
		for (int k = 0; k < blockCount; k++)
		{
			engine.ResetImpl();
			engine.UpdateHash(diversifier, false);
			engine.UpdateHash(input, true);
			byte[] digest = engine.FinishHash();
			for (int l = 1; l < iterations; l++)
			{
				digest = engine.HashData(digest);
			}
			byte[] expanded = new byte[64];
			for (int m = 0; m < expanded.Length; m++)
			{
				expanded[m] = digest[m % digest.Length];
			}
			// Each 64-byte block of the input becomes block + expanded digest + 1, read as
			// big-endian numbers with the carry out of byte 0 dropped; the next round hashes this
			// changed input.
			for (int n = 0; n < input.Length / 64; n++)
			{
				int carry = 1;
				for (int index = 63; index >= 0; index--)
				{
					carry += (input[n * 64 + index] & 0xFF) + (expanded[index] & 0xFF);
					input[n * 64 + index] = (byte)carry;
					carry >>= 8;
				}
			}
			byte[] previous = StringUtil.CloneBytes(result);
			result = new byte[previous.Length + digest.Length];
			Array.Copy(previous, 0, result, 0, previous.Length);
			Array.Copy(digest, 0, result, previous.Length, digest.Length);
		}
		ByteBuffer outputBuffer = new ByteBuffer();
		outputBuffer.Append(result);
		return outputBuffer.GetRange(0, length);
	}

	private byte[] GetPasswordBytes()
	{
		if (password.Length == 0)
		{
			return SecurityProviderBase.EmptyBytes;
		}
		// UTF-16 big-endian with two extra zero bytes at the end: "ab" becomes 00 61 00 62 00 00.
		// An empty password gives no bytes at all, not even the terminator.
		byte[] bytes = new byte[(password.Length + 1) * 2];
		System.Text.Encoding.BigEndianUnicode.GetBytes(password, 0, password.Length, bytes, 0);
		return bytes;
	}
}

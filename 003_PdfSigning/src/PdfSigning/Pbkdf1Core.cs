/*
 * Derives key and IV bytes from a password and salt by repeated hashing, or hands off to PBKDF2
 * when the hash name contains "hmac". The hash name (MD5 by default), password and salt are
 * instance state set through the accessors. Transform asks DeriveBytesCore for one run of bytes
 * and splits it between the key and IV buffers.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;

namespace PdfSigning;

internal class Pbkdf1Core
{
	private string hashName = "MD5";

	private string password = "";

	private byte[] salt = new byte[0];

	private static byte[] EmptyBytes = new byte[0];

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

	public void Transform(byte[] key, byte[] iv)
	{
		TransformCore(1, key, iv, transitional: false);
	}

	public void Transform(int iterations, byte[] key, byte[] iv)
	{
		TransformCore(iterations, key, iv, transitional: false);
	}

	public void TransformCore(int iterations, byte[] key, byte[] iv, bool transitional)
	{
		// Key bytes come first and IV bytes follow: a 16-byte key and 8-byte IV take 24 derived
		// bytes, the key gets bytes 0-15 and the IV bytes 16-23. A null buffer is skipped and
		// takes no bytes.
		int totalLength = 0;
		if (key != null)
		{
			totalLength += key.Length;
		}
		if (iv != null)
		{
			totalLength += iv.Length;
		}
		byte[] derived = DeriveBytesCore(iterations, hashName, password, salt, totalLength, transitional);
		int offset = 0;
		if (key != null)
		{
			Array.Copy(derived, offset, key, 0, key.Length);
			offset += key.Length;
		}
		if (iv != null)
		{
			Array.Copy(derived, offset, iv, 0, iv.Length);
			offset += iv.Length;
		}
	}

	public static byte[] DeriveBytes(int iterations, string hashName, string password, byte[] salt, int length)
	{
		return DeriveBytesCore(iterations, hashName, password, salt, length, transitional: false);
	}

	public static byte[] DeriveBytesCore(int iterations, string hashName, string password, byte[] salt, int length, bool transitional)
	{
		// The test is case-insensitive and matches anywhere in the name, so "HMACSHA1" goes to
		// PBKDF2 and skips the FIPS check below.
		if (hashName.ToLower(CultureInfo.InvariantCulture).IndexOf("hmac", StringComparison.Ordinal) >= 0)
		{
			return CryptoEngine.DerivePbkdf2(hashName, StringUtil.ToBytes(password), salt, iterations, length);
		}
		if (CryptoEngine.IsFipsMode())
		{
			throw new CryptographicException("PBKDF1 is not supported in FIPS approved mode.");
		}
		CryptoEngine engine = new CryptoEngine();
		engine.InitializeHash(hashName);
		byte[] passwordBytes = EmptyBytes;
		if (password != null && password.Length > 0)
		{
			passwordBytes = StringUtil.ToBytes(password);
		}
		if (salt == null)
		{
			salt = EmptyBytes;
		}
		byte[] result = new byte[length];
		byte[] digest = EmptyBytes;
		int digestIndex = 0;
		int outputIndex = 0;
		// Each pass hashes the previous pass's final digest (empty on the first pass) with
		// password and salt; the transitional flag only moves that digest from before the password
		// to between password and salt. An iterations value of 1 or less adds no extra rounds.
		while (outputIndex < length)
		{
			engine.ResetImpl();
			if (!transitional)
			{
				engine.UpdateHash(digest, false);
			}
			engine.UpdateHash(passwordBytes, false);
			if (transitional)
			{
				engine.UpdateHash(digest, false);
			}
			engine.UpdateHash(salt, true);
			digest = engine.FinishHash();
			for (int i = 1; i < iterations; i++)
			{
				digest = engine.HashData(digest);
			}
			// Copies up to one digest per pass: with a 16-byte digest and length 40, three passes
			// copy 16, 16 and 8 bytes. Length 0 returns an empty array.
			while (outputIndex < length && digestIndex < digest.Length)
			{
				result[outputIndex++] = digest[digestIndex++];
			}
			digestIndex = 0;
		}
		return result;
	}
}

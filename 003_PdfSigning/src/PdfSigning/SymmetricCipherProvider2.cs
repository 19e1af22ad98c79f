/*
 * Builds an encrypt or decrypt transform from the framework's AES, TripleDES, DES or RC2, chosen
 * by a case-insensitive name, applying optional BlockSize and FeedbackSize options and then key,
 * IV, mode and padding. Transform passes data to the base class and, on the final decrypted block
 * with zero padding, trims trailing zero bytes. IsSupportedMode reports which name and mode pairs
 * this class handles.
 */
using System;
using System.Security.Cryptography;

namespace PdfSigning;

internal class SymmetricCipherProvider2 : SymmetricCipherBase
{
	protected static readonly Type aesProviderType = Type.GetType("System.Security.Cryptography.AesCryptoServiceProvider, System.Core, Version=3.5.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");

	public override void Initialize(string algorithm, byte[] key, byte[] iv, bool decrypt, CipherMode mode, PaddingMode padding, string options)
	{
		string algorithmName = algorithm.ToLower();
		if (algorithmName.Equals("aes"))
		{
			symmetricAlgorithm = System.Security.Cryptography.Aes.Create();
		}
		else if (algorithmName.Equals("3des") || algorithmName.Equals("tripledes"))
		{
			symmetricAlgorithm = System.Security.Cryptography.TripleDES.Create();
		}
		else if (algorithmName.Equals("des"))
		{
			symmetricAlgorithm = System.Security.Cryptography.DES.Create();
		}
		else
		{
			if (!algorithmName.Equals("rc2"))
			{
				throw new CryptographicException("Could not create symmetric algorithm: \"" + algorithm + "\" not supported.");
			}
			symmetricAlgorithm = System.Security.Cryptography.RC2.Create();
		}
		// Only BlockSize and FeedbackSize are read, both before the key is set; other names and
		// entries that don't split into exactly two parts are ignored.
		if (options.Length > 0)
		{
			string[] optionList = StringUtil.Split(options, ",");
			foreach (string option in optionList)
			{
				string[] pair = StringUtil.Split(option, "=");
				if (pair.Length != 2)
				{
					continue;
				}
				TextBuilder optionName = new TextBuilder();
				TextBuilder optionValue = new TextBuilder();
				optionName.Append(pair[0]);
				optionValue.Append(pair[1]);
				if (optionName.EqualsIgnoreCase("BlockSize"))
				{
					symmetricAlgorithm.BlockSize = optionValue.ToInt32();
				}
				else if (optionName.EqualsIgnoreCase("FeedbackSize"))
				{
					symmetricAlgorithm.FeedbackSize = optionValue.ToInt32();
				}
			}
		}
		symmetricAlgorithm.Key = key;
		// An empty IV keeps the one the algorithm already has; zero mode or padding keeps the
		// default, since neither enum defines 0.
		if (iv.Length != 0)
		{
			symmetricAlgorithm.IV = iv;
		}
		if (mode > 0)
		{
			symmetricAlgorithm.Mode = mode;
		}
		if (padding > 0)
		{
			symmetricAlgorithm.Padding = padding;
		}
		isDecryptor = decrypt;
		if (decrypt)
		{
			cryptoTransform = symmetricAlgorithm.CreateDecryptor();
		}
		else
		{
			cryptoTransform = symmetricAlgorithm.CreateEncryptor();
		}
	}

	/// <summary>
	/// With zero padding, the final decrypted output has trailing zero bytes trimmed. Index 0 is never
	/// trimmed, so an all-zero output keeps 1 byte.
	/// </summary>
	public override byte[] Transform(byte[] data, int offset, int count, bool final)
	{
		if (final && isDecryptor && symmetricAlgorithm.Padding == PaddingMode.Zeros)
		{
			byte[] output = base.Transform(data, offset, count, final);
			// With output 41 42 00 00 the loop stops at index 1 and 2 bytes are returned;
			// plaintext that really ends in zeros loses them too. Outputs of 0 or 1 bytes come
			// back unchanged.
			int lastIndex = output.Length - 1;
			if (lastIndex > 0)
			{
				for (; lastIndex > 0; lastIndex--)
				{
					if (output[lastIndex] != 0)
					{
						break;
					}
				}
				byte[] trimmed = new byte[lastIndex + 1];
				Array.Copy(output, 0, trimmed, 0, lastIndex + 1);
				return trimmed;
			}
			return output;
		}
		return base.Transform(data, offset, count, final);
	}

	public static bool IsSupportedMode(string algorithm, CipherMode mode)
	{
		// These modes are rejected for every algorithm; other modes pass only for the exact
		// lowercase names, so "AES" returns false though Initialize accepts it.
		if (mode == CipherMode.CFB || mode == CipherMode.OFB || mode == CipherMode.CTS || mode == (CipherMode)6 || mode == (CipherMode)7)
		{
			return false;
		}
		if (algorithm == "aes" || algorithm == "3des" || algorithm == "tripledes" || algorithm == "des" || algorithm == "rc2")
		{
			return true;
		}
		return false;
	}
}

/*
 * Provides the Salsa20 and XSalsa20 stream cipher, a name-driven factory that builds and
 * configures a symmetric cipher transform, and a SymmetricAlgorithm base with method-style
 * accessors. SalsaEngine keeps a 16-word state whose words 8 and 9 hold the block counter and XORs
 * its keystream into caller buffers in place, carrying its position in the current 64-byte block
 * across calls. CipherAlgorithmSelector.Initialize picks an algorithm from a lowercased name,
 * applies comma-separated options, sets key, IV, mode and padding, and stores an encryptor or
 * decryptor.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;

namespace PdfSigning;

internal class SalsaEngine
{
	/// <summary>
	/// Returns the mode field (1 selects XSalsa20 in SetupState), not a block counter; SetCounter
	/// writes the same field.
	/// </summary>
	public int GetCounter()
	{
		return mode;
	}

	public const int LongKeyOffset = 20;

	public const int ShortKeyLength = 16;

	public const int ModeSalsa20 = 0;

	public const int ModeXSalsa20 = 1;

	/// <summary>
	/// Offset into the current 64-byte keystream block; zero means the next byte needs a fresh
	/// block.
	/// </summary>
	private int position;

	/// <summary>
	/// Constants, key, nonce and the 64-bit block counter, low word in 8 and high word in 9.
	/// </summary>
	private uint[] state = new uint[16];

	private uint[] workingState = new uint[16];

	/// <summary>
	/// Last generated keystream block, reused by later calls while the position is inside it.
	/// </summary>
	private byte[] keystream = new byte[64];

	/// <summary>
	/// Passed to SalsaCore, which runs two rounds per loop, so an odd count such as 7 runs 8
	/// rounds.
	/// </summary>
	private int rounds = 20;

	private int mode = 1;

	/// <summary>
	/// Constant words for 32-byte keys; Tau takes their place for 16-byte keys.
	/// </summary>
	private static uint[] Sigma = new uint[4] { 1634760805u, 857760878u, 2036477234u, 1797285236u };

	private static uint[] Tau = new uint[4] { 1634760805u, 824206446u, 2036477238u, 1797285236u };

	public void SetCounter(int value)
	{
		mode = value;
	}

	/// <summary>
	/// Must run before any processing; resetting the position makes the first byte processed
	/// generate a new block from the given counter.
	/// </summary>
	public void Initialize(byte[] key, byte[] iv, ulong counter, int roundCount, int algorithmMode)
	{
		SetupState(state, key, iv, counter, algorithmMode);
		mode = algorithmMode;
		rounds = roundCount;
		position = 0;
	}

	public void ProcessBytes(byte[] data)
	{
		XorKeystream(data, state, workingState, keystream, position, rounds);
		position += data.Length;
		// Keeps only the offset within a block: after 70 bytes the position is 6, and the next
		// call continues at byte 6 of the stored block instead of starting a new one.
		position &= 63;
	}

	public void ProcessBlock(byte[] data)
	{
		ProcessBytes(data);
	}

	private static void SalsaCore(int roundCount, uint[] input, uint[] x, byte[] output)
	{
		Array.Copy(input, 0, x, 0, 16);
		int remaining = roundCount;
		while (remaining > 0)
		{
			// First half of a double round: quarter-rounds down the four columns of the 4x4 word
			// matrix; x is a copy, so input stays intact for the addition after the loop.
			x[4] ^= RotateLeft(x[0] + x[12], 7);
			x[8] ^= RotateLeft(x[4] + x[0], 9);
			x[12] ^= RotateLeft(x[8] + x[4], 13);
			x[0] ^= RotateLeft(x[12] + x[8], 18);
			x[9] ^= RotateLeft(x[5] + x[1], 7);
			x[13] ^= RotateLeft(x[9] + x[5], 9);
			x[1] ^= RotateLeft(x[13] + x[9], 13);
			x[5] ^= RotateLeft(x[1] + x[13], 18);
			x[14] ^= RotateLeft(x[10] + x[6], 7);
			x[2] ^= RotateLeft(x[14] + x[10], 9);
			x[6] ^= RotateLeft(x[2] + x[14], 13);
			x[10] ^= RotateLeft(x[6] + x[2], 18);
			x[3] ^= RotateLeft(x[15] + x[11], 7);
			x[7] ^= RotateLeft(x[3] + x[15], 9);
			x[11] ^= RotateLeft(x[7] + x[3], 13);
			x[15] ^= RotateLeft(x[11] + x[7], 18);
			// Second half: the same quarter-rounds along the rows.
			x[1] ^= RotateLeft(x[0] + x[3], 7);
			x[2] ^= RotateLeft(x[1] + x[0], 9);
			x[3] ^= RotateLeft(x[2] + x[1], 13);
			x[0] ^= RotateLeft(x[3] + x[2], 18);
			x[6] ^= RotateLeft(x[5] + x[4], 7);
			x[7] ^= RotateLeft(x[6] + x[5], 9);
			x[4] ^= RotateLeft(x[7] + x[6], 13);
			x[5] ^= RotateLeft(x[4] + x[7], 18);
			x[11] ^= RotateLeft(x[10] + x[9], 7);
			x[8] ^= RotateLeft(x[11] + x[10], 9);
			x[9] ^= RotateLeft(x[8] + x[11], 13);
			x[10] ^= RotateLeft(x[9] + x[8], 18);
			x[12] ^= RotateLeft(x[15] + x[14], 7);
			x[13] ^= RotateLeft(x[12] + x[15], 9);
			x[14] ^= RotateLeft(x[13] + x[12], 13);
			x[15] ^= RotateLeft(x[14] + x[13], 18);
			remaining -= 2;
		}
		for (int i = 0; i < 16; i++)
		{
			// Adds each input word back, then writes the 16 words little-endian into the 64-byte
			// block.
			x[i] += input[i];
			WriteUInt32LE(x[i], output, i * 4);
		}
	}

	private static void SetupState(uint[] target, byte[] key, byte[] nonce, ulong counter, int algorithmMode)
	{
		bool isXSalsa = algorithmMode == 1;
		// Salsa20 takes a 16- or 32-byte key with an 8-byte nonce; XSalsa20 takes a 32-byte key
		// with a 24-byte nonce. Any other size throws.
		if (!isXSalsa && key.Length != 32 && key.Length != 16)
		{
			throw new CryptographicException("salsa20 requires a 128 or 256 bit key");
		}
		if (isXSalsa && key.Length != 32)
		{
			throw new CryptographicException("xsalsa20 requires a 256 bit key");
		}
		if (!isXSalsa && nonce.Length != 8)
		{
			throw new CryptographicException("salsa20 requires exactly 64 bit iv");
		}
		if (isXSalsa && nonce.Length != 24)
		{
			throw new CryptographicException("xsalsa20 requires exactly 192 bit iv");
		}
		bool isShortKey = key.Length == 16;
		for (int i = 0; i < 4; i++)
		{
			target[i * 5] = ((!isShortKey) ? Sigma[i] : Tau[i]);
		}
		target[1] = ReadUInt32LE(key, 0);
		target[2] = ReadUInt32LE(key, 4);
		target[3] = ReadUInt32LE(key, 8);
		target[4] = ReadUInt32LE(key, 12);
		// A 16-byte key fills words 11-14 with the same bytes as words 1-4; constants sit in words
		// 0, 5, 10 and 15.
		target[11] = ReadUInt32LE(key, isShortKey ? 0 : 16);
		target[12] = ReadUInt32LE(key, isShortKey ? 4 : 20);
		target[13] = ReadUInt32LE(key, isShortKey ? 8 : 24);
		target[14] = ReadUInt32LE(key, isShortKey ? 12 : 28);
		target[6] = ReadUInt32LE(nonce, 0);
		target[7] = ReadUInt32LE(nonce, 4);
		// The 64-bit counter splits into low and high words: 0x100000002 gives word 8 = 2 and word
		// 9 = 1.
		target[8] = (uint)counter;
		target[9] = (uint)(counter >> 32);
		if (isXSalsa)
		{
			// XSalsa20 first puts nonce bytes 8-15 where the counter goes, so with bytes 0-7
			// already in words 6-7 the first 16 nonce bytes feed a 20-round core.
			target[8] = ReadUInt32LE(nonce, 8);
			target[9] = ReadUInt32LE(nonce, 12);
			uint[] hashed = new uint[16];
			byte[] block = new byte[64];
			SalsaCore(20, target, hashed, block);
			// SalsaCore added the input back, so subtracting target recovers the raw core output;
			// its words 0, 5, 10, 15, 6, 7, 8 and 9 become the new key words.
			target[1] = hashed[0] - target[0];
			target[2] = hashed[5] - target[5];
			target[3] = hashed[10] - target[10];
			target[4] = hashed[15] - target[15];
			target[11] = hashed[6] - target[6];
			target[12] = hashed[7] - target[7];
			target[13] = hashed[8] - target[8];
			target[14] = hashed[9] - target[9];
			// Nonce bytes 16-23 and the counter then fill the state as for plain Salsa20.
			target[6] = ReadUInt32LE(nonce, 16);
			target[7] = ReadUInt32LE(nonce, 20);
			target[8] = (uint)counter;
			target[9] = (uint)(counter >> 32);
		}
	}

	internal static void XorKeystream(byte[] data, uint[] input, uint[] working, byte[] block, int offset, int roundCount)
	{
		int i = 0;
		int blockIndex;
		while (i < data.Length)
		{
			// A block is generated only when the running index reaches a multiple of 64, so a call
			// starting mid-block uses the stored keystream first; the counter advances after each
			// new block.
			blockIndex = (i + offset) % 64;
			if (blockIndex == 0)
			{
				SalsaCore(roundCount, input, working, block);
				IncrementCounter(input);
			}
			data[i] = (byte)(block[blockIndex] ^ data[i]);
			i++;
		}
	}

	private static uint ReadUInt32LE(byte[] buffer, int offset)
	{
		return ((uint)buffer[offset] & 0xFFu) | (((uint)buffer[offset + 1] << 8) & 0xFF00u) | (((uint)buffer[offset + 2] << 16) & 0xFF0000u) | (((uint)buffer[offset + 3] << 24) & 0xFF000000u);
	}

	private static void WriteUInt32LE(uint value, byte[] buffer, int offset)
	{
		unchecked
		{
			buffer[offset++] = (byte)value;
			buffer[offset++] = (byte)(value >> 8);
			buffer[offset++] = (byte)(value >> 16);
			buffer[offset] = (byte)(value >> 24);
		}
	}

	private static uint RotateLeft(uint value, int shift)
	{
		// C# uses only the low 5 bits of a uint shift count, so -shift acts as 32 - shift: a shift
		// of 7 makes the right shift 25.
		return (value << shift) | (value >> -shift);
	}

	private static void IncrementCounter(uint[] words)
	{
		// Carries into word 9 when word 8 wraps from 0xFFFFFFFF to 0, keeping a 64-bit counter.
		if (++words[8] == 0)
		{
			words[9]++;
		}
	}
}

internal class CipherAlgorithmSelector : SymmetricCipherBase
{
	public override void Initialize(string algorithm, byte[] key, byte[] iv, bool decrypt, CipherMode mode, PaddingMode padding, string options)
	{
		// The invariant culture keeps the name match the same in every locale; a name with no
		// branch reaches the final salsa20 test and throws.
		string algorithmName = algorithm.ToLower(CultureInfo.InvariantCulture);
		if (algorithmName.Equals("aes"))
		{
			symmetricAlgorithm = new AesCipher();
		}
		else if (algorithmName.Equals("3des") || algorithmName.Equals("tripledes"))
		{
			symmetricAlgorithm = new TripleCipher64Core();
		}
		else if (algorithmName.Equals("des"))
		{
			symmetricAlgorithm = new DesCipher();
		}
		else if (algorithmName.Equals("rc2"))
		{
			symmetricAlgorithm = new Rc2Cipher();
		}
		else if (algorithmName.Equals("cast5") || algorithmName.Equals("cast128"))
		{
			symmetricAlgorithm = new Cast5Cipher();
		}
		else if (algorithmName.Equals("blowfish"))
		{
			symmetricAlgorithm = new BlowfishCipher();
		}
		else if (algorithmName.Equals("twofish"))
		{
			symmetricAlgorithm = new Block128Core();
		}
		else if (algorithmName.Equals("idea"))
		{
			symmetricAlgorithm = new IdeaCore();
		}
		else if (algorithmName.Equals("rc4") || algorithmName.Equals("arcfour"))
		{
			symmetricAlgorithm = new Rc4Helper();
		}
		else if (algorithmName.Equals("tea"))
		{
			symmetricAlgorithm = new XteaCore();
		}
		else if (algorithmName.Equals("xtea") || algorithmName.Equals("blocktea"))
		{
			symmetricAlgorithm = new TeaCore();
		}
		else if (algorithmName.Equals("xxtea") || algorithmName.Equals("correctedblocktea"))
		{
			symmetricAlgorithm = new XteaCore2();
		}
		else if (algorithmName.Equals("rijndael"))
		{
			symmetricAlgorithm = new RijndaelCipher();
		}
		else if (algorithmName.Equals("aes-gcm"))
		{
			symmetricAlgorithm = new AesGcmCipher();
		}
		else if (algorithmName.Equals("aes-ccm"))
		{
			symmetricAlgorithm = new AesCcmCipher();
		}
		else if (algorithmName.Equals("aes-ocb"))
		{
			symmetricAlgorithm = new AesOcbCipher();
		}
		else if (algorithmName.Equals("chacha20"))
		{
			symmetricAlgorithm = new WideBlockCipher();
		}
		else if (algorithmName.Equals("chacha20-poly1305"))
		{
			symmetricAlgorithm = new AesGcm();
		}
		else
		{
			if (!algorithmName.Equals("salsa20"))
			{
				throw new CryptographicException("Could not create symmetric algorithm: \"" + algorithm + "\" not supported.");
			}
			symmetricAlgorithm = new RoundedStreamCipher();
		}
		// Zero means not set: feedback size, XTS tweak and data-unit length are applied only when
		// an option gives a positive value, and the tweak and length reach only an AeadCipher
		// transform.
		int feedbackSize = 0;
		long initialTweak = 0L;
		int dataUnitLength = 0;
		// Options are comma-separated name=value pairs with case-insensitive names, e.g.
		// "BlockSize=128,FeedbackSize=8"; entries that don't split into exactly two parts are
		// skipped, and options for a different algorithm type are ignored. options must not be
		// null; pass an empty string for none.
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
				if (optionName.EqualsIgnoreCase("AESXTSInitialTweak"))
				{
					initialTweak = optionValue.ToInt64();
					continue;
				}
				if (optionName.EqualsIgnoreCase("AESXTSDataUnitLength"))
				{
					dataUnitLength = optionValue.ToInt32();
					continue;
				}
				if (optionName.EqualsIgnoreCase("ChaChaInitialCounter"))
				{
					if (symmetricAlgorithm is WideBlockCipher)
					{
						((WideBlockCipher)symmetricAlgorithm).SetCounter(optionValue.ToInt64());
					}
					else if (symmetricAlgorithm is AesGcm)
					{
						((AesGcm)symmetricAlgorithm).SetLengthLimit(optionValue.ToInt64());
					}
					continue;
				}
				if (optionName.EqualsIgnoreCase("Salsa20Algorithm"))
				{
					if (symmetricAlgorithm is RoundedStreamCipher)
					{
						((RoundedStreamCipher)symmetricAlgorithm).SetStartCounter(optionValue.ToInt32());
					}
					continue;
				}
				if (optionName.EqualsIgnoreCase("SalsaRounds"))
				{
					if (symmetricAlgorithm is RoundedStreamCipher)
					{
						((RoundedStreamCipher)symmetricAlgorithm).SetRoundCount(optionValue.ToInt32());
					}
					continue;
				}
				if (optionName.EqualsIgnoreCase("TeaRounds"))
				{
					if (symmetricAlgorithm is XteaCore)
					{
						((XteaCore)symmetricAlgorithm).SetRounds(optionValue.ToInt32());
					}
					else if (symmetricAlgorithm is TeaCore)
					{
						((TeaCore)symmetricAlgorithm).SetRounds(optionValue.ToInt32());
					}
					continue;
				}
				if (optionName.EqualsIgnoreCase("XTEAAlgorithm"))
				{
					if (symmetricAlgorithm is TeaCore)
					{
						((TeaCore)symmetricAlgorithm).SetVariant(optionValue.ToInt32());
					}
					continue;
				}
				if (optionName.EqualsIgnoreCase("BlockSize"))
				{
					// BlockSize is set at once, before the key, while FeedbackSize waits until
					// after key and IV.
					symmetricAlgorithm.BlockSize = optionValue.ToInt32();
					continue;
				}
				if (optionName.EqualsIgnoreCase("FeedbackSize"))
				{
					feedbackSize = optionValue.ToInt32();
				}
			}
		}
		((ExtendedSymmetricAlgorithm)symmetricAlgorithm).SetKey(key);
		// An empty IV leaves the algorithm's existing IV in place.
		if (iv.Length != 0)
		{
			((ExtendedSymmetricAlgorithm)symmetricAlgorithm).SetIV(iv);
		}
		if (feedbackSize > 0)
		{
			symmetricAlgorithm.FeedbackSize = feedbackSize;
		}
		// Neither CipherMode nor PaddingMode defines 0, so passing 0 keeps the algorithm's default
		// mode or padding.
		if (mode > 0)
		{
			symmetricAlgorithm.Mode = mode;
		}
		if (padding > 0)
		{
			symmetricAlgorithm.Padding = padding;
		}
		isDecryptor = decrypt;
		if (isDecryptor)
		{
			cryptoTransform = symmetricAlgorithm.CreateDecryptor();
		}
		else
		{
			cryptoTransform = symmetricAlgorithm.CreateEncryptor();
		}
		if (cryptoTransform is AeadCipher)
		{
			if (initialTweak > 0)
			{
				((AeadCipher)cryptoTransform).SetInitialTweak(initialTweak);
			}
			if (dataUnitLength > 0)
			{
				((AeadCipher)cryptoTransform).SetDataUnitLength(dataUnitLength);
			}
		}
	}
}

internal abstract class ExtendedSymmetricAlgorithm : SymmetricAlgorithm
{
	public virtual int GetKeySize()
	{
		return KeySize;
	}

	public virtual void SetKeySize(int value)
	{
		KeySize = value;
	}

	public virtual int GetBlockSize()
	{
		return BlockSize;
	}

	public virtual void SetBlockSize(int value)
	{
		BlockSize = value;
	}

	public virtual int GetFeedbackSize()
	{
		return FeedbackSize;
	}

	public virtual void SetFeedbackSize(int value)
	{
		FeedbackSize = value;
	}

	public virtual byte[] GetIV()
	{
		return IV;
	}

	/// <summary>
	/// Stores a copy, so later changes to the caller's array don't alter the IV held here; SetKey
	/// does the same for the key.
	/// </summary>
	public virtual void SetIV(byte[] value)
	{
		IV = (byte[])value.Clone();
	}

	public virtual byte[] GetKey()
	{
		return Key;
	}

	public virtual void SetKey(byte[] value)
	{
		Key = (byte[])value.Clone();
	}

	public override CipherMode Mode
	{
		get
		{
			return base.Mode;
		}
		set
		{
			// Values 1 to 7 are written straight into ModeValue without the base setter, which can
			// reject modes it doesn't know; any other value goes through base.Mode first.
			if (value != CipherMode.CTS && value != (CipherMode)6 && (value < CipherMode.CBC || CipherMode.CFB < value) && value != (CipherMode)7)
			{
				base.Mode = value;
			}
			ModeValue = value;
		}
	}
}

/*
 * Combines the ChaCha20 engine with a Poly1305 MAC into authenticated encryption over chunks of
 * data. SetupStream stores the key, nonce, AAD, tag buffer, tag size, starting counter and
 * direction. The first Encrypt or Decrypt then derives the MAC key from the first keystream block
 * and authenticates the padded AAD. Each chunk is XORed in place and its ciphertext fed to the
 * MAC. Finish handles the last chunk, adds padding and the two lengths, writes or checks the tag,
 * and returns to the initial state.
 */
using System;
using System.Security.Cryptography;

namespace PdfSigning
{
    internal class ChaCha20Poly1305Cipher
	{
		private const int StateInitial = 0;
		private const int StateAad = 1;
		private const int StateData = 2;
		/// <summary>
		/// Moves from StateInitial through StateAad to StateData on the first data call, and back
		/// to StateInitial after Finish.
		/// </summary>
		private int _state;
		/// <summary>
		/// Total bytes across all chunks, used for the final padding and length block.
		/// </summary>
		private long _dataLength;
		private byte[] _aad;
		private byte[] _nonce;
		private byte[] _key;
		private long _initialCounter;
		/// <summary>
		/// When true, the AAD padding and the final data padding and length block are all skipped.
		/// </summary>
		private bool _omitLengthBlock;
		private ChaCha20Engine _chacha = new ChaCha20Engine();
		private Poly1305Mac _poly1305 = new Poly1305Mac();
		private bool _encrypting = true;
		private byte[] _tag = new byte[16];
		/// <summary>
		/// The tag size in bytes is _tagBits / 8, so the default 128 gives 16.
		/// </summary>
		private int _tagBits = 128;

		public ChaCha20Poly1305Cipher()
		{
			ResetState();
		}

		public int ResetState()
		{
			_chacha.Reset();
			_poly1305.ResetState();

			_state = StateInitial;
			_dataLength = 0;
			_encrypting = true;
			_tag = new byte[16];
			_tagBits = 128;
			_aad = null;
			_nonce = null;
			_key = null;
			_initialCounter = 0;
			_omitLengthBlock = false;
			return 0;
		}

		public byte[] GetTag()
		{
			return _tag;
		}

		public void SetTag(byte[] tag)
		{
			_tag = tag;
		}

		public bool GetOmitLengthBlock()
		{
			return _omitLengthBlock;
		}

		public void SetOmitLengthBlock(bool omit)
		{
			_omitLengthBlock = omit;
		}

		/// <summary>
		/// Leaves _state as it is; after ResetState or Finish it is StateInitial, so the next data
		/// call rebuilds the MAC key.
		/// </summary>
		public void SetupStream(byte[] key, byte[] nonce, byte[] aad, byte[] tag, int tagBits, long counter, bool encrypting)
		{
			_key = key;
			_nonce = nonce;
			_aad = aad;
			_tag = tag;
			_tagBits = tagBits;
			_initialCounter = counter;
			_encrypting = encrypting;
			_dataLength = 0;
			_poly1305.Reset();

			return;
		}

		/// <summary>
		/// Keeps the key, starting counter and direction, so only the nonce, AAD and tag change for
		/// the next message.
		/// </summary>
		public void Reinitialize(byte[] nonce, byte[] aad, byte[] tag, int tagBits)
		{
			_nonce = nonce;
			_aad = aad;
			_tag = tag;
			_tagBits = tagBits;

			// Clear the already existing Chacha parameters
			_chacha.Reset();
			_poly1305.ResetState();
			_dataLength = 0;
			_state = StateInitial;
			return;
		}

		public byte[] Encrypt(byte[] data)
		{
			data = ProcessData(data, true);
			// The direction is recorded after processing, so Finish uses the direction of the most
			// recent call.
			_encrypting = true;
			return data;
		}

		public byte[] Decrypt(byte[] data)
		{
			data = ProcessData(data, false);
			_encrypting = false;
			return data;
		}

		// Processes the last chunk and produces or verifies the tag.
		public byte[] Finish(byte[] data, int offset, int length)
		{
			return FinishInternal(data, offset, length, _tag, _encrypting);
		}

		private void InitMac(byte[] key, byte[] nonce, long counter)
		{
			byte[] polyKey = new byte[64];

			_chacha.Initialize(key, nonce, counter);
			// Encrypting 64 zero bytes yields one keystream block as the MAC key and moves the
			// counter on by one, so data encryption starts at the next block.
			_chacha.Encrypt(polyKey);
			_poly1305.SetKey(polyKey);
			_state = StateInitial;
		}

		private void ProcessAad(byte[] aad)
		{
			// The AAD must be non-null; 20 bytes are padded with 12 zeros to reach 32.
			int remainder = aad.Length % 16;
			_poly1305.Update(aad, 0, aad.Length);
			if (remainder > 0 && !_omitLengthBlock)
			{
				byte[] padding = new byte[16 - remainder];
				_poly1305.Update(padding, 0, padding.Length);
			}
			_state = StateAad;
		}

		private byte[] ProcessData(byte[] data, bool encrypt)
		{
			if (_state != StateData)
			{
				InitMac(_key, _nonce, _initialCounter);
				ProcessAad(_aad);
			}
			if (_state == StateAad)
			{
				_state = StateData;
			}
			if (_state != StateData)
			{
				throw new CryptographicException("Invalid arguments.");
			}
			if (data == null)
			{
				data = new byte[0];
			}
			_dataLength += data.Length;
			// The chunk is transformed in place; encryption MACs after the XOR and decryption
			// before it, so the MAC always covers ciphertext.
			if (encrypt)
			{
				_chacha.Encrypt(data);
				_poly1305.Update(data, 0, data.Length);
			}
			else
			{
				_poly1305.Update(data, 0, data.Length);
				_chacha.Encrypt(data);
			}

			return data;
		}

		private byte[] FinishInternal(byte[] data, int offset, int length, byte[] expectedTag, bool encrypt)
		{
			if ((offset + length) > data.Length)
			{
				throw new Exception("Offset and length combination goes beyond bounds of array.");
			}
			// The chunk is copied, so the caller's array is not modified and the processed copy is
			// returned.
			byte[] chunk = new byte[length];
			Array.Copy(data, offset, chunk, 0, length);
			byte[] processed = ProcessData(chunk, encrypt);
			if (_state != StateData)
			{
				throw new CryptographicException("Invalid arguments");
			}
			if (!_omitLengthBlock)
			{
				byte[] lengthBlock = new byte[8];
				// Example: 70 data bytes give j = 6 and 10 zero bytes of padding.
				int j = (int)(_dataLength % 16);
				if (j > 0)
				{
					byte[] padding = new byte[16 - j];
					_poly1305.Update(padding, 0, padding.Length);
				}
				// The length block is the AAD length followed by the data length, each 8 bytes
				// little-endian.
				WriteLength(lengthBlock, (ulong)_aad.Length);
				_poly1305.Update(lengthBlock, 0, lengthBlock.Length);
				WriteLength(lengthBlock, (ulong)_dataLength);
				_poly1305.Update(lengthBlock, 0, lengthBlock.Length);
			}
			_poly1305.Finish();
			if (encrypt)
			{
				if (_tag == null) { _tag = new byte[_tagBits / 8]; }
				Array.Copy(_poly1305.GetTag(), 0, _tag, 0, _tagBits / 8);
			}
			else
			{
				if ((expectedTag == null) || (expectedTag.Length == 0))
				{
					throw new CryptographicException("tag not exists.");
				}
				// FixedTimeEquals returns false for differing lengths, so expectedTag must be
				// exactly _tagBits / 8 bytes; on a mismatch the plaintext is not returned.
				if (!CryptographicOperations.FixedTimeEquals(expectedTag, _poly1305.GetTag().AsSpan(0, _tagBits / 8)))
				{
					throw new PdfException(2001, "Failed to decrypt: invalid cipher/tag.");
				}
			}
			// Back to StateInitial, so the next data call derives the MAC key again from the
			// starting counter.
			_state = StateInitial;
			_dataLength = 0;

			return processed;
		}

		/// <summary>
		/// Writes the low 32 bits and then the high word, least significant byte first: 300 becomes
		/// 2C 01 00 00 00 00 00 00.
		/// </summary>
		private static void WriteLength(byte[] buffer, ulong value)
		{
			int highWord = (int)(value >> 32);

			if (buffer == null || buffer.Length < 8) { buffer = new byte[8]; }

			for (int i = 0; i < 4; i++) 
			{ 
				buffer[i] = (byte)(value >> (8 * i)); 
			}

			for (int i = 0; i < 4; i++) 
			{ 
				buffer[4 + i] = (byte)((highWord >> (8 * i))); 
			}
		}
	}
}

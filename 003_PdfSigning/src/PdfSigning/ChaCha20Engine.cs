/*
 * Generates a ChaCha20 keystream and XORs it into byte arrays in place. Initialize loads the
 * constants, a 32-byte key, a counter and an 8- or 12-byte nonce into _state. Each time the stream
 * position reaches a 64-byte boundary, ChaChaCore turns _state into a new keystream block and word
 * 12 is incremented. _position carries the offset within the current block across calls, so
 * consecutive Encrypt or Decrypt calls continue one stream, and the two methods do the same thing.
 */
using System;
using System.Security.Cryptography;

namespace PdfSigning
{
    internal class ChaCha20Engine
	{
		private static uint[] Sigma = new uint[] { 0x61707865, 0x3320646E, 0x79622D32, 0x6B206574 };
		public const int StateWords = 16;
		private const int Rounds = 20;

		/// <summary>
		/// Word 12 is the block counter that XorWithKeyStream advances after each block;
		/// _workingState is scratch space for ChaChaCore.
		/// </summary>
		private uint[] _state = new uint[StateWords];
		private uint[] _workingState = new uint[StateWords];
		private int _position;
		private byte[] _keyStream = new byte[64];
		/// <summary>
		/// Only set by SetCounter and Reset; generating blocks does not change it.
		/// </summary>
		private ulong _counter;

		public ChaCha20Engine()
		{
			Reset();
		}

		public void Reset()
		{
			for (int i = 0; i < StateWords; i++)
			{
				_state[i] = _workingState[i] = 0;
			}
			for (int i = 0; i < 64; i++)
			{
				_keyStream[i] = 0;
			}
			_position = 0;
			_counter = 0;
		}

		public void Initialize(byte[] key, byte[] nonce, long counter)
		{
			LoadState(_state, key, nonce, counter);
			// The old keystream buffer is left in place but never read, since position 0 forces a
			// new block before the first byte.
			_position = 0;
		}

		public void Encrypt(byte[] data)
		{
			XorWithKeyStream(data, _state, _workingState, _keyStream, _position);
			_position += data.Length;
			// Example: 10 bytes leave position 10; a following 60-byte call uses bytes 10–63 of
			// the buffered block, then builds the next block for its last 6 bytes.
			_position %= 64;
		}

		public void Decrypt(byte[] data)
		{
			XorWithKeyStream(data, _state, _workingState, _keyStream, _position);
			_position += data.Length;
			_position %= 64;
		}

		public ulong GetCounter()
		{
			return _counter;
		}

		/// <summary>
		/// A counter whose high 32 bits are zero goes into word 12 only; otherwise word 12 gets the
		/// high half and word 13 the low half, so 0x100000002 gives 1 and 2. Always returns 0.
		/// </summary>
		public int SetCounter(ulong counter)
		{
			uint highWord = (uint)(counter >> 32);
			uint lowWord = (uint)counter;

			if (counter > 0 && highWord > 0)
			{
				_state[0xC] = highWord;
				_state[0xD] = lowWord;
			}
			else
			{
				_state[0xC] = lowWord;
			}

			_counter = counter;
			return 0;
		}

		/// <summary>
		/// Each loop iteration is a column round followed by a diagonal round, so 20 rounds take 10
		/// iterations; the input words are then added back and written little-endian.
		/// </summary>
		private static void ChaChaCore(int rounds, uint[] input, uint[] x, byte[] output)
		{
			Array.Copy(input, 0, x, 0, StateWords);

			for (int i = rounds; i > 0; i -= 2)
			{
				x[0] += x[4];
				x[12] = RotateLeft(x[12] ^ x[0], 16);
				x[8] += x[12];
				x[4] = RotateLeft(x[4] ^ x[8], 12);
				x[0] += x[4];
				x[12] = RotateLeft(x[12] ^ x[0], 8);
				x[8] += x[12];
				x[4] = RotateLeft(x[4] ^ x[8], 7);

				x[1] += x[5];
				x[13] = RotateLeft(x[13] ^ x[1], 16);
				x[9] += x[13];
				x[5] = RotateLeft(x[5] ^ x[9], 12);
				x[1] += x[5];
				x[13] = RotateLeft(x[13] ^ x[1], 8);
				x[9] += x[13];
				x[5] = RotateLeft(x[5] ^ x[9], 7);

				x[2] += x[6];
				x[14] = RotateLeft(x[14] ^ x[2], 16);
				x[10] += x[14];
				x[6] = RotateLeft(x[6] ^ x[10], 12);
				x[2] += x[6];
				x[14] = RotateLeft(x[14] ^ x[2], 8);
				x[10] += x[14];
				x[6] = RotateLeft(x[6] ^ x[10], 7);

				x[3] += x[7];
				x[15] = RotateLeft(x[15] ^ x[3], 16);
				x[11] += x[15];
				x[7] = RotateLeft(x[7] ^ x[11], 12);
				x[3] += x[7];
				x[15] = RotateLeft(x[15] ^ x[3], 8);
				x[11] += x[15];
				x[7] = RotateLeft(x[7] ^ x[11], 7);

				x[0] += x[5];
				x[15] = RotateLeft(x[15] ^ x[0], 16);
				x[10] += x[15];
				x[5] = RotateLeft(x[5] ^ x[10], 12);
				x[0] += x[5];
				x[15] = RotateLeft(x[15] ^ x[0], 8);
				x[10] += x[15];
				x[5] = RotateLeft(x[5] ^ x[10], 7);

				x[1] += x[6];
				x[12] = RotateLeft(x[12] ^ x[1], 16);
				x[11] += x[12];
				x[6] = RotateLeft(x[6] ^ x[11], 12);
				x[1] += x[6];
				x[12] = RotateLeft(x[12] ^ x[1], 8);
				x[11] += x[12];
				x[6] = RotateLeft(x[6] ^ x[11], 7);

				x[2] += x[7];
				x[13] = RotateLeft(x[13] ^ x[2], 16);
				x[8] += x[13];
				x[7] = RotateLeft(x[7] ^ x[8], 12);
				x[2] += x[7];
				x[13] = RotateLeft(x[13] ^ x[2], 8);
				x[8] += x[13];
				x[7] = RotateLeft(x[7] ^ x[8], 7);

				x[3] += x[4];
				x[14] = RotateLeft(x[14] ^ x[3], 16);
				x[9] += x[14];
				x[4] = RotateLeft(x[4] ^ x[9], 12);
				x[3] += x[4];
				x[14] = RotateLeft(x[14] ^ x[3], 8);
				x[9] += x[14];
				x[4] = RotateLeft(x[4] ^ x[9], 7);
			}

			for (int i = 0; i < StateWords; i++)
			{
				WriteUInt32((x[i] + input[i]), output, i * 4);
			}
		}

		private static uint ReadUInt32(byte[] buffer, int offset)
		{
			return (uint)((((uint)buffer[offset]) & 0xFF) | (((uint)buffer[offset + 1]) << 8) & 0xFF00
			   | (((uint)buffer[offset + 2]) << 16) & 0xFF0000 | (((uint)buffer[offset + 3]) << 24) & 0xFF000000);
		}

		public static void WriteUInt32(uint value, byte[] buffer, int offset)
		{
			buffer[offset++] = (byte)value;
			buffer[offset++] = (byte)(value >> 8);
			buffer[offset++] = (byte)(value >> 16);
			buffer[offset++] = (byte)(value >> 24);
		}

		private static uint RotateLeft(uint value, int bits)
		{
			// For uint, C# uses only the low 5 bits of the shift count, so -bits acts as 32 −
			// bits: bits 12 shifts right by 20.
			return (uint)(value << bits | (value >> -bits));
		}

		/// <summary>
		/// The key must have at least 32 bytes. A 12-byte nonce gets a 32-bit counter in word 12;
		/// an 8-byte nonce gets a 64-bit counter, with the high half in word 12 and the low half in
		/// word 13. Other nonce lengths leave words 12–15 unchanged.
		/// </summary>
		public static void LoadState(uint[] state, byte[] key, byte[] nonce, long counter)
		{
			Array.Copy(Sigma, 0, state, 0, 4);
			state[4] = ReadUInt32(key, 0);
			state[5] = ReadUInt32(key, 4);
			state[6] = ReadUInt32(key, 8);
			state[7] = ReadUInt32(key, 12);
			state[8] = ReadUInt32(key, 16);
			state[9] = ReadUInt32(key, 20);
			state[10] = ReadUInt32(key, 24);
			state[11] = ReadUInt32(key, 28);
			if (nonce.Length == 12)
			{
				state[12] = (uint)counter;
				state[13] = ReadUInt32(nonce, 0);
				state[14] = ReadUInt32(nonce, 4);
				state[15] = ReadUInt32(nonce, 8);
			}
			else if (nonce.Length == 8)
			{
				state[12] = (uint)((ulong)counter >> 32);
				state[13] = (uint)counter;
				state[14] = ReadUInt32(nonce, 0);
				state[15] = ReadUInt32(nonce, 4);
			}
		}

		internal static void XorWithKeyStream(byte[] data, uint[] state, uint[] workingState, byte[] keyStream, int position)
		{
			for (int i = 0; i < data.Length; i++)
			{
				int j = (i + position) % 64;
				if (j == 0)
				{
					ChaChaCore(Rounds, state, workingState, keyStream);
					// The check fires when word 12 wraps to 0, after the block using its last
					// value has been made.
					if (++state[12] == 0) { throw new CryptographicException("The ChaCha counter overflow."); }
				}
				data[i] = (byte)(keyStream[j] ^ data[i]);
			}
		}
	}
}

/*
 * Static block routines for the cipher with 64-bit blocks. Blocks and keys are read as big-endian
 * 32-bit words. EncryptBlock runs rounds cycles, each updating both halves, and DecryptBlock runs
 * the same cycles backwards, with all word arithmetic wrapping modulo 2^32.
 */
namespace PdfSigning {
    class XteaCore : Xtea64Cipher {
		private static uint ReadUInt32(byte[] data, int offset)
		{
			return ((uint)(data[offset] << 24) & 0xFF000000) | ((uint)(data[offset + 1] << 16) & 0xFF0000) |
				((uint)(data[offset + 2] << 8) & 0xFF00) | (uint)((data[offset + 3]) & 0xFF);
		}

		private static void WriteUInt32(uint value, byte[] data, int offset)
		{
			data[offset] = (byte)(value >> 24);
			data[offset + 1] = (byte)(value >> 16);
			data[offset + 2] = (byte)(value >> 8);
			data[offset + 3] = (byte)value;
		}

		internal static void LoadKeyWords(byte[] key, uint[] keyWords)
		{
			// Needs at least 16 key bytes. Word i comes from bytes 4i..4i+3, most significant
			// first.
			for (int i = 0; i < 4; i++)
			{
				keyWords[i] = ReadUInt32(key, i * 4);
			}
		}

		internal static void EncryptBlock(byte[] block, uint[] keyWords, int rounds)
		{
			uint delta = 0x9e3779b9;          // constant
			uint sum = 0;

			uint v0 = ReadUInt32(block, 0);
			uint v1 = ReadUInt32(block, 4);

			for (int i = 0; i < rounds; i++)
			{
				// sum rises before each cycle, so cycle n uses n * delta. v1's update already sees
				// the new v0.
				sum += delta;
				v0 += ((v1 << 4) + keyWords[0]) ^ (v1 + sum) ^ ((v1 >> 5) + keyWords[1]);
				v1 += ((v0 << 4) + keyWords[2]) ^ (v0 + sum) ^ ((v0 >> 5) + keyWords[3]);
			}

			WriteUInt32(v0, block, 0);
			WriteUInt32(v1, block, 4);
		}

		internal static void DecryptBlock(byte[] block, uint[] keyWords, int rounds)
		{
			uint delta = 0x9e3779b9;          // constant
			// Starts from the sum that EncryptBlock ends with. 0xc6ef3720 is delta * 32 wrapped to
			// 32 bits, the same value the general formula gives.
			uint sum = (rounds == 32) ? (uint)0xc6ef3720 : delta * (uint)rounds;

			uint v0 = ReadUInt32(block, 0);
			uint v1 = ReadUInt32(block, 4);

			for (int i = 0; i < rounds; i++)
			{
				// Each cycle undoes one encryption cycle in reverse order: v1 first, then v0, and
				// sum drops only afterwards. Zero or negative rounds leave the block unchanged.
				v1 -= ((v0 << 4) + keyWords[2]) ^ (v0 + sum) ^ ((v0 >> 5) + keyWords[3]);
				v0 -= ((v1 << 4) + keyWords[0]) ^ (v1 + sum) ^ ((v1 >> 5) + keyWords[1]);
				sum -= delta;
			}

			WriteUInt32(v0, block, 0);
			WriteUInt32(v1, block, 4);
		}
    }
}

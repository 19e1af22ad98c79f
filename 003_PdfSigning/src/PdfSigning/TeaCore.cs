/*
 * Runs a 64-bit TEA-family cipher in place on one 8-byte block. LoadKeyWords turns a 16-byte key
 * into four big-endian words, EncipherBlocks mixes the two block halves over a given number of
 * rounds, and DecipherBlocks replays those rounds backwards. A block therefore round-trips only
 * with matching key words, rounds and variant.
 */
namespace PdfSigning
{
	sealed internal class TeaCore : TeaManaged
	{
		/// <summary>
		/// Reads big-endian: bytes 12 34 56 78 give 0x12345678.
		/// </summary>
		private static uint ReadUInt32(byte[] data, int offset)
		{
			//convert four bytes from the byte array to uint
			return (uint)data[offset] << 24 & 4278190080u | (uint)data[offset + 1] << 16 & 16711680u | (uint)data[offset + 2] << 8 & 65280u | (uint)data[offset + 3] & 255u;
		}


		private static void WriteUInt32(uint value, byte[] data, int offset)
		{
            //convert uint into byte array
            data[offset] = (byte)(value >> 24);
            data[offset + 1] = (byte)(value >> 16);
            data[offset + 2] = (byte)(value >> 8);
            data[offset + 3] = (byte)value;
		}


		/// <summary>
		/// Reads key bytes 0 to 15, so key needs 16 bytes and keyWords needs four slots.
		/// </summary>
		internal static void LoadKeyWords(byte[] key, uint[] keyWords)
		{
			//convert key bytes into integer array to be used by the block cipher
			for (int i = 0; i < 4; i++)
			{
				keyWords[i] = TeaCore.ReadUInt32(key, i * 4);
			}
		}


		internal static void EncipherBlocks(byte[] block, uint[] key, int rounds, int variant)
		{
			//define constant Delta
			uint delta = 2654435769u;
			// Left picks its key word from the low two bits of sum before each step; right picks
			// it from bits 11 and 12 after the step.
			uint sum = 0u;
			uint left = TeaCore.ReadUInt32(block, 0);
			uint right = TeaCore.ReadUInt32(block, 4);
			// Variant 0 groups the round as (x << 4) ^ ((x >> 5) + x) ^ (sum + key), since + binds
			// tighter than ^. Any other value adds x after XORing the two shifts, which gives
			// different ciphertext.
			if (variant == 0)
			{
                for (int i = 0; i < rounds; i++)
                {
                    left += right << 4 ^ (right >> 5) + right ^ sum + key[sum & 3u];
                    sum += delta;
                    right += left << 4 ^ (left >> 5) + left ^ sum + key[sum >> 11 & 3u];
                }
			}
			else
			{
                for (int i = 0; i < rounds; i++)
                {
                    left += (right << 4 ^ right >> 5) + right ^ sum + key[sum & 3u];
                    sum += delta;
                    right += (left << 4 ^ left >> 5) + left ^ sum + key[sum >> 11 & 3u];
                }
			}
			TeaCore.WriteUInt32(left, block, 0);
			TeaCore.WriteUInt32(right, block, 4);
		}


		internal static void DecipherBlocks(byte[] block, uint[] key, int rounds, int variant)
		{
			//define constant Delta
			uint delta = 2654435769u;
			// Starts from the sum that encipherment ends on, delta * rounds wrapped to 32 bits,
			// which for 32 rounds is the same 3337565984. Each round then undoes right before
			// left.
			uint sum = (rounds == 32) ? 3337565984u : delta * (uint)rounds;
			uint left = TeaCore.ReadUInt32(block, 0);
			uint right = TeaCore.ReadUInt32(block, 4);
			if (variant == 0)
			{
                for (int i = 0; i < rounds; i++)
                {
                    right -= left << 4 ^ (left >> 5) + left ^ sum + key[sum >> 11 & 3u];
                    sum -= delta;
                    left -= right << 4 ^ (right >> 5) + right ^ sum + key[sum & 3u];
                }
			}
			else
			{
                for (int i = 0; i < rounds; i++)
                {
                    right -= (left << 4 ^ left >> 5) + left ^ sum + key[sum >> 11 & 3u];
                    sum -= delta;
                    left -= (right << 4 ^ right >> 5) + right ^ sum + key[sum & 3u];
                }
			}
			TeaCore.WriteUInt32(left, block, 0);
			TeaCore.WriteUInt32(right, block, 4);
		}
	}
}

/*
 * Encrypts a whole buffer in place as one block of 32-bit big-endian words, under a 16-byte key
 * loaded by LoadKeyWords. Each word is mixed with both neighbours, wrapping from the last word
 * back to the first. The round count depends only on the word count, so DecryptBlocks reverses
 * EncryptBlocks when given the same key and length.
 */
namespace PdfSigning
{
	sealed internal class XteaCore2 : XteaManaged
	{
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


		internal static void LoadKeyWords(byte[] key, uint[] keyWords)
		{
			for (int i = 0; i < 4; i++)
			{
				keyWords[i] = PdfSigning.XteaCore2.ReadUInt32(key, i * 4);
			}
		}


		internal static void EncryptBlocks(byte[] data, uint[] key)
		{
            // Bytes past the last multiple of four are neither read nor written. Data shorter than
            // 4 bytes gives count 0, and the division below then throws.
            int count = data.Length >> 2;
            // Rounds shrink as blocks grow: 2 words give 26 + 6 = 32 rounds, and 4 words give 19.
            int rounds = 52 / count + 6;
            uint delta = 2654435769u;
            uint sum = 0u;
            uint[] words = new uint[count];
            for (int i = 0; i < words.Length; i++)
            {
                words[i] = PdfSigning.XteaCore2.ReadUInt32(data, i * 4);
            }
            uint next = 0u;
            // The first word of each round is mixed with the last word as its predecessor, which
            // closes the ring.
            uint previous = words[count - 1];
            uint selector = 0u;
            while (rounds > 0)
            {
                rounds--;
                sum += delta;
                // Bits 2 and 3 of sum, XORed with the low bits of the word index, choose the key
                // word.
                selector = (sum >> 2 & 3u);
                for (int j = 0; j < count - 1; j++)
                {
                    next = words[j + 1];
                    words[j] += ((previous >> 5 ^ next << 2) + (next >> 3 ^ previous << 4) ^ (sum ^ next) + (key[((uint)j & 3u) ^ selector] ^ previous));
                    previous = words[j];
                }
                next = words[0];
                words[count - 1] += ((previous >> 5 ^ next << 2) + (next >> 3 ^ previous << 4) ^ (sum ^ next) + (key[((uint)(count - 1) & 3u) ^ selector] ^ previous));
                previous = words[count - 1];
            }
            for (int k = 0; k < count; k++)
            {
                PdfSigning.XteaCore2.WriteUInt32(words[k], data, k * 4);
            }
		}


		internal static void DecryptBlocks(byte[] data, uint[] key)
		{
            int count = data.Length >> 2;
            int rounds = 52 / count + 6;
            uint delta = 2654435769u;
            // Starts from the final encryption sum. Delta is odd, so subtracting it reaches zero
            // after exactly rounds steps.
            uint sum = delta * (uint)rounds;
            uint[] words = new uint[count];
            for (int i = 0; i < words.Length; i++)
            {
                words[i] = PdfSigning.XteaCore2.ReadUInt32(data, i * 4);
            }
            uint next = words[0];
            while (sum != 0u)
            {
                uint selector = sum >> 2 & 3u;
                // Undoes words from the last down to the second, then word 0 with the already
                // restored last word, in reverse of the encryption order.
                for (int i = count - 1; i > 0; i--)
                {
                    uint previous = words[i - 1];
                    words[i] -= ((previous >> 5 ^ next << 2) + (next >> 3 ^ previous << 4) ^ (sum ^ next) + (key[((uint)i & 3u) ^ selector] ^ previous));
                    next = words[i];
                }
                uint last = words[count - 1];
                words[0] -= ((last >> 5 ^ next << 2) + (next >> 3 ^ last << 4) ^ (sum ^ next) + (key[selector] ^ last));
                next = words[0];
                sum -= delta;
            }
            for (int j = 0; j < count; j++)
            {
                PdfSigning.XteaCore2.WriteUInt32(words[j], data, j * 4);
            }
		}
	}
}

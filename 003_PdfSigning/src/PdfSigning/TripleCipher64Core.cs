/*
 * Static block routines for the three-key cipher with 64-bit blocks. A block is split into two
 * words, run through DesCipher encrypt, decrypt and encrypt with key schedules 1, 2 and 3, then
 * written back in place. Decryption reverses both the order of the schedules and each direction.
 */
namespace PdfSigning {
    class TripleCipher64Core : TripleCipher64 {
		internal static void EncryptBlock(byte[] block, uint[] key1, uint[] key2, uint[] key3)
		{
			uint[] rd = new uint[2];
			int p = 0, i = 0;

			for (i = 0; i < 2; i++)
			{
				// Reads little-endian words, so bytes 01 02 03 04 become 0x04030201. The masks
				// keep one byte per shift.
				rd[i] = (uint)(block[p++] & 0xFF | (block[p++] << 8) & 0xFF00 | (block[p++] << 16) & 0xFF0000) | (uint)((block[p++] << 24) & 0xFF000000);
			}

			DesCipher.EncryptWords(rd, key1);
			DesCipher.DecryptWords(rd, key2);
			DesCipher.EncryptWords(rd, key3);
			p = 0;

			for (i = 0; i < 2; i++)
			{
				block[p++] = (byte)rd[i];
				block[p++] = (byte)(rd[i] >> 8);
				block[p++] = (byte)(rd[i] >> 16);
				block[p++] = (byte)(rd[i] >> 24);
			}
		}

		internal static void DecryptBlock(byte[] block, uint[] key1, uint[] key2, uint[] key3)
		{
			uint[] wd = new uint[2];
			int p = 0, i = 0;

			for (i = 0; i < 2; i++)
			{
				wd[i] = (uint)(block[p++] & 0xFF | (block[p++] << 8) & 0xFF00 | (block[p++] << 16) & 0xFF0000) | (uint)((block[p++] << 24) & 0xFF000000);
			}

			// Undoes EncryptBlock by starting with key 3 in the inverse direction. With a 16-byte
			// key, key3 is the same schedule as key1.
			DesCipher.DecryptWords(wd, key3);
			DesCipher.EncryptWords(wd, key2);
			DesCipher.DecryptWords(wd, key1);
			p = 0;

			for (i = 0; i < 2; i++)
			{
				block[p++] = (byte)wd[i];
				block[p++] = (byte)(wd[i] >> 8);
				block[p++] = (byte)(wd[i] >> 16);
				block[p++] = (byte)(wd[i] >> 24);
			}
		}
    }
}

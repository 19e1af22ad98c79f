/*
 * Implements the XTEA block operations. LoadKey turns 16 key bytes into four big-endian words, and
 * EncryptBlock and DecryptBlock transform an 8-byte block in place for a given round count.
 * XteaEncryptor2 and XteaDecryptor2 load the key once and call these for each block their base
 * classes hand over.
 */
namespace PdfSigning2 {
	internal class XteaCore : XteaAlgorithm {
		internal static void LoadKey(byte[] key, uint[] schedule) {
			for (int i = 0; i < 4; i++)
				schedule[i] = ReadUInt32(key, i * 4);
		}
		internal static void EncryptBlock(byte[] block, uint[] key, int rounds) {
			uint DELTA = 0x9e3779b9;
			uint y, z, sum;
			uint e;

			y = ReadUInt32(block, 0);
			z = ReadUInt32(block, 4);
			sum = 0;
			while (rounds-- > 0) {
				sum += DELTA;
				// + binds tighter than ^, so this computes ((z << 4) + key[0]) ^ (z + sum) ^ ((z
				// >> 5) + key[1]).
				e = (z << 4) + key[0] ^ z + sum ^ (z >> 5) + key[1];
				y += e;
				e = (y << 4) + key[2] ^ y + sum ^ (y >> 5) + key[3];
				z += e;
			}
			WriteUInt32(y, block, 0);
			WriteUInt32(z, block, 4);
		}
		internal static void DecryptBlock(byte[] block, uint[] key, int rounds) {
			uint DELTA = 0x9e3779b9;
			uint y, z, sum, e;

			// sum starts at DELTA × rounds wrapped to 32 bits; for 32 rounds the literal is that
			// same value, 3337565984.
			unchecked { sum = (rounds == 32 ? (uint)-957401312 : DELTA * (uint)rounds); }
			y = ReadUInt32(block, 0);
			z = ReadUInt32(block, 4);

			// Each step undoes one encryption round in reverse order: z first, then y, then sum
			// goes back by DELTA.
			while (rounds-- > 0) {
				e = (y << 4) + key[2] ^ y + sum ^ (y >> 5) + key[3];
				z -= e;
				e = (z << 4) + key[0] ^ z + sum ^ (z >> 5) + key[1];
				y -= e;
				sum -= DELTA;
			}
			WriteUInt32(y, block, 0);
			WriteUInt32(z, block, 4);
		}
		private static uint ReadUInt32(byte[] data, int offset) {
			uint num = 0;
			// Reads big-endian, so bytes 01 02 03 04 become 0x01020304; WriteUInt32 stores them
			// back in the same order.
			num = (uint)(data[offset] << 24 & 0xFF000000);
			num |= (uint)(data[offset + 1] << 16 & 0x00FF0000);
			num |= (uint)(data[offset + 2] << 8 & 0x0000FF00);
			return num |= (uint)(data[offset + 3] & 0x000000FF);
		}
		private static void WriteUInt32(uint value, byte[] data, int offset) {
			data[offset] = (byte)(value >> 24);
			data[offset + 1] = (byte)(value >> 16);
			data[offset + 2] = (byte)(value >> 8);
			data[offset + 3] = (byte)value;
		}
	}
	internal class XteaEncryptor2 : EncryptionTransformBase {
		private uint[] key = new uint[4];
		private int rounds = 32;
		internal XteaEncryptor2(byte[] keyBytes, byte[] iv, System.Security.Cryptography.CipherMode cipherMode, System.Security.Cryptography.PaddingMode padding, int roundCount, int feedbackSize) : base(iv, 8, 8, cipherMode, padding, feedbackSize) {
			XteaCore.LoadKey(keyBytes, key);
			rounds = roundCount;
			reuseTransform = true;
			multipleBlocks = true;
		}

		protected override void EncryptBlock() {
			XteaCore.EncryptBlock(workBlock, key, rounds);
		}
	}
	internal class XteaDecryptor2 : DecryptionTransformBase {
		private uint[] key = new uint[4];
		private int rounds = 32;
		internal XteaDecryptor2(byte[] keyBytes, byte[] iv, System.Security.Cryptography.CipherMode cipherMode, System.Security.Cryptography.PaddingMode padding, int roundCount, int feedbackSize) : base(iv, 8, 8, cipherMode, padding, feedbackSize) {
			XteaCore.LoadKey(keyBytes, key);
			rounds = roundCount;
			reuseTransform = true;
			multipleBlocks = true;
		}

		protected override void DecryptBlock() {
			// CFB and OFB decrypt with the forward cipher, because there it only produces
			// keystream.
			if (mode == System.Security.Cryptography.CipherMode.CFB || mode == System.Security.Cryptography.CipherMode.OFB) {
				XteaCore.EncryptBlock(workBlock, key, rounds);
			}
			else {
				XteaCore.DecryptBlock(workBlock, key, rounds);
			}
		}
	}
}

/*
 * Finishes a Keccak sponge hash. HashFinal pads the bytes the base class has buffered, absorbs
 * them, and reads output bytes from the rate lanes of the state. While more output is still needed
 * it absorbs further zero blocks. Subclasses choose the output size and rate in their
 * constructors.
 */
using System;
using Microsoft.Win32;

/// <summary>
/// Summary description for SHA3.
/// </summary>
namespace PdfSigning2 {
	internal class KeccakHash :  KeccakBase {
		protected int CapacityBits = 256;

		public KeccakHash() {
			HashSizeValue = 512;
			rateBytes = 136;
		}
		public void SetHashSize(int size) {
			HashSizeValue = size;
		}

		protected override byte[] HashFinal() {
			byte[] m = PadBlock(blockBuffer, bufferedBytes);
			HashValue = new byte[HashSizeValue / 8];
			int hashOffset = 0;
			while (hashOffset < HashSizeValue / 8) {
				AbsorbBlocks(m, rateBytes);
				for (int y = 0; y < 5; y++) {
					for (int x = 0; x < 5; x++) {
						// Only lanes inside the rate are read out; with a 168-byte rate that means
						// lane indexes 0 to 20.
						if (x + 5 * y >= rateBytes / 8) continue;
						ulong lane = keccakState[x][y];
						for (int i = 0; i < 8 && hashOffset < HashSizeValue / 8; i++) {
							HashValue[hashOffset] = (byte)lane;
							hashOffset++;
							lane >>= 8;
						}
					}
				}
				m = new byte[rateBytes];
			}
			return HashValue;
		}

		private byte[] PadBlock(byte[] data, int length) {
			byte[] paddedData = new byte[length + rateBytes - length % rateBytes];
			Array.Copy(data, 0, paddedData, 0, length);
			paddedData[length] = 0x1F;
			paddedData[rateBytes - 1] ^= 0x80;
			return paddedData;
		}
	}
}

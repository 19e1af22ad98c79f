/*
 * Sets a 256-bit output and 168-byte rate on the Keccak sponge.
 */
using Microsoft.Win32;

namespace PdfSigning2 {
	internal class Keccak256Hash : KeccakHash {
		public Keccak256Hash() {
			HashSizeValue = 256;
			rateBytes = 168;
			CapacityBits = 128;
		}
	}
}

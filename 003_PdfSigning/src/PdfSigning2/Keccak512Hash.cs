using Microsoft.Win32;

/// <summary>
/// Summary description for SHA3_512.
/// </summary>
namespace PdfSigning2 {
	/// <summary>
	/// Uses a 136-byte rate with a 512-bit output.
	/// </summary>
	internal class Keccak512Hash : KeccakHash {
		public Keccak512Hash() {
			HashSizeValue = 512;
			rateBytes = 136;
			CapacityBits = 256;
		}
	}
}

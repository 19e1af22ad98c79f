/*
 * Wraps an EdDSA algorithm id and rejects any id outside 3 to 6 with error 280.
 */
namespace PdfSigning2 {
	internal class EdDsaAlgorithm
	{
		int algorithmId;
		public EdDsaAlgorithm(int id) {
			if (id != 3 && id != 4 && id != 5 && id != 6) {
				throw new PdfSigning2.EngineException(280, "Invalid EdDSA algorithm.");
			}
			algorithmId = id;
		}

		public int GetAlgorithmId() {
			return algorithmId;
		}
	}
}

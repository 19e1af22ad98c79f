/*
 * Wraps an EdDSA algorithm id, and the constructor rejects any id outside 3 to 6 with a
 * PdfException.
 */
namespace PdfSigning
{
	internal class EdDsaAlgorithm
	{
		private int algorithmId;

		public EdDsaAlgorithm(int algorithmId)
		{
			if (algorithmId != 3 && algorithmId != 4 && algorithmId != 5 && algorithmId != 6)
			{
				throw new PdfException(280, "Invalid EdDSA algorithm.");
			}
			this.algorithmId = algorithmId;
		}

		public int GetAlgorithmId()
		{
			return algorithmId;
		}
	}
}

/*
 * Stores EdDSA private key bytes together with their algorithm as a KeyParameters object.
 */
namespace PdfSigning
{
	internal class EdDsaPrivateKeyBase : KeyParameters
	{
		private EdDsaAlgorithm algorithm;

		private byte[] keyBytes;

		public EdDsaPrivateKeyBase(byte[] keyBytes, EdDsaAlgorithm algorithm)
		{
			this.algorithm = algorithm;
			this.keyBytes = keyBytes;
		}
	}
}

/*
 * Stores EdDSA public key bytes together with their algorithm as a KeyParameters object.
 */
namespace PdfSigning
{
	internal class EdDsaPublicKeyBase : KeyParameters
	{
		private EdDsaAlgorithm algorithm;

		private byte[] keyBytes;

		public EdDsaPublicKeyBase(byte[] keyBytes, EdDsaAlgorithm algorithm)
		{
			this.algorithm = algorithm;
			this.keyBytes = keyBytes;
		}
	}
}

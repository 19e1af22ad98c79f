/*
 * Pairs raw EdDSA private key bytes with their algorithm as an asymmetric key parameter.
 */
namespace PdfSigning2 {
	internal class EdDsaPrivateKeyParams : AsymmetricKeyParameter
	{
		PdfSigning2.EdDsaAlgorithm algorithm;
		byte[] keyBytes;
		public EdDsaPrivateKeyParams(byte[] key, PdfSigning2.EdDsaAlgorithm keyAlgorithm) {
			algorithm = keyAlgorithm;
			keyBytes = key;
		}
	}
}

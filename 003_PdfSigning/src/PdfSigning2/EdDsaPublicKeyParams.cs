/*
 * Pairs raw EdDSA public key bytes with their algorithm as an asymmetric key parameter.
 */
namespace PdfSigning2 {
	internal class EdDsaPublicKeyParams : AsymmetricKeyParameter
	{
		PdfSigning2.EdDsaAlgorithm algorithm;
		byte[] keyBytes;
		public EdDsaPublicKeyParams(byte[] key, PdfSigning2.EdDsaAlgorithm keyAlgorithm) {
			algorithm = keyAlgorithm;
			keyBytes = key;
		}
	}
}

/*
 * Represents a private EdDSA key by its raw private bytes, optional public bytes, a curve name and
 * the algorithm. GetBytes encodes them as a NamedBlob under the OID from EdDsaKeyData.GetOid.
 */
namespace PdfSigning2 {
	internal class EdDsaPrivateKey : IPdfObject, IBytesProvider
	{
		byte[] privateKeyBytes;
		byte[] publicKeyBytes;
		string curveName;
		EdDsaAlgorithm algorithm;
		public EdDsaPrivateKey(byte[] privateBytes, byte[] publicBytes, string name, EdDsaAlgorithm keyAlgorithm) {
			algorithm = keyAlgorithm;
			privateKeyBytes = privateBytes;
			publicKeyBytes = publicBytes;
			curveName = name;
		}

		/// <summary>
		/// Bits are counted from the raw byte length, so 32 bytes give 256.
		/// </summary>
		public int GetKeySize() {
			if (privateKeyBytes != null) {
				return privateKeyBytes.Length * 8;
			}
			return 0;
		}

		public byte[] GetBytes() {
			return new NamedBlob() {name = PdfSigning2.EdDsaKeyData.GetOid(algorithm.GetAlgorithmId()), valueBytes = privateKeyBytes, extraBytes = publicKeyBytes}.GetEncoded();
		}

		public byte[] GetPrivateKeyBytes() {
			return privateKeyBytes;
		}

		public EdDsaAlgorithm GetAlgorithmParams() {
			return algorithm;
		}

		public string GetCurveName() {
			return curveName;
		}

		public string GetAlgorithm() {
			return "EdDSA";
		}

		public string GetFormat() {
			return "";
		}
	}
}

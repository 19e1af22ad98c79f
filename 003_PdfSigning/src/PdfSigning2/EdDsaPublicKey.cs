/*
 * Represents a public EdDSA key by its raw key bytes and algorithm. GetBytes writes them with the
 * algorithm OID as an AlgorithmWithBitString, and equality compares the bytes alone.
 */
namespace PdfSigning2 {
	internal class EdDsaPublicKey : PdfSigning2.EcParameters, PdfSigning2.IBytesProvider
	{
		byte[] publicKeyBytes;
		PdfSigning2.EdDsaAlgorithm algorithm;
		public EdDsaPublicKey(byte[] keyBytes, PdfSigning2.EdDsaAlgorithm keyAlgorithm) {
			algorithm = keyAlgorithm;
			publicKeyBytes = keyBytes;
		}

		/// <summary>
		/// Size in bits comes from the byte length, so 32 bytes give 256; with no bytes it is 0.
		/// </summary>
		public int GetKeySize() {
			if (publicKeyBytes != null) {
				return publicKeyBytes.Length * 8;
			}
			return 0;
		}

		public byte[] GetBytes() {
			return new AlgorithmWithBitString() {AlgorithmOid = PdfSigning2.EdDsaKeyData.GetOid(algorithm.GetAlgorithmId()), KeyBits = publicKeyBytes}.GetEncoded();
		}

		public PdfSigning2.EdDsaAlgorithm GetAlgorithmParams() {
			return algorithm;
		}

		public byte[] GetPublicKeyBytes() {
			return publicKeyBytes;
		}

		public string GetAlgorithm() {
			return "EdDSA";
		}

		public string GetFormat() {
			return "";
		}

		/// <summary>
		/// The algorithm is not compared, so equal bytes under different algorithm ids count as the
		/// same key.
		/// </summary>
		public override bool Equals(object other) {
			if (!(other is PdfSigning2.EdDsaPublicKey)) {
				return false;
			}
			EdDsaPublicKey otherKey = (EdDsaPublicKey)other;
			return PdfSigning2.ByteBuffer2.AreEqual(GetPublicKeyBytes(), otherKey.GetPublicKeyBytes());
		}

		/// <summary>
		/// Built from the key bytes Equals compares, so equal keys hash alike.
		/// </summary>
		public override int GetHashCode() {
			System.HashCode hash = new System.HashCode();
			hash.AddBytes(publicKeyBytes ?? new byte[0]);
			return hash.ToHashCode();
		}
	}
}

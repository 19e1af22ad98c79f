/*
 * Holds raw EdDSA key bytes with an algorithm id and name, and builds EdDsaPublicKey and
 * EdDsaPrivateKey objects from them.
 */
using System;

namespace PdfSigning2 {
	internal class EdDsaKeyData : KeyDataBase
	{
		public int AlgorithmId;
		public byte[] PublicKeyBytes;
		public byte[] PrivateKeyBytes;
		public string AlgorithmName;
		/// <summary>
		/// This constructor leaves KeyType at 0 until InitializeEdDsaKey runs; the other
		/// constructor calls it at once.
		/// </summary>
		public EdDsaKeyData() {}

		public EdDsaKeyData(int algorithmId, byte[] publicKeyBytes, byte[] privateKeyBytes, string algorithmName, string provider) {
			AlgorithmId = algorithmId;
			PublicKeyBytes = publicKeyBytes;
			PrivateKeyBytes = privateKeyBytes;
			AlgorithmName = algorithmName;
			InitializeEdDsaKey(provider);
		}
		/// <summary>
		/// Prefers the public key's length, so 32 public bytes give 256; it falls back to the
		/// private key, then to 0.
		/// </summary>
		public override int GetKeySize() {
			if (PublicKey != null) {
				return ((EdDsaPublicKey)PublicKey).GetKeySize();
			}
			if (PrivateKey != null) {
				return ((EdDsaPrivateKey)PrivateKey).GetKeySize();
			}
			return 0;
		}

		/// <summary>
		/// Needs at least one byte array. The algorithm id is checked outside the try, so an id
		/// outside 3 to 6 throws EdDsaAlgorithm's own error instead of the wrapped one.
		/// </summary>
		public void InitializeEdDsaKey(string provider) {
			if (PrivateKeyBytes == null && PublicKeyBytes == null) {
				throw new PdfSigning2.EngineException("EdDsa key data contained no public or private values.");
			}
			KeyType = 4;
			PdfSigning2.EdDsaAlgorithm algorithm = new PdfSigning2.EdDsaAlgorithm(AlgorithmId);
			try {
				if (PublicKeyBytes != null) {
					PublicKey = new PdfSigning2.EdDsaPublicKey(PublicKeyBytes, algorithm);
				}
				if (PrivateKeyBytes != null) {
					PrivateKey = new PdfSigning2.EdDsaPrivateKey(PrivateKeyBytes, PublicKeyBytes, AlgorithmName, algorithm);
				}
			}
			catch(System.Exception) {
				throw new PdfSigning2.EngineException(280, "Could not validate EdDSA key data.");
			}
		}

		/// <summary>
		/// Only ids 3 and 4 have an OID; ids 5, 6 and any others give an empty string.
		/// </summary>
		public static string GetOid(int algorithmId) {
			if (algorithmId == 3) {
				return "1.3.101.112";
			}
			if (algorithmId == 4) {
				return "1.3.101.113";
			}
			return "";
		}
	}
}

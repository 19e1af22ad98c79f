/*
 * Holds raw EdDSA private key bytes together with the matching public bytes, key name and
 * algorithm. It encodes them as private key info through EdPrivateKeyEncoder, using the OID for
 * the algorithm id.
 */
namespace PdfSigning
{
	internal class EdDsaPrivateKey : AsymmetricKey, IDataSource
	{
		private byte[] privateKeyBytes;

		private byte[] publicKeyBytes;

		private string keyName;

		private EdDsaAlgorithm algorithm;

		public EdDsaPrivateKey(byte[] privateKeyBytes, byte[] publicKeyBytes, string keyName, EdDsaAlgorithm algorithm)
		{
			this.algorithm = algorithm;
			this.privateKeyBytes = privateKeyBytes;
			this.publicKeyBytes = publicKeyBytes;
			this.keyName = keyName;
		}

		public int GetKeySize()
		{
			if (privateKeyBytes != null)
			{
				// The size is the private byte count times eight, so a 32-byte key gives 256.
				return privateKeyBytes.Length * 8;
			}
			return 0;
		}

		public byte[] GetBytes()
		{
			// The public bytes go in as given and may be null when only private data was supplied.
			return new EdPrivateKeyEncoder
			{
				AlgorithmOid = EdDsaKeyData.GetOidForAlgorithm(algorithm.GetAlgorithmId()),
				PrivateKeyBytes = privateKeyBytes,
				PublicKeyBytes = publicKeyBytes
			}.GetEncodedBytes();
		}

		public byte[] GetPrivateKeyBytes()
		{
			return privateKeyBytes;
		}

		public EdDsaAlgorithm GetAlgorithm()
		{
			return algorithm;
		}

		public string GetKeyName()
		{
			return keyName;
		}

		public string GetAlgorithmName()
		{
			return "EdDSA";
		}

		public string GetEncodedParameters()
		{
			return "";
		}
	}
}

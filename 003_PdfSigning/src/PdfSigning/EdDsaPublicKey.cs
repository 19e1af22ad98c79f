/*
 * Holds raw EdDSA public key bytes with their algorithm and encodes them through NamedKeyEncoding
 * under the algorithm's OID. Equality and hashing depend on the key bytes alone, so two keys with
 * the same bytes but different algorithms compare equal.
 */
namespace PdfSigning
{
	internal class EdDsaPublicKey : IPublicKeyInfo, IDataSource
	{
		private byte[] keyBytes;

		private EdDsaAlgorithm algorithm;

		public EdDsaPublicKey(byte[] keyBytes, EdDsaAlgorithm algorithm)
		{
			this.algorithm = algorithm;
			this.keyBytes = keyBytes;
		}

		public int GetKeySize()
		{
			if (keyBytes != null)
			{
				return keyBytes.Length * 8;
			}
			return 0;
		}

		public byte[] GetBytes()
		{
			return new NamedKeyEncoding
			{
				algorithmOid = EdDsaKeyData.GetOidForAlgorithm(algorithm.GetAlgorithmId()),
				parameterBytes = keyBytes
			}.GetEncodedBytes();
		}

		public EdDsaAlgorithm GetAlgorithm()
		{
			return algorithm;
		}

		public byte[] GetKeyBytes()
		{
			return keyBytes;
		}

		public string GetAlgorithmName()
		{
			return "EdDSA";
		}

		public string GetEncodedParameters()
		{
			return "";
		}

		public override bool Equals(object other)
		{
			if (!(other is EdDsaPublicKey))
			{
				return false;
			}
			EdDsaPublicKey otherKey = (EdDsaPublicKey)other;
			return ByteBuffer.AreEqual(GetKeyBytes(), otherKey.GetKeyBytes());
		}

		/// <summary>
		/// The hash is taken from the key bytes only, so equal keys hash alike.
		/// </summary>
		public override int GetHashCode()
		{
			byte[] bytes = GetKeyBytes();
			int hash = 0;
			if (bytes != null)
			{
				foreach (byte b in bytes)
				{
					// Each byte is folded in as hash * 31 + b with overflow allowed; bytes {1, 2}
					// give 1 and then 33, and null bytes give 0.
					hash = unchecked(hash * 31 + b);
				}
			}
			return hash;
		}
	}
}

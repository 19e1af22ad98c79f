/*
 * Holds EdDSA key bytes with an algorithm id and a key name, and InitializeKeys turns them into
 * EdDsaPublicKey and EdDsaPrivateKey objects. The five-argument constructor calls it at once. With
 * the empty constructor the caller fills the fields and calls it, and KeyType is set to 4 only
 * there.
 */
namespace PdfSigning
{
	internal class EdDsaKeyData : AsymmetricKeyBase
	{
		public int AlgorithmId;

		public byte[] PublicKeyBytes;

		public byte[] PrivateKeyBytes;

		public string KeyName;

		public EdDsaKeyData()
		{
		}

		public EdDsaKeyData(int algorithmId, byte[] publicKeyBytes, byte[] privateKeyBytes, string keyName, string provider)
		{
			AlgorithmId = algorithmId;
			PublicKeyBytes = publicKeyBytes;
			PrivateKeyBytes = privateKeyBytes;
			KeyName = keyName;
			InitializeKeys(provider);
		}

		public override int GetKeySize()
		{
			if (PublicKey != null)
			{
				return ((EdDsaPublicKey)PublicKey).GetKeySize();
			}
			if (PrivateKey != null)
			{
				return ((EdDsaPrivateKey)PrivateKey).GetKeySize();
			}
			return 0;
		}

		public void InitializeKeys(string provider)
		{
			if (PrivateKeyBytes == null && PublicKeyBytes == null)
			{
				throw new PdfException("EdDsa key data contained no public or private values.");
			}
			KeyType = 4;
			// The algorithm is built outside the try, so a bad id surfaces as the
			// invalid-algorithm error rather than the generic validation error.
			EdDsaAlgorithm algorithm = new EdDsaAlgorithm(AlgorithmId);
			try
			{
				if (PublicKeyBytes != null)
				{
					PublicKey = new EdDsaPublicKey(PublicKeyBytes, algorithm);
				}
				if (PrivateKeyBytes != null)
				{
					PrivateKey = new EdDsaPrivateKey(PrivateKeyBytes, PublicKeyBytes, KeyName, algorithm);
				}
			}
			catch (System.Exception)
			{
				throw new PdfException(280, "Could not validate EdDSA key data.");
			}
		}

		/// <summary>
		/// Only ids 3 and 4 have an OID here; any other id, 5 and 6 included, yields an empty
		/// string.
		/// </summary>
		public static string GetOidForAlgorithm(int algorithmId)
		{
			if (algorithmId == 3)
			{
				return "1.3.101.112";
			}
			if (algorithmId == 4)
			{
				return "1.3.101.113";
			}
			return "";
		}
	}
}

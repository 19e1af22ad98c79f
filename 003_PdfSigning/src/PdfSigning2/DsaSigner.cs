namespace PdfSigning2 {
	using System.Security.Cryptography;

	/// <summary>
	/// This is an implementation of <see cref="IDsaKeyProvider"/>
	/// backed by <see cref="ManagedDsa"/>.
	/// </summary>
	internal class DsaSigner : IDsaKeyProvider {

		/// <summary>
		/// Replaced by a fresh instance whenever new parameters are set.
		/// </summary>
		private ManagedDsa _dsa = new ManagedDsa();
		private DSAParameters _parameters;

		/// <summary>
		/// Sets the key parameters.
		/// </summary>
		/// <param name="key">the key parameters to load
		/// into the DSA instance.</param>
		public void SetDsaParameters(DSAParameters key) {
			// A fresh instance ensures no state from an earlier key remains.
			_dsa = new ManagedDsa();
			_dsa.ImportParameters(key);
			// The parameters are kept so GetDsaParameters returns what was imported.
			_parameters = key;
		}

		/// <summary>
		/// Retrieves the current key parameters.
		/// </summary>
		/// <returns>The current key parameters.</returns>
		public DSAParameters GetDsaParameters() {
			return _parameters;
		}

		/// <summary>
		/// Generates a key using the supplied bitSize
		/// param.
		/// </summary><param name="bitSize"></param>
		/// <returns>Returns the generated DSAParameters</returns>
		public DSAParameters ExportDsaParameters(int bitSize) {
			// The key size must be set before export, which generates a key of that size.
			_dsa.KeySize = bitSize;
			return _dsa.ExportParametersWithGeneration(true, false);
		}

		/// <summary>
		/// Resets the DSA instance.
		/// </summary>
		public void ClearDsaKey() {
			_dsa.Reset();
		}

		/// <summary>
		/// Signs the data using the IDsaKeyProvider
		/// </summary><param name="data">The data to be signed</param><param name="hashAlg">The algorithm to use in hashing the data.</param><param name="options">extra options for the signing operation.</param>
		public byte[] SignDsaData(byte[] data, string hashAlg, int options) {
			// The options select the signature format and are applied before each signing call.
			_dsa.SetSignatureFormat(options); //set some options
			return _dsa.SignHashWithAlgorithm(data, hashAlg);
		}
		
		/// <summary>
		/// Verifies the signature used the specified hash algorithm.
		/// </summary>
		/// <param name="signature">The signature to verify</param>
		/// <param name="hash">The byte array containing the hash.</param>
		/// <param name="hashAlg">The hash algorithm to use in verifying.</param>
		public bool VerifyDsaData(byte[] signature, byte[] hash, string hashAlg) {
			return _dsa.VerifyHashWithAlgorithm(hash, hashAlg, signature);
		}

	}
}

namespace PdfSigning2 {
	using System.Security.Cryptography;

	/// <summary>
	/// This is an implementation of <see cref="IRsaKeyProvider"/>
	/// backed by <see cref="ManagedRsa"/>.
	/// </summary>
	internal class RsaSigner : IRsaKeyProvider {
		private RSAParameters _parameters;
		private ManagedRsa _rsa = new ManagedRsa();

		/// <summary>
		/// Sets the key parameters.
		/// </summary>
		/// <param name="key">the key parameters to load
		/// into the RSA instance.</param>
		public void SetRsaParameters(RSAParameters key) {
			// A fresh instance ensures no earlier key survives an import.
			_rsa = new ManagedRsa();
			_rsa.ImportParameters(key);
			// The parameters are kept so GetRsaParameters returns what was imported.
			_parameters = key;
		}

		/// <summary>
		/// Retrieves the current key parameters.
		/// </summary>
		/// <returns>The current key parameters.</returns>
		public RSAParameters GetRsaParameters() {
			return _parameters;
		}

		/// <summary>
		/// Generates a key using the supplied bitSize
		/// param.
		/// </summary><param name="bitSize"></param>
		/// <returns>Returns the generated RSAParameters</returns>
		public RSAParameters ExportRsaParameters(int bitSize) {
			// The key size is set before the export that generates the key.
			_rsa.KeySize = bitSize;
			return _rsa.ExportKeyParameters(true , false);
		}

		/// <summary>
		/// Resets the keys of the RSA instance.
		/// </summary>
		public void ClearRsaKey() {
			_rsa.ResetKeys();
		}

		/// <summary>
		/// Encrypts the data with the RSA key.
		/// </summary>
		public byte[] EncryptRsaData(byte[] data, bool useOAEP, byte[] label, string hashAlgorithm, string mgf1HashAlgorithm) {
            return _rsa.EncryptCore(data, useOAEP, label, hashAlgorithm, mgf1HashAlgorithm);
		}
		
		/// <summary>
		/// Verifies the signature using the
		/// specified hash algorithm.
		/// </summary><param name="signature">The signature to verify</param><param name="hash">The byte array containing the hash.</param>
		/// <param name="hashAlgorithm">The hash algorithm to use in verifying.</param>
		/// <param name="options">The option to use.</param>
		public bool VerifyRsaData(byte[] signature, byte[] hash, string hashAlgorithm, bool useOAEP, string mgf1HashAlgorithm, int options, bool pkcs11) {
            return _rsa.VerifyHashCore(hash, hashAlgorithm, signature, useOAEP, mgf1HashAlgorithm, options, pkcs11);
		}

		/// <summary>
		/// Decrypts the data with the RSA key.
		/// </summary>
		public byte[] DecryptRsaData(byte[] data, bool useOAEP, byte[] label, string hashAlgorithm, string mgf1HashAlgorithm) {      
           return _rsa.DecryptCore(data, useOAEP, label, hashAlgorithm, mgf1HashAlgorithm);
        }

        public byte[] SignRsaData(byte[] toBeSigned, string hashAlgorithm, bool useOAEP, string mgf1HashAlgorithm, int version, bool useCache) {      
            // useCache picks the padded hash signing; otherwise the raw-hash path is used, which
            // does not take hashAlgorithm.
            if (useCache) {
                return _rsa.SignHashPadded(toBeSigned, hashAlgorithm, useOAEP, mgf1HashAlgorithm, version);
            } else {             
                return _rsa.SignRawHash(toBeSigned, useOAEP, mgf1HashAlgorithm, version);
            }
        }
	}
}

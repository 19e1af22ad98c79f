namespace PdfSigning2 {
	/// <summary>
	/// This is an implementation of <see cref="ICryptoKeyProvider"/>
	/// backed by <see cref="EccAlgorithm"/>.
	/// </summary>
	internal class WrappedCipher : ICryptoKeyProvider {
		
		private EccAlgorithm _ecc = new EccAlgorithm();

		/// <summary>
		/// Sets the key parameters.
		/// </summary>
		/// <param name="key">the key parameters to load
		/// into the EC instance.</param>
		public void SetKeyHandle(CurveNames key) {
			// A fresh instance ensures no earlier key survives an import.
			_ecc = new EccAlgorithm();
			_ecc.ImportParameters(key);
		}
		
		/// <summary>
		/// Resets the EC key parameters.
		/// </summary>
		public void ResetKeyState() {
			_ecc.GetParameters().Clear();
		}

		/// <summary>
		/// Retrieves the key.
		/// </summary>
		/// <returns></returns>
		public CurveNames GetKeyHandle() {
			return _ecc.GetParameters();
		}

		/// <summary>
		/// Generates a key using the supplied bitSize param.
		/// </summary><param name="bitSize">The bitsize of the key to generate</param>
		/// <returns>the newly generated key</returns>
		public CurveNames GetKeyHandleAt(int bitSize) {
			// The curve size must be set before the export that generates the key.
			if (_ecc.GetCurveSize() != bitSize) {
				_ecc = new EccAlgorithm();
			}
			_ecc.SetCurveSize(bitSize);
			return _ecc.ExportParameters(true);
		}

		/// <summary>
		/// Sets the signature format.
		/// </summary><param name="format">the format to use.</param>
		public void SetSignatureOutputFormat(int format) {
			_ecc.SetSignatureFormat(format);
		}
		
		/// <summary>
		/// Signs the hash
		/// </summary><param name="hash">the hash to sign.</param>
		/// <returns>The signed data</returns>
		public byte[] EncryptKeyData(byte[] hash) {
			return _ecc.SignHash(hash);
		}

		/// <summary>
		/// Verifies the specified signature.
		/// </summary><param name="hash">the hash of the data that was signed</param>
		/// <param name="signature">The signature to verify</param>
		/// <returns>Returns whether the hash and signature combo
		/// match.</returns>
		public bool VerifyKeyData(byte[] hash, byte[] signature) {
			return _ecc.VerifyHash(hash, signature);
		}

		/// <summary>
		/// Signs a message with EdDSA.
		/// </summary>
		public byte[] WrapKey(byte[] message, bool preHashed, byte[] context) {
			return _ecc.EddsaSign(message, preHashed, context);
		}

		/// <summary>
		/// Verifies an EdDSA signature.
		/// </summary>
		public bool UnwrapKey(byte[] message, byte[] signature, bool preHashed, byte[] context) {
			return _ecc.EddsaVerify(message, signature, preHashed, context);
		}

		public byte[] DeriveKeyMaterial(CurveNames publicKey, int keyBits, byte[] sharedInfo, byte[] partyUInfo, byte[] partyVInfo) {
			return _ecc.DeriveKeyMaterial(publicKey, keyBits, sharedInfo, partyUInfo, partyVInfo);
		}

        public byte[] AgreeSharedSecret(CurveNames publicKey, string hashAlg, byte[] algorithmId, byte[] partyUInfo, byte[] partyVInfo, byte[] suppPubInfo, byte[] suppPrivInfo) {
            return _ecc.DeriveKeyConcatenation(publicKey, hashAlg, algorithmId, partyUInfo, partyVInfo, suppPubInfo, suppPrivInfo);
        }
	} //end of class 
} //end of namespace

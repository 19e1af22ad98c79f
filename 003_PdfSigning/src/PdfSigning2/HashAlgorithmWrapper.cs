namespace PdfSigning2 {
	using System;
	using System.Security.Cryptography;


	/// <summary>
	/// This class is used for hash algorithms
	/// that take no keys. It implements the
	/// <see cref="IPdfBuffer"/> interface.
	/// </summary>
	internal class HashAlgorithmWrapper : IPdfBuffer {

		// The hash algorithm.
		private HashAlgorithm _hash;

		// The computed hash value.
		private byte[] _hashValue = new byte[0];
		
		/// <summary>
		/// Sets the hash algorithm to use.
		/// </summary><param name="hashAlg">The hash algorithm to use.</param>
		public void SetBufferName(string hashAlg) {
			// Matching is case-insensitive and culture-invariant, so "SHA-256" and "sha-256" both
			// select the same class.
			string name = hashAlg.ToLower(System.Globalization.CultureInfo.InvariantCulture);
			if (name.Equals("sha1") || name.Equals("sha-1")) {
				_hash = new Sha1Hash(); 
			} else if (name.Equals("md2")) {
				_hash = new Md2Hash();
			} else if (name.Equals("md4")) {
				_hash = new Md4Hash();
			} else if (name.Equals("md5")) {
				_hash = new Md5Hash();
			} else if (name.Equals("md5sha1")) {
				_hash = new Md5Sha1Hash();
			} else if (name.Equals("sha224") || name.Equals("sha-224")) {
				_hash = new Sha224Hash();
			} else if (name.Equals("sha256") || name.Equals("sha-256")) {
				_hash = new Sha256Base();
			} else if (name.Equals("sha384") || name.Equals("sha-384")) {
				_hash = new Sha384Hash();
			} else if (name.Equals("sha512") || name.Equals("sha-512")) {
				_hash = new Sha512Hash();
			} else if (name.Equals("sha512/224") || name.Equals("sha-512/224")) {
				_hash = new Sha512224Hash();
			} else if (name.Equals("sha512/256") || name.Equals("sha-512/256")) {
				_hash = new Sha512256Hash();
			} else if (name.Equals("ripemd160") || name.Equals("ripemd-160") || name.Equals("md160")) {
				_hash = new Ripemd160Hash();
			} else if (name.Equals("sha3_224") || name.Equals("sha3-224")) {
				_hash = new Sha3224Hash();
			} else if (name.Equals("sha3_256") || name.Equals("sha3-256")) {
				_hash = new Sha3256Hash();
			} else if (name.Equals("sha3_384") || name.Equals("sha3-384")) {
				_hash = new Sha3384Hash();
			} else if (name.Equals("sha3_512") || name.Equals("sha3-512")) {
				_hash = new KeccakBase();
			} else if (name.Equals("keccak224")) {
				_hash = new Sha3224Hash();
				((Sha3224Hash)_hash).SetSha3Suffix(true);
			} else if (name.Equals("keccak256")) {
				_hash = new Sha3256Hash();
				((Sha3256Hash)_hash).SetSha3Suffix(true);
			} else if (name.Equals("keccak384")) {
				_hash = new Sha3384Hash();
				((Sha3384Hash)_hash).SetSha3Suffix(true);
			} else if (name.Equals("keccak512")) {
				_hash = new KeccakBase();
				((KeccakBase)_hash).SetSha3Suffix(true);
			} else if (name.Equals("shake256")) {
				_hash = new Keccak512Hash();
			} else if (name.Equals("shake128")) {
				_hash = new Keccak256Hash();
			} else if (name.Equals("blake2b")) {
				_hash = new Blake2bHash();
			} else if (name.Equals("blake2s")) {
				_hash = new Blake2sHash();
			} else
				throw new System.Security.Cryptography.CryptographicException("Could not create hash algorithm: \"" + hashAlg + "\" not supported.");
			
			// The new algorithm is initialised before any data is appended.
			_hash.Initialize(); //requires initialization
		}

		/// <summary>
		/// Hashes a block of the data provided.
		/// </summary>
		/// <param name="data">the data to hash</param>
		/// <param name="start">the offset into the data</param>
		/// <param name="count">the amount of data to hash</param>
		/// <param name="isFinal">If true, will finalize the hash.</param>
		public void AppendBuffer(byte[] data, int start, int count, bool isFinal) {
			if (isFinal) {
				// Only the final call stores a value; until then GetBufferData returns the earlier
				// value or an empty array.
				_hash.TransformFinalBlock(data, start, count);
				_hashValue = _hash.Hash;
			} else {
				_hash.TransformBlock(data, start, count, null, 0);
			}
		}

		/// <summary>
		/// Resets the hash 
		/// </summary>
		public void ClearBuffer() {
			_hash.Initialize();
			// The stored result is cleared with the state, so no old hash is returned after a
			// reset.
			_hashValue = new byte[0]; //release memory
		}

		/// <summary>
		/// Gets the hash of the data hashed since initialization.
		/// </summary>
		/// <returns>the computed hash</returns>
		public byte[] GetBufferData() {
			return _hashValue;
		}

		public IPdfBuffer Clone() {
			HashAlgorithmWrapper clone = new HashAlgorithmWrapper();
			try {
				// Only these types can be cloned; any other algorithm ends in an EngineException.
				if ((object)_hash is Md5Hash) {
					clone._hash = (HashAlgorithm)((Md5Hash)_hash).CloneState();
				} else if ((object)_hash is Sha1Hash) {
					clone._hash = (HashAlgorithm)((Sha1Hash)_hash).CloneState();
				} else if ((object)_hash is Sha256Base) {
					clone._hash = (HashAlgorithm)((Sha256Base)_hash).CloneState();
				} else if ((object)_hash is Sha512Hash) {
					clone._hash = (HashAlgorithm)((Sha512Hash)_hash).Clone();
				} else if ((object)_hash is Ripemd160Hash) {
					clone._hash = (HashAlgorithm)((Ripemd160Hash)_hash).CloneState();
				} else if ((object)_hash is Sha3256Hash) {
					clone._hash = (HashAlgorithm)((Sha3256Hash)_hash).CloneState();
				} else if ((object)_hash is KeccakBase) {
					clone._hash = (HashAlgorithm)((KeccakBase)_hash).CloneState();
				} else {
					throw new EngineException("Cannot create hash algorithm.");
				}
			} catch (Exception ex) {
				// Failures, including the unsupported-type case above, come out wrapped in
				// EngineException.
				throw new EngineException(ex);
			}
			return clone;
		}
	}
}

namespace PdfSigning2 {
	using System;
	using System.Security.Cryptography;


	/// <summary>
	/// This class implements <see cref="IStreamBuffer"/>
	/// and provides the ability to use Keyed Hashes.
	/// </summary>
	internal class KeyedHashWrapper : IStreamBuffer {

		/// <summary>
		/// The keyed hasher.
		/// </summary>
		private KeyedHashAlgorithm _hasher;

		// The computed hash value.
		private byte[] _hashValue = new byte[0];

		/// <summary>
		/// Sets the hash algorithm to use.
		/// 
		/// </summary><param name="hashAlgId">The name of the hash algoritm to use.</param>
		/// <param name="key">the secret key to use in the keyed hash</param>
		public void WriteChunk(string hashAlgId, byte[] key) {
			// Names are matched case-insensitively; unknown names throw CryptographicException.
			string name = hashAlgId.ToLower(System.Globalization.CultureInfo.InvariantCulture);
			if (name.Equals("hmacsha1")) {
				_hasher = new HmacSha1(key); 
			} else if (name.Equals("hmacmd5")) {
				_hasher = new HmacMd5(key);
			} else if (name.Equals("hmacsha256")) {
				_hasher = new HmacSha256(key);
			} else if (name.Equals("hmacsha224")) {
				_hasher = new HmacSha224(key);
			} else if (name.Equals("hmacsha384")) {
				_hasher = new HmacSha384(key);
			} else if (name.Equals("hmacsha512")) {
				_hasher = new HmacSha512(key);
			} else if (name.Equals("hmacripemd160")) {
				_hasher = new HmacRipemd160(key);
			} else if (name.Equals("hmacblake2s")) {
				_hasher = new HmacBlake2s(key);
			} else
				throw new System.Security.Cryptography.CryptographicException("Could not create keyed hash algorithm: \"" + hashAlgId + "\" not supported.");
			
			_hasher.Initialize(); //requires initialization
		}

		/// <summary>
		/// Hashes a block of the data provided.
		/// 
		/// </summary><param name="data">the data to hash</param>
		/// <param name="start">the offset into the data</param>
		/// <param name="count">the amount of data to hash</param>
		/// <param name="isFinal">If true, will finalize the hash.</param>
		public void ReadChunk(byte[] data, int start, int count, bool isFinal) {
			if (isFinal) {
				// The result is only stored on the final call; ToByteArray returns it afterwards.
				_hasher.TransformFinalBlock(data, start, count);
				_hashValue = _hasher.Hash;
			} else {
				_hasher.TransformBlock(data, start, count, null, 0);
			}
		}

		/// <summary>
		/// Resets the hash 
		/// </summary>
		public void Reset() {
			_hasher.Initialize();
			// Reset also drops the stored result, so the key is kept but no old tag is returned.
			_hashValue = new byte[0]; //release memory
		}

		/// <summary>
		/// Gets the hash of the data hashed since initialization.
		/// </summary>
		/// <returns>the computed hash</returns>
		public byte[] ToByteArray() {
			return _hashValue;
		}
	} //end of class KeyedHashWrapper
} //end of namespace

namespace PdfSigning2 {
	using System;
	using System.Security.Cryptography;

	/// <summary>
	/// A class to Implement PKCS#5 v2.0
	/// Password Based Key Derivation Function #2
	/// </summary>
	internal class Pbkdf2KeyDeriver {

		/// <summary>
		/// The error code used when the requested key is too long
		/// </summary>
		public const int DerivedKeyTooLongCode = 200;

		/// <summary>
		/// The name of the keyed hash algorithm
		/// </summary>
		private String _algorithmName = "HMACSHA1"; //the default
		/// <summary>
		/// Gets/sets the name of the keyed hash algorithm.
		/// </summary>
		public string GetAlgorithmName() { return _algorithmName; }
		public void SetAlgorithmName(string value) { _algorithmName = value; }

		/// <summary>
		/// The password
		/// </summary>
		private byte[] _secretKey = new byte[0];

		/// <summary>
		/// Gets/sets the password, which is the PIN or private key
		/// for the password based key derivation
		/// </summary>
		public byte[] GetSecretKey() { return _secretKey; }
		public void SetSecretKey(byte[] value) { _secretKey = value; }

		/// <summary>
		/// The salt
		/// </summary>
		private byte[] _salt = new byte[0];
		public byte[] GetSalt() { return _salt; }
		public void SetSalt(byte[] value) { _salt = value; }

		/// <summary>
		/// The number of iterations to run the key deriviation function through
		/// </summary>
		private int _iterationCount;
		public int GetIterationCount() { return _iterationCount; }
		public void SetIterationCount(int value) { _iterationCount = value; }

		/// <summary>
		/// The number of bits requested by the calling function
		/// </summary>
		private int _derivedKeyBits;
		public int GetDerivedKeyBits() { return _derivedKeyBits; }
		public void SetDerivedKeyBits(int value) { _derivedKeyBits = value; }

		/// <summary>
		/// Gets the derived key bytes.
		/// </summary>
		/// <returns></returns>
		public byte[] Derive() {
			// The hash name is resolved to a keyed hash algorithm on each call.
			return DeriveCore(CryptoHelpers.CreateKeyedHashAlgorithm(GetAlgorithmName()), GetSecretKey(), GetSalt(), GetIterationCount(), GetDerivedKeyBits());
		}

		private byte[] _derivedKey;

		/// <summary>
		/// Gets the derived key bytes.
		/// </summary>
		/// <returns></returns>
		public byte[] DeriveCore(KeyedHashAlgorithm prf, byte[] password, byte[] salt, int iterations, int keyLength) {
			// keyLength arrives in bits and is turned into bytes; e.g. 256 bits gives 32 bytes,
			// and bits beyond a whole byte are dropped.
			keyLength /= 8;
			int hashLength = CryptoHelpers.GetHashSize(prf)/8;
			_derivedKey = new byte[keyLength];

			// The limit (2^32 - 1) block lengths comes from the 32-bit block counter below.
			if (keyLength > ((Math.Pow(2, 32) - 1) * hashLength)) {
				throw new EngineException(DerivedKeyTooLongCode, "derived key too long");
			}
			// Null password or salt is treated as empty.
			if (password == null) { password = _empty; }
			if (salt == null) { salt = _empty; }

			// e.g. 32 bytes with a 20-byte hash needs 2 blocks, 40 bytes produced and the first 32
			// kept.
			int blockCount = CeilingDivide(keyLength, hashLength);
			byte[] blocks = new byte[blockCount * hashLength];

			for (int i = 0, pos = 0; i < blockCount; i++, pos += hashLength) {
				DeriveBlock(prf, password, salt, iterations, i, blocks, pos);
			}

			SystemUtilities.CopyBytes(blocks, 0, _derivedKey, 0, keyLength);
			return _derivedKey;
		}

		private static void DeriveBlock(KeyedHashAlgorithm prf, byte[] password, byte[] salt, int iterations, int blockIndex, byte[] output, int outputOffset) {
			// Block numbers are written big-endian after the salt, starting at 1.
			blockIndex ++; // block numbers start at 1
			byte[] u = new byte[salt.Length + 4];
			SystemUtilities.CopyBytes(salt, 0, u, 0, salt.Length);
			u[salt.Length] = (byte) ((blockIndex & 0xff000000L) >> 24);
			u[salt.Length + 1] = (byte) ((blockIndex & 0x00ff0000L) >> 16);
			u[salt.Length + 2] = (byte) ((blockIndex & 0x0000ff00L) >> 8);
			u[salt.Length + 3] = (byte) ((blockIndex & 0x000000ffL));

			byte[] block = new byte[CryptoHelpers.GetHashSize(prf) / 8];
			// Each round re-keys the PRF with the password and XORs the output into the block;
			// iterations of 0 leave the block all zero.
			for (int i = 0; i < iterations; i++) {
				prf.Initialize();
				CryptoHelpers.SetKeyedHashKey(prf, password);
				prf.TransformFinalBlock(u, 0, u.Length);
				// Each round's output becomes the next round's input.
				u = CryptoHelpers.GetHashValue(prf);
				XorInto(block, u);
			}
			SystemUtilities.CopyBytes(block, 0, output, outputOffset, block.Length);
		}

		/// <summary>
		/// xor's two byte arrays together, modifying the first one.
		/// </summary>
		/// <param name="first">the first array</param>
		/// <param name="second">the second array</param>
		private static void XorInto(byte[] first, byte[] second) {
			for (int i = 0; i < first.Length; i++) {
				first[i] ^= second[i];
			}
		}

		/// <summary>
		/// A global array to be used for any null arrays passed in
		/// </summary>
		private static byte[] _empty= new byte[0];

		/// <summary>
		/// Gets the number of blocks needed for the requested key length.
		/// </summary>
		/// <param name="length">the number of bytes requested</param>
		/// <param name="size">the size of each block</param>
		/// <returns>length/size, rounded up</returns>
		private int CeilingDivide(int length, int size) {
			// e.g. length 33, size 16 gives 2 + 1 = 3.
			return length/size + (length % size > 0 ? 1 : 0);
		}
	}// end of class Pbkdf2KeyDeriver
}

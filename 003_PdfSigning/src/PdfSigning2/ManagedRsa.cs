/*
 * Implements RSA in managed code on top of the BigNumber type. It covers raw modular
 * exponentiation with the public or private key, PKCS#1 v1.5 and OAEP encryption padding, PKCS#1
 * v1.5 and PSS signature padding, and key import, export and generation. Each padding routine
 * builds or checks a block of the modulus byte length and then calls PublicOperation or
 * PrivateOperation. The key fields are shared state: ImportParameters fills them, a generator
 * fills them on demand from ExportParameters or ExportKeyParameters, and ResetKeys clears them.
 * The public Sign, Verify, Encrypt and Decrypt wrappers only pick the padding and resolve the hash
 * before reaching those routines.
 */
using System;
using System.Security.Cryptography;

namespace PdfSigning2 {
	/// <summary>
	/// RSA subclass whose whole key lives in BigNumber fields. Encrypt, decrypt, sign and verify
	/// throw CryptographicException when the needed fields are unset; they do not generate a key.
	/// </summary>
	internal class ManagedRsa : RSA {
		public ManagedRsa () {
			// Allowed key sizes run from 384 to 4096 bits in steps of 8. KeySizeValue starts at
			// 1024 and is only replaced by ImportParameters; it fixes the output length of
			// PublicOperation and the size the generators aim for.
			LegalKeySizesValue = new KeySizes [] { new KeySizes (384, 4096, 8)	};
			KeySizeValue = 1024;
			return;
		}
		/// <summary>
		/// Fixed digests used as the OAEP label hash when no label is given. One is picked by hash
		/// output length in bytes (20, 28, 32, 48 or 64), and any other length falls back to the
		/// 20-byte table.
		/// </summary>
		private static byte [] EmptySha1 = {218, 57, 163, 238, 94, 107, 75, 13, 50, 85, 191, 239, 149, 96, 24, 144, 175, 216, 7, 9};
		private static byte [] EmptySha224 = {209, 74, 2, 140, 42, 58, 43, 201, 71, 97, 2, 187, 40, 130, 52, 196, 21, 162, 176, 31, 130, 142, 166, 42, 197, 179, 228, 47};
		private static byte [] EmptySha256 = {227, 176, 196, 66, 152, 252, 28, 20, 154, 251, 244, 200, 153, 111, 185, 36, 39, 174, 65, 228, 100, 155, 147, 76, 164, 149, 153, 27, 120, 82, 184, 85};
		private static byte [] EmptySha384 = {56, 176, 96, 167, 81, 172, 150, 56, 76, 217, 50, 126, 177, 177, 227, 106, 33, 253, 183, 17, 20, 190, 7, 67, 76, 12, 199, 191, 99, 246, 225, 218, 39, 78, 222, 191, 231, 111, 101, 251, 213, 26, 210, 241, 72, 152, 185, 91};
		private static byte [] EmptySha512 = {207, 131, 225, 53, 126, 239, 184, 189, 241, 84, 40, 80, 214, 109, 128, 7, 214, 32, 228, 5, 11, 87, 21, 220, 131, 244, 169, 33, 211, 108, 233, 206, 71, 208, 209, 60, 93, 133, 242, 176, 255, 131, 24, 210, 135, 126, 236, 47, 99, 185, 49, 189, 71, 65, 122, 129, 165, 56, 50, 122, 249, 39, 218, 62};
		/// <summary>
		/// Prefixes written before the hash in PKCS#1 v1.5 signature blocks. Pkcs1Sign and
		/// Pkcs1Verify read the last byte of each as the hash length the caller must supply.
		/// </summary>
		private static byte [] Md2Prefix = {48, 32, 48, 12, 06, 8, 42, 134, 72, 134, 247, 13, 02, 02, 05, 0, 04, 16};
		private static byte [] Md5Prefix = {48, 32, 48, 12, 06, 8, 42, 134, 72, 134, 247, 13, 02, 05, 05, 0, 04, 16};
		private static byte [] Sha1Prefix = {48, 33, 48, 9, 06, 5, 43, 14, 03, 02, 26, 05, 0, 04, 20};
		private static byte [] Sha256Prefix = {48, 49, 48, 13, 06, 9, 96, 134, 72, 1, 101, 3, 04, 02, 01, 5, 0, 04, 32};
		private static byte [] Sha384Prefix = {48, 65, 48, 13, 06, 9, 96, 134, 72, 1, 101, 3, 04, 02, 02, 5, 0, 04, 48};
		private static byte [] Sha512Prefix = {48, 81, 48, 13, 06, 9, 96, 134, 72, 1, 101, 3, 04, 02, 03, 5, 0, 04, 64};
		private static byte [] Sha224Prefix = {48, 45, 48, 13, 06, 9, 96, 134, 72, 1, 101, 3, 04, 02, 04, 5, 0, 04, 28};
		private static byte [] Ripemd160Prefix = {48, 33, 48, 9, 06, 5, 43, 36, 03, 02, 01, 5, 0, 04, 20};
		/// <summary>
		/// A single-byte marker, not a real prefix. It is recognised by reference comparison and
		/// switches signing and verifying to a layout with no prefix bytes. Its one byte (36) is
		/// still checked as the required hash length.
		/// </summary>
		private static byte [] Md5Sha1Marker = {36};
		/// <summary>
		/// A zero-length prefix. Pkcs1Sign skips the hash-size check for it and signs the hash
		/// bytes directly after the padding.
		/// </summary>
		private static byte [] EmptyPrefix = new byte [0];
		/// <summary>
		/// Single message used for every padding failure in Pkcs1Decode, so the three failure cases
		/// cannot be told apart from outside.
		/// </summary>
		private const string InvalidCipherText = "Invalid cipher text. The data may not have been encrypted with the public key corresponding to the specified private key data.";
		/// <summary>
		/// Public modulus and exponent. The exponent may be null after importing a key that carries
		/// only D.
		/// </summary>
		private BigNumber modulus;
		private BigNumber exponent;
		/// <summary>
		/// Private exponent and the CRT values (p, q, q^-1 mod p, dP, dQ). PrivateOperation uses
		/// the CRT path only when all five CRT fields are non-null.
		/// </summary>
		private BigNumber privateExponent;
		private BigNumber primeP;
		private BigNumber primeQ;
		private BigNumber inverseQ;
		private BigNumber exponentP;
		private BigNumber exponentQ;
		/// <summary>
		/// Accepts either a hash name, resolved through CryptoHelpers.CreateHashAlgorithm, or a
		/// ready HashAlgorithm instance, which is returned as is and so shared with the caller.
		/// Null throws ArgumentNullException and any other type throws ArgumentException.
		/// </summary>
		private static HashAlgorithm GetHashAlgorithm (object algorithm) {
			if (algorithm == null) {
				throw new ArgumentNullException ("halg");
			}
			HashAlgorithm hash;
			if (algorithm is string) {
				hash = CryptoHelpers.CreateHashAlgorithm ((string) algorithm);
			} else if (algorithm is HashAlgorithm) {
				hash = (HashAlgorithm) algorithm;
			} else {
				throw new ArgumentException ("RSA requires a hash.");
			}
			return hash;
		}
		/// <summary>
		/// Computes input^e mod n, reading input as an unsigned big-endian number. The result is
		/// trimmed and then left-padded with zeros to KeySizeValue/8 bytes, so a 1024-bit key
		/// always yields 128 bytes even when the value has leading zero bytes.
		/// </summary>
		private byte [] PublicOperation (byte [] input) {
			BigNumber value;
			byte [] result;
			byte [] padded;
			if (modulus == null || exponent == null)
				throw new CryptographicException ("RSA parameters not set (public key data missing).");
			value = new BigNumber (1, input);
			result = CryptoHelpers.ExportBigNumberTrimmed (value.ModPow (exponent, modulus));
			if (result.Length < KeySizeValue / 8) {
				padded = new byte [KeySizeValue / 8];
				SystemUtilities.CopyBytes (result, 0, padded, padded.Length - result.Length, result.Length);
				result = padded;
			}
			return result;
		}
		/// <summary>
		/// Raises input to the private exponent. The guard lets through a key that has either (D
		/// and n) or (p, q and q^-1); the branch below then picks whichever path the fields allow.
		/// </summary>
		private byte [] PrivateOperation (byte [] input) {
			BigNumber value;
			byte [] result = null;
			if (privateExponent == null || modulus == null) {
				if (primeP == null || primeQ == null || inverseQ == null)
					throw new CryptographicException ("RSA parameters not set (private key data missing).");
			}
			value = new BigNumber (1, input);
			// CRT path: m1 = c^dP mod p and m2 = c^dQ mod q, then h = (m1 - m2)·q^-1 mod p and the
			// result is m2 + q·h. This gives c^d mod n with two half-size exponentiations.
			if (exponentP != null && exponentQ != null && primeP != null && primeQ != null && inverseQ != null) {
				BigNumber m1 = value.ModPow (exponentP, primeP);
				BigNumber m2 = value.ModPow (exponentQ, primeQ);
				BigNumber h = m1.Subtract (m2).Multiply (inverseQ).Mod (primeP);
				BigNumber qh = primeQ.Multiply (h);
				result = m2.Add (qh).GetBytes ();
			} else if (privateExponent != null && modulus != null) {
				result = value.ModPow (privateExponent, modulus).GetBytes ();
			} else throw new CryptographicException ("RSA parameters not set (private key data missing).");
			// Drops one leading zero byte if GetBytes produced one. The result can still be
			// shorter than the modulus, so signing callers restore the length with PadToLength.
			if (result [0] == 0) {
				byte [] trimmed = new byte [result.Length - 1];
				Array.Copy (result, 1, trimmed, 0, trimmed.Length);
				result = trimmed;
			}
			return result;
		}
		/// <summary>
		/// OAEP decoding: the private operation, then right-aligning into keyLength bytes,
		/// unmasking the seed with MGF(maskedDB), unmasking DB with MGF(seed), and checking the
		/// label hash and 0x01 separator. Without a hash algorithm, hashLength stays 20 and the
		/// label is hashed with SHA-1.
		/// </summary>
		internal byte [] OaepDecode (byte [] data, byte [] label, object hashAlgorithm, string mgfHashName) {
			if (data == null) {
				throw new ArgumentNullException ("rgb");
			}
			if (modulus == null)
				throw new CryptographicException ("RSA parameters not set.");
			int hashLength = 20;
			HashAlgorithm hash = null;
			if (hashAlgorithm != null) {
				hash = GetHashAlgorithm (hashAlgorithm);
				hashLength = CryptoHelpers.GetHashSize (hash) / 8;
			}
			// Key length in bytes is the bit length rounded up, so a 2047-bit modulus gives 256.
			// OAEP needs room for the seed, the label hash, the separator and the leading byte, so
			// 2·hashLength + 2 bytes at least.
			int keyLength = (modulus.BitLength () + 7) / 8;
			if (keyLength < 2 * hashLength + 2)
				throw new CryptographicException ("RSA key too short.");
			byte [] decrypted = PrivateOperation (data);
			if (decrypted.Length > keyLength)
				throw new CryptographicException ("Invalid cipher text length.");
			// Right-aligns the decrypted value, because PrivateOperation may have dropped leading
			// zero bytes. Byte 0 is then the leading byte checked below.
			byte [] encoded = new byte [keyLength];
			Array.Copy (decrypted, 0, encoded, keyLength - decrypted.Length, decrypted.Length);
			HashDeriveBytes mgf = new HashDeriveBytes ();
			if (!StringHelper.IsNullOrEmpty (mgfHashName)) {
				try {
					mgf.SetHashAlgorithmName (mgfHashName);
				} catch (Exception ex) {
					throw new CryptographicException (ex.Message);
				}
			}
			// Layout is [0][maskedSeed: hashLength][maskedDB: keyLength - hashLength - 1]. The
			// seed mask is derived from maskedDB, so DB must be unmasked after the seed, never
			// before.
			byte [] db = new byte [keyLength - hashLength - 1];
			Array.Copy (encoded, hashLength + 1, db, 0, keyLength - hashLength - 1);
			byte [] seedMask = mgf.Transform (db, hashLength);
			byte [] seed = new byte [hashLength];
			for (var i = 0; i < hashLength; i++)
				seed [i] = (byte) (encoded [i + 1] ^ seedMask [i]);
			byte [] dbMask = mgf.Transform (seed, db.Length);
			for (var i = 0; i < db.Length; i++)
				db [i] ^= dbMask [i];
			// Errors are ORed into check rather than returned early: a non-zero leading byte, any
			// label-hash mismatch, and a missing 0x01 after the zero run all end in the same
			// single exception.
			int check = encoded [0];
			byte [] labelHash = null;
			if (label == null || label.Length == 0) {
				if (hashLength == 20) labelHash = EmptySha1;
				else if (hashLength == 28) labelHash = EmptySha224;
				else if (hashLength == 32) labelHash = EmptySha256;
				else if (hashLength == 48) labelHash = EmptySha384;
				else if (hashLength == 64) labelHash = EmptySha512;
				else labelHash = EmptySha1;
			} else if (hash != null)
				labelHash = hash.ComputeHash (label);
			else using (HashAlgorithm sha1 = SHA1.Create ()) labelHash = sha1.ComputeHash (label);
			int index;
			for (index = 0; index < hashLength; index++) check |= db [index] ^ labelHash [index];
			// Skips the zero padding after the label hash. The bound stops the scan at the last DB
			// byte, so an all-zero DB leaves index on a zero byte and fails the 0x01 test.
			for (index = hashLength; index < keyLength - hashLength - 2; index++)
				if (db [index] != 0) break;
			check |= db [index] ^ 1;
			if (check != 0)
				throw new CryptographicException ("Invalid cipher text length.");
			// Moves past the 0x01 separator. The message is everything after it and may be empty.
			index++;
			byte [] message = new byte [db.Length - index];
			Array.Copy (db, index, message, 0, db.Length - index);
			return message;
		}
		/// <summary>
		/// PKCS#1 v1.5 decryption padding check on the private-operation result. The first byte
		/// must be at most 2, then a run of non-zero padding bytes ends at the first zero, and the
		/// message follows. For example [02, eight random bytes, 00, msg] stops the scan at index
		/// 9, which is accepted.
		/// </summary>
		internal byte [] Pkcs1Decode (byte [] data) {
			if (data == null) {
				throw new ArgumentNullException ("rgb");
			}
			if (modulus == null)
				throw new CryptographicException ("RSA parameters not set.");
			int keyLength = (modulus.BitLength () + 7) / 8;
			if (keyLength < 11)
				throw new CryptographicException ("RSA key too short to decrypt message.");
			byte [] block = PrivateOperation (data);
			if (block.Length > keyLength)
				throw new CryptographicException ("Invalid cipher text length.");
			if ((block [0] & 0xFF) > 2) {
				throw new CryptographicException (InvalidCipherText);
			}
			int index = 1;
			for (; (index < block.Length) && (block [index] != 0); index++);
			// Fewer than eight non-zero padding bytes (zero found before index 9), or no zero
			// separator at all, is rejected with the shared message.
			if (index < 9) {
				throw new CryptographicException (InvalidCipherText);
			}
			if (index == block.Length) {
				throw new CryptographicException (InvalidCipherText);
			}
			byte [] message = new byte [block.Length - index - 1];
			Array.Copy (block, index + 1, message, 0, message.Length);
			return message;
		}
		/// <summary>
		/// Plain entry points. A null label, hash and MGF hash name make OAEP use SHA-1 for both
		/// the label hash and the default mask generator.
		/// </summary>
		public byte [] DecryptWithPadding (byte [] data, bool useOaep) {
			return DecryptCore (data, useOaep, null, null, null);
		}
		public byte [] DecryptCore (byte [] data, bool useOaep, byte [] label, object hashAlgorithm, string mgfHashName) {
			if (useOaep)
				return OaepDecode (data, label, hashAlgorithm, mgfHashName);
			return Pkcs1Decode (data);
		}
		public override byte [] DecryptValue (byte [] rgb) {
			return Pkcs1Decode (rgb);
		}
		/// <summary>
		/// OAEP encoding builds DB = labelHash || PS || 0x01 || data, masks DB with MGF(random
		/// seed), masks the seed with MGF(maskedDB), and encrypts [0][maskedSeed][maskedDB].
		/// Example: keyLength 128, hashLength 20, 10 data bytes gives a 107-byte DB with the label
		/// hash at 0..19, padding at 20..95, 0x01 at 96 and data at 97..106.
		/// </summary>
		internal byte [] OaepEncode (byte [] data, byte [] filler, byte [] label, object hashAlgorithm, string mgfHashName) {
			if (data == null) {
				throw new ArgumentNullException ("rgb");
			}
			if (modulus == null)
				throw new CryptographicException ("RSA parameters not set.");
			int hashLength = 20;
			HashAlgorithm hash = null;
			if (hashAlgorithm != null) {
				hash = GetHashAlgorithm (hashAlgorithm);
				hashLength = CryptoHelpers.GetHashSize (hash) / 8;
			}
			int keyLength = (modulus.BitLength () + 7) / 8;
			if (data.Length > keyLength - 2 * hashLength - 2)
				throw new CryptographicException ("Message too long.");
			byte [] db = new byte [keyLength - hashLength - 1];
			byte [] labelHash = null;
			if (label == null || label.Length == 0) {
				if (hashLength == 20) labelHash = EmptySha1;
				else if (hashLength == 28) labelHash = EmptySha224;
				else if (hashLength == 32) labelHash = EmptySha256;
				else if (hashLength == 48) labelHash = EmptySha384;
				else if (hashLength == 64) labelHash = EmptySha512;
				else labelHash = EmptySha1;
			} else if (hash != null) labelHash = hash.ComputeHash (label);
			else using (HashAlgorithm sha1 = SHA1.Create ()) labelHash = sha1.ComputeHash (label);
			int offset = 0;
			Array.Copy (labelHash, 0, db, offset, labelHash.Length);
			offset += hashLength;
			// PS length is whatever remains after the data and fixed parts, zero at the longest
			// allowed message. PS is left as zeros unless a filler is given, in which case up to
			// paddingLength of its bytes are copied in.
			int paddingLength = keyLength - data.Length - 2 * hashLength - 2;
			if (paddingLength > 0 && filler != null) {
				if (filler.Length <= paddingLength)
					Array.Copy (filler, 0, db, offset, filler.Length);
				else Array.Copy (filler, 0, db, offset, paddingLength);
			}
			offset += paddingLength;
			db [offset++] = 0x01;
			Array.Copy (data, 0, db, offset, data.Length);
			HashDeriveBytes mgf = new HashDeriveBytes ();
			if (!StringHelper.IsNullOrEmpty (mgfHashName)) {
				try {
					mgf.SetHashAlgorithmName (mgfHashName);
				} catch (Exception ex) {
					throw new CryptographicException (ex.Message);
				}
			}
			// The seed is fresh random bytes on every call, so encrypting the same data twice
			// gives different ciphertexts. The order matters: DB is masked first because the seed
			// mask is derived from the masked DB.
			byte [] seed = CryptoHelpers.GenerateRandomBytes (hashLength);
			byte [] dbMask = mgf.Transform (seed, db.Length);
			for (var i = 0; i < db.Length; i++)
				db [i] ^= dbMask [i];
			byte [] seedMask = mgf.Transform (db, hashLength);
			for (var i = 0; i < hashLength; i++)
				seed [i] ^= seedMask [i];
			byte [] encoded = new byte [keyLength];
			Array.Copy (seed, 0, encoded, 1, hashLength);
			Array.Copy (db, 0, encoded, hashLength + 1, db.Length);
			return PublicOperation (encoded);
		}
		/// <summary>
		/// PKCS#1 v1.5 encryption padding: block = 00 02 R 00 data, where R has no zero bytes.
		/// Example: keyLength 128 and 16 data bytes gives R at 2..110 (109 bytes), the zero
		/// separator at 111 and data at 112..127.
		/// </summary>
		internal byte [] Pkcs1Encode (byte [] data) {
			if (data == null) {
				throw new ArgumentNullException ("rgb");
			}
			if (modulus == null)
				throw new CryptographicException ("RSA parameters not set.");
			int keyLength = (modulus.BitLength () + 7) / 8;
			// Limiting data to keyLength - 11 guarantees at least eight random padding bytes, the
			// minimum Pkcs1Decode accepts.
			if (data.Length > keyLength - 11)
				throw new CryptographicException ("Message too long.");
			var block = new byte [keyLength];
			block [1] = 2;
			CryptoHelpers.FillRandomBytesDefault (block, 2, keyLength - data.Length - 3);
			// Zero bytes in the random run are replaced by 1, since a zero there would be read as
			// the separator when decoding. The separator byte itself is never written and stays
			// zero from the array allocation.
			for (int i = 2; i < keyLength - data.Length - 1; i++) {
				if (block [i] == 0) block [i] = 1;
			}
			Array.Copy (data, 0, block, keyLength - data.Length, data.Length);
			return PublicOperation (block);
		}
		public byte [] EncryptWithPadding (byte [] data, bool useOaep) {
			return EncryptCore (data, useOaep, null, null, null);
		}
		public byte [] EncryptCore (byte [] data, bool useOaep, byte [] label, object hashAlgorithm, string mgfHashName) {
			if (useOaep) {
				return OaepEncode (data, null, label, hashAlgorithm, mgfHashName);
			}
			return Pkcs1Encode (data);
		}
		public override byte [] EncryptValue (byte [] rgb) {
			return Pkcs1Encode (rgb);
		}
		/// <summary>
		/// When no key is loaded and generation is allowed, GenerateKeyPairInRange creates the key
		/// and ExportParameters then exports it. With skipGeneration set and no key,
		/// ExportParameters still generates one, through GenerateKeyPair instead.
		/// </summary>
		public RSAParameters ExportKeyParameters (bool includePrivateParameters, bool skipGeneration) {
			if (modulus == null && !skipGeneration)
				GenerateKeyPairInRange ();
			return ExportParameters (includePrivateParameters);
		}
		public override RSAParameters ExportParameters (bool includePrivateParameters) {
			if (modulus == null)
				GenerateKeyPair ();
			RSAParameters parameters;
			parameters = new RSAParameters ();
			// The modulus is exported with GetBytes while every other value goes through
			// ExportBigNumberTrimmed. Private fields that were never set are passed through as
			// null.
			parameters.Modulus = modulus.GetBytes ();
			parameters.Exponent = CryptoHelpers.ExportBigNumberTrimmed (exponent);
			if (includePrivateParameters == true) {
				parameters.P = CryptoHelpers.ExportBigNumberTrimmed (primeP);
				parameters.Q = CryptoHelpers.ExportBigNumberTrimmed (primeQ);
				parameters.DP = CryptoHelpers.ExportBigNumberTrimmed (exponentP);
				parameters.DQ = CryptoHelpers.ExportBigNumberTrimmed (exponentQ);
				parameters.InverseQ = CryptoHelpers.ExportBigNumberTrimmed (inverseQ);
				parameters.D = CryptoHelpers.ExportBigNumberTrimmed (privateExponent);
			}
			return parameters;
		}
		/// <summary>
		/// Validates and loads a key. The modulus is required and non-zero, at least one of
		/// Exponent or D must be present, and neither may be zero. Previous CRT values are always
		/// cleared first, so an import without P and Q falls back to the D-based private path.
		/// </summary>
		public override void ImportParameters (RSAParameters parameters) {
			BigNumber n = null;
			BigNumber e = null;
			BigNumber d = null;
			if (parameters.Modulus == null) {
				throw new CryptographicException ("Missing RSA parameter: Modulus.");
			}
			n = new BigNumber (1, parameters.Modulus);
			if (n.Equals (BigNumber.Zero)) {
				throw new CryptographicException ("Invalid RSA parameter: Modulus cannot be zero.");
			}
			if ((parameters.Exponent == null) && (parameters.D == null)) {
				throw new CryptographicException ("Missing RSA parameters: Public or Private exponent must be present.");
			}
			if (parameters.Exponent != null) {
				e = new BigNumber (1, parameters.Exponent);
				if (e.Equals (BigNumber.Zero)) {
					throw new CryptographicException ("Invalid RSA parameter: Exponent cannot be zero.");
				}
			}
			if (parameters.D != null) {
				d = new BigNumber (1, parameters.D);
				if (d.Equals (BigNumber.Zero)) {
					throw new CryptographicException ("Invalid RSA paramete: D cannot be zero.");
				}
			}
			// The key size becomes the modulus bit length, which then sets PublicOperation's
			// output length.
			KeySizeValue = n.BitLength ();
			modulus = n;
			exponent = e;
			privateExponent = d;
			primeP = primeQ = exponentP = exponentQ = inverseQ = null;
			if ((parameters.P != null) && (parameters.P.Length != 0)) {
				primeP = new BigNumber (1, parameters.P);
			}
			if ((parameters.Q != null) && (parameters.Q.Length != 0)) {
				primeQ = new BigNumber (1, parameters.Q);
			}
			// Missing CRT values are derived when possible: dP = D mod (p-1), dQ = D mod (q-1),
			// and q^-1 = q^-1 mod p once both primes are known. Empty arrays count as missing.
			if ((parameters.DP != null) && (parameters.DP.Length != 0)) {
				exponentP = new BigNumber (1, parameters.DP);
			} else if (privateExponent != null && primeP != null) {
				exponentP = privateExponent.Mod (primeP.Subtract (BigNumber.One));
			}
			if ((parameters.DQ != null) && (parameters.DQ.Length != 0)) {
				exponentQ = new BigNumber (1, parameters.DQ);
			} else if (privateExponent != null && primeQ != null) {
				exponentQ = privateExponent.Mod (primeQ.Subtract (BigNumber.One));
			}
			if ((parameters.InverseQ != null) && (parameters.InverseQ.Length != 0)) {
				inverseQ = new BigNumber (1, parameters.InverseQ);
			} else if (primeP != null && primeQ != null) {
				inverseQ = primeQ.ModInverse (primeP);
			}
			return;
		}
		/// <summary>
		/// Builds the block 00 01 FF.. 00 prefix hash and applies the private key. Example:
		/// keyLength 256 with the 19-byte SHA-256 prefix and a 32-byte hash puts FF at 2..203, 00
		/// at 204, the prefix at 205..223 and the hash at 224..255.
		/// </summary>
		private byte [] Pkcs1Sign (byte [] hash, byte [] prefix) {
			if (hash == null) {
				throw new ArgumentNullException ("rgbHash");
			}
			// The prefix's last byte must equal the hash length; for the marker this means a
			// 36-byte hash. An empty prefix skips the check.
			if (prefix.Length != 0 && hash.Length != prefix [prefix.Length - 1])
				throw new CryptographicException ("Hash size invalid.");
			if (modulus == null)
				throw new CryptographicException ("RSA parameters not set.");
			int keyLength = (modulus.BitLength () + 7) / 8;
			if (keyLength < prefix.Length + hash.Length + 11)
				throw new CryptographicException ("RSA key too short to sign message.");
			var block = new byte [keyLength];
			block [1] = 0x01;
			// Compares by reference against the shared marker array, so only that exact instance
			// selects the no-prefix layout.
			if (prefix != Md5Sha1Marker) {
				int offset = keyLength - prefix.Length - hash.Length;
				for (var i = 2; i < offset - 1; i++)
					block [i] = 0xFF;
				Array.Copy (prefix, 0, block, offset, prefix.Length);
				Array.Copy (hash, 0, block, offset + prefix.Length, hash.Length);
			} else {
				// No-prefix layout: FF fills 2..offset+1, byte offset+2 stays zero, and the hash
				// fills the tail. With keyLength 128 and a 36-byte hash, FF runs through 90, 00 is
				// at 91 and the hash at 92..127.
				int offset = keyLength - hash.Length - 3;
				for (var i = 2; i < offset + 2; i++)
					block [i] = 0xFF;
				Array.Copy (hash, 0, block, offset + 3, hash.Length);
			}
			var signature = PrivateOperation (block);
			// Left-pads the signature to keyLength, since PrivateOperation may return fewer bytes.
			return PadToLength (signature, keyLength);
		}
		/// <summary>
		/// Left-pads with zeros to the given length and returns longer or equal input unchanged.
		/// </summary>
		private byte [] PadToLength (byte [] data, int length) {
			if (data.Length < length) {
				var padded = new byte [length];
				Array.Copy (data, 0, padded, length - data.Length, data.Length);
				data = padded;
			}

			return data;
		}
		/// <summary>
		/// PSS signing over a precomputed hash. The MGF hash name is required. The encoded message
		/// is sized to one bit fewer than the modulus so that its value stays below n.
		/// </summary>
		private byte [] PssSign (byte [] hash, object hashAlgorithm, string mgfHashName, int saltLength) {
			if (mgfHashName == null || mgfHashName.Length == 0) {
				throw new ArgumentNullException ("mgf1HashAlg");
			}
			if (hash == null) {
				throw new ArgumentNullException ("rgbHash");
			}
			if (modulus == null)
				throw new CryptographicException ("RSA parameters not set.");
			byte [] encoded = PssEncode (hash, hashAlgorithm, mgfHashName, modulus.BitLength () - 1, saltLength);
			byte [] signature = PrivateOperation (encoded);
			int keyLength = (modulus.BitLength () + 7) / 8;
			return PadToLength (signature, keyLength);
		}
		/// <summary>
		/// Builds EM = maskedDB || H || 0xBC. H is the hash of (eight zero bytes || mHash || salt),
		/// and DB = zeros || 0x01 || salt masked with MGF(H). A negative saltLength means a salt as
		/// long as the hash output.
		/// </summary>
		private byte [] PssEncode (byte [] hash, object hashAlgorithm, string mgfHashName, int encodedBits, int saltLength) {
			HashAlgorithm hasher = GetHashAlgorithm (hashAlgorithm);
			int encodedLength = (encodedBits + 7) / 8;
			if (saltLength < 0) saltLength = CryptoHelpers.GetHashSize (hasher) / 8;
			if (encodedLength < hash.Length + saltLength + 2)
				throw new CryptographicException ("RSA key too short to sign message.");
			byte [] salt = new byte [0];
			if (saltLength > 0) salt = CryptoHelpers.GenerateRandomBytes (saltLength);
			byte [] digest = new byte [hash.Length];
			byte [] zeros = new byte [8];
			// TransformBlock is only used to feed the hasher; the digest array it writes into is
			// overwritten by hasher.Hash after the final block.
			hasher.TransformBlock (zeros, 0, zeros.Length, digest, 0);
			hasher.TransformBlock (hash, 0, hash.Length, digest, 0);
			hasher.TransformFinalBlock (salt, 0, salt.Length);
			digest = hasher.Hash;
			int dbLength = encodedLength - hash.Length - 1;
			HashDeriveBytes mgf = new HashDeriveBytes ();
			try {
				mgf.SetHashAlgorithmName (mgfHashName);
			} catch (Exception ex) {
				throw new CryptographicException (ex.Message);
			}
			byte [] dbMask = mgf.Transform (digest, dbLength);
			byte [] db = new byte [dbLength];
			db [dbLength - saltLength - 1] = 0x01;
			Array.Copy (salt, 0, db, dbLength - saltLength, saltLength);
			for (var i = 0; i < dbLength; i++) db [i] ^= dbMask [i];
			// (bits - 1) & 7, since & binds looser than -. The top bits of DB are cleared so EM
			// fits in encodedBits. For a 2048-bit modulus, unusedBits is 7 and db[0] is masked
			// with 0x7F.
			int unusedBits = modulus.BitLength () - 1 & 0x07;
			if (unusedBits > 0)
				db [0] &= (byte) (0xFF >> (8 - unusedBits));
			var encoded = new byte [dbLength + digest.Length + 1];
			Array.Copy (db, 0, encoded, 0, dbLength);
			Array.Copy (digest, 0, encoded, dbLength, digest.Length);
			encoded [encoded.Length - 1] = 0xBC;
			return encoded;
		}
		/// <summary>
		/// PKCS#1 v1.5 signing of data hashed here. The prefix is chosen from the concrete hash
		/// type, so an unsupported type throws.
		/// </summary>
		public byte [] SignData (byte [] data, object hashAlgorithm) {
			HashAlgorithm hash = GetHashAlgorithm (hashAlgorithm);
			return Pkcs1Sign (hash.ComputeHash (data), GetDigestInfoPrefix (hash));
		}
		public byte [] SignSegment (byte [] data, int offset, int count, object hashAlgorithm) {
			return SignSegmentCore (data, offset, count, hashAlgorithm, false, "", 0);
		}
		/// <summary>
		/// Passing -1 as the salt length makes PSS use a salt equal to the hash size. SignSegment
		/// instead passes 0 and never uses PSS.
		/// </summary>
		public byte [] SignSegmentPadded (byte [] data, int offset, int count, object hashAlgorithm, bool usePss, string mgfHashName) {
			return SignSegmentCore (data, offset, count, hashAlgorithm, usePss, mgfHashName, -1);
		}
		public byte [] SignSegmentCore (byte [] data, int offset, int count, object hashAlgorithm, bool usePss, string mgfHashName, int saltLength) {
			HashAlgorithm hash = GetHashAlgorithm (hashAlgorithm);
			if (usePss)
				return PssSign (hash.ComputeHash (data, offset, count), hashAlgorithm, mgfHashName, saltLength);

			return Pkcs1Sign (hash.ComputeHash (data, offset, count), GetDigestInfoPrefix (hash));
		}
		public byte [] SignStream (System.IO.Stream input, object hashAlgorithm) {
			HashAlgorithm hash = GetHashAlgorithm (hashAlgorithm);
			try {
				return Pkcs1Sign (hash.ComputeHash (input), GetDigestInfoPrefix (hash));
			} catch (System.IO.IOException) {
				throw new CryptographicException ("Cannot read from input stream.");
			}
		}
		public byte [] SignHashName (byte [] hash, string hashName) {
			return Pkcs1Sign (hash, GetDigestInfoPrefix (hashName));
		}
		public byte [] SignHashPadded (byte [] hash, string hashName, bool usePss, string mgfHashName, int saltLength) {
			if (usePss)
				return PssSign (hash, hashName, mgfHashName, saltLength);
			return Pkcs1Sign (hash, GetDigestInfoPrefix (hashName));
		}
		/// <summary>
		/// Signs a hash with the empty prefix, so the hash is embedded with no prefix and no length
		/// check. For PSS the MGF name is also used as the hash algorithm.
		/// </summary>
		public byte [] SignRawHash (byte [] hash, bool usePss, string mgfHashName, int saltLength) {
			if (usePss)
				return PssSign (hash, mgfHashName, mgfHashName, saltLength);
			return Pkcs1Sign (hash, EmptyPrefix);
		}
		public byte [] SignRaw (byte [] hash) {
			return SignRawHash (hash, false, "", -1);
		}
		/// <summary>
		/// PSS verification: the signature must be exactly keyLength bytes, and the
		/// public-operation result is padded back to that length before decoding. Argument and key
		/// problems throw, while a bad signature returns false.
		/// </summary>
		private bool PssVerify (byte [] hash, object hashAlgorithm, string mgfHashName, byte [] signature, int saltLength) {
			if (hash == null) {
				throw new ArgumentNullException ("rgbHash");
			}
			if (signature == null) {
				throw new ArgumentNullException ("rgbSignature");
			}
			if (mgfHashName == null || mgfHashName.Length == 0) {
				throw new ArgumentNullException ("mgf1HashAlg");
			}
			if (modulus == null)
				throw new CryptographicException ("RSA parameters not set.");
			int keyLength = (modulus.BitLength () + 7) / 8;
			if (signature.Length != keyLength)
				throw new CryptographicException ("Invalid signature.");
			var encoded = PublicOperation (signature);
			return PssVerifyEncoded (hash, PadToLength (encoded, keyLength), hashAlgorithm, mgfHashName, modulus.BitLength () - 1, saltLength);
		}
		/// <summary>
		/// Reverses PssEncode. It checks the 0xBC trailer and that the bits above encodedBits in
		/// the first byte are zero, unmasks DB with MGF(H), and skips leading zeros to a required
		/// 0x01. It then recomputes H from the recovered salt and compares it to the H in the
		/// signature.
		/// </summary>
		private bool PssVerifyEncoded (byte [] hash, byte [] encoded, object hashAlgorithm, string mgfHashName, int encodedBits, int saltLength) {
			HashAlgorithm hasher = GetHashAlgorithm (hashAlgorithm);
			int hashLength = hash.Length;
			int encodedLength = (encodedBits + 7) / 8;
			if (saltLength < 0)
				saltLength = CryptoHelpers.GetHashSize (hasher) / 8;
			if (encodedLength < hash.Length + saltLength + 2)
				return false;
			if (encoded [encoded.Length - 1] != 0xBC)
				return false;
			int unusedBits = modulus.BitLength () - 1 & 0x07;
			// The byte-wide mask catches only the top bits: with unusedBits 7, (0xFF << 7) leaves
			// 0x80, so only the highest bit of encoded[0] must be zero.
			if ((encoded [0] & (0xFF << unusedBits)) != 0)
				return false;
			int dbLength = encodedLength - hashLength - 1;
			var maskedDb = new byte [dbLength];
			var digest = new byte [hashLength];
			Array.Copy (encoded, 0, maskedDb, 0, maskedDb.Length);
			Array.Copy (encoded, maskedDb.Length, digest, 0, hashLength);
			HashDeriveBytes mgf = new HashDeriveBytes ();
			try {
				mgf.SetHashAlgorithmName (mgfHashName);
			} catch (Exception ex) {
				throw new CryptographicException (ex.Message);
			}
			byte [] dbMask = mgf.Transform (digest, dbLength);
			byte [] db = new byte [dbLength];
			for (var i = 0; i < dbLength; i++) db [i] = (byte) (maskedDb [i] ^ dbMask [i]);
			if (unusedBits > 0)
				db [0] &= (byte) (0xFF >> (8 - unusedBits));
			int index = 0;
			for (; db [index] == 0 && index < dbLength - 1; index++) ;
			if (db [index++] != 0x01)
				return false;
			// With a positive salt length, the bytes after 0x01 must be exactly that many. With
			// zero, the salt is taken as empty.
			if (saltLength > 0 && dbLength - index != saltLength)
				return false;
			byte [] salt = new byte [saltLength];
			Array.Copy (db, dbLength - saltLength, salt, 0, saltLength);
			byte [] zeros = new byte [8];
			byte [] expected = new byte [hashLength];
			// Initialize resets the hasher, which may be the caller's own instance and may hold
			// earlier state.
			hasher.Initialize ();
			hasher.TransformBlock (zeros, 0, zeros.Length, expected, 0);
			hasher.TransformBlock (hash, 0, hash.Length, expected, 0);
			hasher.TransformFinalBlock (salt, 0, salt.Length);
			expected = hasher.Hash;
			index = 0;
			for (; index < digest.Length; index++) {
				if (digest [index] != expected [index])
					return false;
			}
			return true;
		}
		/// <summary>
		/// PKCS#1 v1.5 verification: the public operation restores the block, which must start 00
		/// 01 followed by FF padding. A block whose padding is two bytes longer than expected is
		/// taken to use a prefix two bytes shorter, and the prefix is converted to match. The hash
		/// must then match byte for byte.
		/// </summary>
		private bool Pkcs1Verify (byte [] hash, byte [] prefix, byte [] signature, bool checkPrefix) {
			if (hash == null) {
				throw new ArgumentNullException ("rgbHash");
			}
			if (signature == null) {
				throw new ArgumentNullException ("rgbSignature");
			}
			if (hash.Length != prefix [prefix.Length - 1])
				throw new CryptographicException ("Invalid hash size.");
			if (modulus == null)
				throw new CryptographicException ("RSA parameters not set.");
			int keyLength = (modulus.BitLength () + 7) / 8;
			if (keyLength < prefix.Length + hash.Length + 11)
				throw new CryptographicException ("RSA key too short to decrypt message.");
			var block = PublicOperation (signature);
			block = PadToLength (block, keyLength);
			if (block [0] != 0x00 || block [1] != 0x01)
				return false;
			var paddingEnd = 2;
			for (; block [paddingEnd] == 0xFF; paddingEnd++) ;
			// offset is where the zero separator is expected. For keyLength 256 and SHA-256 it is
			// 204, with the prefix at 205..223 and the hash at 224..255, matching Pkcs1Sign.
			int offset = keyLength - prefix.Length - hash.Length - 1;
			if (prefix != Md5Sha1Marker && paddingEnd == offset + 2) {
				prefix = ConvertLegacyPrefix (prefix);
				offset += 2;
			}
			else if (paddingEnd < offset) return false;
			// With checkPrefix, the separator must be zero and the prefix bytes must match.
			// Otherwise the separator and prefix are skipped unchecked and only the hash is
			// compared. For the marker, offset moves from keyLength - 38 to keyLength - 36, where
			// Pkcs1Sign wrote the hash.
			if (checkPrefix && prefix != Md5Sha1Marker) {
				if (block [offset++] != 0x00) return false;

				int i = 0;
				for (; i < prefix.Length; i++)
					if (prefix [i] != block [offset + i])
						return false;
			}
			else
				offset++;
			offset += prefix.Length;
			int j = 0;
			while (j < hash.Length) {
				if (block [offset] != hash [j])
					return false;
				j++;
				offset++;
			}
			return true;
		}
		/// <summary>
		/// Picks the prefix from the concrete hash class; the first matching type wins. Any other
		/// type throws CryptographicException.
		/// </summary>
		private static byte [] GetDigestInfoPrefix (HashAlgorithm hash) {
			if (hash is Md5Hash)
				return Md5Prefix;
			else if (hash is Md2Hash)
				return Md2Prefix;
			else if (hash is Sha1Hash)
				return Sha1Prefix;
			else if (hash is Sha224Hash)
				return Sha224Prefix;
			else if (hash is Sha256Base)
				return Sha256Prefix;
			else if (hash is Sha384Hash)
				return Sha384Prefix;
			else if (hash is Sha512Hash)
				return Sha512Prefix;
			else if (hash is Md5Sha1Hash)
				return Md5Sha1Marker;
			else if (hash is Ripemd160Hash)
				return Ripemd160Prefix;
			throw new CryptographicException ("Unsupported hash.");
		}
		/// <summary>
		/// The name is compared upper-cased with the invariant culture, so "sha256" and "SHA256"
		/// match. A null name selects the SHA-1 prefix, and unknown names throw.
		/// </summary>
		private static byte [] GetDigestInfoPrefix (string hashName) {
			if (hashName != null)
				hashName = hashName.ToUpper (System.Globalization.CultureInfo.InvariantCulture);
			if (hashName == null || hashName.Equals ("SHA1"))
				return Sha1Prefix;
			else if (hashName.Equals ("MD5"))
				return Md5Prefix;
			else if (hashName.Equals ("MD2"))
				return Md2Prefix;
			else if (hashName.Equals ("SHA256"))
				return Sha256Prefix;
			else if (hashName.Equals ("SHA384"))
				return Sha384Prefix;
			else if (hashName.Equals ("SHA512"))
				return Sha512Prefix;
			else if (hashName.Equals ("SHA224"))
				return Sha224Prefix;
			else if (hashName.Equals ("RIPEMD160") || hashName.Equals ("RIPEMD-160"))
				return Ripemd160Prefix;
			else if (hashName.Equals ("MD5SHA1"))
				return Md5Sha1Marker;
			throw new CryptographicException ("Unsupported hash.");
		}
		/// <summary>
		/// Produces a prefix two bytes shorter: bytes at positions 1 and 3 are reduced by 2, and
		/// the two bytes at length-4 and length-3 are dropped. Pkcs1Verify uses the result for
		/// blocks whose padding is two bytes longer.
		/// </summary>
		private static byte [] ConvertLegacyPrefix (byte [] prefix) {
			var buffer = new ByteBuffer2 ();
			for (int i = 0; i < prefix.Length; i++) {
				if (i == 0x01 || i == 0x03) {
					buffer.Append ((byte) (prefix [i] - 2));
					continue;
				}

				if (i == prefix.Length - 4 || i == prefix.Length - 3)
					continue;

				buffer.Append (prefix [i]);
			}
			return buffer.ToArray ();
		}
		/// <summary>
		/// Verify wrappers differ only in PSS use and salt length. A salt length of -1 means a salt
		/// equal to the hash size; prefix checking is always on here.
		/// </summary>
		public bool VerifyData (byte [] data, object hashAlgorithm, byte [] signature) {
			return VerifyDataCore (data, hashAlgorithm, signature, false, null, 0, true);
		}
		public bool VerifyDataPadded (byte [] data, object hashAlgorithm, byte [] signature, bool usePss, string mgfHashName) {
			return VerifyDataCore (data, hashAlgorithm, signature, usePss, mgfHashName, -1, true);
		}
		public bool VerifyDataSalted (byte [] data, object hashAlgorithm, byte [] signature, bool usePss, string mgfHashName, int saltLength) {
			return VerifyDataCore (data, hashAlgorithm, signature, usePss, mgfHashName, saltLength, true);
		}
		public bool VerifyDataCore (byte [] data, object hashAlgorithm, byte [] signature, bool usePss, string mgfHashName, int saltLength, bool checkPrefix) {
			HashAlgorithm hash = GetHashAlgorithm (hashAlgorithm);
			if (usePss)
				return PssVerify (hash.ComputeHash (data), hashAlgorithm, mgfHashName, signature, saltLength);
			return Pkcs1Verify (hash.ComputeHash (data), GetDigestInfoPrefix (hash), signature, checkPrefix);
		}
		/// <summary>
		/// The hash name doubles as the MGF name, though it is only used if PSS were selected,
		/// which this wrapper never does.
		/// </summary>
		public bool VerifyHashName (byte [] hash, string hashName, byte [] signature) {
			return VerifyHashPadded (hash, hashName, signature, false, hashName, 0);
		}
		public bool VerifyHashPadded (byte [] hash, string hashName, byte [] signature, bool usePss, string mgfHashName, int saltLength) {
			return VerifyHashCore (hash, hashName, signature, usePss, mgfHashName, saltLength, true);
		}
		public bool VerifyHashCore (byte [] hash, string hashName, byte [] signature, bool usePss, string mgfHashName, int saltLength, bool checkPrefix) {
			if (usePss) {
				return PssVerify (hash, hashName, mgfHashName, signature, saltLength);
			}
			return Pkcs1Verify (hash, GetDigestInfoPrefix (hashName), signature, checkPrefix);
		}
		/// <summary>
		/// Drops all key material. The next export then generates a new key, and any other
		/// operation throws until a key is imported.
		/// </summary>
		public void ResetKeys () {
			modulus = null;
			exponent = null;
			privateExponent = null;
			primeP = null;
			primeQ = null;
			inverseQ = null;
			exponentP = null;
			exponentQ = null;
			return;
		}
		/// <summary>
		/// Generates a key with e = 65537. primeP comes from a CryptoHelpers routine bounded by
		/// 182·2^(bits/2 - 8) and 2^(bits/2) - 1; for 1024 bits that is 182 &lt;&lt; 504 and 2^512
		/// - 1. The loop then draws primeQ candidates until n has exactly KeySizeValue bits and
		/// gcd(e, phi) = 1.
		/// </summary>
		private void GenerateKeyPairInRange () {
			exponent = new BigNumber ("65537");
			RandomSource random = new RandomSource ();
			BigNumber two = BigNumber.ValueOf (2);
			BigNumber lowerBound = BigNumber.ValueOf (182).ShiftLeft (KeySizeValue / 2 - 8);
			BigNumber upperBound = two.Pow (KeySizeValue / 2).Subtract (BigNumber.One);
			primeP = CryptoHelpers.ComputeModularSquareRoot (lowerBound, upperBound, BigNumber.Zero, BigNumber.One, random);
			BigNumber pMinusOne, qMinusOne, phi;
			while (true) {
				primeQ = new BigNumber (KeySizeValue / 2, 100, random);
				// The pair is ordered so primeP is the larger; inverseQ is computed as q^-1 mod p
				// to match the CRT step in PrivateOperation.
				if (primeP.CompareTo (primeQ) < 0) {
					BigNumber swap = primeP;
					primeP = primeQ;
					primeQ = swap;
				}
				modulus = primeP.Multiply (primeQ);
				if (modulus.BitLength () == KeySizeValue) {
					pMinusOne = primeP.Subtract (BigNumber.One);
					qMinusOne = primeQ.Subtract (BigNumber.One);
					phi = pMinusOne.Multiply (qMinusOne);
					if (exponent.Gcd (phi).Equals (BigNumber.One)) {
						break;
					}
				}
			}

			// The CRT exponents are computed as e^-1 mod (p-1) and e^-1 mod (q-1). These equal D
			// reduced modulo p-1 and q-1, because phi is a multiple of both.
			privateExponent = exponent.ModInverse (phi);
			exponentP = exponent.ModInverse (pMinusOne);
			exponentQ = exponent.ModInverse (qMinusOne);
			inverseQ = primeQ.ModInverse (primeP);
			return;
		}
		/// <summary>
		/// Same scheme as GenerateKeyPairInRange, but both candidates are redrawn on every pass. A
		/// pair is kept only when n has exactly KeySizeValue bits, gcd(e, phi) = 1, and D occupies
		/// the full KeySizeValue/8 bytes.
		/// </summary>
		private void GenerateKeyPair () {
			exponent = new BigNumber ("65537");
			RandomSource random = new RandomSource ();
			while (true) {
				primeP = new BigNumber (KeySizeValue / 2, 100, random);
				primeQ = new BigNumber (KeySizeValue / 2, 100, random);
				if (primeP.CompareTo (primeQ) < 0) {
					BigNumber swap = primeP;
					primeP = primeQ;
					primeQ = swap;
				}
				modulus = primeP.Multiply (primeQ);
				if (modulus.BitLength () == KeySizeValue) {
					BigNumber pMinusOne = primeP.Subtract (BigNumber.One);
					BigNumber qMinusOne = primeQ.Subtract (BigNumber.One);
					BigNumber phi = pMinusOne.Multiply (qMinusOne);
					if (exponent.Gcd (phi).Equals (BigNumber.One)) {
						privateExponent = exponent.ModInverse (phi);
						exponentP = exponent.ModInverse (pMinusOne);
						exponentQ = exponent.ModInverse (qMinusOne);
						inverseQ = primeQ.ModInverse (primeP);
					}
					if (privateExponent != null && (privateExponent.BitLength () + 7) / 8 == KeySizeValue / 8) {
						break;
					}
				}
			}
			return;
		}
		/// <summary>
		/// Fixed identifier strings reported regardless of the padding or hash actually used.
		/// </summary>
		public override string SignatureAlgorithm {
			get {
				return "http://www.w3.org/2000/09/xmldsig#rsa-sha1";
			}
		}
		public override string KeyExchangeAlgorithm {
			get {
				return "RSA-PKCS1-KeyEx";
			}
		}
		~ManagedRsa () {
			Dispose (false);
		}
		/// <summary>
		/// Dispose releases nothing and leaves the key fields set; ResetKeys is what clears them.
		/// </summary>
		protected override void Dispose (bool disposing) {
			return;
		}
	}
}

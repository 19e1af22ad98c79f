namespace PdfSigning2 {
	using System;
	using System.IO.Compression;
	using System.Security.Cryptography;
	using System.Security.Cryptography.X509Certificates;


	// PKI Helper class to handle our signing
	internal partial class SignatureHelper {
		
		/// <summary>
		/// Sign data with a Certificate2. The data is hashed before signing.
		/// </summary><param name="cert">
		/// * The certificate holding the public/private key pair. 
		/// </param><param name="toBeSigned">
		/// * The data to be signed. 
		/// </param><param name="hashAlgorithm">
		/// * The name of hash algorithm to use in the signature. 
		/// </param>
		public static byte[] SignData(Certificate2 cert, byte[] toBeSigned, string hashAlgorithm) {
			// The final true asks SignWithKey to hash the input first; the Digest variants pass
			// false and expect a ready hash.
			return SignWithCertificate(cert, toBeSigned, hashAlgorithm, false, true, 0, true);
		}
		public static byte[] SignDataWithOptions(Certificate2 cert, byte[] toBeSigned, string hashAlgorithm, bool useOAEP, bool useCache, int cacheFlags) {
			return SignWithCertificate(cert, toBeSigned, hashAlgorithm, useOAEP, useCache, cacheFlags, true);
		}

		public static byte[] SignDataWithKey(KeyStore key, byte[] toBeSigned, string hashAlgorithm, bool useOAEP, bool useCache, int cacheFlags) {
			return SignWithKey(key, toBeSigned, hashAlgorithm, useOAEP, useCache, cacheFlags, true);
		}


		/// <summary>
		/// Sign hashed data with a certificate (for embedded signatures)
		/// 
		/// </summary><param name="theCert">
		/// * The certificate holding the public/private key pair. 
		/// </param><param name="toBeSigned">
		/// * The hash to be signed. 
		/// </param><param name="hashAlgorithm">
		/// * The name of hash algorithm to use in the signature. 
		/// </param>
		public static byte[] SignDigest(Certificate2 theCert, byte[] toBeSigned, string hashAlgorithm) {
			return SignWithCertificate(theCert, toBeSigned, hashAlgorithm, false, true, 0, false);
		}
		public static byte[] SignDigestWithOptions(Certificate2 theCert, byte[] toBeSigned, string hashAlgorithm, bool useOAEP, bool useCache, int cacheFlags) {
			return SignWithCertificate(theCert, toBeSigned, hashAlgorithm, useOAEP, useCache, cacheFlags, false);
		}
	
		public static byte[] SignDigestWithKey(KeyStore key, byte[] toBeSigned, string hashAlgorithm, bool useOAEP, bool useCache, int cacheFlags) {
			return SignWithKey(key, toBeSigned, hashAlgorithm, useOAEP, useCache, cacheFlags, false);
		}

		/// <summary>
		/// Signs with the private key that the certificate's store exports with it; a certificate
		/// whose key cannot be exported fails with the store's error.
		/// </summary>
		private static byte[] SignWithCertificate(Certificate2 cert, byte[] toBeSigned, string hashAlgorithm, bool useOAEP, bool useCache, int cacheFlags, bool hashBeforeSign) {
			if (cert == null) {
				throw new EngineException("Signing Error: Cannot get the private key from the certificate.");
			}
			return SignWithKey(cert.GetPfxContainer().ActiveKey(), toBeSigned, hashAlgorithm, useOAEP, useCache, cacheFlags, hashBeforeSign);
		}

		/// <summary>
		/// hashBeforeSign decides whether toBeSigned is raw data to hash here or a hash that is
		/// signed as given.
		/// </summary>
		private static byte[] SignWithKey(KeyStore key, byte[] toBeSigned, string hashAlgorithm, bool useOAEP, bool useCache, int cacheFlags, bool hashBeforeSign) {
			// A null key or one without private material is rejected before any provider is built.
			if (key == null || !key.HasPrivateKeyMaterial()) {
				throw new EngineException("Signing Error: Cannot get the private key from the certificate.");
			}
			CryptoProvider provider = new CryptoProvider();
			try {
				if (key.IsRsa()) { // if this is RSA key
					provider.ImportRsaParameters(key.RsaKey);
					if (hashBeforeSign) {
						toBeSigned = CryptoProvider.ComputeHash(hashAlgorithm, toBeSigned);
					}
					// The same hash name is passed as the signature hash and as the MGF1 hash, and
					// -1 is passed as the version.
					return provider.SignRsaHashCore(toBeSigned, hashAlgorithm, useOAEP
						,hashAlgorithm, -1, useCache);
				}
				else if (key.IsDsa()) { // if this is DSA key
					provider.ImportDsaParameters(key.DsaKey);
					if (hashBeforeSign) {
						toBeSigned = CryptoProvider.ComputeHash(hashAlgorithm, toBeSigned);
					}
					return provider.SignDsaCore(toBeSigned, hashAlgorithm, cacheFlags);
				}
				else if (key.IsEcdsa()) { // if this is EC key
					provider.ImportEcKey(key.EcdsaKey);
					if (hashBeforeSign) {
						toBeSigned = CryptoProvider.ComputeHash(hashAlgorithm, toBeSigned);
					}
					return provider.SignEcDataWithFormat(toBeSigned, cacheFlags);
				}
				else if (key.IsEdDsa()) { // if this is an Edwards (EdDSA) key
					// EdDSA signs the message itself, so a pre-computed hash is refused rather
					// than signed.
					if (!hashBeforeSign) {
						throw new EngineException("Signing Error: Hashed data is not supported with EdDSA.");
					}
					provider.ImportEcKey(key.EdDsaKey);
					return provider.EciesEncrypt(toBeSigned);
				}
				throw new EngineException("Unsupported private key algorithm.");
			} catch (CryptographicException ce) {
				throw new EngineException(ce);
			}
		}

		/// <summary>
		/// Sign data with a Certificate2 using PKCS#11
		/// </summary><param name="cert">
		/// * The certificate holding the public/private key pair. 
		/// </param><param name="toBeSigned">
		/// * The data to be signed. 
		/// </param><param name="hashAlgorithm">
		/// * The name of hash algorithm to use in the signature. 
		/// </param><param name="useOAEP">
		/// Use RSA-PSS parameters instead of PKCS#1 v1.5 for RSA keys. 
		/// </param><param name="version">
		/// 1 converts the returned EC signature. 
		/// </param>
		public static byte[] SignPkcs11(Certificate2 cert, byte[] toBeSigned, string hashAlgorithm, bool useOAEP, int version) {
			// A new manager per call; the finally block below logs out and closes it whatever path
			// is taken.
			Pkcs11Manager pkcs11 = new Pkcs11Manager(null, new Object());
			try {
				pkcs11.ImportCertificate(cert);
				if (cert.GetKeyAlgorithmId() == 1) { // RSA
					// The bytes to sign are handed to the token before the mechanism is chosen.
					pkcs11.SetDataToSign(toBeSigned);
					if (useOAEP) {
						// Each supported hash sets a mechanism value, an MGF value and a profile
						// code; any other name throws before the token signs.
						int hashMechanism = 0;
						int mgf = 0;
						if (hashAlgorithm.Equals("SHA1")) {
							hashMechanism = 544;
							mgf = 1;
							pkcs11.SetProfileCode(14);
						} else if (hashAlgorithm.Equals("SHA224")) {
							hashMechanism = 597; //0x00000255
							mgf = 5;
							pkcs11.SetProfileCode(71);
						} else if (hashAlgorithm.Equals("SHA256")) {
							hashMechanism = 592; //0x00000250
							mgf = 2;
							pkcs11.SetProfileCode(67);
						} else if (hashAlgorithm.Equals("SHA384")) {
							hashMechanism = 608; //0x00000260
							mgf = 3;
							pkcs11.SetProfileCode(68);
						} else if (hashAlgorithm.Equals("SHA512")) {
							hashMechanism = 624; //0x00000270
							mgf = 4;
							pkcs11.SetProfileCode(69);
						} else {
							throw new EngineException("Signing Error: Cannot sign with the hash algorithm: " + hashAlgorithm + " in PKCS#11.");
						}

						// The third parameter field carries the hash length returned for this
						// algorithm name.
						int dataOffset = CryptoProvider.GetHashSizeByName(hashAlgorithm);
						byte[] pParameter;
						// The parameter block packs three fields sized to the platform long: 3 x 8
						// = 24 bytes on 64-bit, 3 x 4 = 12 bytes on 32-bit.
						if (Pkcs11Manager.IsLongEightBytes()) { // 64bit
							pParameter = new byte[24];
							Array.Copy(Pkcs11Manager.IntegerToBytes(hashMechanism), 0, pParameter, 0, 8);
							Array.Copy(Pkcs11Manager.IntegerToBytes(mgf), 0, pParameter, 8, 8);
							Array.Copy(Pkcs11Manager.IntegerToBytes(dataOffset), 0, pParameter, 16, 8);
						} else { // 32bit
							pParameter = new byte[12];
							Array.Copy(Pkcs11Manager.IntegerToBytes(hashMechanism), 0, pParameter, 0, 4);
							Array.Copy(Pkcs11Manager.IntegerToBytes(mgf), 0, pParameter, 4, 4);
							Array.Copy(Pkcs11Manager.IntegerToBytes(dataOffset), 0, pParameter, 8, 4);
						}

						pkcs11.SetAlgorithmParameter(pParameter);

					} else {
						// Without useOAEP, only these hash names map to a profile code; MD5 is
						// accepted here but not on the useOAEP path.
						if (hashAlgorithm.Equals("SHA1")) {
							pkcs11.SetProfileCode(6);
						} else if (hashAlgorithm.Equals("SHA224")) {
							pkcs11.SetProfileCode(70);
						} else if (hashAlgorithm.Equals("SHA256")) {
							pkcs11.SetProfileCode(64);
						} else if (hashAlgorithm.Equals("SHA384")) {
							pkcs11.SetProfileCode(65);
						} else if (hashAlgorithm.Equals("SHA512")) {
							pkcs11.SetProfileCode(66);
						} else if (hashAlgorithm.Equals("MD5")) {
							pkcs11.SetProfileCode(5);
						} else {
							throw new EngineException("Signing Error: Cannot sign with the hash algorithm: " + hashAlgorithm + " in PKCS#11.");
						}
					}
					pkcs11.Sign();
					// The signature is read back through this accessor after Sign().
					return pkcs11.GetSignatureBytes();
				} else if (cert.GetKeyAlgorithmId() == 3) { // EC
										
					// CKM_ECDSA requires manual hashing
					byte[] hashedDataEC = CryptoProvider.ComputeHash(hashAlgorithm, toBeSigned);
					// For EC the data is hashed here and only the hash is given to the token.
					pkcs11.SetProfileCode(4161);
					pkcs11.SetDataToSign(hashedDataEC);
					pkcs11.Sign();
					// version 1 converts the token's EC signature before returning it; any other
					// value returns it unchanged.
					if (version == 1) {
						return CurveNames.ConvertSignature(pkcs11.GetSignatureBytes());
					}
					return pkcs11.GetSignatureBytes();
				} else {
					throw new EngineException("Signing Error: Cannot sign with this key algorithm: " + (cert).GetKeyAlgorithmName() + " in PKCS#11.");
				}
			} finally {
				// Logout only runs when a session is logged in; Close always runs.
				if (pkcs11.IsLoggedIn()) {
					pkcs11.Logout();
				}
				pkcs11.CloseLibrary();
				pkcs11 = null;
			}
		}
	
		/// <summary>
		/// Verify data with a Certificate2; the data is hashed before verifying.
		/// </summary><param name="cert">
		/// * The certificate holding the public key. 
		/// </param><param name="algorithm">
		/// * The name of hash algorithm used in the signature. 
		/// </param>
		public static bool VerifyData(Certificate2 cert, byte[] toSigned, byte[] hashedDataToSigned, string algorithm) {
			// The -1 cache flags and pkcs11 = true are the defaults for the plain verify call.
			return VerifyWithCertificate(cert, toSigned, hashedDataToSigned, algorithm, false, -1, true, true);
		}

		/// <summary>
		/// Verify data with a Certificate2; the data is hashed before verifying.
		/// </summary><param name="cert">
		/// * The certificate holding the public key. 
		/// </param><param name="algorithm">
		/// * The name of hash algorithm used in the signature. 
		/// </param>
		public static bool VerifyDataWithOptions(Certificate2 cert, byte[] toSigned, byte[] hashedDataToSigned, string algorithm, bool useOAEP, int cacheFlags, bool pkcs11) {
			return VerifyWithCertificate(cert, toSigned, hashedDataToSigned, algorithm, useOAEP, cacheFlags, pkcs11, true);
		}

		/// <summary>
		/// Verify data with a KeyStore; the data is hashed before verifying.
		/// </summary><param name="pubKey">
		/// * The public key that we are going to verify with. 
		/// </param><param name="algorithm">
		/// * The name of hash algorithm used in the signature. 
		/// </param>
		public static bool VerifyDataWithKey(KeyStore pubKey, byte[] toSigned, byte[] hashedDataToSigned, string algorithm, bool useOAEP, int cacheFlags, bool pkcs11) {
			return VerifyWithKey(pubKey, toSigned, hashedDataToSigned, algorithm, useOAEP, cacheFlags, pkcs11, true);
		}

		/// <summary>
		/// Verify hashed data with a Certificate2
		/// </summary><param name="cert">
		/// * The certificate holding the public key. 
		/// </param><param name="algorithm">
		/// * The name of hash algorithm used in the signature. 
		/// </param>
		public static bool VerifyDigest(Certificate2 cert, byte[] toSigned, byte[] hashedDataToSigned, string algorithm) {
			return VerifyWithCertificate(cert, toSigned, hashedDataToSigned, algorithm, false, -1, true, false);
		}

		/// <summary>
		/// Verify hashed data with a Certificate2
		/// </summary><param name="cert">
		/// * The certificate holding the public key. 
		/// </param><param name="algorithm">
		/// * The name of hash algorithm used in the signature. 
		/// </param>
		public static bool VerifyDigestWithOptions(Certificate2 cert, byte[] toSigned, byte[] hashedDataToSigned, string algorithm, bool useOAEP, int cacheFlags, bool pkcs11) {
			return VerifyWithCertificate(cert, toSigned, hashedDataToSigned, algorithm, useOAEP, cacheFlags, pkcs11, false);
		}

		/// <summary>
		/// Verify hashed data with a KeyStore
		/// </summary>
		public static bool VerifyDigestWithKey(KeyStore pubKey, byte[] hashedDataToVerify, byte[] sig, string @algorithm, bool useOAEP, int cachFlags, bool pkcs11) {
			return VerifyWithKey(pubKey, hashedDataToVerify, sig, @algorithm, useOAEP, cachFlags, pkcs11, false);
		}

		/// <summary>
		/// Verify data with the public key of a Certificate2
		/// </summary>
		private static bool VerifyWithCertificate(Certificate2 cert, byte[] toSigned, byte[] hashedDataToSigned, string algorithm, bool useOAEP, int cacheFlags, bool pkcs11, bool hash) {
			// Any exception while reading the key or verifying becomes false rather than an error.
			try { // pass the pub key in directly
				return VerifyWithKey(cert.GetPfxContainer().ActiveKey(), toSigned, hashedDataToSigned, algorithm, useOAEP, cacheFlags, pkcs11, hash);
			} catch (Exception) { }
			return false;
		}

		/// <summary>
		/// Any exception, or a key of none of the handled kinds, yields false.
		/// </summary>
		private static bool VerifyWithKey(KeyStore pubKey, byte[] signature, byte[] data, string @algorithm, bool useOAEP, int cachFlags, bool pkcs11, bool hash) {
			CryptoProvider provider = new CryptoProvider();

			try {
				// The provider's verify call receives the signature first, then the (possibly
				// hashed) data.
				if(pubKey.IsRsa()) {
					provider.ImportRsaParameters(pubKey.RsaKey);
					if (hash) {
						data = CryptoProvider.ComputeHash(@algorithm, data);
					}
					return provider.VerifyRsaSignatureCore(signature, data, @algorithm, useOAEP
										, @algorithm, cachFlags, pkcs11);
				} else if (pubKey.IsDsa()) {
					provider.ImportDsaParameters(pubKey.DsaKey);
					if (hash) {
						data = CryptoProvider.ComputeHash(@algorithm, data);
					}
					return provider.VerifyDsaSignature(signature, data, @algorithm);
				} else if (pubKey.IsEcdsa()) {
					// For ECDSA the hash is computed before the key is imported; for RSA and DSA
					// the key is imported first.
					if (hash) {
						data = CryptoProvider.ComputeHash(@algorithm, data);
					}
					provider.ImportEcKey(pubKey.EcdsaKey);
					return provider.VerifyEcSignature(data, signature);
				} else if (pubKey.IsEdDsa()) {
					// Mirrors signing: pre-hashed input cannot verify under EdDSA, so false is
					// returned.
					if (!hash) {
						return false; // pre-hashed data is not supported with EdDSA
					}
					provider.ImportEcKey(pubKey.EdDsaKey);
					return provider.EciesDecrypt(data, signature);
				}
			} catch (Exception) { } // otherwise just stay here
			return false;
		}
		
		/// <summary>
		/// Encrypts data with the RSA public key of the certificate.
		/// </summary>
		/// <param name="cert"></param>
		/// <param name="data"></param>
		/// <returns></returns>
		public static byte[] EncryptWithPublicKey(Certificate2 cert, byte[] data) {

			//Check algorithm == RSA
			KeyStore key = cert.GetPfxContainer().ActiveKey();
			// Only RSA keys are accepted; other key types throw before a provider is created.
			if (!key.IsRsa())
				throw new EngineException("Public Key Encryption only supported with RSA certificates");
			
			var provider = new CryptoProvider();
			try {
				provider.ImportRsaParameters(key.RsaKey);
				return provider.EncryptRsaPkcs1(data);
			} catch (CryptographicException ce) {
				throw new EngineException(ce);
			}			
		}

		/// <summary>
		/// Decrypts data (PKCS#1 v1.5) with the RSA private key of the certificate.
		/// </summary>
		public static byte[] DecryptWithPrivateKey(Certificate2 cert, byte[] data) {
			KeyStore key = cert.GetPfxContainer().ActiveKey();
			if (!key.IsRsa())
				throw new EngineException("Public Key Encryption only supported with RSA certificates");

			var provider = new CryptoProvider();
			try {
				provider.ImportRsaParameters(key.RsaKey);
				return provider.DecryptRsaPkcs1(data);
			} catch (CryptographicException ce) {
				throw new EngineException(ce);
			}
		}
	}
}

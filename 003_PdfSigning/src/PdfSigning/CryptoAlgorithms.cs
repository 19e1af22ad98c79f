/*
 * Provides the primitives behind PDF signatures: signing, verification, public-key encryption,
 * streaming hashes and HMACs, PBKDF2 key derivation and Poly1305 tags. The public SignatureHelper
 * methods funnel into SignWithKey, VerifyWithKey or a PKCS#11 token path. A hashData flag decides
 * whether the input is digested first or is already the digest. Each call builds its own
 * CryptoEngine or TokenManager, so calls share no state. The other classes are stateful wrappers:
 * key holders for DSA, RSA and EdDSA, name-selected hash and HMAC calculators, a PBKDF2 deriver
 * and a Poly1305 authenticator, each needing its algorithm or key set before data is fed.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;

namespace PdfSigning
{
	internal partial class SignatureHelper
	{
		/// <summary>
		/// Hashes data with hashAlgorithm and signs the digest using fixed defaults: no PSS,
		/// DigestInfo wrapping on, signature format 0.
		/// </summary>
		public static byte[] SignData(Certificate2 certificate, byte[] data, string hashAlgorithm)
		{
			return SignWithCertificate(certificate, data, hashAlgorithm, false, true, 0, true);
		}
		public static byte[] SignDataWithOptions(Certificate2 certificate, byte[] data, string hashAlgorithm, bool usePss, bool useDigestInfo, int signatureFormat)
		{
			return SignWithCertificate(certificate, data, hashAlgorithm, usePss, useDigestInfo, signatureFormat, true);
		}
		public static byte[] SignDataWithKey(KeyStoreEntry key, byte[] data, string hashAlgorithm, bool usePss, bool useDigestInfo, int signatureFormat)
		{
			return SignWithKey(key, data, hashAlgorithm, usePss, useDigestInfo, signatureFormat, true);
		}
		/// <summary>
		/// Same defaults as SignData, but hashData is false, so data must already be the digest of
		/// hashAlgorithm.
		/// </summary>
		public static byte[] SignHash(Certificate2 certificate, byte[] data, string hashAlgorithm)
		{
			return SignWithCertificate(certificate, data, hashAlgorithm, false, true, 0, false);
		}
		public static byte[] SignHashWithOptions(Certificate2 certificate, byte[] data, string hashAlgorithm, bool usePss, bool useDigestInfo, int signatureFormat)
		{
			return SignWithCertificate(certificate, data, hashAlgorithm, usePss, useDigestInfo, signatureFormat, false);
		}
		public static byte[] SignHashWithKey(KeyStoreEntry key, byte[] data, string hashAlgorithm, bool usePss, bool useDigestInfo, int signatureFormat)
		{
			return SignWithKey(key, data, hashAlgorithm, usePss, useDigestInfo, signatureFormat, false);
		}
		/// <summary>
		/// Rejects a null key or one lacking its required values, then dispatches on key type. With
		/// hashData true the input is digested with hashAlgorithm first; otherwise it is signed as
		/// a finished digest. Only CryptographicException is turned into PdfException; other
		/// exceptions escape unchanged.
		/// </summary>
		static byte[] SignWithKey(KeyStoreEntry key, byte[] data, string hashAlgorithm, bool usePss, bool useDigestInfo, int signatureFormat, bool hashData)
		{
			if (key == null || key.HasRequiredValues() == false)
			{
				throw new PdfException("Signing Error: Cannot get the private key from the certificate.");
			}
			CryptoEngine engine = new CryptoEngine();
			try
			{
				if (key.IsRsa())
				{
					engine.ImportRsaParameters(key.RsaParameters);
					if (hashData)
					{
						data = CryptoEngine.ComputeHash(hashAlgorithm, data);
					}
					// hashAlgorithm fills both hash arguments and -1 is passed as the integer
					// option; signatureFormat is not used on this RSA path.
					return engine.SignHashInternal(data, hashAlgorithm, usePss, hashAlgorithm, -1, useDigestInfo);
				}
				else if (key.IsDsa())
				{
					engine.ImportDsaParameters(key.DsaParameters);
					if (hashData)
					{
						data = CryptoEngine.ComputeHash(hashAlgorithm, data);
					}
					// DSA is the branch that forwards signatureFormat to choose the signature
					// encoding.
					return engine.SignDsaInternal(data, hashAlgorithm, signatureFormat);
				}
				else if (key.IsEc())
				{
					engine.ImportEdDsaKey(key.EcParameters);
					if (hashData)
					{
						data = CryptoEngine.ComputeHash(hashAlgorithm, data);
					}
					return engine.ComputeEcdhSecretWithFlag(data, signatureFormat);
				}
				else if (key.IsEdDsa())
				{
					// EdDSA signs the whole message itself, so a caller-supplied digest (hashData
					// false) is refused instead of being signed; hashAlgorithm is ignored here.
					if (!hashData)
					{
						throw new PdfException("Signing Error: Hashed data is not supported with EdDSA.");
					}
					engine.ImportEdDsaKey(key.EdParameters);
					return engine.SignEdDsa(data);
				}
				else
				{
					throw new PdfException("Unsupported private key algorithm.");
				}
			}
			catch (CryptographicException ex)
			{
				throw new PdfException(ex);
			}
		}
		/// <summary>
		/// Signs through a PKCS#11 token loaded from the certificate; only key-algorithm kinds 1
		/// and 3 are handled, and everything else throws. The token is always released in the
		/// finally block, including when signing throws.
		/// </summary>
		public static byte[] SignPkcs11(Certificate2 certificate, byte[] data, string hashAlgorithm, bool usePss, int signatureFormat)
		{
			TokenManager token = new TokenManager(null, new object());
			try
			{
				token.LoadCertificate(certificate);
				// The kind 1 branch hands the raw data to the token and selects the digest through
				// the token mode, so no local hashing happens here.
				if (certificate.GetKeyAlgorithmKind() == 1)
				{
					token.SetInputData(data);
					if (usePss)
					{
						int hashMechanism = 0;
						int maskGeneration = 0;
						// Names are compared exactly and case-sensitively, so "sha256" or
						// "SHA-256" falls through to the exception.
						if (hashAlgorithm.Equals("SHA1"))
						{
							hashMechanism = 544;
							maskGeneration = 1;
							token.SetMode(14);
						}
						else if (hashAlgorithm.Equals("SHA224"))
						{
							hashMechanism = 597;
							maskGeneration = 5;
							token.SetMode(71);
						}
						else if (hashAlgorithm.Equals("SHA256"))
						{
							hashMechanism = 592;
							maskGeneration = 2;
							token.SetMode(67);
						}
						else if (hashAlgorithm.Equals("SHA384"))
						{
							hashMechanism = 608;
							maskGeneration = 3;
							token.SetMode(68);
						}
						else if (hashAlgorithm.Equals("SHA512"))
						{
							hashMechanism = 624;
							maskGeneration = 4;
							token.SetMode(69);
						}
						else
						{
							throw new PdfException("Signing Error: Cannot sign with the hash algorithm: " + hashAlgorithm + " in PKCS#11.");
						}
						// The salt length placed in the PSS parameters is the size reported for
						// the chosen hash.
						int saltLength = CryptoEngine.GetHashSizeByName(hashAlgorithm);
						byte[] pssParameters;
						// The parameter block is three consecutive native longs: hash mechanism,
						// mask generation and salt length, each sized to the platform's long. For
						// SHA256 with 8-byte longs it is 24 bytes with values at offsets 0, 8 and
						// 16; with 4-byte longs it is 12 bytes at 0, 4 and 8.
						if (TokenManager.IsLongEightBytes())
						{
							pssParameters = new byte[8 * 3];
							Array.Copy(TokenManager.ToNativeLongBytes(hashMechanism), 0, pssParameters, 0, 8);
							Array.Copy(TokenManager.ToNativeLongBytes(maskGeneration), 0, pssParameters, 8, 8);
							Array.Copy(TokenManager.ToNativeLongBytes(saltLength), 0, pssParameters, (8 * 2), 8);
						}
						else
						{
							pssParameters = new byte[4 * 3];
							Array.Copy(TokenManager.ToNativeLongBytes(hashMechanism), 0, pssParameters, 0, 4);
							Array.Copy(TokenManager.ToNativeLongBytes(maskGeneration), 0, pssParameters, 4, 4);
							Array.Copy(TokenManager.ToNativeLongBytes(saltLength), 0, pssParameters, (4 * 2), 4);
						}
						token.SetAlgorithmParameter(pssParameters);
					}
					else if (hashAlgorithm.Equals("SHA1"))
					{
						token.SetMode(6);
					}
					else if (hashAlgorithm.Equals("SHA224"))
					{
						token.SetMode(70);
					}
					else if (hashAlgorithm.Equals("SHA256"))
					{
						token.SetMode(64);
					}
					else if (hashAlgorithm.Equals("SHA384"))
					{
						token.SetMode(65);
					}
					else if (hashAlgorithm.Equals("SHA512"))
					{
						token.SetMode(66);
					}
					else if (hashAlgorithm.Equals("MD5"))
					{
						token.SetMode(5);
					}
					else
					{
						throw new PdfException("Signing Error: Cannot sign with the hash algorithm: " + hashAlgorithm + " in PKCS#11.");
					}
					// Sign must run after the mode, input and any PSS parameters are set; the
					// result is read back from the token.
					token.Sign();
					return token.GetOutputData();
				}
				else if (certificate.GetKeyAlgorithmKind() == 3)
				{

					// Kind 3 keys get a digest computed locally, so the token signs the hash and
					// not the raw data, unlike the kind 1 branch.
					byte[] hash = CryptoEngine.ComputeHash(hashAlgorithm, data);

					token.SetMode(4161);
					token.SetInputData(hash);
					token.Sign();

					// Format 1 reshapes the token output through EccCurveParams.ConvertSignature;
					// any other value returns the token bytes unchanged.
					if (signatureFormat == 1)
					{

						return EccCurveParams.ConvertSignature(token.GetOutputData());
					}
					else
					{
						return token.GetOutputData();
					}
				}
				else
				{
					throw new PdfException("Signing Error: Cannot sign with this key algorithm: " + certificate.GetKeyAlgorithmName() + " in PKCS#11.");
				}
			}
			finally
			{
				// Logout happens only when a session was opened, but the library is closed on
				// every exit path.
				if (token.IsLoggedIn())
				{
					token.LogoutToken();
				}
				token.CloseLibrary();
				token = null;
			}
		}
		/// <summary>
		/// Verification defaults: no PSS, signatureFormat -1, DigestInfo on and data hashed first.
		/// </summary>
		public static bool VerifyData(Certificate2 certificate, byte[] signature, byte[] data, string hashAlgorithm)
		{
			return VerifyWithCertificate(certificate, signature, data, hashAlgorithm, false, -1, true, true);
		}
		public static bool VerifyDataWithOptions(Certificate2 certificate, byte[] signature, byte[] data, string hashAlgorithm, bool usePss, int signatureFormat, bool useDigestInfo)
		{
			return VerifyWithCertificate(certificate, signature, data, hashAlgorithm, usePss, signatureFormat, useDigestInfo, true);
		}
		public static bool VerifyDataWithKey(KeyStoreEntry key, byte[] signature, byte[] data, string hashAlgorithm, bool usePss, int signatureFormat, bool useDigestInfo)
		{
			return VerifyWithKey(key, signature, data, hashAlgorithm, usePss, signatureFormat, useDigestInfo, true);
		}
		public static bool VerifyHash(Certificate2 certificate, byte[] signature, byte[] data, string hashAlgorithm)
		{
			return VerifyWithCertificate(certificate, signature, data, hashAlgorithm, false, -1, true, false);
		}
		public static bool VerifyHashWithOptions(Certificate2 certificate, byte[] signature, byte[] data, string hashAlgorithm, bool usePss, int signatureFormat, bool useDigestInfo)
		{
			return VerifyWithCertificate(certificate, signature, data, hashAlgorithm, usePss, signatureFormat, useDigestInfo, false);
		}
		public static bool VerifyHashWithKey(KeyStoreEntry key, byte[] signature, byte[] data, string hashAlgorithm, bool usePss, int signatureFormat, bool useDigestInfo)
		{
			return VerifyWithKey(key, signature, data, hashAlgorithm, usePss, signatureFormat, useDigestInfo, false);
		}
		/// <summary>
		/// Every failure is swallowed and reported as false, whether it is a null certificate, a
		/// failed key export or an exception inside verification. Callers therefore cannot tell a
		/// bad signature from an error.
		/// </summary>
		static bool VerifyWithCertificate(Certificate2 certificate, byte[] signature, byte[] data, string hashAlgorithm, bool usePss, int signatureFormat, bool useDigestInfo, bool hashData)
		{
			try
			{
				return VerifyWithKey(certificate.ExportMessage().ActiveKey(), signature, data, hashAlgorithm, usePss, signatureFormat, useDigestInfo, hashData);
			}
			catch (System.Exception)
			{
			}
			return false;
		}
		/// <summary>
		/// Mirrors SignWithKey but never throws: a null key (its NullReferenceException is caught),
		/// an unrecognised key type or any exception yields false. Unlike signing, there is no
		/// HasRequiredValues check.
		/// </summary>
		static bool VerifyWithKey(KeyStoreEntry key, byte[] signature, byte[] data, string hashAlgorithm, bool usePss, int signatureFormat, bool useDigestInfo, bool hashData)
		{
			CryptoEngine engine = new CryptoEngine();
			try
			{
				if (key.IsRsa())
				{
					engine.ImportRsaParameters(key.RsaParameters);
					if (hashData)
					{
						data = CryptoEngine.ComputeHash(hashAlgorithm, data);
					}
					return engine.VerifyHashInternal(signature, data, hashAlgorithm, usePss, hashAlgorithm, signatureFormat, useDigestInfo);
				}
				else if (key.IsDsa())
				{
					engine.ImportDsaParameters(key.DsaParameters);
					if (hashData)
					{
						data = CryptoEngine.ComputeHash(hashAlgorithm, data);
					}
					// DSA verification takes no signatureFormat, unlike DSA signing.
					return engine.VerifyDsa(signature, data, hashAlgorithm);
				}
				else if (key.IsEc())
				{
					if (hashData)
					{
						data = CryptoEngine.ComputeHash(hashAlgorithm, data);
					}

					engine.ImportEdDsaKey(key.EcParameters);

					return engine.VerifyEdDsa(data, signature);
				}
				else if (key.IsEdDsa())
				{
					// Matches the signing rule for EdDSA: a caller-supplied digest cannot be
					// verified, but here the result is false instead of an exception.
					if (!hashData)
					{
						return false;
					}
					engine.ImportEdDsaKey(key.EdParameters);
					return engine.VerifyEdDsaSignature(data, signature);
				}
			}
			catch (System.Exception)
			{
			}
			return false;
		}
		/// <summary>
		/// Only RSA keys are accepted, and the check runs before any engine is created. Engine
		/// failures are rethrown as PdfException, while an export failure from the certificate
		/// propagates as is.
		/// </summary>
		public static byte[] EncryptWithPublicKey(Certificate2 certificate, byte[] data)
		{
			KeyStoreEntry key = certificate.ExportMessage().ActiveKey();
			if (!key.IsRsa())
			{
				throw new PdfException("Public Key Encryption only supported with RSA certificates");
			}
			CryptoEngine engine = new CryptoEngine();
			try
			{
				engine.ImportRsaParameters(key.RsaParameters);
				return engine.RsaEncrypt(data);
			}
			catch (CryptographicException ex)
			{
				throw new PdfException(ex);
			}
		}
	}
}
namespace PdfSigning
{
	/// <summary>
	/// Holds a managed DSA instance plus the parameters last imported, and exposes key management
	/// and hash signing through IDsaKeyOps.
	/// </summary>
	internal class DsaAlgorithm : IDsaKeyOps
	{
		DSAParameters parameters;
		ManagedDsa dsa = new ManagedDsa();
		public void SetParameters(DSAParameters dsaParameters)
		{
			// A fresh instance drops any key or key size left by earlier calls before the new
			// parameters are imported.
			dsa = new ManagedDsa();
			dsa.ImportParameters(dsaParameters);
			parameters = dsaParameters;
		}
		/// <summary>
		/// Returns what SetParameters last stored, not anything produced by GetParametersFor;
		/// before any SetParameters this is the default struct.
		/// </summary>
		public DSAParameters GetParameters()
		{
			return parameters;
		}
		/// <summary>
		/// Changes KeySize on the current instance, then exports its parameters with the first flag
		/// true, generating a key if none exists.
		/// </summary>
		public DSAParameters GetParametersFor(int keySize)
		{
			dsa.KeySize = keySize;
			return dsa.ExportParametersOrGenerate(true, false);
		}
		public void Reset()
		{
			dsa.Reset();
		}
		public byte[] SignHash(byte[] hash, string hashAlgorithm, int signatureFormat)
		{
			// The format is set on each call because the DSA instance is shared between calls.
			dsa.SetSignatureFormat(signatureFormat);
			return dsa.SignHashNamed(hash, hashAlgorithm);
		}
		public bool VerifyHash(byte[] signature, byte[] hash, string hashAlgorithm)
		{
			return dsa.VerifyHashNamed(hash, hashAlgorithm, signature);
		}
	}
}
namespace PdfSigning
{
	/// <summary>
	/// Adapts EdDsaAlgorithm2 to ICryptoKeyOps. Despite their names, Encrypt and Decrypt produce
	/// signatures, and the two Derive methods expose raw and concatenation-style key agreement.
	/// </summary>
	internal class SymmetricCipherWrapper : ICryptoKeyOps
	{
		EdDsaAlgorithm2 algorithm = new EdDsaAlgorithm2();
		public void SetKey(EccCurveParams key)
		{
			// Replacing the instance discards the previous key before the new parameters are
			// imported.
			algorithm = new EdDsaAlgorithm2();
			algorithm.ImportParameters(key);
		}
		public void ClearKey()
		{
			algorithm.ExportParameters().Clear();
		}
		public EccCurveParams GetKey()
		{
			return algorithm.ExportParameters();
		}
		/// <summary>
		/// A new algorithm object is created only when the curve changes, so asking again for the
		/// current curve reuses its existing key. ExportCopy(true) then returns that key.
		/// </summary>
		public EccCurveParams GetKeyAt(int curveId)
		{
			if (algorithm.GetCurveId() != curveId)
			{
				algorithm = new EdDsaAlgorithm2();
			}
			algorithm.SetCurveId(curveId);
			return algorithm.ExportCopy(true);
		}
		public void SetSignatureOutputFormat(int format)
		{
			algorithm.SetEncodingFormat(format);
		}
		/// <summary>
		/// Signs an already computed hash.
		/// </summary>
		public byte[] Encrypt(byte[] hash)
		{
			return algorithm.SignHash(hash);
		}
		public bool VerifyData(byte[] hash, byte[] signature)
		{
			return algorithm.VerifyHash(hash, signature);
		}
		public byte[] Decrypt(byte[] message, bool preHashed, byte[] context)
		{
			// Computes an Ed-style signature over message, honouring the preHashed flag and
			// optional context.
			return algorithm.ComputeEdSignature(message, preHashed, context);
		}
		public bool Verify(byte[] signature, byte[] message, bool preHashed, byte[] context)
		{
			return algorithm.VerifyEdSignature(signature, message, preHashed, context);
		}
		/// <summary>
		/// Raw derivation: derivationMode together with the prepend, append and HMAC key shapes how
		/// the shared secret becomes key bytes.
		/// </summary>
		public byte[] DeriveKey(EccCurveParams publicKey, int derivationMode, byte[] secretPrepend, byte[] secretAppend, byte[] hmacKey)
		{
			return algorithm.DeriveKeyRaw(publicKey, derivationMode, secretPrepend, secretAppend, hmacKey);
		}
		/// <summary>
		/// Concatenation-style derivation built from the hash name and the party, algorithm and
		/// supplementary info fields.
		/// </summary>
		public byte[] DeriveKeyEx(EccCurveParams publicKey, string hashAlgorithm, byte[] algorithmId, byte[] partyUInfo, byte[] partyVInfo, byte[] suppPubInfo, byte[] suppPrivInfo)
		{
			return algorithm.DeriveKeyConcat(publicKey, hashAlgorithm, algorithmId, partyUInfo, partyVInfo, suppPubInfo, suppPrivInfo);
		}
	}
}
namespace PdfSigning
{
	/// <summary>
	/// Streaming digest selected by name. Update must pick the algorithm first, UpdateRange feeds
	/// data, the final chunk fixes the result and Finish rearms the same algorithm.
	/// </summary>
	internal class HashCalculator : IDigestSink
	{
		byte[] hashValue = new byte[0];
		HashAlgorithm hashAlgorithm;
		public void Update(string algorithmName)
		{
			// Names are lowercased with the invariant culture, so "SHA-256", "sha256" and
			// "Sha-256" all select the same class.
			string name = algorithmName.ToLower(CultureInfo.InvariantCulture);
			if (name.Equals("sha1") || name.Equals("sha-1"))
			{
				hashAlgorithm = new Sha1Algorithm();
			}
			else if (name.Equals("md2"))
			{
				hashAlgorithm = new Md2Hash();
			}
			else if (name.Equals("md4"))
			{
				hashAlgorithm = new Md4Hash();
			}
			else if (name.Equals("md5"))
			{
				hashAlgorithm = new Md5Hash();
			}
			else if (name.Equals("md5sha1"))
			{
				hashAlgorithm = new Md5Sha1Hash();
			}
			else if (name.Equals("sha224") || name.Equals("sha-224"))
			{
				hashAlgorithm = new Sha224Algorithm();
			}
			else if (name.Equals("sha256") || name.Equals("sha-256"))
			{
				hashAlgorithm = new Sha256Algorithm();
			}
			else if (name.Equals("sha384") || name.Equals("sha-384"))
			{
				hashAlgorithm = new WideHash384();
			}
			else if (name.Equals("sha512") || name.Equals("sha-512"))
			{
				hashAlgorithm = new Sha512Digest();
			}
			else if (name.Equals("sha512/224") || name.Equals("sha-512/224"))
			{
				hashAlgorithm = new WideHash224();
			}
			else if (name.Equals("sha512/256") || name.Equals("sha-512/256"))
			{
				hashAlgorithm = new WideHash256();
			}
			else if (name.Equals("ripemd160") || name.Equals("ripemd-160") || name.Equals("md160"))
			{
				hashAlgorithm = new Ripemd160Hash();
			}
			else if (name.Equals("sha3_224") || name.Equals("sha3-224"))
			{
				hashAlgorithm = new PermutationHash224();
			}
			else if (name.Equals("sha3_256") || name.Equals("sha3-256"))
			{
				hashAlgorithm = new PermutationHash256();
			}
			else if (name.Equals("sha3_384") || name.Equals("sha3-384"))
			{
				hashAlgorithm = new PermutationHash384();
			}
			else if (name.Equals("sha3_512") || name.Equals("sha3-512"))
			{
				hashAlgorithm = new PermutationHashBase();
			}
			else if (name.Equals("keccak224"))
			{
				// The keccak names reuse the SHA3 classes with legacy padding switched on, so they
				// produce different digests from sha3 of the same size.
				hashAlgorithm = new PermutationHash224();
				((PermutationHash224)hashAlgorithm).SetLegacyPadding(true);
			}
			else if (name.Equals("keccak256"))
			{
				hashAlgorithm = new PermutationHash256();
				((PermutationHash256)hashAlgorithm).SetLegacyPadding(true);
			}
			else if (name.Equals("keccak384"))
			{
				hashAlgorithm = new PermutationHash384();
				((PermutationHash384)hashAlgorithm).SetLegacyPadding(true);
			}
			else if (name.Equals("keccak512"))
			{
				hashAlgorithm = new PermutationHashBase();
				((PermutationHashBase)hashAlgorithm).SetLegacyPadding(true);
			}
			else if (name.Equals("shake256"))
			{
				hashAlgorithm = new KeccakHash512();
			}
			else if (name.Equals("shake128"))
			{
				hashAlgorithm = new KeccakHash256();
			}
			else if (name.Equals("blake2b"))
			{
				hashAlgorithm = new Blake2BHash();
			}
			else if (name.Equals("blake2s"))
			{
				hashAlgorithm = new Blake2sHash();
			}
			else
			{
				// An unknown name throws and leaves any previously selected algorithm in place.
				throw new CryptographicException("Could not create hash algorithm: \"" + algorithmName + "\" not supported.");
			}
			// Initialize puts the newly selected algorithm into a clean state before data arrives.
			hashAlgorithm.Initialize();
		}
		/// <summary>
		/// Requires Update to have chosen an algorithm. Non-final chunks leave hashValue untouched.
		/// For example, chunks of 10, 10 and 5 bytes with the last marked final produce one digest
		/// over all 25 bytes.
		/// </summary>
		public void UpdateRange(byte[] buffer, int offset, int count, bool isFinal)
		{
			if (isFinal)
			{
				hashAlgorithm.TransformFinalBlock(buffer, offset, count);
				hashValue = hashAlgorithm.Hash;
			}
			else
			{
				hashAlgorithm.TransformBlock(buffer, offset, count, null, 0);
			}
		}
		/// <summary>
		/// Resets for reuse with the same algorithm and empties the stored digest, so GetHash
		/// returns an empty array until the next final chunk.
		/// </summary>
		public void Finish()
		{
			hashAlgorithm.Initialize();
			hashValue = new byte[0];
		}
		/// <summary>
		/// Returns an empty array until a final chunk has been processed.
		/// </summary>
		public byte[] GetHash()
		{
			return hashValue;
		}
		/// <summary>
		/// Copies the running state only for MD5, SHA1, SHA256, SHA512, RIPEMD160,
		/// PermutationHash256 and PermutationHashBase; any other algorithm, or none selected yet,
		/// ends in PdfException. The copy's digest starts empty even when this instance already has
		/// one.
		/// </summary>
		public IDigestSink Clone()
		{
			HashCalculator copy = new HashCalculator();
			try
			{
				if (hashAlgorithm is Md5Hash)
				{
					copy.hashAlgorithm = (HashAlgorithm)((Md5Hash)hashAlgorithm).CloneState();
				}
				else if (hashAlgorithm is Sha1Algorithm)
				{
					copy.hashAlgorithm = (HashAlgorithm)((Sha1Algorithm)hashAlgorithm).Clone();
				}
				else if (hashAlgorithm is Sha256Algorithm)
				{
					copy.hashAlgorithm = (HashAlgorithm)((Sha256Algorithm)hashAlgorithm).Clone();
				}
				else if (hashAlgorithm is Sha512Digest)
				{
					copy.hashAlgorithm = (HashAlgorithm)((Sha512Digest)hashAlgorithm).CreateCopy();
				}
				else if (hashAlgorithm is Ripemd160Hash)
				{
					copy.hashAlgorithm = (HashAlgorithm)((Ripemd160Hash)hashAlgorithm).Clone();
				}
				else if (hashAlgorithm is PermutationHash256)
				{
					copy.hashAlgorithm = (HashAlgorithm)((PermutationHash256)hashAlgorithm).Clone();
				}
				else if (hashAlgorithm is PermutationHashBase)
				{
					copy.hashAlgorithm = (HashAlgorithm)((PermutationHashBase)hashAlgorithm).Clone();
				}
				else
				{
					throw new PdfException("Cannot create hash algorithm.");
				}
			}
			catch (Exception ex)
			{
				throw new PdfException(ex);
			}
			return copy;
		}
	}
}
namespace PdfSigning
{
	/// <summary>
	/// Streaming HMAC selected by name, with the same call order as HashCalculator: WriteNamed,
	/// then WriteRange chunks, then ReadAll once a final chunk has been processed.
	/// </summary>
	internal class MacCalculator : IStreamWriter
	{
		KeyedHashAlgorithm keyedHash;
		byte[] macValue = new byte[0];
		public void WriteNamed(string algorithmName, byte[] key)
		{
			// Matching is case-insensitive, but the names must appear without separators, e.g.
			// "HmacSha256".
			string name = algorithmName.ToLower(CultureInfo.InvariantCulture);
			if (name.Equals("hmacsha1"))
			{
				keyedHash = new HmacSha1(key);
			}
			else if (name.Equals("hmacmd5"))
			{
				keyedHash = new HmacMd5(key);
			}
			else if (name.Equals("hmacsha256"))
			{
				keyedHash = new HmacSha256(key);
			}
			else if (name.Equals("hmacsha224"))
			{
				keyedHash = new HmacSha224(key);
			}
			else if (name.Equals("hmacsha384"))
			{
				keyedHash = new HmacSha384(key);
			}
			else if (name.Equals("hmacsha512"))
			{
				keyedHash = new HmacSha512(key);
			}
			else if (name.Equals("hmacripemd160"))
			{
				keyedHash = new HmacRipemd160(key);
			}
			else if (name.Equals("hmacblake2s"))
			{
				keyedHash = new HmacBlake2s(key);
			}
			else
			{
				throw new CryptographicException("Could not create keyed hash algorithm: \"" + algorithmName + "\" not supported.");
			}
			// The key is given to the constructor, so Initialize only clears data state before the
			// first chunk.
			keyedHash.Initialize();
		}
		public void WriteRange(byte[] buffer, int offset, int count, bool isFinal)
		{
			if (isFinal)
			{
				keyedHash.TransformFinalBlock(buffer, offset, count);
				macValue = keyedHash.Hash;
			}
			else
			{
				keyedHash.TransformBlock(buffer, offset, count, null, 0);
			}
		}
		/// <summary>
		/// Clears the running MAC and the stored value but keeps the same algorithm and key for
		/// reuse.
		/// </summary>
		public void FlushAll()
		{
			keyedHash.Initialize();
			macValue = new byte[0];
		}
		public byte[] ReadAll()
		{
			return macValue;
		}
	}
}
namespace PdfSigning
{
	/// <summary>
	/// PBKDF2 over an HMAC chosen by name. Settings are held in fields and DeriveKey reads them, so
	/// set the password, salt, iteration count and key length (in bits) first.
	/// </summary>
	internal class Pbkdf2KeyDerivation
	{
		/// <summary>
		/// Error code carried by the PdfException thrown when the requested length exceeds the
		/// PBKDF2 limit.
		/// </summary>
		public const int DerivedKeyTooLongError = 200;
		string hashAlgorithmName = "HMACSHA1";
		byte[] password = new byte[0];
		byte[] salt = new byte[0];
		private int iterationCount = 0;
		private int keyLength = 0;
		private static byte[] EmptyBytes = new byte[0];
		private byte[] derivedKey;
		public string GetHashAlgorithmName()
		{
			return hashAlgorithmName;
		}
		public void SetHashAlgorithmName(string value)
		{
			hashAlgorithmName = value;
		}
		public byte[] GetPassword()
		{
			return password;
		}
		public void SetPassword(byte[] value)
		{
			password = value;
		}
		public byte[] GetSalt()
		{
			return salt;
		}
		public void SetSalt(byte[] value)
		{
			salt = value;
		}
		public int GetIterationCount()
		{
			return iterationCount;
		}
		public void SetIterationCount(int value)
		{
			iterationCount = value;
		}
		public int GetKeyLength()
		{
			return keyLength;
		}
		public void SetKeyLength(int value)
		{
			keyLength = value;
		}
		/// <summary>
		/// With the defaults (HMACSHA1, empty password and salt, zero iterations, zero length), the
		/// result is an empty array.
		/// </summary>
		public byte[] DeriveKey()
		{
			KeyedHashAlgorithm hmac = CryptoHelper2.CreateKeyedHashAlgorithm(GetHashAlgorithmName());
			return DeriveKeyCore(hmac, GetPassword(), GetSalt(), GetIterationCount(), GetKeyLength());
		}
		public byte[] DeriveKeyCore(KeyedHashAlgorithm hmac, byte[] passwordBytes, byte[] saltBytes, int iterations, int keyLengthBits)
		{
			// The length arrives in bits and is truncated to whole bytes: 256 gives 32, and 100
			// gives 12.
			keyLengthBits /= 8;
			int hashLength = CryptoHelper2.GetHashSize(hmac) / 8;
			derivedKey = new byte[keyLengthBits];
			// PBKDF2 allows at most 2^32-1 hash-sized blocks; the comparison runs in double, so
			// the product cannot overflow int.
			if (keyLengthBits > (Math.Pow(2, 32) - 1) * hashLength)
			{
				throw new PdfException(DerivedKeyTooLongError, "derived key too long");
			}
			if (passwordBytes == null)
			{
				passwordBytes = EmptyBytes;
			}
			if (saltBytes == null)
			{
				saltBytes = EmptyBytes;
			}
			// Enough whole hash blocks are computed to cover the key, then truncated. With
			// HMAC-SHA1 (20 bytes) and a 32-byte key, 2 blocks make 40 bytes, and the first 32 are
			// copied out.
			int blockCount = CeilDivide(keyLengthBits, hashLength);
			byte[] output = new byte[blockCount * hashLength];
			int outputOffset = 0;
			for (int blockIndex = 0; blockIndex < blockCount; blockIndex++)
			{
				ComputeBlock(hmac, passwordBytes, saltBytes, iterations, blockIndex, output, outputOffset);
				outputOffset += hashLength;
			}
			CoreUtilities.CopyBytes(output, 0, derivedKey, 0, keyLengthBits);
			return derivedKey;
		}
		static void ComputeBlock(KeyedHashAlgorithm hmac, byte[] passwordBytes, byte[] saltBytes, int iterations, int blockIndex, byte[] output, int outputOffset)
		{
			// Block numbers are 1-based and appended to the salt as 4 big-endian bytes, so the
			// first block hashes salt followed by 00 00 00 01.
			blockIndex++;
			byte[] block = new byte[saltBytes.Length + 4];
			CoreUtilities.CopyBytes(saltBytes, 0, block, 0, saltBytes.Length);
			block[saltBytes.Length] = (byte)((blockIndex & 0xFF000000L) >> 24);
			block[saltBytes.Length + 1] = (byte)((blockIndex & 0x00FF0000) >> 16);
			block[saltBytes.Length + 2] = (byte)((blockIndex & 0x0000FF00) >> 8);
			block[saltBytes.Length + 3] = (byte)(blockIndex & 0x000000FF);
			// The accumulator starts at zero, so an iteration count of 0 or less yields an
			// all-zero block.
			byte[] result = new byte[CryptoHelper2.GetHashSize(hmac) / 8];
			// Each pass feeds the previous HMAC output back in as the next input and XORs it into
			// result: U1 uses salt plus index, U2 uses U1, and so on.
			for (int iteration = 0; iteration < iterations; iteration++)
			{
				hmac.Initialize();
				// Initialize may clear the key, so the password is reapplied before each HMAC.
				CryptoHelper2.SetHmacKey(hmac, passwordBytes);
				hmac.TransformFinalBlock(block, 0, block.Length);
				block = CryptoHelper2.GetHashValue(hmac);
				XorInto(result, block);
			}
			CoreUtilities.CopyBytes(result, 0, output, outputOffset, result.Length);
		}
		static void XorInto(byte[] target, byte[] source)
		{
			for (int i = 0; i < target.Length; i++)
			{
				target[i] ^= source[i];
			}
		}
		/// <summary>
		/// Integer ceiling division: 32 by 20 gives 1 plus 1 for the remainder 12, which is 2.
		/// </summary>
		int CeilDivide(int dividend, int divisor)
		{
			return (dividend / divisor) + ((dividend % divisor) > 0 ? 1 : 0);
		}
	}
}
namespace PdfSigning
{
	/// <summary>
	/// Poly1305 one-time authenticator. SetKey takes a 32-byte key, Update buffers data into
	/// 16-byte blocks, and Finish produces a 16-byte tag.
	/// </summary>
	internal class Poly1305Mac
	{
		private const int CarryShift = 31;
		public Poly1305Mac()
		{
			ResetState();
		}
		public const int BlockSize = 16;
		public const int TagBits = 128;
		int bufferedCount;
		/// <summary>
		/// pad holds the second key half, added to the tag at the end.
		/// </summary>
		uint[] pad = new uint[4];
		/// <summary>
		/// r holds the clamped first key half as four little-endian 32-bit words.
		/// </summary>
		uint[] r = new uint[4];
		/// <summary>
		/// h is the 130-bit accumulator as five 32-bit words; h[4] holds only the top few bits
		/// after each reduction.
		/// </summary>
		uint[] h = new uint[5];
		/// <summary>
		/// buffer holds the trailing partial block, and bufferedCount is how many of its bytes are
		/// valid.
		/// </summary>
		byte[] buffer = new byte[16];
		byte[] tag = new byte[0];
		public void ResetState()
		{
			bufferedCount = 0;
			int i;
			for (i = 0; i < BlockSize; i++)
			{
				buffer[i] = 0;
			}
			for (i = 0; i < 4; i++)
			{
				pad[i] = r[i] = 0;
			}
			for (i = 0; i < 5; i++)
			{
				h[i] = 0;
			}
			tag = new byte[0];
		}
		public void Reset()
		{
			ResetState();
		}
		/// <summary>
		/// The key must be at least 32 bytes: bytes 0–15 become r and bytes 16–31 become pad. The
		/// return value is always 0.
		/// </summary>
		public int SetKey(byte[] key)
		{
			LoadWords(key, 0, BlockSize, r);
			LoadWords(key, BlockSize, BlockSize, pad);
			ClampR();
			return 0;
		}
		public void Update(byte[] data, int offset, int length)
		{
			ProcessData(data, offset, length, this);
		}
		public void UpdateSegment(byte[] data, int length)
		{
			Update(data, 0, length);
		}
		/// <summary>
		/// ComputeTag changes h and the buffer, so call Reset and SetKey before authenticating
		/// another message.
		/// </summary>
		public void Finish()
		{
			tag = ComputeTag(this);
		}
		public byte[] GetTag()
		{
			return tag;
		}
		/// <summary>
		/// Tops up any buffered partial block first, then processes whole blocks straight from
		/// data, then buffers the rest. For example, with 10 bytes buffered and 20 arriving, 6
		/// complete the block, no whole block remains, and 14 bytes are buffered.
		/// </summary>
		void ProcessData(byte[] data, int offset, int length, Poly1305Mac state)
		{
			int remaining;
			if (data == null)
			{
				throw new ArgumentNullException("data");
			}
			if (length == 0)
			{
				return;
			}
			if (state.bufferedCount > 0)
			{
				remaining = BlockSize - state.bufferedCount;
				if (length >= remaining)
				{
					Array.Copy(data, offset, state.buffer, state.bufferedCount, remaining);
					ProcessBlocks(state.buffer, BlockSize, 0, 1, state);
					offset += remaining;
					length -= remaining;
				}
				else
				{
					Array.Copy(data, offset, state.buffer, state.bufferedCount, length);
					state.bufferedCount += length;
					return;
				}
			}
			// Splits off the tail that does not fill a whole block so that only multiples of 16 go
			// to ProcessBlocks.
			remaining = length % BlockSize;
			length -= remaining;
			if (length >= BlockSize)
			{
				ProcessBlocks(data, length, offset, 1, state);
				offset += length;
			}
			if (remaining > 0)
			{
				Array.Copy(data, offset, state.buffer, 0, remaining);
			}
			state.bufferedCount = remaining;
		}
		byte[] ComputeTag(Poly1305Mac state)
		{
			uint[] g = new uint[5];
			uint mask;
			ulong carry;
			// A final partial block gets a 0x01 byte and zero fill, then is processed with padBit
			// 0 because its marker bit already sits inside the data.
			if (state.bufferedCount > 0)
			{
				state.buffer[state.bufferedCount++] = 1;
				for (int i = state.bufferedCount; i < BlockSize; i++)
				{
					state.buffer[i] = 0;
				}
				ProcessBlocks(state.buffer, BlockSize, 0, 0, state);
			}
			// Computes g = h + 5. If h is at least 2^130-5, this addition carries into bit 130,
			// which sets g[4]>>2.
			g[0] = (uint)(carry = (state.h[0] & 0xffffffffUL) + 5);
			g[1] = (uint)(carry = (state.h[1] & 0xffffffffUL) + (carry >> 32));
			g[2] = (uint)(carry = (state.h[2] & 0xffffffffUL) + (carry >> 32));
			g[3] = (uint)(carry = (state.h[3] & 0xffffffffUL) + (carry >> 32));
			g[4] = state.h[4] + (uint)(carry >> 32);

			// mask becomes all ones when g reached 2^130, selecting g (that is, h minus p);
			// otherwise it is zero and h is kept. The selection uses no branch.
			mask = 0u - (g[4] >> 2);

			g[0] &= mask;
			g[1] &= mask;
			g[2] &= mask;
			g[3] &= mask;
			mask = ~mask;

			state.h[0] = (state.h[0] & mask) | g[0];
			state.h[1] = (state.h[1] & mask) | g[1];
			state.h[2] = (state.h[2] & mask) | g[2];
			state.h[3] = (state.h[3] & mask) | g[3];

			// Adds pad modulo 2^128: the carry out of h[3] and the whole of h[4] are dropped.
			state.h[0] = (uint)(carry = (state.h[0] & 0xffffffffUL) + (state.pad[0] & 0xffffffffUL));
			state.h[1] = (uint)(carry = (state.h[1] & 0xffffffffUL) + (carry >> 32) + (state.pad[1] & 0xffffffffUL));
			state.h[2] = (uint)(carry = (state.h[2] & 0xffffffffUL) + (carry >> 32) + (state.pad[2] & 0xffffffffUL));
			state.h[3] = (uint)(carry = (state.h[3] & 0xffffffffUL) + (carry >> 32) + (state.pad[3] & 0xffffffffUL));

			state.tag = ToBytes(state.h);
			return state.tag;
		}

		/// <summary>
		/// Serialises four words little-endian; the shift by BlockSize is a shift of 16 bits.
		/// </summary>
		byte[] ToBytes(uint[] words)
		{
			uint wordIndex, byteIndex;
			byte[] result = new byte[BlockSize];
			wordIndex = 0;
			for (byteIndex = 0; byteIndex < BlockSize; )
			{
				result[byteIndex++] = (byte)(words[wordIndex] & 0xff);
				result[byteIndex++] = (byte)((words[wordIndex] >> 8) & 0xff);
				result[byteIndex++] = (byte)((words[wordIndex] >> BlockSize) & 0xff);
				result[byteIndex++] = (byte)((words[wordIndex] >> 24) & 0xff);
				wordIndex++;
			}

			return result;
		}
		/// <summary>
		/// Reads little-endian 32-bit words. length must be a multiple of 4 and the words array
		/// large enough for length/4 entries.
		/// </summary>
		void LoadWords(byte[] source, int offset, int length, uint[] words)
		{
			length += offset;
			int wordIndex = 0;
			for (int i = offset; i < length; )
			{
				words[wordIndex] = (uint)((source[i++] & 0xff) | ((source[i++] << 8) & 0xff00) | ((source[i++] << BlockSize) & 0xff0000)) | (uint)((source[i++] << 24) & 0xff000000L);
				wordIndex++;
			}
		}

		/// <summary>
		/// Clearing these bits of r keeps the products in ProcessBlocks within 64 bits and makes
		/// r[1..3] divisible by 4.
		/// </summary>
		private void ClampR()
		{
			r[0] &= 0x0fffffff;
			r[1] &= 0x0ffffffc;
			r[2] &= 0x0ffffffc;
			r[3] &= 0x0ffffffc;
		}
		void ProcessBlocks(byte[] data, int length, int offset, uint padBit, Poly1305Mac state)
		{
			// s_i = r_i + r_i/4 = 5·r_i/4 is exact because of the clamp. It folds the 2^130 ≡ 5
			// (mod p) reduction into the multiplication.
			uint s1 = state.r[1] + (state.r[1] >> 2);
			uint s2 = state.r[2] + (state.r[2] >> 2);
			uint s3 = state.r[3] + (state.r[3] >> 2);
			while (length >= BlockSize)
			{
				uint word = (uint)((data[offset++] & 0xff) | ((data[offset++] << 8) & 0xff00) | ((data[offset++] << BlockSize) & 0xff0000)) | (uint)((data[offset++] << 24) & 0xff000000L);
				ulong d0;
				state.h[0] = (uint)(d0 = (state.h[0] & 0xffffffffUL) + (word & 0xffffffffUL));
				word = (uint)((data[offset++] & 0xff) | ((data[offset++] << 8) & 0xff00) | ((data[offset++] << BlockSize) & 0xff0000)) | (uint)((data[offset++] << 24) & 0xff000000L);
				ulong d1;
				state.h[1] = (uint)(d1 = (state.h[1] & 0xffffffffUL) + (d0 >> 32) + (word & 0xffffffffUL));
				word = (uint)((data[offset++] & 0xff) | ((data[offset++] << 8) & 0xff00) | ((data[offset++] << BlockSize) & 0xff0000)) | (uint)((data[offset++] << 24) & 0xff000000L);
				ulong d2;
				state.h[2] = (uint)(d2 = (state.h[2] & 0xffffffffUL) + (d1 >> 32) + (word & 0xffffffffUL));
				word = (uint)((data[offset++] & 0xff) | ((data[offset++] << 8) & 0xff00) | ((data[offset++] << BlockSize) & 0xff0000)) | (uint)((data[offset++] << 24) & 0xff000000L);
				ulong d3;
				state.h[3] = (uint)(d3 = (state.h[3] & 0xffffffffUL) + (d2 >> 32) + (word & 0xffffffffUL));
				// padBit adds 2^128 for each full block, which is the implicit high 1 bit of a
				// complete 16-byte block.
				state.h[4] += (uint)(d3 >> 32) + padBit;
				// Schoolbook multiply of h by r modulo 2^130-5: terms that would land at or above
				// 2^128 use s_i in place of r_i.
				d0 = (state.h[0] & 0xffffffffUL) * state.r[0] + (state.h[1] & 0xffffffffUL) * s3 + (state.h[2] & 0xffffffffUL) * s2 + (state.h[3] & 0xffffffffUL) * s1;
				d1 = (state.h[0] & 0xffffffffUL) * state.r[1] + (state.h[1] & 0xffffffffUL) * state.r[0] + (state.h[2] & 0xffffffffUL) * s3 + (state.h[3] & 0xffffffffUL) * s2 + (ulong)state.h[4] * (ulong)s1;
				d2 = (state.h[0] & 0xffffffffUL) * state.r[2] + (state.h[1] & 0xffffffffUL) * state.r[1] + (state.h[2] & 0xffffffffUL) * state.r[0] + (state.h[3] & 0xffffffffUL) * s3 + (ulong)state.h[4] * (ulong)s2;
				d3 = (state.h[0] & 0xffffffffUL) * state.r[3] + (state.h[1] & 0xffffffffUL) * state.r[2] + (state.h[2] & 0xffffffffUL) * state.r[1] + (state.h[3] & 0xffffffffUL) * state.r[0] + (ulong)state.h[4] * (ulong)s3;
				state.h[4] *= state.r[0];
				state.h[0] = (uint)d0;
				state.h[1] = (uint)(d1 += d0 >> 32);
				state.h[2] = (uint)(d2 += d1 >> 32);
				state.h[3] = (uint)(d3 += d2 >> 32);
				state.h[4] += (uint)(d3 >> 32);
				// Bits of h[4] above 2 are worth 2^130 ≡ 5, so carry = (h4>>2)·5, computed as
				// (h4>>2) + (h4 & ~3).
				uint carry = (state.h[4] >> 2) + (uint)(state.h[4] & 0xfffffffffffffffc);
				state.h[4] &= 3;
				state.h[0] += carry;
				// Computes 1 when the preceding addition wrapped around 32 bits and 0 otherwise,
				// propagating the carry without a branch.
				carry = (state.h[0] ^ ((state.h[0] ^ carry) | ((state.h[0] - carry) ^ carry))) >> CarryShift;
				state.h[1] += carry;
				carry = (state.h[1] ^ ((state.h[1] ^ carry) | ((state.h[1] - carry) ^ carry))) >> CarryShift;
				state.h[2] += carry;
				carry = (state.h[2] ^ ((state.h[2] ^ carry) | ((state.h[2] - carry) ^ carry))) >> CarryShift;
				state.h[3] += carry;
				carry = (state.h[3] ^ ((state.h[3] ^ carry) | ((state.h[3] - carry) ^ carry))) >> CarryShift;
				state.h[4] += carry;
				length -= BlockSize;

			}
		}
	}
}
namespace PdfSigning
{
	/// <summary>
	/// Holds a managed RSA instance plus the parameters last imported, and forwards encryption,
	/// decryption, signing and verification to it.
	/// </summary>
	internal class RsaAlgorithm : IRsaKeyOps
	{
		RSAParameters parameters;
		RsaManaged rsa = new RsaManaged();
		public void SetRsaParameters(RSAParameters rsaParameters)
		{
			// A fresh instance discards earlier keys before the new parameters are imported.
			rsa = new RsaManaged();
			rsa.ImportParameters(rsaParameters);
			parameters = rsaParameters;
		}
		public RSAParameters GetRsaParameters()
		{
			return parameters;
		}
		/// <summary>
		/// Sets KeySize on the current instance, then exports its parameters with the first flag
		/// true; GetRsaParameters is unaffected by this.
		/// </summary>
		public RSAParameters GetRsaParametersFor(int keySize)
		{
			rsa.KeySize = keySize;
			return rsa.ExportKeyParameters(true, false);
		}
		public void ResetRsa()
		{
			rsa.ClearKeys();
		}
		public byte[] EncryptRsaData(byte[] data, bool useOaep, byte[] label, string hashAlgorithm, string mgfHashAlgorithm)
		{
			return rsa.EncryptCore(data, useOaep, label, hashAlgorithm, mgfHashAlgorithm);
		}
		public byte[] DecryptRsaData(byte[] data, bool useOaep, byte[] label, string hashAlgorithm, string mgfHashAlgorithm)
		{
			return rsa.DecryptCore(data, useOaep, label, hashAlgorithm, mgfHashAlgorithm);
		}
		public byte[] SignRsaData(byte[] data, string hashAlgorithm, bool usePss, string mgfHashAlgorithm, int saltLength, bool useDigestInfo)
		{
			// With useDigestInfo the hash name goes to the signer so the digest can be wrapped.
			// Without it, the data is signed as given, and the hash name is used for nothing but
			// the MGF hash argument.
			if (useDigestInfo)
			{
				return rsa.SignHashWithOptions(data, hashAlgorithm, usePss, mgfHashAlgorithm, saltLength);
			}
			else
			{
				return rsa.SignHashPss(data, usePss, mgfHashAlgorithm, saltLength);
			}
		}
		public bool VerifyRsa(byte[] data, byte[] signature, string hashAlgorithm, bool usePss, string mgfHashAlgorithm, int saltLength, bool useDigestInfo)
		{
			// Verification takes useDigestInfo as an argument instead of branching here, so both
			// encodings share one call.
			return rsa.VerifyHashCore(signature, hashAlgorithm, data, usePss, mgfHashAlgorithm, saltLength, useDigestInfo);
		}
	}
}

/*
 * Converts keys between PEM/DER encodings and the KeyStore model, exports a loaded
 * CertificateStore in many formats, generates new keys and builds certificate chains. Input is
 * classified by PEM header text or by the algorithm OID found in the DER, which yields a key type
 * (1 RSA, 2 DSA, 3 EC, 4 EdDSA). KeyType must be set before ReadKeyStructure or ReadLegacyKey,
 * because they use it to choose which ASN.1 layout to walk with BerCodec. ExportKey dispatches on
 * a format string and, for PEM, calls itself with a narrower format. The chain builders pair each
 * certificate's issuer with a candidate's subject, check the signature, and drop or skip
 * candidates already used so the walk cannot loop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Security.Cryptography;

using App.CertificateStorage;

namespace PdfSigning2
{
	internal partial class CertificateHelper
	{
		/// <summary>
		/// Reads only public components, using the key type already stored in keyinfo. With pkcs8
		/// set, the data is expected to be a SEQUENCE whose first child is the algorithm SEQUENCE
		/// and whose second child is a BIT STRING wrapping the inner key. Without it, the raw
		/// public structure is read directly. EC and EdDSA always take the wrapped layout, and EC
		/// checks its OID whether or not the flag is set.
		/// </summary>
		private static void ReadLegacyKey(KeyStore keyinfo, byte[] keydata, bool pkcs8) {
			// Any exception, including the one raised for an unknown type, is reduced to a message
			// here and rethrown once at the end as EngineException 280, so callers see a single
			// error code.
			string strKeyError = "";

			try {
				BerCodec key = new BerCodec(keydata);
				key.ParseRecursively();
				
				if (keyinfo.KeyType == 1)
				{
					if (pkcs8)
					{
						// ReadAlgorithmOid looks for the OID as the first element of the first
						// child, which matches this public-key wrapper and not the PKCS#8 private
						// layout.
						string keyOid = ReadAlgorithmOid(keydata);
						if (!("1.2.840.113549.1.1.1".Equals(keyOid) || "1.2.840.113549.1.1.10".Equals(keyOid))) throw new Exception("Invalid PKCS8 RSA key data.");
						// The BIT STRING holds a second DER structure whose first two children are
						// the modulus and the exponent, so it is parsed again.
						key = new BerCodec(key.GetChild(1).ReadBitString());
						key.ParseRecursively();
					}
					keyinfo.RsaKey.Modulus = key.GetChild(0).ReadContent();
					keyinfo.RsaKey.Exponent = key.GetChild(1).ReadContent();
				}
				else if (keyinfo.KeyType == 2)
				{
					if (pkcs8)
					{
						if (!"1.2.840.10040.4.1".Equals(ReadAlgorithmOid(keydata))) throw new Exception("Invalid PKCS8 DSA key data");
						// The domain parameters p, q and g sit in the algorithm identifier as the
						// second element, while Y comes from the re-parsed BIT STRING.
						keyinfo.DsaKey.P = key.GetChild(0).GetChild(1).GetChild(0).ReadContent();
						keyinfo.DsaKey.Q = key.GetChild(0).GetChild(1).GetChild(1).ReadContent();
						keyinfo.DsaKey.G = key.GetChild(0).GetChild(1).GetChild(2).ReadContent();
						key = new BerCodec(key.GetChild(1).ReadBitString());
						key.ParseRecursively();
						keyinfo.DsaKey.Y = key.ReadContent();
					}
					else
					{
						keyinfo.DsaKey.P = key.GetChild(0).ReadContent();
						keyinfo.DsaKey.Q = key.GetChild(1).ReadContent();
						keyinfo.DsaKey.G = key.GetChild(2).ReadContent();
						keyinfo.DsaKey.Y = key.GetChild(3).ReadContent();
					}
				}
				else if (keyinfo.KeyType == 3)
				{
					if (!"1.2.840.10045.2.1".Equals(ReadAlgorithmOid(keydata))) throw new Exception("Invalid PKCS8 ECC key data");
					// A SEQUENCE tag (0x30) here means the curve is given as explicit domain
					// parameters, which are mapped back to a curve id. Otherwise the element is a
					// named-curve OID.
					if (key.GetChild(0).GetChild(1).GetTag() == 0x30)
					{
						EcDomainParameters qe = ParseEcPrivateKey(key.GetChild(0).GetChild(1).ReadContent());
						keyinfo.EcdsaKey.CurveId = EcKeyData.GetCurveIdFromParams(qe);
					}
					else
					{
						keyinfo.EcdsaKey.SetCurveByOid(key.GetChild(0).GetChild(1).ReadOid());
					}
					keyinfo.EcdsaKey.SetPublicKey(key.GetChild(1).ReadBitString());
				}
				else if (keyinfo.KeyType == 4)
				{
					// For EdDSA the algorithm OID itself selects the curve, and the BIT STRING is
					// the raw public key.
					keyinfo.EdDsaKey.SetCurveByOid(key.GetChild(0).GetChild(0).ReadOid());
					keyinfo.EdDsaKey.PublicKey = key.GetChild(1).ReadBitString();
				}
				else
				{
					throw new EngineException(280, "Unknown key type.");

				}
			}
			catch(Exception e) {
				strKeyError = EngineException.GetMessage(e);
			}

			if (!StringHelper.IsNullOrEmpty(strKeyError)) throw new EngineException(280, "Error decoding key: " + strKeyError);
		}

		/// <summary>
		/// Classifies PEM text by substring, then decodes the body of the matching block. The
		/// specific "RSA/DSA/EC PRIVATE" checks must come before the generic "PRIVATE KEY" check,
		/// because those headers also contain "PRIVATE KEY". For the generic PKCS#8 block, the type
		/// comes from the inner algorithm OID, and an unrecognised OID raises EngineException 271.
		/// </summary>
		public static void LoadPemKey(KeyStore keyinfo, string key) {
			byte[] der = null;
			bool p8 = false;

			if (key.Contains("RSA PRIVATE")) {
				der = StringHelper.DecodePem(StringHelper.StringToBytes(key), "RSA PRIVATE KEY");
				keyinfo.KeyType = 1;
			}
			else if (key.Contains("DSA PRIVATE")) {
				der = StringHelper.DecodePem(StringHelper.StringToBytes(key), "DSA PRIVATE KEY");
				keyinfo.KeyType = 2;
			}
			else if (key.Contains("EC PRIVATE")) {
				der = StringHelper.DecodePem(StringHelper.StringToBytes(key), "EC PRIVATE KEY");
				keyinfo.KeyType = 3;
			}
			else if (key.Contains("PRIVATE KEY")) {
				p8 = true;
				der = StringHelper.DecodePem(StringHelper.StringToBytes(key), "PRIVATE KEY");
				string keyOid = ReadPkcs8AlgorithmOid(der);
				if (keyOid.Equals("1.2.840.113549.1.1.1") || keyOid.Equals("1.2.840.113549.1.1.10"))
				{
					keyinfo.KeyType = 1;
				}
				else if (keyOid.Equals("1.2.840.10040.4.1"))
				{
					keyinfo.KeyType = 2;
				}
				else if (keyOid.Equals("1.2.840.10045.2.1"))
				{
					keyinfo.KeyType = 3;
				}
				else if (keyOid.Equals("1.3.101.112") || keyOid.Equals("1.3.101.113") ||
						keyOid.Equals("1.3.101.110") || keyOid.Equals("1.3.101.111")) 
				{
					keyinfo.KeyType = 4;
				}
				else
				{
					string strOid = "Unknown algorithm OID: " + keyOid;
					throw new EngineException(271, strOid);
				}
			}
			else {
				throw new EngineException(271, "Unknown key format.");
			}

			// p8 is true only for the generic block, so ReadKeyStructure unwraps the PKCS#8
			// envelope for that block alone.
			ReadKeyStructure(keyinfo, der, p8);
		}

		/// <summary>
		/// Infers the PKCS#8 flag from the data itself. ReadPkcs8AlgorithmOid returns a non-empty
		/// OID only when the second top-level element is a SEQUENCE starting with an OID. A PKCS#1
		/// RSA key has an INTEGER there, so it yields "" and is read as PKCS#1.
		/// </summary>
		public static void LoadKeyOfType(KeyStore keyinfo, int type, byte[] der) {
			keyinfo.KeyType = type;
			ReadKeyStructure(keyinfo, der, !StringHelper.IsNullOrEmpty(ReadPkcs8AlgorithmOid(der)));
		}

		/// <summary>
		/// Fills the private and public fields of keyinfo from a DER private key, choosing the
		/// layout by KeyType and pkcs8. In the PKCS#8 envelope, child 0 is the version, child 1 is
		/// the algorithm identifier and child 2 is an OCTET STRING holding the algorithm-specific
		/// key. Any failure is reported as EngineException 280 with the prefix "Error decoding key:
		/// ".
		/// </summary>
		private static void ReadKeyStructure(KeyStore keyinfo, byte[] keydata, bool pkcs8) {
			string strKeyError = "";
			
			try {
				BerCodec key = new BerCodec(keydata);
				key.ParseRecursively();

				if (keyinfo.KeyType == 1)
				{
					if (pkcs8)
					{
						string keyOid = ReadPkcs8AlgorithmOid(keydata);
						if (!("1.2.840.113549.1.1.1".Equals(keyOid) || "1.2.840.113549.1.1.10".Equals(keyOid))) throw new Exception("Invalid PKCS8 RSA key data");
						// The OCTET STRING content is itself an RSA private key SEQUENCE, so it is
						// parsed as a new tree. Its child 0 is the version, which is why reading
						// starts at child 1.
						key = new BerCodec(key.GetChild(2).ReadContent());
						key.ParseRecursively();
						keyinfo.RsaKey.Modulus = key.GetChild(1).ReadContent();
						keyinfo.RsaKey.Exponent = key.GetChild(2).ReadContent();
						keyinfo.RsaKey.D = key.GetChild(3).ReadContent();
						keyinfo.RsaKey.P = key.GetChild(4).ReadContent();
						keyinfo.RsaKey.Q = key.GetChild(5).ReadContent();
						keyinfo.RsaKey.DP = key.GetChild(6).ReadContent();
						keyinfo.RsaKey.DQ = key.GetChild(7).ReadContent();
						keyinfo.RsaKey.InverseQ = key.GetChild(8).ReadContent();

					}
					else
					{
						keyinfo.RsaKey.Modulus = key.GetChild(1).ReadContent();
						keyinfo.RsaKey.Exponent = key.GetChild(2).ReadContent();
						keyinfo.RsaKey.D = key.GetChild(3).ReadContent();
						keyinfo.RsaKey.P = key.GetChild(4).ReadContent();
						keyinfo.RsaKey.Q = key.GetChild(5).ReadContent();
						keyinfo.RsaKey.DP = key.GetChild(6).ReadContent();
						keyinfo.RsaKey.DQ = key.GetChild(7).ReadContent();
						keyinfo.RsaKey.InverseQ = key.GetChild(8).ReadContent();
					}

					// Recomputes DP, DQ and InverseQ from D, P and Q, so the values just read for
					// those three fields are replaced by derived ones.
					FillCrtParameters(keyinfo);
				}
				else if (keyinfo.KeyType == 2)
				{
					if (pkcs8)
					{
						if (!"1.2.840.10040.4.1".Equals(ReadPkcs8AlgorithmOid(keydata))) throw new Exception("Invalid PKCS8 DSA key data");
						// In PKCS#8 the DSA parameters p, q and g are the second element of the
						// algorithm identifier. The private value X is a lone INTEGER inside the
						// OCTET STRING, so the re-parsed root is read directly.
						keyinfo.DsaKey.P = key.GetChild(1).GetChild(1).GetChild(0).ReadContent();
						keyinfo.DsaKey.Q = key.GetChild(1).GetChild(1).GetChild(1).ReadContent();
						keyinfo.DsaKey.G = key.GetChild(1).GetChild(1).GetChild(2).ReadContent();
						key = new BerCodec(key.GetChild(2).ReadContent());
						key.ParseRecursively();
						keyinfo.DsaKey.X = key.ReadContent();
					}
					else
					{
						// The plain DSA layout is version, p, q, g, y, x in that order, so the
						// fields start at child 1.
						keyinfo.DsaKey.P = key.GetChild(1).ReadContent();
						keyinfo.DsaKey.Q = key.GetChild(2).ReadContent();
						keyinfo.DsaKey.G = key.GetChild(3).ReadContent();
						keyinfo.DsaKey.Y = key.GetChild(4).ReadContent();
						keyinfo.DsaKey.X = key.GetChild(5).ReadContent();
					}
				}
				else if (keyinfo.KeyType == 3)
				{
					if (pkcs8) 
					{
						if (!"1.2.840.10045.2.1".Equals(ReadPkcs8AlgorithmOid(keydata))) throw new Exception("Invalid PKCS8 ECC key data");
						if (key.GetChild(1).GetChild(1).GetTag() == 0x30)
						{
							EcDomainParameters qe = ParseEcPrivateKey(key.GetChild(1).GetChild(1).ReadContent());
							keyinfo.EcdsaKey.CurveId = EcKeyData.GetCurveIdFromParams(qe);
						}
						else
						{
							keyinfo.EcdsaKey.SetCurveByOid(key.GetChild(1).GetChild(1).ReadOid());
						}
						// Replaces key with the inner structure carried in the OCTET STRING, so
						// the code below reads the same layout whether or not the key came
						// wrapped.
						key = key.GetChild(2).ReadChild();
						key.ParseRecursively();
					}


					// Child 0 is the version and child 1 holds the private scalar bytes. Optional
					// tagged elements follow: [0] for curve parameters and [1] for the public key.
					keyinfo.EcdsaKey.PrivateKey = key.GetChild(1).ReadContent();

					BerCodec ua1 = null;
					BerCodec ua2 = null;

					// With four children both optional elements are present. With three, the tag
					// of the last one decides: the constructed bit 0x20 must be set, and a tag
					// number of 0 means parameters while 1 means public key. Example: tag 0xA1 has
					// 0x20 set and low bits 1, so it is taken as the public key.
					if (key.GetChildCount() == 4)
					{
						ua1 = key.GetChild(2).GetChild(0);
						ua2 = key.GetChild(3).GetChild(0);
					}
					else if (key.GetChildCount() == 3)
					{
						if (((key.GetChild(2).GetTag() & 0x20) == 0x20) && ((key.GetChild(2).GetTag() & 0x0F) == 0))
						{
							ua1 = key.GetChild(2).GetChild(0);
						}
						if (((key.GetChild(2).GetTag() & 0x20) == 0x20) && ((key.GetChild(2).GetTag() & 0x0F) == 1))
						{
							ua2 = key.GetChild(2).GetChild(0);
						}
					}

					if (ua1 != null)
					{
						// Bit 0x10 is set for a SEQUENCE tag (0x30), which marks explicit domain
						// parameters. An OID tag (0x06) lacks it and is read as a named curve.
						// When no [0] element exists, the curve set from the PKCS#8 algorithm
						// identifier is kept.
						if ((ua1.GetTag() & 0x10) == 0x10)
						{
							EcDomainParameters qe = ParseEcPrivateKey(ua1.ReadContent());
							keyinfo.EcdsaKey.CurveId = EcKeyData.GetCurveIdFromParams(qe);
						}
						else
						{
							keyinfo.EcdsaKey.SetCurveByOid(ua1.ReadOid());
						}
					}

					if (ua2 != null)
					{
						keyinfo.EcdsaKey.SetPublicKey(ua2.ReadBitString());
					}
					else
					{
						// Without an embedded public key, it is derived from the private scalar,
						// which needs the curve to have been set first.
						keyinfo.EcdsaKey.ComputePublicKey();
					}

				}
				else if (keyinfo.KeyType == 4)
				{
					// The curve comes from the algorithm OID. Child 2 is an OCTET STRING wrapping
					// another OCTET STRING, and the inner one holds the raw private key.
					keyinfo.EdDsaKey.SetCurveByOid(key.GetChild(1).GetChild(0).ReadOid());
					BerCodec pk = new BerCodec(key.GetChild(2).ReadContent());
					pk.ParseChildren();
					keyinfo.EdDsaKey.PrivateKey = pk.ReadContent();
					// Scans the optional trailing elements for a primitive, context-specific [1]
					// element: bit 0x20 must be clear and bits 0x81 set. That element is taken as
					// the public key. ComputePublicKey runs afterwards in every case.
					int ii=3;
					while (key.GetChildCount() > ii)
					{
						if ((key.GetChild(ii).GetTag() & 0x20) != 0x20 && (key.GetChild(ii).GetTag() & 0x81) == 0x81)
						{
							keyinfo.EdDsaKey.PublicKey = key.GetChild(ii).ReadContent();
						}
						ii++;
					}
					keyinfo.EdDsaKey.ComputePublicKey();
				}
				else
				{
					throw new EngineException(280, "Unknown key type.");
				}

			}
			catch(Exception e) {
				strKeyError = EngineException.GetMessage(e);
			}

			if (!StringHelper.IsNullOrEmpty(strKeyError)) throw new EngineException(280, "Error decoding key: " + strKeyError);

		}

		/// <summary>
		/// Any text containing "PRIVATE KEY" goes to the PEM key loader, and everything else is
		/// treated as an SSH public-key blob. The parsed result is then copied into keyinfo.
		/// </summary>
		public static void LoadPemObject(KeyStore keyinfo, string key) {
			KeyDataBase certRequest = null;
			if (key.Contains("PRIVATE KEY"))
			{
				certRequest = LoadKeyFromPem(key);
			}
			else
			{
				certRequest = LoadKeyFromSshBlob(key);
			}
			ImportKeyData(keyinfo, certRequest);
		}

		/// <summary>
		/// Only these four traditional PEM headers take the LoadPemObject path. Other text,
		/// including generic PKCS#8 blocks, goes to ParsePemKey.
		/// </summary>
		public static void LoadKeyText(KeyStore keyinfo, string key)
		{
			if (key.Contains("BEGIN RSA PRIVATE KEY") || key.Contains("BEGIN RSA PUBLIC KEY") || key.Contains("BEGIN DSA PRIVATE KEY") || key.Contains("BEGIN EC PRIVATE KEY"))
			{
				LoadPemObject(keyinfo, key);
			}
			else
			{
				ParsePemKey(keyinfo, key);
			}
		}

		/// <summary>
		/// Parses into a scratch KeyStore so the caller's objects are untouched, then re-exports
		/// the key in PKCS#1 form.
		/// </summary>
		public static string ConvertToPkcs1(string key)
		{
			KeyStore tempKeyInfo = new KeyStore();
			ParsePemKey(tempKeyInfo, key);
			return ExportToFormat(tempKeyInfo, "PKCS1");
		}

		/// <summary>
		/// Parses into a scratch KeyStore and returns the PuTTY key file bytes as a string,
		/// encrypted with password and written in the given version.
		/// </summary>
		public static string ExportKeyText(string key, string password, string ppkver)
		{
			KeyStore tempKeyInfo = new KeyStore();
			ParsePemKey(tempKeyInfo, key);

			return StringHelper.BytesToString(EncodePuttyKeyFile(tempKeyInfo, password, ppkver));
		}


		/// <summary>
		/// Derives the RSA CRT values when D, P and Q are all present and non-empty. Otherwise the
		/// existing fields are left unchanged. DP = D mod (P-1), DQ = D mod (Q-1), InverseQ = Q⁻¹
		/// mod P. Example: P=5, Q=11, D=27 gives DP=27 mod 4=3, DQ=27 mod 10=7, and InverseQ=1,
		/// since 11 ≡ 1 mod 5.
		/// </summary>
		public static void FillCrtParameters(KeyStore keyinfo) {

			if ((keyinfo.RsaKey.D != null && keyinfo.RsaKey.D.Length != 0) && (keyinfo.RsaKey.P != null && keyinfo.RsaKey.P.Length != 0) && (keyinfo.RsaKey.Q != null && keyinfo.RsaKey.Q.Length != 0)) {
				BigNumber bD = new BigNumber(1, keyinfo.RsaKey.D);
				BigNumber bP = new BigNumber(1, keyinfo.RsaKey.P);
				BigNumber bQ = new BigNumber(1, keyinfo.RsaKey.Q);

				keyinfo.RsaKey.DP = bD.Mod(bP.Subtract(BigNumber.One)).ToByteArrayUnsigned();
				keyinfo.RsaKey.DQ = bD.Mod(bQ.Subtract(BigNumber.One)).ToByteArrayUnsigned();
				keyinfo.RsaKey.InverseQ = bQ.ModInverse(bP).ToByteArrayUnsigned();
			}
		}

		/// <exception cref="EngineException">Thrown if certificate is not loaded.</exception>
		public static byte[] ExportKey(CertificateStore cert, string format, bool pk, string pass, Hashtable options, string kdfAlgorithm, string kdfOptions)
		{
			// Holds the "Comment" option, defaulting to "". It is passed to the SSH public-key,
			// SSH2 private-key and PPK exporters.
			string encoding;

			// Formats are compared case-insensitively, and SSH formats are matched by prefix. pk
			// asks for private material, which is refused for stores whose key is held in a
			// PKCS#11 entry. When no branch returns, control reaches the "Unsupported export
			// format" exception at the end.
			if (cert.IsEmpty()) throw new EngineException(288, "A valid certificate must be loaded before exporting.");
			if (pk && cert.HasKeyPackEntry()) throw new EngineException(288, "Cannot export PKCS#11 certificate's private key");

			if (SystemUtilities.GetSynchronized(options, "Comment") == null)
				encoding = "";
			else encoding = (string)SystemUtilities.GetSynchronized(options, "Comment");

			// Auto prefers a PFX when a PKCS#12 entry exists and pk is set. Next comes the
			// certificate as PEM, then the key as PKCS#8, encrypted with pass only when pk is set.
			if (StringHelper.EqualsIgnoreCase(format, "Auto"))
			{
				if (cert.HasPkcs12Entry() && pk)
				{
					return EncodePfx(cert.SelectedCertificate().Certificate.Certificate, pass, cert.ActiveKey(), null, kdfAlgorithm, kdfOptions);
				}
				else if (cert.GetCertificateHash().Length != 0)
				{
					return StringHelper.EncodePem(cert.GetCertificateHash(), "CERTIFICATE");
				}
				if (cert.HasKeyEntry())
				{
					if (pk)
					{
						if (!cert.HasAnyKey())
							throw new EngineException(288, "Cannot export public key to PKCS8 private key format.");
						return StringHelper.StringToBytes(ExportEncryptedPkcs8(cert.ActiveKey(), pass));
					}
					
					return StringHelper.StringToBytes(ExportUnencryptedPkcs8(cert.ActiveKey()));
				}

			}
			else if (StringHelper.EqualsIgnoreCase(format, "PFX") || StringHelper.EqualsIgnoreCase(format, "PKCS12"))
			{
				if (cert.HasPkcs12Entry())
				{
					return EncodePfx(cert.SelectedCertificate().Certificate.Certificate, pass, cert.ActiveKey(), null, kdfAlgorithm, kdfOptions);
				}
				else if (cert.HasKeyEntry())	// Robust export support using Fake Cert
				{
					// A key without a certificate is given a self-signed certificate whose subject
					// comes from the "FakeCertSubject" option, so the PFX still holds a
					// certificate. The key is included only if it has private material.
					string fakeSubj = (string)SystemUtilities.GetSynchronized(options, "FakeCertSubject");
					X509Certificate3 fakeCert = CreateSelfSignedCertificate(cert.ActiveKey(), fakeSubj);
					if (!cert.ActiveKey().HasPrivateKeyMaterial())
					{
						return EncodePfx(fakeCert, pass, null, null, kdfAlgorithm, kdfOptions);
					}
					else
					{
						return EncodePfx(fakeCert, pass, cert.ActiveKey(), null, kdfAlgorithm, kdfOptions);
					}
				}
				else if (cert.HasCertEntry())
				{
					return EncodePfx(cert.SelectedCertificate().Certificate.Certificate, pass, null, null, kdfAlgorithm, kdfOptions);
				}
			}
			else if (StringHelper.EqualsIgnoreCase(format, "P7B"))
			{
				// Stored PKCS#7 bytes are returned as-is. Otherwise a new SignedData holding the
				// single certificate is encoded.
				if (cert.HasCertPackEntry())
				{
					return cert.StoredBytes();
				}
				else if (cert.HasKeyEntry())
				{
					throw new EngineException(288, "Cannot export key to P7B format.");
				}
				else 
				{
					ContentInfo2 p7 = Pkcs7Store.CreateSignedData();
					Pkcs7Store.AppendCertificate(p7, cert.GetCertificateHash());
					return p7.GetEncoded();
				}
			}
			else if (StringHelper.EqualsIgnoreCase(format, "X509"))
			{
				if (cert.HasKeyEntry())
				{
					throw new EngineException(288, "Cannot export key to X509 format.");
				}
				else
				{
					return StringHelper.EncodePem(cert.GetCertificateHash(), "CERTIFICATE");
				}
			}
			else if (StringHelper.EqualsIgnoreCase(format, "XML"))
			{
				// Without pk, a present certificate wins and is wrapped Base64 in X509Data.
				// Otherwise RSA or DSA key values are written as XML, with private fields only
				// when pk is set.
				if (!pk && cert.GetCertificateHash().Length != 0) {
					string cert64 = StringHelper.BytesToString(StringHelper.Base64Encode(cert.GetCertificateHash()));
					return StringHelper.StringToBytes("<X509Data><X509Certificate>" + cert64 + "</X509Certificate></X509Data>");
				}
				else if (cert.ActiveKey() != null) {
					if (pk && !cert.HasAnyKey()) throw new EngineException(288, "Cannot export public key to XML private key format.");
					if (cert.HasRsaKey()) 
					{
						if (!pk)
						{
							return StringHelper.StringToBytes(RsaToXml(cert.ExportRsaParameters(), false));
						}
						else
						{
							return StringHelper.StringToBytes(RsaToXml(cert.ExportRsaKey(), true));
						}
					}
					else if (cert.HasDsaKey())
					{
						if (!pk)
						{
							return StringHelper.StringToBytes(DsaToXml(cert.ExportDsaParameters(),false));
						}
						else
						{
							return StringHelper.StringToBytes(DsaToXml(cert.ExportDsaKey(),true));
						}
					}
					else
					{
						throw new EngineException(288, "Cannot export ECDSA key or EdDSA key to XML format.");
					}
				}
			}
			else if (StringHelper.EqualsIgnoreCase(format, "PKCS8"))
			{
				if (cert.ActiveKey() == null) throw new EngineException(288, "Cannot export certificate to PKCS8 format.");
				if (pk)
				{
					if (!cert.HasAnyKey()) throw new EngineException(288, "Cannot export public key to PKCS8 private key format.");
					return StringHelper.StringToBytes(ExportEncryptedPkcs8(cert.ActiveKey(), pass));
				}
				else
					return StringHelper.StringToBytes(ExportUnencryptedPkcs8(cert.ActiveKey()));
			}
			else if (StringHelper.EqualsIgnoreCase(format, "PEM"))
			{
				if (pk)
				{
					// PEM resolves to another format and recurses. Private RSA/DSA keys use PKCS1
					// and other keys use PKCS8. Without pk, a selected certificate is exported as
					// X509, and otherwise the key is exported as a public PKCS1 or PKCS8 block.
					return ExportKey(cert, (cert.ActiveKey() != null && (cert.ActiveKey().IsRsa() || cert.ActiveKey().IsDsa())) ? "PKCS1" : "PKCS8", true, pass, options, kdfAlgorithm, kdfOptions);
				}
				else if (cert.SelectedCertificate() != null) {
					return ExportKey(cert, "X509", false, pass, options, kdfAlgorithm, kdfOptions);
				}
				else if (cert.ActiveKey() != null)
				{
					return ExportKey(cert, (cert.ActiveKey().IsRsa() || cert.ActiveKey().IsDsa()) ? "PKCS1" : "PKCS8", false, pass, options, kdfAlgorithm, kdfOptions);
				}
			}
			else if (StringHelper.EqualsIgnoreCase(format, "PKCS1"))
			{
				if (cert.ActiveKey() == null) throw new EngineException(288, "Cannot export certificate to PKCS1 format.");
				if (pk) 
				{
					if (!cert.HasAnyKey()) throw new EngineException(288, "Cannot export public key to PKCS1/PEM private key format.");
					return StringHelper.StringToBytes(ExportEncryptedPkcs1(cert.ActiveKey(), pass));
				}
				else
					return StringHelper.StringToBytes(ExportUnencryptedPkcs1(cert.ActiveKey()));
			}
			else if (format.ToLower(CultureInfo.InvariantCulture).StartsWith("openssh", StringComparison.Ordinal))
			{
				if (cert.ActiveKey() == null) throw new EngineException(288, "Cannot export certificate to OpenSSH format.");

				string comment;
				if (pk)
				{
					if (!cert.HasAnyKey())
						throw new EngineException(288, "Cannot export public key to OpenSSHPrivateKey format.");
					comment = SystemUtilities.GetSynchronized(cert.ActiveKey().Attributes, "comment") == null ? "" : (string)SystemUtilities.GetSynchronized(cert.ActiveKey().Attributes, "comment");
					return StringHelper.StringToBytes(ExportOpenSshPrivateKey(cert.ActiveKey(), pass, comment));
				}
				else
				{
					// An optional "|N" suffix sets the line wrap width, which defaults to 72.
					// Example: "OpenSSH|64" splits to ["OpenSSH","64"] and wraps at 64. A
					// non-numeric suffix makes int.Parse throw.
					string[] alg = StringHelper.Split(format, "|", true);
					int wrapat = alg.Length > 1 ? int.Parse(alg[1]) : 72;
					return StringHelper.StringToBytes(ExportSshPublicKey(cert.ActiveKey(), false, wrapat, encoding));
				}
			}
			else if (format.ToLower(CultureInfo.InvariantCulture).StartsWith("ssh2publickey", StringComparison.Ordinal))
			{
				if (cert.ActiveKey() == null) throw new EngineException(288, "Cannot export certificate to SSH2PublicKey format.");

				string[] alg = StringHelper.Split(format, "|", true);
				int wrapat = alg.Length > 1 ? int.Parse(alg[1]) : 72;
				return StringHelper.StringToBytes(ExportSshPublicKey(cert.ActiveKey(), true, wrapat, encoding));
			}
			else if (format.ToLower(CultureInfo.InvariantCulture).StartsWith("ssh2privatekey", StringComparison.Ordinal))
			{
				if (cert.ActiveKey() == null) throw new EngineException(288, "Cannot export certificate to SSH2PublicKey format.");

				string[] alg = StringHelper.Split(format, "|", true);
				int wrapat = alg.Length > 1 ? int.Parse(alg[1]) : 72;
				return StringHelper.StringToBytes(ExportSsh2PrivateKey(cert.ActiveKey(), wrapat, encoding, pass));
			}
			else if (StringHelper.EqualsIgnoreCase(format, "JWK"))
			{
				if (cert.ActiveKey() == null) throw new EngineException(288, "Cannot export certificate to JWK format.");
				// The key's Attributes are overwritten with the "CertAttrs" option before the JWK
				// is written.
				cert.ActiveKey().Attributes = (Hashtable)SystemUtilities.GetSynchronized(options, "CertAttrs");
				if (pk && !cert.HasAnyKey())
					throw new EngineException(288, "Cannot export public key to JWK private key format.");
				return StringHelper.StringToBytes(ExportJwk(cert.ActiveKey(), pk));
			}
			else if (StringHelper.EqualsIgnoreCase(format, "PPK"))
			{
				if (cert.ActiveKey() == null) throw new EngineException(288, "Cannot export certificate to PPK format.");
				if (!cert.HasAnyKey()) throw new EngineException(288, "Cannot export public key to PPK format.");
				return EncodePuttyKeyFile(cert.ActiveKey(), pass, encoding);
			}
			
			throw new EngineException(292, "Unsupported export format: " + format);
		}

		/// <summary>
		/// Generates a fresh key pair by algorithm name, matched case-insensitively. iKeySize is
		/// used only for RSA and DSA. Names starting with "ECDSA" or "ED" must match one listed
		/// curve exactly. Otherwise, as for any other unknown name, a CryptographicException is
		/// thrown.
		/// </summary>
		public static KeyStore CreateKeyFromAlgorithm(string sPublicKeyAlgorithm, int iKeySize) {
			KeyStore kp = new KeyStore();
			if (StringHelper.EqualsIgnoreCase(sPublicKeyAlgorithm, "RSA"))
			{
				var generatedKeys = CryptoProvider.GenerateRsaParameters(iKeySize);
				kp.KeyType = 1;
				kp.RsaKey = generatedKeys;
			}
			else if (StringHelper.EqualsIgnoreCase(sPublicKeyAlgorithm, "DSA"))
			{
				var generatedKeys = CryptoProvider.GenerateDsaParameters(iKeySize);
				kp.KeyType = 2;
				kp.DsaKey = generatedKeys;
			}
			else if(sPublicKeyAlgorithm.ToUpper(CultureInfo.InvariantCulture).StartsWith("ECDSA", StringComparison.Ordinal))
			{
				// Each accepted name maps to a curve code passed to GenerateEcParameters. The EC
				// result is stored as key type 3.
				int curveType;
				if (StringHelper.EqualsIgnoreCase(sPublicKeyAlgorithm, "ECDSA_P256"))
				{
					curveType = 0;
				}
				else if (StringHelper.EqualsIgnoreCase(sPublicKeyAlgorithm, "ECDSA_P384"))
				{
					curveType = 1;
				}
				else if (StringHelper.EqualsIgnoreCase(sPublicKeyAlgorithm, "ECDSA_P521"))
				{
					curveType = 2;
				}
				else if(StringHelper.EqualsIgnoreCase(sPublicKeyAlgorithm, "ECDSA_secp256k1"))
				{
					curveType = CurveSecp256k1Id;
				}
				else if(StringHelper.EqualsIgnoreCase(sPublicKeyAlgorithm, "ECDSA_secp224k1"))
				{
					curveType = 9;
				}
				else if(StringHelper.EqualsIgnoreCase(sPublicKeyAlgorithm, "ECDSA_secp192k1"))
				{
					curveType = 8;
				}
				else if(StringHelper.EqualsIgnoreCase(sPublicKeyAlgorithm, "ECDSA_secp160k1"))
				{
					curveType = 7;
				}
				else if(StringHelper.EqualsIgnoreCase(sPublicKeyAlgorithm, "ECDSA_BRAINPOOLP160R1"))
				{
					curveType = Code11;
				}
				else if(StringHelper.EqualsIgnoreCase(sPublicKeyAlgorithm, "ECDSA_BRAINPOOLP192R1"))
				{
					curveType = Code12;
				}
				else if(StringHelper.EqualsIgnoreCase(sPublicKeyAlgorithm, "ECDSA_BRAINPOOLP224R1"))
				{
					curveType = Code13;
				}
				else if(StringHelper.EqualsIgnoreCase(sPublicKeyAlgorithm, "ECDSA_BRAINPOOLP256R1"))
				{
					curveType = Code14;
				}
				else if(StringHelper.EqualsIgnoreCase(sPublicKeyAlgorithm, "ECDSA_BRAINPOOLP320R1"))
				{
					curveType = Code15;
				}
				else if(StringHelper.EqualsIgnoreCase(sPublicKeyAlgorithm, "ECDSA_BRAINPOOLP384R1"))
				{
					curveType = BlockLength;
				}
				else if(StringHelper.EqualsIgnoreCase(sPublicKeyAlgorithm, "ECDSA_BRAINPOOLP512R1"))
				{
					curveType = Code17;
				}
				else if(StringHelper.EqualsIgnoreCase(sPublicKeyAlgorithm, "ECDSA_BRAINPOOLP160T1"))
				{
					curveType = Code18;
				}
				else if(StringHelper.EqualsIgnoreCase(sPublicKeyAlgorithm, "ECDSA_BRAINPOOLP192T1"))
				{
					curveType = Code19;
				}
				else if(StringHelper.EqualsIgnoreCase(sPublicKeyAlgorithm, "ECDSA_BRAINPOOLP224T1"))
				{
					curveType = Code20;
				}
				else if(StringHelper.EqualsIgnoreCase(sPublicKeyAlgorithm, "ECDSA_BRAINPOOLP256T1"))
				{
					curveType = BcfksRawFormat;
				}
				else if(StringHelper.EqualsIgnoreCase(sPublicKeyAlgorithm, "ECDSA_BRAINPOOLP320T1"))
				{
					curveType = BcfksTextFormat;
				}
				else if(StringHelper.EqualsIgnoreCase(sPublicKeyAlgorithm, "ECDSA_BRAINPOOLP384T1"))
				{
					curveType = Code23;
				}
				else if(StringHelper.EqualsIgnoreCase(sPublicKeyAlgorithm, "ECDSA_BRAINPOOLP512T1"))
				{
					curveType = Code24;
				}
				else
				{
					throw new CryptographicException("Unsupported public key algorithm.");
				}

				var generatedKeys = CryptoProvider.GenerateEcParameters(curveType);
				kp.KeyType = 3;
				kp.EcdsaKey = generatedKeys;
			}
			else if (sPublicKeyAlgorithm.ToUpper(CultureInfo.InvariantCulture).StartsWith("ED", StringComparison.Ordinal))
			{
				// Ed25519 and Ed448 are generated through GenerateEcParameters, and the result is
				// stored in EdDsaKey with key type 4.
				int curveType;
				if (StringHelper.EqualsIgnoreCase(sPublicKeyAlgorithm, "Ed25519"))
				{
					curveType = 3;
				}
				else if (StringHelper.EqualsIgnoreCase(sPublicKeyAlgorithm, "Ed448"))
				{
					curveType = 4;
				}
				else
				{
					throw new CryptographicException("Unsupported public key algorithm.");
				}

				var generatedKeys = CryptoProvider.GenerateEcParameters(curveType);
				kp.KeyType = 4;
				kp.EdDsaKey = generatedKeys;
			}
			else
			{
				throw new CryptographicException("Unsupported public key algorithm.");
			}

			return kp;
			
		}

		/// <summary>
		/// Removes at most one leading 0x00 byte, for example {0x00, 0x80} becomes {0x80}. Arrays
		/// without a leading zero are returned as the same instance.
		/// </summary>
		private static byte[] StripLeadingZero(byte[] x) {
			if (x[0] == 0x00) return StringHelper.CopyRange(x, 1, x.Length - 1);
			return x;
		}

		/// <summary>
		/// Returns the OID found as the first element of the first child SEQUENCE, which is the
		/// shape of a public-key wrapper. Any parse error or mismatch yields "", so callers treat
		/// "" as not recognised.
		/// </summary>
		public static string ReadAlgorithmOid(byte[] keydata) {
			try {
				BerCodec key = new BerCodec(keydata);
				key.ParseChildren();
				if (key.GetChildCount() > 0 && key.GetChild(0).Tag == 0x30) {
					key.GetChild(0).ParseChildren();
					if (key.GetChild(0).GetChildCount() > 0 && key.GetChild(0).GetChild(0).Tag == 0x06) {
						return key.GetChild(0).GetChild(0).ReadOid();
					}
				}
			}
			catch(Exception) {
			}
			return "";
		}

		/// <summary>
		/// Matches the PKCS#8 private layout: the first child must be an INTEGER (the version) and
		/// the second a SEQUENCE starting with an OID. Parse errors are swallowed and give "".
		/// </summary>
		public static string ReadPkcs8AlgorithmOid(byte[] keydata) {
			try {
				BerCodec key = new BerCodec(keydata);
				key.ParseChildren();
				if (key.GetChildCount() >= 2 && key.GetChild(0).Tag == 0x02 && key.GetChild(1).Tag == 0x30) {
					key.GetChild(1).ParseChildren();
					if (key.GetChild(1).GetChildCount() > 0 && key.GetChild(1).GetChild(0).Tag == 0x06) {
						return key.GetChild(1).GetChild(0).ReadOid();
					}
				}
			}
			catch(Exception) {
			}
			return "";
		}

		/// <summary>
		/// Uses the same OID-to-type mapping as LoadPemKey, but returns 0 for an unknown OID
		/// instead of throwing.
		/// </summary>
		public static int MapAlgorithmOid(string keyOID) 
		{
			int type = 0;
			if (keyOID.Equals("1.2.840.113549.1.1.1") ||
				keyOID.Equals("1.2.840.113549.1.1.10"))
			{
				type = 1;
			}
			else if (keyOID.Equals("1.2.840.10040.4.1"))
			{
				type = 2;
			}
			else if (keyOID.Equals("1.2.840.10045.2.1"))
			{
				type = 3;
			}
			else if (keyOID.Equals("1.3.101.112") ||
					keyOID.Equals("1.3.101.113"))
			{
				type = 4;
			}
			else if (keyOID.Equals("1.3.101.110") ||
					keyOID.Equals("1.3.101.111"))
			{
				type = 4;
			}
			else
			{
				type = 0;
			}

			return type;
		}

		/// <summary>
		/// Decodes a DER certificate set and emits one PEM block per certificate, each followed by
		/// CRLF, walking the decoded list from last to first.
		/// </summary>
		public static string ExportCertificateChainPem(byte[] keydata) {
			StringBuilder chain = new StringBuilder();
			CertificateSet certdata = new CertificateSet();
			certdata.DecodeExact(keydata);
			ObjectList certificates = certdata.Certificates;
			for (int i=certificates.Count-1; i>=0; i--) {
				Certificate2 certinfo = new Certificate2(((X509Certificate3)certificates[i]).GetEncoded());
				chain.Append(StringHelper.ToPemString(certinfo.GetRawCertificate()) + "\r\n");
			}
			return chain.ToString();
		}

		/*
		Obtains the certificate chain for the specified certificate from the certificates of its store.
		Each verified issuer is inserted in front of the certificate it issued.
		*/
		public static byte[] BuildCertificateChain(Certificate2 cert) {
			// parents holds the candidate issuers returned by the store. Candidates identical to
			// the current certificate or already in the chain are skipped, which keeps the loop
			// from cycling.
			CertificateSet certdata = new CertificateSet();
			Certificate2[] parents = cert.GetChainFromStore();
			ObjectList certchain = new ObjectList();
			certchain.Add(cert);
			Certificate2 cur = cert;

			int i = 0;
			while (i < parents.Length) {
				Certificate2 parent = parents[i++];
				if (StringHelper.BytesEqual(cur.GetDerBytes(), parent.GetDerBytes())) continue;
				if (ChainHasCertificate(certchain, parent)) continue;

				try {
					if (VerifyCertificate(cur.GetDerBytes(), parent.GetDerBytes())) {
						certchain.Insert(parent, 0);
						cur = parent;
						// After an issuer is accepted, the scan restarts from the first candidate
						// so its own issuer can be found anywhere in the list. A
						// CryptographicException stops the search and keeps what has been built so
						// far.
						i = 0;
					}
				}
				catch (CryptographicException)  { break; }
			}

			// Each chain member is re-decoded from its DER bytes into the set that is encoded and
			// returned.
			for (int k = 0; k < certchain.Count; k++) {
				Certificate2 c = (Certificate2)certchain[k];
				X509Certificate3 der = new X509Certificate3();
				der.DecodeExact(c.GetDerBytes());
				certdata.Certificates.Add(der);
			}

			return certdata.GetEncoded();
		}

		/// <summary>
		/// Compares by exact DER bytes, so two encodings of the same certificate count as
		/// different.
		/// </summary>
		private static bool ChainHasCertificate(ObjectList chain, Certificate2 c) {
			for (int k = 0; k < chain.Count; k++) {
				if (StringHelper.BytesEqual(((Certificate2)chain[k]).GetDerBytes(), c.GetDerBytes())) return true;
			}
			return false;
		}

		/*
		Adds cert to chain, then keeps adding the matching parent of the last added certificate
		until a self-signed certificate is reached or no parent is found.

		cert = a certificate for which we want to find the parent.
		parents = a list of X509Certificates which are candidates to be the true parents for cert.
		chain = the finished certificate chain whose first element will always be cert.
		this method builds the chain ins such a way as chain[x] will be the child certificate of chain[x+1]
		*/
		public static void BuildChainInto(Certificate2 cert, List<Certificate2> parents, ObjectList chain)
		{
			// The chain always begins with cert, even when no parents are supplied.
			chain.Add(cert);
			if (parents == null || parents.Count == 0) return;

			// A copy is made because matched parents are removed as they are used. This keeps the
			// caller's list intact and stops a certificate from being added twice.
			List<Certificate2> availCerts = new List<Certificate2>();
			availCerts.AddRange(parents);
			int j;
			Certificate2 curCert = cert;
			//keep checking and adding parent certificates until we reach the self-signed certificate at the root
			while (!curCert.MatchesThis())
			{
				//find the matching parent
				for (j = 0; j < availCerts.Count; j++)
				{
					Certificate2 parent = availCerts[j];
					try
					{
						// A candidate qualifies when its subject name equals the current issuer
						// name and its key verifies the current certificate's signature.
						if (SameName(parent.GetSubjectDn(), curCert.GetIssuerDn()) && VerifyCertificate(curCert.GetDerBytes(), parent.GetDerBytes()))
						{
							curCert = parent;
							chain.Add(parent);
							break;
						}
					}
					catch (CryptographicException) { break; }
				}
				// A full scan without a match ends the walk. A CryptographicException also exits
				// the scan early with j pointing at that candidate, so the same removal drops it
				// and the loop retries with the remaining candidates.
				if (j >= availCerts.Count) break;
				else availCerts.RemoveAt(j);
			}
		}
		

		/* 
		Appends the parents of the last certificate in the list that are found among availCerts.
		*/
		public static bool ExtendChain(List<Certificate2> parents, List<Certificate2> availCerts) 
		{
			// Extends from the last certificate in parents. No work is done when there are no
			// candidates or that certificate already satisfies MatchesThis.
			Certificate2 cert = parents[parents.Count - 1];
			if (availCerts == null || availCerts.Count == 0 || cert.MatchesThis()) return false;
			ObjectList children = new ObjectList();
			BuildChainInto(cert, availCerts, children);
			if (children.Count > 1)
			{
				// children[0] is the starting certificate, which is already in parents, so copying
				// starts at index 1. The result is true only when at least one issuer was
				// appended.
				for (int i = 1; i < children.Count; i++)
				{
					parents.Add((Certificate2)children[i]);
				}
				return true;
			}
			return false;
		}

	
		/*
		Like ExtendChain, but also truncates the list after a certificate that
		also appears among the additional certificates.
		*/
		public static bool ExtendChainFromStore(List<Certificate2> parents, List<Certificate2> additionalCerts) 
		{
			// Returns false at once when there are no additional certificates, before any chain
			// building.
			if (additionalCerts.Count == 0) return false;

			Certificate2 cert = parents[parents.Count - 1];
			ObjectList buf = new ObjectList();
			BuildChainInto(cert, additionalCerts, buf);
			if (buf.Count > 1)
			{
				for (int i = 1; i < buf.Count; i++)
				{
					parents.Add((Certificate2)buf[i]);
				}
				return true;
			}

			// When no parent is found, the list is searched from its end for a certificate
			// matching one in additionalCerts by subject, issuer and GetSha1Thumbprint. Everything
			// after that certificate is dropped, and the result is true.
			for (int i = parents.Count - 1; i >= 0; i--) 
			{
				Certificate2 pi = parents[i];
				for (int j = 0; j < additionalCerts.Count; j++) 
				{
					Certificate2 cj = additionalCerts[j];
					if (SameName(pi.GetSubjectDn(), cj.GetSubjectDn()) && SameName(pi.GetIssuerDn(), cj.GetIssuerDn()) && pi.GetSha1Thumbprint().Equals(cj.GetSha1Thumbprint())) 
					{
						for (int k = parents.Count - 1; k > i; k--) 
						{
							parents.RemoveAt(k);
						}
						return true;
					}
				}
			}

			return false;
		}

		public static bool IsSameCertificate(Certificate2 cert1, Certificate2 cert2)
		{
			// Certificates count as the same when their SHA-1 thumbprints and both subject and
			// issuer names match.
			return cert1.GetSha1Thumbprint().Equals(cert2.GetSha1Thumbprint()) && SameName(cert1.GetSubjectDn(), cert2.GetSubjectDn()) && SameName(cert1.GetIssuerDn(), cert2.GetIssuerDn());
		}

		/// <summary>
		/// Pads odd-length hex with a leading zero, for example "abc" becomes "0abc". When the
		/// texts still differ, both are compared as unsigned integers, so "000f" and "0f" are equal
		/// because both decode to 15.
		/// </summary>
		public static bool HexValuesEqual(string v1, string v2) {
			// Make the string even
			if ((v1.Length % 2) != 0) v1 = "0" + v1;
			if ((v2.Length % 2) != 0) v2 = "0" + v2;
			if (v1.Equals(v2)) return true;

			return BigIntegersEqual(StringHelper.HexToBytes(v1), StringHelper.HexToBytes(v2));
		}

		public static bool BigIntegersEqual(byte[] v1, byte[] v2) 
		{
			// Two nulls are equal and a single null is unequal. Otherwise both arrays are read as
			// positive magnitudes, so leading zero bytes do not affect the result.
			if (v1 == null && v2 == null) return true;

			if (v1 == null || v2 == null) return false;
			BigNumber b1 = new BigNumber(1, v1);
			BigNumber b2 = new BigNumber(1, v2);
			return b1.Equals(b2);
		}

		/// <summary>
		/// Parses explicit EC domain parameters by reading elements in sequence: version, field ID
		/// (type OID, then prime), curve (a, b and an optional seed), base point, order and
		/// optional cofactor. The order of the reads must follow the encoding, because each read
		/// advances to the next element.
		/// </summary>
		public static EcDomainParameters ParseEcPrivateKey(byte[] asn1ecpoint)
		{
			var extKeyIn = new BerCodec(asn1ecpoint);

			extKeyIn.ReadInteger();

			//Field ID: field type OID followed by the prime
			var parameters = new BerCodec(extKeyIn.ReadContent());
			parameters.DecodeOid();
			PrimeField field = new PrimeField(new BigNumber(1, parameters.ReadContent()));

			//Curve Parameters
			var curveSeq = new BerCodec(extKeyIn.ReadContent());
			BigNumber a = new BigNumber(1, curveSeq.ReadContent());
			BigNumber b = new BigNumber(1, curveSeq.ReadContent());

			//Get seed if exists
			byte[] seed = null;
			if (!curveSeq.IsAtEnd())
				seed = curveSeq.ReadBitString();

			var curve = new EcCurve(field, a, b, seed);

			//Get the base point (uncompressed form only)
			byte[] basePoint = extKeyIn.ReadContent();
			// Only the uncompressed point form is accepted: a 0x04 prefix followed by equal-length
			// X and Y. Example: a 65-byte point gives n=32, with X in bytes 1–32 and Y in bytes
			// 33–64.
			int n = (basePoint.Length - 1) / 2;
			byte[] x = new byte[n];
			byte[] y = new byte[n];
			if (basePoint[0] == 4)
			{
				ArrayUtil.Copy(basePoint, 1, x, 0, n);
				ArrayUtil.Copy(basePoint, 1 + n, y, 0, n);
			}
			else
			{
				throw new EngineException("Unsupported ECPoint format.");
			}
			EcPoint point = new EcPoint(new BigNumber(1, x), new BigNumber(1, y));

			//Get the order of the base point
			BigNumber order = new BigNumber(1, extKeyIn.ReadContent());

			// The cofactor defaults to 1 when the structure ends after the order.
			int h = 1;
			//Get the cofactor of the base point if it exists
			if (!extKeyIn.IsAtEnd())
				h = extKeyIn.ReadInteger();

			//Build Domain Params
			return new EcDomainParameters(curve, point, order, h);
		}

	}
}

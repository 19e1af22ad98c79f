/*
 * Keeps one asymmetric key in platform parameter structs or EccCurveParams objects. KeyType
 * chooses which set is live: 1 RSA, 2 DSA, 3 EC and 4 EdDSA, as the Is methods test, and 0 after
 * Reset. Each export method checks the type, private exports also check HasRequiredValues, and
 * each returns a new parameter object built from the stored fields; the RSA and DSA paths first
 * fill in values that can be derived. The DSA exports write derived values back into
 * DsaParameters, so they change the entry. Properties carries extras such as the key name and a
 * public key PEM body.
 */
using System;
using System.Collections;
using System.Security.Cryptography;

namespace PdfSigning
{
	internal class KeyStoreEntry
	{
		/// <summary>
		/// Set by the caller; Reset puts it back to 0, which no Is method or export accepts.
		/// </summary>
		public int KeyType;

		public RSAParameters RsaParameters;

		public DSAParameters DsaParameters;

		public EccCurveParams EcParameters = new EccCurveParams();

		public EccCurveParams EdParameters = new EccCurveParams();

		/// <summary>
		/// Keyed by fixed strings; Reset clears it and Clone does not copy it.
		/// </summary>
		public Hashtable Properties = new Hashtable();

		public KeyStoreEntry()
		{
			Reset();
		}

		/// <summary>
		/// Tests that private key material is present for the current type, and every private
		/// export depends on it. RSA needs a modulus plus either D or all of P, Q, DP and DQ; DSA
		/// needs P, Q, G and X; EC needs the private value; EdDSA needs the private key bytes.
		/// Empty arrays count as missing, and type 0 or any unknown type gives false.
		/// </summary>
		public bool HasRequiredValues()
		{
			switch (KeyType)
			{
			case 1:
				return RsaParameters.Modulus != null && RsaParameters.Modulus.Length != 0 && ((RsaParameters.D != null && RsaParameters.D.Length != 0) || (RsaParameters.P != null && RsaParameters.P.Length != 0 && RsaParameters.Q != null && RsaParameters.Q.Length != 0 && RsaParameters.DP != null && RsaParameters.DP.Length != 0 && RsaParameters.DQ != null && RsaParameters.DQ.Length != 0));
			case 2:
				return DsaParameters.P != null && DsaParameters.P.Length != 0 && DsaParameters.Q != null && DsaParameters.Q.Length != 0 && DsaParameters.G != null && DsaParameters.G.Length != 0 && DsaParameters.X != null && DsaParameters.X.Length != 0;
			case 3:
				return EcParameters.PrivateValue != null && EcParameters.PrivateValue.Length != 0;
			case 4:
				return EdParameters.PrivateKeyBytes != null && EdParameters.PrivateKeyBytes.Length != 0;
			default:
				return false;
			}
		}

		public bool IsRsa()
		{
			return KeyType == 1;
		}

		public bool IsDsa()
		{
			return KeyType == 2;
		}

		public bool IsEc()
		{
			return KeyType == 3;
		}

		public bool IsEdDsa()
		{
			return KeyType == 4;
		}

		public RSAParameters ExportRsaPublicParameters()
		{
			// Only modulus and exponent are carried over, and neither is checked for presence.
			if (KeyType == 1)
			{
				return new RSAParameters
				{
					Exponent = RsaParameters.Exponent,
					Modulus = RsaParameters.Modulus
				};
			}
			throw new PdfException(288, "Cannot export RSA parameters from a non-RSA key store.");
		}

		public RSAParameters ExportRsaPrivateParameters()
		{
			if (KeyType == 1)
			{
				if (HasRequiredValues())
				{
					RSAParameters result = default(RSAParameters);
					result.Exponent = RsaParameters.Exponent;
					result.Modulus = RsaParameters.Modulus;
					result.P = RsaParameters.P;
					result.Q = RsaParameters.Q;
					result.DP = RsaParameters.DP;
					result.DQ = RsaParameters.DQ;
					result.InverseQ = RsaParameters.InverseQ;
					result.D = RsaParameters.D;
					// Missing CRT values are derived into the returned copy only; RsaParameters
					// itself keeps its gaps.
					result = CompleteRsaParameters(result);
					return result;
				}
				throw new PdfException(288, "Cannot export RSA private parameters.");
			}
			throw new PdfException(288, "Cannot export RSA parameters from a non-RSA key store.");
		}

		public DSAParameters ExportDsaPublicParameters()
		{
			if (KeyType == 2)
			{
				DSAParameters result = default(DSAParameters);
				result.P = DsaParameters.P;
				result.Q = DsaParameters.Q;
				result.G = DsaParameters.G;
				// A missing Y is derived from X, and the completed set is stored back in
				// DsaParameters, so this call changes the entry.
				if (DsaParameters.Y == null)
				{
					if (DsaParameters.X != null)
					{
						DsaParameters = CompleteDsaParameters(DsaParameters);
					}
					else
					{
						string message = "DSA key data contained no public or private values.";
						throw new PdfException(280, message);
					}
				}
				result.Y = DsaParameters.Y;
				return result;
			}
			throw new PdfException(288, "Cannot export DSA parameters from a non-DSA key store.");
		}

		public DSAParameters ExportDsaPrivateParameters()
		{
			if (KeyType == 2)
			{
				if (HasRequiredValues())
				{
					DSAParameters result = default(DSAParameters);
					// HasRequiredValues has confirmed X, so completion can supply Y if it is
					// missing; the result is also written back to the field.
					DsaParameters = CompleteDsaParameters(DsaParameters);
					result.P = DsaParameters.P;
					result.Q = DsaParameters.Q;
					result.G = DsaParameters.G;
					result.Y = DsaParameters.Y;
					result.X = DsaParameters.X;
					return result;
				}
				throw new PdfException(288, "Cannot export DSA private parameters.");
			}
			throw new PdfException(288, "Cannot export DSA parameters from a non-DSA key store.");
		}

		public EccCurveParams ExportEcPublicParameters()
		{
			if (KeyType == 3)
			{
				// Only curve id, name and public coordinates are carried; the private value is
				// left out.
				return new EccCurveParams
				{
					CurveId = EcParameters.CurveId,
					CurveName = EcParameters.CurveName,
					PublicX = EcParameters.PublicX,
					PublicY = EcParameters.PublicY
				};
			}
			throw new PdfException(288, "Cannot export ECDSA parameters from a non-ECDSA key store.");
		}

		public EccCurveParams ExportEcPrivateParameters()
		{
			if (KeyType == 3)
			{
				if (HasRequiredValues())
				{
					return new EccCurveParams
					{
						CurveId = EcParameters.CurveId,
						CurveName = EcParameters.CurveName,
						PublicX = EcParameters.PublicX,
						PublicY = EcParameters.PublicY,
						PrivateValue = EcParameters.PrivateValue
					};
				}
				throw new PdfException(288, "Cannot export ECDSA private parameters.");
			}
			throw new PdfException(288, "Cannot export ECDSA parameters from a non-ECDSA key store.");
		}

		public EccCurveParams ExportEdPublicParameters()
		{
			if (KeyType == 4)
			{
				// The public export is gated by EdParameters.HasPublicKey rather than
				// HasRequiredValues.
				if (EdParameters.HasPublicKey())
				{
					return new EccCurveParams
					{
						CurveId = EdParameters.CurveId,
						CurveName = EdParameters.CurveName,
						PublicKeyBytes = EdParameters.PublicKeyBytes
					};
				}
				throw new PdfException(288, "Cannot export EdDSA public parameters.");
			}
			throw new PdfException(288, "Cannot export EdDSA parameters from a non-EdDSA key store.");
		}

		public EccCurveParams ExportEdPrivateParameters()
		{
			if (KeyType == 4)
			{
				if (EdParameters.HasPrivateKey())
				{
					return new EccCurveParams
					{
						CurveId = EdParameters.CurveId,
						CurveName = EdParameters.CurveName,
						PublicKeyBytes = EdParameters.PublicKeyBytes,
						PrivateKeyBytes = EdParameters.PrivateKeyBytes
					};
				}
				throw new PdfException(288, "Cannot export EdDSA private parameters.");
			}
			throw new PdfException(288, "Cannot export EdDSA parameters from a non-EdDSA key store.");
		}

		/// <summary>
		/// Rounds the RSA modulus or DSA prime length in bytes to the nearest multiple of 8, with
		/// halves rounding up: 256 or 257 bytes give 256, 252 gives 256 and 251 gives 248. EC and
		/// EdDSA use the field size of their curve parameters.
		/// </summary>
		public int GetRawKeySize()
		{
			if (IsRsa())
			{
				return (RsaParameters.Modulus.Length + 4) / 8 * 8;
			}
			if (IsDsa())
			{
				return (DsaParameters.P.Length + 4) / 8 * 8;
			}
			if (IsEc())
			{
				return EcParameters.GetFieldSize();
			}
			if (IsEdDsa())
			{
				return EdParameters.GetFieldSize();
			}
			return 0;
		}

		/// <summary>
		/// Applies the same rounding and multiplies by 8 for bits, so a 256-byte modulus gives
		/// 2048; EC and EdDSA report GetKeyBits instead.
		/// </summary>
		public int GetKeySize()
		{
			if (IsRsa())
			{
				return (RsaParameters.Modulus.Length + 4) / 8 * 8 * 8;
			}
			if (IsDsa())
			{
				return (DsaParameters.P.Length + 4) / 8 * 8 * 8;
			}
			if (IsEc())
			{
				return EcParameters.GetKeyBits();
			}
			if (IsEdDsa())
			{
				return EdParameters.GetKeyBits();
			}
			return 0;
		}

		/// <summary>
		/// The copy gets public values only, built through the public exports, so private values
		/// and Properties are not carried over. For DSA the export throws when neither Y nor X is
		/// set, and it may store a derived Y in this entry.
		/// </summary>
		public KeyStoreEntry Clone()
		{
			KeyStoreEntry copy = new KeyStoreEntry();
			copy.KeyType = KeyType;
			if (IsRsa())
			{
				copy.RsaParameters = ExportRsaPublicParameters();
			}
			else if (IsDsa())
			{
				copy.DsaParameters = ExportDsaPublicParameters();
			}
			else if (IsEc())
			{
				copy.EcParameters = ExportEcPublicParameters();
			}
			else if (IsEdDsa())
			{
				copy.EdParameters = ExportEdPublicParameters();
			}
			return copy;
		}

		/// <summary>
		/// Compares every stored field, private ones included, so a public-only copy from Clone
		/// does not match an entry holding private values. Entries of different types never match,
		/// and two null arrays count as equal.
		/// </summary>
		public bool IsSameKey(KeyStoreEntry other)
		{
			if (IsRsa() && other.IsRsa())
			{
				return BytesEqual(RsaParameters.Exponent, other.RsaParameters.Exponent) && BytesEqual(RsaParameters.Modulus, other.RsaParameters.Modulus) && BytesEqual(RsaParameters.P, other.RsaParameters.P) && BytesEqual(RsaParameters.Q, other.RsaParameters.Q) && BytesEqual(RsaParameters.DP, other.RsaParameters.DP) && BytesEqual(RsaParameters.DQ, other.RsaParameters.DQ) && BytesEqual(RsaParameters.InverseQ, other.RsaParameters.InverseQ) && BytesEqual(RsaParameters.D, other.RsaParameters.D);
			}
			if (IsDsa() && other.IsDsa())
			{
				return BytesEqual(DsaParameters.P, other.DsaParameters.P) && BytesEqual(DsaParameters.Q, other.DsaParameters.Q) && BytesEqual(DsaParameters.G, other.DsaParameters.G) && BytesEqual(DsaParameters.Y, other.DsaParameters.Y) && BytesEqual(DsaParameters.J, other.DsaParameters.J) && BytesEqual(DsaParameters.X, other.DsaParameters.X) && BytesEqual(DsaParameters.Seed, other.DsaParameters.Seed) && DsaParameters.Counter == other.DsaParameters.Counter;
			}
			if (IsEc() && other.IsEc())
			{
				return EcParameters.CurveId == other.EcParameters.CurveId && BytesEqual(EcParameters.PublicX, other.EcParameters.PublicX) && BytesEqual(EcParameters.PublicY, other.EcParameters.PublicY) && BytesEqual(EcParameters.PrivateValue, other.EcParameters.PrivateValue);
			}
			return IsEdDsa() && other.IsEdDsa() && EdParameters.CurveId == other.EdParameters.CurveId && BytesEqual(EdParameters.PublicKeyBytes, other.EdParameters.PublicKeyBytes) && BytesEqual(EdParameters.PrivateKeyBytes, other.EdParameters.PrivateKeyBytes);
		}

		/// <summary>
		/// Returns the entry to an empty type-0 state with fresh parameter objects; the constructor
		/// relies on this.
		/// </summary>
		public void Reset()
		{
			KeyType = 0;
			RsaParameters = default(RSAParameters);
			DsaParameters = default(DSAParameters);
			EcParameters = new EccCurveParams();
			EdParameters = new EccCurveParams();
			Properties.Clear();
		}

		/// <summary>
		/// Derives any missing CRT values when D, the exponent, P and Q are all present: dP = d mod
		/// (p - 1), dQ = d mod (q - 1), InverseQ = q^-1 mod p. With p = 61, q = 53 and d = 2753
		/// this gives dP = 53, dQ = 49 and InverseQ = 38. Any arithmetic failure becomes a
		/// validation PdfException.
		/// </summary>
		private RSAParameters CompleteRsaParameters(RSAParameters parameters)
		{
			if (parameters.Modulus == null)
			{
				string message = "RSA key data contained no modulus.";
				throw new PdfException(280, message);
			}
			if (parameters.Exponent == null && parameters.D == null)
			{
				string message = "RSA key data contained no public or private values.";
				throw new PdfException(280, message);
			}
			try
			{
				if (parameters.D != null && parameters.Exponent != null && parameters.P != null && parameters.Q != null)
				{
					BigNumber d = new BigNumber(1, parameters.D);
					BigNumber p = new BigNumber(1, parameters.P);
					BigNumber q = new BigNumber(1, parameters.Q);
					if (parameters.DP == null)
					{
						parameters.DP = d.Mod(p.Subtract(BigNumber.One)).ToByteArrayUnsigned();
					}
					if (parameters.DQ == null)
					{
						parameters.DQ = d.Mod(q.Subtract(BigNumber.One)).ToByteArrayUnsigned();
					}
					if (parameters.InverseQ == null)
					{
						parameters.InverseQ = q.ModInverse(p).ToByteArrayUnsigned();
					}
				}
			}
			catch (Exception)
			{
				string message = "Could not validate RSA key data.";
				throw new PdfException(280, message);
			}
			return parameters;
		}

		/// <summary>
		/// Derives Y as g^x mod p when only X is known; g = 2, x = 5, p = 23 gives 9.
		/// </summary>
		private DSAParameters CompleteDsaParameters(DSAParameters parameters)
		{
			if (DsaParameters.P == null || DsaParameters.Q == null || parameters.G == null)
			{
				string message = "DSA key data is missing one or more parameters.";
				throw new PdfException(280, message);
			}
			if (parameters.Y == null && parameters.X == null)
			{
				string message = "DSA key data contained no public or private values.";
				throw new PdfException(280, message);
			}
			if (parameters.Y == null)
			{
				BigNumber g = new BigNumber(1, parameters.G);
				BigNumber p = new BigNumber(1, parameters.P);
				BigNumber x = new BigNumber(1, parameters.X);
				parameters.Y = g.ModPow(x, p).ToByteArrayUnsigned();
			}
			return parameters;
		}

		/// <summary>
		/// Returns an empty string when no name has been stored.
		/// </summary>
		public string GetKeyName()
		{
			if (!Properties.ContainsKey("__KEY_NAME__"))
			{
				return "";
			}
			return (string)CoreUtilities.SyncGet(Properties, "__KEY_NAME__");
		}

		public void SetKeyName(string keyName)
		{
			CoreUtilities.SyncSet(Properties, "__KEY_NAME__", keyName);
		}

		public void SetPublicKeyPemBody(byte[] pemBody)
		{
			CoreUtilities.SyncSet(Properties, "__PUBLIC_KEY_PEM_BODY__", pemBody);
		}

		/// <summary>
		/// Returns SecurityProviderBase.EmptyBytes rather than null when no PEM body was stored.
		/// </summary>
		public byte[] GetPublicKeyPemBody()
		{
			if (!CoreUtilities.SyncContains(Properties, "__PUBLIC_KEY_PEM_BODY__"))
			{
				return SecurityProviderBase.EmptyBytes;
			}
			return (byte[])CoreUtilities.SyncGet(Properties, "__PUBLIC_KEY_PEM_BODY__");
		}

		/// <summary>
		/// Two nulls are equal, a null and a non-null array are not, and otherwise the contents are
		/// compared.
		/// </summary>
		private bool BytesEqual(byte[] first, byte[] second)
		{
			if (first == null && second == null)
			{
				return true;
			}
			if (first != null && second != null && ByteBuffer.AreEqual(first, second))
			{
				return true;
			}
			return false;
		}
	}
}

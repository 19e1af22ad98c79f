/*
 * Holds one asymmetric key of a single kind (RSA, DSA, ECDSA or EdDSA), chosen by KeyType, plus a
 * table of named attributes. Callers set KeyType and fill the matching key field, then use the
 * Export methods to get public or private parameters, or the size, equality and clone helpers.
 * Exporting private RSA data, or DSA data without Y, first fills in derivable values with
 * big-number arithmetic. Wrong-type or missing-private requests throw EngineException code 288,
 * while malformed key data throws code 280.
 */
using System;
using System.Collections;

namespace PdfSigning2 {
internal class KeyStore
{
	/// <summary>
	/// 0 means empty; 1 to 4 select RSA, DSA, ECDSA and EdDSA, matching the Is* checks, and only
	/// the matching key field is read.
	/// </summary>
	public int KeyType;
	public System.Security.Cryptography.RSAParameters RsaKey;
	public System.Security.Cryptography.DSAParameters DsaKey;
	public CurveNames EcdsaKey = new CurveNames();
	public CurveNames EdDsaKey = new CurveNames();
	/// <summary>
	/// Free-form attribute table; the key name and public key PEM body are kept here under fixed
	/// string keys.
	/// </summary>
	public Hashtable Attributes = new Hashtable();
	/// <summary>
	/// Reset runs after the field initializers, so Attributes already exists when it is cleared.
	/// </summary>
	public KeyStore()
	{
		Reset();
	}
	/// <summary>
	/// A non-empty byte array counts as present; a null or zero-length one counts as absent.
	/// </summary>
	public bool HasPrivateKeyMaterial()
	{
		switch (KeyType)
		{
		case 1:
			if (RsaKey.Modulus != null && RsaKey.Modulus.Length != 0)
			{
				// RSA counts as private with D alone, or with the P, Q, DP and DQ set even without
				// D; InverseQ is not required here because CompleteRsaParameters can derive it.
				return (RsaKey.D != null && RsaKey.D.Length != 0) || ((RsaKey.P != null && RsaKey.P.Length != 0) && (RsaKey.Q != null && RsaKey.Q.Length != 0) && (RsaKey.DP != null && RsaKey.DP.Length != 0) && (RsaKey.DQ != null && RsaKey.DQ.Length != 0));
			}
			return false;
		case 2:
			if (DsaKey.P != null && DsaKey.P.Length != 0 && DsaKey.Q != null && DsaKey.Q.Length != 0 && DsaKey.G != null && DsaKey.G.Length != 0)
			{
				return DsaKey.X != null && DsaKey.X.Length != 0;
			}
			return false;
		case 3:
			// Only the private scalar D is checked for ECDSA; curve and public point are not
			// required.
			if (EcdsaKey.D != null)
			{
				return EcdsaKey.D.Length != 0;
			}
			return false;
		case 4:
			if (EdDsaKey.PrivateKey != null)
			{
				return EdDsaKey.PrivateKey.Length != 0;
			}
			return false;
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
	public bool IsEcdsa()
	{
		return KeyType == 3;
	}
	public bool IsEdDsa()
	{
		return KeyType == 4;
	}
	public System.Security.Cryptography.RSAParameters ExportRsaPublicParameters()
	{
		if (KeyType == 1)
		{
			return new System.Security.Cryptography.RSAParameters
			{
				Exponent = RsaKey.Exponent, Modulus = RsaKey.Modulus
			};
		}
		throw new EngineException(288, "Cannot export RSA parameters from a non-RSA key store.");
	}
	/// <summary>
	/// The returned parameters go through CompleteRsaParameters, so missing DP, DQ or InverseQ are
	/// derived when D, Exponent, P and Q are all present; otherwise the stored values are returned
	/// as they are.
	/// </summary>
	public System.Security.Cryptography.RSAParameters ExportRsaPrivateParameters()
	{
		if (KeyType != 1)
		{
			throw new EngineException(288, "Cannot export RSA parameters from a non-RSA key store.");
		}
		if (HasPrivateKeyMaterial())
		{
			System.Security.Cryptography.RSAParameters rsaParameters = default(System.Security.Cryptography.RSAParameters);
			rsaParameters.Exponent = RsaKey.Exponent;
			rsaParameters.Modulus = RsaKey.Modulus;
			rsaParameters.P = RsaKey.P;
			rsaParameters.Q = RsaKey.Q;
			rsaParameters.DP = RsaKey.DP;
			rsaParameters.DQ = RsaKey.DQ;
			rsaParameters.InverseQ = RsaKey.InverseQ;
			rsaParameters.D = RsaKey.D;
			rsaParameters = CompleteRsaParameters(rsaParameters);
			return rsaParameters;
		}
		throw new EngineException(288, "Cannot export RSA private parameters.");
	}
	public System.Security.Cryptography.DSAParameters ExportDsaPublicParameters()
	{
		if (KeyType == 2)
		{
			System.Security.Cryptography.DSAParameters dsaParameters = default(System.Security.Cryptography.DSAParameters);
			dsaParameters.P = DsaKey.P;
			dsaParameters.Q = DsaKey.Q;
			dsaParameters.G = DsaKey.G;
			// If Y is missing, it is derived from X and written back into DsaKey, so later calls
			// and Clone reuse it.
			if (DsaKey.Y == null)
			{
				if (DsaKey.X == null)
				{
					throw new EngineException(280, "DSA key data contained no public or private values.");
				}
				DsaKey = CompleteDsaParameters(DsaKey);
			}
			dsaParameters.Y = DsaKey.Y;
			return dsaParameters;
		}
		throw new EngineException(288, "Cannot export DSA parameters from a non-DSA key store.");
	}
	public System.Security.Cryptography.DSAParameters ExportDsaPrivateParameters()
	{
		if (KeyType != 2)
		{
			throw new EngineException(288, "Cannot export DSA parameters from a non-DSA key store.");
		}
		if (HasPrivateKeyMaterial())
		{
			System.Security.Cryptography.DSAParameters dsaParameters = default(System.Security.Cryptography.DSAParameters);
			DsaKey = CompleteDsaParameters(DsaKey);
			dsaParameters.P = DsaKey.P;
			dsaParameters.Q = DsaKey.Q;
			dsaParameters.G = DsaKey.G;
			dsaParameters.Y = DsaKey.Y;
			dsaParameters.X = DsaKey.X;
			return dsaParameters;
		}
		throw new EngineException(288, "Cannot export DSA private parameters.");
	}
	public CurveNames ExportEcdsaPublicParameters()
	{
		if (KeyType == 3)
		{
			return new CurveNames
			{
				Curve = EcdsaKey.Curve,
				CurveOid = EcdsaKey.CurveOid,
				X = EcdsaKey.X,
				Y = EcdsaKey.Y
			};
		}
		throw new EngineException(288, "Cannot export ECDSA parameters from a non-ECDSA key store.");
	}
	public CurveNames ExportEcdsaPrivateParameters()
	{
		if (KeyType != 3)
		{
			throw new EngineException(288, "Cannot export ECDSA parameters from a non-ECDSA key store.");
		}
		if (HasPrivateKeyMaterial())
		{
			return new CurveNames
			{
				Curve = EcdsaKey.Curve,
				CurveOid = EcdsaKey.CurveOid,
				X = EcdsaKey.X,
				Y = EcdsaKey.Y,
				D = EcdsaKey.D
			};
		}
		throw new EngineException(288, "Cannot export ECDSA private parameters.");
	}
	/// <summary>
	/// Unlike the ECDSA export, this throws when no public key is stored.
	/// </summary>
	public CurveNames ExportEdDsaPublicParameters()
	{
		if (KeyType != 4)
		{
			throw new EngineException(288, "Cannot export EdDSA parameters from a non-EdDSA key store.");
		}
		if (EdDsaKey.HasPublicKey())
		{
			return new CurveNames
			{
				Curve = EdDsaKey.Curve,
				CurveOid = EdDsaKey.CurveOid,
				PublicKey = EdDsaKey.PublicKey
			};
		}
		throw new EngineException(288, "Cannot export EdDSA public parameters.");
	}
	public CurveNames ExportEdDsaPrivateParameters()
	{
		if (KeyType != 4)
		{
			throw new EngineException(288, "Cannot export EdDSA parameters from a non-EdDSA key store.");
		}
		if (EdDsaKey.HasPrivateKey())
		{
			return new CurveNames
			{
				Curve = EdDsaKey.Curve,
				CurveOid = EdDsaKey.CurveOid,
				PublicKey = EdDsaKey.PublicKey,
				PrivateKey = EdDsaKey.PrivateKey
			};
		}
		throw new EngineException(288, "Cannot export EdDSA private parameters.");
	}
	/// <summary>
	/// Rounds the byte length to the nearest multiple of 8, so a modulus with an extra leading zero
	/// byte still reports the nominal size: 129 bytes gives (133 / 8) * 8 = 128, and 127 gives 128.
	/// A null Modulus or P throws a NullReferenceException.
	/// </summary>
	public int GetKeySizeInBytes()
	{
		if (IsRsa())
		{
			return (RsaKey.Modulus.Length + 4) / 8 * 8;
		}
		if (IsDsa())
		{
			return (DsaKey.P.Length + 4) / 8 * 8;
		}
		if (IsEcdsa())
		{
			return EcdsaKey.GetKeySizeInBytes();
		}
		if (IsEdDsa())
		{
			return EdDsaKey.GetKeySizeInBytes();
		}
		return 0;
	}
	/// <summary>
	/// Same rounding as GetKeySizeInBytes, times 8: a 257-byte modulus gives 32 * 8 * 8 = 2048
	/// bits.
	/// </summary>
	public int GetKeySizeInBits()
	{
		if (IsRsa())
		{
			return (RsaKey.Modulus.Length + 4) / 8 * 8 * 8;
		}
		if (IsDsa())
		{
			return (DsaKey.P.Length + 4) / 8 * 8 * 8;
		}
		if (IsEcdsa())
		{
			return EcdsaKey.GetKeySizeInBits();
		}
		if (IsEdDsa())
		{
			return EdDsaKey.GetKeySizeInBits();
		}
		return 0;
	}
	/// <summary>
	/// Copies only KeyType and the public part of the key; private values and Attributes are not
	/// copied. An EdDSA store without a public key makes this throw, and an empty store returns an
	/// empty copy.
	/// </summary>
	public KeyStore Clone()
	{
		KeyStore copy = new KeyStore();
		copy.KeyType = KeyType;
		if (IsRsa())
		{
			copy.RsaKey = ExportRsaPublicParameters();
		}
		else if (IsDsa())
		{
			// For DSA this can also change this instance, because the export may compute and store
			// Y.
			copy.DsaKey = ExportDsaPublicParameters();
		}
		else if (IsEcdsa())
		{
			copy.EcdsaKey = ExportEcdsaPublicParameters();
		}
		else if (IsEdDsa())
		{
			copy.EdDsaKey = ExportEdDsaPublicParameters();
		}
		return copy;
	}
	/// <summary>
	/// Every stored component is compared, including private values, so a public-only copy does not
	/// match a private key with the same public part. Stores of different or unset kinds are never
	/// equal.
	/// </summary>
	public bool HasSameKeyData(KeyStore other)
	{
		if (IsRsa() && other.IsRsa())
		{
			if (BytesEqual(RsaKey.Exponent, other.RsaKey.Exponent) && BytesEqual(RsaKey.Modulus, other.RsaKey.Modulus) && BytesEqual(RsaKey.P, other.RsaKey.P) && BytesEqual(RsaKey.Q, other.RsaKey.Q) && BytesEqual(RsaKey.DP, other.RsaKey.DP) && BytesEqual(RsaKey.DQ, other.RsaKey.DQ) && BytesEqual(RsaKey.InverseQ, other.RsaKey.InverseQ))
			{
				return BytesEqual(RsaKey.D, other.RsaKey.D);
			}
			return false;
		}
		if (IsDsa() && other.IsDsa())
		{
			// Besides the key values, the DSA generation fields J, Seed and Counter must also
			// match.
			if (BytesEqual(DsaKey.P, other.DsaKey.P) && BytesEqual(DsaKey.Q, other.DsaKey.Q) && BytesEqual(DsaKey.G, other.DsaKey.G) && BytesEqual(DsaKey.Y, other.DsaKey.Y) && BytesEqual(DsaKey.J, other.DsaKey.J) && BytesEqual(DsaKey.X, other.DsaKey.X) && BytesEqual(DsaKey.Seed, other.DsaKey.Seed))
			{
				return DsaKey.Counter == other.DsaKey.Counter;
			}
			return false;
		}
		if (IsEcdsa() && other.IsEcdsa())
		{
			// The ECDSA check compares Curve but not CurveOid.
			if (EcdsaKey.Curve == other.EcdsaKey.Curve && BytesEqual(EcdsaKey.X, other.EcdsaKey.X) && BytesEqual(EcdsaKey.Y, other.EcdsaKey.Y))
			{
				return BytesEqual(EcdsaKey.D, other.EcdsaKey.D);
			}
			return false;
		}
		if (IsEdDsa() && other.IsEdDsa() && EdDsaKey.Curve == other.EdDsaKey.Curve && BytesEqual(EdDsaKey.PublicKey, other.EdDsaKey.PublicKey))
		{
			return BytesEqual(EdDsaKey.PrivateKey, other.EdDsaKey.PrivateKey);
		}
		return false;
	}
	/// <summary>
	/// Attributes is cleared in place rather than replaced, while the two curve holders get fresh
	/// instances.
	/// </summary>
	public void Reset()
	{
		KeyType = 0;
		RsaKey = default(System.Security.Cryptography.RSAParameters);
		DsaKey = default(System.Security.Cryptography.DSAParameters);
		EcdsaKey = new CurveNames();
		EdDsaKey = new CurveNames();
		Attributes.Clear();
	}
	/// <summary>
	/// Requires a Modulus and at least one of Exponent or D.
	/// </summary>
	private System.Security.Cryptography.RSAParameters CompleteRsaParameters(System.Security.Cryptography.RSAParameters parameters)
	{
		if (parameters.Modulus == null)
		{
			string message = "RSA key data contained no modulus.";
			throw new EngineException(280, message);
		}
		if (parameters.Exponent == null && parameters.D == null)
		{
			string message = "RSA key data contained no public or private values.";
			throw new EngineException(280, message);
		}
		try
		{
			// The CRT values follow the RSA standard: DP is D mod (P−1), DQ is D mod (Q−1) and
			// InverseQ is Q⁻¹ mod P. For example, with P = 11, Q = 3 and D = 7, DP = 7, DQ = 1 and
			// InverseQ = 4.
			if (parameters.D != null && parameters.Exponent != null && parameters.P != null && parameters.Q != null)
			{
				BigNumber privateExponent = new BigNumber(1, parameters.D);
				BigNumber p = new BigNumber(1, parameters.P);
				BigNumber q = new BigNumber(1, parameters.Q);
				if (parameters.DP == null)
				{
					parameters.DP = privateExponent.Mod(p.Subtract(BigNumber.One)).ToByteArrayUnsigned();
				}
				if (parameters.DQ == null)
				{
					parameters.DQ = privateExponent.Mod(q.Subtract(BigNumber.One)).ToByteArrayUnsigned();
				}
				if (parameters.InverseQ == null)
				{
					parameters.InverseQ = q.ModInverse(p).ToByteArrayUnsigned();
				}
			}
		}
		catch (Exception)
		{
			// Any arithmetic failure, such as Q having no inverse modulo P, is reported as a
			// single EngineException with code 280.
			string message = "Could not validate RSA key data.";
			throw new EngineException(280, message);
		}
		return parameters;
	}
	/// <summary>
	/// Needs P, Q and G and at least one of Y or X; only Y is ever derived.
	/// </summary>
	private System.Security.Cryptography.DSAParameters CompleteDsaParameters(System.Security.Cryptography.DSAParameters parameters)
	{
		if (DsaKey.P == null || DsaKey.Q == null || parameters.G == null)
		{
			string message = "DSA key data is missing one or more parameters.";
			throw new EngineException(280, message);
		}
		if (parameters.Y == null && parameters.X == null)
		{
			string message = "DSA key data contained no public or private values.";
			throw new EngineException(280, message);
		}
		if (parameters.Y == null)
		{
			BigNumber g = new BigNumber(1, parameters.G);
			BigNumber p = new BigNumber(1, parameters.P);
			BigNumber x = new BigNumber(1, parameters.X);
			// Y = G^X mod P; for example, G = 2, X = 3 and P = 11 give Y = 8.
			parameters.Y = g.ModPow(x, p).ToByteArrayUnsigned();
		}
		return parameters;
	}
	/// <summary>
	/// Returns an empty string when no name has been set; the presence check is made outside the
	/// synchronized accessor.
	/// </summary>
	public string GetKeyName()
	{
		if (!Attributes.ContainsKey("__KEY_NAME__"))
		{
			return "";
		}
		return (string)SystemUtilities.GetSynchronized(Attributes, "__KEY_NAME__");
	}
	public void SetKeyName(string name)
	{
		SystemUtilities.SetSynchronized(Attributes, "__KEY_NAME__", name);
	}
	public void SetPublicKeyPemBody(byte[] body)
	{
		SystemUtilities.SetSynchronized(Attributes, "__PUBLIC_KEY_PEM_BODY__", body);
	}
	public byte[] GetPublicKeyPemBody()
	{
		// Returns PdfConstants.EmptyBytes rather than null when no body has been stored.
		if (!SystemUtilities.ContainsSynchronized(Attributes, "__PUBLIC_KEY_PEM_BODY__"))
		{
			return PdfConstants.EmptyBytes;
		}
		return (byte[])SystemUtilities.GetSynchronized(Attributes, "__PUBLIC_KEY_PEM_BODY__");
	}
	/// <summary>
	/// Two nulls are equal, but null and an empty array are not, so a missing value never matches a
	/// zero-length one.
	/// </summary>
	private bool BytesEqual(byte[] a, byte[] b)
	{
		if (a == null && b == null)
		{
			return true;
		}
		if (a != null && b != null && ByteBuffer2.AreEqual(a, b))
		{
			return true;
		}
		return false;
	}
}
}

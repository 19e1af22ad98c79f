/*
 * Holds an EC key as a curve id, public coordinates and a private scalar, and ImportEcKey builds
 * EcPublicKey and EcPrivateKey objects from them. The static helpers move between curve ids, names
 * and domain parameters. BuildCurveParameters goes from an id to EcDomainParameters through a
 * CurveInfo lookup. GetCurveIdFromParameters goes back by rebuilding a CurveInfo key from the
 * parameters' unsigned bytes. A CurveId of -1 marks a key with no curve, and GetKeySize then
 * reports zero.
 */
using System;

namespace PdfSigning
{
	internal class EcKeyData : AsymmetricKeyBase
	{
		public BigNumber PublicX;

		public BigNumber PublicY;

		public BigNumber PrivateValue;

		public int CurveId = -1;

		public EcKeyData()
		{
			KeyType = 3;
		}

		public void ImportEcKey(string provider)
		{
			// Only -1 is rejected here; any other id passes, and the data must then hold both
			// public coordinates or, failing that, a private value.
			switch (CurveId)
			{
			case -1:
			{
				string message = "EC key data contained no EC parameter.";
				throw new PdfException(280, message);
			}
			default:
				if (PublicX == null || PublicY == null)
				{
					if (PrivateValue == null)
					{
						string message = "EC key data contained no public or private values.";
						throw new PdfException(280, message);
					}
					break;
				}
				break;
			}
			// Any failure below, an unsupported curve included, is reported with the same generic
			// validation message, so the curve-specific text from GetCurveParameters does not
			// reach the caller.
			try
			{
				string curveOid = EccCurveParams.GetCurveOid(CurveId);
				EcDomainParameters domainParameters = GetCurveParameters(CurveId);
				if (PublicX != null && PublicY != null)
				{
					PublicKey = new EcPublicKey(PublicX, PublicY, domainParameters, curveOid);
				}
				if (PrivateValue != null)
				{
					PrivateKey = new EcPrivateKey(PrivateValue, PublicX, PublicY, domainParameters, curveOid);
				}
			}
			catch (Exception)
			{
				string message = "Could not validate EC key data.";
				throw new PdfException(280, message);
			}
		}

		public override int GetKeySize()
		{
			if (CurveId != -1)
			{
				return EccCurveParams.GetCurveBitSize(CurveId);
			}
			return 0;
		}

		public static EcDomainParameters GetCurveParameters(int curveId)
		{
			try
			{
				return BuildCurveParameters(curveId);
			}
			catch (System.Security.Cryptography.CryptographicException ex)
			{
				throw new PdfException(280, ex.Message);
			}
		}

		public static EcDomainParameters BuildCurveParameters(int curveId)
		{
			CurveInfo curve = CurveInfo.FromKey(EccCurveParams.GetCurveKey(curveId));
			if (curve == null)
			{
				throw new System.Security.Cryptography.CryptographicException("Error decoding key: Unsupported EC curve.");
			}
			// Each stored byte array is read with sign 1, so it is taken as a positive magnitude.
			return new EcDomainParameters(new EcCurve(new PrimeField(new BigNumber(1, curve.Prime)), new BigNumber(1, curve.A), new BigNumber(1, curve.B), null), new EcPoint(new BigNumber(1, curve.Gx), new BigNumber(1, curve.Gy)), new BigNumber(1, curve.Order), curve.Seed);
		}

		public static int GetCurveIdByName(string name)
		{
			return EccCurveParams.GetCurveIdByName(name);
		}

		public static string GetCurveName(int curveId)
		{
			// Ids 0 to 2 get fixed names here without consulting EccCurveParams; every other id
			// except -1 is delegated.
			switch (curveId)
			{
			case -1:
				return null;
			case 0:
				return "nistp256";
			case 1:
				return "nistp384";
			case 2:
				return "nistp521";
			default:
				return EccCurveParams.GetCurveName(curveId);
			}
		}

		public static int GetCurveIdFromParameters(EcDomainParameters parameters)
		{
			if (parameters == null)
			{
				return -1;
			}
			CurveInfo curve = new CurveInfo(ToBytesOrNull(((PrimeField)parameters.GetCurve().GetField()).GetPrime()), ToBytesOrNull(parameters.GetCurve().GetCoefficientA()), ToBytesOrNull(parameters.GetCurve().GetCoefficientB()), ToBytesOrNull(parameters.GetGenerator().GetXCoord()), ToBytesOrNull(parameters.GetGenerator().GetYCoord()), ToBytesOrNull(parameters.GetOrder()), parameters.GetCurve().GetSeed());
			return EccCurveParams.GetCurveIdByKey(curve.GetKey());
		}

		/// <summary>
		/// Gives null for a missing value, so an absent parameter becomes a null CurveInfo field
		/// rather than a failure.
		/// </summary>
		protected internal static byte[] ToBytesOrNull(BigNumber value)
		{
			if (value == null)
			{
				return null;
			}
			return value.ToByteArrayUnsigned();
		}
	}
}

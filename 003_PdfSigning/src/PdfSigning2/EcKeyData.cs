/*
 * Holds an EC curve id with public coordinates and a private scalar, and builds key objects from
 * them. It also maps between curve ids, names and domain parameters through CurveNames and
 * EcCurveSpec. A CurveId of -1 means no curve has been chosen.
 */
using System;

namespace PdfSigning2 {
	internal class EcKeyData : KeyDataBase
	{
		public BigNumber PointX;
		public BigNumber PointY;
		public BigNumber PrivateValue;
		public int CurveId = -1;
		public EcKeyData() {
			KeyType = 3;
		}

		/// <summary>
		/// Needs a curve plus either both coordinates or the private scalar. The public key is
		/// built only when both coordinates exist, while the private key receives the coordinates
		/// as they are, null included. Any failure inside the try, including an unknown curve,
		/// becomes error 280.
		/// </summary>
		public void BuildEcKeys(string provider) {
			if (CurveId == -1) {
				string message = "EC key data contained no EC parameter.";
				throw new PdfSigning2.EngineException(280, message);
			}
			if (PointX == null || PointY == null) {
				if (PrivateValue == null) {
					string message = "EC key data contained no public or private values.";
					throw new PdfSigning2.EngineException(280, message);
				}
			}
			try {
				string curveOid = PdfSigning2.CurveNames.GetCurveOid(CurveId);
				PdfSigning2.EcDomainParameters domainParameters = PdfSigning2.EcKeyData.GetDomainParams(CurveId);
				if (PointX != null && PointY != null) {
					PublicKey = new PdfSigning2.EcPublicKey(PointX, PointY, domainParameters, curveOid);
				}
				if (PrivateValue != null) {
					PrivateKey = new PdfSigning2.EcPrivateKey(PrivateValue, PointX, PointY, domainParameters, curveOid);
				}
			}
			catch(System.Exception) {
				string message = "Could not validate EC key data.";
				throw new PdfSigning2.EngineException(280, message);
			}
		}

		public override int GetKeySize() {
			if (CurveId != -1) {
				return PdfSigning2.CurveNames.GetKeySize(CurveId);
			}
			return 0;
		}

		/// <summary>
		/// Calls CreateDomainParams and turns its CryptographicException into EngineException 280
		/// with the same message.
		/// </summary>
		public static PdfSigning2.EcDomainParameters GetDomainParams(int curveId) {
			try {
				return CreateDomainParams(curveId);
			}
			catch(System.Security.Cryptography.CryptographicException ex) {
				throw new PdfSigning2.EngineException(280, ex.Message);
			}
		}

		/// <summary>
		/// Looks up the curve spec under the key CurveNames gives for the id, then builds the
		/// prime-field curve, base point, order and cofactor from the spec's byte arrays, passing a
		/// null seed.
		/// </summary>
		public static PdfSigning2.EcDomainParameters CreateDomainParams(int curveId) {
			EcCurveSpec spec = EcCurveSpec.Find(PdfSigning2.CurveNames.GetCurveKey(curveId));
			if (spec == null) {
				throw new System.Security.Cryptography.CryptographicException("Error decoding key: Unsupported EC curve.");
			}
			return new PdfSigning2.EcDomainParameters(new PdfSigning2.EcCurve(new PdfSigning2.PrimeField(new PdfSigning2.BigNumber(1, spec.Prime)), new PdfSigning2.BigNumber(1, spec.CoefficientA), new PdfSigning2.BigNumber(1, spec.CoefficientB), null), new PdfSigning2.EcPoint(new PdfSigning2.BigNumber(1, spec.GeneratorX), new PdfSigning2.BigNumber(1, spec.GeneratorY)), new PdfSigning2.BigNumber(1, spec.Order), spec.Cofactor);
		}

		public static int GetCurveIdFromName(string name) {
			return PdfSigning2.CurveNames.GetIdFromName(name);
		}

		/// <summary>
		/// Ids 0, 1 and 2 get fixed names, -1 gives null, and every other id uses the CurveNames
		/// display name.
		/// </summary>
		public static string GetCurveName(int curveId) {
			if (curveId == -1) {
				return null;
			}
			if (curveId == 0) {
				return "nistp256";
			}
			if (curveId == 1) {
				return "nistp384";
			}
			if (curveId == 2) {
				return "nistp521";
			}
			return PdfSigning2.CurveNames.GetDisplayName(curveId);
		}

		/// <summary>
		/// Rebuilds a spec from the parameters' prime, coefficients, base point, order and seed,
		/// then asks CurveNames for the id matching its key; null parameters give -1. The field is
		/// cast to PrimeField, so only prime-field curves fit.
		/// </summary>
		public static int GetCurveIdFromParams(EcDomainParameters domainParameters) {
			if (domainParameters == null) {
				return -1;
			}
			EcCurveSpec spec = new EcCurveSpec(GetBytesOrNull(((PrimeField)domainParameters.GetCurve().GetField()).GetPrime()), GetBytesOrNull(domainParameters.GetCurve().GetCoefficientA()), GetBytesOrNull(domainParameters.GetCurve().GetCoefficientB()), GetBytesOrNull(domainParameters.GetBasePoint().GetAffineXCoord()), GetBytesOrNull(domainParameters.GetBasePoint().GetAffineYCoord()), GetBytesOrNull(domainParameters.GetOrder()), domainParameters.GetCurve().GetSeed());
			return PdfSigning2.CurveNames.GetCurveIdFromKey(spec.GetKey());
		}

		/// <summary>
		/// Returns the unsigned byte form of value, passing null through so absent parameters stay
		/// absent in the spec.
		/// </summary>
		protected internal static byte[] GetBytesOrNull(BigNumber value) {
			if (value == null) {
				return null;
			}
			return value.ToByteArrayUnsigned();
		}
	}
}

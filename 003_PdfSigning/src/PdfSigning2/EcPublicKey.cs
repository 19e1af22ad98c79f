/*
 * Represents a public EC key as one point with its domain parameters and curve OID. GetBytes sets
 * the curve by OID, pads both coordinates to the field size, encodes the point and wraps it with
 * the OID in EcPublicKeyInfo. Equality and hashing use only the coordinates and the curve OID, not
 * the domain parameters.
 */
using System;

namespace PdfSigning2 {
	internal class EcPublicKey : PdfSigning2.ISignedContent, PdfSigning2.EcParameters, PdfSigning2.IBytesProvider, PdfSigning2.IElementProvider
	{
		PdfSigning2.EcPoint point;
		PdfSigning2.EcDomainParameters domainParameters;
		string curveOid;
		public EcPublicKey(PdfSigning2.BigNumber x, PdfSigning2.BigNumber y, PdfSigning2.EcDomainParameters parameters, string oid) {
			point = new PdfSigning2.EcPoint(x, y);
			domainParameters = parameters;
			curveOid = oid;
		}

		public PdfSigning2.EcPoint GetSignedData() {
			return point;
		}

		public string GetAlgorithm() {
			return "IdEcPublicKey";
		}

		public string GetFormat() {
			return "";
		}

		/// <summary>
		/// EncodePoint(false) produces the bytes placed in PublicPoint, with both coordinates first
		/// padded to the curve's field size.
		/// </summary>
		public byte[] GetBytes() {
			PdfSigning2.CurveNames curveParams = new PdfSigning2.CurveNames();
			curveParams.SetCurve(curveOid);
			curveParams.X = PdfSigning2.CurveNames.PadToLength(point.GetAffineXCoord().ToByteArrayUnsigned(), curveParams.GetFieldSize());
			curveParams.Y = PdfSigning2.CurveNames.PadToLength(point.GetAffineYCoord().ToByteArrayUnsigned(), curveParams.GetFieldSize());
			byte[] pointBytes = curveParams.EncodePoint(false);
			return new EcPublicKeyInfo() {CurveOid = curveOid, PublicPoint = pointBytes}.GetEncoded();
		}

		public PdfSigning2.EcDomainParameters GetElement() {
			return domainParameters;
		}

		/// <summary>
		/// Keys on the same curve OID with equal coordinates match even when their domain parameter
		/// objects differ.
		/// </summary>
		public override bool Equals(object other) {
			if (!(other is PdfSigning2.EcPublicKey)) {
				return false;
			}
			PdfSigning2.EcPublicKey otherKey = (PdfSigning2.EcPublicKey)other;
			return point.GetAffineXCoord().Equals(otherKey.point.GetAffineXCoord()) && point.GetAffineYCoord().Equals(otherKey.point.GetAffineYCoord()) && curveOid.Equals(otherKey.curveOid);
		}

		/// <summary>
		/// Built from the fields Equals compares, so equal keys hash alike.
		/// </summary>
		public override int GetHashCode() {
			return point.GetAffineXCoord().GetHashCode() ^ point.GetAffineYCoord().GetHashCode() ^ curveOid.GetHashCode();
		}
	}
}

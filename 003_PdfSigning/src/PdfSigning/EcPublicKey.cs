/*
 * Holds an EC public point with its curve and encodes it as public key info that carries the curve
 * OID and the encoded point. Equals2 treats two keys as equal when both coordinates and the curve
 * OID match; the domain parameters are not compared.
 */
namespace PdfSigning
{
	internal class EcPublicKey : IAnnotationProvider, IPublicKeyInfo, IDataSource, INodeProvider
	{
		private EcPoint point;

		private EcDomainParameters domainParameters;

		private string curveOid;

		public EcPublicKey(BigNumber x, BigNumber y, EcDomainParameters domainParameters, string curveOid)
		{
			point = new EcPoint(x, y);
			this.domainParameters = domainParameters;
			this.curveOid = curveOid;
		}

		public EcPoint GetAnnotation()
		{
			return point;
		}

		public string GetAlgorithmIdentifier()
		{
			return "IdEcPublicKey";
		}

		public string GetEncodedParameters()
		{
			return "";
		}

		public byte[] GetBytes()
		{
			EccCurveParams curveParams = new EccCurveParams();
			// The curve must be set from the OID before GetFieldSize is read, since both
			// coordinates are padded to that size before the point is encoded.
			curveParams.SetCurve(curveOid);
			curveParams.PublicX = EccCurveParams.PadToLength(point.GetXCoord().ToByteArrayUnsigned(), curveParams.GetFieldSize());
			curveParams.PublicY = EccCurveParams.PadToLength(point.GetYCoord().ToByteArrayUnsigned(), curveParams.GetFieldSize());
			byte[] bytes = curveParams.EncodePoint(false);
			return new EcPublicKeyInfo
			{
				parametersOid = curveOid,
				publicKeyBytes = bytes
			}.GetEncodedBytes();
		}

		public EcDomainParameters GetProvider()
		{
			return domainParameters;
		}

		public override bool Equals2(object other)
		{
			if (!(other is EcPublicKey))
			{
				return false;
			}
			EcPublicKey otherKey = (EcPublicKey)other;
			if (point.GetXCoord().Equals(otherKey.point.GetXCoord()) && point.GetYCoord().Equals(otherKey.point.GetYCoord()))
			{
				// This OID check is reached only after both coordinates have matched.
				return curveOid.Equals(otherKey.curveOid);
			}
			return false;
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}
	}
}

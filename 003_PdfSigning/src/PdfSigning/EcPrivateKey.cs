/*
 * Wraps an EC private scalar, its public point coordinates, the curve's domain parameters and its
 * OID, and encodes them as private key info. GetBytes sets the curve by OID first, because the
 * field size it needs for padding comes from that curve.
 */
namespace PdfSigning
{
	internal class EcPrivateKey : IObjectNode, AsymmetricKey, IDataSource, INodeProvider
	{
		protected internal BigNumber PrivateValue;
		
		protected internal BigNumber PublicX;
		
		protected internal BigNumber PublicY;
		
		private EcDomainParameters domainParameters;
		private string curveOid;

		public EcPrivateKey(BigNumber privateValue, BigNumber publicX, BigNumber publicY, EcDomainParameters domainParameters, string curveOid)
		{
			PrivateValue = privateValue;
			PublicX = publicX;
			PublicY = publicY;
			this.domainParameters = domainParameters;
			this.curveOid = curveOid;
		}

		public BigNumber GetParentNode()
		{
			return PrivateValue;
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
			PrivateKeyInfoEncoder encoder = new PrivateKeyInfoEncoder();
			encoder.CurveParameters = new EccCurveParams();
			encoder.CurveParameters.SetCurve(curveOid);
			// Each value is padded to the field size so the encoding has fixed-width fields; all
			// three values must be set, as each is converted before padding.
			encoder.CurveParameters.PrivateValue = EccCurveParams.PadToLength(PrivateValue.ToByteArrayUnsigned(), encoder.CurveParameters.GetFieldSize());
			encoder.CurveParameters.PublicX = EccCurveParams.PadToLength(PublicX.ToByteArrayUnsigned(), encoder.CurveParameters.GetFieldSize());
			encoder.CurveParameters.PublicY = EccCurveParams.PadToLength(PublicY.ToByteArrayUnsigned(), encoder.CurveParameters.GetFieldSize());
			return encoder.GetEncodedBytes();
		}

		public EcDomainParameters GetProvider()
		{
			return domainParameters;
		}
	}
}

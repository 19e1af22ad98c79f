/*
 * Represents a private EC key by its scalar, the public point coordinates, the domain parameters
 * and the curve OID. GetBytes brings all three numbers to the curve's field size and encodes them
 * through EcPublicKeyEncoder.
 */
namespace PdfSigning2 {
	internal class EcPrivateKey : PdfSigning2.ISignatureContext, PdfSigning2.IPdfObject, PdfSigning2.IBytesProvider, PdfSigning2.IElementProvider
	{
		protected internal PdfSigning2.BigNumber PrivateValue;
		protected internal PdfSigning2.BigNumber PointX;
		protected internal PdfSigning2.BigNumber PointY;
		PdfSigning2.EcDomainParameters domainParameters;
		string curveOid;
		/// <summary>
		/// Coordinates are stored as given and may be null when EcKeyData built the key from the
		/// scalar alone.
		/// </summary>
		public EcPrivateKey(PdfSigning2.BigNumber privateValue, PdfSigning2.BigNumber x, PdfSigning2.BigNumber y, PdfSigning2.EcDomainParameters parameters, string oid) {
			PrivateValue = privateValue;
			PointX = x;
			PointY = y;
			domainParameters = parameters;
			curveOid = oid;
		}

		public PdfSigning2.BigNumber GetContextResult() {
			return PrivateValue;
		}

		public string GetAlgorithm() {
			return "IdEcPublicKey";
		}

		public string GetFormat() {
			return "";
		}

		/// <summary>
		/// D, X and Y each pass through PadToLength at the field size, so a value shorter than the
		/// field still takes the full width. Both coordinates must be set, because each one is
		/// converted.
		/// </summary>
		public byte[] GetBytes() {
			EcPublicKeyEncoder encoder = new EcPublicKeyEncoder();
			encoder.curve = new PdfSigning2.CurveNames();
			encoder.curve.SetCurve(curveOid);
			encoder.curve.D = PdfSigning2.CurveNames.PadToLength(PrivateValue.ToByteArrayUnsigned(), encoder.curve.GetFieldSize());
			encoder.curve.X = PdfSigning2.CurveNames.PadToLength(PointX.ToByteArrayUnsigned(), encoder.curve.GetFieldSize());
			encoder.curve.Y = PdfSigning2.CurveNames.PadToLength(PointY.ToByteArrayUnsigned(), encoder.curve.GetFieldSize());
			return encoder.GetEncoded();
		}

		public PdfSigning2.EcDomainParameters GetElement() {
			return domainParameters;
		}
	}
}

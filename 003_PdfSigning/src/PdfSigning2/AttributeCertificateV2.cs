/*
 * Wraps an attribute certificate body with its signature algorithm and a BIT STRING signature
 * inside one element. ReadFrom and WriteTo use SEQUENCE (48), while the Tagged variants accept
 * another tag so the same structure can sit under an implicit context tag.
 */
namespace PdfSigning2
{
internal class AttributeCertificateV2
{
public AttributeCertificateInfoV2 CertificateInfo = new AttributeCertificateInfoV2();
	public AlgorithmIdentifier SignatureAlgorithm = new AlgorithmIdentifier();
	public byte[] Signature = PdfConstants.EmptyBytes;
	public void ReadFrom(AsnParser parser)
	{
		ReadTagged(parser, 48);
	}
	public void ReadTagged(AsnParser parser, int tag)
	{
		parser.BeginElement(tag);
		CertificateInfo.ReadFrom(parser);
		SignatureAlgorithm.ReadFrom(parser);
		Signature = parser.ReadBitString();
		parser.EndElement();
	}
	public void WriteTo(AsnBuilder builder)
	{
		WriteTagged(builder, 48);
	}
	public void WriteTagged(AsnBuilder builder, int tag)
	{
		builder.BeginElement(tag);
		CertificateInfo.WriteTo(builder);
		SignatureAlgorithm.WriteTo(builder);
		builder.WriteBitString(Signature);
		builder.EndElement();
	}
}
}

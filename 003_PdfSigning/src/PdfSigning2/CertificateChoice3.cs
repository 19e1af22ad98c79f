/*
 * Holds one certificate CHOICE: an OidAndData under tag 161 or, for any other tag, an OcspCertId
 * decoded in place. WriteTo prefers CertificateData and writes nothing when both fields are null.
 */
namespace PdfSigning2
{
internal class CertificateChoice3
{
public OcspCertId CertificateData;
	public OidAndData OtherCertificate;
	public void ReadFrom(AsnParser parser)
	{
		if (parser.PeekTag() == 161)
		{
			OtherCertificate = new OidAndData();
			OtherCertificate.ReadTagged(parser, 161);
			return;
		}
		CertificateData = new OcspCertId();
		CertificateData.DecodeFrom(parser);
	}
	public void WriteTo(AsnBuilder builder)
	{
		if (CertificateData != null)
		{
			CertificateData.EncodeTo(builder);
			return;
		}
		if (OtherCertificate != null)
		{
			OtherCertificate.WriteTagged(builder, 161);
		}
	}
}
}

using System.Collections.Generic;
namespace PdfSigning2
{
// V2Form ::= SEQUENCE {
// 	issuerName				GeneralNames  OPTIONAL,
// 	baseCertificateID		[0] IMPLICIT IssuerSerial OPTIONAL,
// 	objectDigestInfo		[1] IMPLICIT ObjectDigestInfo OPTIONAL
// -- issuerName MUST be present in this profile
// -- baseCertificateID and objectDigestInfo MUST NOT
// -- be present in this profile
// 	}
internal class V2IssuerForm
{
/// <summary>
/// None of the three fields is required on read or write. The profile limits in the header comment
/// are not enforced here.
/// </summary>
public List<GeneralName2> IssuerNames;
	public IssuerSerial BaseCertificateId;
	public ObjectDigestInfo DigestInfo;
	public void ReadFrom(AsnParser parser)
	{
		ReadTagged(parser, 48);
	}
	public void ReadTagged(AsnParser parser, int tag)
	{
		parser.BeginElement(tag);
		// Each optional part is tried in schema order. A part that appears out of order is
		// skipped, and EndElement has to deal with it.
		if (parser.HasMoreChildren() && parser.PeekTag() == 48)
		{
			IssuerNames = new List<GeneralName2>();
			GeneralName2.ReadList(parser, IssuerNames);
		}
		if (parser.HasMoreChildren() && parser.PeekTag() == 160)
		{
			BaseCertificateId = new IssuerSerial();
			BaseCertificateId.ReadTagged(parser, 160);
		}
		if (parser.HasMoreChildren() && parser.PeekTag() == 161)
		{
			DigestInfo = new ObjectDigestInfo();
			DigestInfo.ReadTagged(parser, 161);
		}
		parser.EndElement();
	}
	public void WriteTo(AsnBuilder builder)
	{
		WriteTagged(builder, 48);
	}
	public void WriteTagged(AsnBuilder builder, int tag)
	{
		builder.BeginElement(tag);
		// With all three fields null, an empty SEQUENCE is written.
		if (IssuerNames != null)
		{
			GeneralName2.WriteList(IssuerNames, builder);
		}
		if (BaseCertificateId != null)
		{
			BaseCertificateId.WriteTagged(builder, 160);
		}
		if (DigestInfo != null)
		{
			DigestInfo.WriteTagged(builder, 161);
		}
		builder.EndElement();
	}
}
}

/*
 * Reads and writes a SEQUENCE of three optional parts in a fixed order: an IssuerSerial under 160,
 * a name list under 161 and an ObjectDigestInfo under 162. Absent parts stay null, null parts are
 * omitted on write, and an empty SEQUENCE is accepted.
 */
using System.Collections.Generic;
namespace PdfSigning2
{
internal class HolderInfo
{
public IssuerSerial BaseCertificateId;
	public List<GeneralName2> EntityNames;
	public ObjectDigestInfo DigestInfo;
	public void ReadFrom(AsnParser parser)
	{
		parser.BeginSequence();
		if (parser.HasMoreChildren() && parser.PeekTag() == 160)
		{
			BaseCertificateId = new IssuerSerial();
			BaseCertificateId.ReadTagged(parser, 160);
		}
		if (parser.HasMoreChildren() && parser.PeekTag() == 161)
		{
			EntityNames = new List<GeneralName2>();
			GeneralName2.ReadListWithTag(parser, 161, EntityNames);
		}
		if (parser.HasMoreChildren() && parser.PeekTag() == 162)
		{
			DigestInfo = new ObjectDigestInfo();
			DigestInfo.ReadTagged(parser, 162);
		}
		parser.EndSequence();
	}
	public void WriteTo(AsnBuilder builder)
	{
		builder.BeginSequence();
		if (BaseCertificateId != null)
		{
			BaseCertificateId.WriteTagged(builder, 160);
		}
		if (EntityNames != null)
		{
			GeneralName2.WriteListWithTag(EntityNames, 161, builder);
		}
		if (DigestInfo != null)
		{
			DigestInfo.WriteTagged(builder, 162);
		}
		builder.EndSequence();
	}
}
}

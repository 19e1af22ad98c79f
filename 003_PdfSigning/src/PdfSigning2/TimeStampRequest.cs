/*
 * Handles a request SEQUENCE with a mandatory version, policy OID, message imprint, nonce and
 * generalized time. These are followed by optional parts in a fixed order: an integer-fields
 * SEQUENCE, a BOOLEAN flag, a second INTEGER, a GeneralName under 160 and attributes under 161.
 */
using System.Collections.Generic;
namespace PdfSigning2
{
internal class TimeStampRequest
{
public int Version = 1;
	public string PolicyId = "";
	public DigestWithAlgorithm MessageImprint = new DigestWithAlgorithm();
	public byte[] Nonce = PdfConstants.EmptyBytes;
	public string RequestTime = "";
	public OptionalIntegerFields Options;
	public bool CertReq;
	public byte[] ExtraBytes;
	public GeneralName2 Requestor;
	public List<Extension3> Attributes;
	public void ReadFrom(AsnParser parser)
	{
		parser.BeginSequence();
		Version = parser.ReadInt32();
		PolicyId = parser.ReadOid();
		MessageImprint.ReadFrom(parser);
		Nonce = parser.ReadContentBytes();
		RequestTime = parser.ReadGeneralizedTimeString();
		// Each optional part is taken only while children remain and its tag matches; a part out
		// of order is not consumed by its own check.
		if (parser.HasMoreChildren())
		{
			if (parser.PeekTag() == 48)
			{
				Options = new OptionalIntegerFields();
				Options.ReadFrom(parser);
			}
			if (parser.HasMoreChildren() && parser.PeekTag() == 1)
			{
				CertReq = parser.ReadBoolean();
			}
			if (parser.HasMoreChildren() && parser.PeekTag() == 2)
			{
				ExtraBytes = parser.ReadContentBytes();
			}
			if (parser.HasMoreChildren() && parser.PeekTag() == 160)
			{
				parser.BeginElement(160);
				Requestor = new GeneralName2();
				Requestor.ReadFrom(parser);
				parser.EndElement();
			}
			if (parser.HasMoreChildren() && parser.PeekTag() == 161)
			{
				Attributes = new List<Extension3>();
				Extension3.ReadList(parser, 161, Attributes);
			}
		}
		parser.EndSequence();
	}
	public void WriteTo(AsnBuilder builder)
	{
		builder.BeginSequence();
		builder.WriteInt32(Version);
		builder.WriteOid(PolicyId);
		MessageImprint.WriteTo(builder);
		// The nonce bytes are written verbatim as INTEGER content, so they need to be a valid
		// integer encoding already.
		builder.WriteTlv(2, Nonce);
		builder.WriteGeneralizedTime(RequestTime);
		if (Options != null)
		{
			Options.WriteTo(builder);
		}
		// False is never written, so an explicit false in the input does not survive a read
		// followed by a write.
		if (CertReq)
		{
			builder.WriteBoolean(CertReq);
		}
		if (ExtraBytes != null)
		{
			builder.WriteTlv(2, ExtraBytes);
		}
		if (Requestor != null)
		{
			// The requestor GeneralName is wrapped in a 160 element opened here, matching how
			// ReadFrom unwraps it.
			builder.BeginElement(160);
			Requestor.WriteTo(builder);
			builder.EndElement();
		}
		if (Attributes != null)
		{
			Extension3.WriteList(Attributes, 161, builder);
		}
		builder.EndSequence();
	}
}
}

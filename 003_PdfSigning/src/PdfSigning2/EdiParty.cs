/*
 * Keeps both fields as raw encoded elements, so their inner structure is never parsed. The name
 * assigner is optional and is recognised only by a leading 160 tag. The party name is always read
 * and written after it.
 */
namespace PdfSigning2
{
internal class EdiParty
{
public byte[] PartyName = PdfConstants.EmptyBytes;
	public byte[] NameAssigner;
	public void ReadFrom(AsnParser parser)
	{
		ReadTagged(parser, 48);
	}
	public void ReadTagged(AsnParser parser, int tag)
	{
		parser.BeginElement(tag);
		if (parser.PeekTag() == 160)
		{
			NameAssigner = parser.ReadRawElement();
		}
		PartyName = parser.ReadRawElement();
		parser.EndElement();
	}
	public void WriteTo(AsnBuilder builder)
	{
		WriteTagged(builder, 48);
	}
	public void WriteTagged(AsnBuilder builder, int tag)
	{
		builder.BeginElement(tag);
		if (NameAssigner != null)
		{
			builder.WriteRaw(NameAssigner);
		}
		builder.WriteRaw(PartyName);
		builder.EndElement();
	}
}
}

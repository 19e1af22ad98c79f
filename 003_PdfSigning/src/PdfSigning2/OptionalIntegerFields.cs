/*
 * Reads a SEQUENCE of up to three integers. The first is untagged and the other two sit under
 * primitive context tags 128 and 129.
 */
namespace PdfSigning2
{
internal class OptionalIntegerFields
{
public int Primary;
	public int Secondary;
	public int Tertiary;
	public void ReadFrom(AsnParser parser)
	{
		parser.BeginSequence();
		if (parser.HasMoreChildren() && parser.PeekTag() == 2)
		{
			Primary = parser.ReadInt32();
		}
		if (parser.HasMoreChildren() && parser.PeekTag() == 128)
		{
			Secondary = parser.ReadInt32();
		}
		if (parser.HasMoreChildren() && parser.PeekTag() == 129)
		{
			Tertiary = parser.ReadInt32();
		}
		parser.EndSequence();
	}
	public void WriteTo(AsnBuilder builder)
	{
		builder.BeginSequence();
		// Zero and negative values count as absent and are omitted, so a 0 read from input is not
		// written back.
		if (Primary > 0)
		{
			builder.WriteInt32(Primary);
		}
		if (Secondary > 0)
		{
			builder.WriteTaggedInt32(128, Secondary);
		}
		if (Tertiary > 0)
		{
			builder.WriteTaggedInt32(129, Tertiary);
		}
		builder.EndSequence();
	}
}
}

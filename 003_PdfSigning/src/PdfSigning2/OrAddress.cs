/*
 * Keeps an address as up to three raw encoded elements without parsing them. The first element is
 * required. The next is stored as domain-defined attributes only if it is a SEQUENCE (48), and the
 * last as extension attributes only if it is a SET (49). Null optional parts are omitted on write.
 */
namespace PdfSigning2
{
internal class OrAddress
{
public byte[] StandardAttributes = PdfConstants.EmptyBytes;
	public byte[] DomainDefinedAttributes;
	public byte[] ExtensionAttributes;
	public void ReadFrom(AsnParser parser)
	{
		ReadTagged(parser, 48);
	}
	public void ReadTagged(AsnParser parser, int tag)
	{
		parser.BeginElement(tag);
		StandardAttributes = parser.ReadRawElement();
		if (parser.HasMoreChildren() && parser.PeekTag() == 48)
		{
			DomainDefinedAttributes = parser.ReadRawElement();
		}
		if (parser.HasMoreChildren() && parser.PeekTag() == 49)
		{
			ExtensionAttributes = parser.ReadRawElement();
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
		builder.WriteRaw(StandardAttributes);
		if (DomainDefinedAttributes != null)
		{
			builder.WriteRaw(DomainDefinedAttributes);
		}
		if (ExtensionAttributes != null)
		{
			builder.WriteRaw(ExtensionAttributes);
		}
		builder.EndElement();
	}
}
}

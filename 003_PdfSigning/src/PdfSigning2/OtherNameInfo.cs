/*
 * Holds a type OID and its value as an unparsed encoded element. GeneralName2 reads and writes it
 * under tag 160, while ReadFromSequence and WriteSequence use a plain SEQUENCE.
 */
namespace PdfSigning2
{
internal class OtherNameInfo
{
public string TypeId = "";
	public byte[] Value = PdfConstants.EmptyBytes;
	public void ReadFromSequence(AsnParser parser)
	{
		ReadTagged(parser, 48);
	}
	public void ReadTagged(AsnParser parser, int tag)
	{
		parser.BeginElement(tag);
		TypeId = parser.ReadOid();
		Value = parser.ReadRawElement();
		parser.EndElement();
	}
	public void WriteSequence(AsnBuilder builder)
	{
		WriteTagged(builder, 48);
	}
	public void WriteTagged(AsnBuilder builder, int tag)
	{
		builder.BeginElement(tag);
		builder.WriteOid(TypeId);
		builder.WriteRaw(Value);
		builder.EndElement();
	}
}
}

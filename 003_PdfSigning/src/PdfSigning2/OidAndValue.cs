/*
 * Stores an OID followed by a single element whose encoded bytes are kept unparsed in Value and
 * re-emitted unchanged. ReadFrom and WriteTo use SEQUENCE, and the Tagged forms accept any tag.
 */
namespace PdfSigning2
{
internal class OidAndValue
{
public string Oid = "";
	public byte[] Value = PdfConstants.EmptyBytes;
	public void ReadFrom(AsnParser parser)
	{
		ReadTagged(parser, 48);
	}
	public void ReadTagged(AsnParser parser, int tag)
	{
		parser.BeginElement(tag);
		Oid = parser.ReadOid();
		Value = parser.ReadRawElement();
		parser.EndElement();
	}
	public void WriteTo(AsnBuilder builder)
	{
		WriteTagged(builder, 48);
	}
	public void WriteTagged(AsnBuilder builder, int tag)
	{
		builder.BeginElement(tag);
		builder.WriteOid(Oid);
		builder.WriteRaw(Value);
		builder.EndElement();
	}
}
}

/*
 * Pairs an OID with one encoded element kept as raw bytes, under SEQUENCE or a given implicit tag.
 * Data is written back verbatim, so it has to be a complete encoding already.
 */
namespace PdfSigning2
{
internal class OidAndData
{
public string Oid = "";
	public byte[] Data = PdfConstants.EmptyBytes;
	public void ReadFrom(AsnParser parser)
	{
		ReadTagged(parser, 48);
	}
	public void ReadTagged(AsnParser parser, int tag)
	{
		parser.BeginElement(tag);
		Oid = parser.ReadOid();
		Data = parser.ReadRawElement();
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
		builder.WriteRaw(Data);
		builder.EndElement();
	}
}
}

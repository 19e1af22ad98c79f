/*
 * Encodes a SEQUENCE of an issuer name followed by a serial number, which is read as raw content
 * bytes and written back as an INTEGER.
 */
namespace PdfSigning2
{
internal class IssuerAndSerialNumber
{
public NameValue Issuer = new NameValue();
	public byte[] SerialNumber = PdfConstants.EmptyBytes;
	public void ReadFrom(AsnParser parser)
	{
		parser.BeginSequence();
		Issuer.ReadFrom(parser);
		SerialNumber = parser.ReadContentBytes();
		parser.EndSequence();
	}
	public void WriteTo(AsnBuilder builder)
	{
		builder.BeginSequence();
		Issuer.WriteTo(builder);
		builder.WriteInteger(SerialNumber);
		builder.EndSequence();
	}
}
}

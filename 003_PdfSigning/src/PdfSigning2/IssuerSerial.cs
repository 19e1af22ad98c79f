/*
 * Encodes an issuer name list, a serial INTEGER and an optional issuer unique id as a BIT STRING.
 * The element is a SEQUENCE or a tag the caller supplies.
 */
using System.Collections.Generic;
namespace PdfSigning2
{
internal class IssuerSerial
{
public List<GeneralName2> Issuers = new List<GeneralName2>();
	public byte[] Serial = PdfConstants.EmptyBytes;
	public byte[] IssuerUid;
	public void ReadFrom(AsnParser parser)
	{
		ReadTagged(parser, 48);
	}
	public void ReadTagged(AsnParser parser, int tag)
	{
		parser.BeginElement(tag);
		GeneralName2.ReadList(parser, Issuers);
		Serial = parser.ReadContentBytes();
		// Any element left after the serial is taken as the unique id.
		if (parser.HasMoreChildren())
		{
			IssuerUid = parser.ReadBitString();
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
		GeneralName2.WriteList(Issuers, builder);
		builder.WriteInteger(Serial);
		if (IssuerUid != null)
		{
			builder.WriteBitString(IssuerUid);
		}
		builder.EndElement();
	}
	public void AddDirectoryName(List<RelativeName> entries)
	{
		GeneralName2 name = new GeneralName2();
		name.DirectoryName = new NameValue();
		// The caller's list is stored directly rather than copied, so later changes to it show in
		// this name.
		name.DirectoryName.Entries = entries;
		Issuers.Add(name);
	}
}
}

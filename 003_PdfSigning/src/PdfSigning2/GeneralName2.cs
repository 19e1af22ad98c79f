/*
 * Represents a GeneralName CHOICE. ReadFrom fills one field according to the peeked tag. WriteTo
 * emits the first non-null field in a fixed priority order, so when several fields are set only
 * the first is written. The static list helpers wrap repeated names in one element, SEQUENCE by
 * default or a tag the caller chooses.
 */
using System.Collections.Generic;
namespace PdfSigning2
{
internal class GeneralName2
{
public OtherNameInfo OtherName;
	public string Rfc822Name;
	public string DnsName;
	public OrAddress X400Address;
	public NameValue DirectoryName;
	public EdiParty EdiPartyName;
	public string UniformResourceId;
	public string IpAddress;
	public string RegisteredId;
	public void ReadFrom(AsnParser parser)
	{
		int tag = parser.PeekTag();
		// Tags 160, 163 and 165 go to the field type's own tagged reader. Tag 164 is opened here
		// and its content is read by NameValue.ReadFrom. The primitive tags are read as strings or
		// an OID.
		switch (tag)
		{
		case 160:
			OtherName = new OtherNameInfo();
			OtherName.ReadTagged(parser, tag);
			return;
		case 129:
			Rfc822Name = parser.ReadIA5String();
			return;
		case 130:
			DnsName = parser.ReadIA5String();
			return;
		case 163:
			X400Address = new OrAddress();
			X400Address.ReadTagged(parser, tag);
			return;
		case 164:
			parser.BeginElement(tag);
			DirectoryName = new NameValue();
			DirectoryName.ReadFrom(parser);
			parser.EndElement();
			return;
		case 165:
			EdiPartyName = new EdiParty();
			EdiPartyName.ReadTagged(parser, tag);
			return;
		case 134:
			UniformResourceId = parser.ReadIA5String();
			return;
		case 135:
			IpAddress = parser.ReadStringValue();
			return;
		case 136:
			RegisteredId = parser.ReadOid();
			return;
		// Any tag not listed aborts with error 446 instead of being skipped, so one unknown name
		// fails the whole list.
		default:
			throw new EngineException(446, "Unsupported GeneralName tag " + tag.ToString());
		}
	}
	public void WriteTo(AsnBuilder builder)
	{
		if (OtherName != null)
		{
			OtherName.WriteTagged(builder, 160);
		}
		else
		{
			if (Rfc822Name != null)
			{
				// String choices are written as primitive TLVs built from StringHelper.GetBytes
				// under the same tags they were read with.
				builder.WriteTlv(129, StringHelper.GetBytes(Rfc822Name));
				return;
			}
			if (DnsName != null)
			{
				builder.WriteTlv(130, StringHelper.GetBytes(DnsName));
				return;
			}
			if (X400Address != null)
			{
				X400Address.WriteTagged(builder, 163);
				return;
			}
			if (DirectoryName != null)
			{
				builder.BeginElement(164);
				DirectoryName.WriteTo(builder);
				builder.EndElement();
				return;
			}
			if (EdiPartyName != null)
			{
				EdiPartyName.WriteTagged(builder, 165);
				return;
			}
			if (UniformResourceId != null)
			{
				builder.WriteTlv(134, StringHelper.GetBytes(UniformResourceId));
				return;
			}
			if (IpAddress != null)
			{
				builder.WriteTlv(135, StringHelper.GetBytes(IpAddress));
				return;
			}
			if (RegisteredId != null)
			{
				builder.WriteTaggedOid(136, RegisteredId);
				return;
			}
			// Reached only when every field is null.
			throw new EngineException(445, "GeneralName must be specified.");
		}
	}
	public static void ReadList(AsnParser parser, List<GeneralName2> names)
	{
		ReadListWithTag(parser, 48, names);
	}
	public static void ReadListWithTag(AsnParser parser, int tag, List<GeneralName2> names)
	{
		parser.BeginElement(tag);
		// Names are appended to the caller's list, so any existing entries are kept.
		while (parser.HasMoreChildren())
		{
			GeneralName2 name = new GeneralName2();
			name.ReadFrom(parser);
			names.Add(name);
		}
		parser.EndElement();
	}
	public static void WriteList(List<GeneralName2> names, AsnBuilder builder)
	{
		WriteListWithTag(names, 48, builder);
	}
	public static void WriteListWithTag(List<GeneralName2> names, int tag, AsnBuilder builder)
	{
		builder.BeginElement(tag);
		for (int i = 0; i < names.Count; i++)
		{
			names[i].WriteTo(builder);
		}
		builder.EndElement();
	}
}
}

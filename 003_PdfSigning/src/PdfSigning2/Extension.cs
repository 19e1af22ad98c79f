/*
 * Models one attribute as an OID plus a SET of values. Each value is kept as a raw encoded element
 * and written back unchanged, in list order.
 */
using System.Collections.Generic;
namespace PdfSigning2
{
internal class Extension
{
public string ObjectId = "";
	public List<byte[]> Values = new List<byte[]>();
	public void ReadFrom(AsnParser parser)
	{
		parser.BeginSequence();
		ObjectId = parser.ReadOid();
		parser.BeginSet();
		// An empty SET yields an empty Values list. ReadFrom appends, so reading twice into one
		// instance accumulates values.
		while (parser.HasMoreChildren())
		{
			byte[] value = parser.ReadRawElement();
			Values.Add(value);
		}
		parser.EndSet();
		parser.EndSequence();
	}
	public void WriteTo(AsnBuilder builder)
	{
		builder.BeginSequence();
		builder.WriteOid(ObjectId);
		builder.BeginSet();
		for (int i = 0; i < Values.Count; i++)
		{
			byte[] value = Values[i];
			builder.WriteRaw(value);
		}
		builder.EndSet();
		builder.EndSequence();
	}
	public override string ToString()
	{
		return ObjectId;
	}
}
}

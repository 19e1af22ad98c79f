/*
 * Encodes an ENUMERATED object type, an OID present only when the next tag is 6, a digest
 * algorithm, and the digest as a BIT STRING. The Tagged variants let HolderInfo and V2IssuerForm
 * nest it under context tags.
 */
namespace PdfSigning2
{
internal class ObjectDigestInfo
{
public int DigestedObjectType;
	public string OtherObjectTypeId;
	public AlgorithmIdentifier DigestAlgorithm = new AlgorithmIdentifier();
	public byte[] ObjectDigest = PdfConstants.EmptyBytes;
	public void ReadFrom(AsnParser parser)
	{
		ReadTagged(parser, 48);
	}
	public void ReadTagged(AsnParser parser, int tag)
	{
		parser.BeginElement(tag);
		DigestedObjectType = parser.ReadEnumerated();
		if (parser.PeekTag() == 6)
		{
			OtherObjectTypeId = parser.ReadOid();
		}
		DigestAlgorithm.ReadFrom(parser);
		ObjectDigest = parser.ReadBitString();
		parser.EndElement();
	}
	public void WriteTo(AsnBuilder builder)
	{
		WriteTagged(builder, 48);
	}
	public void WriteTagged(AsnBuilder builder, int tag)
	{
		builder.BeginElement(tag);
		builder.WriteEnumerated(DigestedObjectType);
		// A null OtherObjectTypeId leaves the OID out on write.
		if (OtherObjectTypeId != null)
		{
			builder.WriteOid(OtherObjectTypeId);
		}
		DigestAlgorithm.WriteTo(builder);
		builder.WriteBitString(ObjectDigest);
		builder.EndElement();
	}
}
}

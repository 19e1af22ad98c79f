/*
 * Reads and writes one signer's SEQUENCE in this order: version, identifier, digest algorithm,
 * optional signed attributes under 160, signature algorithm, signature, and optional unsigned
 * attributes under 161. The lookup helpers return null when the attribute set is absent or holds
 * no matching OID.
 */
namespace PdfSigning2
{
internal class SignerInfo
{
public int Version;
	public SignerIdentifier Sid = new SignerIdentifier();
	public AlgorithmIdentifier DigestAlgorithm = new AlgorithmIdentifier();
	public AlgorithmIdentifier SignatureAlgorithm = new AlgorithmIdentifier();
	public byte[] Signature = PdfConstants.EmptyBytes;
	public byte[] SignedAttributesBytes = PdfConstants.EmptyBytes;
	public ExtensionSet SignedAttributes;
	public ExtensionSet UnsignedAttributes;
	public void ReadFrom(AsnParser parser)
	{
		parser.BeginSequence();
		Version = parser.ReadInt32();
		Sid.ReadFrom(parser);
		DigestAlgorithm.ReadFrom(parser);
		int tag = parser.PeekTag();
		if (tag == 160)
		{
			// The bytes returned by EndRawData after the set is read are kept in
			// SignedAttributesBytes. WriteTo ignores them and re-encodes from SignedAttributes
			// instead.
			parser.BeginRawData();
			SignedAttributes = new ExtensionSet(tag);
			SignedAttributes.ReadFrom(parser);
			SignedAttributesBytes = parser.EndRawData();
		}
		SignatureAlgorithm.ReadFrom(parser);
		Signature = parser.ReadContentBytes();
		// A trailing element with any tag other than 161 is not read here.
		if (parser.HasMoreChildren())
		{
			tag = parser.PeekTag();
			if (tag == 161)
			{
				UnsignedAttributes = new ExtensionSet(tag);
				UnsignedAttributes.ReadFrom(parser);
			}
		}
		parser.EndSequence();
	}
	public void WriteTo(AsnBuilder builder)
	{
		builder.BeginSequence();
		builder.WriteInt32(Version);
		Sid.WriteTo(builder);
		DigestAlgorithm.WriteTo(builder);
		if (SignedAttributes != null)
		{
			// The tags are forced here, so a set built with the default SET tag still lands in its
			// context slot.
			SignedAttributes.Tag = 160;
			SignedAttributes.WriteTo(builder);
		}
		SignatureAlgorithm.WriteTo(builder);
		builder.WriteOctetString(Signature);
		if (UnsignedAttributes != null)
		{
			UnsignedAttributes.Tag = 161;
			UnsignedAttributes.WriteTo(builder);
		}
		builder.EndSequence();
	}
	public Extension FindSignedAttribute(string objectId)
	{
		if (SignedAttributes == null)
		{
			return null;
		}
		return SignedAttributes.FindByObjectId(objectId);
	}
	public Extension FindUnsignedAttribute(string objectId)
	{
		if (UnsignedAttributes == null)
		{
			return null;
		}
		return UnsignedAttributes.FindByObjectId(objectId);
	}
}
}

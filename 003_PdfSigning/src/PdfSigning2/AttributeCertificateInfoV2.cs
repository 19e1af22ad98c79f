/*
 * Carries the version-2 attribute certificate body as one SEQUENCE in a fixed order: version,
 * holder, issuer, signature algorithm, serial, validity and an extension block under tag 48. A BIT
 * STRING unique id and an attribute list may follow, each only when present.
 */
using System.Collections.Generic;
namespace PdfSigning2
{
internal class AttributeCertificateInfoV2
{
/// <summary>
/// Starts at 1 for objects built in code; ReadFrom replaces it with the mandatory INTEGER.
/// </summary>
public int Version = 1;
	public HolderInfo Holder = new HolderInfo();
	public AttCertIssuer Issuer = new AttCertIssuer();
	public AlgorithmIdentifier SignatureAlgorithm = new AlgorithmIdentifier();
	public byte[] SerialNumber = PdfConstants.EmptyBytes;
	public Validity3 ValidityPeriod = new Validity3();
	public ExtensionSet Extensions = new ExtensionSet(48);
	public byte[] UniqueId;
	public List<Extension3> Attributes;
	public void ReadFrom(AsnParser parser)
	{
		parser.BeginSequence();
		Version = parser.ReadInt32();
		Holder.ReadFrom(parser);
		Issuer.ReadFrom(parser);
		SignatureAlgorithm.ReadFrom(parser);
		SerialNumber = parser.ReadContentBytes();
		ValidityPeriod.ReadFrom(parser);
		Extensions.ReadFrom(parser);
		// The unique id must come before the attributes. Each is taken only while children remain
		// and the next tag matches, and a null field is simply left out on write.
		if (parser.HasMoreChildren() && parser.PeekTag() == 3)
		{
			UniqueId = parser.ReadBitString();
		}
		if (parser.HasMoreChildren() && parser.PeekTag() == 48)
		{
			Attributes = new List<Extension3>();
			Extension3.ReadList(parser, Attributes);
		}
		parser.EndSequence();
	}
	public void WriteTo(AsnBuilder builder)
	{
		builder.BeginSequence();
		builder.WriteInt32(Version);
		Holder.WriteTo(builder);
		Issuer.WriteTo(builder);
		SignatureAlgorithm.WriteTo(builder);
		builder.WriteInteger(SerialNumber);
		ValidityPeriod.WriteTo(builder);
		Extensions.WriteTo(builder);
		if (UniqueId != null)
		{
			builder.WriteBitString(UniqueId);
		}
		if (Attributes != null)
		{
			Extension3.WriteList(Attributes, builder);
		}
		builder.EndSequence();
	}
}
}

/*
 * Parses and emits the body of a version-1 attribute certificate as one SEQUENCE, handing each
 * part to its own reader or writer in a fixed order. That order is: optional version, holder
 * CHOICE, issuer names, signature algorithm, serial, validity, the extension block, then an
 * optional unique id and attribute list. ReadFrom and WriteTo must keep the same order, because
 * the parser consumes elements one after another and has no lookahead beyond PeekTag.
 */
using System;
using System.Collections.Generic;
namespace PdfSigning2
{
	// Attribute Certificate Info
internal class AttributeCertificateInfoV1
{
public List<GeneralName2> IssuerNames = new List<GeneralName2>();
	public AlgorithmIdentifier SignatureAlgorithm = new AlgorithmIdentifier();
	public byte[] SerialNumber = PdfConstants.EmptyBytes;
	public Validity3 ValidityPeriod = new Validity3();
	public ExtensionSet Extensions = new ExtensionSet(48);
	public int Version;
	public IssuerSerial HolderBaseCertificate;
	public List<GeneralName2> HolderEntityName;
	public byte[] UniqueId;
	public List<Extension3> Attributes;
	public void ReadFrom(AsnParser parser)
	{
		parser.BeginSequence();
		// An INTEGER (tag 2) in first place is an explicit version. Otherwise Version becomes 0
		// and the peeked tag is left for the holder step below.
		int tag = parser.PeekTag();
		if (tag == 2)
		{
			Version = parser.ReadInt32();
		}
		else
		{
			Version = 0;
		}
		tag = parser.PeekTag();
		// The holder sits in a context element: 160 carries an IssuerSerial and 161 a GeneralName
		// list. Any other tag aborts with error 446 before anything else is read.
		parser.BeginElement(tag);
		if (tag == 160)
		{
			HolderBaseCertificate = new IssuerSerial();
			HolderBaseCertificate.ReadFrom(parser);
		}
		else if (tag == 161)
		{
			HolderEntityName = new List<GeneralName2>();
			GeneralName2.ReadList(parser, HolderEntityName);
		}
		else
		{
			throw new EngineException(446, "Unsupported subject CHOICE tag " + tag.ToString());
		}
		parser.EndElement();
		GeneralName2.ReadList(parser, IssuerNames);
		SignatureAlgorithm.ReadFrom(parser);
		SerialNumber = parser.ReadContentBytes();
		ValidityPeriod.ReadFrom(parser);
		Extensions.ReadFrom(parser);
		// The trailing elements are matched by tag in a loop, so they may come in either order. A
		// second attribute SEQUENCE replaces the list built from the first.
		while (parser.HasMoreChildren())
		{
			tag = parser.PeekTag();
			if (tag == 3)
			{
				UniqueId = parser.ReadBitString();
			}
			else if (tag == 48)
			{
				Attributes = new List<Extension3>();
				Extension3.ReadList(parser, Attributes);
			}
			else
			{
				throw new EngineException(446, "Unsupported AttributeCertificateInfoV1 tag " + tag.ToString());
			}
		}
		parser.EndSequence();
	}
	public void WriteTo(AsnBuilder builder)
	{
		builder.BeginSequence();
		// Version is always written here, even when it was absent and defaulted to 0 on read.
		builder.WriteInt32(Version);
		if (HolderBaseCertificate != null)
		{
			builder.BeginElement(160);
			HolderBaseCertificate.WriteTo(builder);
			builder.EndElement();
		}
		else if (HolderEntityName != null)
		{
			builder.BeginElement(161);
			GeneralName2.WriteList(HolderEntityName, builder);
			builder.EndElement();
		}
		else
		{
			throw new EngineException(445, "baseCertificateID or subjectName must be specified.");
		}
		GeneralName2.WriteList(IssuerNames, builder);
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

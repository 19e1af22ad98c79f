/*
 * Reads and writes a SEQUENCE of an integer version followed by a CertificatePath, whose own
 * methods consume and emit the rest of the content.
 */
using System;
namespace PdfSigning2
{
internal class VersionedData
{
public int Version;
	internal CertificatePath Payload = new CertificatePath();
	public void ReadFrom(AsnParser parser)
	{
		parser.BeginSequence();
		Version = parser.ReadInt32();
		Payload.ReadCertificatePath(parser);
		parser.EndSequence();
	}
	public void WriteTo(AsnBuilder builder)
	{
		builder.BeginSequence();
		builder.WriteInt32(Version);
		Payload.WriteCertificatePath(builder);
		builder.EndSequence();
	}
}
}

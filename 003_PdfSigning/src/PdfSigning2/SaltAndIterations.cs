/*
 * Reads a SEQUENCE of salt content followed by an integer iteration count, and writes the salt
 * back as an OCTET STRING.
 */
namespace PdfSigning2
{
internal class SaltAndIterations
{
public byte[] Salt = new byte[0];
	public int Iterations;
	public void ReadFrom(AsnParser parser)
	{
		parser.BeginSequence();
		Salt = parser.ReadRawContent();
		Iterations = parser.ReadInt32();
		parser.EndSequence();
	}
	public void WriteTo(AsnBuilder builder)
	{
		builder.BeginSequence();
		builder.WriteOctetString(Salt);
		builder.WriteInt32(Iterations);
		builder.EndSequence();
	}
}
}

/*
 * Reads and writes a SEQUENCE of two generalized times, not-before then not-after, kept as strings
 * in whatever form the parser returns.
 */
namespace PdfSigning2
{
internal class Validity3
{
public string NotBefore = "";
	public string NotAfter = "";
	public void ReadFrom(AsnParser parser)
	{
		parser.BeginSequence();
		NotBefore = parser.ReadGeneralizedTimeString();
		NotAfter = parser.ReadGeneralizedTimeString();
		parser.EndSequence();
	}
	public void WriteTo(AsnBuilder builder)
	{
		builder.BeginSequence();
		builder.WriteGeneralizedTime(NotBefore);
		builder.WriteGeneralizedTime(NotAfter);
		builder.EndSequence();
	}
}
}

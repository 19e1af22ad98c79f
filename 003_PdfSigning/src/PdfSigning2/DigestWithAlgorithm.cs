/*
 * Reads and writes a SEQUENCE of an algorithm identifier followed by the digest. The digest is
 * read as content bytes and written back as an OCTET STRING.
 */
namespace PdfSigning2
{
internal class DigestWithAlgorithm
{
public AlgorithmIdentifier DigestAlgorithm = new AlgorithmIdentifier();
	public byte[] Digest = PdfConstants.EmptyBytes;
	public void ReadFrom(AsnParser parser)
	{
		parser.BeginSequence();
		DigestAlgorithm.ReadFrom(parser);
		Digest = parser.ReadContentBytes();
		parser.EndSequence();
	}
	public void WriteTo(AsnBuilder builder)
	{
		builder.BeginSequence();
		DigestAlgorithm.WriteTo(builder);
		builder.WriteOctetString(Digest);
		builder.EndSequence();
	}
}
}

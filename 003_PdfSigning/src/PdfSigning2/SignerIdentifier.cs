/*
 * Holds a signer identifier CHOICE: a primitive key identifier under tag 128 or, for any other
 * tag, an issuer and serial SEQUENCE. On write the issuer and serial wins when both are set, and
 * error 445 is thrown when neither is.
 */
namespace PdfSigning2
{
internal class SignerIdentifier
{
public IssuerAndSerialNumber IssuerAndSerial;
	public byte[] SubjectKeyIdentifier;
	public void ReadFrom(AsnParser parser)
	{
		if (parser.PeekTag() == 128)
		{
			SubjectKeyIdentifier = parser.ReadContentBytes();
			return;
		}
		IssuerAndSerial = new IssuerAndSerialNumber();
		IssuerAndSerial.ReadFrom(parser);
	}
	public void WriteTo(AsnBuilder builder)
	{
		if (IssuerAndSerial != null)
		{
			IssuerAndSerial.WriteTo(builder);
			return;
		}
		if (SubjectKeyIdentifier != null)
		{
			builder.WriteTlv(128, SubjectKeyIdentifier);
			return;
		}
		throw new EngineException(445, "SignerIdentifier must be specified.");
	}
}
}

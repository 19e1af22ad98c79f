/*
 * Reads and writes the signer identifier choice: either a primitive [0] subject key identifier
 * (tag 128) or an IssuerAndSerial SEQUENCE.
 */
namespace PdfSigning
{
    class SignerIdentifier
    {
        public IssuerAndSerial IssuerAndSerial;
        public byte[] SubjectKeyIdentifier;

        public void Decode(Asn1Reader reader)
        {
            if (reader.PeekTagByte() == 128) {
                SubjectKeyIdentifier = reader.ReadContent();
            }
            else {
                IssuerAndSerial = new IssuerAndSerial();
                IssuerAndSerial.Decode(reader);
            }
        }

        public void Encode(Asn1Writer writer)
        {
            // IssuerAndSerial is preferred when both are set; with neither set, encoding fails
            // with error 445 instead of writing nothing.
            if (IssuerAndSerial != null) {
                IssuerAndSerial.Encode(writer);
            }
            else if (SubjectKeyIdentifier != null) {
                writer.WriteElement(128, SubjectKeyIdentifier);
            }
            else {
                throw new PdfException(445, "SignerIdentifier must be specified.");
            }
        }
    }
}

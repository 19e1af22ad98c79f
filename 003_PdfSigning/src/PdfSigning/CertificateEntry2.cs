/*
 * Pairs an identifier choice with an octet string inside one SEQUENCE; SecurityInfo holds a list
 * of these.
 */
namespace PdfSigning
{
    class CertificateEntry2
    {
        public IdentifierChoice Identifier = new IdentifierChoice();
        public byte[] Signature = SecurityProviderBase.EmptyBytes;

        public void Decode(Asn1Reader reader)
        {
            reader.BeginSequence();
            Identifier.Decode(reader);
            // The bytes kept here are what Encode later wraps again with WriteOctetString.
            Signature = reader.ReadContent();
            reader.EndSequence();
        }

        public void Encode(Asn1Writer writer)
        {
            writer.BeginSequence();
            Identifier.Encode(writer);
            writer.WriteOctetString(Signature);
            writer.EndSequence();
        }
    }
}

/*
 * Represents a choice between an IssuerAndSerial SEQUENCE and a TaggedExtension implicitly tagged
 * [0] (160); CertificateEntry2 uses it as its identifier.
 */
namespace PdfSigning
{
    class IdentifierChoice
    {
        public IssuerAndSerial Issuer;
        public TaggedExtension Tagged;

        public void Decode(Asn1Reader reader)
        {
            int tag = reader.PeekTagByte();
            // Only 160 selects the tagged form; every other tag is parsed as IssuerAndSerial.
            if (tag == 160) {
                Tagged = new TaggedExtension();
                Tagged.DecodeTagged(reader, tag);
            }
            else {
                Issuer = new IssuerAndSerial();
                Issuer.Decode(reader);
            }
        }

        public void Encode(Asn1Writer writer)
        {
            // Issuer is preferred when both are set; with neither set, nothing is written.
            if (Issuer != null) {
                Issuer.Encode(writer);
            }
            else if (Tagged != null) {
                Tagged.EncodeTagged(writer, 160);
            }
        }
    }
}

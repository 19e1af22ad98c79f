/*
 * Encodes an OID followed by one arbitrary element kept as raw DER. It is written either under the
 * SEQUENCE tag (the Default methods pass 48) or under an implicit tag the caller picks.
 */
namespace PdfSigning
{
    class HashedIdentifier
    {
        public string Name = "";
        public byte[] Digest = SecurityProviderBase.EmptyBytes;

        public void DecodeDefault(Asn1Reader reader)
        {
            DecodeTagged(reader, 48);
        }

        public void DecodeTagged(Asn1Reader reader, int tag)
        {
            reader.ExpectTag(tag);
            Name = reader.ReadOid();
            // Unlike Extension, this element is required, and Digest must hold a complete DER
            // element because EncodeTagged writes it verbatim.
            Digest = reader.ReadRawElement();
            reader.EndElement();
        }

        public void EncodeDefault(Asn1Writer writer)
        {
            EncodeTagged(writer, 48);
        }

        public void EncodeTagged(Asn1Writer writer, int tag)
        {
            writer.BeginElement(tag);

            writer.WriteOid(Name);
            writer.WriteRaw(Digest);
            writer.EndElement();
        }
    }
}

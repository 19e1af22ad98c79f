/*
 * Encodes an OID followed by one raw DER element inside an element whose implicit tag the caller
 * supplies; Data must be a complete encoding, since it is written verbatim.
 */
namespace PdfSigning
{
    class KeyedValue
    {
        public string Oid = "";
        public byte[] Data = SecurityProviderBase.EmptyBytes;

        public void DecodeTagged(Asn1Reader reader, int tag)
        {
            reader.ExpectTag(tag);
            Oid = reader.ReadOid();
            Data = reader.ReadRawElement();
            reader.EndElement();
        }

        public void EncodeTagged(Asn1Writer writer, int tag)
        {
            writer.BeginElement(tag);
            writer.WriteOid(Oid);
            writer.WriteRaw(Data);
            writer.EndElement();
        }
    }
}

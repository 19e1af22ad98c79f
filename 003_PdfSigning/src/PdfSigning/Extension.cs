/*
 * Holds an OID and an optional following element kept as raw DER bytes, read and written inside
 * one SEQUENCE.
 */
namespace PdfSigning
{
    class Extension
    {
        public string Oid = "";
        public byte[] Data;

        public void Decode(Asn1Reader reader)
        {
            reader.BeginSequence();
            Oid = reader.ReadOid();
            if (reader.HasMoreChildren()) {
                // The whole element is kept and later written back unchanged by WriteRaw; a null
                // Data means the element is left out.
                Data = reader.ReadRawElement();
            }
            reader.EndSequence();
        }

        public void Encode(Asn1Writer writer)
        {
            writer.BeginSequence();
            writer.WriteOid(Oid);
            if (Data != null) {
                writer.WriteRaw(Data);
            }
            writer.EndSequence();
        }
    }
}

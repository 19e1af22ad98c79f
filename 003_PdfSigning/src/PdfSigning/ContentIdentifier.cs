/*
 * Encodes a SEQUENCE of an OID, an algorithm identifier, and optional value bytes. The value may
 * arrive as one primitive element or as a [0] constructed wrapper holding several octet strings,
 * whose contents are concatenated into Values.
 */
namespace PdfSigning
{
    class ContentIdentifier
    {
        public string ObjectId = "";
        public AlgorithmIdentifier Parameters = new AlgorithmIdentifier();
        public bool IsImplicit = true;
        public ByteBuffer Values;

        public void Decode(Asn1Reader reader)
        {
            reader.BeginSequence();
            ObjectId = reader.ReadOid();
            Parameters.ReadFrom(reader);
            if (reader.HasMoreChildren()) {
                Values = new ByteBuffer();
                // Bit 0x20 of the tag byte marks a constructed encoding; each child is read and
                // appended in turn, so the original split into pieces is lost.
                if ((reader.PeekTagByte() & 32) == 32) {
                    reader.ExpectTag(160);
                    while (reader.HasMoreChildren()) {
                        Values.Append(reader.ReadOctetString());
                    }
                    reader.EndElement();
                }
                else {
                    Values.Append(reader.ReadOctetString());
                }
            }
            reader.EndSequence();
        }

        public void Encode(Asn1Writer writer)
        {
            writer.BeginSequence();
            writer.WriteOid(ObjectId);
            Parameters.WriteTo(writer);
            if (Values != null) {
                // Decode never sets IsImplicit, so it stays true unless a caller changes it. True
                // writes one primitive [0] element (tag 128); false writes an explicit [0] wrapper
                // around a single OCTET STRING.
                if (IsImplicit) {
                    writer.WriteElement(128, Values.ToArray());
                }
                else {
                    writer.BeginElement(160);
                    writer.WriteOctetString(Values.ToArray());
                    writer.EndElement();
                }
            }
            writer.EndSequence();
        }
    }
}

/*
 * Represents a three-way choice: a primitive [0] subject key identifier (tag 128), an
 * ImplicitSequence tagged [1] (161), or, for any other tag, an IssuerAndSerial SEQUENCE.
 * SecurityInfo wraps it in an explicit [0].
 */
namespace PdfSigning
{
    class SubjectChoice
    {
        public IssuerAndSerial IssuerAndSerial;
        public byte[] SubjectKeyId;
        public ImplicitSequence ImplicitSequence;

        public void Decode(Asn1Reader reader)
        {
            int tag = reader.PeekTagByte();
            if (tag == 128) {
                SubjectKeyId = reader.ReadContent();
            }
            else if (tag == 161) {
                ImplicitSequence = new ImplicitSequence();
                ImplicitSequence.DecodeTagged(reader, tag);
            }
            else {
                IssuerAndSerial = new IssuerAndSerial();
                IssuerAndSerial.Decode(reader);
            }
        }

        public void Encode(Asn1Writer writer)
        {
            // Encode checks IssuerAndSerial, then SubjectKeyId, then ImplicitSequence, and writes
            // only the first non-null one; with none set, it writes nothing.
            if (IssuerAndSerial != null) {
                IssuerAndSerial.Encode(writer);
            }
            else if (SubjectKeyId != null) {
                writer.WriteElement(128, SubjectKeyId);
            }
            else if (ImplicitSequence != null) {
                ImplicitSequence.EncodeTagged(writer, 161);
            }
        }
    }
}

/*
 * Reads and writes, under a caller-supplied implicit tag, an algorithm identifier followed by a
 * BIT STRING; SubjectChoice uses it with tag 161.
 */
namespace PdfSigning
{
    class ImplicitSequence
    {
        public AlgorithmIdentifier Body = new AlgorithmIdentifier();
        public byte[] Digest = SecurityProviderBase.EmptyBytes;

        public void DecodeTagged(Asn1Reader reader, int tag)
        {
            reader.ExpectTag(tag);
            Body.ReadFrom(reader);
            // ReadBitString here is paired with WriteBitString in EncodeTagged, so Digest
            // round-trips in the reader's representation.
            Digest = reader.ReadBitString();
            reader.EndSequence();
        }

        public void EncodeTagged(Asn1Writer writer, int tag)
        {
            writer.BeginElement(tag);
            Body.WriteTo(writer);
            writer.WriteBitString(Digest);
            writer.EndElement();
        }
    }
}

/*
 * Keeps an O/R address as raw encoded parts: an optional [0] (160) element and a following
 * element, each written back byte for byte inside the outer tag.
 */
namespace PdfSigning
{
    internal class OrAddress
    {
        public byte[] DomainPart;
        public byte[] Attributes = SecurityProviderBase.EmptyBytes;

        public void Read(Asn1Reader reader)
        {
            ReadTagged(reader, 48);
        }

        public void ReadTagged(Asn1Reader reader, int tag)
        {
            reader.ExpectTag(tag);
            // Only a first child tagged 160 is taken as DomainPart; the next child is always
            // stored as Attributes.
            if (reader.PeekTagByte() == 160)
            {
                DomainPart = reader.ReadRawElement();
            }
            Attributes = reader.ReadRawElement();
            reader.EndElement();
        }

        public void Write(Asn1Writer writer)
        {
            WriteTagged(writer, 48);
        }

        public void WriteTagged(Asn1Writer writer, int tag)
        {
            writer.BeginElement(tag);
            if (DomainPart != null)
            {
                writer.WriteRaw(DomainPart);
            }
            writer.WriteRaw(Attributes);
            writer.EndElement();
        }
    }
}

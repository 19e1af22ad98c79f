/*
 * Keeps the parts of an EDI party name as raw encoded elements and writes them back byte for byte
 * inside the chosen outer tag.
 */
namespace PdfSigning
{
    internal class EdiPartyName
    {
        public byte[] PartyName = SecurityProviderBase.EmptyBytes;
        public byte[] NameAssigner;
        public byte[] SecondaryName;

        public void Read(Asn1Reader reader)
        {
            ReadTagged(reader, 48);
        }

        public void ReadTagged(Asn1Reader reader, int tag)
        {
            reader.ExpectTag(tag);
            // The first child is always taken as the party name, whatever its tag. Later children
            // are kept only when they carry tag 48 and then 49, in that order; other children are
            // not read here.
            PartyName = reader.ReadRawElement();
            if (reader.HasMoreChildren() && reader.PeekTagByte() == 48)
            {
                NameAssigner = reader.ReadRawElement();
            }
            if (reader.HasMoreChildren() && reader.PeekTagByte() == 49)
            {
                SecondaryName = reader.ReadRawElement();
            }
            reader.EndElement();
        }

        public void Write(Asn1Writer writer)
        {
            WriteTagged(writer, 48);
        }

        public void WriteTagged(Asn1Writer writer, int tag)
        {
            writer.BeginElement(tag);
            // Write order mirrors Read: party name, then the optional assigner, then the optional
            // secondary name.
            writer.WriteRaw(PartyName);
            if (NameAssigner != null)
            {
                writer.WriteRaw(NameAssigner);
            }
            if (SecondaryName != null)
            {
                writer.WriteRaw(SecondaryName);
            }
            writer.EndElement();
        }
    }
}

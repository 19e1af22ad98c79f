/*
 * Holds an other-name alternative as a type OID plus the element that follows it, kept raw. Both
 * are read and written inside a SEQUENCE or the caller's tag, such as the [0] (160) that
 * GeneralName uses.
 */
namespace PdfSigning
{
    internal class OtherName
    {
        public string TypeId = "";
        public byte[] Value = SecurityProviderBase.EmptyBytes;

        public void Read(Asn1Reader reader)
        {
            ReadTagged(reader, 48);
        }

        public void ReadTagged(Asn1Reader reader, int tag)
        {
            reader.ExpectTag(tag);
            TypeId = reader.ReadOid();
            // Value keeps the whole encoded element as returned by ReadRawElement, so Write copies
            // it back unchanged.
            Value = reader.ReadRawElement();
            reader.EndElement();
        }

        public void Write(Asn1Writer writer)
        {
            WriteTagged(writer, 48);
        }

        public void WriteTagged(Asn1Writer writer, int tag)
        {
            writer.BeginElement(tag);
            writer.WriteOid(TypeId);
            writer.WriteRaw(Value);
            writer.EndElement();
        }
    }
}

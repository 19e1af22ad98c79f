/*
 * Reads and writes one certificate extension, made of an OID, an optional criticality flag and the
 * value bytes. Static helpers read or write a list of extensions inside a SEQUENCE or inside a
 * caller-chosen tag.
 */
using System.Collections.Generic;

namespace PdfSigning
{
    internal class Extension2
    {

        public string Oid = "";
        public bool Critical;
        public byte[] Value = SecurityProviderBase.EmptyBytes;

        public void Read(Asn1Reader reader)
        {
            reader.BeginSequence();
            Oid = reader.ReadOid();
            // Tag 1 is BOOLEAN. When it is absent, the extension counts as non-critical.
            if (reader.PeekTagByte() == 1)
            {
                Critical = reader.ReadBoolean();
            }
            else
            {
                Critical = false;
            }
            // Value holds the content bytes of the octet string; Write wraps them in a fresh OCTET
            // STRING.
            Value = reader.ReadContent();
            reader.EndSequence();
        }

        public void Write(Asn1Writer writer)
        {
            writer.BeginSequence();
            writer.WriteOid(Oid);
            // Only true is written, so an explicit FALSE read from the input is dropped when the
            // extension is re-encoded.
            if (Critical)
            {
                writer.WriteBoolean(true);
            }
            writer.WriteOctetString(Value);
            writer.EndSequence();
        }

        public static void ReadList(Asn1Reader reader, List<Extension2> list)
        {
            ReadListTagged(reader, 48, list);
        }

        /// <summary>
        /// Appends to the caller's list without clearing it, reading until the element has no more
        /// children.
        /// </summary>
        public static void ReadListTagged(Asn1Reader reader, int tag, List<Extension2> list)
        {
            reader.ExpectTag(tag);
            while (reader.HasMoreChildren())
            {
                Extension2 extension = new Extension2();
                extension.Read(reader);
                list.Add(extension);
            }
            reader.EndElement();
        }

        public static void WriteList(List<Extension2> list, Asn1Writer writer)
        {
            WriteListTagged(list, 48, writer);
        }

        public static void WriteListTagged(List<Extension2> list, int tag, Asn1Writer writer)
        {
            writer.BeginElement(tag);
            for (int i = 0; i < list.Count; i++)
            {
                list[i].Write(writer);
            }
            writer.EndElement();
        }
    }
}

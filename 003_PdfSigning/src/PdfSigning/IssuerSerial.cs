/*
 * Identifies a certificate by its issuer names and serial number, with an optional issuer unique
 * id, and reads or writes these inside a SEQUENCE or a caller-chosen tag.
 */
using System.Collections.Generic;

namespace PdfSigning
{
    internal class IssuerSerial
    {
        public List<GeneralName> Issuer = new List<GeneralName>();
        public byte[] Serial = SecurityProviderBase.EmptyBytes;
        public byte[] IssuerUid;

        public void Read(Asn1Reader reader)
        {
            ReadTagged(reader, 48);
        }

        public void ReadTagged(Asn1Reader reader, int tag)
        {
            reader.ExpectTag(tag);
            GeneralName.ReadList(reader, Issuer);
            Serial = reader.ReadContent();
            // Any child after the serial is read as the issuer unique id bit string.
            if (reader.HasMoreChildren())
            {
                IssuerUid = reader.ReadBitString();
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
            GeneralName.WriteList(Issuer, writer);
            writer.WriteIntegerBytes(Serial);
            if (IssuerUid != null)
            {
                writer.WriteBitString(IssuerUid);
            }
            writer.EndElement();
        }

        /// <summary>
        /// Appends a directory-name GeneralName that uses the passed list itself, not a copy, so
        /// later changes to that list show up in this issuer.
        /// </summary>
        public void AddDirectoryName(List<RelativeName> entries)
        {
            GeneralName name;
            name = new GeneralName();
            name.DirectoryName = new OrderedName();
            name.DirectoryName.Entries = entries;
            Issuer.Add(name);
        }
    }
}

/*
 * Represents one GeneralName CHOICE, with one field per alternative, and converts it to and from
 * its context-tagged encoding. ReadChoice peeks the tag byte and fills only the matching field.
 * WriteChoice emits the first non-null field in declaration order, so when two fields are set only
 * the earlier one is written. The list helpers read or write several names inside a SEQUENCE or
 * another tag, as IssuerSerial and the V1 attribute certificate info do.
 */
using System.Collections.Generic;

namespace PdfSigning
{
    internal class GeneralName
    {
        public OtherName OtherName;
        public string Rfc822Name;
        public string DnsName;
        public EdiPartyName EdiPartyName;
        public OrderedName DirectoryName;
        public OrAddress OrAddress;
        public string UniformResourceIdentifier;
        public string IpAddress;
        public string RegisteredId;

        public void ReadChoice(Asn1Reader reader)
        {
            // The tags are context-specific: 128 + n for primitive [n] and 160 + n for constructed
            // [n]. For example, 130 is [2] and 164 is [4].
            int tag = reader.PeekTagByte();
            switch (tag)
            {
                // OtherName and EdiPartyName read their own element, using the peeked tag as the
                // outer tag.
                case 160:
                    OtherName = new OtherName();
                    OtherName.ReadTagged(reader, tag);
                    break;

                // The string forms 129, 130 and 134 are read as visible strings, while IpAddress
                // (135) is read as an ASCII string of its raw octets.
                case 129:
                    Rfc822Name = reader.ReadVisibleString();
                    break;

                case 130:
                    DnsName = reader.ReadVisibleString();
                    break;

                case 163:
                    EdiPartyName = new EdiPartyName();
                    EdiPartyName.ReadTagged(reader, tag);
                    break;

                case 164:
                    // [4] is an explicit wrapper whose content is a complete name SEQUENCE, so the
                    // wrapper is opened, the name read, and the wrapper closed.
                    reader.ExpectTag(tag);
                    DirectoryName = new OrderedName();
                    DirectoryName.ReadSequence(reader);
                    reader.EndElement();
                    break;

                case 165:
                    OrAddress = new OrAddress();
                    OrAddress.ReadTagged(reader, tag);
                    break;

                case 134:
                    UniformResourceIdentifier = reader.ReadVisibleString();
                    break;

                case 135:
                    IpAddress = reader.ReadAsciiString();
                    break;

                case 136:
                    RegisteredId = reader.ReadOid();
                    break;

                default:
                    throw new PdfException(446, "Unsupported GeneralName tag " + tag.ToString());
            }
        }

        public void WriteChoice(Asn1Writer writer)
        {
            if (OtherName != null)
            {
                OtherName.WriteTagged(writer, 160);
            }
            else if (Rfc822Name != null)
            {
                // String alternatives are written as implicit primitive elements holding
                // StringUtil.ToBytes of the text.
                writer.WriteElement(129, StringUtil.ToBytes(Rfc822Name));
            }
            else if (DnsName != null)
            {
                writer.WriteElement(130, StringUtil.ToBytes(DnsName));
            }
            else if (EdiPartyName != null)
            {
                EdiPartyName.WriteTagged(writer, 163);
            }
            else if (DirectoryName != null)
            {
                writer.BeginElement(164);
                DirectoryName.WriteSequence(writer);
                writer.EndElement();
            }
            else if (OrAddress != null)
            {
                OrAddress.WriteTagged(writer, 165);
            }
            else if (UniformResourceIdentifier != null)
            {
                writer.WriteElement(134, StringUtil.ToBytes(UniformResourceIdentifier));
            }
            else if (IpAddress != null)
            {
                writer.WriteElement(135, StringUtil.ToBytes(IpAddress));
            }
            else if (RegisteredId != null)
            {
                // RegisteredId is written as an OID whose tag is replaced by 136 ([8]).
                writer.WriteOidWithTag(136, RegisteredId);
            }
            else
            {
                // A GeneralName with no field set has no encoding, hence error 445.
                throw new PdfException(445, "GeneralName must be specified.");
            }
        }

        public static void ReadList(Asn1Reader reader, List<GeneralName> list)
        {
            ReadListTagged(reader, 48, list);
        }

        /// <summary>
        /// Reads names until the element has no more children, appending each one to the caller's
        /// list.
        /// </summary>
        public static void ReadListTagged(Asn1Reader reader, int tag, List<GeneralName> list)
        {
            reader.ExpectTag(tag);
            while (reader.HasMoreChildren())
            {
                GeneralName name = new GeneralName();
                name.ReadChoice(reader);
                list.Add(name);
            }
            reader.EndElement();
        }

        public static void WriteList(List<GeneralName> list, Asn1Writer writer)
        {
            WriteListTagged(list, 48, writer);
        }

        public static void WriteListTagged(List<GeneralName> list, int tag, Asn1Writer writer)
        {
            writer.BeginElement(tag);
            for (int i = 0; i < list.Count; i++)
            {
                list[i].WriteChoice(writer);
            }
            writer.EndElement();
        }
    }
}

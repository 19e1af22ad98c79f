/*
 * Converts a SEQUENCE of three optional context-tagged members: an issuer/serial block under [0]
 * (160), a general-name list under [1] (161), and a versioned identifier under [2] (162). Decode
 * detects each member by peeking the next tag byte in that order. Encode writes only the non-null
 * members, in the same order, so an instance with all three null becomes an empty SEQUENCE.
 */
using System.Collections.Generic;

namespace PdfSigning
{
    class CertificateBundle
    {
        public IssuerSerial PrimaryEntry;
        public List<GeneralName> ListEntries;
        public VersionedIdentifier SecondaryEntry;

        public void Decode(Asn1Reader reader)
        {
            reader.BeginSequence();
            if (reader.HasMoreChildren() && reader.PeekTagByte() == 160) {
                PrimaryEntry = new IssuerSerial();
                PrimaryEntry.ReadTagged(reader, 160);
            }
            if (reader.HasMoreChildren() && reader.PeekTagByte() == 161) {
                ListEntries = new List<GeneralName>();
                GeneralName.ReadListTagged(reader, 161, ListEntries);
            }
            if (reader.HasMoreChildren() && reader.PeekTagByte() == 162) {
                SecondaryEntry = new VersionedIdentifier();
                SecondaryEntry.DecodeTagged(reader, 162);
            }
            reader.EndSequence();
        }

        public void Encode(Asn1Writer writer)
        {
            writer.BeginSequence();
            if (PrimaryEntry != null) {
                PrimaryEntry.WriteTagged(writer, 160);
            }
            if (ListEntries != null) {
                GeneralName.WriteListTagged(ListEntries, 161, writer);
            }
            if (SecondaryEntry != null) {
                SecondaryEntry.EncodeTagged(writer, 162);
            }
            writer.EndSequence();
        }
    }
}

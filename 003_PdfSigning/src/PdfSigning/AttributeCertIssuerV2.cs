/*
 * Encodes and decodes a structure of three optional parts: a general-name list, an issuer/serial
 * block tagged [0], and a versioned identifier tagged [1]. It is written either under the plain
 * SEQUENCE tag or under a tag the caller picks. The Default methods pass 48, the SEQUENCE tag
 * byte, while AttributeCertIssuer passes 160 so the structure serves as an implicitly tagged
 * choice branch.
 */
using System.Collections.Generic;

namespace PdfSigning
{
    class AttributeCertIssuerV2
    {
        public List<GeneralName> IssuerNames;
        public IssuerSerial IssuerSerial;
        public VersionedIdentifier IssuerUid;

        public void DecodeDefault(Asn1Reader reader)
        {
            DecodeTagged(reader, 48);
        }

        public void DecodeTagged(Asn1Reader reader, int tag)
        {
            reader.ExpectTag(tag);
            // Each optional part is recognized only by peeking its leading tag byte, checked in
            // this fixed order, so the parts must arrive in this order to be matched.
            if (reader.HasMoreChildren() && reader.PeekTagByte() == 48) {
                IssuerNames = new List<GeneralName>();
                GeneralName.ReadList(reader, IssuerNames);
            }
            if (reader.HasMoreChildren() && reader.PeekTagByte() == 160) {
                IssuerSerial = new IssuerSerial();
                IssuerSerial.ReadTagged(reader, 160);
            }
            if (reader.HasMoreChildren() && reader.PeekTagByte() == 161) {
                IssuerUid = new VersionedIdentifier();
                IssuerUid.DecodeTagged(reader, 161);
            }
            reader.EndElement();
        }

        public void EncodeDefault(Asn1Writer writer)
        {
            EncodeTagged(writer, 48);
        }

        public void EncodeTagged(Asn1Writer writer, int tag)
        {
            // Null parts are skipped, so an instance with all three null encodes as an empty
            // element carrying just the tag.
            writer.BeginElement(tag);
            if (IssuerNames != null) {
                GeneralName.WriteList(IssuerNames, writer);
            }
            if (IssuerSerial != null) {
                IssuerSerial.WriteTagged(writer, 160);
            }
            if (IssuerUid != null) {
                IssuerUid.EncodeTagged(writer, 161);
            }
            writer.EndElement();
        }
    }
}

/*
 * Reads and writes, under a caller-supplied implicit tag, an integer version, a SignerContent
 * SEQUENCE, an algorithm identifier and an OCTET STRING. These come in that fixed order and none
 * is optional. The version default of 4 matters only when an instance is encoded without being
 * decoded first.
 */
using System;

namespace PdfSigning
{
    class ProtectedContent
    {
        public int Version = 4;
        public SignerContent Info = new SignerContent();
        public AlgorithmIdentifier Attributes = new AlgorithmIdentifier();
        public byte[] Checksum = SecurityProviderBase.EmptyBytes;

        public void DecodeTagged(Asn1Reader reader, int tag)
        {
            reader.ExpectTag(tag);
            Version = reader.DecodeInt32();
            Info.Decode(reader);
            Attributes.ReadFrom(reader);
            Checksum = reader.ReadOctetString();
            reader.EndElement();
        }

        public void EncodeTagged(Asn1Writer writer, int tag)
        {
            writer.BeginElement(tag);
            writer.WriteInteger(Version);
            Info.Encode(writer);
            Attributes.WriteTo(writer);
            writer.WriteOctetString(Checksum);
            writer.EndElement();
        }
    }
}

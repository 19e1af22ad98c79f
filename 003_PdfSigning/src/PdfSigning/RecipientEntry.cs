/*
 * Encodes, under a caller-supplied implicit tag, an integer version, an optional algorithm
 * identifier tagged [0], a required algorithm identifier and an OCTET STRING payload.
 */
using System;

namespace PdfSigning
{
    class RecipientEntry
    {
        public int Version;
        public AlgorithmIdentifier OriginatorInfo;
        public AlgorithmIdentifier Descriptor = new AlgorithmIdentifier();
        public byte[] Payload = SecurityProviderBase.EmptyBytes;

        public void DecodeTagged(Asn1Reader reader, int tag)
        {
            reader.ExpectTag(tag);
            Version = reader.DecodeInt32();
            // Only a leading 160 byte selects the optional [0] member; otherwise OriginatorInfo
            // stays null and the next element is read as Descriptor.
            if (reader.PeekTagByte() == 160) {
                OriginatorInfo = new AlgorithmIdentifier();
                OriginatorInfo.ReadWithTag(reader, 160);
            }
            Descriptor.ReadFrom(reader);
            Payload = reader.ReadOctetString();
            reader.EndElement();
        }

        public void EncodeTagged(Asn1Writer writer, int tag)
        {
            writer.BeginElement(tag);
            writer.WriteInteger(Version);
            // A null OriginatorInfo is omitted, so an instance decoded without it re-encodes
            // without it.
            if (OriginatorInfo != null) {
                OriginatorInfo.WriteWithTag(writer, 160);
            }
            Descriptor.WriteTo(writer);
            writer.WriteOctetString(Payload);
            writer.EndElement();
        }
    }
}

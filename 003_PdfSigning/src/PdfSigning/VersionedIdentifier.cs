/*
 * Reads and writes an integer version, an optional OID, an algorithm identifier and a BIT STRING.
 * It uses the SEQUENCE tag through the Default methods or an implicit tag the caller picks;
 * AttributeCertIssuerV2 uses 161 and CertificateBundle 162.
 */
using System;

namespace PdfSigning
{
    class VersionedIdentifier
    {
        public int Version;
        public string Oid;
        public AlgorithmIdentifier Parameters = new AlgorithmIdentifier();
        public byte[] Payload = SecurityProviderBase.EmptyBytes;

        public void DecodeDefault(Asn1Reader reader)
        {
            DecodeTagged(reader, 48);
        }

        public void DecodeTagged(Asn1Reader reader, int tag)
        {
            reader.ExpectTag(tag);
            Version = reader.ReadInt();
            // 6 is the OBJECT IDENTIFIER tag byte; when the next element has any other tag, Oid
            // keeps its previous value, which is null on a new instance.
            if (reader.PeekTagByte() == 6) {
                Oid = reader.ReadOid();
            }
            Parameters.ReadFrom(reader);
            Payload = reader.ReadBitString();
            reader.EndElement();
        }

        public void EncodeDefault(Asn1Writer writer)
        {
            EncodeTagged(writer, 48);
        }

        public void EncodeTagged(Asn1Writer writer, int tag)
        {
            writer.BeginElement(tag);
            writer.WriteEnumerated(Version);
            // A null Oid is omitted, so an instance decoded without one re-encodes without one.
            if (Oid != null) {
                writer.WriteOid(Oid);
            }
            Parameters.WriteTo(writer);
            writer.WriteBitString(Payload);
            writer.EndElement();
        }
    }
}

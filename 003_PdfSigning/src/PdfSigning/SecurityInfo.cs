/*
 * Decodes and encodes five required parts, in order, under a caller-supplied implicit tag. They
 * are an integer version, a SubjectChoice inside an explicit [0] wrapper, a nonce inside an
 * explicit [1] wrapper, an algorithm identifier, and a SEQUENCE of CertificateEntry2 items.
 */
using System;
using System.Collections.Generic;

namespace PdfSigning
{
    class SecurityInfo
    {
        public int Version = 3;
        public SubjectChoice Subject = new SubjectChoice();
        public byte[] Nonce;
        public AlgorithmIdentifier Extensions = new AlgorithmIdentifier();
        public List<CertificateEntry2> Entries = new List<CertificateEntry2>();

        public void DecodeTagged(Asn1Reader reader, int tag)
        {
            reader.ExpectTag(tag);
            Version = reader.DecodeInt32();
            reader.ExpectTag(160);
            Subject.Decode(reader);
            reader.EndElement();
            reader.ExpectTag(161);
            Nonce = reader.ReadContent();
            reader.EndElement();
            Extensions.ReadFrom(reader);
            reader.BeginSequence();
            // Entries is appended to without being cleared, so decoding into an instance that
            // already has entries keeps the old ones ahead of the new.
            while (reader.HasMoreChildren()) {
                CertificateEntry2 entry = new CertificateEntry2();
                entry.Decode(reader);
                Entries.Add(entry);
            }
            reader.EndSequence();
            reader.EndElement();
        }

        public void EncodeTagged(Asn1Writer writer, int tag)
        {
            writer.BeginElement(tag);
            writer.WriteInteger(Version);
            writer.BeginElement(160);
            Subject.Encode(writer);
            writer.EndElement();
            // The nonce bytes read by ReadContent are wrapped back as an OCTET STRING inside the
            // [1] element.
            writer.BeginElement(161);
            writer.WriteOctetString(Nonce);
            writer.EndElement();
            Extensions.WriteTo(writer);
            writer.BeginSequence();
            for (int i = 0; i < Entries.Count; i++) {
                CertificateEntry2 entry = Entries[i];
                entry.Encode(writer);
            }
            writer.EndSequence();
            writer.EndElement();
        }
    }
}

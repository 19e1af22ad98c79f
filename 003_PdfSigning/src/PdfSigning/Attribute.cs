using System;
using System.Collections.Generic;

namespace PdfSigning
{
    // Attribute (see PKCS#7 SignedAttributes)
    class Attribute
    {
        public string Oid = ""; // A.k.a. "attrType"
        public List<byte[]> Values = new List<byte[]>(); // A.k.a. "attrValues"

        // Decodes an Attribute [record]
        public void Decode(Asn1Reader reader)
        {
            // The value SET may be empty, in which case Values stays empty.
            reader.BeginSequence();
            Oid = reader.ReadOid();
            reader.BeginSet();
            while (reader.HasMoreChildren()) {
                // Values are stored as complete encodings so that attributes of unknown type
                // survive a round trip.
                byte[] value = reader.ReadRawElement();
                Values.Add(value);
            }
            reader.EndSet();
            reader.EndSequence();
        }

        // Encodes an Attribute [record]
        public void Encode(Asn1Writer writer)
        {
            writer.BeginSequence();
            writer.WriteOid(Oid);
            writer.BeginSet();
            for (int i = 0; i < Values.Count; i++) {
                byte[] value = Values[i];
                writer.WriteRaw(value); // Encodes a raw, known-to-be-valid DER encoding as-is
            }
            writer.EndSet();
            writer.EndSequence();
        }

        public override string ToString() { return Oid; }
    }
}

/*
 * Reads and writes a SEQUENCE of a content-type OID and an optional [0] wrapper around the
 * content. For one specific OID, the OCTET STRING inside is parsed as an EncryptedDataInfo, and
 * the bytes consumed by that parse are captured into ContentBytes, so after decoding both fields
 * are set. For any other type, only ContentBytes is filled.
 */
using System;

namespace PdfSigning
{
    class EncapsulatedContentInfo
    {
        public string ContentType = "";
        public byte[] ContentBytes;
        public EncryptedDataInfo NestedContent;

        public void Decode(Asn1Reader reader)
        {
            reader.BeginSequence();
            ContentType = reader.ReadOid();
            if (reader.HasMoreChildren()) {
                reader.ExpectTag(160);
                if (ContentType.Equals("1.2.840.113549.1.9.16.1.4")) {
                    reader.ExpectTag(4);
                    reader.BeginRawData();
                    NestedContent = new EncryptedDataInfo();
                    NestedContent.Decode(reader);
                    // Two EndElement calls follow: the first closes the OCTET STRING, the second
                    // the [0] wrapper.
                    ContentBytes = reader.EndRawData();
                    reader.EndElement();
                }
                else {
                    ContentBytes = reader.ReadContent();
                }
                reader.EndElement();
            }
            reader.EndSequence();
        }

        public void Encode(Asn1Writer writer)
        {
            writer.BeginSequence();
            writer.WriteOid(ContentType);
            // ContentBytes wins over NestedContent, so a decoded instance re-encodes the captured
            // bytes; changes to NestedContent take effect only once ContentBytes is null.
            if (ContentBytes != null) {
                writer.BeginElement(160);
                writer.WriteOctetString(ContentBytes);
                writer.EndElement();
            }
            else if (NestedContent != null) {
                writer.BeginElement(160);
                writer.BeginElement(4);
                NestedContent.Encode(writer);
                writer.EndElement();
                writer.EndElement();
            }
            writer.EndSequence();
        }
    }
}

/*
 * Encodes a SEQUENCE of an integer version followed by a ContentIdentifier. All content handling,
 * including the choice between primitive and constructed value forms, is left to that class.
 */
using System;

namespace PdfSigning
{
    class VersionedContentInfo
    {
        public int Version;
        internal ContentIdentifier Content = new ContentIdentifier();

        public void Decode(Asn1Reader reader)
        {
            reader.BeginSequence();
            Version = reader.DecodeInt32();
            Content.Decode(reader);
            reader.EndSequence();
        }

        public void Encode(Asn1Writer writer)
        {
            writer.BeginSequence();
            writer.WriteInteger(Version);
            Content.Encode(writer);
            writer.EndSequence();
        }
    }
}

/*
 * Converts a SEQUENCE of up to three optional integers: an untagged INTEGER (tag 2) and two
 * implicitly tagged ones under [0] (128) and [1] (129).
 */
using System;

namespace PdfSigning
{
    class IntegerOptions
    {
        public int Version;
        public int ImplicitValue;
        public int AlternateValue;

        public void Decode(Asn1Reader reader)
        {
            reader.BeginSequence();
            // Absent fields keep their current values, which are 0 on a new instance.
            if (reader.HasMoreChildren() && reader.PeekTagByte() == 2) {
                Version = reader.DecodeInt32();
            }
            if (reader.HasMoreChildren() && reader.PeekTagByte() == 128) {
                ImplicitValue = reader.DecodeInt32();
            }
            if (reader.HasMoreChildren() && reader.PeekTagByte() == 129) {
                AlternateValue = reader.DecodeInt32();
            }
            reader.EndSequence();
        }

        public void Encode(Asn1Writer writer)
        {
            writer.BeginSequence();
            // Zero or negative values are omitted. For example, Version 0, ImplicitValue 5 and
            // AlternateValue 0 encode as a SEQUENCE holding only a [0] integer 5, which decodes
            // back with the other two at 0.
            if (Version > 0) {
                writer.WriteInteger(Version);
            }
            if (ImplicitValue > 0) {
                writer.WriteContextInteger(128, ImplicitValue);
            }
            if (AlternateValue > 0) {
                writer.WriteContextInteger(129, AlternateValue);
            }
            writer.EndSequence();
        }
    }
}

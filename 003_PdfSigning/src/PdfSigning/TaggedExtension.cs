/*
 * Has SignerContent's layout but under a caller-supplied implicit tag: an OCTET STRING, an
 * optional time string, then an optional Extension that is decoded only when the time string is
 * present. IdentifierChoice uses it with tag 160, and null Label and Detail are skipped on encode.
 */
namespace PdfSigning
{
    class TaggedExtension
    {
        public byte[] Value = SecurityProviderBase.EmptyBytes;
        public string Label;
        public Extension Detail;

        public void DecodeTagged(Asn1Reader reader, int tag)
        {
            reader.ExpectTag(tag);
            Value = reader.ReadContent();
            if (reader.HasMoreChildren()) {
                Label = reader.ReadGeneralizedTimeString();
                if (reader.HasMoreChildren()) {
                    Detail = new Extension();
                    Detail.Decode(reader);
                }
            }
            reader.EndElement();
        }

        public void EncodeTagged(Asn1Writer writer, int tag)
        {
            writer.BeginElement(tag);
            writer.WriteOctetString(Value);
            if (Label != null) {
                writer.WriteGeneralizedTime(Label);
            }
            if (Detail != null) {
                Detail.Encode(writer);
            }
            writer.EndElement();
        }
    }
}

/*
 * Encodes a SEQUENCE of an OCTET STRING, an optional time string and an optional Extension.
 */
namespace PdfSigning
{
    class SignerContent
    {
        public byte[] RawSignature = SecurityProviderBase.EmptyBytes;
        public string Purpose;
        public Extension Extension;

        public void Decode(Asn1Reader reader)
        {
            reader.BeginSequence();
            RawSignature = reader.ReadContent();
            // The trailing members are nested: the second element read is always treated as the
            // time string, so Extension is decoded only when a time string came first.
            if (reader.HasMoreChildren()) {
                Purpose = reader.ReadGeneralizedTimeString();
                if (reader.HasMoreChildren()) {
                    Extension = new Extension();
                    Extension.Decode(reader);
                }
            }
            reader.EndSequence();
        }

        public void Encode(Asn1Writer writer)
        {
            writer.BeginSequence();
            writer.WriteOctetString(RawSignature);
            // Null members are skipped on encode.
            if (Purpose != null) {
                writer.WriteGeneralizedTime(Purpose);
            }
            if (Extension != null) {
                Extension.Encode(writer);
            }
            writer.EndSequence();
        }
    }
}

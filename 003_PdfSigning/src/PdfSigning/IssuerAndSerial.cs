/*
 * Encodes a SEQUENCE of an issuer name and a serial number. The serial stays as the INTEGER's
 * content bytes, so serials too large for a machine integer pass through unchanged.
 */
namespace PdfSigning
{
    class IssuerAndSerial
    {
        public OrderedName IssuerName = new OrderedName();
        public byte[] SerialNumber = SecurityProviderBase.EmptyBytes;

        public void Decode(Asn1Reader reader)
        {
            reader.BeginSequence();
            IssuerName.ReadSequence(reader);
            SerialNumber = reader.ReadContent();
            reader.EndSequence();
        }

        public void Encode(Asn1Writer writer)
        {
            writer.BeginSequence();
            IssuerName.WriteSequence(writer);
            writer.WriteIntegerBytes(SerialNumber);
            writer.EndSequence();
        }
    }
}

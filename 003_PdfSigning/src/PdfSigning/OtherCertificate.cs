/*
 * Holds an OID plus an opaque DER element, encoded under the SEQUENCE tag by the Default methods
 * or under a tag the caller picks. SignedData2.AddOtherCertificate fills it with a fixed OID, and
 * CertificateChoice2 encodes it tagged [1] (161).
 */
namespace PdfSigning
{
    class OtherCertificate
    {
        public string Oid = "";
        public byte[] Data = SecurityProviderBase.EmptyBytes;

        public void DecodeDefault(Asn1Reader reader)
        {
            DecodeTagged(reader, 48);
        }

        public void DecodeTagged(Asn1Reader reader, int tag)
        {
            reader.ExpectTag(tag);
            Oid = reader.ReadOid();
            Data = reader.ReadRawElement();
            reader.EndElement();
        }

        public void EncodeDefault(Asn1Writer writer)
        {
            EncodeTagged(writer, 48);
        }

        public void EncodeTagged(Asn1Writer writer, int tag)
        {
            writer.BeginElement(tag);
            writer.WriteOid(Oid);
            writer.WriteRaw(Data);
            writer.EndElement();
        }
    }
}

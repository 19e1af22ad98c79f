/*
 * Handles a choice between an OcspSingleRequest in its own encoding and an OtherCertificate
 * implicitly tagged [1] (tag byte 161); SignedData2 keeps its revocation entries in this form.
 */
namespace PdfSigning
{
    class CertificateChoice2
    {
        public OcspSingleRequest Certificate;
        public OtherCertificate Other;

        public void Decode(Asn1Reader reader)
        {
            // Any tag other than 161 is handed to OcspSingleRequest.
            if (reader.PeekTagByte() == 161) {
                Other = new OtherCertificate();
                Other.DecodeTagged(reader, 161);
            }
            else {
                Certificate = new OcspSingleRequest();
                Certificate.Read(reader);
            }
        }

        public void Encode(Asn1Writer writer)
        {
            // Certificate takes precedence; if neither field is set, nothing at all is written.
            if (Certificate != null) {
                Certificate.Write(writer);
            }
            else if (Other != null) {
                Other.EncodeTagged(writer, 161);
            }
        }
    }
}

/*
 * Chooses between an IssuerAndSerial SEQUENCE and a subject key identifier carried as a primitive
 * [0] element (tag 128).
 */
namespace PdfSigning
{
    class IssuerChoice
    {
        public IssuerAndSerial IssuerSerial;
        public byte[] SubjectKeyId; // Tag [0] IMPLICIT OCTET STRING

        public void Decode(Asn1Reader reader)
        {
            if (reader.PeekTagByte() == 128) {
                SubjectKeyId = reader.ReadContent();
            }
            else {
                IssuerSerial = new IssuerAndSerial();
                IssuerSerial.Decode(reader);
            }
        }

        public void Encode(Asn1Writer writer)
        {
            // SubjectKeyId wins when both are set, the reverse of SignerIdentifier; with neither
            // set, nothing is written.
            if (SubjectKeyId != null) {
                writer.WriteElement(128, SubjectKeyId);
            }
            else if (IssuerSerial != null) {
                IssuerSerial.Encode(writer);
            }
        }
    }
}

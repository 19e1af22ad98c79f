/*
 * Holds a full certificate as its to-be-signed part, signature algorithm and signature bit string,
 * read and written in that order inside a SEQUENCE. Write re-encodes the to-be-signed part from
 * its fields; it is not kept as raw bytes.
 */
namespace PdfSigning
{
    internal class SignedCertificate
    {
        public TbsCertificate TbsCertificate = new TbsCertificate();
        public AlgorithmIdentifier SignatureAlgorithm = new AlgorithmIdentifier();
        public byte[] Signature = SecurityProviderBase.EmptyBytes;

        public void Read(Asn1Reader reader)
        {
            reader.BeginSequence();
            TbsCertificate.Read(reader);
            SignatureAlgorithm.ReadFrom(reader);
            Signature = reader.ReadBitString();
            reader.EndSequence();
        }

        public void Write(Asn1Writer writer)
        {
            writer.BeginSequence();
            TbsCertificate.Write(writer);
            SignatureAlgorithm.WriteTo(writer);
            writer.WriteBitString(Signature);
            writer.EndSequence();
        }
    }
}

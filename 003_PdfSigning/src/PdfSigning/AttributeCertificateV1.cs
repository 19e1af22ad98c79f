/*
 * Wraps a version 1 attribute certificate info together with its signature algorithm and signature
 * bit string, read and written in that order. The tagged variants let a caller replace the outer
 * SEQUENCE tag; the plain Read and Write pass 48.
 */
namespace PdfSigning
{
    internal class AttributeCertificateV1
    {
        public AttributeCertificateInfoV1 Info = new AttributeCertificateInfoV1();
        public AlgorithmIdentifier SignatureAlgorithm = new AlgorithmIdentifier();
        public byte[] Signature = SecurityProviderBase.EmptyBytes;

        /// <summary>
        /// CertificateChoices calls this with 161, so the [1] tag stands in place of the SEQUENCE
        /// tag around the same three parts.
        /// </summary>
        public void ReadTagged(Asn1Reader reader, int tag)
        {
            reader.ExpectTag(tag);
            Info.Read(reader);
            SignatureAlgorithm.ReadFrom(reader);
            Signature = reader.ReadBitString();
            reader.EndElement();
        }

        public void Read(Asn1Reader reader)
        {
            ReadTagged(reader, 48);
        }

        public void Write(Asn1Writer writer)
        {
            WriteTagged(writer, 48);
        }

        public void WriteTagged(Asn1Writer writer, int tag)
        {
            writer.BeginElement(tag);
            Info.Write(writer);
            SignatureAlgorithm.WriteTo(writer);
            writer.WriteBitString(Signature);
            writer.EndElement();
        }
    }
}

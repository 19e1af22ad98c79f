/*
 * Pairs an extended certificate info with its signature algorithm and signature bit string, read
 * and written in that order. The tagged methods let the caller replace the SEQUENCE tag, as
 * CertificateChoices does with 160.
 */
namespace PdfSigning
{
    internal class ExtendedCertificate
    {
        public ExtendedCertificateInfo Info = new ExtendedCertificateInfo();
        public AlgorithmIdentifier SignatureAlgorithm = new AlgorithmIdentifier();
        public byte[] Signature = SecurityProviderBase.EmptyBytes;

        public void Read(Asn1Reader reader)
        {
            ReadTagged(reader, 48);
        }

        /// <summary>
        /// The caller picks the outer tag, so one body serves both the plain form and the
        /// implicitly tagged form.
        /// </summary>
        public void ReadTagged(Asn1Reader reader, int tag)
        {
            reader.ExpectTag(tag);
            Info.Read(reader);
            SignatureAlgorithm.ReadFrom(reader);
            Signature = reader.ReadBitString();
            reader.EndElement();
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

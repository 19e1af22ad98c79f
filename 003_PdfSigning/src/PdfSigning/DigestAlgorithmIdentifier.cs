namespace PdfSigning
{
    /// <summary>
    /// An algorithm followed by a digest as an OCTET STRING. The digest is read as raw
    /// content.
    /// </summary>
    class DigestAlgorithmIdentifier
    {
        public AlgorithmIdentifier Algorithm = new AlgorithmIdentifier();
        public byte[] Digest = SecurityProviderBase.EmptyBytes;

        public void Decode(Asn1Reader reader)
        {
            reader.BeginSequence();
            Algorithm.ReadFrom(reader);
            Digest = reader.ReadContent();
            reader.EndSequence();
        }

        public void Encode(Asn1Writer writer)
        {
            writer.BeginSequence();
            Algorithm.WriteTo(writer);
            writer.WriteOctetString(Digest);
            writer.EndSequence();
        }
    }
}

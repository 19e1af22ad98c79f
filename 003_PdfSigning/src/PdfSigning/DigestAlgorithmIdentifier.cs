namespace PdfSigning
{
    /// <summary>
    /// An algorithm followed by parameters as an OCTET STRING. The parameters are read as raw
    /// content.
    /// </summary>
    class DigestAlgorithmIdentifier
    {
        public AlgorithmIdentifier Algorithm = new AlgorithmIdentifier();
        public byte[] Parameters = SecurityProviderBase.EmptyBytes;

        public void Decode(Asn1Reader reader)
        {
            reader.BeginSequence();
            Algorithm.ReadFrom(reader);
            Parameters = reader.ReadContent();
            reader.EndSequence();
        }

        public void Encode(Asn1Writer writer)
        {
            writer.BeginSequence();
            Algorithm.WriteTo(writer);
            writer.WriteOctetString(Parameters);
            writer.EndSequence();
        }
    }
}

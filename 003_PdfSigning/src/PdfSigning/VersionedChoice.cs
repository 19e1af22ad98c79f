/*
 * Converts a SEQUENCE of an integer version, an IssuerChoice, an algorithm identifier and an OCTET
 * STRING, all required and in that order.
 */
using System;

namespace PdfSigning
{
    class VersionedChoice
    {
        public int Version;
        public IssuerChoice Identity = new IssuerChoice();
        public AlgorithmIdentifier Certificate = new AlgorithmIdentifier();
        public byte[] Signature = SecurityProviderBase.EmptyBytes;

        public void Decode(Asn1Reader reader)
        {
            reader.BeginSequence();
            Version = reader.DecodeInt32();
            Identity.Decode(reader);
            Certificate.ReadFrom(reader);
            // Signature keeps only the value bytes, which Encode wraps again as an OCTET STRING.
            Signature = reader.ReadContent();
            reader.EndSequence();
        }

        public void Encode(Asn1Writer writer)
        {
            writer.BeginSequence();
            writer.WriteInteger(Version);
            Identity.Encode(writer);
            Certificate.WriteTo(writer);
            writer.WriteOctetString(Signature);
            writer.EndSequence();
        }
    }
}

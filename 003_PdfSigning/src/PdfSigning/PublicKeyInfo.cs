/*
 * Holds a subject public key, made of an algorithm identifier and the key bit string, read and
 * written as a SEQUENCE.
 */
using System;

namespace PdfSigning
{
    internal class PublicKeyInfo
    {
        public AlgorithmIdentifier Algorithm = new AlgorithmIdentifier();
        public byte[] PublicKey = SecurityProviderBase.EmptyBytes;

        public void Read(Asn1Reader reader)
        {
            reader.BeginSequence();
            Algorithm.ReadFrom(reader);
            PublicKey = reader.ReadBitString();
            reader.EndSequence();
        }

        public void Write(Asn1Writer writer)
        {
            writer.BeginSequence();
            Algorithm.WriteTo(writer);
            writer.WriteBitString(PublicKey);
            writer.EndSequence();
        }

        public override bool Equals(object obj)
        {
            if (!(obj is PublicKeyInfo))
            {
                return false;
            }
            PublicKeyInfo other = (PublicKeyInfo)obj;
            // Equality compares only the algorithm OID and the key bytes; nothing else in
            // Algorithm is compared. TbsCertificate.MatchesIdentity uses this comparison.
            return other.Algorithm.AlgorithmOid.Equals(Algorithm.AlgorithmOid) && StringUtil.BytesEqual(other.PublicKey, PublicKey);
        }
    }
}

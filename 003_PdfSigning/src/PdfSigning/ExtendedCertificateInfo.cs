/*
 * Reads and writes the signed body of an extended certificate: a version INTEGER, a full signed
 * certificate and an attribute set, in that order. The AttributeSet is built with 49, the SET tag
 * byte, where the attribute certificate infos pass 48.
 */
using System;

namespace PdfSigning
{
    internal class ExtendedCertificateInfo
    {
        public int Version;
        public SignedCertificate Certificate = new SignedCertificate();
        public AttributeSet Attributes = new AttributeSet(49);

        public void Read(Asn1Reader reader)
        {
            reader.BeginSequence();
            Version = reader.DecodeInt32();
            Certificate.Read(reader);
            Attributes.Decode(reader);
            reader.EndSequence();
        }

        public void Write(Asn1Writer writer)
        {
            writer.BeginSequence();
            writer.WriteInteger(Version);
            Certificate.Write(writer);
            Attributes.Encode(writer);
            writer.EndSequence();
        }
    }
}

/*
 * Reads and writes the information block of a version 2 attribute certificate as a DER SEQUENCE.
 * Read and Write share one field order: version, holder, issuer, signature algorithm, serial
 * number, validity, attributes, then an optional issuer unique id and optional extensions. Holder
 * and issuer are parsed and encoded by their own types.
 */
using System;
using System.Collections.Generic;

namespace PdfSigning
{
    internal class AttributeCertificateInfoV2
    {
        /// <summary>
        /// Read always overwrites this default, because here the version INTEGER is read
        /// unconditionally, unlike in the V1 info.
        /// </summary>
        public int Version = 1;
        public CertificateBundle Holder = new CertificateBundle();
        public AttributeCertIssuer Issuer = new AttributeCertIssuer();
        public AlgorithmIdentifier SignatureAlgorithm = new AlgorithmIdentifier();
        public byte[] SerialNumber = SecurityProviderBase.EmptyBytes;
        public DateRange Validity = new DateRange();
        public byte[] IssuerUniqueId;
        public AttributeSet Attributes = new AttributeSet(48);
        public List<Extension2> Extensions;

        public void Read(Asn1Reader reader)
        {
            reader.BeginSequence();
            Version = reader.DecodeInt32();
            Holder.Decode(reader);
            Issuer.Decode(reader);
            SignatureAlgorithm.ReadFrom(reader);
            SerialNumber = reader.ReadContent();
            Validity.Read(reader);
            Attributes.Decode(reader);
            // The optional tail is checked in a fixed order: a BIT STRING (tag 3) is only taken
            // before a SEQUENCE (tag 48) of extensions.
            if (reader.HasMoreChildren() && reader.PeekTagByte() == 3)
            {
                IssuerUniqueId = reader.ReadBitString();
            }
            if (reader.HasMoreChildren() && reader.PeekTagByte() == 48)
            {
                Extensions = new List<Extension2>();
                Extension2.ReadList(reader, Extensions);
            }
            reader.EndSequence();
        }

        public void Write(Asn1Writer writer)
        {
            writer.BeginSequence();
            writer.WriteInteger(Version);
            Holder.Encode(writer);
            Issuer.Encode(writer);
            SignatureAlgorithm.WriteTo(writer);
            writer.WriteIntegerBytes(SerialNumber);
            Validity.Write(writer);
            Attributes.Encode(writer);
            // Optional parts are emitted only when non-null, which keeps Write symmetric with Read
            // for input that lacked them.
            if (IssuerUniqueId != null)
            {
                writer.WriteBitString(IssuerUniqueId);
            }
            if (Extensions != null)
            {
                Extension2.WriteList(Extensions, writer);
            }
            writer.EndSequence();
        }
    }
}

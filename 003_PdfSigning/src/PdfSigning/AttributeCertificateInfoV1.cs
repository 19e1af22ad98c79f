/*
 * Reads and writes the information block of a version 1 attribute certificate as a DER SEQUENCE.
 * The fields come in this order: an optional version, then a subject chosen between a [0]
 * base-certificate identifier and a [1] list of names, then issuer names, signature algorithm,
 * serial number, validity and attributes, and last an optional issuer unique id and extension
 * list. Read fills the public fields in stream order and Write emits them in the same order, so a
 * field added to one method must be added at the same place in the other.
 */
using System;
using System.Collections.Generic;

namespace PdfSigning
{
    internal class AttributeCertificateInfoV1
    {
        public int Version;
        public IssuerSerial BaseCertificateId;
        public byte[] IssuerUniqueId;
        public List<GeneralName> EntityName;
        public List<Extension2> Extensions;
        public List<GeneralName> Issuer = new List<GeneralName>();
        public AlgorithmIdentifier SignatureAlgorithm = new AlgorithmIdentifier();
        public byte[] SerialNumber = SecurityProviderBase.EmptyBytes;
        public DateRange Validity = new DateRange();
        public AttributeSet Attributes = new AttributeSet(48);

        public void Read(Asn1Reader reader)
        {
            reader.BeginSequence();
            // Tag byte 2 is the universal INTEGER tag. When the first child has any other tag, the
            // version is absent and taken as 0.
            int tag = reader.PeekTagByte();
            if (tag == 2)
            {
                Version = reader.DecodeInt32();
            }
            else
            {
                Version = 0;
            }
            tag = reader.PeekTagByte();
            // ExpectTag opens the CHOICE wrapper whatever its tag, so the inner reads start inside
            // it. The EndElement after the if-chain closes the wrapper on both accepted paths.
            reader.ExpectTag(tag);
            // 160 and 161 are the context-specific constructed tags [0] and [1], computed as 128 +
            // 32 + n.
            if (tag == 160)
            {
                BaseCertificateId = new IssuerSerial();
                BaseCertificateId.Read(reader);
            }
            else if (tag == 161)
            {
                EntityName = new List<GeneralName>();
                GeneralName.ReadList(reader, EntityName);
            }
            else
            {
                throw new PdfException(446, "Unsupported subject CHOICE tag " + tag.ToString());
            }
            reader.EndElement();
            GeneralName.ReadList(reader, Issuer);
            SignatureAlgorithm.ReadFrom(reader);
            SerialNumber = reader.ReadContent();
            Validity.Read(reader);
            Attributes.Decode(reader);
            // The remaining children may come in any order. Tag 3 (BIT STRING) is the issuer
            // unique id and 48 (SEQUENCE) is the extension list; any other tag aborts with error
            // 446.
            while (reader.HasMoreChildren())
            {
                tag = reader.PeekTagByte();
                if (tag == 3)
                {
                    IssuerUniqueId = reader.ReadBitString();
                }
                else if (tag == 48)
                {
                    Extensions = new List<Extension2>();
                    Extension2.ReadList(reader, Extensions);
                }
                else
                {
                    throw new PdfException(446, "Unsupported AttributeCertificateInfoV1 tag " + tag.ToString());
                }
            }
            reader.EndSequence();
        }

        public void Write(Asn1Writer writer)
        {
            writer.BeginSequence();
            // The version INTEGER is always written, even when Read found none and set 0.
            writer.WriteInteger(Version);
            // BaseCertificateId wins when both subject forms are set. With neither set the subject
            // cannot be encoded, so error 445 is thrown.
            if (BaseCertificateId != null)
            {
                writer.BeginElement(160);
                BaseCertificateId.Write(writer);
                writer.EndElement();
            }
            else if (EntityName != null)
            {
                writer.BeginElement(161);
                GeneralName.WriteList(EntityName, writer);
                writer.EndElement();
            }
            else
            {
                throw new PdfException(445, "baseCertificateID or subjectName must be specified.");
            }
            GeneralName.WriteList(Issuer, writer);
            SignatureAlgorithm.WriteTo(writer);
            writer.WriteIntegerBytes(SerialNumber);
            Validity.Write(writer);
            Attributes.Encode(writer);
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

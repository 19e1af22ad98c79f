/*
 * Decodes and encodes one signer's SEQUENCE. Its parts are a version, a signer identifier, a
 * digest algorithm, optional signed attributes tagged [0], a signature algorithm, the signature
 * bytes and optional unsigned attributes tagged [1]. The attribute blocks are AttributeSets whose
 * tag is switched from the SET default to 160 or 161, and OID lookups go through them.
 */
using System;

namespace PdfSigning
{
    class SignerInfo
    {
        public int Version;
        public SignerIdentifier Sid = new SignerIdentifier();
        public AlgorithmIdentifier DigestAlgorithm = new AlgorithmIdentifier();
        public AttributeSet SignedAttributes;
        public AlgorithmIdentifier SignatureAlgorithm = new AlgorithmIdentifier();
        public byte[] Signature = SecurityProviderBase.EmptyBytes;
        public AttributeSet UnsignedAttributes;

        /// <summary>
        /// Holds the exact bytes of the signed-attributes element as read. Encode does not use it
        /// and re-encodes from SignedAttributes instead.
        /// </summary>
        public byte[] SignedAttributesRaw = SecurityProviderBase.EmptyBytes;

        public void Decode(Asn1Reader reader)
        {
            reader.BeginSequence();
            Version = reader.DecodeInt32();
            Sid.Decode(reader);
            DigestAlgorithm.ReadFrom(reader);
            int tag = reader.PeekTagByte();
            if (tag == 160) {
                // Capture begins before AttributeSet.Decode consumes the tag, so the saved bytes
                // cover the whole [0] element rather than only its contents.
                reader.BeginRawData();
                SignedAttributes = new AttributeSet(tag);
                SignedAttributes.Decode(reader);
                SignedAttributesRaw = reader.EndRawData();
            }
            SignatureAlgorithm.ReadFrom(reader);
            Signature = reader.ReadContent();
            // Any remaining element other than a 161 block is not decoded here.
            if (reader.HasMoreChildren()) {
                tag = reader.PeekTagByte();
                if (tag == 161) {
                    UnsignedAttributes = new AttributeSet(tag);
                    UnsignedAttributes.Decode(reader);
                }
            }
            reader.EndSequence();
        }

        public void Encode(Asn1Writer writer)
        {
            writer.BeginSequence();
            writer.WriteInteger(Version);
            Sid.Encode(writer);
            DigestAlgorithm.WriteTo(writer);
            if (SignedAttributes != null) {
                // Encode sets the tag on the attribute sets themselves, so a set passed in with
                // the default 49 carries 160 or 161 afterwards.
                SignedAttributes.Tag = 160;
                SignedAttributes.Encode(writer);
            }
            SignatureAlgorithm.WriteTo(writer);
            writer.WriteOctetString(Signature);
            if (UnsignedAttributes != null) {
                UnsignedAttributes.Tag = 161;
                UnsignedAttributes.Encode(writer);
            }
            writer.EndSequence();
        }

        // Finds the signed attribute with the given 'attributeType' OID. Returns null if not found.
        public Attribute GetSignedAttribute(string oid)
        {
            if (SignedAttributes == null) {
                return null;
            }
            return SignedAttributes.FindAttribute(oid);
        }

        // Finds the unsigned attribute with the given 'attributeType' OID. Returns null if not found.
        public Attribute GetUnsignedAttribute(string oid)
        {
            if (UnsignedAttributes == null) {
                return null;
            }
            return UnsignedAttributes.FindAttribute(oid);
        }
    }
}

/*
 * Decodes and encodes a SEQUENCE that starts with five required fields in fixed order: an integer
 * version, an OID, a DigestAlgorithmIdentifier, an INTEGER-tagged byte value and a time string.
 * Optional fields follow, each recognized by its leading tag byte. EncapsulatedContentInfo builds
 * this from a nested OCTET STRING. GeneralName and Extension2 supply the tagged tail members.
 */
using System;
using System.Collections.Generic;

namespace PdfSigning
{
    class EncryptedDataInfo
    {
        /// <summary>
        /// Defaults matter only for a freshly constructed instance that is encoded without being
        /// decoded.
        /// </summary>
        public int Version = 1;
        public string ContentType = "";
        public DigestAlgorithmIdentifier Algorithm = new DigestAlgorithmIdentifier();
        public IntegerOptions Options;
        public byte[] EncryptedKey = SecurityProviderBase.EmptyBytes;
        public string KeyLabel = "";
        public bool Flag;
        public byte[] EncryptedPayload;
        public GeneralName ExtraAttributes;
        public List<Extension2> Recipients;

        public void Decode(Asn1Reader reader)
        {
            reader.BeginSequence();
            Version = reader.DecodeInt32();
            ContentType = reader.ReadOid();
            Algorithm.Decode(reader);
            // Only the value bytes are kept, and Encode writes them back under tag 2, the INTEGER
            // tag byte.
            EncryptedKey = reader.ReadContent();

            KeyLabel = reader.ReadGeneralizedTimeString();

            // The optional members are checked in this order: SEQUENCE (48) options, BOOLEAN (1)
            // flag, INTEGER (2) payload, [0] (160) name, [1] (161) list. A member is matched only
            // if it appears in this order.
            if (reader.HasMoreChildren()) {
                if (reader.PeekTagByte() == 48) {
                    Options = new IntegerOptions();
                    Options.Decode(reader);
                }
                if (reader.HasMoreChildren() && reader.PeekTagByte() == 1) {
                    Flag = reader.ReadBoolean();
                }
                if (reader.HasMoreChildren() && reader.PeekTagByte() == 2) {
                    EncryptedPayload = reader.ReadContent();
                }
                // The [0] element is an explicit wrapper: it is opened, a single GeneralName
                // choice is read inside it, and then it is closed.
                if (reader.HasMoreChildren() && reader.PeekTagByte() == 160) {
                    reader.ExpectTag(160);
                    ExtraAttributes = new GeneralName();
                    ExtraAttributes.ReadChoice(reader);
                    reader.EndElement();
                }
                if (reader.HasMoreChildren() && reader.PeekTagByte() == 161) {
                    Recipients = new List<Extension2>();
                    Extension2.ReadListTagged(reader, 161, Recipients);
                }
            }
            reader.EndSequence();
        }

        public void Encode(Asn1Writer writer)
        {
            writer.BeginSequence();
            writer.WriteInteger(Version);
            writer.WriteOid(ContentType);
            Algorithm.Encode(writer);
            writer.WriteElement(2, EncryptedKey);
            writer.WriteGeneralizedTime(KeyLabel);
            if (Options != null) {
                Options.Encode(writer);
            }
            // Only true is written, so false and an absent flag encode identically and both decode
            // as false.
            if (Flag) {
                writer.WriteBoolean(Flag);
            }
            if (EncryptedPayload != null) {
                writer.WriteElement(2, EncryptedPayload);
            }
            if (ExtraAttributes != null) {
                writer.BeginElement(160);
                ExtraAttributes.WriteChoice(writer);
                writer.EndElement();
            }
            if (Recipients != null) {
                Extension2.WriteListTagged(Recipients, 161, writer);
            }
            writer.EndSequence();
        }
    }
}

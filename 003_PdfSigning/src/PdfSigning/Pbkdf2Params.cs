/*
 * Decodes and encodes a SEQUENCE of a salt, an iteration count, an optional key length and an
 * optional pseudo-random function identifier. The salt may be a plain OCTET STRING (tag 4) or an
 * algorithm identifier SEQUENCE (tag 48); anything else fails with error 446.
 */
using System;

namespace PdfSigning
{
    class Pbkdf2Params
    {
        public byte[] Salt;
        public AlgorithmIdentifier SaltAlgorithm = new AlgorithmIdentifier();
        public int IterationCount;
        /// <summary>
        /// -1 means absent. Encode writes the key length only when it is 0 or more, so a decoded 32
        /// is written back while the default -1 is omitted.
        /// </summary>
        public int KeyLength = -1;
        public AlgorithmIdentifier PrfAlgorithm = new AlgorithmIdentifier();

        public void Decode(Asn1Reader reader)
        {
            reader.BeginSequence();
            int tag = reader.PeekTagByte();
            if (tag == 4) {
                Salt = reader.ReadContent();
            }
            else if (tag == 48) {
                SaltAlgorithm.ReadFrom(reader);
            }
            else {
                throw new PdfException(446, "CAsnPBKDF2Params: parse failed");
            }
            IterationCount = reader.DecodeInt32();
            if (reader.PeekTagByte() == 2) {
                KeyLength = reader.DecodeInt32();
            }
            // An absent PRF is filled with the fixed OID literal and null parameters. Encode omits
            // the PRF when its OID is empty or equals that literal, so the default round-trips as
            // absent.
            if (reader.PeekTagByte() == 48) {
                PrfAlgorithm.ReadFrom(reader);
            }
            else {
                PrfAlgorithm.AlgorithmOid = "1.2.840.113549.2.7";
                PrfAlgorithm.Parameters = null;
            }
            reader.EndSequence();
        }

        public void Encode(Asn1Writer writer)
        {
            writer.BeginSequence();
            // Salt takes precedence over SaltAlgorithm, which is used only when its OID is
            // non-empty.
            if (Salt != null) {
                writer.WriteOctetString(Salt);
            }
            else if (SaltAlgorithm.AlgorithmOid.Length > 0) {
                SaltAlgorithm.WriteTo(writer);
            }
            else {
                throw new PdfException(446, "CAsnPBKDF2Params: build failed");
            }
            writer.WriteInteger(IterationCount);
            if (KeyLength >= 0) {
                writer.WriteInteger(KeyLength);
            }
            if (PrfAlgorithm.AlgorithmOid.Length != 0 &&
                !PrfAlgorithm.AlgorithmOid.Equals("1.2.840.113549.2.7"))
            {
                PrfAlgorithm.WriteTo(writer);
            }
            writer.EndSequence();
        }
    }
}

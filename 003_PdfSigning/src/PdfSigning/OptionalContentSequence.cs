/*
 * Handles a SEQUENCE of a DigestPair, an octet string and an optional trailing integer. Decoding
 * reads the pair and the string, then peeks once at the next byte to see whether an INTEGER
 * follows. Encoding writes the integer only when it is flagged as encoded.
 */
namespace PdfSigning
{
    class OptionalContentSequence : Asn1Element2
    {
        bool _extraChecked;
        internal DigestPair Identifier = new DigestPair();
        internal Asn1OctetString Payload = new Asn1OctetString();
        internal Asn1Integer Extra = new Asn1Integer();
        public OptionalContentSequence()
            : base()
        {
            ExpectedTag = 48;
        }

        public override void Encode(DerStream output)
        {
            DerStream inner = new DerStream();
            Identifier.Encode(inner);
            Payload.Encode(inner);
            if (Extra.GetEncoded())
            {
                Extra.Encode(inner);
            }
            inner.SetExplicitTag(ExpectedTag);
            output.WriteEncoded(inner.FinishEncoding());
        }

        protected internal override int DecodeContent(byte[] data, int offset)
        {
            offset = Identifier.DecodeFrom(data, offset);
            if (!Identifier.IsComplete)
            {
                return offset;
            }
            offset = Payload.DecodeFrom(data, offset);
            if (!Payload.IsComplete)
            {
                return offset;
            }
            if (!_extraChecked)
            {
                // At the end of the data this returns before the end-of-contents check and leaves
                // _extraChecked unset, so presence of the integer is still undecided.
                if (offset >= data.Length)
                {
                    return offset;
                }
                CheckExtra(data, offset);
            }
            if (Extra.GetEncoded())
            {
                offset = Extra.DecodeFrom(data, offset);
            }
            offset = DecodeEndOfContents(data, offset);
            return offset;
        }

        private void CheckExtra(byte[] data, int offset)
        {
            // Tag 2 is INTEGER, and any other byte marks the integer absent.
            // EncryptedContentSequence2, by contrast, only ever sets presence to true in its peek.
            Extra.SetEncoded(ReadByteAt(data, offset) == 2);
            _extraChecked = true;
        }
    }
}

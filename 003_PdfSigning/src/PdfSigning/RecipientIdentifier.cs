/*
 * A SEQUENCE of an EncodedNameWrapper and a RawOctetWrapper. Both keep the bytes they were decoded
 * from, so a decoded identifier is written back from those stored bytes rather than rebuilt.
 */
namespace PdfSigning
{
    class RecipientIdentifier : Asn1Element2
    {
        internal EncodedNameWrapper Key = new EncodedNameWrapper();
        internal RawOctetWrapper Value = new RawOctetWrapper();

        public RecipientIdentifier()
            : base()
        {
            ExpectedTag = 48;
        }

        public override void Encode(DerStream output)
        {
            DerStream inner = new DerStream();
            Key.Encode(inner);
            Value.Encode(inner);
            inner.SetExplicitTag(ExpectedTag);
            output.WriteEncoded(inner.FinishEncoding());
        }

        protected internal override int DecodeContent(byte[] data, int offset)
        {
            // The name must be complete before the number is read, and end-of-contents is checked
            // only after both.
            offset = Key.DecodeFrom(data, offset);
            if (!Key.IsComplete)
            {
                return offset;
            }
            offset = Value.DecodeFrom(data, offset);
            if (!Value.IsComplete)
            {
                return offset;
            }
            offset = DecodeEndOfContents(data, offset);
            return offset;
        }
    }
}

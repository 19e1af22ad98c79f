/*
 * Handles a SEQUENCE of a version integer, a ContentInfoDecoder and an optional trailing sequence.
 * Decoding reads the first two in order, then peeks at the next byte once to decide whether the
 * optional part is present. Encoding writes the optional part only when it is flagged as encoded.
 */
namespace PdfSigning
{
    class EncryptedContentSequence2 : Asn1Element2
    {
        /// <summary>
        /// Set after the peek so that a repeated DecodeContent call does not test the byte again.
        /// </summary>
        bool _optionalChecked;
        internal VersionInteger Header = new VersionInteger();
        internal ContentInfoDecoder Content2 = new ContentInfoDecoder();
        internal OptionalContentSequence Optional = new OptionalContentSequence();
       
        public EncryptedContentSequence2()
            : base()
        {
            ExpectedTag = 48;
        }

        public override void Encode(DerStream output)
        {
            DerStream inner = new DerStream();
            Header.Encode(inner);
            Content2.Encode(inner);
            if (Optional.GetEncoded())
            {
                Optional.Encode(inner);
            }
            inner.SetExplicitTag(ExpectedTag);
            output.WriteEncoded(inner.FinishEncoding());
        }

        protected internal override int DecodeContent(byte[] data, int offset)
        {
            offset = Header.DecodeFrom(data, offset);
            if (!Header.IsComplete)
            {
                return offset;
            }
            offset = Content2.DecodeFrom(data, offset);
            if (!Content2.IsComplete)
            {
                return offset;
            }
            if (!_optionalChecked)
            {
                // With no bytes left, the optional part is marked absent, but _optionalChecked is
                // not set.
                if (offset >= data.Length)
                {
                    Optional.SetEncoded(false);
                }
                else
                {
                    CheckOptional(data, offset);
                }
            }
            if (Optional.GetEncoded())
            {
                offset = Optional.DecodeFrom(data, offset);
            }
            offset = DecodeEndOfContents(data, offset);
            return offset;
        }

        private void CheckOptional(byte[] data, int offset)
        {
            // Only a SEQUENCE tag (48) marks the optional part present. Any other byte leaves its
            // flag as it was, while the check itself is still recorded.
            if (ReadByteAt(data, offset) == 48)
            {
                Optional.SetEncoded(true);
            }
            _optionalChecked = true;
        }
    }
}

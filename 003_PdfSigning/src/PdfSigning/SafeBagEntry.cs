/*
 * Decodes and encodes one bag: a SEQUENCE of a content-type OID, a [0]-tagged body and an optional
 * SET of attributes. The OID picks the body type: a shrouded key bag becomes ShroudedKeyBagType, a
 * certificate bag becomes CertBagSequence, and a key bag becomes KeyBagType. Any other OID throws
 * error 224. After the body, a one-byte peek decides whether attributes follow.
 */
namespace PdfSigning
{
    class SafeBagEntry : Asn1Element2
    {
        /// <summary>
        /// Records that the attribute peek has run, so a repeated DecodeContent call reuses the
        /// earlier decision.
        /// </summary>
        bool _attributesChecked;
        internal ObjectIdentifierNode ContentTypeId = new ObjectIdentifierNode();
        internal ExplicitTagWrapper Contents = new ExplicitTagWrapper(160);
        internal AttributeSet2 Attributes = new AttributeSet2();

        public SafeBagEntry()
            : base()
        {
            ExpectedTag = 48;
        }

        public override void Encode(DerStream output)
        {
            DerStream inner = new DerStream();
            ContentTypeId.Encode(inner);
            Contents.Encode(inner);
            if (Attributes.GetEncoded())
            {
                // Forces tag 49 before writing, whatever tag the set currently holds.
                Attributes.SetTag(49);
                Attributes.Encode(inner);
            }
            inner.SetExplicitTag(ExpectedTag);
            output.WriteEncoded(inner.FinishEncoding());
        }

        protected internal override int DecodeContent(byte[] data, int offset)
        {
            offset = ContentTypeId.DecodeFrom(data, offset);
            if (!ContentTypeId.IsComplete)
            {
                return offset;
            }
            // These literals equal ShroudedKeyBagOid, CertBagOid and KeyBagOid in
            // AlgorithmNameNormalizer.
            if (ContentTypeId.ObjectId.Equals("1.2.840.113549.1.12.10.1.2"))
            {
                offset = Contents.DecodeWith(data, offset, new ShroudedKeyBagType());
                if (!Contents.IsComplete)
                {
                    return offset;
                }
            }
            else if (ContentTypeId.ObjectId.Equals("1.2.840.113549.1.12.10.1.3"))
            {
                offset = Contents.DecodeWith(data, offset, new CertBagSequence());
                if (!Contents.IsComplete)
                {
                    return offset;
                }
            }
            else if (ContentTypeId.ObjectId.Equals("1.2.840.113549.1.12.10.1.1"))
            {
                offset = Contents.DecodeWith(data, offset, new KeyBagType());
                if (!Contents.IsComplete)
                {
                    return offset;
                }
            }
            else
            {
                throw new PdfException(224, "Unrecognized Content-Type object identifier " + ContentTypeId.ObjectId);
            }
            // With no bytes left after the body, the attribute peek is skipped and the SET is not
            // decoded.
            if (offset < data.Length)
            {
                if (!_attributesChecked)
                {
                    CheckAttributes(data, offset);
                }
                if (Attributes.GetEncoded())
                {
                    offset = Attributes.DecodeFrom(data, offset);
                }
            }
            offset = DecodeEndOfContents(data, offset);
            return offset;
        }

        private void CheckAttributes(byte[] data, int offset)
        {
            // Only a SET tag (49) marks attributes present; any other byte marks them absent.
            if (ReadByteAt(data, offset) == 49)
            {
                Attributes.SetEncoded(true);
            }
            else
            {
                Attributes.SetEncoded(false);
            }
            _attributesChecked = true;
        }
    }
}

/*
 * A SET (tag 49) of PrivateKeyAttribute elements that also keeps the raw bytes it was read from.
 * DecodeContent copies the content span into Content before the base class parses the children.
 * DecodeFrom records the tag-and-length header once a length is known.
 */
namespace PdfSigning
{
    class RawAttributeSet : Asn1Constructed
    {
        internal byte[] RawHeader;
        public RawAttributeSet()
            : base()
        {
            ExpectedTag = 49;
        }

        public override int DecodeFrom(byte[] data, int offset)
        {
            int next = base.DecodeFrom(data, offset);
            // RawHeader is filled only once, on the first call after the length has been read.
            if (HasLength && RawHeader == null)
            {
                // Reads the length byte that follows a one-byte tag. In the short form (below 128)
                // the header is two bytes. In the long form the low 7 bits count the extra length
                // bytes; for example, 0x82 gives 2, so a 4-byte header is copied from offset.
                int length = data[offset + 1] & 255;
                if ((length & 128) > 0)
                {
                    length &= 127;
                    RawHeader = new byte[2 + length];
                    for (int i = 0; i < RawHeader.Length; i++)
                    {
                        RawHeader[i] = data[offset + i];
                    }
                }
                else
                {
                    RawHeader = new byte[]
					{
						data[offset],
						data[offset + 1]
					};
                }
            }
            return next;
        }

        public override void Encode(DerStream output)
        {
            DerStream inner = new DerStream();
            for (int i = 0; i < Children.Count; i++)
            {
                if (!(Children[i] is PrivateKeyAttribute))
                {
                    throw new PdfException(222, "Type validation error in SetOfAttributeValues.");
                }
                (((PrivateKeyAttribute)(Children[i])).Encode(inner));
            }
            inner.SetExplicitTag(ExpectedTag);
            output.WriteEncoded(inner.FinishEncoding());
        }

        protected internal override int DecodeContent(byte[] data, int offset)
        {
            // Copies ContentLength bytes from the content start before the base class parses the
            // children.
            Content = StringUtil.CopyRange(data, offset, ContentLength);
            return base.DecodeContent(data, offset);
        }

        protected internal override Asn1Element2 CreateChild()
        {
            return new PrivateKeyAttribute();
        }
    }
}

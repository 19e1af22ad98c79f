/*
 * An integer that keeps its decoded content bytes verbatim and writes them back under its own tag.
 * It falls back to the base integer encoding only when nothing was captured.
 */
namespace PdfSigning
{
    class RawOctetWrapper : Asn1RawInteger
    {
        internal byte[] RawBytes;

        public override void Encode(DerStream output)
        {
            if (RawBytes != null)
            {
                output.WriteBytesCore(RawBytes, ExpectedTag);
            }
            else
            {
                base.Encode(output);
            }
        }

        protected internal override int DecodeContent(byte[] data, int offset)
        {
            // Zero-length content leaves RawBytes null, so such a value re-encodes through the
            // base class.
            if (ContentLength > 0)
            {
                RawBytes = StringUtil.CopyRange(data, offset, ContentLength);
            }
            return base.DecodeContent(data, offset);
        }
    }
}

/*
 * Abstract contract for writing a long into a given byte range of a buffer, and for reading one
 * back from it.
 */
namespace PdfSigning2
{
    internal abstract class NumberCodec
    {
        public abstract void Encode(long value, byte[] buffer, int offset, int length);
        public abstract long Decode(byte[] buffer, int offset, int length);
        protected NumberCodec() {
        }
    }
}

/*
 * Implements NumberCodec like ManagedNumberCodec, but routes encode and decode to
 * StringHelper.PutNumberUnsafe and GetNumberUnsafe with the same buffer, offset and length.
 */
namespace PdfSigning2
{
    internal class UnsafeNumberCodec : NumberCodec
    {
        public override void Encode(long value, byte[] buffer, int offset, int length) {
            StringHelper.PutNumberUnsafe(value, buffer, offset, length);
        }
        public override long Decode(byte[] buffer, int offset, int length) {
            return StringHelper.GetNumberUnsafe(buffer, offset, length);
        }
        public UnsafeNumberCodec() {
        }
    }
}

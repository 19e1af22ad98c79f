/*
 * Implements NumberCodec by passing each encode and decode straight to StringHelper.PutNumber and
 * GetNumber, with the caller's buffer, offset and byte length.
 */
namespace PdfSigning2
{
    internal class ManagedNumberCodec : NumberCodec
    {
        public override void Encode(long value, byte[] buffer, int offset, int length) {
            StringHelper.PutNumber(value, buffer, offset, length);
        }
        public override long Decode(byte[] buffer, int offset, int length) {
            return StringHelper.GetNumber(buffer, offset, length);
        }
        public ManagedNumberCodec() {
        }
    }
}

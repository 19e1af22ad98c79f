/*
 * A packet buffer that overrides CreateCodec to return an UnsafeNumberCodec; because the base
 * constructor calls it, numbers read or written here use that codec.
 */
namespace PdfSigning2
{
    internal class UnsafePacketBuffer : PacketBuffer
    {
        internal UnsafePacketBuffer() {
        }
        internal UnsafePacketBuffer(byte[] data, int offset, int length) : this() {
            this.SetDataRange(data, offset, length);
        }
        internal UnsafePacketBuffer(byte[] data) : this(data, 0, data.Length) {
        }
        /// <summary>
        /// Unlike PacketBuffer(int), this leaves DataLength equal to capacity, since it only chains
        /// through SetData on the new zero-filled array.
        /// </summary>
        internal UnsafePacketBuffer(int capacity) : this(new byte[capacity]) {
        }
        protected internal override NumberCodec CreateCodec() {
            return new UnsafeNumberCodec();
        }
    }
}

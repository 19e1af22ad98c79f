/*
 * Holds a HANDSHAKE_DONE frame (type 30), which has no fields: Write emits only the type byte and
 * the base Read consumes nothing.
 */
namespace PdfSigning
{
    internal class HandshakeDoneFrame : Frame
    {
        public HandshakeDoneFrame()
        {
            FrameType = 30;
        }

        public override void Write(PacketBuffer buffer)
        {
            buffer.WriteByte(30);
        }

        public override string ToString()
        {
            return "HANDSHAKE_DONE: ";
        }
    }
}

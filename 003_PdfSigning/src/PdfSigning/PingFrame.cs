/*
 * Holds a PING frame (type 1): just the type byte. It stays ack-eliciting through the base class,
 * so the peer must acknowledge it.
 */
namespace PdfSigning
{
    internal class PingFrame : Frame
    {
        public PingFrame()
        {
            FrameType = 1;
        }

        public override void Write(PacketBuffer buffer)
        {
            buffer.WriteByte(1);
        }

        public override string ToString()
        {
            return "PING:";
        }
    }
}

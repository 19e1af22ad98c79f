/*
 * Represents a run of PADDING bytes, which are all zero, as one frame with a length rather than
 * one frame per byte.
 */
namespace PdfSigning
{
    internal class PaddingFrame : Frame
    {
        public int PaddingLength;

        public PaddingFrame()
        {
            PaddingLength = 1;
            FrameType = 0;
        }

        public PaddingFrame(int length)
        {
            PaddingLength = length;
            FrameType = 0;
        }

        public override bool IsAckEliciting()
        {
            return false;
        }

        public override void Read(PacketBuffer buffer)
        {
            int start = buffer.GetPosition();
            int position = start;
            // Consumes every following zero byte. The zero type byte already read by ParseFrames
            // is not counted in PaddingLength.
            while (position < buffer.GetDataLength() && buffer.GetByte(position) == 0)
            {
                position++;
            }
            buffer.SetPosition(position);
            PaddingLength = position - start;
        }

        public override void Write(PacketBuffer buffer)
        {
            // No separate type byte is written; each zero byte is itself a PADDING type byte.
            byte[] padding = new byte[PaddingLength];
            for (int i = 0; i < padding.Length; i++)
            {
                padding[i] = 0;
            }
            buffer.WriteBytes(padding);
        }

        public override string ToString()
        {
            return "PADDING: (" + PaddingLength.ToString() + ")";
        }
    }
}

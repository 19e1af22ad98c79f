/*
 * Holds a DATA_BLOCKED frame (type 20). Its only field is the connection-level data limit at which
 * the sender was blocked, read and written as one varint after the type byte.
 */
namespace PdfSigning
{
    internal class DataBlockedFrame : Frame
    {
        public DataBlockedFrame()
        {
            FrameType = 20;
        }

        public DataBlockedFrame(long maximumData)
        {
            FrameType = 20;
            MaximumData = maximumData;
        }

        public override void Read(PacketBuffer buffer)
        {
            MaximumData = buffer.ReadVarInt();
        }

        public override void Write(PacketBuffer buffer)
        {
            buffer.WriteByte(20);
            buffer.WriteVarInt(MaximumData);
        }

        public override string ToString()
        {
            return string.Concat("DATA_BLOCKED: (Maximum Data: ", MaximumData.ToString(), ")");
        }

        public long MaximumData;
    }
}

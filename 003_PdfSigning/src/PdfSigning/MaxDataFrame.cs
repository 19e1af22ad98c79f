/*
 * Holds a MAX_DATA frame (type 16). It carries the connection-wide limit on data the peer may
 * send, as a single varint after the type byte, and Read and Write mirror each other.
 */
namespace PdfSigning
{
    internal class MaxDataFrame : Frame
    {
        public MaxDataFrame()
        {
            FrameType = 16;
        }

        public MaxDataFrame(long maximumData)
        {
            FrameType = 16;
            MaximumData = maximumData;
        }

        public override void Read(PacketBuffer buffer)
        {
            MaximumData = buffer.ReadVarInt();
        }

        public override void Write(PacketBuffer buffer)
        {
            buffer.WriteByte(16);
            buffer.WriteVarInt(MaximumData);
        }

        public override string ToString()
        {
            return string.Concat("MAX_DATA: (MaxData: ", MaximumData.ToString(), ")");
        }

        public long MaximumData;
    }
}

/*
 * Holds a MAX_STREAM_DATA frame (type 17), which raises the data limit for one stream. The wire
 * form is the type byte, then the stream ID varint, then the new limit varint. Read expects the
 * same order after Frame.ParseFrames has consumed the type byte.
 */
namespace PdfSigning
{
    internal class MaxStreamDataFrame : Frame
    {
        public MaxStreamDataFrame()
        {
            FrameType = 17;
        }

        public MaxStreamDataFrame(long streamId, long maximumStreamData)
        {
            FrameType = 17;
            StreamId = streamId;
            MaximumStreamData = maximumStreamData;
        }

        public override void Read(PacketBuffer buffer)
        {
            StreamId = buffer.ReadVarInt();
            MaximumStreamData = buffer.ReadVarInt();
        }

        public override void Write(PacketBuffer buffer)
        {
            buffer.WriteByte(17);
            buffer.WriteVarInt(StreamId);
            buffer.WriteVarInt(MaximumStreamData);
        }

        public override string ToString()
        {
            return string.Concat(new string[]
            {
                "MAX_STREAM_DATA: (StreamID: ",
                StreamId.ToString(),
                ", MaxStreamData: ",
                MaximumStreamData.ToString(),
                ")"
            });
        }

        public long StreamId;

        public long MaximumStreamData;
    }
}

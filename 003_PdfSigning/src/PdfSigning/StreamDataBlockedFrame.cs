/*
 * Holds a STREAM_DATA_BLOCKED frame (type 21), sent when one stream is blocked by its data limit.
 * It carries the stream ID and that limit as two varints, in the same order and form as
 * MaxStreamDataFrame but with a different type byte.
 */
namespace PdfSigning
{
    internal class StreamDataBlockedFrame : Frame
    {
        public StreamDataBlockedFrame()
        {
            FrameType = 21;
        }

        public StreamDataBlockedFrame(long streamId, long maximumStreamData)
        {
            FrameType = 21;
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
            buffer.WriteByte(21);
            buffer.WriteVarInt(StreamId);
            buffer.WriteVarInt(MaximumStreamData);
        }

        public override string ToString()
        {
            return string.Concat(new string[]
            {
                "STREAM_DATA_BLOCKED: (StreamID: ",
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

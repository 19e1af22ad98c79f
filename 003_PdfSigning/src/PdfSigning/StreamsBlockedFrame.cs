/*
 * Holds a STREAMS_BLOCKED frame with the limit as one varint: type 22 reports the bidirectional
 * stream limit that blocked the sender, type 23 the unidirectional one.
 */
namespace PdfSigning
{
    internal class StreamsBlockedFrame : Frame
    {
        public StreamsBlockedFrame()
        {
            FrameType = 22;
        }

        public StreamsBlockedFrame(int maximumStreams, bool bidirectional)
        {
            FrameType = (bidirectional ? 22 : 23);
            MaximumStreams = (long)maximumStreams;
        }

        public override void Read(PacketBuffer buffer)
        {
            MaximumStreams = buffer.ReadVarInt();
        }

        public override void Write(PacketBuffer buffer)
        {
            // Writes FrameType, so the direction from the constructor or from Frame.Create is
            // kept.
            buffer.WriteByte(FrameType);
            buffer.WriteVarInt(MaximumStreams);
        }

        public string ToString4()
        {
            return string.Concat(new string[]
            {
                "STREAMS_BLOCKED: (MaxStreams: ",
                MaximumStreams.ToString(),
                ", Bidirectional: ",
                (FrameType == 22).ToString(),
                ")"
            });
        }

        public long MaximumStreams;
    }
}

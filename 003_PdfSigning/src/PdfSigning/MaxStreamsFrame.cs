/*
 * Holds a MAX_STREAMS frame with the stream limit as one varint: type 18 limits bidirectional
 * streams and type 19 unidirectional ones.
 */
namespace PdfSigning
{
    internal class MaxStreamsFrame : Frame
    {
        public MaxStreamsFrame()
        {
            FrameType = 18;
        }

        public MaxStreamsFrame(int maximumStreams, bool bidirectional)
        {
            FrameType = (bidirectional ? 18 : 19);
            MaximumStreams = (long)maximumStreams;
        }

        public override void Read(PacketBuffer buffer)
        {
            MaximumStreams = buffer.ReadVarInt();
        }

        public override void Write(PacketBuffer buffer)
        {
            // Writes FrameType rather than a fixed byte, so the direction set by the constructor
            // or by Frame.Create survives re-encoding.
            buffer.WriteByte(FrameType);
            buffer.WriteVarInt(MaximumStreams);
        }

        public override string ToString()
        {
            return string.Concat("MAX_STREAMS: (MaxStreams: ", MaximumStreams.ToString(), ")");
        }

        public long MaximumStreams;
    }
}

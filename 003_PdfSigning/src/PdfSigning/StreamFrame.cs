/*
 * Holds a STREAM frame, whose type byte is 8 plus three flags: 4 when an offset is present, 2 when
 * a length is present, and 1 on the stream's final frame. The constructors set the flags from
 * their arguments, and HasOffset, HasLength and IsFinal read them back. Read uses the flags to
 * decide which fields are present.
 */
namespace PdfSigning
{
    internal class StreamFrame : Frame
    {
        public StreamFrame()
        {
            FrameType = 8;
        }

        public StreamFrame(long streamId, byte[] data)
        {
            StreamId = streamId;
            FrameType = 8;
            // Setting offset and length to -1 leaves both out of Write and lets the data run to
            // the end of the packet.
            Offset = -1L;
            Length = -1;
            Data = data;
        }

        public StreamFrame(long streamId, long offset, int length, byte[] data, bool isFinal)
        {
            StreamId = streamId;
            FrameType = 8;
            // Example: offset 0, length 10 and isFinal give 8|4|2|1 = 15.
            if (offset >= 0L)
            {
                FrameType |= 4;
            }
            if (length >= 0)
            {
                FrameType |= 2;
            }
            if (isFinal)
            {
                FrameType |= 1;
            }
            Offset = offset;
            Length = length;
            Data = data;
        }

        public bool HasOffset()
        {
            return (FrameType & 4) > 0;
        }

        public bool HasLength()
        {
            return (FrameType & 2) > 0;
        }

        public bool IsFinal()
        {
            return (FrameType & 1) > 0;
        }

        public void SetFinal(bool isFinal)
        {
            if (isFinal)
            {
                FrameType |= 1;
                return;
            }
            // -2 has every bit set except the lowest, so only the final flag is cleared.
            FrameType &= -2;
        }

        public override void Read(PacketBuffer buffer)
        {
            StreamId = buffer.ReadVarInt();
            // A missing offset means the data starts at 0.
            Offset = (HasOffset() ? buffer.ReadVarInt() : 0L);
            Length = (HasLength() ? ((int)buffer.ReadVarInt()) : -1);
            if (Length >= 0)
            {
                Data = buffer.ReadBytes(Length);
                return;
            }
            // Without a length the frame takes the rest of the buffer, so it must be the last
            // frame in the payload.
            Data = buffer.ReadRemaining();
        }

        public override void Write(PacketBuffer buffer)
        {
            buffer.WriteByte(FrameType);
            buffer.WriteVarInt(StreamId);
            // Offset and length are written according to their values, not the flag bits.
            if (Offset >= 0L)
            {
                buffer.WriteVarInt(Offset);
            }
            if (Length >= 0)
            {
                buffer.WriteVarInt((long)Length);
            }
            buffer.WriteBytes(Data);
        }

        public override string ToString()
        {
            return string.Concat(new string[]
            {
                "STREAM: (StreamID: ",
                StreamId.ToString(),
                (Offset >= 0L) ? (", Offset: " + Offset) : "",
                ", Length: ",
                Data.Length.ToString(),
                IsFinal() ? ", Finished" : "",
                ")"
            });
        }

        public long StreamId;

        public long Offset;

        public int Length;

        public byte[] Data;
    }
}

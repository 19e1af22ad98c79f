/*
 * Holds a RETIRE_CONNECTION_ID frame (type 25). Its single varint is the sequence number of the
 * connection ID being retired, matching NewConnectionIdFrame.SequenceNumber.
 */
namespace PdfSigning
{
    internal class RetireConnectionIdFrame : Frame
    {
        public RetireConnectionIdFrame()
        {
            FrameType = 25;
        }

        public RetireConnectionIdFrame(long sequenceNumber)
        {
            FrameType = 25;
            SequenceNumber = sequenceNumber;
        }

        public override void Read(PacketBuffer buffer)
        {
            SequenceNumber = buffer.ReadVarInt();
        }

        public override void Write(PacketBuffer buffer)
        {
            buffer.WriteByte(25);
            buffer.WriteVarInt(SequenceNumber);
        }

        public override string ToString()
        {
            return string.Concat("RETIRE_CONN_ID: (PkNum: ", SequenceNumber.ToString(), ")");
        }

        public long SequenceNumber;
    }
}

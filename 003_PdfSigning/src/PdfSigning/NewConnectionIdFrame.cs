/*
 * Holds a NEW_CONNECTION_ID frame (type 24). It carries a sequence number, a retire-prior-to
 * value, a connection ID with a one-byte length prefix, and a 16-byte stateless reset token, all
 * in that order.
 */
namespace PdfSigning
{
    internal class NewConnectionIdFrame : Frame
    {
        public NewConnectionIdFrame()
        {
            FrameType = 24;
        }

        public override void Read(PacketBuffer buffer)
        {
            SequenceNumber = buffer.ReadVarInt();
            RetirePriorTo = buffer.ReadVarInt();
            // Masking with 255 keeps the length between 0 and 255.
            int length = buffer.ReadByte() & 255;
            ConnectionId = buffer.ReadBytes(length);
            // The token has no length prefix and is always read as 16 bytes, so Write must be
            // given 16 bytes for the frame to parse back.
            StatelessResetToken = buffer.ReadBytes(16);
        }

        public override void Write(PacketBuffer buffer)
        {
            buffer.WriteByte(24);
            buffer.WriteVarInt(SequenceNumber);
            buffer.WriteVarInt(RetirePriorTo);
            buffer.WriteByte(ConnectionId.Length);
            buffer.WriteBytes(ConnectionId);
            buffer.WriteBytes(StatelessResetToken);
        }

        public override string ToString()
        {
            return string.Concat(new string[]
            {
                "NEW_CONN_ID: (SeqNum: ",
                SequenceNumber.ToString(),
                ", RetirePriorTo: ",
                RetirePriorTo.ToString(),
                ", ConnId: ",
                ProtocolUtil.ToHex(ConnectionId),
                ")"
            });
        }

        public long SequenceNumber;

        public long RetirePriorTo;

        public byte[] ConnectionId;

        public byte[] StatelessResetToken;
    }
}

/*
 * Holds a STOP_SENDING frame (type 5), which asks the peer to stop sending on a stream. The fields
 * are the stream ID and an application error code, both varints, read and written in that order
 * after the type byte.
 */
namespace PdfSigning
{
    internal class StopSendingFrame : Frame
    {
        public StopSendingFrame()
        {
            FrameType = 5;
        }

        public StopSendingFrame(long streamId, long appErrorCode)
        {
            FrameType = 5;
            StreamId = streamId;
            AppErrorCode = appErrorCode;
        }

        public override void Read(PacketBuffer buffer)
        {
            StreamId = buffer.ReadVarInt();
            AppErrorCode = buffer.ReadVarInt();
        }

        public override void Write(PacketBuffer buffer)
        {
            buffer.WriteByte(5);
            buffer.WriteVarInt(StreamId);
            buffer.WriteVarInt(AppErrorCode);
        }

        public override string ToString()
        {
            return string.Concat(new string[]
            {
                "STOP_SENDING: (StreamId: ",
                StreamId.ToString(),
                ", AppErrorCode: ",
                AppErrorCode.ToString(),
                ")"
            });
        }

        public long StreamId;

        public long AppErrorCode;
    }
}

/*
 * Holds a RESET_STREAM frame (type 4), which abruptly ends the sending side of a stream. It
 * carries the stream ID, an application error code and the stream's final size, each as a varint
 * in that order. Read and Write keep the same order.
 */
namespace PdfSigning
{
    internal class ResetStreamFrame : Frame
    {
        public ResetStreamFrame()
        {
            FrameType = 4;
        }

        public ResetStreamFrame(long streamId, long appErrorCode, long finalSize)
        {
            FrameType = 4;
            StreamId = streamId;
            AppErrorCode = appErrorCode;
            FinalSize = finalSize;
        }

        public override void Read(PacketBuffer buffer)
        {
            StreamId = buffer.ReadVarInt();
            AppErrorCode = buffer.ReadVarInt();
            FinalSize = buffer.ReadVarInt();
        }

        public override void Write(PacketBuffer buffer)
        {
            buffer.WriteByte(4);
            buffer.WriteVarInt(StreamId);
            buffer.WriteVarInt(AppErrorCode);
            buffer.WriteVarInt(FinalSize);
        }

        public override string ToString()
        {
            return string.Concat(new string[]
            {
                "RESET_STREAM: (StreamId: ",
                StreamId.ToString(),
                ", AppErrorCode: ",
                AppErrorCode.ToString(),
                ", FinalSize: ",
                FinalSize.ToString(),
                ")"
            });
        }

        public long StreamId;

        public long AppErrorCode;

        public long FinalSize;
    }
}

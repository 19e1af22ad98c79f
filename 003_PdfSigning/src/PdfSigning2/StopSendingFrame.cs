using App.CertificateStorage;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace PdfSigning2
{
	internal class StopSendingFrame : Frame
	{
		public long StreamId;

		public long ErrorCode;

		public StopSendingFrame()
		{
			FrameType = 5;
		}

		public StopSendingFrame(long streamId, long errorCode)
		{
			FrameType = 5;
			StreamId = streamId;
			ErrorCode = errorCode;
		}

		public override void Read(VarIntBuffer buffer)
		{
			StreamId = buffer.ReadVarInt();
			ErrorCode = buffer.ReadVarInt();
		}

		public override void Write(VarIntBuffer buffer)
		{
			buffer.WriteByte(5);
			buffer.WriteVarInt(StreamId);
			buffer.WriteVarInt(ErrorCode);
		}

		public override string ToString()
		{
			return "STOP_SENDING: (StreamId: " + StreamId.ToString() + ", AppErrorCode: " + ErrorCode.ToString() + ")";
		}
	}
}

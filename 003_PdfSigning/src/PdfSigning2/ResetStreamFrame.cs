using App.CertificateStorage;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace PdfSigning2
{
	internal class ResetStreamFrame : Frame
	{
		public long StreamId;

		public long ErrorCode;

		public long FinalSize;

		public ResetStreamFrame()
		{
			FrameType = 4;
		}

		public ResetStreamFrame(long streamId, long errorCode, long finalSize)
		{
			FrameType = 4;
			StreamId = streamId;
			ErrorCode = errorCode;
			FinalSize = finalSize;
		}

		public override void Read(VarIntBuffer buffer)
		{
			StreamId = buffer.ReadVarInt();
			ErrorCode = buffer.ReadVarInt();
			FinalSize = buffer.ReadVarInt();
		}

		public override void Write(VarIntBuffer buffer)
		{
			buffer.WriteByte(4);
			buffer.WriteVarInt(StreamId);
			buffer.WriteVarInt(ErrorCode);
			buffer.WriteVarInt(FinalSize);
		}

		public override string ToString()
		{
			return "RESET_STREAM: (StreamId: " + StreamId.ToString() + ", AppErrorCode: " + ErrorCode.ToString() + ", FinalSize: " + FinalSize.ToString() + ")";
		}
	}
}

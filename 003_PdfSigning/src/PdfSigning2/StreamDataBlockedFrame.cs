using App.CertificateStorage;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace PdfSigning2
{
	internal class StreamDataBlockedFrame : Frame
	{
		public long StreamId;

		public long Limit;

		public StreamDataBlockedFrame()
		{
			FrameType = 21;
		}

		public StreamDataBlockedFrame(long streamId, long limit)
		{
			FrameType = 21;
			StreamId = streamId;
			Limit = limit;
		}

		public override void Read(VarIntBuffer buffer)
		{
			StreamId = buffer.ReadVarInt();
			Limit = buffer.ReadVarInt();
		}

		public override void Write(VarIntBuffer buffer)
		{
			buffer.WriteByte(21);
			buffer.WriteVarInt(StreamId);
			buffer.WriteVarInt(Limit);
		}

		public override string ToString()
		{
			return "STREAM_DATA_BLOCKED: (StreamID: " + StreamId.ToString() + ", MaxStreamData: " + Limit.ToString() + ")";
		}
	}
}

using App.CertificateStorage;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace PdfSigning2
{
	internal class MaxStreamDataFrame : Frame
	{
		public long StreamId;

		public long MaxStreamData;

		public MaxStreamDataFrame()
		{
			FrameType = 17;
		}

		public MaxStreamDataFrame(long streamId, long maxStreamData)
		{
			FrameType = 17;
			StreamId = streamId;
			MaxStreamData = maxStreamData;
		}

		public override void Read(VarIntBuffer buffer)
		{
			StreamId = buffer.ReadVarInt();
			MaxStreamData = buffer.ReadVarInt();
		}

		public override void Write(VarIntBuffer buffer)
		{
			buffer.WriteByte(17);
			buffer.WriteVarInt(StreamId);
			buffer.WriteVarInt(MaxStreamData);
		}

		public override string ToString()
		{
			return "MAX_STREAM_DATA: (StreamID: " + StreamId.ToString() + ", MaxStreamData: " + MaxStreamData.ToString() + ")";
		}
	}
}

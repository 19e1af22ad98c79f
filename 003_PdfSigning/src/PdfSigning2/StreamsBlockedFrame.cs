using App.CertificateStorage;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace PdfSigning2
{
	internal class StreamsBlockedFrame : Frame
	{
		public long MaxStreams;

		public StreamsBlockedFrame()
		{
			FrameType = 22;
		}

		public StreamsBlockedFrame(int maxStreams, bool bidirectional)
		{
			FrameType = (bidirectional ? 22 : 23);
			MaxStreams = maxStreams;
		}

		public override void Read(VarIntBuffer buffer)
		{
			MaxStreams = buffer.ReadVarInt();
		}

		public override void Write(VarIntBuffer buffer)
		{
			buffer.WriteByte(FrameType);
			buffer.WriteVarInt(MaxStreams);
		}

		public string ToString35()
		{
			return "STREAMS_BLOCKED: (MaxStreams: " + MaxStreams.ToString() + ", Bidirectional: " + (FrameType == 22).ToString() + ")";
		}
	}
}

using App.CertificateStorage;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace PdfSigning2
{
	internal class MaxStreamsFrame : Frame
	{
		public long MaxStreams;

		public MaxStreamsFrame()
		{
			FrameType = 18;
		}

		public MaxStreamsFrame(int maxStreams, bool bidirectional)
		{
			FrameType = (bidirectional ? 18 : 19);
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

		public override string ToString()
		{
			return "MAX_STREAMS: (MaxStreams: " + MaxStreams.ToString() + ")";
		}
	}
}

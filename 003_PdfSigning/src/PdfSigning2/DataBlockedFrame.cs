using App.CertificateStorage;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace PdfSigning2
{
	internal class DataBlockedFrame : Frame
	{
		public long Limit;

		public DataBlockedFrame()
		{
			FrameType = 20;
		}

		public DataBlockedFrame(long limit)
		{
			FrameType = 20;
			Limit = limit;
		}

		public override void Read(VarIntBuffer buffer)
		{
			Limit = buffer.ReadVarInt();
		}

		public override void Write(VarIntBuffer buffer)
		{
			buffer.WriteByte(20);
			buffer.WriteVarInt(Limit);
		}

		public override string ToString()
		{
			return "DATA_BLOCKED: (Maximum Data: " + Limit.ToString() + ")";
		}
	}
}

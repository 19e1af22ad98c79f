using App.CertificateStorage;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace PdfSigning2
{
	internal class MaxDataFrame : Frame
	{
		public long MaxData;

		public MaxDataFrame()
		{
			FrameType = 16;
		}

		public MaxDataFrame(long maxData)
		{
			FrameType = 16;
			MaxData = maxData;
		}

		public override void Read(VarIntBuffer buffer)
		{
			MaxData = buffer.ReadVarInt();
		}

		public override void Write(VarIntBuffer buffer)
		{
			buffer.WriteByte(16);
			buffer.WriteVarInt(MaxData);
		}

		public override string ToString()
		{
			return "MAX_DATA: (MaxData: " + MaxData.ToString() + ")";
		}
	}
}

using App.CertificateStorage;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace PdfSigning2
{
	internal class PingFrame : Frame
	{
		public PingFrame()
		{
			FrameType = 1;
		}

		public override void Write(VarIntBuffer buffer)
		{
			buffer.WriteByte(1);
		}

		public override string ToString()
		{
			return "PING:";
		}
	}
}

using App.CertificateStorage;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace PdfSigning2
{
	internal class HandshakeDoneFrame : Frame
	{
		public HandshakeDoneFrame()
		{
			FrameType = 30;
		}

		public override void Write(VarIntBuffer buffer)
		{
			buffer.WriteByte(30);
		}

		public override string ToString()
		{
			return "HANDSHAKE_DONE: ";
		}
	}
}

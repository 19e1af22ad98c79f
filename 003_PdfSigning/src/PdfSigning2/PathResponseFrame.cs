using App.CertificateStorage;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace PdfSigning2
{
	internal class PathResponseFrame : Frame
	{
		public byte[] Data;

		public PathResponseFrame()
		{
			FrameType = 27;
		}

		public PathResponseFrame(byte[] data)
		{
			FrameType = 27;
			Data = data;
		}

		public override void Read(VarIntBuffer buffer)
		{
			Data = buffer.ReadBytes(8);
		}

		public override void Write(VarIntBuffer buffer)
		{
			buffer.WriteByte(27);
			buffer.WriteBytes(Data);
		}

		public override string ToString()
		{
			return "PATH_RESPONSE: (Data: " + ProtocolHelpers.ToHexString(Data) + ")";
		}
	}
}

using App.CertificateStorage;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace PdfSigning2
{
	internal class PathChallengeFrame : Frame
	{
		public byte[] Data;

		public PathChallengeFrame()
		{
			FrameType = 26;
		}

		public PathChallengeFrame(byte[] data)
		{
			FrameType = 26;
			Data = data;
		}

		public override void Read(VarIntBuffer buffer)
		{
			Data = buffer.ReadBytes(8);
		}

		public override void Write(VarIntBuffer buffer)
		{
			buffer.WriteByte(26);
			buffer.WriteBytes(Data);
		}

		public override string ToString()
		{
			return "PATH_CHALLENGE: (Data: " + ProtocolHelpers.ToHexString(Data) + ")";
		}
	}
}

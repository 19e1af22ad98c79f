using App.CertificateStorage;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace PdfSigning2
{
	internal class NewTokenFrame : Frame
	{
		public byte[] Token;

		public NewTokenFrame()
		{
			FrameType = 7;
		}

		public NewTokenFrame(byte[] token)
		{
			FrameType = 7;
			Token = token;
		}

		public override void Read(VarIntBuffer buffer)
		{
			int length = (int)buffer.ReadVarInt();
			Token = buffer.ReadBytes(length);
		}

		public override void Write(VarIntBuffer buffer)
		{
			buffer.WriteByte(7);
			buffer.WriteByteArray(Token);
		}

		public override string ToString()
		{
			return "NEW_TOKEN: (TokenLen: " + Token.Length.ToString() + ", Token: " + ProtocolHelpers.ToHexString(Token) + ")";
		}
	}
}

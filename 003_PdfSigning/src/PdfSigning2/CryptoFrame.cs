using App.CertificateStorage;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace PdfSigning2
{
	internal class CryptoFrame : Frame
	{
		public long Offset;

		public byte[] Data;

		public CryptoFrame()
		{
			FrameType = 6;
		}

		public CryptoFrame(long offset, byte[] data)
		{
			FrameType = 6;
			Offset = offset;
			Data = data;
		}

		public override void Read(VarIntBuffer buffer)
		{
			Offset = buffer.ReadVarInt();
			long length = buffer.ReadVarInt();
			Data = buffer.ReadBytes((int)length);
		}

		public override void Write(VarIntBuffer buffer)
		{
			buffer.WriteByte(6);
			buffer.WriteVarInt(Offset);
			buffer.WriteByteArray(Data);
		}

		public override string ToString()
		{
			return "CRYPTO: (Offset: " + Offset.ToString() + ", Length: " + Data.Length.ToString() + ")";
		}
	}
}

using App.CertificateStorage;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace PdfSigning2
{
	internal class PaddingFrame : Frame
	{
		public int PaddingLength = 1;

		public PaddingFrame()
		{
			FrameType = 0;
		}

		public PaddingFrame(int paddingLength)
		{
			PaddingLength = paddingLength;
			FrameType = 0;
		}

		public override bool IsAckEliciting()
		{
			return false;
		}

		public override void Read(VarIntBuffer buffer)
		{
			int start = buffer.GetPosition();
			int position = start;
			for (; position < buffer.GetDataLength() && buffer.GetByte(position) == 0; position++)
			{
			}
			buffer.SetPosition(position);
			PaddingLength = position - start;
		}

		public override void Write(VarIntBuffer buffer)
		{
			byte[] padding = new byte[PaddingLength];
			for (int i = 0; i < padding.Length; i++)
			{
				padding[i] = 0;
			}
			buffer.WriteBytes(padding);
		}

		public override string ToString()
		{
			return "PADDING: (" + PaddingLength.ToString() + ")";
		}
	}
}

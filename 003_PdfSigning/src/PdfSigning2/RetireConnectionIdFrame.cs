using App.CertificateStorage;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace PdfSigning2
{
	internal class RetireConnectionIdFrame : Frame
	{
		public long SequenceNumber;

		public RetireConnectionIdFrame()
		{
			FrameType = 25;
		}

		public RetireConnectionIdFrame(long sequenceNumber)
		{
			FrameType = 25;
			SequenceNumber = sequenceNumber;
		}

		public override void Read(VarIntBuffer buffer)
		{
			SequenceNumber = buffer.ReadVarInt();
		}

		public override void Write(VarIntBuffer buffer)
		{
			buffer.WriteByte(25);
			buffer.WriteVarInt(SequenceNumber);
		}

		public override string ToString()
		{
			return "RETIRE_CONN_ID: (PkNum: " + SequenceNumber.ToString() + ")";
		}
	}
}

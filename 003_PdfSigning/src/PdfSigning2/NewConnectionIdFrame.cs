using App.CertificateStorage;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace PdfSigning2
{
	internal class NewConnectionIdFrame : Frame
	{
		public long SequenceNumber;

		public long RetirePriorTo;

		public byte[] ConnectionId;

		public byte[] StatelessResetToken;

		public NewConnectionIdFrame()
		{
			FrameType = 24;
		}

		public override void Read(VarIntBuffer buffer)
		{
			SequenceNumber = buffer.ReadVarInt();
			RetirePriorTo = buffer.ReadVarInt();
			int length = (buffer.ReadByte() & 0xFF);
			ConnectionId = buffer.ReadBytes(length);
			StatelessResetToken = buffer.ReadBytes(16);
		}

		public override void Write(VarIntBuffer buffer)
		{
			buffer.WriteByte(24);
			buffer.WriteVarInt(SequenceNumber);
			buffer.WriteVarInt(RetirePriorTo);
			buffer.WriteByte(ConnectionId.Length);
			buffer.WriteBytes(ConnectionId);
			buffer.WriteBytes(StatelessResetToken);
		}

		public override string ToString()
		{
			return "NEW_CONN_ID: (SeqNum: " + SequenceNumber.ToString() + ", RetirePriorTo: " + RetirePriorTo.ToString() + ", ConnId: " + ProtocolHelpers.ToHexString(ConnectionId) + ")";
		}
	}
}

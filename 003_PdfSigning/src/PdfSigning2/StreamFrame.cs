using App.CertificateStorage;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace PdfSigning2
{
	internal class StreamFrame : Frame
	{
		public long StreamId;

		public long Offset;

		public int Length;

		public byte[] Data;

		public StreamFrame()
		{
			FrameType = 8;
		}

		public StreamFrame(long streamId, byte[] data)
		{
			StreamId = streamId;
			FrameType = 8;
			Offset = -1L;
			Length = -1;
			Data = data;
		}

		public StreamFrame(long streamId, long offset, int length, byte[] data, bool fin)
		{
			StreamId = streamId;
			FrameType = 8;
			if (offset >= 0)
			{
				FrameType |= 4;
			}
			if (length >= 0)
			{
				FrameType |= 2;
			}
			if (fin)
			{
				FrameType |= 1;
			}
			Offset = offset;
			Length = length;
			Data = data;
		}

		public bool HasOffset()
		{
			return (FrameType & 4) > 0;
		}

		public bool HasLength()
		{
			return (FrameType & 2) > 0;
		}

		public bool IsFin()
		{
			return (FrameType & 1) > 0;
		}

		public void SetFin(bool fin)
		{
			if (fin)
			{
				FrameType |= 1;
			}
			else
			{
				FrameType &= -2;
			}
		}

		public override void Read(VarIntBuffer buffer)
		{
			StreamId = buffer.ReadVarInt();
			Offset = (HasOffset() ? buffer.ReadVarInt() : 0);
			Length = (HasLength() ? ((int)buffer.ReadVarInt()) : (-1));
			if (Length >= 0)
			{
				Data = buffer.ReadBytes(Length);
			}
			else
			{
				Data = buffer.ReadRemaining();
			}
		}

		public override void Write(VarIntBuffer buffer)
		{
			buffer.WriteByte(FrameType);
			buffer.WriteVarInt(StreamId);
			if (Offset >= 0)
			{
				buffer.WriteVarInt(Offset);
			}
			if (Length >= 0)
			{
				buffer.WriteVarInt(Length);
			}
			buffer.WriteBytes(Data);
		}

		public override string ToString()
		{
			return "STREAM: (StreamID: " + StreamId.ToString() + ((StreamId + Offset >= 0) ? (", Offset: " + Offset.ToString()) : "") + ", Length: " + Data.Length.ToString() + (IsFin() ? ", Finished" : "") + ")";
		}
	}
}

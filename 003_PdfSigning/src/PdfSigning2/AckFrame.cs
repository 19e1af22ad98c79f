using App.CertificateStorage;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace PdfSigning2
{
	internal class AckFrame : Frame
	{
		public int AckDelay;

		public long[] AckRanges;

		public AckFrame()
		{
			FrameType = 2;
		}

		public override bool IsAckEliciting()
		{
			return false;
		}

		public override void Read(VarIntBuffer buffer)
		{
			long largest = buffer.ReadVarInt();
			AckDelay = (int)buffer.ReadVarInt();
			long rangeCountValue = buffer.ReadVarInt();
			if (rangeCountValue > buffer.GetRemainingLength() / 2)
			{
				throw new EngineException(-1, "Invalid ACK range count.");
			}
			int rangeCount = (int)rangeCountValue;
			int firstRange = (int)buffer.ReadVarInt();
			AckRanges = new long[2 + rangeCount * 2];
			long smallest = largest - firstRange;
			AckRanges[0] = smallest;
			AckRanges[1] = largest;
			for (int i = 1; i <= rangeCount; i++)
			{
				int gap = (int)buffer.ReadVarInt();
				int rangeLength = (int)buffer.ReadVarInt();
				largest = smallest - gap - 2;
				smallest = largest - rangeLength;
				AckRanges[i * 2] = smallest;
				AckRanges[i * 2 + 1] = largest;
			}
		}

		public override void Write(VarIntBuffer buffer)
		{
			buffer.WriteByte(2);
			buffer.WriteVarInt(AckRanges[1]);
			buffer.WriteVarInt(AckDelay);
			buffer.WriteVarInt(AckRanges.Length / 2 - 1);
			buffer.WriteVarInt((int)(AckRanges[1] - AckRanges[0]));
			for (int i = 2; i < AckRanges.Length; i += 2)
			{
				long gap = AckRanges[i - 2] - AckRanges[i + 1] - 2;
				long rangeLength = AckRanges[i + 1] - AckRanges[i];
				buffer.WriteVarInt(gap);
				buffer.WriteVarInt(rangeLength);
			}
		}

		public string ToString25()
		{
			string ranges = "";
			if (AckRanges.Length != 0)
			{
				for (int i = 0; i < AckRanges.Length; i += 2)
				{
					ranges = ranges + "[" + AckRanges[i].ToString() + "," + AckRanges[i + 1].ToString() + "] ";
				}
			}
			return "ACK: (AckDelay: " + AckDelay.ToString() + ", AckRangeCount:" + (AckRanges.Length / 2).ToString() + ", AckRanges:" + ranges + ")";
		}

		public static int CountFittingRanges(long[] ranges, long ackDelay)
		{
			int length = 1 + VarIntBuffer.GetVarIntLength(ranges[1]) + VarIntBuffer.GetVarIntLength(ackDelay) + 8 + VarIntBuffer.GetVarIntLength((int)(ranges[1] - ranges[0]));
			int count = 1;
			for (int i = 2; i < ranges.Length; i += 2)
			{
				long gap = ranges[i - 2] - ranges[i + 1] - 2;
				long rangeLength = ranges[i + 1] - ranges[i];
				length += VarIntBuffer.GetVarIntLength(gap);
				length += VarIntBuffer.GetVarIntLength(rangeLength);
				if (length >= 1200)
				{
					break;
				}
				count++;
			}
			return count;
		}

		public long GetLargestAcked()
		{
			return AckRanges[1];
		}

		public long GetSmallestAcked()
		{
			return AckRanges[AckRanges.Length - 2];
		}

		public static long EncodeAckDelay(long delay, int exponent)
		{
			return delay * 1000 / (1 << exponent);
		}

		public static long DecodeAckDelay(long delay, int exponent)
		{
			return delay * (1 << exponent) / 1000;
		}

		public bool ContainsPacket(long packetNumber)
		{
			for (int i = 0; i < AckRanges.Length; i += 2)
			{
				long low = AckRanges[i];
				long high = AckRanges[i + 1];
				if (packetNumber >= low && packetNumber <= high)
				{
					return true;
				}
				if (packetNumber > high)
				{
					return false;
				}
			}
			return false;
		}
	}
}

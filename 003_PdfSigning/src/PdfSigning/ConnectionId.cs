/*
 * Holds a connection id's bytes, its sequence number and a lifecycle state taken from the State
 * constants; MatchesBytes compares ids by content.
 */
namespace PdfSigning
{
	internal class ConnectionId
	{
		public const int StateNone = 0;
		public const int StateActive = 1;
		public const int StateRetireQueued = 2;
		public const int StateRetired = 3;

		public byte[] Bytes;
		public long SequenceNumber;
		public int State;

		public ConnectionId(byte[] bytes)
		{
			Bytes = bytes;
		}

		public ConnectionId(byte[] bytes, long sequenceNumber)
		{
			Bytes = bytes;
			SequenceNumber = sequenceNumber;
		}

		public bool MatchesBytes(byte[] other)
		{
			// Returns false when either side is null, even when both are.
			if (Bytes == null || other == null)
			{
				return false;
			}
			if (Bytes.Length != other.Length)
			{
				return false;
			}
			for (int i = 0; i < other.Length; i++)
			{
				if (Bytes[i] != other[i])
				{
					return false;
				}
			}
			return true;
		}
	}
}

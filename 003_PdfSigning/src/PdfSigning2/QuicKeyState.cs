namespace PdfSigning2
{
	/// <summary>
	/// The packet protection keys a QUIC client connection still holds (RFC 9001 4.9), and the
	/// largest packet numbers acknowledged by the peer and received from it in each packet number
	/// space (0 Initial, 1 Handshake, 2 application). The Initial keys go once a Handshake packet
	/// is received or acknowledged; the Handshake keys once the handshake is confirmed.
	/// </summary>
	internal class QuicKeyState
	{
		private readonly ConnectionContext connection;
		private readonly long[] largestAcked = { -1, -1, -1 };
		private readonly long[] largestReceived = { -1, -1, -1 };
		private bool initialDiscarded;
		private bool handshakeDiscarded;

		public QuicKeyState(ConnectionContext connection)
		{
			this.connection = connection;
		}

		/// <summary>The key that opens the peer's Handshake packets, or null.</summary>
		public PacketProtector GetHandshakeReadKey()
		{
			TlsHandshake handshake = connection.GetHandshake();
			return handshakeDiscarded || handshake == null ? null : handshake.GetServerHandshakeProtector();
		}

		/// <summary>The key that protects our Handshake packets, or null.</summary>
		public PacketProtector GetHandshakeWriteKey()
		{
			TlsHandshake handshake = connection.GetHandshake();
			return handshakeDiscarded || handshake == null ? null : handshake.GetClientHandshakeProtector();
		}

		public bool IsDiscarded(int space)
		{
			return space == 0 ? initialDiscarded : space == 1 && handshakeDiscarded;
		}

		public long GetLargestAcked(int space)
		{
			return largestAcked[space];
		}

		public long GetLargestReceived(int space)
		{
			return largestReceived[space];
		}

		/// <summary>
		/// With acked, the peer acknowledged our packets of the space up to packetNumber; without,
		/// a packet so numbered arrived from the peer.
		/// </summary>
		public void UpdateAckState(int space, bool acked, long packetNumber)
		{
			long[] largest = acked ? largestAcked : largestReceived;
			if (packetNumber > largest[space])
			{
				largest[space] = packetNumber;
			}
			if (space == 1 && !initialDiscarded)
			{
				initialDiscarded = true;
				connection.OnKeysDiscarded(0);
			}
		}

		public void DiscardHandshakeKeys()
		{
			if (!handshakeDiscarded)
			{
				handshakeDiscarded = true;
				connection.OnKeysDiscarded(1);
			}
		}
	}
}

/*
 * A record of a sent packet, made when the packet is recorded. Its number, send time and flags are
 * read once from the packet, and the packet itself is kept so its frames can be inspected later.
 */
namespace PdfSigning
{
	internal class SentPacket
	{
		private Packet packet;

		internal long PacketNumber;

		internal long SentTime;

		internal int EncryptionLevel;

		internal bool IsInFlight;

		internal bool IsAckEliciting;

		public SentPacket(Packet packet, long sentTime)
		{
			this.packet = packet;
			PacketNumber = packet.GetPacketNumber();
			SentTime = sentTime;
			EncryptionLevel = packet.GetEncodedLength();
			IsAckEliciting = packet.IsAckEliciting();
			IsInFlight = packet.HasAckElicitingFrame();
		}

		public bool IsCryptoPacket()
		{
			return packet is ShortHeaderPacket;
		}

		public Packet GetPacket()
		{
			return packet;
		}
	}
}

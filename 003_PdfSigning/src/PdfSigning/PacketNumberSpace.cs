/*
 * Tracks the packets sent in one packet number space and turns received ACK frames into
 * acknowledged and lost packets. OnPacketSent records each packet with its send time in
 * SentPackets. OnAckReceived removes the acknowledged packets through GetAckedPackets, feeds an
 * RTT sample to the owning SendManager's estimator, runs DetectLostPackets, and reports losses and
 * then acks to the connection. DetectLostPackets also sets LossTime2, which SendManager reads to
 * arm its loss timer.
 */
using System;
using App.Core;

namespace PdfSigning
{
	internal class PacketNumberSpace
	{
		public const int LossTimerModeTime = 1;

		public const int LossTimerModePto = 3;

		/// <summary>
		/// The earliest time at which a packet not yet lost would pass the time threshold; 0 means
		/// none is pending.
		/// </summary>
		internal long LossTime2;

		/// <summary>
		/// SendManager reads this to compute the probe timeout for this space.
		/// </summary>
		internal long LastAckElicitingSentTime;

		private SendManager sendManager;

		internal KeyedList SentPackets = new KeyedList();

		/// <summary>
		/// Stays -1 until the first ACK, so every real packet number compares above it.
		/// </summary>
		internal long LargestAcked = -1L;

		internal long LargestSent = -1L;

		private ObjectList ackedPackets = new ObjectList();

		private ObjectList lostPackets = new ObjectList();

		public PacketNumberSpace(SendManager sendManager)
		{
			this.sendManager = sendManager;
		}

		public void OnPacketSent(Packet packet)
		{
			long packetNumber = packet.GetPacketNumber();
			SentPacket sentPacket = new SentPacket(packet, Clock.Now2());
			SentPackets.Insert(packetNumber, sentPacket);
			if (packetNumber > LargestSent)
			{
				LargestSent = packetNumber;
			}
			if (sentPacket.IsAckEliciting)
			{
				if (sentPacket.IsInFlight)
				{
					LastAckElicitingSentTime = sentPacket.SentTime;
				}
				sendManager.Connection.OnAckElicitingPacketSent(sentPacket);
			}
		}

		public bool OnAckReceived(AckFrame ackFrame, long receiveTime)
		{
			long largestAcked = ackFrame.GetLargestAcked();
			// The value only moves up, so a reordered older ACK cannot lower it.
			if (largestAcked > LargestAcked)
			{
				LargestAcked = largestAcked;
			}
			ObjectList acked = GetAckedPackets(ackFrame);
			if (acked.Count == 0)
			{
				return false;
			}
			SentPacket newest = (SentPacket)acked[acked.Count - 1];
			// An RTT sample is taken only when this frame newly acknowledges its own largest
			// number and at least one acknowledged packet was in flight.
			if (newest.PacketNumber == ackFrame.GetLargestAcked() && AnyInFlight(acked))
			{
				int ackDelay = 0;
				if (newest.IsCryptoPacket())
				{
					// The peer's reported delay is used only for this packet kind, scaled by the
					// peer's exponent and capped at the peer's MaxAckDelay; otherwise the delay
					// counts as zero.
					ackDelay = (int)Math.Min(AckFrame.FromAckDelayUnits(ackFrame.AckDelay, sendManager.Connection.GetPeerAckDelayExponent()), sendManager.Connection.GetPeerTransportParameters().MaxAckDelay);
				}
				sendManager.RttEstimator.UpdateRtt((int)(receiveTime - newest.SentTime), ackDelay);
				if (sendManager.Connection.IsRttLoggingEnabled())
				{
					sendManager.Connection.Log(sendManager.RttEstimator.ToString());
				}
			}
			// Loss detection runs after LargestAcked and the RTT have been updated, because both
			// feed its thresholds.
			ObjectList lost = DetectLostPackets();
			if (lost.Count > 0)
			{
				sendManager.Connection.OnPacketsLost(lost);
			}
			sendManager.Connection.OnPacketsAcked(acked);
			LogPackets("On receive ACK", acked, lost);
			return acked.Count > 0;
		}

		public bool IsPacketNotOutstanding(long packetNumber)
		{
			if (packetNumber <= LargestAcked)
			{
				return true;
			}
			// The scan stops at the first larger number, relying on SentPackets being in ascending
			// packet-number order.
			for (DoubleLinkedList.ListNode node = SentPackets.GetFirst(); node != null; node = node.Next)
			{
				long number = ((SentPacket)node.Value).PacketNumber;
				if (number == packetNumber)
				{
					return false;
				}
				if (number > packetNumber)
				{
					return true;
				}
			}
			return true;
		}

		public SentPacket TakeFirstInFlightPacket()
		{
			DoubleLinkedList.ListNode node = SentPackets.GetFirst();
			while (node != null)
			{
				SentPacket sentPacket = (SentPacket)node.Value;
				if (!sentPacket.IsInFlight)
				{
					node = node.Next;
					continue;
				}
				SentPackets.Remove(node);
				return sentPacket;
			}
			return null;
		}

		public ObjectList GetAckedPackets(AckFrame ackFrame)
		{
			// The same list object is reused on every call, so a caller must finish with one
			// result before making the next call.
			ackedPackets.Clear();
			DoubleLinkedList.ListNode node = SentPackets.GetFirst();
			if (node == null)
			{
				return ackedPackets;
			}
			SentPacket sentPacket = (SentPacket)node.Value;
			// Pairs are read from last to first: {8, 9, 3, 5} is handled as [3,5] and then [8,9],
			// which matches the ascending order of SentPackets.
			int index = ackFrame.AckRanges.Length - 2;
			while (node != null && index >= 0)
			{
				long rangeStart = ackFrame.AckRanges[index];
				long rangeEnd = ackFrame.AckRanges[index + 1];
				if (sentPacket.PacketNumber <= rangeEnd && sentPacket.PacketNumber >= rangeStart)
				{
					DoubleLinkedList.ListNode firstNode = node;
					DoubleLinkedList.ListNode lastNode = node;
					// Consecutive covered packets are collected and then removed with one
					// RemoveRange. Example: packets 2, 3, 4, 6 and 8 checked against that frame
					// yield 3, 4 and 8, leaving 2 and 6.
					while (node != null && sentPacket.PacketNumber <= rangeEnd)
					{
						ackedPackets.Add(sentPacket);
						lastNode = node;
						node = node.Next;
						if (node != null)
						{
							sentPacket = (SentPacket)node.Value;
						}
					}
					SentPackets.RemoveRange(firstNode, lastNode);
					index -= 2;
					continue;
				}
				if (sentPacket.PacketNumber > rangeEnd)
				{
					index -= 2;
					continue;
				}
				while (node != null && sentPacket.PacketNumber < rangeStart)
				{
					node = node.Next;
					if (node != null)
					{
						sentPacket = (SentPacket)node.Value;
					}
				}
			}
			return ackedPackets;
		}

		public ObjectList DetectLostPackets()
		{
			lostPackets.Clear();
			LossTime2 = 0L;
			// Example: a latest RTT of 80 and a smoothed RTT of 100 give 1.125 × 100 = 112.5,
			// truncated to 112. The floor of 1 keeps the window positive.
			long lossDelay = (long)(LossTimeThresholdFactor * Math.Max(sendManager.RttEstimator.GetLatestRtt(), sendManager.RttEstimator.GetSmoothedRtt()));
			lossDelay = Math.Max(lossDelay, 1L);
			long lostSendTime = Clock.Now2() - lossDelay;
			DoubleLinkedList.ListNode node = SentPackets.GetFirst();
			while (node != null)
			{
				DoubleLinkedList.ListNode current = node;
				SentPacket sentPacket = (SentPacket)current.Value;
				node = node.Next;
				// Packets above the largest acknowledged number are never declared lost here.
				if (sentPacket.PacketNumber > LargestAcked)
				{
					break;
				}
				// A packet is lost by time, or by count once at least three higher numbers have
				// been acknowledged. With LargestAcked at 10, packet 7 is lost and packet 8 is
				// not.
				if (sentPacket.SentTime <= lostSendTime || LargestAcked >= sentPacket.PacketNumber + 3)
				{
					SentPackets.Remove(current);
					lostPackets.Add(sentPacket);
					if (sentPacket.SentTime <= lostSendTime)
					{
						if (sendManager.Connection.IsLoggingEnabled())
						{
							sendManager.Log("Packet lost detected: PktNum(" + sentPacket.PacketNumber + "), Reason: Time threshold exceed. SendTime(" + sentPacket.SentTime + "), LossTime(" + lostSendTime + ")");
						}
					}
					else if (sendManager.Connection.IsLoggingEnabled())
					{
						sendManager.Log("Packet lost detected: PktNum(" + sentPacket.PacketNumber + "), Reason: Packet threshold exceed. CurrentAckedPacketNum(" + LargestAcked + ")");
					}
				}
				else if (LossTime2 == 0L)
				{
					LossTime2 = sentPacket.SentTime + lossDelay;
				}
				else
				{
					LossTime2 = Math.Min(LossTime2, sentPacket.SentTime + lossDelay);
				}
			}
			return lostPackets;
		}

		public bool HasInFlightPackets()
		{
			// Any tracked packet counts here, whatever its IsInFlight flag.
			return SentPackets.GetFirst() != null;
		}

		public ObjectList TakeStreamPackets(long streamId)
		{
			ObjectList result = new ObjectList();
			DoubleLinkedList.ListNode node = SentPackets.GetFirst();
			while (node != null)
			{
				DoubleLinkedList.ListNode current = node;
				// The cursor moves on before current may be removed.
				node = node.Next;
				SentPacket sentPacket = (SentPacket)current.Value;
				ObjectList frames = sentPacket.GetPacket().GetFrames();
				for (int i = 0; i < frames.Count; i++)
				{
					Frame frame = (Frame)frames[i];
					if (frame is StreamFrame && ((StreamFrame)frame).StreamId == streamId)
					{
						result.Add(sentPacket);
						SentPackets.Remove(current);
						break;
					}
				}
			}
			return result;
		}

		private bool AnyInFlight(ObjectList packets)
		{
			for (int i = 0; i < packets.Count; i++)
			{
				if (((SentPacket)packets[i]).IsInFlight)
				{
					return true;
				}
			}
			return false;
		}

		private void LogPackets(string prefix, ObjectList acked, ObjectList lost)
		{
			if (!sendManager.Connection.IsLoggingEnabled())
			{
				return;
			}
			string text = prefix;
			text = text + ", Acked Packets: [" + FormatPacketNumbers(acked) + "]";
			text = text + ", Loss Packets: [" + FormatPacketNumbers(lost) + "]";
			text = text + ", UnAcked Packets: [" + FormatPacketNumbers(SentPackets.ToList()) + "]";
			sendManager.Log(text);
		}

		private string FormatPacketNumbers(ObjectList packets)
		{
			if (packets == null || packets.Count == 0)
			{
				return "EMPTY";
			}
			string result = "";
			for (int i = 0; i < packets.Count; i++)
			{
				SentPacket sentPacket = (SentPacket)packets[i];
				if (i > 0)
				{
					result += ",";
				}
				result += sentPacket.PacketNumber;
			}
			return result;
		}

		/// <summary>
		/// The field is static, so changing it affects every space at once.
		/// </summary>
		public static double LossTimeThresholdFactor = 1.125;
	}
}

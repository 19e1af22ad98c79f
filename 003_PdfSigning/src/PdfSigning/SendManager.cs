/*
 * Coordinates sending and loss recovery over three packet number spaces, indexed 0 to 2 by
 * encryption level; index 2 is the one space that cannot be discarded. Sent packets go to their
 * space and ACK frames are routed to the matching space. After each change, SetLossDetectionTimer
 * picks one deadline: either the earliest time-threshold loss or a probe timeout. When that
 * deadline passes, OnLossDetectionTimeout declares losses or sends probes and raises PtoCount, so
 * each further probe timeout doubles.
 */
using App.Core;
using PdfSigning;

namespace PdfSigning
{
	internal class SendManager
	{
		public long PacketsSent;
		public long BytesSent;
		public long BytesAcked;
		internal ConnectionHost Connection;
		internal RttStats RttEstimator;
		/// <summary>
		/// Counts probe timeouts in a row; each one doubles the probe duration.
		/// </summary>
		internal int PtoCount;
		internal long LossDetectionTimer;

		private PacketNumberSpace[] packetSpaces = new PacketNumberSpace[3];

		public SendManager(ConnectionHost connection)
		{
			Connection = connection;
			RttEstimator = Connection.GetRttStats();
			packetSpaces[0] = new PacketNumberSpace(this);
			packetSpaces[1] = new PacketNumberSpace(this);
			packetSpaces[2] = new PacketNumberSpace(this);
		}

		public void OnPacketSent(Packet packet)
		{
			// Only packets with an ack-eliciting frame and a non-negative level are tracked. The
			// level is used as the space index, so it must be 0, 1 or 2.
			if (!packet.HasAckElicitingFrame() || packet.GetEncryptionLevel() < 0)
			{
				return;
			}
			packetSpaces[packet.GetEncryptionLevel()].OnPacketSent(packet);
			if (packet.IsAckEliciting())
			{
				SetLossDetectionTimer();
			}
		}

		public void OnAckFrameReceived(int space, AckFrame ackFrame, long receiveTime)
		{
			// An ACK that acknowledges nothing new changes neither the crypto manager nor the
			// timer.
			if (!packetSpaces[space].OnAckReceived(ackFrame, receiveTime))
			{
				return;
			}
			Connection.GetCryptoManager().OnAckReceived(space, true, packetSpaces[space].LargestAcked);
			// The backoff is reset only after the peer has completed address validation.
			if (Connection.PeerCompletedAddressValidation())
			{
				PtoCount = 0;
			}
			SetLossDetectionTimer();
		}

		public bool IsPacketNotOutstanding(int space, long packetNumber)
		{
			return packetSpaces[space].IsPacketNotOutstanding(packetNumber);
		}

		public SentPacket TakeInFlightPacket(int space)
		{
			return packetSpaces[space].TakeFirstInFlightPacket();
		}

		public void SetLossDetectionTimer()
		{
			// Order of priority: a pending time-threshold loss wins. Otherwise the timer is
			// disarmed when nothing is in flight and the peer is validated. Otherwise the probe
			// timeout is used.
			long lossTime = GetEarliestLossTime()[0];
			if (lossTime != 0)
			{
				LossDetectionTimer = lossTime;
				if (Connection.IsLoggingEnabled())
				{
					Log("Update the LossDetectionTimer to " + LossDetectionTimer + "(Time Threshold Loss Detection)");
				}
				return;
			}
			if (!HasAckElicitingInFlight() && Connection.PeerCompletedAddressValidation())
			{
				LossDetectionTimer = 0L;
				return;
			}
			long[] ptoTimeAndSpace = GetPtoTimeAndSpace();
			LossDetectionTimer = ptoTimeAndSpace[0];
			if (Connection.IsLoggingEnabled())
			{
				Log("Update the LossDetectionTimer to " + LossDetectionTimer + "(PTO count(" + PtoCount + "))");
			}
		}

		public void OnLossDetectionTimeout()
		{
			long[] earliest = GetEarliestLossTime();
			long lossTime = earliest[0];
			int space = (int)earliest[1];
			if (lossTime != 0)
			{
				// The timer was armed from this space's LossTime2, so at least one packet is
				// expected to be past the threshold.
				ObjectList lost = packetSpaces[space].DetectLostPackets();
				if (lost.Count == 0)
				{
					throw new PdfException("BUG: lossPackets.size() == 0");
				}
				Connection.OnPacketsLost(lost);
				if (Connection.IsLoggingEnabled())
				{
					Log("Packets lost detected, Reason: Time threshold exceed.");
				}
				SetLossDetectionTimer();
				return;
			}
			if (!HasAckElicitingInFlight())
			{
				if (Connection.PeerCompletedAddressValidation())
				{
					throw new PdfException("BUG: peerCompletedAddressValidation");
				}
				// With nothing in flight, the probe goes to space 1 when handshake keys exist and
				// to space 0 otherwise.
				if (HasHandshakeKeys())
				{
					Connection.SendProbePackets(1, false);
				}
				else
				{
					Connection.SendProbePackets(0, false);
				}
			}
			else
			{
				if (Connection.IsLoggingEnabled())
				{
					Log("PTO timeout, Try to send one/two more packets");
				}
				long[] ptoTimeAndSpace = GetPtoTimeAndSpace();
				// The probe goes to the space whose probe timeout is earliest.
				Connection.SendProbePackets((int)ptoTimeAndSpace[1], true);
			}
			PtoCount++;
			SetLossDetectionTimer();
		}

		public ObjectList DiscardPacketSpace(int space)
		{
			// Only spaces 0 and 1 may be discarded.
			if (space == 2)
			{
				throw new PdfException("BUG: discard APP Packet Number Space");
			}
			PacketNumberSpace packetSpace = packetSpaces[space];
			// The returned packets were still outstanding. The space keeps its LargestAcked and
			// LargestSent.
			ObjectList result = packetSpace.SentPackets.ToList();
			packetSpace.SentPackets = new KeyedList();
			packetSpace.LastAckElicitingSentTime = 0L;
			packetSpace.LossTime2 = 0L;
			PtoCount = 0;
			SetLossDetectionTimer();
			return result;
		}

		private long[] GetEarliestLossTime()
		{
			int space = 0;
			long lossTime = packetSpaces[0].LossTime2;
			PacketNumberSpace handshakeSpace = packetSpaces[1];
			// A loss time of zero means that space has nothing pending, and ties keep the lower
			// space. Example: initial 0, handshake 500 and application 400 give {400, 2}. When no
			// space is armed, the result is {0, 2}.
			if (lossTime == 0L || (handshakeSpace.LossTime2 != 0L && handshakeSpace.LossTime2 < lossTime))
			{
				space = 1;
				lossTime = handshakeSpace.LossTime2;
			}
			PacketNumberSpace appSpace = packetSpaces[2];
			if (lossTime == 0L || (appSpace.LossTime2 != 0L && appSpace.LossTime2 < lossTime))
			{
				space = 2;
				lossTime = appSpace.LossTime2;
			}
			return new long[2]
			{
				lossTime,
				space
			};
		}

		private long[] GetPtoTimeAndSpace()
		{
			PacketNumberSpace initialSpace = packetSpaces[0];
			PacketNumberSpace handshakeSpace = packetSpaces[1];
			PacketNumberSpace appSpace = packetSpaces[2];
			// Example: a probe timeout of 300 with PtoCount 2 gives 300 × 4 = 1200.
			long duration = RttEstimator.GetProbeTimeout(0L) * (1 << PtoCount);
			long ptoTime;
			int ptoSpace;
			// With nothing in flight, the deadline counts from now rather than from a send time.
			if (!HasAckElicitingInFlight())
			{
				if (Connection.PeerCompletedAddressValidation())
				{
					throw new PdfException("BUG: peerCompletedAddressValidation");
				}
				if (HasHandshakeKeys())
				{
					return new long[2]
					{
						Clock.Now2() + duration,
						1L
					};
				}
				return new long[2]
				{
					Clock.Now2() + duration,
					0L
				};
			}
			ptoTime = 0L;
			ptoSpace = 0;
			if (initialSpace.HasInFlightPackets())
			{
				long time = initialSpace.LastAckElicitingSentTime + duration;
				// The time > 0 check keeps a zero send time from winning the comparison.
				if (ptoTime == 0L || (time > 0L && time < ptoTime))
				{
					ptoTime = time;
					ptoSpace = 0;
				}
			}
			if (handshakeSpace.HasInFlightPackets())
			{
				long time = handshakeSpace.LastAckElicitingSentTime + duration;
				if (ptoTime == 0L || (time > 0L && time < ptoTime))
				{
					ptoTime = time;
					ptoSpace = 1;
				}
			}
			// The application space joins only after the handshake is confirmed, and its deadline
			// also adds the peer's MaxAckDelay, doubled by the same backoff.
			if (Connection.IsHandshakeConfirmed() && appSpace.HasInFlightPackets())
			{
				long time = appSpace.LastAckElicitingSentTime + duration + Connection.GetPeerTransportParameters().MaxAckDelay * (1 << PtoCount);
				if (ptoTime == 0L || (time > 0L && time < ptoTime))
				{
					ptoTime = time;
					ptoSpace = 2;
				}
			}
			// If no space qualifies, this stays {0, 0}.
			return new long[2]
			{
				ptoTime,
				ptoSpace
			};
		}

		private bool HasHandshakeKeys()
		{
			return Connection.GetCryptoManager().GetHandshakeReadKeys() != null || Connection.GetCryptoManager().GetHandshakeWriteKeys() != null;
		}

		public bool HasAckElicitingInFlight()
		{
			return packetSpaces[0].HasInFlightPackets() || packetSpaces[1].HasInFlightPackets() || packetSpaces[2].HasInFlightPackets();
		}

		public ObjectList TakeStreamPackets(long streamId)
		{
			return packetSpaces[2].TakeStreamPackets(streamId);
		}

		public void Log(string message)
		{
			Connection.Log("[Send Manager] " + message);
		}
	}
}

using System;
using App.Core;

namespace PdfSigning
{
	/// <summary>
	///  Class to implement Congestion Avoidance
	/// </summary>
	/// <remarks>NewReno (RFC 6582) is used as the congestion controller for the endpoint.</remarks>
	internal class CongestionController
	{
		private const string StateSlowStart = "Slow Start";
		private const string StateRecovery = "Recovery";
		private const string StateCongestionAvoidance = "Congestion Avoidance";
		private const string TracePrefix = "[CONGESTION CONTROL] ";
		long bytesInFlight; // For keeping track of bytes-in-flight, of all sent or in-flight packets
		long congestionWindow; // Allowed sending window
		long congestionRecoveryStartTime;
		long bytesAckedInAvoidance;
		ConnectionHost connection;
		RttStats rttStats;
		private int maxDatagramSize = 1200;
		long slowStartThreshold = long.MaxValue; // SSTHRESH => initial value infinity

		private string state = StateSlowStart;
		/// <summary>
		/// Constructor of the class
		/// </summary>
		/// <param name="a">Owning connection</param>
		public CongestionController(ConnectionHost a)
		{
			connection = a;
			rttStats = connection.GetRttStats();
			congestionWindow = GetInitialCongestionWindow();
		}
		/// <summary>
		/// Congestion Window remaining (Allowed data to send to achieve eqilibrium)
		/// </summary>
		public long GetAvailableCongestionWindow()
		{
			return congestionWindow - bytesInFlight;
		}
		/// <summary>
		/// Function to update bytes in flight
		/// </summary>
		/// <param name="a">number of bytes to be added</param>
		public void OnPacketSent(int a)
		{
			if (bytesInFlight == 0)
			{
				LogCongestion("on congestion controller initialized");
			}
			bytesInFlight += a;
		}

		public void OnPacketsAcked(ObjectList a)
		{
			for (int i = 0; i < a.Count; i++)
			{
				OnPacketAcked((SentPacket) a[i]);
			}
		}
		/// <summary>
		/// Function to handle event of packet acknowledgements
		/// <param name="a">ackedPacket to be handled </param>
		/// </summary>
		public void OnPacketAcked(SentPacket a)
		{
			if (!a.IsAckEliciting)
			{
				return;
			}
			// EncryptionLevel is used here as the packet's byte count, both for bytes in flight
			// and for window growth.
			bytesInFlight -= a.EncryptionLevel;
			if (connection.IsApplicationLimited())
			{
				return;
			}
			// Acks for packets sent before recovery started do not grow the window.
			if (InCongestionRecovery(a.SentTime))
			{
				return;
			}
			if (congestionWindow < slowStartThreshold)
			{
				state = StateSlowStart;
				congestionWindow += a.EncryptionLevel;
			}
			else
			{
				state = StateCongestionAvoidance;
				bytesAckedInAvoidance += a.EncryptionLevel;
				// In congestion avoidance the window grows by one datagram for each full window of
				// acked bytes.
				if (bytesAckedInAvoidance >= congestionWindow)
				{
					bytesAckedInAvoidance -= congestionWindow;
					congestionWindow += maxDatagramSize;
				}
			}
			LogCongestion("On packet acked");
		}

		/// <summary>
		/// Function to handle event of congestion
		/// </summary>
		/// <param name="a">Time at which congestion event took place</param>
		public void OnCongestionEvent(long a)
		{
			if (InCongestionRecovery(a))
			{
				return;
			}
			state = StateRecovery;
			congestionRecoveryStartTime = Clock.Now2(); // When the congestion event was recorded (current time)
			// Halves the window but never below two datagrams, e.g. 12000 becomes 6000 and 3000
			// becomes 2400.
			slowStartThreshold = congestionWindow / 2;
			congestionWindow = Math.Max(slowStartThreshold, GetMinimumCongestionWindow());
			connection.OnCongestionStateChanged();
			LogCongestion("on congestion event");
		}

		public void OnPacketsLost(ObjectList al)
		{
			long time = 0;
			for (int i = 0; i < al.Count; i++)
			{
				SentPacket packet = (SentPacket)al[i];
				if (packet.IsAckEliciting)
				{
					bytesInFlight -= packet.EncryptionLevel;
					time = Math.Max(time, packet.SentTime);
				}
			}
			// One congestion event is raised for the newest lost ack-eliciting packet, and only if
			// there was one.
			if (time != 0)
			{
				OnCongestionEvent(time);
			}
			if (rttStats.GetFirstSampleTime() == 0)
			{
				return;
			}
			var packets = new ObjectList();
			// Only packets sent after the first RTT sample count toward persistent congestion.
			for (int i = 0; i < al.Count; i++)
			{
				var packet = (SentPacket)al[i];
				if (packet.SentTime > rttStats.GetFirstSampleTime())
				{
					packets.Add(packet);
				}
			}
			if (IsPersistentCongestion(packets)) // Detect persistent congestion
			{
				congestionWindow = GetMinimumCongestionWindow();
				congestionRecoveryStartTime = 0;
				state = StateSlowStart;
				LogCongestion("on packet lost (Persistent congestion is detected)");
			}
		}

		public void OnPacketsDiscarded(ObjectList a)
		{
			for (int i = 0; i < a.Count; i++)
			{
				SentPacket b = (SentPacket)a[i];
				if (b.IsAckEliciting)
				{
					bytesInFlight -= b.EncryptionLevel;
				}
			}
		}
		/// <summary>
		/// Function to check whether the given sent time lies within congestion recovery
		/// </summary>
		/// <param name="a">Sent time of the packet</param>
		private bool InCongestionRecovery(long a)
		{
			return a <= congestionRecoveryStartTime;
		}
		/// <summary>
		/// Function to detect persistent congestion
		/// <param name="a">Lost packets</param>
		/// The persistent congestion is detected when the time difference of the earliest and latest lost 
		/// packets in sent time is greater than :
		/// PTO.duration * persistent_congestion_threshold(Default Value: 3)
		/// where, PTO.duration = sum of [Smoothed RTT, max(4 * RTT variation, GranularityConstant)]
		/// </summary>
		private bool IsPersistentCongestion(ObjectList a)
		{
			if (rttStats.GetFirstSampleTime() == 0)
			{
				return false;
			}
			if (a.Count < 2)
			{
				return false;
			}
			long x = GetPersistentCongestionDuration();
			long y = 0;
			SentPacket packet1 = (SentPacket)a[a.Count - 1];
			// Walks back from the last lost packet while the packet numbers stay consecutive,
			// adding up the gaps between send times. Any break in the numbering ends the check
			// with false.
			for (int i = a.Count - 2; i >= 0; i--)
			{
				SentPacket packet2 = (SentPacket)a[i];
				if (packet1.PacketNumber == packet2.PacketNumber + 1)
				{
					y += packet1.SentTime - packet2.SentTime;
					if (y > x)
					{
						return true;
					}
				}
				else
				{
					return false;
				}
				packet1 = packet2;
			}
			return false;
		}
		/// <summary>
		/// Function to get initial Congestion Window (10 datagrams)
		/// </summary>
		private int GetInitialCongestionWindow()
		{
			return 10 * maxDatagramSize;
		}
		/// <summary>
		/// Returns the minimum congestion window (2 datagrams)
		/// </summary>
		private int GetMinimumCongestionWindow()
		{
			return 2 * maxDatagramSize;
		}
		/// <summary>
		/// Get Persistent Congestion Duration
		/// </summary>
		private long GetPersistentCongestionDuration()
		{
			// Three probe timeouts using the peer's max ack delay. With the defaults 333 + 664 +
			// 25 gives 1022, so 3066.
			return rttStats.GetProbeTimeout(connection.GetPeerTransportParameters().MaxAckDelay) * 3;
		}
		/// <summary>
		/// Function used to build the log string
		/// <param name="a">Log message</param>
		/// </summary>
		public void LogCongestion(string a)
		{
			if (connection.IsCongestionLogEnabled())
			{
				connection.Log(TracePrefix + a + ", " + ToString20());
			}
		}
		/// <summary>
		/// Function to build string
		/// </summary>
		public string ToString20()
		{
			return "State(" + state + "), BytesInFlight(" + bytesInFlight + "), CongestionWindow(" + congestionWindow + "), SlowStartThresh(" + slowStartThreshold + "), CongestionRecoveryStartTime(" + congestionRecoveryStartTime + ")";
		}
	}
}

/*
 * Tracks which packet numbers have arrived and decides when to acknowledge them. OnPacketReceived
 * records each number in ReceivedRanges and passes it to UpdateAckState. UpdateAckState either
 * queues an acknowledgement at once (ImmediateAck) or arms AckAlarmTime. BuildAckFrame then turns
 * the ranges into a frame and resets that state, and it is the only shown code that sets
 * LastAckFrame. LogAckedRanges drops ranges the peer has confirmed, and BuildAckRanges drops
 * ranges that do not fit in a frame, so ReceivedRanges does not grow without end.
 */
using System;
using System.Text;
using App.Core;
using PdfSigning;

namespace PdfSigning
{
	internal class AckManager
	{
		internal long AckDelay;
		internal long LargestReceived;
		internal long LargestReceivedTime;
		/// <summary>
		/// Numbers below this are ignored both on receipt and by WasPreviouslyMissing.
		/// </summary>
		internal long ReceivedBelow;
		internal bool AckPending;
		internal bool ImmediateAck;
		internal int PacketsSinceAck;
		internal long AckAlarmTime;
		internal AckFrame LastAckFrame;
		private ReceiveManager receiveManager;
		internal PacketNumberRanges ReceivedRanges = new PacketNumberRanges();

		/// <summary>
		/// Scales the delay value written into each frame that BuildAckFrame builds.
		/// </summary>
		internal int AckDelayExponent = 3;

		public AckManager(ReceiveManager receiveManager)
		{
			this.receiveManager = receiveManager;
		}

		public void OnPacketReceived(Packet packet)
		{
			long packetNumber = packet.GetPacketNumber();
			if (packetNumber < ReceivedBelow)
			{
				return;
			}
			// This is checked before the number is added to ReceivedRanges, so it reflects whether
			// the last sent ACK skipped this number.
			bool wasMissing = WasPreviouslyMissing(packetNumber);
			// The test uses >=, so a duplicate of the largest number also refreshes
			// LargestReceivedTime.
			if (packetNumber >= LargestReceived)
			{
				LargestReceived = packetNumber;
				LargestReceivedTime = Clock.Now2();
			}
			bool isNew = ReceivedRanges.AddPacketNumber(packetNumber);
			bool needsAck = packet.HasAckElicitingFrame();
			// Only a new, ack-eliciting number makes an ACK pending; a duplicate still reaches
			// UpdateAckState below and can change the timer state.
			if (isNew & needsAck)
			{
				AckPending = true;
			}
			if (needsAck)
			{
				UpdateAckState(LargestReceivedTime, wasMissing);
			}
		}

		public void LogAckedRanges(long[] ranges)
		{
			// The removal happens whether or not debug logging is on; only the message building is
			// skipped.
			ObjectList removed = ReceivedRanges.RemoveAckedRanges(ranges);
			if (!receiveManager.Connection.IsDebugLogging())
			{
				return;
			}
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append("Acked Packets: ");
			// removed holds flat start/end pairs, hence the step of two.
			for (int i = 0; i < removed.Count; i += 2)
			{
				stringBuilder.Append("[" + removed[i] + ", " + removed[i + 1] + "]");
			}
			LogReceivedState(stringBuilder.ToString());
		}

		private void UpdateAckState(long receiveTime, bool wasMissing)
		{
			// Before any ACK has been built, the first ack-eliciting packet is acknowledged at
			// once.
			if (LastAckFrame == null)
			{
				if (!ImmediateAck)
				{
					receiveManager.LogMessage("Queueing ACK because the first packet should be acknowledged.");
				}
				ImmediateAck = true;
				return;
			}
			// Once an immediate ACK is queued, further packets are not counted until BuildAckFrame
			// resets the counter.
			if (ImmediateAck)
			{
				return;
			}
			PacketsSinceAck++;
			if (wasMissing)
			{
				ImmediateAck = true;
			}
			// Example: after an ACK, the first packet arms the alarm at receiveTime + AckDelay,
			// and the second makes PacketsSinceAck 2 and queues an immediate ACK. The alarm is set
			// only if it is not already armed.
			if (PacketsSinceAck >= 2)
			{
				receiveManager.LogMessage("Queueing ACK because we have " + PacketsSinceAck + " received after the last ACK");
				ImmediateAck = true;
			}
			else if (AckAlarmTime == 0L)
			{
				AckAlarmTime = receiveTime + AckDelay;
				receiveManager.LogMessage("Set ACK Alarm to " + AckAlarmTime);
			}
			if (HasNewMissingPackets())
			{
				ImmediateAck = true;
			}
			// An immediate ACK makes the alarm unnecessary, so the alarm is disarmed.
			if (ImmediateAck)
			{
				AckAlarmTime = 0L;
			}
		}

		public AckFrame BuildAckFrame(bool checkTimer)
		{
			if (!AckPending)
			{
				return null;
			}
			long now = Clock.Now2();
			// With checkTimer false, the frame is built whenever an ACK is pending, whatever the
			// alarm says.
			if (checkTimer)
			{
				if (!ImmediateAck && (AckAlarmTime == 0L || AckAlarmTime > now))
				{
					return null;
				}
				if (!ImmediateAck && AckAlarmTime != 0L)
				{
					receiveManager.LogMessage("Sending ACK because the ACK timer expired");
				}
			}
			AckFrame ackFrame = new AckFrame();
			// The reported delay is the time since the largest number arrived, converted to units
			// scaled by AckDelayExponent.
			ackFrame.AckDelay = (int)AckFrame.ToAckDelayUnits(now - LargestReceivedTime, AckDelayExponent);
			// BuildAckRanges receives the delay in its already scaled form.
			ackFrame.AckRanges = BuildAckRanges(ackFrame.AckDelay);
			LastAckFrame = ackFrame;
			AckAlarmTime = 0L;
			ImmediateAck = false;
			AckPending = false;
			PacketsSinceAck = 0;
			return ackFrame;
		}

		private bool WasPreviouslyMissing(long packetNumber)
		{
			if (LastAckFrame == null || packetNumber < ReceivedBelow)
			{
				return false;
			}
			// A number counts as missing when it is below the last frame's largest acknowledged
			// number and none of that frame's ranges contained it.
			return packetNumber < LastAckFrame.GetLargestAcked() && !LastAckFrame.ContainsPacket(packetNumber);
		}

		private bool HasNewMissingPackets()
		{
			if (LastAckFrame == null)
			{
				return false;
			}
			PacketNumberRange lastRange = ReceivedRanges.LastRange();
			// Example: the last frame acknowledged up to 10 and the highest received range is [12,
			// 12]. Since 12 > 11 and the length is 1, a new gap has just opened.
			return lastRange != null && lastRange.Start > LastAckFrame.GetLargestAcked() + 1 && lastRange.Length() == 1;
		}

		private long[] BuildAckRanges(long ackDelay)
		{
			if (ReceivedRanges.IsEmpty())
			{
				return new long[0];
			}
			ObjectList ranges = ReceivedRanges.ToList();
			long[] array = new long[ranges.Count * 2];
			int index = 0;
			// ReceivedRanges runs from lowest to highest, so walking backward yields pairs highest
			// first: [1,3],[5,9] gives {5, 9, 1, 3}.
			for (int i = ranges.Count - 1; i >= 0; i--)
			{
				PacketNumberRange range = (PacketNumberRange)ranges[i];
				array[index++] = range.Start;
				array[index++] = range.End;
			}
			// Any ranges beyond those that fit are the lowest ones. They are removed from
			// ReceivedRanges so they are not reported again, and dropped[1] is the end of the
			// highest dropped range.
			int fitting = AckFrame.CountRangesThatFit(array, ackDelay);
			if (fitting * 2 == array.Length)
			{
				return array;
			}
			long[] kept = new long[fitting * 2];
			long[] dropped = new long[array.Length - 2 * fitting];
			Array.Copy(array, 0, kept, 0, fitting * 2);
			Array.Copy(array, fitting * 2, dropped, 0, array.Length - fitting * 2);
			ReceivedRanges.RemoveAckedRanges(dropped);
			receiveManager.LogMessage("The number of Ack ranges are too large, drop the Ack ranges below " + dropped[1]);
			return kept;
		}

		private void LogReceivedState(string prefix)
		{
			if (!receiveManager.Connection.IsDebugLogging())
			{
				return;
			}
			StringBuilder stringBuilder = new StringBuilder();
			if (prefix.Length > 0)
			{
				stringBuilder.Append(prefix + ", ");
			}
			stringBuilder.Append("LargestPacketNum: " + LargestReceived + ", ");
			stringBuilder.Append("LargestPacketRecvTime: " + LargestReceivedTime + ", ");
			stringBuilder.Append("Packet Num Ranges: ");
			ObjectList ranges = ReceivedRanges.ToList();
			for (int i = 0; i < ranges.Count; i++)
			{
				PacketNumberRange range = (PacketNumberRange)ranges[i];
				stringBuilder.Append("[" + range.Start + ", " + range.End + "]");
			}
			stringBuilder.Append(",");
			receiveManager.LogMessage(stringBuilder.ToString());
		}
	}
}

/*
 * Records received packet numbers in a PacketRangeSet and decides when an acknowledgement is owed.
 * OnPacketReceived stores each number, raises AckPending for new ack-eliciting packets and calls
 * ScheduleAck, which either sets ImmediateAck or arms AckAlarmTime. GenerateAck reads those flags,
 * builds an AckFrame from the stored ranges, keeps it as LastSentAck and clears every scheduling
 * field, so the cycle starts over. LastSentAck also drives the out-of-order and new-gap checks.
 * Ranges dropped to fit a frame, or passed to LogAckedRanges, are subtracted from ReceivedRanges.
 */
using App.CertificateStorage;

namespace PdfSigning2 {
    internal class AckGenerator {
        /// <summary>
        /// Added to the receive time of the packet that arms the alarm; both are millisecond values
        /// from ArrayUtil.CurrentTimeMillis.
        /// </summary>
        internal long AckAlarmDelay;
        internal long LargestReceived;
        internal long LargestReceivedTime;
        /// <summary>
        /// Packets numbered below this are dropped before any state changes, and they never count
        /// as out of order.
        /// </summary>
        internal long IgnoreBelow;
        internal bool AckPending;
        internal bool ImmediateAck;
        internal int packetsSinceAck;
        /// <summary>
        /// Deadline for a delayed ACK; 0 means no alarm is armed, which both ScheduleAck and
        /// GenerateAck test for.
        /// </summary>
        internal long AckAlarmTime;
        internal AckFrame LastSentAck;
        internal PacketRangeSet ReceivedRanges = new PacketRangeSet();
        /// <summary>
        /// Scales the measured delay in GenerateAck through AckFrame.EncodeAckDelay.
        /// </summary>
        internal int AckDelayExponent = 3;

        private ReceiveManager receiver;

        public AckGenerator(ReceiveManager conn) {
            this.receiver = conn;
        }

        public void OnPacketReceived(Packet frame) {
            long packetNumber = frame.GetPacketNumber();
            if (packetNumber < IgnoreBelow) {
                return;
            }
            // This is checked against the last ACK sent, not against ReceivedRanges, so it flags a
            // number that the previous ACK skipped below its largest entry.
            bool outOfOrder = IsPreviouslyMissing(packetNumber);
            // Uses >= so that a repeat of the current largest also refreshes its receive time,
            // which GenerateAck measures the ACK delay from.
            if (packetNumber >= LargestReceived) {
                LargestReceived = packetNumber;
                LargestReceivedTime = ArrayUtil.CurrentTimeMillis();
            }
            bool isNew = ReceivedRanges.AddPacketNumber(packetNumber);
            bool ackEliciting = frame.HasAckElicitingFrame(); // only ACK-Eliciting frame will trigger ACK frame

            // A duplicate still reaches ScheduleAck below, but only a new ack-eliciting packet
            // lets GenerateAck produce a frame. Packets without such frames are recorded but never
            // make an ACK pending.
            if (isNew && ackEliciting) {
                AckPending = true;
            }

            if (ackEliciting) {
                ScheduleAck(LargestReceivedTime, outOfOrder);
            }
        }

        public void LogAckedRanges(long[] args) {
            // SubtractRanges returns the removed spans as flat start/end pairs, which is why the
            // loop below steps by 2.
            ObjectList acked = ReceivedRanges.SubtractRanges(args);
            // If Ack is sent it needs to be cleared
            if (receiver.Connection.IsLogEnabled()) {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.Append("Acked Packets: ");
                for (int i = 0; i < acked.Count; i += 2) {
                    sb.Append("[" + acked[i] + ", " + acked[i+1] + "]");
                }
                LogState(sb.ToString());
            }
        }

        private void ScheduleAck(long receiveTime, bool outOfOrder) {
            // Before any ACK has gone out, the first ack-eliciting packet sets ImmediateAck and
            // returns without counting toward packetsSinceAck or arming the alarm.
            if (LastSentAck == null) {
                // Always send an ACK right after the handshake
                // Ack-Eliciting frame.
                if (!ImmediateAck) {
                    receiver.Log("Queueing ACK because the first packet should be acknowledged.");
                }

                // First packet must be acked first
                ImmediateAck = true;
                return;
            }

            if (ImmediateAck) {
                // Already send a ACK recently.
                return;
            }

            // Example after an ACK: the first in-order eliciting packet makes the count 1 and arms
            // the alarm at its receive time plus AckAlarmDelay. The second makes the count 2 and
            // sets ImmediateAck, and the alarm is then cleared at the end.
            packetsSinceAck++;
            if (outOfOrder) {
                // Packet arrived out of order
                ImmediateAck = true;
            }

            if (packetsSinceAck >= 2) {
                // Send an ACK for every two ack-eliciting packets,
                // see https://quicwg.org/base-drafts/draft-ietf-quic-transport.html#name-generating-acknowledgements
                receiver.Log("Queueing ACK because we have " + packetsSinceAck + " received after the last ACK");
                ImmediateAck = true;
            } else if (AckAlarmTime == 0) {
                // Set Alarm
                AckAlarmTime = receiveTime + AckAlarmDelay;
                receiver.Log("Set ACK Alarm to " + AckAlarmTime);
            }

            // A packet that opens a fresh single-number range beyond the last ACK also forces an
            // immediate ACK, even when it did not count as out of order.
            if (HasNewGap()) {
                ImmediateAck = true;
            }

            // An immediate ACK replaces the timer, so the alarm is disarmed here and GenerateAck
            // will not log a timer expiry.
            if (ImmediateAck) {
                AckAlarmTime = 0;
            }
        }

        /// <summary>
        /// Returns null when nothing is pending. With useTimer true it also waits until
        /// ImmediateAck is set or the armed alarm time has passed; with useTimer false any pending
        /// ACK is built at once. Building an ACK resets all scheduling fields.
        /// </summary>
        public AckFrame GenerateAck(bool useTimer) {
            if (!AckPending) {
                return null;
            }

            long now = ArrayUtil.CurrentTimeMillis();
            if (useTimer) {
                if (!ImmediateAck) {
                    if (AckAlarmTime == 0 || AckAlarmTime > now) { // Time is not reached
                        return null;
                    }
                }

                if (!ImmediateAck && AckAlarmTime != 0) {
                    receiver.Log("Sending ACK because the ACK timer expired");
                }
            }

            AckFrame ack = new AckFrame();
            // The delay is the time since the largest packet arrived, encoded with
            // AckDelayExponent. The encoded value is then passed to BuildAckRanges, where
            // AckFrame.CountFittingRanges uses it to decide how many ranges fit.
            ack.AckDelay = (int)AckFrame.EncodeAckDelay(now - LargestReceivedTime, AckDelayExponent);
            ack.AckRanges = BuildAckRanges(ack.AckDelay);
            LastSentAck = ack;

            AckAlarmTime = 0;
            ImmediateAck = false;
            AckPending = false;
            packetsSinceAck = 0;
            return ack;
        }

        private bool IsPreviouslyMissing(long packetNum) {
            if (LastSentAck == null) {
                return false;
            }

            if (packetNum < IgnoreBelow) {
                return false;
            }
            // Example: the last ACK's largest is 10 and it does not contain 7. A packet 7 arriving
            // now returns true, while 11 returns false because it is above 10.
            return packetNum < LastSentAck.GetLargestAcked() && !LastSentAck.ContainsPacket(packetNum);
        }

        private bool HasNewGap() {
            if (LastSentAck == null) {
                return false;
            }

            PacketRange historyArm = ReceivedRanges.GetLastRange();
            // True when the newest range holds a single packet that is more than one past the last
            // ACK's largest. Example: with largest acked 10, packet 12 arriving alone makes the
            // last range [12,12], and 12 > 11.
            return historyArm != null && historyArm.Start > LastSentAck.GetLargestAcked() + 1 && historyArm.GetLength() == 1;
        }

        /// <summary>
        /// Pairs are written from the last range back to the first, so the start/end pairs with the
        /// highest packet numbers come first. When not all of them fit, the lower pairs are dropped
        /// and also subtracted from ReceivedRanges, so later ACKs stop reporting them.
        /// </summary>
        private long[] BuildAckRanges(long ackDelay) {
            // remove out of dated packet num ranges
            if (ReceivedRanges.IsEmpty()) {
                return new long[0];
            }
            ObjectList ranges = ReceivedRanges.ToList();
            long[] rangeArray = new long[ranges.Count * 2];
            int count = 0;
            for (int i = ranges.Count - 1; i >= 0; i--) {
                PacketRange arm = (PacketRange)ranges[i];
                rangeArray[count++] = arm.Start;
                rangeArray[count++] = arm.End;
            }

            int fitting = AckFrame.CountFittingRanges(rangeArray, ackDelay);
            if (fitting * 2 == rangeArray.Length) {
                return rangeArray;
            }

            long[] kept = new long[fitting * 2];
            long[] dropped = new long[rangeArray.Length - 2*fitting];
            ArrayUtil.Copy(rangeArray, 0, kept, 0, fitting * 2);
            ArrayUtil.Copy(rangeArray, fitting * 2, dropped, 0, rangeArray.Length - fitting * 2);

            ReceivedRanges.SubtractRanges(dropped);
            // dropped[1] is the end of the highest range that was dropped.
            receiver.Log("The number of Ack ranges are too large, drop the Ack ranges below " + dropped[1]);
            return kept;
        }

        /// <summary>
        /// Writes nothing unless the connection's logging is on; ranges appear lowest first, in the
        /// order of the linked list.
        /// </summary>
        private void LogState(string prefix) {
            if (! receiver.Connection.IsLogEnabled()) {
                return;
            }

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            if (prefix.Length > 0) {
                sb.Append(prefix + ", ");
            }
            sb.Append("LargestPacketNum: " + this.LargestReceived + ", ");
            sb.Append("LargestPacketRecvTime: " + this.LargestReceivedTime + ", ");
            sb.Append("Packet Num Ranges: ");

            ObjectList ranges = ReceivedRanges.ToList();
            for (int i = 0; i < ranges.Count; i++) {
                PacketRange range = (PacketRange)ranges[i];
                sb.Append("[" + range.Start + ", " + range.End + "]");
            }
            sb.Append(",");

            receiver.Log(sb.ToString());
        }
    }
}

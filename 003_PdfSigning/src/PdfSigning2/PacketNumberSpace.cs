/*
 * Tracks the packets sent in one packet number space and works out which of them were acknowledged
 * or lost. Each send is wrapped in a SentPacket holding its number, send time, size and flags, and
 * is inserted into SentPackets. The walks below treat that list as ascending by packet number.
 * OnAckReceived raises LargestAcked, collects acknowledged packets with FindAckedPackets and takes
 * an RTT sample. It then runs DetectLostPackets, which detaches lost entries and leaves LossTime3
 * as the next deadline for LossDetector to schedule.
 */
using System;

using App.CertificateStorage;

namespace PdfSigning2 {
    internal class SentPacket {
        private Packet packet;

        internal long PacketNumber;
        internal long SendTime;
        internal int Size;
        internal bool IsAckEliciting;
        internal bool IsInFlight;

        /// <summary>
        /// The second argument is kept as the send time; in-flight status comes from whether the
        /// packet has retransmittable frames.
        /// </summary>
        public SentPacket(Packet frame, long rawPacket) {
            packet = frame;
            PacketNumber = frame.GetPacketNumber();
            SendTime = rawPacket;
            Size = frame.GetLength();
            IsInFlight = frame.HasRetransmittableFrames();
            IsAckEliciting = frame.HasAckElicitingFrame();
        }

        /// <summary>
        /// OnAckReceived counts the peer's reported ACK delay only for packets of this type.
        /// </summary>
        public bool IsSpecialPacket() {
            return packet is ShortHeaderPacket;
        }

        public Packet GetPacket() {
            return packet;
        }
    }

    internal class PacketNumberSpace {
        public static double TimeThresholdFactor = 1.125;

        /// <summary>
        /// Earliest moment at which a packet not yet lost, at or below LargestAcked, will pass the
        /// time threshold; 0 when none is waiting.
        /// </summary>
        internal long LossTime3 = 0;
        internal long LastAckElicitingSent = 0;
        internal SegmentList SentPackets = new SegmentList();
        /// <summary>
        /// Both start at -1 so that packet 0 compares as larger.
        /// </summary>
        internal long LargestAcked = -1;
        internal long LargestSent = -1;

        private LossDetector lossDetector;

        public const int ProbeAllowance = 1;
        public const int PacketReorderThreshold = 3;

        /// <summary>
        /// These lists are reused on every call, so a list returned by FindAckedPackets or
        /// DetectLostPackets is cleared by the next call on this space.
        /// </summary>
        private ObjectList ackedPackets = new ObjectList();
        private ObjectList lostPackets = new ObjectList();

        public PacketNumberSpace(LossDetector mgr) {
            this.lossDetector = mgr;
        }

        public void OnPacketSent(Packet frame) {
            long packetNumber = frame.GetPacketNumber();
            SentPacket sentPacket = new SentPacket(frame, ArrayUtil.CurrentTimeMillis());
            // Every packet is stored, but only in-flight ones update LastAckElicitingSent and are
            // reported to the connection.
            SentPackets.Insert(packetNumber, sentPacket);
            if (packetNumber > LargestSent) {
                LargestSent = packetNumber;
            }
            if (!sentPacket.IsInFlight) {
                return;
            }

            if (sentPacket.IsAckEliciting) {
                LastAckElicitingSent = sentPacket.SendTime;
            }
            lossDetector.Connection.OnPacketInFlight(sentPacket);
        }

        public bool OnAckReceived(AckFrame ack, long ackRecvTime) {
            long largestAcked = ack.GetLargestAcked();
            // LargestAcked rises even when the ACK matches none of the stored packets.
            if (largestAcked > LargestAcked) {
                LargestAcked = largestAcked;
            }

            ObjectList acked = FindAckedPackets(ack);
            if (acked.Count == 0) {
                return false;
            }

            SentPacket sentPacket = (SentPacket)acked[acked.Count - 1];
            // An RTT sample is taken only when the highest acked packet is the ACK's largest and
            // something ack-eliciting was acked. Example: a packet sent at 1000 and acknowledged
            // at 1080 gives a sample of 80.
            if (sentPacket.PacketNumber == ack.GetLargestAcked() && ContainsAckEliciting(acked)) {
                int ackDelay = 0;
                if (sentPacket.IsSpecialPacket()) {
                    // The decoded peer delay is capped at the peer's MaxAckDelay.
                    ackDelay = (int) Math.Min(AckFrame.DecodeAckDelay(ack.AckDelay, lossDetector.Connection.GetPeerAckDelayExponent()), lossDetector.Connection.GetPeerTransportParameters().MaxAckDelay);
                }
                lossDetector.Rtt.UpdateRtt((int)(ackRecvTime - sentPacket.SendTime), ackDelay);
                if (lossDetector.Connection.IsTraceEnabled()) {
	                lossDetector.Connection.Log(lossDetector.Rtt.ToString());
                }
            }

            // Loss is checked after LargestAcked has moved, which lets the packet threshold catch
            // older packets.
            ObjectList lost = DetectLostPackets();
            if (lost.Count > 0) {
                lossDetector.Connection.OnPacketsLost(lost);
            }
            
            lossDetector.Connection.OnPacketsAcked(acked);
            LogPackets("On receive ACK", acked, lost);
            // Always true here, since the empty case has already returned.
            return acked.Count > 0;
        }

        public bool IsPacketAbsent(long packetNumber) {
            // Anything at or below the largest acknowledged number counts as absent without a
            // scan; otherwise the ascending walk stops at the first higher number.
            if (packetNumber <= LargestAcked) {
                return true;
            }
            for (NodeList2.Node p = SentPackets.GetFirst(); p != null; p = p.Next) {
                long number = ((SentPacket)p.Value).PacketNumber;
                if (number == packetNumber) {
                    return false;
                }
                if (number > packetNumber) {
                    return true;
                }
            }
            return true;
        }

        /// <summary>
        /// Detaches and returns the lowest-numbered ack-eliciting packet, or null if there is none.
        /// </summary>
        public SentPacket TakeRetransmittable() {
            // Find the earliest ack-eliciting packet
            for (NodeList2.Node p = SentPackets.GetFirst(); p != null; p = p.Next) {
                var candidate = (SentPacket)p.Value;
                if (candidate.IsAckEliciting) {
                    SentPackets.DetachNode(p);
                    return candidate;
                }
            }
            return null;
        }

        /// <summary>
        /// ACK ranges arrive as start/end pairs with the highest first. Index therefore starts at
        /// the last pair, the lowest range, and moves toward higher ranges while the node walk
        /// moves up through the sent packets. Example: pairs [8,10,3,5] with sent packets 3, 4, 6,
        /// 9 collect 3 and 4, skip 6 as below 8, then collect 9.
        /// </summary>
        public ObjectList FindAckedPackets(AckFrame ack) {
            // Find all ack-elicited frames which are acked by the ack
            ackedPackets.Clear();
            NodeList2.Node node = SentPackets.GetFirst();
            if (node == null) {
                return ackedPackets;
            }
            SentPacket sentPacket = (SentPacket)node.Value;
            int index = ack.AckRanges.Length - 2;
            while (node != null && index >= 0) {
                long lo = ack.AckRanges[index];
                long hi = ack.AckRanges[index + 1];
                if (sentPacket.PacketNumber <= hi && sentPacket.PacketNumber >= lo) {
                    NodeList2.Node firstNode = node;
                    NodeList2.Node lastNode = node;
                    while (node != null && sentPacket.PacketNumber <= hi) {
                        ackedPackets.Add(sentPacket);
                        lastNode = node;
                        node = node.Next;
                        if (node != null) {
                            sentPacket = (SentPacket)node.Value;
                        }
                    }
                    SentPackets.InsertAfter(firstNode, lastNode);
                    index -= 2;
                } else if (sentPacket.PacketNumber > hi) {
                    index -= 2;
                    continue;
                }
                while (node != null && sentPacket.PacketNumber < lo) {
                    node = node.Next;
                    if (node != null) {
                        sentPacket = (SentPacket)node.Value;
                    }
                }
            }
            return ackedPackets;
        }

        public ObjectList DetectLostPackets() {
            // Find all the unack-ed frames which meet packet/time thresholds
            lostPackets.Clear();

            // Cleared first, so a walk that finds no waiting packet leaves this space with no loss
            // time.
            LossTime3 = 0;
            /*
        	 * Let loss_delay be max(kTimeThreshold * max(smoothed_rtt, latest_rtt), kGranularity),
        	 * where kTimeThreshold is 9/8, timer granularity is 1ms
        	 */
            long lossDelay = (long) (TimeThresholdFactor * Math.Max(lossDetector.Rtt.GetLatestRtt(), lossDetector.Rtt.GetSmoothedRtt()));
            lossDelay = Math.Max(lossDelay, 1); // temp value should not be 0

            // Example: a latest RTT of 80 and a smoothed RTT of 100 give lossDelay 112, so at now
            // 5000 any packet sent at or before 4888 is lost by time.
            long lossTime = ArrayUtil.CurrentTimeMillis() - lossDelay;
            NodeList2.Node node = SentPackets.GetFirst();
            while (node != null) {
                NodeList2.Node current = node;
                SentPacket sentPacket = (SentPacket)current.Value;
                node = node.Next;
                // Packets above the largest acknowledged number are never judged here.
                if (sentPacket.PacketNumber > LargestAcked) {
                    break;
                }

                // Packet threshold: a packet is lost once LargestAcked is at least 3 higher, so
                // packet 7 survives LargestAcked 9 but is lost at 10. A surviving packet sent at
                // 4900, with the delay above, sets LossTime3 to 5012.
                if (sentPacket.SendTime <= lossTime || LargestAcked >= sentPacket.PacketNumber + 3) {
                    SentPackets.DetachNode(current);
                    lostPackets.Add(sentPacket);
                    if (sentPacket.SendTime <= lossTime) {
                        if (lossDetector.Connection.IsDebugEnabled()) {
                            lossDetector.LogDebug("Packet lost detected: PktNum(" + sentPacket.PacketNumber + "), " +
                                "Reason: Time threshold exceed. " +
                                "SendTime("+sentPacket.SendTime+"), LossTime(" + lossTime + ")");
                        }
                    } else if (lossDetector.Connection.IsDebugEnabled()) {
                        lossDetector.LogDebug("Packet lost detected: PktNum(" + sentPacket.PacketNumber+ "), " +
                            "Reason: Packet threshold exceed. "
                            + "CurrentAckedPacketNum(" + LargestAcked + ")");
                    }
                } else if (LossTime3 == 0) {
                    LossTime3 = sentPacket.SendTime + lossDelay;
                } else {
                    LossTime3 = Math.Min(LossTime3, sentPacket.SendTime + lossDelay);
                }
            }
            return lostPackets;
        }

        public bool HasSentPackets() {
            return SentPackets.GetFirst() != null;
        }

        /// <summary>
        /// Detaches every stored packet carrying a StreamFrame for the given stream id. The break
        /// keeps a packet with several such frames from being added twice.
        /// </summary>
        public ObjectList TakePacketsForStream(long streamId) {
            ObjectList result = new ObjectList();
            NodeList2.Node node = SentPackets.GetFirst();
            while (node != null) {
                NodeList2.Node current = node;
                node = node.Next;
                SentPacket sentPacket = (SentPacket)current.Value;
                ObjectList frames = sentPacket.GetPacket().GetFrames();
                for (int i = 0; i < frames.Count; i++) {
                    Frame frame = (Frame)frames[i];
                    if (frame is StreamFrame && ((StreamFrame)frame).StreamId == streamId) {
                        result.Add(sentPacket);
                        SentPackets.DetachNode(current);
                        break;
                    }
                }
            }
            return result;
        }

        private bool ContainsAckEliciting(ObjectList packets) {
            for (int i = 0; i < packets.Count; i++) {
                if (((SentPacket)packets[i]).IsAckEliciting) {
                    return true;
                }
            }
            return false;
        }

        private void LogPackets(string message, ObjectList acked, ObjectList lost) {
            if (! lossDetector.Connection.IsDebugEnabled()) {
                return;
            }
            string msg = message;
            msg += ", Acked Packets: [" + FormatPackets(acked) + "]";
            msg += ", Loss Packets: [" + FormatPackets(lost) + "]";
            msg += ", UnAcked Packets: [" + FormatPackets(SentPackets.GetHandle()) + "]";
            lossDetector.LogDebug(msg);
        }

        /// <summary>
        /// Returns EMPTY for a null or empty list, and comma-separated packet numbers otherwise.
        /// </summary>
        private string FormatPackets(ObjectList packets) {
            if (packets == null || packets.Count == 0) {
                return "EMPTY";
            }
            string text = "";
            for (int i = 0; i < packets.Count; i++) {
                SentPacket sentPacket = (SentPacket)packets[i];
                if (i > 0) {
                    text += ",";
                }
                text += sentPacket.PacketNumber;
            }
            return text;
        }
    }
}

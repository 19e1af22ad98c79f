/*
 * Runs loss detection and probe timeouts over three PacketNumberSpace objects, indexed 0, 1 and 2
 * by packet type, with index 2 used as the application space. Sends and acknowledgements are
 * routed to the matching space, and then ResetLossTimer recomputes the single LossDetectionTimer.
 * That timer holds the earliest time-threshold loss time if any space has one, and a probe timeout
 * otherwise. When it fires, OnLossTimeout either declares packets lost in the space with the
 * earliest loss time, or sends a probe and raises PtoCount. PtoCount doubles each later probe
 * duration until a validated acknowledgement or a discarded space resets it.
 */
using App.CertificateStorage;

namespace PdfSigning2 {
    internal class LossDetector {
        public long LastSentTicks;
        public long LastAckTicks;
        public long LastLossTicks;

        internal ConnectionContext Connection;
        internal RttEstimator Rtt;

        /// <summary>
        /// Number of probe timeouts in a row; each step doubles the probe duration in
        /// GetProbeTimeoutAndSpace.
        /// </summary>
        internal int PtoCount;

        /// <summary>
        /// Absolute millisecond deadline, or 0 when disarmed.
        /// </summary>
        internal long LossDetectionTimer = 0;

        private PacketNumberSpace[] spaces = new PacketNumberSpace[3];

        public LossDetector(ConnectionContext mgr) {
            this.Connection = mgr;
            this.Rtt = Connection.GetRttEstimator();

            spaces[0] = new PacketNumberSpace(this);
            spaces[1] = new PacketNumberSpace(this);
            spaces[2] = new PacketNumberSpace(this);
        }

        public void OnPacketSent(Packet frame) {
            // The packet type doubles as the space index, so only types 0 to 2 may reach the
            // lookup below. Packets without ack-eliciting frames are not tracked at all.
            if (!frame.HasAckElicitingFrame() || frame.GetPacketType() < 0) {
                return;
            }

            spaces[frame.GetPacketType()].OnPacketSent(frame);
            // Packets with no retransmittable frames are stored but leave the timer as it was.
            if (frame.HasRetransmittableFrames()) {
                ResetLossTimer();
            }
        }

        public void OnAckFrameReceived(int index, AckFrame ack, long receiveTime) {
            // An ACK that matches no stored packet changes neither the crypto state, nor PtoCount,
            // nor the timer.
            if (!spaces[index].OnAckReceived(ack, receiveTime)) {
                return;
            }
            Connection.GetCryptoState().UpdateAckState(index, true, spaces[index].LargestAcked);
            // The probe count starts over only once the peer's address is validated, so backoff
            // before that keeps growing.
            if (Connection.IsPeerAddressValidated()) {
                PtoCount = 0;
            }
            ResetLossTimer();
        }

        public bool IsPacketAbsentInSpace(int index, long packetNumber) {
            return spaces[index].IsPacketAbsent(packetNumber);
        }

        public SentPacket TakeRetransmittable(int index) {
            return spaces[index].TakeRetransmittable();
        }

        public void ResetLossTimer() {
            long[] lossInfo = GetEarliestLossTime();
            long lossTime = lossInfo[0];
            // A pending time-threshold loss always takes priority over the probe timeout.
            if (lossTime != 0) {
                LossDetectionTimer = lossTime;
            } else {
                if (!HasAckElicitingInFlight()) {
                    if (Connection.IsPeerAddressValidated()) {
                        LossDetectionTimer = 0;
                        return;
                    } // Ignore PTO because address already validated
                }
                // This may return 0 when no space qualifies, for example when only the application
                // space holds packets before the handshake is confirmed; 0 leaves the timer
                // disarmed.
                long[] ptoInfo = GetProbeTimeoutAndSpace();
                LossDetectionTimer = ptoInfo[0];
            }

	        if (Connection.IsDebugEnabled()) {
		        if (lossTime != 0) {
			        LogDebug("Update the LossDetectionTimer to " + LossDetectionTimer + "(Time Threshold Loss Detection)");
		        } else {
			        LogDebug("Update the LossDetectionTimer to " + LossDetectionTimer + "(PTO count(" + PtoCount + "))");
		        }
	        }
        }

        public void OnLossTimeout() {
            long[] lossInfo = GetEarliestLossTime();
            long lossTime = lossInfo[0];
            int index = (int)lossInfo[1];

            // Time-threshold branch: DetectLostPackets also recomputes that space's LossTime3
            // before the timer is reset.
            if (lossTime != 0) {
                ObjectList lost = spaces[index].DetectLostPackets();
                if (lost.Count == 0) {
                    throw new EngineException("BUG: lossPackets.size() == 0");
                }
                Connection.OnPacketsLost(lost);
                if (Connection.IsDebugEnabled()) {
                    LogDebug("Packets lost detected, Reason: Time threshold exceed.");
                }
                ResetLossTimer();
            } else {
                // Nothing is in flight and the address is not yet validated, so a probe still goes
                // out: to space 1 once handshake keys exist, otherwise to space 0.
                if (!HasAckElicitingInFlight()) {
                    if (Connection.IsPeerAddressValidated()) {
                        throw new EngineException("BUG: peerCompletedAddressValidation");
                    }
                    if (HasHandshakeKeys()) {
                        Connection.SendProbe(1, false);
                    } else {
                        Connection.SendProbe(0, false);
                    }
                } else {
                    if (Connection.IsDebugEnabled()) {
                        LogDebug("PTO timeout, Try to send one/two more packets");
                    }
                    long[] ptoInfo = GetProbeTimeoutAndSpace();
                    Connection.SendProbe((int)(ptoInfo[1]), true);
                }

                // Raised after every probe, so with a base of 300 the following durations are 600,
                // 1200 and so on.
                PtoCount++;
                ResetLossTimer();
            }
        }

        /// <summary>
        /// Hands back the old SentPackets contents and restarts the space empty with no loss time,
        /// then resets PtoCount. Space 2 may never be discarded.
        /// </summary>
        public ObjectList DiscardSpace(int index) {
            if (index == 2) {
                throw new EngineException("BUG: discard APP Packet Number Space");
            }

            PacketNumberSpace space = spaces[index];
            ObjectList packets = space.SentPackets.GetHandle();
            space.SentPackets = new SegmentList();
            space.LastAckElicitingSent = 0;
            space.LossTime3 = 0;
            PtoCount = 0;
            ResetLossTimer();
            return packets;
        }

        /// <summary>
        /// Returns {time, index} for the smallest non-zero LossTime3. Example: times 0, 50 and 40
        /// give {40, 2}. When all are 0 the result is {0, 2}, so callers must check the time before
        /// using the index.
        /// </summary>
        private long[] GetEarliestLossTime() {
            int space = 0;
            long lossTime = spaces[0].LossTime3;
            PacketNumberSpace handshakeSpace = spaces[1];
            if (lossTime == 0 || handshakeSpace.LossTime3 != 0 && handshakeSpace.LossTime3 < lossTime) {
                space = 1;
                lossTime = handshakeSpace.LossTime3;
            }

            PacketNumberSpace appSpace = spaces[2];
            if (lossTime == 0 || appSpace.LossTime3 != 0 && appSpace.LossTime3 < lossTime) {
                space = 2;
                lossTime = appSpace.LossTime3;
            }

            return new long[]{lossTime, space};
        }

        private long[] GetProbeTimeoutAndSpace() {
            PacketNumberSpace initialSpace = spaces[0];
            PacketNumberSpace handshakeSpace = spaces[1];
            PacketNumberSpace appSpace = spaces[2];

            // Example: a probe timeout of 300 with PtoCount 2 gives 300 * 4 = 1200.
            long duration = Rtt.GetProbeTimeout(0) * (1 << PtoCount);

            if (!HasAckElicitingInFlight()) {
                if (Connection.IsPeerAddressValidated()) {
                    throw new EngineException("BUG: peerCompletedAddressValidation");
                }
                if (HasHandshakeKeys()) {
                    return new long[]{(ArrayUtil.CurrentTimeMillis() + duration), 1};
                } else {
                    return new long[]{(ArrayUtil.CurrentTimeMillis() + duration), 0};
                }
            }

            long timeout = 0;
            int space = 0;
            // While timeout is still 0, the first space that qualifies is taken; later spaces
            // replace it only with an earlier positive deadline.
            if (initialSpace.HasSentPackets()) {
                long initialTime = initialSpace.LastAckElicitingSent + duration;
                if (timeout == 0 || initialTime > 0 && initialTime < timeout) {
                    timeout = initialTime;
                    space = 0;
                }
            }

            if (handshakeSpace.HasSentPackets()) {
                long handshakeTime = handshakeSpace.LastAckElicitingSent + duration;
                if (timeout == 0 || handshakeTime > 0 && handshakeTime < timeout) {
                    timeout = handshakeTime;
                    space = 1;
                }
            }

            // The application space counts only once the handshake is confirmed, and it adds the
            // peer's MaxAckDelay scaled by the same backoff.
            if (Connection.IsHandshakeConfirmed() && appSpace.HasSentPackets()) {
                long appTime = appSpace.LastAckElicitingSent + duration + Connection.GetPeerTransportParameters().MaxAckDelay * (1 << PtoCount);
                if (timeout == 0 || appTime > 0 && appTime < timeout) {
                    timeout = appTime;
                    space = 2;
                }
            }

            return new long[]{timeout, space};
        }

        private bool HasHandshakeKeys() {
            return Connection.GetCryptoState().GetHandshakeReadKey() != null || Connection.GetCryptoState().GetHandshakeWriteKey() != null;
        }

        /// <summary>
        /// True while any space still holds an entry in SentPackets, whatever frames that entry
        /// carries.
        /// </summary>
        public bool HasAckElicitingInFlight() {
            return spaces[0].HasSentPackets() || spaces[1].HasSentPackets() ||
                spaces[2].HasSentPackets();
        }

        /// <summary>
        /// The argument is compared against StreamFrame.StreamId in space 2.
        /// </summary>
        public ObjectList TakeAppStreamPackets(long offset) {
            return spaces[2].TakePacketsForStream(offset);
        }

        public void LogDebug(string message) {
            Connection.Log("[Send Manager] " + message);
        }
    }
}

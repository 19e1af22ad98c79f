/*
 * Tracks received packets per encryption level, with one AckManager for each of the three levels
 * at indexes 0 to 2. It exposes ACK building, alarm-time lookup and acked-range logging by level.
 * After each received packet it passes that level's largest received number to the connection's
 * crypto state.
 */
namespace PdfSigning
{
    internal class ReceiveManager
    {
        internal ConnectionHost Connection;

        public ReceiveManager(ConnectionHost connection)
        {
            Connection = connection;
            _ackManagers[0] = new AckManager(this);
            _ackManagers[1] = new AckManager(this);
            _ackManagers[2] = new AckManager(this);
        }

        public void ProcessPacket(Packet packet)
        {
            // Packets with a negative level are ignored; a level above 2 would fall outside the
            // array.
            if (packet.GetEncryptionLevel() < 0)
            {
                return;
            }
            _ackManagers[packet.GetEncryptionLevel()].OnPacketReceived(packet);
            Connection.GetCryptoState().UpdateAckState(packet.GetEncryptionLevel(), false, _ackManagers[packet.GetEncryptionLevel()].LargestReceived);
        }

        public AckFrame BuildAck(int level, bool force)
        {
            return _ackManagers[level].BuildAckFrame(force);
        }

        /// <summary>
        /// Returns the earliest positive alarm time across the three levels, or 0 if none is set.
        /// Example: alarms 0, 500 and 300 give 300.
        /// </summary>
        public long GetEarliestLossTime()
        {
            long initial = _ackManagers[0].AckAlarmTime;
            long handshake = _ackManagers[1].AckAlarmTime;
            long application = _ackManagers[2].AckAlarmTime;
            long earliest = long.MaxValue;
            if (initial > 0 && initial < earliest)
            {
                earliest = initial;
            }
            if (handshake > 0 && handshake < earliest)
            {
                earliest = handshake;
            }
            if (application > 0 && application < earliest)
            {
                earliest = application;
            }
            if (earliest != long.MaxValue)
            {
                return earliest;
            }
            return 0L;
        }

        public void ApplyAck(int level, AckFrame ack)
        {
            // Passes the ranges the peer acknowledged to that level's AckManager.
            _ackManagers[level].LogAckedRanges(ack.AckRanges);
        }

        public void LogMessage(string message)
        {
            Connection.Log("[Receive Manager] " + message);
        }

        private AckManager[] _ackManagers = new AckManager[3];
    }
}

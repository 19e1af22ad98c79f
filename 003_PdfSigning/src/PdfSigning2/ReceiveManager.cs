using App.CertificateStorage;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace PdfSigning2
{
	internal class ReceiveManager
	{
		internal ConnectionContext Connection;

		private AckGenerator[] _ackGenerators = new AckGenerator[3];

		public ReceiveManager(ConnectionContext connection)
		{
			Connection = connection;
			_ackGenerators[0] = new AckGenerator(this);
			_ackGenerators[1] = new AckGenerator(this);
			_ackGenerators[2] = new AckGenerator(this);
		}

		public void Enqueue(Packet packet)
		{
			if (packet.GetPacketType() < 0)
			{
				return;
			}
			_ackGenerators[packet.GetPacketType()].OnPacketReceived(packet);
			Connection.GetCryptoState().UpdateAckState(packet.GetPacketType(), false, _ackGenerators[packet.GetPacketType()].LargestReceived);
		}

		public AckFrame GetAckFrame(int packetType, bool force)
		{
			return _ackGenerators[packetType].GenerateAck(force);
		}

		public long GetNextDeadline()
		{
			long initialAlarm = _ackGenerators[0].AckAlarmTime;
			long handshakeAlarm = _ackGenerators[1].AckAlarmTime;
			long appDataAlarm = _ackGenerators[2].AckAlarmTime;
			long earliest = 9223372036854775807L;
			if (initialAlarm > 0L && initialAlarm < earliest)
			{
				earliest = initialAlarm;
			}
			if (handshakeAlarm > 0L && handshakeAlarm < earliest)
			{
				earliest = handshakeAlarm;
			}
			if (appDataAlarm > 0L && appDataAlarm < earliest)
			{
				earliest = appDataAlarm;
			}
			if (earliest != 9223372036854775807L)
			{
				return earliest;
			}
			return 0L;
		}

		public void HandleAckFrame(int packetType, AckFrame ackFrame)
		{
			_ackGenerators[packetType].LogAckedRanges(ackFrame.AckRanges);
		}

		public void Log(string message)
		{
			Connection.Log("[Receive Manager] " + message);
		}
	}
}

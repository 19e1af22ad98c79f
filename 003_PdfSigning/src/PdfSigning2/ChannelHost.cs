namespace PdfSigning2
{
	/// <summary>
	/// The KDC side of a Kerberos exchange: where the requests go (KDC host and port, port 88 by
	/// default), the timeouts of the transport that carries them (see PacketChannel, the TCP
	/// framing), and the reply that transport delivers. Log messages go to the subclass
	/// (KerberosLogger forwards them to the HTTP transport's log).
	/// </summary>
	internal abstract class ChannelHost : RecordingSession
	{
		public const int DefaultKdcPort = 88;

		private string remoteHost = "";
		private int remotePort = DefaultKdcPort;
		private int activityTimeout;
		private int closeTimeout;
		private byte[] reply;

		protected ChannelHost(object owner, object syncRoot)
			: base(syncRoot)
		{
		}

		/// <summary>A message of the given log level, with its type (such as "Kerberos").</summary>
		public abstract void LogError(int level, string message, string logType);

		/// <summary>A message was sent (direction 0) or received (direction 1).</summary>
		public abstract void LogDirection(int direction, string description);

		/// <summary>The KDC.</summary>
		public string GetRemoteHost()
		{
			return remoteHost;
		}

		public void SetRemoteHost(string host)
		{
			remoteHost = host ?? "";
		}

		public int GetRemotePort()
		{
			return remotePort;
		}

		public void SetRemotePort(int port)
		{
			remotePort = port;
		}

		/// <summary>Seconds of inactivity after which the transport closes its connection.</summary>
		public int GetActivityTimeout()
		{
			return activityTimeout;
		}

		public void SetActivityTimeout(int seconds)
		{
			activityTimeout = seconds;
		}

		/// <summary>Seconds the transport lingers on close to flush what it sent.</summary>
		public int GetCloseTimeout()
		{
			return closeTimeout;
		}

		public void SetCloseTimeout(int seconds)
		{
			closeTimeout = seconds;
		}

		/// <summary>
		/// A complete reply from host:port (the transport has removed its framing); it replaces
		/// any earlier reply not yet taken, and waiters are woken.
		/// </summary>
		public void DeliverPacket(byte[] packet, string host, int port)
		{
			lock (SyncRoot)
			{
				reply = packet;
				LogDirection(1, "Received " + packet.Length + " bytes from " + host + ":" + port);
				SystemUtilities.NotifyAllWaiters(SyncRoot);
			}
		}

		/// <summary>
		/// Waits up to the timeout for a delivered reply and takes it (error 201 on timeout).
		/// </summary>
		public byte[] TakeReply()
		{
			lock (SyncRoot)
			{
				ResetTimeoutStart();
				while (reply == null)
				{
					WaitForTimeout();
				}
				byte[] result = reply;
				reply = null;
				return result;
			}
		}

		// Name of a pre-authentication data type (RFC 4120 7.5.2, RFC 6113, RFC 4556), followed
		// by a space.
		internal static string PreAuthTypeName(int type)
		{
			switch (type)
			{
				case 1: return "PA-TGS-REQ ";
				case 2: return "PA-ENC-TIMESTAMP ";
				case 3: return "PA-PW-SALT ";
				case 11: return "PA-ETYPE-INFO ";
				case 16: return "PA-PK-AS-REQ ";
				case 17: return "PA-PK-AS-REP ";
				case 19: return "PA-ETYPE-INFO2 ";
				case 128: return "PA-PAC-REQUEST ";
				case 129: return "PA-FOR-USER ";
				case 133: return "PA-FX-COOKIE ";
				case 136: return "PA-FX-FAST ";
				case 137: return "PA-FX-ERROR ";
				case 138: return "PA-ENCRYPTED-CHALLENGE ";
				case 165: return "PA-SUPPORTED-ENCTYPES ";
				default: return "PA-DATA(" + type + ") ";
			}
		}
	}
}

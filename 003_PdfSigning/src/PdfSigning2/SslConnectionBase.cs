namespace PdfSigning2
{
	using System;
	using System.Net;
	using System.Net.Sockets;
	using System.Threading;

	/// <summary>
	/// A UDP socket: datagrams go to the remote host and port, and each datagram received while
	/// active and accepting data is handed to ForwardData with its source address and port, on a
	/// receive thread that holds the synchronization root. With UseConnection the socket is
	/// connected to the remote host, so only its datagrams arrive.
	/// Each datagram sent or received passes through bandwidthState: OnConnect puts it on the wire
	/// and OnDisconnect takes the next one off, so a subclass can count or throttle the traffic
	/// around the two hooks (see SslConnectionRelay).
	/// </summary>
	internal abstract class SslConnectionBase : RecordingSession
	{
		private const int ErrorNotActive = 1117;
		private const int ErrorWhileActive = 212;

		/// <summary>The datagram being sent, or the one just received.</summary>
		protected internal byte[] bandwidthState;
		/// <summary>Bytes per second allowed in each direction; 0 means unlimited.</summary>
		protected internal long uploadLimit;
		protected internal long downloadLimit;
		/// <summary>Bytes counted towards the current second of each direction.</summary>
		protected internal long uploadCounter;
		protected internal long downloadCounter;
		/// <summary>
		/// While set, received datagrams are meant for this target instead of the writer of the
		/// subclass; nothing in this copy sets it.
		/// </summary>
		protected internal object redirectTarget;

		private Socket socket;
		private Thread receiver;
		private bool active;
		private bool useConnection;
		private bool acceptData = true;
		private string remoteHost = "";
		private int remotePort;
		private string localHost = "";
		private int localPort;
		private EndPoint lastSource;

		protected SslConnectionBase(object owner)
			: base(owner)
		{
		}

		/// <summary>Name of the receive thread.</summary>
		protected abstract string GetLabel();

		/// <summary>A datagram from host:port.</summary>
		public abstract void ForwardData(byte[] data, string host, int port);

		/// <summary>The socket was closed.</summary>
		public abstract void OnClosed();

		/// <summary>Closes the socket and restores the default addresses and modes.</summary>
		public virtual void Reset()
		{
			SetActive(false);
			remoteHost = "";
			remotePort = 0;
			localHost = "";
			localPort = 0;
			useConnection = false;
			acceptData = true;
		}

		/// <summary>Stops the running operation; the subclasses end their pending query here.</summary>
		internal virtual void Cancel()
		{
			SignalInterrupt();
		}

		public override void Interrupt()
		{
			Cancel();
		}

		// Whether the socket is open.
		public bool IsActive()
		{
			return active;
		}

		// Opens (true) or closes (false) the socket.
		public void SetActive(bool value)
		{
			// The receive thread ends by itself once its socket is closed.
			lock (SyncRoot)
			{
				if (value == active)
				{
					return;
				}
				if (value)
				{
					Open();
					return;
				}
				active = false;
				receiver = null;
				try
				{
					socket.Close();
				}
				catch (Exception)
				{
				}
				socket = null;
				OnClosed();
			}
		}

		private void Open()
		{
			IPAddress local = localHost.Length > 0 ? Resolve(localHost) : null;
			IPAddress remote = (useConnection || remoteHost.Length > 0) && local == null ? Resolve(remoteHost) : null;
			AddressFamily family = (local ?? remote ?? IPAddress.Any).AddressFamily;
			Socket s = new Socket(family, SocketType.Dgram, ProtocolType.Udp);
			try
			{
				s.Bind(new IPEndPoint(local ?? (family == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any), localPort));
				if (useConnection)
				{
					s.Connect(new IPEndPoint(remote ?? Resolve(remoteHost), remotePort));
				}
			}
			catch (SocketException e)
			{
				s.Close();
				throw new EngineException(e.ErrorCode, e.Message);
			}
			socket = s;
			active = true;
			receiver = new Thread(Receive);
			receiver.IsBackground = UseDaemonThreads;
			receiver.Name = GetLabel();
			receiver.Start(s);
		}

		private static IPAddress Resolve(string host)
		{
			IPAddress address;
			if (IPAddress.TryParse(host, out address))
			{
				return address;
			}
			try
			{
				IPAddress[] addresses = Dns.GetHostAddresses(host);
				foreach (IPAddress candidate in addresses)
				{
					if (candidate.AddressFamily == AddressFamily.InterNetwork)
					{
						return candidate;
					}
				}
				if (addresses.Length > 0)
				{
					return addresses[0];
				}
			}
			catch (SocketException)
			{
			}
			throw new EngineException(10001, "Could not resolve host name <" + host + ">.");
		}

		/// <summary>
		/// The receive thread: waits for datagrams in 20 ms steps, and hands each one on while
		/// data is accepted. A socket error (such as an ICMP port unreachable) goes to OnError.
		/// </summary>
		private void Receive(object state)
		{
			Socket s = (Socket)state;
			while (true)
			{
				lock (SyncRoot)
				{
					if (socket != s)
					{
						return;
					}
				}
				try
				{
					if (!acceptData || !s.Poll(20000, SelectMode.SelectRead))
					{
						if (!acceptData)
						{
							Thread.Sleep(20);
						}
						continue;
					}
					lock (SyncRoot)
					{
						if (socket != s)
						{
							return;
						}
						OnDisconnect();
						IPEndPoint source = (IPEndPoint)lastSource;
						ForwardData(bandwidthState, source.Address.ToString(), source.Port);
						SystemUtilities.NotifyAllWaiters(SyncRoot);
					}
				}
				catch (ObjectDisposedException)
				{
					return;
				}
				catch (SocketException e)
				{
					lock (SyncRoot)
					{
						if (socket != s)
						{
							return;
						}
						OnError(e.ErrorCode, e.Message);
						SystemUtilities.NotifyAllWaiters(SyncRoot);
					}
				}
			}
		}

		/// <summary>Puts the datagram in bandwidthState on the wire.</summary>
		protected virtual void OnConnect()
		{
			if (useConnection)
			{
				socket.Send(bandwidthState);
			}
			else
			{
				socket.SendTo(bandwidthState, new IPEndPoint(Resolve(remoteHost), remotePort));
			}
		}

		/// <summary>Takes the next datagram off the socket into bandwidthState.</summary>
		protected virtual void OnDisconnect()
		{
			byte[] buffer = new byte[65536];
			EndPoint source = new IPEndPoint(socket.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
			int length = socket.ReceiveFrom(buffer, ref source);
			lastSource = source;
			bandwidthState = StringHelper.SliceBytes(buffer, 0, length);
		}

		/// <summary>Sends one datagram to the remote host and port.</summary>
		public void SendData(byte[] data)
		{
			lock (SyncRoot)
			{
				if (!active)
				{
					throw new EngineException(ErrorNotActive, "Action impossible while not active.");
				}
				bandwidthState = data;
				try
				{
					OnConnect();
				}
				catch (SocketException e)
				{
					throw new EngineException(e.ErrorCode, e.Message);
				}
			}
		}

		public bool GetUseConnection()
		{
			return useConnection;
		}

		public void SetUseConnection(bool value)
		{
			lock (SyncRoot)
			{
				if (active)
				{
					throw new EngineException(ErrorWhileActive, "Action impossible while active.");
				}
				useConnection = value;
			}
		}

		public bool GetAcceptData()
		{
			return acceptData;
		}

		public void SetAcceptData(bool value)
		{
			acceptData = value;
		}

		// The remote host.
		public string GetPeerHost()
		{
			return remoteHost;
		}

		// Sets the remote host; a connected socket must be closed first.
		public void SetPeerHost(string host)
		{
			CheckInactive();
			remoteHost = host ?? "";
		}

		// The remote port.
		public int GetRemotePort()
		{
			return remotePort;
		}

		// Sets the remote port.
		public void SetRemotePort(int port)
		{
			if (port < 0 || port > 65535)
			{
				throw new EngineException(202, "Port number out of range.");
			}
			CheckInactive();
			remotePort = port;
		}

		// The local host the socket binds to ("" for any).
		public string GetLocalHost()
		{
			return localHost;
		}

		// The local port the socket binds to (0 for any).
		public int GetLocalPort()
		{
			return localPort;
		}

		private void CheckInactive()
		{
			if (active && useConnection)
			{
				throw new EngineException(ErrorWhileActive, "Action impossible while active.");
			}
		}
	}
}

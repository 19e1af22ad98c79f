namespace PdfSigning2
{
	using System;
	using System.Collections;
	using System.Net;
	using System.Net.Sockets;
	using System.Threading;
	using App.CertificateStorage;

	/// <summary>
	/// A QUIC version 1 client connection (RFC 9000, 9001, 9002) over UDP, for the HTTP/3 session
	/// that derives from it. It ties together the TLS handshake carried in CRYPTO frames
	/// (TlsHandshake), the packets of the three packet number spaces, acknowledgements
	/// (ReceiveManager), loss detection and probes (LossDetector), congestion and flow control,
	/// and the streams (StreamTable, QuicStream). While connected, a service thread reads the
	/// datagrams, runs the timers and sends what is pending, holding the synchronization root;
	/// stream data and connection events reach the subclass through the abstract hooks.
	/// Obfuscated member names are the ones the subclass calls.
	/// </summary>
	internal abstract class ConnectionContext : RecordingSession
	{
		public const long Version1 = 1;
		private const int ConnectionIdLength = 8;
		private const int DatagramSize = 1200;
		private const int StreamFrameOverhead = 25;
		private const int ErrorAlreadyConnected = 104;
		private const int ErrorTimeout = 201;
		private const int ErrorUnknownStream = 1003;
		private const int ErrorStreamLimit = 1005;
		private const int ErrorProtocol = 1006;
		private const int ErrorWouldBlock = 135;
		private const long TransportNoError = 0;
		private const long TransportProtocolViolation = 10;

		private Socket socket;
		private Thread service;
		private string remoteHost = "";
		private int remotePort;
		private bool connected;
		private bool handshakeComplete;
		private bool handshakeConfirmed;
		private bool handshakeAcked;
		private bool retried;
		private bool serverIdKnown;
		private long lastReceived;
		private long lastSent;

		private TlsHandshake handshake;
		private QuicKeyState keyState;
		private RttEstimator rtt = new RttEstimator();
		private LossDetector lossDetector;
		private ReceiveManager receiver;
		private CongestionController congestion;
		private ConnectionFlowControl flow;
		private StreamTable streams;
		private TransportParameters localParameters;
		private TransportParameters peerParameters;

		private byte[] sourceId = PdfConstants.EmptyBytes;
		private byte[] destinationId = PdfConstants.EmptyBytes;
		private byte[] originalDestinationId = PdfConstants.EmptyBytes;
		private byte[] token = PdfConstants.EmptyBytes;
		private byte[] clientHello;
		private readonly long[] nextPacketNumber = new long[3];
		private readonly ByteBuffer2[] cryptoPending = { new ByteBuffer2(), new ByteBuffer2(), new ByteBuffer2() };
		private readonly long[] cryptoOffset = new long[3];
		private readonly ObjectList[] cryptoLost = { new ObjectList(), new ObjectList(), new ObjectList() };
		private readonly StreamReassembler[] cryptoIn = new StreamReassembler[3];
		private readonly int[] pingPending = new int[3];
		private readonly ObjectList controlFrames = new ObjectList();

		// Settings.
		private string alpn = "";
		private int logLevel;
		private int localBidiLimit = 100;
		private bool keepAlive;
		private int maxCloseDelay;
		private int connectionTimeout;
		private long streamReceiveWindow = 512 * 1024;
		private long maxStreamReceiveWindow = 16 * 1024 * 1024;
		private long connectionReceiveWindow = 786432;
		private long maxConnectionReceiveWindow = 24 * 1024 * 1024;

		protected ConnectionContext(object owner, object syncRoot)
			: base(syncRoot)
		{
		}

		// ------------------------------------------------------------ events for the subclass

		/// <summary>The stream can take more data.</summary>
		public abstract void OnStreamWritable(long streamId);

		/// <summary>Data of the stream, in order.</summary>
		public abstract void OnStreamData(long streamId, byte[] data, int offset, int length);

		/// <summary>The peer finished the stream and all its data was delivered.</summary>
		public abstract void OnStreamClosed(long streamId);

		/// <summary>The peer reset the stream.</summary>
		public abstract void OnStreamAborted(long streamId);

		public abstract void OnWarning(string message);

		/// <summary>The server certificate; accept[0] is the verdict so far and may be changed.</summary>
		public abstract void OnPeerCertificate(byte[] certEncoded, string certSubject, string certIssuer, string status, bool[] accept);

		/// <summary>A socket error while connected.</summary>
		public abstract void OnConnectionError(int code, string description);

		public abstract void OnAddressResolved(string remoteHost, int remotePort, string description);

		/// <summary>The connection is closed; code 0 is a normal close.</summary>
		public abstract void OnConnectionClosed(int code, string description);

		/// <summary>A protocol error ended the connection.</summary>
		public abstract void OnFatalError(int code, string description);

		public abstract void OnQuicLog(int level, string message, string logType);

		// ------------------------------------------------------------ settings

		protected internal override string ProcessOption(SettingsReader option)
		{
			if (option.Is("KeepAlive"))
			{
				if (option.IsQuery()) return keepAlive.ToString();
				keepAlive = option.GetBool();
			}
			else if (option.Is("MaxCloseDelay"))
			{
				if (option.IsQuery()) return maxCloseDelay.ToString();
				maxCloseDelay = option.GetInt();
			}
			else if (option.Is("ConnectionTimeout"))
			{
				if (option.IsQuery()) return connectionTimeout.ToString();
				connectionTimeout = option.GetInt();
			}
			else
			{
				return base.ProcessOption(option);
			}
			return "";
		}

		// Sets the application protocol offered in the handshake (ALPN), such as "h3".
		public void SetApplicationProtocol(string protocol)
		{
			alpn = protocol ?? "";
		}

		// Sets the QUIC log level: 0 none, 1 info, 2 verbose, 3 debug.
		public void SetLogLevel(int level)
		{
			logLevel = level;
		}

		// Sets how many bidirectional streams the peer may open.
		public void SetPeerBidiStreamLimit(int limit)
		{
			localBidiLimit = limit;
			if (streams != null)
			{
				streams.SetBidiStreamLimit(limit);
			}
		}

		// ------------------------------------------------------------ state read by the parts

		public bool IsClient()
		{
			return true;
		}

		public long GetVersion()
		{
			return Version1;
		}

		public string GetRemoteHost()
		{
			return remoteHost;
		}

		public bool IsConnected()
		{
			return connected;
		}

		public TlsHandshake GetHandshake()
		{
			return handshake;
		}

		public QuicKeyState GetCryptoState()
		{
			return keyState;
		}

		public RttEstimator GetRttEstimator()
		{
			return rtt;
		}

		public ConnectionFlowControl GetConnectionFlowControl()
		{
			return flow;
		}

		/// <summary>The initial receive window of a stream.</summary>
		public long GetFlowControlLimit()
		{
			return streamReceiveWindow;
		}

		/// <summary>The size a stream's receive window may grow to.</summary>
		public long GetFlowControlIncrement()
		{
			return maxStreamReceiveWindow;
		}

		/// <summary>The peer's transport parameters, or the defaults before the handshake.</summary>
		public TransportParameters GetPeerTransportParameters()
		{
			if (peerParameters == null)
			{
				peerParameters = new TransportParameters();
			}
			return peerParameters;
		}

		public int GetPeerAckDelayExponent()
		{
			return GetPeerTransportParameters().AckDelayExponent;
		}

		/// <summary>Bytes the connection's flow control lets the streams send.</summary>
		public long GetSendCapacity()
		{
			return flow == null ? 0 : flow.GetSendWindowAvailable();
		}

		/// <summary>Nothing is waiting to be sent, so the congestion window is not what limits us.</summary>
		public bool IsApplicationLimited()
		{
			if (controlFrames.Count > 0)
			{
				return false;
			}
			foreach (QuicStream stream in StreamsSnapshot())
			{
				if (stream.HasPendingData())
				{
					return false;
				}
			}
			return true;
		}

		public bool IsHandshakeConfirmed()
		{
			return handshakeConfirmed;
		}

		/// <summary>The server has seen our address: it acknowledged a Handshake packet, or confirmed the handshake.</summary>
		public bool IsPeerAddressValidated()
		{
			return handshakeConfirmed || handshakeAcked;
		}

		public bool IsLogEnabled()
		{
			return logLevel >= 2;
		}

		public bool IsDebugEnabled()
		{
			return logLevel >= 3;
		}

		public bool IsTraceEnabled()
		{
			return logLevel >= 3;
		}

		public bool IsFlowControlLoggingEnabled()
		{
			return logLevel >= 3;
		}

		public bool IsCongestionLoggingEnabled()
		{
			return logLevel >= 3;
		}

		public void Log(string message)
		{
			if (logLevel >= 3)
			{
				OnQuicLog(3, message, "Info");
			}
		}

		public void LogDebug(string message)
		{
			Log(message);
		}

		public void LogInfo(string message)
		{
			if (logLevel >= 1)
			{
				OnQuicLog(1, message, "Info");
			}
		}

		// ------------------------------------------------------------ callbacks of the parts

		/// <summary>The TLS handshake has outgoing handshake data: Initial level until the handshake keys exist.</summary>
		public void SendCryptoData(byte[] data)
		{
			int level = handshake.HasHandshakeSecrets() ? 1 : 0;
			cryptoPending[level].Append(data);
		}

		public void OnHandshakeComplete()
		{
			handshakeComplete = true;
			handshake.CreateApplicationProtectors();
			peerParameters = handshake.GetRemoteTransportParams() ?? new TransportParameters();
			flow.UpdateSendWindow(peerParameters.InitialMaxData);
			streams.SetPeerBidiLimit(peerParameters.InitialMaxStreamsBidi);
			streams.SetPeerUniLimit(peerParameters.InitialMaxStreamsUni);
			LogInfo("Handshake complete (" + remoteHost + ":" + remotePort + ")");
			SystemUtilities.NotifyAllWaiters(SyncRoot);
		}

		public void FireSslStatus(string message)
		{
			if (logLevel >= 2)
			{
				OnQuicLog(2, "[SSL] " + message, "Info");
			}
		}

		public void FireSslServerAuthentication(byte[] certEncoded, string certSubject, string certIssuer, string status, bool[] accept)
		{
			OnPeerCertificate(certEncoded, certSubject, certIssuer, status, accept);
		}

		/// <summary>A certificate the peer authenticates with, for the same verdict as the server's.</summary>
		public void FireEncryptDocument(string name, byte[] certEncoded, string certSubject, string certIssuer, string status, bool[] accept)
		{
			OnPeerCertificate(certEncoded, certSubject, certIssuer, status, accept);
		}

		public void FireSetOwnerPassword(string user, string password)
		{
			LogInfo("[SSL] Credentials requested for user \"" + user + "\"");
		}

		/// <summary>The peer's connection request (protocol and offered cipher suites), logged.</summary>
		public void FireSetPermissions(string name, string protocol, string cipherSuite, int[] flags, string[] suites, string[] groups, string[] extensions)
		{
			LogInfo("[SSL] Connection request: " + protocol + " " + cipherSuite);
		}

		public void FireReadyToSend(long streamId)
		{
			OnStreamWritable(streamId);
		}

		public void OnPacketInFlight(SentPacket packet)
		{
			congestion.OnPacketSent(packet.Size);
		}

		public void OnPacketsAcked(ObjectList packets)
		{
			congestion.OnPacketsAcked(packets);
			for (int i = 0; i < packets.Count; i++)
			{
				Packet packet = ((SentPacket)packets[i]).GetPacket();
				ObjectList frames = packet.GetFrames();
				for (int j = 0; frames != null && j < frames.Count; j++)
				{
					if (frames[j] is StreamFrame)
					{
						StreamFrame frame = (StreamFrame)frames[j];
						QuicStream stream = streams.GetStream(frame.StreamId);
						if (stream != null)
						{
							stream.OnFrameAcknowledged(frame);
						}
					}
					else if (frames[j] is AckFrame)
					{
						receiver.HandleAckFrame(packet.GetPacketType(), (AckFrame)frames[j]);
					}
				}
			}
		}

		/// <summary>The data of lost packets is queued again; acknowledgements and padding are not.</summary>
		public void OnPacketsLost(ObjectList packets)
		{
			congestion.OnPacketsLost(packets);
			for (int i = 0; i < packets.Count; i++)
			{
				RequeueFrames(((SentPacket)packets[i]).GetPacket());
			}
		}

		private void RequeueFrames(Packet packet)
		{
			int space = packet.GetPacketType();
			ObjectList frames = packet.GetFrames();
			for (int j = 0; frames != null && j < frames.Count; j++)
			{
				Frame frame = (Frame)frames[j];
				if (frame is StreamFrame && ((StreamFrame)frame).Data.Length > 0)
				{
					QuicStream stream = streams.GetStream(((StreamFrame)frame).StreamId);
					if (stream != null)
					{
						stream.OnFrameLost((StreamFrame)frame);
					}
				}
				else if (frame is CryptoFrame)
				{
					cryptoLost[space].Add(frame);
				}
				else if (!(frame is AckFrame) && !(frame is PaddingFrame) && !(frame is PingFrame) && !(frame is ConnectionCloseFrame))
				{
					controlFrames.Add(frame);
				}
			}
		}

		/// <summary>
		/// A probe timeout: the oldest unacknowledged data of the space is sent again, with a PING
		/// when there is none (two probes when twoPackets).
		/// </summary>
		public void SendProbe(int space, bool twoPackets)
		{
			if (!HasWriteKeys(space))
			{
				space = HasWriteKeys(1) ? 1 : 0;
			}
			SentPacket oldest = lossDetector.TakeRetransmittable(space);
			if (oldest != null)
			{
				RequeueFrames(oldest.GetPacket());
			}
			pingPending[space] += twoPackets ? 2 : 1;
			SendPending();
		}

		/// <summary>A receive window is due for an update: MAX_STREAM_DATA or MAX_DATA is queued.</summary>
		public void QueueWindowUpdate(bool stream, long streamId)
		{
			if (stream)
			{
				QuicStream target = streams.GetStream(streamId);
				long limit = target == null ? 0 : target.GetFlowControl().GetWindowUpdate();
				if (limit > 0)
				{
					controlFrames.Add(new MaxStreamDataFrame(streamId, limit));
				}
			}
			else
			{
				long limit = flow.GetWindowUpdate();
				if (limit > 0)
				{
					controlFrames.Add(new MaxDataFrame(limit));
				}
			}
		}

		public void NotifyCongestionEvent()
		{
			Log("Congestion event: the congestion window was reduced");
		}

		/// <summary>The keys of the space are gone: its unacknowledged packets and pending handshake data are dropped.</summary>
		internal void OnKeysDiscarded(int space)
		{
			congestion.OnPacketsDiscarded(lossDetector.DiscardSpace(space));
			cryptoPending[space].Clear();
			cryptoLost[space].Clear();
			pingPending[space] = 0;
			LogInfo("Discarded the " + (space == 0 ? "Initial" : "Handshake") + " keys");
		}

		// ------------------------------------------------------------ connection

		// Connects to host:port and completes the handshake, within the connection timeout (or
		// the timeout) in seconds.
		public void ConnectTo(string host, int port)
		{
			lock (SyncRoot)
			{
				if (connected)
				{
					throw new EngineException(ErrorAlreadyConnected, "Already connected.");
				}
				remoteHost = host ?? "";
				remotePort = port;
				IPAddress address = Resolve(remoteHost);
				OnAddressResolved(remoteHost, remotePort, "Resolved to " + address);
				Socket s = new Socket(address.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
				try
				{
					s.Connect(new IPEndPoint(address, port));
				}
				catch (SocketException e)
				{
					s.Close();
					throw new EngineException(e.ErrorCode, e.Message);
				}
				StartSession(s);
				int seconds = connectionTimeout > 0 ? connectionTimeout : TimeoutCount;
				long deadline = seconds > 0 ? ArrayUtil.CurrentTimeMillis() + seconds * 1000L : 0;
				while (!handshakeComplete)
				{
					if (!connected)
					{
						ThrowPendingError();
						throw new EngineException(ErrorProtocol, "The connection closed during the handshake.");
					}
					if (deadline != 0 && ArrayUtil.CurrentTimeMillis() >= deadline)
					{
						Shutdown(TransportNoError, "Handshake timeout", true);
						throw new EngineException(ErrorTimeout, "Timeout.");
					}
					SystemUtilities.WaitOnMonitorWithTimeout(SyncRoot, 20);
					ThrowPendingError();
				}
			}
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

		/// <summary>New connection state, the ClientHello in the first Initial packet, and the service thread.</summary>
		private void StartSession(Socket s)
		{
			socket = s;
			connected = true;
			handshakeComplete = handshakeConfirmed = handshakeAcked = retried = serverIdKnown = false;
			PendingException = null;
			rtt = new RttEstimator();
			keyState = new QuicKeyState(this);
			lossDetector = new LossDetector(this);
			receiver = new ReceiveManager(this);
			congestion = new CongestionController(this);
			flow = new ConnectionFlowControl(this, connectionReceiveWindow, maxConnectionReceiveWindow);
			streams = new StreamTable(this);
			streams.SetBidiStreamLimit(localBidiLimit);
			peerParameters = null;
			for (int i = 0; i < 3; i++)
			{
				nextPacketNumber[i] = 0;
				cryptoPending[i].Clear();
				cryptoOffset[i] = 0;
				cryptoLost[i].Clear();
				cryptoIn[i] = new StreamReassembler();
				pingPending[i] = 0;
			}
			controlFrames.Clear();

			sourceId = CryptoProvider.GenerateRandomBytes(ConnectionIdLength);
			destinationId = CryptoProvider.GenerateRandomBytes(ConnectionIdLength);
			originalDestinationId = destinationId;
			handshake = new TlsHandshake(this);
			handshake.SetServerName(alpn);
			handshake.DeriveTrafficSecrets(destinationId);
			localParameters = new TransportParameters();
			localParameters.InitialSourceConnectionId = sourceId;
			localParameters.InitialMaxStreamsBidi = localBidiLimit;
			localParameters.InitialMaxStreamDataBidiLocal = (int)streamReceiveWindow;
			localParameters.InitialMaxStreamDataBidiRemote = (int)streamReceiveWindow;
			localParameters.InitialMaxStreamDataUni = (int)streamReceiveWindow;
			localParameters.InitialMaxData = (int)connectionReceiveWindow;
			streams.SetUniStreamLimit(localParameters.InitialMaxStreamsUni);
			clientHello = handshake.BuildClientHello(localParameters);
			if (clientHello == null)
			{
				Shutdown(TransportNoError, "", false);
				throw new EngineException(ErrorProtocol, "Could not build the TLS ClientHello.");
			}
			cryptoPending[0].Append(clientHello);
			lastReceived = ArrayUtil.CurrentTimeMillis();
			LogInfo("Connecting to " + remoteHost + ":" + remotePort);
			SendPending();
			service = new Thread(Serve);
			service.IsBackground = UseDaemonThreads;
			service.Name = "QUIC " + remoteHost;
			service.Start(s);
		}

		// Closes the connection with a CONNECTION_CLOSE (no error), after waiting up to
		// MaxCloseDelay seconds for data in flight to be acknowledged.
		public void CloseConnection()
		{
			lock (SyncRoot)
			{
				if (!connected)
				{
					return;
				}
				long deadline = ArrayUtil.CurrentTimeMillis() + maxCloseDelay * 1000L;
				while (connected && maxCloseDelay > 0 && lossDetector.HasAckElicitingInFlight() && ArrayUtil.CurrentTimeMillis() < deadline)
				{
					SystemUtilities.WaitOnMonitorWithTimeout(SyncRoot, 20);
				}
				if (connected)
				{
					Shutdown(TransportNoError, "", true);
					OnConnectionClosed(0, "Connection closed.");
				}
			}
		}

		/// <summary>
		/// Ends the connection: with sendClose, a CONNECTION_CLOSE goes out in the highest space
		/// that has keys; the socket closes and all streams end.
		/// </summary>
		private void Shutdown(long errorCode, string reason, bool sendClose)
		{
			if (sendClose && socket != null)
			{
				for (int space = 2; space >= 0; space--)
				{
					if (HasWriteKeys(space))
					{
						ObjectList frames = new ObjectList();
						// An error in the handshake spaces is a transport close; after it, an
						// application close.
						frames.Add(new ConnectionCloseFrame(space == 2 && errorCode == TransportNoError ? 29 : 28, errorCode, reason, space == 2 && errorCode == TransportNoError ? 0 : 1));
						try
						{
							SendPacket(space, frames);
						}
						catch (Exception)
						{
						}
						break;
					}
				}
			}
			connected = false;
			if (socket != null)
			{
				try
				{
					socket.Close();
				}
				catch (Exception)
				{
				}
				socket = null;
			}
			service = null;
			if (streams != null)
			{
				streams.CloseAllStreams();
			}
			SystemUtilities.NotifyAllWaiters(SyncRoot);
		}

		/// <summary>A protocol or socket error ends the connection and is kept for the waiting call.</summary>
		private void Fail(int code, string message, bool socketError)
		{
			if (!connected)
			{
				return;
			}
			Shutdown(TransportProtocolViolation, message, !socketError);
			SetLastError(new EngineException(code, message));
			if (socketError)
			{
				OnConnectionError(code, message);
			}
			else
			{
				OnFatalError(code, message);
			}
			OnConnectionClosed(code, message);
		}

		/// <summary>
		/// The service thread: waits for datagrams in 10 ms steps and, holding the root, handles
		/// them, the timers and what is pending to send.
		/// </summary>
		private void Serve(object state)
		{
			Socket s = (Socket)state;
			byte[] buffer = new byte[65536];
			while (true)
			{
				bool readable;
				try
				{
					readable = s.Poll(10000, SelectMode.SelectRead);
				}
				catch (ObjectDisposedException)
				{
					return;
				}
				catch (SocketException)
				{
					readable = false;
				}
				lock (SyncRoot)
				{
					if (socket != s)
					{
						return;
					}
					try
					{
						while (readable)
						{
							int length = s.Receive(buffer);
							ProcessDatagram(StringHelper.SliceBytes(buffer, 0, length));
							if (socket != s)
							{
								return;
							}
							readable = s.Available > 0;
						}
						RunTimers();
						SendPending();
					}
					catch (SocketException e)
					{
						Fail(e.ErrorCode, e.Message, true);
					}
					catch (EngineException e)
					{
						Fail(e.GetCode(), e.GetDescription(), false);
					}
					SystemUtilities.NotifyAllWaiters(SyncRoot);
				}
			}
		}

		/// <summary>Loss and probe timeouts, the idle timeout and keep-alive PINGs.</summary>
		private void RunTimers()
		{
			long now = ArrayUtil.CurrentTimeMillis();
			if (lossDetector.LossDetectionTimer != 0 && lossDetector.LossDetectionTimer <= now)
			{
				lossDetector.OnLossTimeout();
			}
			long idle = localParameters.MaxIdleTimeout;
			if (peerParameters != null && peerParameters.MaxIdleTimeout > 0 && peerParameters.MaxIdleTimeout < idle)
			{
				idle = peerParameters.MaxIdleTimeout;
			}
			if (idle > 0 && now - lastReceived > idle)
			{
				Shutdown(TransportNoError, "", false);
				OnConnectionClosed(0, "Idle timeout.");
				return;
			}
			if (keepAlive && handshakeComplete && idle > 0 && now - lastSent > idle / 2)
			{
				pingPending[2]++;
			}
		}

		// ------------------------------------------------------------ receiving

		/// <summary>One datagram: its coalesced packets in order; a packet that cannot be opened ends it.</summary>
		private void ProcessDatagram(byte[] data)
		{
			VarIntBuffer buffer = new VarIntBuffer(data);
			while (buffer.GetRemainingLength() > 0 && connected)
			{
				Packet packet;
				try
				{
					packet = Packet.ParsePacket(buffer, handshake);
				}
				catch (Exception e)
				{
					OnWarning("Dropped a packet that could not be read: " + EngineException.GetErrorMessage(e));
					return;
				}
				if (IsDebugEnabled())
				{
					Log("Received " + packet);
				}
				if (packet is VersionNegotiationPacket)
				{
					if (!serverIdKnown)
					{
						Fail(ErrorProtocol, "The server does not support QUIC version 1.", false);
					}
					return;
				}
				if (packet is RetryPacket)
				{
					HandleRetry((RetryPacket)packet);
					return;
				}
				ProcessPacket(packet);
			}
		}

		/// <summary>
		/// A Retry (RFC 9000 17.2.5): the ClientHello goes again with the token, to the connection
		/// id the server chose. Only the first valid Retry counts.
		/// </summary>
		private void HandleRetry(RetryPacket retry)
		{
			if (retried || serverIdKnown)
			{
				return;
			}
			byte[] tag = handshake.ComputeIntegrityTag(originalDestinationId, retry.GetRetryHeaderBytes());
			if (!ByteBuffer2.AreEqual(tag, retry.GetIntegrityTag()))
			{
				OnWarning("Dropped a Retry packet with a wrong integrity tag.");
				return;
			}
			retried = true;
			token = retry.GetToken();
			destinationId = retry.GetSourceConnectionId();
			handshake.DeriveTrafficSecrets(destinationId);
			congestion.OnPacketsDiscarded(lossDetector.DiscardSpace(0));
			cryptoLost[0].Clear();
			cryptoPending[0].Clear();
			cryptoPending[0].Append(clientHello);
			cryptoOffset[0] = 0;
			LogInfo("Retry: the connection continues with the server's token");
		}

		private void ProcessPacket(Packet packet)
		{
			int space = packet.GetPacketType();
			if (space < 0 || keyState.IsDiscarded(space))
			{
				return;
			}
			lastReceived = ArrayUtil.CurrentTimeMillis();
			if (packet is LongHeaderPacket && !serverIdKnown)
			{
				// The client continues with the connection id the server chose (RFC 9000 7.2).
				destinationId = ((LongHeaderPacket)packet).GetSourceConnectionId();
				serverIdKnown = true;
			}
			if (packet.GetPacketNumber() > keyState.GetLargestReceived(space))
			{
				handshake.SetProtectorPacketNumber(space, false, packet.GetPacketNumber());
			}
			receiver.Enqueue(packet);
			ObjectList frames = packet.GetFrames();
			for (int i = 0; frames != null && i < frames.Count && connected; i++)
			{
				ProcessFrame(space, (Frame)frames[i]);
			}
		}

		private void ProcessFrame(int space, Frame frame)
		{
			if (frame is AckFrame)
			{
				lossDetector.OnAckFrameReceived(space, (AckFrame)frame, ArrayUtil.CurrentTimeMillis());
				if (space == 1)
				{
					handshakeAcked = true;
				}
			}
			else if (frame is CryptoFrame)
			{
				CryptoFrame crypto = (CryptoFrame)frame;
				cryptoIn[space].Receive(crypto.Offset, crypto.Data);
				byte[] data = cryptoIn[space].GetAssembledData();
				if (data != null && data.Length > 0)
				{
					handshake.FeedTlsData(data);
					if (handshake.HasHandshakeSecrets())
					{
						handshake.CreateHandshakeProtectors();
					}
				}
			}
			else if (frame is StreamFrame)
			{
				ReceiveStreamFrame((StreamFrame)frame);
			}
			else if (frame is MaxDataFrame)
			{
				flow.UpdateSendWindow(((MaxDataFrame)frame).MaxData);
			}
			else if (frame is MaxStreamDataFrame)
			{
				MaxStreamDataFrame update = (MaxStreamDataFrame)frame;
				QuicStream stream = streams.GetStream(update.StreamId);
				if (stream != null)
				{
					stream.GetFlowControl().UpdateSendWindow(update.MaxStreamData);
				}
			}
			else if (frame is MaxStreamsFrame)
			{
				MaxStreamsFrame limit = (MaxStreamsFrame)frame;
				if (limit.GetFrameType() == Frame.MaxStreamsBidiFrameType)
				{
					streams.SetPeerBidiLimit(Math.Max(streams.GetPeerBidiLimit(), limit.MaxStreams));
				}
				else
				{
					streams.SetPeerUniLimit(Math.Max(streams.GetPeerUniLimit(), limit.MaxStreams));
				}
			}
			else if (frame is ResetStreamFrame)
			{
				QuicStream stream = streams.GetStream(((ResetStreamFrame)frame).StreamId);
				if (stream != null)
				{
					stream.HandleResetStream((ResetStreamFrame)frame);
					OnStreamAborted(stream.GetStreamId());
				}
			}
			else if (frame is StopSendingFrame)
			{
				QuicStream stream = streams.GetStream(((StopSendingFrame)frame).StreamId);
				if (stream != null)
				{
					stream.HandleStopSending((StopSendingFrame)frame);
				}
			}
			else if (frame is PathChallengeFrame)
			{
				controlFrames.Add(new PathResponseFrame(((PathChallengeFrame)frame).Data));
			}
			else if (frame is NewTokenFrame)
			{
				token = ((NewTokenFrame)frame).Token;
			}
			else if (frame is HandshakeDoneFrame)
			{
				handshakeConfirmed = true;
				keyState.DiscardHandshakeKeys();
			}
			else if (frame is ConnectionCloseFrame)
			{
				ConnectionCloseFrame close = (ConnectionCloseFrame)frame;
				Shutdown(TransportNoError, "", false);
				OnConnectionClosed((int)close.ErrorCode, close.GetErrorDescription());
			}
		}

		/// <summary>
		/// Stream data in order to the subclass; a stream the server opens is created on its
		/// first frame, and a finished stream is closed once its data is delivered.
		/// </summary>
		private void ReceiveStreamFrame(StreamFrame frame)
		{
			QuicStream stream = streams.GetStream(frame.StreamId);
			if (stream == null)
			{
				// Odd ids are server-initiated; an even id no longer in the table is a closed stream of ours.
				if ((frame.StreamId & 1) == 0 || streams.IsStreamClosed(frame.StreamId))
				{
					return;
				}
				stream = streams.CreateStreamWithId(frame.StreamId);
				if (stream == null)
				{
					throw new EngineException(ErrorStreamLimit, "The server opened more streams than allowed (stream " + frame.StreamId + ").");
				}
			}
			long offset = frame.HasOffset() ? frame.Offset : 0;
			stream.GetFlowControl().ReceiveStreamData(offset + frame.Data.Length, frame.IsFin());
			byte[] data = stream.ReadReceived(frame);
			if (data != null && data.Length > 0)
			{
				stream.GetFlowControl().AddBytesRead(data.Length);
				OnStreamData(frame.StreamId, data, 0, data.Length);
			}
			if (stream.IsFinReceived() && streams.GetStream(frame.StreamId) != null)
			{
				stream.GetFlowControl().SyncConnectionBytesRead();
				streams.MarkStreamClosed(frame.StreamId);
				OnStreamClosed(frame.StreamId);
			}
		}

		// ------------------------------------------------------------ streams

		// Opens a unidirectional stream of ours and returns its id.
		public long OpenUniStream()
		{
			return OpenStream(false);
		}

		// Opens a bidirectional stream and returns its id.
		public long OpenBidiStream()
		{
			return OpenStream(true);
		}

		private long OpenStream(bool bidirectional)
		{
			lock (SyncRoot)
			{
				CheckConnected();
				QuicStream stream = streams.CreateStream(bidirectional, true);
				if (stream == null)
				{
					throw new EngineException(ErrorStreamLimit, "The server allows no more " + (bidirectional ? "bidirectional" : "unidirectional") + " streams.");
				}
				return stream.GetStreamId();
			}
		}

		// The stream with that id, or null once it is closed.
		public QuicStream FindStream(long streamId)
		{
			return streams == null ? null : streams.GetStream(streamId);
		}

		// Writes data to the stream (with fin, the last of it), waiting while the windows are
		// full, within the timeout.
		public void WriteStream(long streamId, byte[] data, int offset, int length, bool fin)
		{
			lock (SyncRoot)
			{
				CheckConnected();
				QuicStream stream = streams.GetStream(streamId);
				if (stream == null)
				{
					throw new EngineException(ErrorUnknownStream, "Unknown stream " + streamId + ".");
				}
				long deadline = TimeoutCount > 0 ? ArrayUtil.CurrentTimeMillis() + TimeoutCount * 1000L : 0;
				while (true)
				{
					try
					{
						stream.Write(data, offset, length, fin);
						break;
					}
					catch (EngineException e)
					{
						if (e.GetCode() != ErrorWouldBlock)
						{
							throw;
						}
					}
					offset += stream.GetLastWriteLength();
					length -= stream.GetLastWriteLength();
					SendPending();
					if (deadline != 0 && ArrayUtil.CurrentTimeMillis() >= deadline)
					{
						throw new EngineException(ErrorTimeout, "Timeout.");
					}
					SystemUtilities.WaitOnMonitorWithTimeout(SyncRoot, 20);
					ThrowPendingError();
					CheckConnected();
				}
				SendPending();
			}
		}

		// Closes the stream with the error code: its unsent data is dropped and RESET_STREAM and
		// STOP_SENDING tell the server, as far as the stream's direction needs them.
		public void AbortStream(long streamId, long errorCode)
		{
			lock (SyncRoot)
			{
				QuicStream stream = FindStream(streamId);
				if (stream == null || !connected)
				{
					return;
				}
				stream.AbortWithError(errorCode);
				ObjectList frames = stream.CollectPendingFrames();
				for (int i = 0; i < frames.Count; i++)
				{
					controlFrames.Add(frames[i]);
				}
				stream.GetFlowControl().SyncConnectionBytesRead();
				streams.MarkStreamClosed(streamId);
				SendPending();
			}
		}

		private void CheckConnected()
		{
			if (!connected)
			{
				throw new EngineException(SecureTcpClient.ErrorNotConnected, "Action impossible while not connected.");
			}
		}

		private ArrayList StreamsSnapshot()
		{
			ArrayList list = new ArrayList();
			if (streams != null)
			{
				lock (streams.GetStreamTable().SyncRoot)
				{
					list.AddRange(streams.GetStreamTable().Values);
				}
			}
			return list;
		}

		// ------------------------------------------------------------ sending

		private bool HasWriteKeys(int space)
		{
			if (handshake == null || keyState.IsDiscarded(space))
			{
				return false;
			}
			switch (space)
			{
				case 0: return handshake.GetClientInitialProtector() != null;
				case 1: return handshake.GetClientHandshakeProtector() != null;
				default: return handshakeComplete && handshake.GetClientAppProtector() != null;
			}
		}

		/// <summary>
		/// Sends what is pending in each space with keys, a packet per datagram: acknowledgements
		/// (when due, or with other frames), handshake data, and in the application space the
		/// control frames and stream data the congestion window allows.
		/// </summary>
		private void SendPending()
		{
			for (int space = 0; space < 3 && connected; space++)
			{
				if (!HasWriteKeys(space))
				{
					continue;
				}
				while (connected)
				{
					int budget = DatagramSize - (space == 2 ? 29 : 45 + (space == 0 ? 8 + token.Length : 0));
					ObjectList frames = new ObjectList();
					budget -= TakeCryptoFrames(space, frames, budget);
					if (space == 2)
					{
						budget -= TakeControlFrames(frames, budget);
						if (congestion.GetAvailableWindow() > 0)
						{
							budget -= TakeStreamFrames(frames, budget);
						}
					}
					if (pingPending[space] > 0 && frames.Count == 0)
					{
						pingPending[space]--;
						frames.Add(new PingFrame());
					}
					AckFrame ack = receiver.GetAckFrame(space, frames.Count == 0);
					if (ack != null)
					{
						frames.Insert(0, ack);
					}
					if (frames.Count == 0)
					{
						break;
					}
					SendPacket(space, frames);
				}
			}
		}

		private int TakeCryptoFrames(int space, ObjectList frames, int budget)
		{
			int used = 0;
			for (int i = 0; i < cryptoLost[space].Count; i++)
			{
				CryptoFrame lost = (CryptoFrame)cryptoLost[space][i];
				int size = lost.GetWireLength();
				if (used + size > budget)
				{
					break;
				}
				frames.Add(lost);
				cryptoLost[space].RemoveAt(i--);
				used += size;
			}
			int room = budget - used - 17;
			if (cryptoPending[space].Length() > 0 && room > 0)
			{
				int count = Math.Min(room, cryptoPending[space].Length());
				CryptoFrame frame = new CryptoFrame(cryptoOffset[space], cryptoPending[space].GetRange(0, count));
				cryptoPending[space].Remove(0, count);
				cryptoOffset[space] += count;
				frames.Add(frame);
				used += frame.GetWireLength();
			}
			return used;
		}

		private int TakeControlFrames(ObjectList frames, int budget)
		{
			int used = 0;
			while (controlFrames.Count > 0)
			{
				Frame frame = (Frame)controlFrames[0];
				int size = frame.GetWireLength();
				if (used + size > budget)
				{
					break;
				}
				frames.Add(frame);
				controlFrames.RemoveAt(0);
				used += size;
			}
			return used;
		}

		private int TakeStreamFrames(ObjectList frames, int budget)
		{
			int used = 0;
			foreach (QuicStream stream in StreamsSnapshot())
			{
				if (!stream.HasPendingData())
				{
					continue;
				}
				StreamFlowControl streamFlow = stream.GetFlowControl();
				if (streamFlow.GetSendWindowAvailable() <= 0)
				{
					if (streamFlow.TryUpdateBlockedOffset())
					{
						controlFrames.Add(new StreamDataBlockedFrame(stream.GetStreamId(), streamFlow.GetBlockedOffset()));
					}
					continue;
				}
				int room = budget - used - StreamFrameOverhead;
				if (room <= 0)
				{
					break;
				}
				StreamFrame frame = stream.DequeueFrame(room);
				if (frame != null)
				{
					frames.Add(frame);
					used += frame.GetWireLength();
				}
			}
			return used;
		}

		/// <summary>
		/// Numbers, protects and sends one packet; Initial packets are padded to the 1200 bytes a
		/// client's first datagrams need.
		/// </summary>
		private void SendPacket(int space, ObjectList frames)
		{
			Packet packet;
			if (space == 0)
			{
				InitialPacket initial = new InitialPacket(Version1);
				initial.SetSourceConnectionId(sourceId);
				initial.SetDestinationConnectionId(destinationId);
				initial.SetToken(token);
				packet = initial;
			}
			else if (space == 1)
			{
				HandshakePacket handshakePacket = new HandshakePacket(Version1);
				handshakePacket.SetSourceConnectionId(sourceId);
				handshakePacket.SetDestinationConnectionId(destinationId);
				packet = handshakePacket;
			}
			else
			{
				ShortHeaderPacket shortPacket = new ShortHeaderPacket();
				shortPacket.SetDestinationConnectionId(destinationId);
				packet = shortPacket;
			}
			int payload = 0;
			for (int i = 0; i < frames.Count; i++)
			{
				packet.AddFrame((Frame)frames[i]);
				payload += ((Frame)frames[i]).GetWireLength();
			}
			// Header protection samples 16 bytes from 4 bytes past the packet number, so short
			// payloads are padded (RFC 9001 5.4.2).
			if (payload < 4)
			{
				packet.AddFrame(new PaddingFrame(4 - payload));
			}
			packet.SetPacketNumber(nextPacketNumber[space]++);
			handshake.SetProtectorPacketNumber(space, true, keyState.GetLargestAcked(space));
			VarIntBuffer buffer = new VarIntBuffer();
			packet.WriteTo(buffer, handshake);
			if (space == 0 && buffer.GetDataLength() < DatagramSize)
			{
				packet.AddFrame(new PaddingFrame(DatagramSize - buffer.GetDataLength()));
				buffer = new VarIntBuffer();
				packet.WriteTo(buffer, handshake);
			}
			socket.Send(buffer.ToArray());
			lastSent = ArrayUtil.CurrentTimeMillis();
			if (IsDebugEnabled())
			{
				Log("Sent " + packet);
			}
			lossDetector.OnPacketSent(packet);
		}
	}
}

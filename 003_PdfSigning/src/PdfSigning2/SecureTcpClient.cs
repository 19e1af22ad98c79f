/*
 * Connects a TCP client to a remote host, either directly or through a proxy, optionally runs TLS
 * over the link, and passes received bytes on as events or as bounded text reads. The proxy can be
 * an HTTP CONNECT tunnel with basic, digest, NTLM or Negotiate authentication, or a SOCKS4,
 * SOCKS4a or SOCKS5 server. SetConnected and ChangeConnection move connectionState to Connecting
 * and ask TcpConnection to open the socket. TcpConnection then calls back OnConnected and
 * OnDataArrived, which run the proxy handshake until CompleteConnection hands over to
 * StartSession. StartSession may negotiate TLS through NegotiateSsl, and SetConnectionResult
 * finally marks the state Connected. Blocking calls poll WaitForTimeout until the state changes,
 * and callbacks that arrive on a thread other than CurrentThread are queued in deferredCall and
 * replayed on the owning thread. Settings can also be read and written by name through
 * ProcessOption.
 */
using System;
using System.Collections;
using App.CertificateStorage;
using nsoftware.Sys.Internal.Public;
using PdfSigning2;
namespace PdfSigning2
{
#pragma warning disable 1591

/// <summary>
/// Members such as SyncRoot, CurrentThread, TimeoutCount, TimeoutStart, PendingException,
/// SynchronizeEvents and securityFlags are inherited from RecordingSession. Every network operation
/// goes through the single TcpConnection held in connection.
/// </summary>
internal class SecureTcpClient : RecordingSession, ISslEvents
{
	/// <summary>
	/// Numeric codes carried by the EngineException instances thrown here, so callers can tell
	/// failures apart through GetCode().
	/// </summary>
	public const int ErrorRemotePortBusy = 100;
	public const int ErrorRemoteHostBusy = 101;
	public const int ErrorProxyBusy = 102;
	public const int ErrorAlreadyConnected = 104;
	public const int ErrorLocalPortBusy = 106;
	public const int ErrorLocalHostBusy = 107;
	public const int ErrorSslBusy = 109;
	public const int ErrorConfigBusy = 112;
	public const int ErrorTlsBusy = 113;
	public const int ErrorSocketBusy = 116;
	public const int ErrorTimeoutBusy = 117;
	public const int ErrorSslNotSupported = 135;
	public const int ErrorFirewallUnsupported = 143;
	public const int ErrorInvalidState = 211;
	public const int ErrorWhileConnected = 212;
	public const int ErrorCertNoPrivateKey = 223;
	public const int ErrorCertUnsupported = 276;
	public const int ErrorCertNoX509 = 281;
	public const int ErrorCertChainInvalid = 282;
	/// <summary>
	/// Converts the seconds given to NegotiateSsl into the millisecond deadline it waits against.
	/// </summary>
	public const int MillisecondsPerSecond = 1000;
	public const int ErrorAlreadyConnecting = 1105;
	public const int ErrorNotConnected = 1117;
	public const int ErrorReadBusy = 1118;
	public const int ErrorWriteBusy = 1120;
	public const int ErrorStreamLimit = 13001;
	public const int ErrorStreamBusy = 13003;
	public const int ErrorConnectionClosed = 32000;
	public const int ErrorFirewall = 118;
	/// <summary>
	/// Small integers compared against sslStartMode, activeConnectionMode, sslProviderKind,
	/// negotiationStep and firewall types. Their meaning depends on which of those fields they are
	/// compared with.
	/// </summary>
	public const int ModeNone = 0;
	public const int ModeOne = 1;
	public const int ModeTwo = 2;
	public const int ModeThree = 3;
	public const int ModeFour = 4;
	public const int ModeFive = 5;
	public const int ModeEight = 8;
	/// <summary>
	/// Number of string pieces that HandleNtlmReply joins to build the authenticated CONNECT
	/// request.
	/// </summary>
	public const int ConnectRequestPartCount = 11;
	public const int StageNone = 0;
	public const int StageOne = 1;
	public const int StageTwo = 2;
	public const int StageTen = 10;
	public const int StageSeven = 7;
	public const int ReplyNone = 0;
	public const int ReplyOne = 1;
	public const int ReplyTwo = 2;
	public const int ReplyThree = 3;
	public const int ReplyFortyTwo = 42;
	const byte ConnectCommand = 1;
	const byte DomainAddressType = 3;
	/// <summary>
	/// connectionState moves from Disconnected to Connecting to Connected, then through
	/// Disconnecting back to Disconnected. Endpoint and proxy setters refuse changes unless the
	/// state is Disconnected or Disconnecting.
	/// </summary>
	const int StateDisconnected = 0;
	const int StateConnecting = 1;
	const int StateConnected = 2;
	const int StateDisconnecting = 3;
	const int TunnelStepNone = 0;
	const int TunnelStepSent = 1;
	const int TunnelStepHeaders = 2;
	const int TunnelStepBody = 3;
	const int TunnelStepAuth = 4;
	const int SocksStepNone = 0;
	const int SocksStepGreeting = 1;
	const int SocksStepAuth = 2;
	const int SocksStepRequest = 3;
	const int SocksStepAddress = 4;
	const int SocksStepDone = 5;
	const int SocksStepFailed = 6;
	const int DigestStepNone = 0;
	const int DigestStepStatus = 1;
	const int DigestStepHeaders = 2;
	const int DigestStepBody = 3;
	const int DigestStepAuthorize = 4;
	const int DigestStepReply = 5;
	const int DigestStepDone = 6;
	const int DigestStepChunk = 7;
	const int WaitModeBlocking = 1;
	const int WaitModeAsync = 2;
	const string HttpVersion = "HTTP/1.0";
	/// <summary>
	/// SOCKS4 reply code for "request granted". It is also the base that is subtracted from a reply
	/// code to index Socks4Errors.
	/// </summary>
	const int Socks4Granted = 90;
	/// <summary>
	/// Holds one of the State* values. SetConnectionResult is the only method that sets it to
	/// StateConnected.
	/// </summary>
	int connectionState;
	/// <summary>
	/// Position in the proxy handshake. Each reply handler reads its own numbering, so a value
	/// means something different for HTTP digest, NTLM/Negotiate and SOCKS5.
	/// </summary>
	int firewallStep;
	/// <summary>
	/// Set to 1 for a blocking ChangeConnection and to 2 otherwise. The failure paths in
	/// OnConnected and OnDataArrived reset connectionState only in mode 1, which lets the waiting
	/// loop in ChangeConnection exit.
	/// </summary>
	int connectMode;
	bool singleLineMode;
	int remotePort;
	protected internal int localPort;
	/// <summary>
	/// Set by RaiseReadyToSend, reported by IsReadyToSend and cleared by ClearReadyToSend.
	/// </summary>
	protected internal bool sslNegotiationPending;
	protected internal TcpConnection connection;
	/// <summary>
	/// Created on the first CreateAuthToken call and kept for the rest of the handshake, so that
	/// the second token can be built from the proxy's challenge.
	/// </summary>
	NtlmAuthenticator ntlmAuthenticator;
	protected internal bool useSystemSspi;
	protected internal bool extendedProtection;
	/// <summary>
	/// Start mode that SetSslEnabled(true) restores. It is 0 after ResetFields.
	/// </summary>
	protected internal int defaultMode;
	/// <summary>
	/// Event-driven flag and delimiter that the connection had before a proxy handshake changed
	/// them. They are put back once the tunnel is up.
	/// </summary>
	bool savedEventDriven;
	/// <summary>
	/// Track the proxy response body that the digest and NTLM handshakes skip. bodyLength comes
	/// from Content-Length or from a hex chunk size, and bodyRead counts the bytes consumed so far.
	/// </summary>
	int bodyLength;
	int bodyRead;
	bool chunked;
	/// <summary>
	/// When true, the SOCKS5 handshake sends BIND instead of CONNECT, and the endpoints are filled
	/// in from the proxy's replies.
	/// </summary>
	bool firewallListener;
	/// <summary>
	/// Queue through which callbacks raised on foreign threads are replayed on CurrentThread by
	/// PopThread, WaitMilliseconds and WaitWhileConnected.
	/// </summary>
	DeferredCall deferredCall;
	/// <summary>
	/// When true, ReportConnectionStatus is also marshalled to the owning thread. Other events are
	/// marshalled regardless of this flag.
	/// </summary>
	bool synchronizeStatusEvent;
	/// <summary>
	/// Receives incoming data while no ReadText call is pending. Write errors are stored with
	/// SetLastError and not thrown.
	/// </summary>
	StreamAdapter downloadStream;
	/// <summary>
	/// While SendFile runs, GetBytesToSend returns fileBytesSent instead of the connection's own
	/// value. SendStream and SendBytesRange clear the flag.
	/// </summary>
	bool fileTransfer;
	bool flagA;
	bool flagB;
	int fileBytesSent;
	/// <summary>
	/// When greater than zero it replaces TimeoutCount during a blocking connect and becomes the
	/// TLS timeout in StartSession.
	/// </summary>
	int connectionTimeout;
	internal int sslSecurityFlags;
	internal int certChainFlags;
	/// <summary>
	/// True while NegotiateSsl runs, which keeps the blocking loop in ChangeConnection waiting even
	/// after connectionState has changed.
	/// </summary>
	bool sslNegotiating;
	/// <summary>
	/// Session object taken from the TLS filter by OnSslHandshakeComplete. It is disposed when a
	/// different session replaces it and again in SetInterrupt.
	/// </summary>
	object previousSession;
	/// <summary>
	/// Certificate presented by the server during the last handshake, as built by
	/// FireSSLServerAuthentication.
	/// </summary>
	Certificate2 serverCertificate;
	SessionCache sessionCache;
	object sslSession;
	bool allowWeakDhKeys;
	bool logSslPackets;
	bool sslDebugEnabled;
	/// <summary>
	/// Certificate that the caller expects from the server. Its raw bytes are compared with the
	/// presented certificate, and a wildcard value accepts any certificate.
	/// </summary>
	Certificate2 acceptedServerCertificate;
	protected internal Certificate2 trustedCertificate;
	protected internal Certificate2 sslCertificate;
	/// <summary>
	/// 0, 1 or 2, as checked by SetSslProvider. ApplySslProvider turns it into securityFlags bits
	/// before each handshake.
	/// </summary>
	protected internal int sslProviderKind;
	bool ignoreUnsupportedTlsVersions;
	/// <summary>
	/// Reaches 3 when a TLS handshake finishes, which ends the wait in NegotiateSsl and enables
	/// writes in OnWritable. With activeConnectionMode 2, StartSession also reads the values 1 and
	/// 2.
	/// </summary>
	protected internal int negotiationStep;
	bool useDefaultCredentials;
	bool reuseSslSession;
	bool includeCertChainPlatform;
	bool acceptAnyServerCert;
	/// <summary>
	/// Filled in by SetEventSink. Each one is null when the owner does not implement that
	/// interface, and the event methods then do nothing.
	/// </summary>
	ISslEvents sslEvents;
	string responseEncoding;
	IRevocationEvents events;
	/// <summary>
	/// When true, data buffers handed over may be larger than their payload, and eventDataLength
	/// gives the number of valid bytes.
	/// </summary>
	public bool reduceMemoryAllocation;
	public int eventDataLength;
	/// <summary>
	/// Byte count that completes a pending ReadText. 0 means the read waits for a complete unit
	/// instead.
	/// </summary>
	int responseLength;
	int eventChunkSize;
	/// <summary>
	/// Guards against starting DispatchChunks again while a chunk event is being delivered.
	/// </summary>
	bool dispatchingChunks;
	bool customFlag;

	/// <summary>
	/// Creates a client with no socket, which connects later through Connect or ConnectTo.
	/// </summary>
	public SecureTcpClient(object owner, object settings) : this(owner, (System.Net.Sockets.Socket)null, settings) {}

	/// <summary>
	/// Wraps an existing socket when one is given and copies its remote address and port, so a
	/// socket that is already connected reports its peer straight away.
	/// </summary>
	public SecureTcpClient(object owner, System.Net.Sockets.Socket socket, object settings)
		: base(settings)
	{
		SetEventSink(owner);
		// Mode 3 means TLS is off, as IsSslEnabled shows, so a new client starts as plain TCP.
		sslStartMode = 3;
		deferredCall = new DeferredCall(this);
		connection = new TcpConnection(this, socket, settings);
		if (socket != null)
		{
			remoteHost = SystemUtilities.GetRemoteAddress(socket);
			remotePort = SystemUtilities.GetRemotePort(socket);
		}
		// Extended protection is turned on by default only on Windows NT with a version above 6.0.
		// For example, 6.1 and 10.0 qualify, while 6.0 does not.
		if (System.Environment.OSVersion.Platform == PlatformID.Win32NT)
		{
			if ((System.Environment.OSVersion.Version.Major > 6) || ((System.Environment.OSVersion.Version.Major == 6) && (System.Environment.OSVersion.Version.Minor > 0)))
			{
				extendedProtection = true;
			}
		}
	}

	public virtual void Reset()
	{
		ResetFields();
	}

	/// <summary>
	/// Puts every field back to its default. Buffers, firewall settings and the digest
	/// authenticator are replaced with new instances, so references handed out earlier no longer
	/// affect this client.
	/// </summary>
	protected internal virtual void ResetFields()
	{
		connectionState = 0;
		firewallStep = 0;
		connectMode = 0;
		acceptData = true;
		eolDelimiter = PdfConstants.EmptyBytes;
		maxLineLength = 2048;
		singleLineMode = false;
		remotePort = 0;
		remoteHost = "";
		localPort = 0;
		localHost = "";
		sslNegotiationPending = false;
		socksBoundAddress = "";
		// Goes through the SetTimeout override, so a timeout of 60 also switches the connection to
		// blocking.
		SetTimeout(60);
		domain = "";
		ntlmAuthenticator = null;
		noLmResponse = true;
		useSystemSspi = false;
		extendedProtection = false;
		defaultMode = 0;
		kerberosSpn = "";
		firewall = new FirewallSettings();
		firewallData = PdfConstants.EmptyBytes;
		savedEventDriven = false;
		savedDelimiter = PdfConstants.EmptyBytes;
		digestAuthenticator = new DigestAuthenticator();
		proxyExceptions = "";
		lineBuffer = new ByteBuffer2();
		responseBuffer = new ByteBuffer2();
		bodyLength = 0;
		bodyRead = 0;
		chunked = false;
		firewallResponse = PdfConstants.EmptyBytes;
		firewallListener = false;
		synchronizeStatusEvent = false;
		downloadStream = null;
		closeStreamAfterTransfer = true;
		disableOnSingleLine = true;
		fileTransfer = false;
		flagA = false;
		flagB = false;
		fileBytesSent = 0;
		connectionTimeout = 0;
		Delay = 0;
		DelayStart = 0;
		sslCipherStrength = 40;
		sslSecurityFlags = 0;
		certChainFlags = 0;
		sslNegotiating = false;
		previousSession = null;
		sslCipherList = "*";
		sslEnabledProtocols = 4032;
		maxSslDataSize = 2048;
		serverCertificate = null;
		sessionCache = null;
		sslSession = null;
		tls12SignatureAlgorithms = "sha512-ecdsa,sha512-rsa,sha512-dsa,sha384-ecdsa,sha384-rsa,sha384-dsa,sha256-ecdsa,sha256-rsa,sha256-dsa,sha224-ecdsa,sha224-rsa,sha224-dsa,sha1-ecdsa,sha1-rsa,sha1-dsa";
		tls12SupportedGroups = "ecdhe_secp256r1,ecdhe_secp384r1,ecdhe_secp521r1";
		alpnProtocols = "";
		negotiatedProtocols = "";
		caCerts = "";
		clientCaCerts = "";
		keyLogFile = "";
		sessionOptions = new CodecOptions();
		allowWeakDhKeys = false;
		logSslPackets = false;
		sslDebugEnabled = false;
		tls13SignatureAlgorithms = "rsa_pss_sha256,rsa_pss_sha384,rsa_pss_sha512,rsa_pkcs1_sha256,rsa_pkcs1_sha384,rsa_pkcs1_sha512,ecdsa_secp256r1_sha256,ecdsa_secp384r1_sha384,ecdsa_secp521r1_sha512,ed25519,ed448";
		tls13SupportedGroups = "ecdhe_x25519,ecdhe_x448,ecdhe_secp256r1,ecdhe_secp384r1,ecdhe_secp521r1,ffdhe_2048,ffdhe_3072,ffdhe_4096,ffdhe_6144,ffdhe_8192";
		tls13KeyShareGroups = "ecdhe_x25519,ecdhe_secp256r1,ecdhe_secp384r1,ffdhe_2048,ffdhe_3072";
		sslProviderName = "*";
		acceptedServerCertificate = null;
		trustedCertificate = null;
		sslCertificate = null;
		negotiationStep = 0;
		// Both modes set to 3 make StartSession skip TLS after connecting.
		sslStartMode = 3;
		activeConnectionMode = 3;
		sslClientMode = true;
		useDefaultCredentials = false;
		reuseSslSession = false;
		includeCertChainPlatform = false;
		includeCertChainInternal = true;
		acceptAnyServerCert = false;
		enableRenegotiation = true;
		allowPlatformAes = true;
		sslServerName = "";
		responseText = "";
		responseEncoding = null;
		raiseProxyReadErrors = true;
		useNtlmV2 = true;
		maskSensitiveData = true;
		kerberosKdc = "";
		responseLength = 0;
		eventChunkSize = 0;
		chunkBuffer = new ByteBuffer2();
		errorEncoding = "UTF-8";
		caCertFilePaths = "/etc/ssl/ca-bundle.pem;/etc/pki/tls/certs/ca-bundle.crt;/etc/ssl/certs/ca-certificates.crt;/etc/pki/tls/cacert.pem";
		customFlag = false;
	}

	/// <summary>
	/// Passes the owner on to the TcpConnection as well, so both objects report to the same owner.
	/// </summary>
	public override void SetOwner(object owner)
	{
		base.SetOwner(owner);
		if ((connection != null) && (connection != null))
		{
			connection.SetOwner(owner);
		}
	}

	/// <summary>
	/// A sink may implement either interface, both, or neither. If it implements neither, the sinks
	/// set earlier stay in place.
	/// </summary>
	public virtual void SetEventSink(object sink)
	{
		if (sink is IRevocationEvents)
		{
			events = (IRevocationEvents)sink;
		}
		if (sink is ISslEvents)
		{
			sslEvents = (ISslEvents)sink;
		}
	}

	public virtual void ClearEventSink()
	{
		events = null;
		sslEvents = null;
	}

	/// <summary>
	/// When disposing for the first time, closes the link and ignores any error. deferredCall is
	/// then dropped, and the connection and the last TLS session object are disposed.
	/// </summary>
	public override void SetInterrupt(bool disposing)
	{
		if (disposing && !IsDisposed)
		{
			try
			{
				ChangeConnection(false, false);
			}
			catch (System.Exception)
			{
			}
			deferredCall = null;
		}
		if ((connection != null) && (connection != null))
		{
			(connection as System.IDisposable).Dispose();
		}
		if (previousSession is System.IDisposable)
		{
			(previousSession as System.IDisposable).Dispose();
		}
		base.SetInterrupt(disposing);
	}

	/// <summary>
	/// Field initializers repeated by ResetFields, so a new instance and a reset instance start
	/// with the same values.
	/// </summary>
	bool acceptData = true;

	/// <summary>
	/// Framing delimiter for incoming data. It is pushed to the connection while connected, and
	/// RestoreLineSettings pushes it again after a proxy handshake.
	/// </summary>
	byte[] eolDelimiter = PdfConstants.EmptyBytes;

	/// <summary>
	/// Also used as the connection's read chunk size. SOCKS steps change that size, and
	/// RestoreLineSettings puts this value back.
	/// </summary>
	int maxLineLength = 2048;
	string remoteHost = "";
	protected internal string localHost = "";
	/// <summary>
	/// Bound address text built from a SOCKS5 reply. null means no address is being collected,
	/// which is the plain CONNECT case.
	/// </summary>
	string socksBoundAddress = "";
	protected internal string domain = "";
	bool noLmResponse = true;
	string kerberosSpn = "";
	protected internal FirewallSettings firewall = new FirewallSettings();

	/// <summary>
	/// Extra bytes sent right after the headers of each CONNECT request.
	/// </summary>
	byte[] firewallData = PdfConstants.EmptyBytes;
	byte[] savedDelimiter = PdfConstants.EmptyBytes;
	DigestAuthenticator digestAuthenticator = new DigestAuthenticator();
	string proxyExceptions = "";
	ByteBuffer2 lineBuffer = new ByteBuffer2();
	ByteBuffer2 responseBuffer = new ByteBuffer2();
	/// <summary>
	/// While null, HandleHttpTunnelReply is still collecting the proxy's status line. Afterwards it
	/// holds that line without its trailing CR.
	/// </summary>
	byte[] firewallResponse = PdfConstants.EmptyBytes;
	protected internal bool closeStreamAfterTransfer = true;
	/// <summary>
	/// When true, switching single-line mode on also pauses incoming data.
	/// </summary>
	bool disableOnSingleLine = true;
	internal int sslCipherStrength = 40;
	public string sslCipherList = "*";
	public int sslEnabledProtocols = 4032;
	public int maxSslDataSize = 2048;
	string tls12SignatureAlgorithms = "sha512-ecdsa,sha512-rsa,sha512-dsa,sha384-ecdsa,sha384-rsa,sha384-dsa,sha256-ecdsa,sha256-rsa,sha256-dsa,sha224-ecdsa,sha224-rsa,sha224-dsa,sha1-ecdsa,sha1-rsa,sha1-dsa";
	string tls12SupportedGroups = "ecdhe_secp256r1,ecdhe_secp384r1,ecdhe_secp521r1";
	string alpnProtocols = "";
	string negotiatedProtocols = "";
	string caCerts = "";
	string clientCaCerts = "";
	/// <summary>
	/// Raw TLS extension bytes, set from hex text through the SSLExtensions option and passed to
	/// the internal TLS engine.
	/// </summary>
	byte[] sslExtensions = PdfConstants.EmptyBytes;
	string keyLogFile = "";
	CodecOptions sessionOptions = new CodecOptions();
	string tls13SignatureAlgorithms = "rsa_pss_sha256,rsa_pss_sha384,rsa_pss_sha512,rsa_pkcs1_sha256,rsa_pkcs1_sha384,rsa_pkcs1_sha512,ecdsa_secp256r1_sha256,ecdsa_secp384r1_sha384,ecdsa_secp521r1_sha512,ed25519,ed448";
	string tls13SupportedGroups = "ecdhe_x25519,ecdhe_x448,ecdhe_secp256r1,ecdhe_secp384r1,ecdhe_secp521r1,ffdhe_2048,ffdhe_3072,ffdhe_4096,ffdhe_6144,ffdhe_8192";
	string tls13KeyShareGroups = "ecdhe_x25519,ecdhe_secp256r1,ecdhe_secp384r1,ffdhe_2048,ffdhe_3072";
	public string sslProviderName = "*";
	int sslStartMode = 3;
	/// <summary>
	/// Copy of sslStartMode taken by UpdateStatus at connect time. StartSession switches on this
	/// copy, so a start mode set later does not affect a connection already in progress.
	/// </summary>
	protected internal int activeConnectionMode = 3;
	bool sslClientMode = true;
	bool includeCertChainInternal = true;
	bool enableRenegotiation = true;
	bool allowPlatformAes = true;
	string sslServerName = "";
	protected internal string responseText = "";
	protected internal bool raiseProxyReadErrors = true;
	bool useNtlmV2 = true;
	bool maskSensitiveData = true;
	protected internal string kerberosKdc = "";
	ByteBuffer2 chunkBuffer = new ByteBuffer2();

	string errorEncoding = "UTF-8";
	string caCertFilePaths = "/etc/ssl/ca-bundle.pem;/etc/pki/tls/certs/ca-bundle.crt;/etc/ssl/certs/ca-certificates.crt;/etc/pki/tls/cacert.pem";
	/// <summary>
	/// Passed to the internal TLS engine. ResetFields does not change it.
	/// </summary>
	bool validateCertificate = true;
	#region Utility Methods
	public bool GetCustomFlag()
	{
		return customFlag;
	}

	public void SetCustomFlag(bool value)
	{
		customFlag = value;
	}

	public bool GetDisableOnSingleLine()
	{
		return disableOnSingleLine;
	}

	public void SetDisableOnSingleLine(bool value)
	{
		disableOnSingleLine = value;
	}

	public string GetNegotiatedProtocols()
	{
		return negotiatedProtocols;
	}

	public void SetNegotiatedProtocols(string value)
	{
		negotiatedProtocols = value;
	}

	public bool GetLogSslPackets()
	{
		return logSslPackets;
	}

	public void SetLogSslPackets(bool value)
	{
		logSslPackets = value;
	}

	/// <summary>
	/// Requires that CreateAuthToken has already created the authenticator.
	/// </summary>
	public string GetAuthLog()
	{
		return (ntlmAuthenticator.GetLog());
	}

	public int GetEventDataLength()
	{
		return eventDataLength;
	}

	/// <summary>
	/// Reads or writes one setting chosen by name. A query returns the current value as text, and a
	/// write stores the value and returns an empty string. Names not handled here go to the base
	/// class.
	/// </summary>
	protected internal override string ProcessOption(SettingsReader request)
	{
		if (request.IsNamed("Domain"))
		{
			if (request.IsQuery())
			{
				return (domain);
			}

			domain = request.GetText();
		}
		else if (request.IsNamed("ShareLocalPort"))
		{
			if (request.IsQuery())
			{
				// "ShareLocalPort" is stored as the connection's keep-alive flag.
				return (connection.IsKeepAlive().ToString() + "");
			}

			connection.SetKeepAlive(request.GetBool());
		}
		else if (request.IsNamed("LocalHost"))
		{
			if (request.IsQuery())
			{
				return (GetLocalHost());
			}

			SetLocalHost(request.GetString());
		}
		else if (request.IsNamed("LocalPort"))
		{
			if (request.IsQuery())
			{
				return (GetLocalPort().ToString() + "");
			}

			SetLocalPort(request.GetInt());
		}
		else if (request.IsNamed("FirewallData"))
		{
			if (request.IsQuery())
			{
				return (StringHelper.BytesToString(GetFirewallData()));
			}

			SetFirewallData(StringHelper.StringToBytes(request.GetText()));
		}
		else if (request.IsNamed("FirewallListener"))
		{
			if (request.IsQuery())
			{
				return (GetFirewallListener().ToString() + "");
			}

			SetFirewallListener(request.GetBool());
		}
		else if (request.IsNamed("SingleLineMode"))
		{
			if (request.IsQuery())
			{
				return (GetSingleLineMode().ToString() + "");
			}

			SetSingleLineMode(request.GetBool());
		}
		else if (request.IsNamed("TcpNoDelay"))
		{
			if (request.IsQuery())
			{
				return (GetNoDelay().ToString() + "");
			}

			SetNoDelay(request.GetBool());
		}
		else if (request.IsNamed("InBufferSize"))
		{
			if (request.IsQuery())
			{
				return (GetInBufferSize().ToString() + "");
			}

			SetInBufferSize(request.GetInt());
		}
		else if (request.IsNamed("OutBufferSize"))
		{
			if (request.IsQuery())
			{
				return (GetOutBufferSize().ToString() + "");
			}

			SetOutBufferSize(request.GetInt());
		}
		else if (request.IsNamed("MaxLineLength"))
		{
			if (request.IsQuery())
			{
				return (GetMaxLineLength().ToString() + "");
			}

			SetMaxLineLength(request.GetInt());
		}
		else if (request.IsNamed("UseHTTPPolicyFileMethod"))
		{
			if (request.IsQuery())
			{
				return (GetUseHttpPolicyFileMethod().ToString() + "");
			}

			SetUseHttpPolicyFileMethod(request.GetBool());
		}
		else if (request.IsNamed("hf13FireConnectionStatusFromMainThread") || request.IsNamed("SynchronizeConnectionStatusEvent"))
		{
			// Two names for one flag, which decides whether connection status events are
			// marshalled to the owning thread.
			if (request.IsQuery())
			{
				return (synchronizeStatusEvent.ToString() + "");
			}

			synchronizeStatusEvent = request.GetBool();
		}
		else if (request.IsNamed("HF12FireFromMasterThread"))
		{
			if (request.IsQuery())
			{
				return (GetUseMasterThread().ToString() + "");
			}

			SetUseMasterThread(request.GetBool());
		}
		else if (request.IsNamed("UseIPv6"))
		{
			if (request.IsQuery())
			{
				return (GetUseIPv6().ToString() + "");
			}

			// "2" or "3" select an IP version through SetIPVersion. Any other value is read as a
			// boolean for UseIPv6.
			string value = request.GetString().Trim();
			if (value.Equals("2") || request.GetString().Trim().Equals("3"))
			{
				SetIPVersion(request.GetInt());
			}
			else
			{
				SetUseIPv6(request.GetBool());
			}
		}
		else if (request.IsNamed("UseIPv6Int"))
		{
			if (request.IsQuery())
			{
				return (GetIPVersion() + "");
			}

			SetIPVersion(request.GetInt());
		}
		else if (request.IsNamed("MaxTransferRate"))
		{
			if (request.IsQuery())
			{
				return (GetMaxTransferRate() + "");
			}

			SetMaxTransferRate(request.GetLong());
		}
		else if (request.IsNamed("RaiseProxyReadErrors"))
		{
			if (request.IsQuery())
			{
				return (raiseProxyReadErrors + "");
			}

			raiseProxyReadErrors = request.GetBool();
		}
		else if (request.IsNamed("RecvBufferSize"))
		{
			// The query returns the actual receive buffer length, which may differ from the size
			// that was written.
			TcpConnection tcp = connection;
			if (request.IsQuery())
			{
				return (tcp.GetReceiveBufferLength() + "");
			}

			tcp.SetReceiveBufferSize(request.GetInt());
		}
		else if (request.IsNamed("IgnoreResetErrors"))
		{
			if (request.IsQuery())
			{
				return (connection.IsReceiveEnabled() + "");
			}

			connection.SetReceiveEnabled(request.GetBool());
		}
		else if (request.IsNamed("Blocking"))
		{
			if (request.IsQuery())
			{
				return (connection.GetBlocking() + "");
			}

			connection.SetBlocking(request.GetBool());
		}
		else if (request.IsNamed("ForceDisconnectOnSSLExpiredContext"))
		{
			if (request.IsQuery())
			{
				// "ForceDisconnectOnSSLExpiredContext" is stored as the connection's
				// auto-reconnect setting.
				return (GetForceDisconnect() + "");
			}

			SetForceDisconnect(request.GetBool());
		}
		else if (request.IsNamed("CertChainFlags"))
		{
			if (request.IsQuery())
			{
				return (certChainFlags + "");
			}

			certChainFlags = request.GetInt();
		}
		else if (request.IsNamed("GracefullyShutDownSSL"))
		{
			if (request.IsQuery())
			{
				// "GracefullyShutDownSSL" is stored as the connection's detach-on-error setting.
				return (connection.GetDetachOnError() + "");
			}

			connection.SetDetachOnError(request.GetBool());
		}
		else if (request.IsNamed("SSLAlgorithmList"))
		{
			if (request.IsQuery())
			{
				return (GetSslCipherList());
			}

			SetSslCipherList(request.GetText());
		}
		else if (request.IsNamed("SSLSecurityFlags"))
		{
			if (request.IsQuery())
			{
				return (GetSslSecurityFlags() + "");
			}

			SetSslSecurityFlags(request.GetInt());
		}
		else if (request.IsNamed("CurrentNTLMUser") && request.IsQuery())
		{
			// Query-only option. A write with this name does not match this branch and falls
			// through to later branches and then to the base class.
			if (ntlmAuthenticator != null)
			{
				return (ntlmAuthenticator.GetCurrentUser());
			}
			else
			{
				return ("");
			}
		}
		else if (request.IsNamed("TLS12SignatureAlgorithms"))
		{
			if (request.IsQuery())
			{
				return (tls12SignatureAlgorithms);
			}

			// Stores the text returned by the TLS validator rather than the raw request.
			tls12SignatureAlgorithms = TlsConnection.ValidateTls12SignatureAlgorithms(request.GetString());
		}
		else if (request.IsNamed("ALPNExtension"))
		{
			if (request.IsQuery())
			{
				return (alpnProtocols);
			}

			alpnProtocols = request.GetString();
		}
		else if (request.IsNamed("SSLExtensions"))
		{
			if (request.IsQuery())
			{
				// Queries return the extension bytes as hex, or an empty string when there are
				// none.
				return (StringHelper.ToHex(sslExtensions) ?? "");
			}

			sslExtensions = StringHelper.FromHex(request.GetString());
		}
		else if (request.IsNamed("AllowWeakDHKeys"))
		{
			if (request.IsQuery())
			{
				return (allowWeakDhKeys + "");
			}

			allowWeakDhKeys = request.GetBool();
		}
		else if (request.IsNamed("SSLIncludeCertChain"))
		{
			if (request.IsQuery())
			{
				return (GetIncludeCertChain() + "");
			}

			SetIncludeCertChain(request.GetBool());
		}
		else if (request.IsNamed("SSLEnabledCipherSuites"))
		{
			if (request.IsQuery())
			{
				return (GetSslCipherList());
			}

			SetSslCipherList(request.GetText());
		}
		else if (request.IsNamed("ReuseSSLSession"))
		{
			if (request.IsQuery())
			{
				return (GetReuseSslSession() + "");
			}

			SetReuseSslSession(request.GetBool());
		}
		else if (request.IsNamed("SSLProvider"))
		{
			if (request.IsQuery())
			{
				return (GetSslProviderOption() ?? "");
			}

			SetSslProviderOption(request.GetString());
		}
		else if (request.IsNamed("SSLCipherStrength"))
		{
			if (request.IsQuery())
			{
				return (GetSslCipherStrength() + "");
			}

			SetSslCipherStrength(request.GetInt());
		}
		else if (request.IsNamed("SSLEnabledProtocols"))
		{
			if (request.IsQuery())
			{
				return (GetSslEnabledProtocols() + "");
			}

			SetSslEnabledProtocols(request.GetInt());
		}
		else if (request.IsNamed("SSLClientMode"))
		{
			if (request.IsQuery())
			{
				return (GetSslClientMode() + "");
			}

			SetSslClientMode(request.GetBool());
		}
		else if (request.IsNamed("SSLKeyLogFile"))
		{
			if (request.IsQuery())
			{
				return (keyLogFile);
			}

			keyLogFile = request.GetString();
		}
		else if (request.IsNamed("UseDefaultCredentials"))
		{
			if (request.IsQuery())
			{
				return (GetUseDefaultCredentials() + "");
			}

			SetUseDefaultCredentials(request.GetBool());
		}
		else if (request.IsNamed("AcceptAnyServerCert"))
		{
			if (request.IsQuery())
			{
				return (GetAcceptAnyServerCert() + "");
			}

			SetAcceptAnyServerCert(request.GetBool());
		}
		else if (request.IsNamed("SSLEnableRenegotiation"))
		{
			if (request.IsQuery())
			{
				return (GetEnableRenegotiation() + "");
			}

			SetEnableRenegotiation(request.GetBool());
		}
		else if (request.IsNamed("ExtendedProtection"))
		{
			if (request.IsQuery())
			{
				return (extendedProtection + "");
			}

			extendedProtection = request.GetBool();
		}
		else if (request.IsNamed("FirewallAutoDetect"))
		{
			// Each firewall option creates a FirewallSettings object first, because
			// SetFirewall(null) can leave the field null.
			if (firewall == null)
			{
				firewall = new FirewallSettings();
			}

			if (request.IsQuery())
			{
				bool autoDetect;
				autoDetect = firewall.GetAutoDetect();
				return (autoDetect + "");
			}

			firewall.SetAutoDetect(request.GetBool());
		}
		else if (request.IsNamed("FirewallType"))
		{
			if (firewall == null)
			{
				firewall = new FirewallSettings();
			}

			if (request.IsQuery())
			{
				int firewallType;
				firewallType = firewall.GetFirewallType();
				return (firewallType + "");
			}

			firewall.SetFirewallType(request.GetInt());
		}
		else if (request.IsNamed("FirewallHost"))
		{
			if (firewall == null)
			{
				firewall = new FirewallSettings();
			}

			if (request.IsQuery())
			{
				return (firewall.GetHost());
			}

			firewall.SetHost(request.GetString());
		}
		else if (request.IsNamed("FirewallPort"))
		{
			if (firewall == null)
			{
				firewall = new FirewallSettings();
			}

			if (request.IsQuery())
			{
				int port;
				port = firewall.GetPort();
				return (port + "");
			}

			firewall.SetPort(request.GetInt());
		}
		else if (request.IsNamed("FirewallUser"))
		{
			if (firewall == null)
			{
				firewall = new FirewallSettings();
			}

			if (request.IsQuery())
			{
				return (firewall.GetUser());
			}

			firewall.SetUser(request.GetString());
		}
		else if (request.IsNamed("FirewallPassword"))
		{
			if (firewall == null)
			{
				firewall = new FirewallSettings();
			}

			if (request.IsQuery())
			{
				return (firewall.GetPassword());
			}

			firewall.SetPassword(request.GetString());
		}
		else if (request.IsNamed("FirewallTunnelDigestAuthURI"))
		{
			if (firewall == null)
			{
				firewall = new FirewallSettings();
			}

			// The digest URI is kept in the firewall's bypass-list field. HandleDigestReply uses
			// it in place of host:port when it is not empty.
			if (request.IsQuery())
			{
				return (firewall.GetBypassList());
			}

			firewall.SetBypassList(request.GetText());
		}
		else if (request.IsNamed("FirewallAuthorization"))
		{
			if (firewall == null)
			{
				firewall = new FirewallSettings();
			}

			if (request.IsQuery())
			{
				return (firewall.GetAuthorization());
			}

			firewall.SetAuthorization(request.GetString());
		}
		else if (request.IsNamed("FirewallTunnelAuthScheme"))
		{
			if (firewall == null)
			{
				firewall = new FirewallSettings();
			}

			if (request.IsQuery())
			{
				// Reads the firewall type as a scheme number: type 8 gives 1, 4 gives 4, 5 gives
				// 5, and any other type gives 3. This matches the write mapping below, so writing
				// 3 and then querying returns 3.
				if (firewall.GetFirewallType() == 8)
				{
					int scheme;
					scheme = 1;
					return (scheme + "");
				}
				else if (firewall.GetFirewallType() == 4)
				{
					int scheme = 4;
					return (scheme + "");
				}
				else if (firewall.GetFirewallType() == 5)
				{
					int scheme = 5;
					return (scheme + "");
				}
				else
				{
					int scheme = 3;
					return (scheme + "");
				}
			}

			// Writing 3 selects firewall type 1, writing 1 selects type 8, and 4 and 5 keep their
			// numbers. Any other value throws error 202.
			int value = request.GetInt();
			if (value == 3)
			{
				firewall.SetFirewallType(1);
			}
			else if (value == 1)
			{
				firewall.SetFirewallType(8);
			}
			else if (value == 4)
			{
				firewall.SetFirewallType(4);
			}
			else if (value == 5)
			{
				firewall.SetFirewallType(5);
			}
			else
			{
				throw new EngineException(202, "Invalid FirewallTunnelAuthScheme value(" + value + ")");
			}
		}
		else if (request.IsNamed("CloseStreamAfterTransfer"))
		{
			if (request.IsQuery())
			{
				return (closeStreamAfterTransfer + "");
			}

			closeStreamAfterTransfer = request.GetBool();
		}
		else if (request.IsNamed("UseSystemSSPI"))
		{
			if (request.IsQuery())
			{
				return (useSystemSspi + "");
			}

			useSystemSspi = request.GetBool();
		}
		else if (request.IsNamed("KerberosSPN"))
		{
			if (request.IsQuery())
			{
				return (kerberosSpn);
			}

			kerberosSpn = request.GetString();
		}
		else if (request.IsNamed("TCPKeepAlive"))
		{
			if (request.IsQuery())
			{
				bool keepAlive;
				keepAlive = GetTcpKeepAlive();
				return (keepAlive + "");
			}

			SetTcpKeepAlive(request.GetBool());
		}
		else if (request.IsNamed("KeepAliveTime"))
		{
			if (request.IsQuery())
			{
				int keepAliveTime;
				keepAliveTime = GetKeepAliveTime();
				return (keepAliveTime + "");
			}

			SetKeepAliveTime(request.GetInt());
		}
		else if (request.IsNamed("KeepAliveInterval"))
		{
			if (request.IsQuery())
			{
				int keepAliveInterval;
				keepAliveInterval = GetKeepAliveInterval();
				return (keepAliveInterval + "");
			}

			SetKeepAliveInterval(request.GetInt());
		}
		else if (request.IsNamed("LingerTime"))
		{
			if (request.IsQuery())
			{
				int lingerTime;
				lingerTime = GetLingerTime();
				return (lingerTime + "");
			}

			SetLingerTime(request.GetInt());
		}
		else if (request.IsNamed("Linger"))
		{
			if (request.IsQuery())
			{
				bool linger;
				linger = GetLinger();
				return (linger + "");
			}

			SetLinger(request.GetBool());
		}
		else if (request.IsNamed("NoLMResponseNTLMv1"))
		{
			if (request.IsQuery())
			{
				return (noLmResponse + "");
			}

			noLmResponse = request.GetBool();
		}
		else if (request.IsNamed("UseNTLMV2"))
		{
			if (request.IsQuery())
			{
				bool ntlmV2;
				ntlmV2 = GetUseNtlmV2();
				return (ntlmV2 + "");
			}

			SetUseNtlmV2(request.GetBool());
		}
		else if (request.IsNamed("KerberosKDC"))
		{
			if (request.IsQuery())
			{
				return (kerberosKdc);
			}

			kerberosKdc = request.GetString();
		}
		else if ((request.IsNamed("KerberosLog") || request.IsNamed("NegotiateLog")) && request.IsQuery())
		{
			// Query-only option. Both names return the authenticator's log, or an empty string
			// before any token has been built.
			if (ntlmAuthenticator != null)
			{
				return (ntlmAuthenticator.GetLog());
			}
			else
			{
				return ("");
			}
		}
		else if (request.IsNamed("HTTPErrorEncoding"))
		{
			if (request.IsQuery())
			{
				return (errorEncoding);
			}

			errorEncoding = request.GetString();
		}
		else if (request.IsNamed("ConnectionTimeout"))
		{
			if (request.IsQuery())
			{
				return (connectionTimeout + "");
			}

			connectionTimeout = request.GetInt();
		}
		else if (request.IsNamed("CACertFilePaths"))
		{
			if (request.IsQuery())
			{
				return (caCertFilePaths + "");
			}

			caCertFilePaths = request.GetText();
		}
		else if (request.IsNamed("TLS13SignatureAlgorithms"))
		{
			if (request.IsQuery())
			{
				return (tls13SignatureAlgorithms);
			}

			tls13SignatureAlgorithms = TlsConnection.ValidateTls13SignatureAlgorithms(request.GetString());
		}
		else if (request.IsNamed("TLS13KeyShareGroups"))
		{
			if (request.IsQuery())
			{
				return (tls13KeyShareGroups);
			}

			tls13KeyShareGroups = TlsConnection.ValidateSupportedGroups(request.GetString(), true);
		}
		else if (request.IsNamed("TLS13SupportedGroups"))
		{
			if (request.IsQuery())
			{
				return (tls13SupportedGroups);
			}

			tls13SupportedGroups = TlsConnection.ValidateSupportedGroups(request.GetString(), true);
		}
		else if (request.IsNamed("TLS12SupportedGroups"))
		{
			if (request.IsQuery())
			{
				return (tls12SupportedGroups);
			}

			tls12SupportedGroups = TlsConnection.ValidateSupportedGroups(request.GetString(), false);
		}
		else if (request.IsNamed("LogSSLPackets"))
		{
			if (request.IsQuery())
			{
				return (logSslPackets + "");
			}

			logSslPackets = request.GetBool();
		}
		else if (request.IsNamed("SSLDebugEnabled"))
		{
			if (request.IsQuery())
			{
				return (sslDebugEnabled + "");
			}

			sslDebugEnabled = request.GetBool();
		}
		else if (request.IsNamed("ProxyExceptionsList"))
		{
			if (request.IsQuery())
			{
				return (GetProxyExceptions());
			}

			SetProxyExceptions(request.GetText());
		}
		else if (request.IsNamed("MaskSensitiveData") || request.IsNamed("MaskSensitive"))
		{
			if (request.IsQuery())
			{
				bool mask;
				mask = GetMaskSensitiveData();
				return (mask + "");
			}

			SetMaskSensitiveData(request.GetBool());
		}
		else if (request.IsNamed("AllowPlatformAES"))
		{
			if (request.IsQuery())
			{
				return (allowPlatformAes + "");
			}

			allowPlatformAes = request.GetBool();
		}
		else if (request.IsNamed("ReduceMemoryAllocation"))
		{
			if (request.IsQuery())
			{
				return (reduceMemoryAllocation + "");
			}

			reduceMemoryAllocation = request.GetBool();
		}
		else if (request.IsNamed("CACerts") || request.IsNamed("SSLCACerts"))
		{
			if (request.IsQuery())
			{
				return (caCerts);
			}

			caCerts = request.GetText();
		}
		else if (request.IsNamed("SSLServerCACerts") || request.IsNamed("SSLClientCACerts"))
		{
			if (request.IsQuery())
			{
				return (clientCaCerts);
			}

			clientCaCerts = request.GetText();
		}
		else if (request.IsNamed("SSLExcludedCACerts"))
		{
			// These names are stored in CodecOptions fields whose names differ from the option
			// names: checksum here, then openMode and closeMode for the CRL and OCSP options.
			if (request.IsQuery())
			{
				return (sessionOptions.checksum);
			}

			sessionOptions.checksum = request.GetText();
		}
		else if (request.IsNamed("CheckCRL") || request.IsNamed("SSLCheckCRL"))
		{
			if (request.IsQuery())
			{
				return (sessionOptions.openMode + "");
			}

			sessionOptions.openMode = request.GetInt();
		}
		else if (request.IsNamed("CheckOCSP") || request.IsNamed("SSLCheckOCSP"))
		{
			if (request.IsQuery())
			{
				return (sessionOptions.closeMode + "");
			}

			sessionOptions.closeMode = request.GetInt();
		}
		else if (request.IsNamed("RemoteHostIP") && request.IsQuery())
		{
			return (GetRemoteHostIP());
		}
		else if (request.IsQuery() && IsNegotiatedInfoOption(request))
		{
			// Negotiated TLS details are read from the connection's filter state table. A missing
			// table or a missing entry gives an empty string.
			Hashtable info;
			info = GetNegotiatedInfo();
			if (info == null)
			{
				return ("");
			}

			// SSLNegotiatedCipherEncAlg has no entry of its own and returns the
			// SSLNegotiatedCipher entry.
			if (request.IsNamed("SSLNegotiatedCipherEncAlg") && info.ContainsKey("SSLNegotiatedCipher"))
			{
				return ((String)SystemUtilities.GetSynchronized(info, "SSLNegotiatedCipher"));
			}

			if (!info.ContainsKey(request.GetName()))
			{
				return ("");
			}

			return ((String)SystemUtilities.GetSynchronized(info, request.GetName()));
		}
		else if (request.IsNamed("IgnoreUnsupportedTLSVersions"))
		{
			if (request.IsQuery())
			{
				return (ignoreUnsupportedTlsVersions + "");
			}

			ignoreUnsupportedTlsVersions = request.GetBool();
		}
		else if (request.IsNamed("SSLUseExtendedMasterSecret"))
		{
			if (request.IsQuery())
			{
				return (sessionOptions.isEnabled + "");
			}

			sessionOptions.isEnabled = request.GetBool();
		}
		else if (request.IsNamed("SSLRequireReuseSSLSession"))
		{
			if (request.IsQuery())
			{
				return (sessionOptions.isLenient + "");
			}

			sessionOptions.isLenient = request.GetBool();
		}
		else if (request.IsNamed("MaxEarlyDataSize"))
		{
			if (request.IsQuery())
			{
				return (sessionOptions.limit + "");
			}

			sessionOptions.limit = request.GetInt();
		}
		else
		{
			return (base.ProcessOption(request));
		}

		// Every write branch ends here and returns an empty string.
		return ("");
	}

	bool IsNegotiatedInfoOption(SettingsReader request)
	{
		return request.IsNamed("SSLNegotiatedVersion") || request.IsNamed("SSLNegotiatedCipher") || request.IsNamed("SSLNegotiatedCipherEncAlg") || request.IsNamed("SSLNegotiatedCipherSuite") || request.IsNamed("SSLNegotiatedKeySize") || request.IsNamed("SSLNegotiatedKeyExchange") || request.IsNamed("SSLNegotiatedKeyExchangeSize");
	}

	Hashtable GetNegotiatedInfo()
	{
		if (connection != null)
		{
			return connection.GetFilterState();
		}

		return null;
	}

	internal void SetBlocking(bool value)
	{
		connection.SetBlocking(value);
	}

	internal bool GetBlocking()
	{
		return connection.GetBlocking();
	}

	internal bool GetForceDisconnect()
	{
		return connection.GetAutoReconnect();
	}

	internal void SetForceDisconnect(bool value)
	{
		connection.SetAutoReconnect(value);
	}

	internal void SetPollIntervals(int poll, int yield)
	{
		if (connection != null)
		{
			connection.pollInterval = poll;
			connection.yieldInterval = yield;
		}
	}

	public long TakeBytesSent(bool reset)
	{
		return connection.TakeBytesSent(reset);
	}

	public long TakeBytesReceived(bool reset)
	{
		return connection.TakeBytesReceived(reset);
	}

	public virtual void SetConnectionTimeout(int value)
	{
		connectionTimeout = value;
	}

	public virtual int GetConnectionTimeout()
	{
		return connectionTimeout;
	}

	public object GetSslSession()
	{
		return sslSession;
	}

	public void SetSslSession(object value)
	{
		sslSession = value;
	}

	public string GetTls12SignatureAlgorithms()
	{
		return tls12SignatureAlgorithms;
	}

	public void SetTls12SignatureAlgorithms(string value)
	{
		tls12SignatureAlgorithms = value;
	}

	public string GetTls12SupportedGroups()
	{
		return tls12SupportedGroups;
	}

	public void SetTls12SupportedGroups(string value)
	{
		tls12SupportedGroups = value;
	}

	public string GetTls13SignatureAlgorithms()
	{
		return tls13SignatureAlgorithms;
	}

	public void SetTls13SignatureAlgorithms(string value)
	{
		tls13SignatureAlgorithms = value;
	}

	public string GetTls13KeyShareGroups()
	{
		return tls13KeyShareGroups;
	}

	public void SetTls13KeyShareGroups(string value)
	{
		tls13KeyShareGroups = value;
	}

	public string GetTls13SupportedGroups()
	{
		return tls13SupportedGroups;
	}

	public void SetTls13SupportedGroups(string value)
	{
		tls13SupportedGroups = value;
	}

	public string GetClientCaCerts()
	{
		return clientCaCerts;
	}

	public void SetClientCaCerts(string value)
	{
		clientCaCerts = value;
	}

	public string GetCaCerts()
	{
		return caCerts;
	}

	public void SetCaCerts(string value)
	{
		caCerts = value;
	}

	public string GetAlpnProtocols()
	{
		return alpnProtocols;
	}

	public void SetAlpnProtocols(string value)
	{
		alpnProtocols = value;
	}

	public bool GetAllowWeakDhKeys()
	{
		return allowWeakDhKeys;
	}

	public void SetAllowWeakDhKeys(bool value)
	{
		allowWeakDhKeys = value;
	}

	public int GetMaxSslDataSize()
	{
		return maxSslDataSize;
	}

	public void SetMaxSslDataSize(int value)
	{
		maxSslDataSize = value;
	}

	public void SetUseNtlmV2(bool value)
	{
		useNtlmV2 = value;
	}

	public bool GetUseNtlmV2()
	{
		return useNtlmV2;
	}

	public void SetDomain(string value)
	{
		domain = value;
	}

	public string GetDomain()
	{
		return domain;
	}

	public void SetUseIPv6(bool value)
	{
		connection.SetUseIPv6(value);
	}

	public bool GetUseIPv6()
	{
		return connection.GetUseIPv6();
	}

	public int GetIPVersion()
	{
		return connection.GetIPVersion();
	}

	public void SetIPVersion(int value)
	{
		connection.SetIPVersion(value);
	}

	public void SetErrorEncoding(string value)
	{
		errorEncoding = value;
	}

	public string GetErrorEncoding()
	{
		return errorEncoding;
	}

	public void SetMaskSensitiveData(bool value)
	{
		maskSensitiveData = value;
	}

	public virtual bool GetMaskSensitiveData()
	{
		return maskSensitiveData;
	}

	public string GetKeyLogFile()
	{
		return keyLogFile;
	}

	public void SetKeyLogFile(string value)
	{
		keyLogFile = value;
	}

	public CodecOptions GetSessionOptions()
	{
		return sessionOptions;
	}

	public void SetSessionOptions(CodecOptions value)
	{
		sessionOptions = value;
	}

	/// <summary>
	/// Once the base class has left no owning thread, the calls that other threads queued are run
	/// now.
	/// </summary>
	internal override void PopThread()
	{
		base.PopThread();
		if (CurrentThread == null)
		{
			deferredCall.Invoke();
		}
	}

	/// <summary>
	/// After the base wait, closes the link once the delay has run out. For example, with Delay 2
	/// it closes as soon as the current time reaches DelayStart + 2 × MillisecondsPerUnit.
	/// </summary>
	internal override void WaitMilliseconds(int milliseconds)
	{
		try
		{
			base.WaitMilliseconds(milliseconds);
			if (Delay > 0 && DelayStart > 0 && IsConnected())
			{
				if ((DelayStart + (Delay * MillisecondsPerUnit) - ArrayUtil.CurrentTimeMillis()) <= 0)
				{
					ChangeConnection(false, false);
				}
			}
		}
		finally
		{
			// Only the owning thread pumps the connection, replays queued calls and yields to
			// pending GUI events. Other threads just return after the wait.
			if (SystemUtilities.GetCurrentThread() == CurrentThread)
			{
				lock (SyncRoot)
				{
					connection.ProcessNow();
				} // lock

				deferredCall.Invoke();

				ProcessPendingEvents();
			}
		}
	}

	/// <summary>
	/// Waits in 20 ms steps while the link or the firewall connection is up. The total budget is
	/// GetTimeout() × MillisecondsPerUnit, so a budget of 200 ms allows at most ten passes.
	/// </summary>
	protected internal void WaitWhileConnected()
	{
		int remaining = GetTimeout() * MillisecondsPerUnit;
		while (remaining > 0 && (IsConnected() || ((firewall != null) && firewall.IsConnected())))
		{
			lock (SyncRoot)
			{
				SystemUtilities.WaitOnMonitorWithTimeout(SyncRoot, 20);
			} // lock

			remaining -= 20;
			if (SystemUtilities.GetCurrentThread() == CurrentThread)
			{
				lock (SyncRoot)
				{
					connection.ProcessNow();
				} // lock

				deferredCall.Invoke();
			}
		}
	}

	public bool GetCloseStreamAfterTransfer()
	{
		return closeStreamAfterTransfer;
	}

	public void SetCloseStreamAfterTransfer(bool value)
	{
		closeStreamAfterTransfer = value;
	}

	public bool GetSingleLineMode()
	{
		return singleLineMode;
	}

	public void SetSingleLineMode(bool value)
	{
		lock (SyncRoot)
		{
			singleLineMode = value;
			// Turning single-line mode on pauses data when disableOnSingleLine is set. Turning it
			// off does not resume data.
			if (value && disableOnSingleLine)
			{
				SetAcceptData(false);
			}

			// The event-driven switch is applied to the connection only while connected. Otherwise
			// RestoreLineSettings applies singleLineMode when a session starts.
			if (connectionState == StateConnected)
			{
				connection.SetEventDriven(value);
			}
		} // lock
	}

	/// <summary>
	/// Can be changed only while disconnected or disconnecting, because the SOCKS5 handshake reads
	/// it in the middle of connecting.
	/// </summary>
	public void SetFirewallListener(bool value)
	{
		lock (SyncRoot)
		{
			if (connectionState == StateDisconnected || connectionState == StateDisconnecting)
			{
				firewallListener = value;
				return;
			}

			throw new EngineException(ErrorInvalidState, "Action impossible in control's present state.");
		} // lock
	}

	public bool GetFirewallListener()
	{
		return firewallListener;
	}

	public void SetProxyExceptions(string value)
	{
		proxyExceptions = value;
	}

	public string GetProxyExceptions()
	{
		return proxyExceptions;
	}

	public virtual string GetKerberosSpn()
	{
		return kerberosSpn;
	}

	public virtual void SetKerberosSpn(string value)
	{
		kerberosSpn = value;
	}

	/// <summary>
	/// Two separate flags back this setting. Which one is read or written depends on
	/// GetUseInternalSecurity at the time of the call, so changing the engine afterwards exposes
	/// the other flag.
	/// </summary>
	public bool GetIncludeCertChain()
	{
		if (GetUseInternalSecurity())
		{
			return includeCertChainInternal;
		}

		return includeCertChainPlatform;
	}

	public void SetIncludeCertChain(bool value)
	{
		if (GetUseInternalSecurity())
		{
			includeCertChainInternal = value;
		}
		else
		{
			includeCertChainPlatform = value;
			return;
		}
	}

	public void CopyCertChainSettings(SecureTcpClient other)
	{
		includeCertChainPlatform = other.includeCertChainPlatform;
		includeCertChainInternal = other.includeCertChainInternal;
	}

	public bool GetReuseSslSession()
	{
		return reuseSslSession;
	}

	public void SetReuseSslSession(bool value)
	{
		reuseSslSession = value;
	}

	/// <summary>
	/// Cannot be changed while connecting or connected. OnSslStartModeChanged runs only when the
	/// value actually changes.
	/// </summary>
	public virtual void SetSslStartMode(int value)
	{
		lock (SyncRoot)
		{
			if (connectionState == StateConnecting || connectionState == StateConnected)
			{
				throw new EngineException(ErrorWhileConnected, "Action impossible while connected.");
			}

			if (value != sslStartMode)
			{
				sslStartMode = value;
				OnSslStartModeChanged();
			}
		} // lock
	}

	public virtual int GetSslStartMode()
	{
		return sslStartMode;
	}

	/// <summary>
	/// Mode 3 is the only mode that means TLS is off.
	/// </summary>
	public bool IsSslEnabled()
	{
		return !(sslStartMode == ModeThree);
	}

	/// <summary>
	/// Enabling TLS restores defaultMode, which is 0 after a reset. UpdateStatus later treats 0 as
	/// mode 1.
	/// </summary>
	public void SetSslEnabled(bool value)
	{
		if (IsSslEnabled() != value)
		{
			if (value)
			{
				this.SetSslStartMode(defaultMode);
			}
			else
			{
				this.SetSslStartMode(ModeThree);
			}
		}
	}

	/// <summary>
	/// Maps start mode 0 to 1 and keeps every other value. For example, 0 gives 1, which makes
	/// StartSession negotiate TLS right after connecting, while 2 stays 2 and 3 stays 3.
	/// </summary>
	internal virtual void UpdateStatus()
	{
		activeConnectionMode = sslStartMode == ModeNone ? ModeOne : sslStartMode;
	}

	public bool GetSslClientMode()
	{
		return sslClientMode;
	}

	public void SetSslClientMode(bool value)
	{
		sslClientMode = value;
	}

	public bool GetEnableRenegotiation()
	{
		return enableRenegotiation;
	}

	public void SetEnableRenegotiation(bool value)
	{
		enableRenegotiation = value;
	}

	public void SetAllowPlatformAes(bool value)
	{
		allowPlatformAes = value;
	}

	public bool GetAllowPlatformAes()
	{
		return allowPlatformAes;
	}

	public bool GetUseDefaultCredentials()
	{
		return useDefaultCredentials;
	}

	public void SetUseDefaultCredentials(bool value)
	{
		useDefaultCredentials = value;
	}

	public void StartSsl()
	{
		StartSslDefault();
	}

	/// <summary>
	/// Removes the TLS filter from the connection and clears negotiationStep, so a later handshake
	/// starts from scratch.
	/// </summary>
	internal void StopSsl()
	{
		connection.DetachFilter();
		negotiationStep = ModeNone;
	}

	/// <summary>
	/// Uses TimeoutCount when a timer is running and 20 otherwise.
	/// </summary>
	internal void StartSslDefault()
	{
		StartSslWithTimeout(TimeoutStart != 0 ? TimeoutCount : 20);
	}

	/// <summary>
	/// Requires an open connection. On failure the link is closed, any error from closing is
	/// ignored, and the original error is rethrown.
	/// </summary>
	internal void StartSslWithTimeout(int timeout)
	{
		lock (SyncRoot)
		{
			if (!IsConnected())
			{
				throw new EngineException(ErrorInvalidState, "StartSSL can only be invoked while the control is connected.");
			}

			try
			{
				NegotiateSsl(timeout);
			}
			catch (EngineException error)
			{
				try
				{
					ChangeConnection(false, false);
				}
				catch (EngineException)
				{
				}

				throw (error);
			}
		} // lock
	}

	public virtual void SetAcceptedServerCertificate(Certificate2 value)
	{
		acceptedServerCertificate = value;
	}

	public virtual Certificate2 GetAcceptedServerCertificate()
	{
		return acceptedServerCertificate;
	}

	/// <summary>
	/// Returns the same field as GetAcceptedServerCertificate.
	/// </summary>
	public Certificate2 GetExpectedServerCertificate()
	{
		return acceptedServerCertificate;
	}

	public virtual Certificate2 GetSslCertificate()
	{
		return sslCertificate;
	}

	public int GetSslProvider()
	{
		return sslProviderKind;
	}

	/// <summary>
	/// Returns at once when the value is unchanged, before any check. Otherwise the value must be 0
	/// to 2, and 1 is refused while the global UseInternalSecurityApi flag is false.
	/// </summary>
	public void SetSslProvider(int value)
	{
		if (value == sslProviderKind)
		{
			return;
		}

		if (!PdfConstants.UseInternalSecurityApi && value == ModeOne)
		{
			throw new EngineException(202, "The value set for SSLProvider is not compatible with the value set for UseInternalSecurityAPI");
		}

		if (value < ModeNone || value > ModeTwo)
		{
			throw new EngineException(202, "Invalid value for SSLProvider");
		}

		sslProviderKind = value;
	}

	/// <summary>
	/// null clears the certificate. Any other certificate must have a private key and must not come
	/// from a smart-card store. It must also have a native handle unless it is handled by the
	/// internal API.
	/// </summary>
	public virtual void SetSslCertificate(Certificate2 certificate)
	{
		if (certificate != null)
		{
			if (!certificate.HasStoredKey())
			{
				throw new EngineException(ErrorCertNoPrivateKey, "SSLCert must have a private key.");
			}

			if (certificate.IsSmartCardStore())
			{
				throw new EngineException(ErrorUnsupportedOperation, "PKCS11 certificates are not yet supported for this operation.");
			}

			if ((!certificate.ShouldUseInternalApi()) && (certificate.GetNativeHandle() == IntPtr.Zero))
			{
				throw new EngineException(ErrorCertNoX509, "SSLCert must have an X509 certificate.");
			}
		}

		sslCertificate = certificate;
	}

	public void SetSslProviderName(string value)
	{
		lock (SyncRoot)
		{
			sslProviderName = StringHelper.Normalize(value);
		} // lock
	}

	/// <summary>
	/// "*" stands for a fixed default provider name.
	/// </summary>
	public string GetSslProviderName()
	{
		if (sslProviderName.Equals("*"))
		{
			return "Microsoft Unified Security Protocol Provider";
		}

		return sslProviderName;
	}

	/// <summary>
	/// "Internal" sets the static UseInternalSecurityApi flag to false, which affects every
	/// instance, while "InternalThisInstance" changes only this client. Any other value sets the
	/// static flag to true and is stored as the provider name.
	/// </summary>
	public void SetSslProviderOption(string value)
	{
		lock (SyncRoot)
		{
			if (StringHelper.EqualsIgnoreCase(value, "Internal"))
			{
				PdfConstants.UseInternalSecurityApi = false;
			}
			else if (StringHelper.EqualsIgnoreCase(value, "InternalThisInstance"))
			{
				SetUseInternalSecurity(true);
			}
			else
			{
				PdfConstants.UseInternalSecurityApi = true;
				this.SetSslProviderName(value);
			}
		} // lock
	}

	public string GetSslProviderOption()
	{
		if (GetUseInternalSecurity())
		{
			return "Internal";
		}
		else
		{
			return (this.GetSslProviderName());
		}
	}

	public void SetAcceptAnyServerCert(bool value)
	{
		acceptAnyServerCert = value;
	}

	public bool GetAcceptAnyServerCert()
	{
		return acceptAnyServerCert;
	}

	public virtual void SetCompression(bool value)
	{
	}

	public virtual bool GetCompression()
	{
		return false;
	}

	public virtual Certificate2 GetServerCertificate()
	{
		return serverCertificate;
	}

	public void SetSslCipherStrength(int value)
	{
		sslCipherStrength = value;
	}

	public int GetSslCipherStrength()
	{
		return sslCipherStrength;
	}

	/// <summary>
	/// With the internal engine and extended cipher names, the stored list is returned through
	/// CipherSuite.FilterSuiteNames.
	/// </summary>
	public string GetSslCipherList()
	{
		if (GetUseInternalSecurity() && PdfConstants.ExtendedCipherNames)
		{
			return (CipherSuite.FilterSuiteNames(sslCipherList));
		}

		return sslCipherList;
	}

	public void SetSslCipherList(string value)
	{
		sslCipherList = value;
	}

	/// <summary>
	/// Sets the securityFlags value 2 only when every bit of 12288 is present in the new value, and
	/// clears it otherwise. For example, the default 4032 shares no bit with 12288, so the value 2
	/// is cleared.
	/// </summary>
	public void SetSslEnabledProtocols(int value)
	{
		if ((value & 12288) == 12288)
		{
			securityFlags |= 2;
		}
		else
		{
			securityFlags &= -3;
		}

		sslEnabledProtocols = value;
	}

	public int GetSslEnabledProtocols()
	{
		return sslEnabledProtocols;
	}

	public void SetSslSecurityFlags(int value)
	{
		sslSecurityFlags = value;
	}

	public int GetSslSecurityFlags()
	{
		return sslSecurityFlags;
	}

	/// <summary>
	/// Any exception, such as a library that cannot be loaded, counts as not available.
	/// </summary>
	public static bool IsCoreFoundationAvailable()
	{
		try
		{
			return (CFLib.IsCFAvailable());
		}
		catch (System.Exception)
		{
			return false;
		}
	}

	/// <summary>
	/// Exceptions are swallowed, so on failure host and port keep the values the caller passed in.
	/// </summary>
	public static void GetMacProxy(string url, ref string host, ref int port)
	{
		try
		{
			CFLib.GetMacProxy(url, ref host, ref port);
		}
		catch (System.Exception)
		{
		}
	}

	public static bool LookupCipherSuite(string name, ref uint id)
	{
		return NetworkNativeApi.TransCipherName(name, ref id);
	}

	public SessionCache GetSessionCache()
	{
		return sessionCache;
	}

	public void SetSessionCache(SessionCache value)
	{
		sessionCache = value;
	}
	#endregion
	#region Transmission Methods
	/// <summary>
	/// Hands an existing socket to the connection. This is allowed only while fully disconnected.
	/// </summary>
	public virtual void AttachSocket(System.Net.Sockets.Socket socket)
	{
		lock (SyncRoot)
		{
			if (connectionState != StateDisconnected)
			{
				throw new EngineException(ErrorInvalidState, "Action impossible in control's present state.");
			}

			connection.SetOwnerSocket(socket);
		} // lock
	}

	public virtual void Connect()
	{
		ConnectTo(GetRemoteHost(), GetRemotePort());
	}

	/// <summary>
	/// The endpoint setters throw unless the client is disconnected or disconnecting. SetConnected
	/// then also refuses while a connection is in progress or open.
	/// </summary>
	public virtual void ConnectTo(string host, int port)
	{
		SetRemoteHost(host);
		SetRemotePort(port);
		SetConnected(true);
	}

	public virtual void Disconnect()
	{
		OnLog(1, "Disconnecting TCP client", "Info");
		SetConnected(false);
	}

	public string ReadResponse()
	{
		lock (SyncRoot)
		{
			if (connectionState != StateConnected)
			{
				throw new EngineException(ErrorNotConnected, "Action impossible while not connected.");
			}

			// Restarts the inherited timer for this read. If SynchronizeEvents is set, the finally
			// block releases the thread pushed for it.
			ResetState();
			try
			{
				return (ReadLine());
			}
			finally
			{
				if (SynchronizeEvents)
				{
					PopThread();
				}
			}
		} // lock
	}

	internal string ReadLine()
	{
		return ReadBytes(0);
	}

	internal string ReadBytes(int length)
	{
		return ReadText(length, null);
	}

	/// <summary>
	/// Arms a pending read and waits until OnDataArrived fills responseText. For example, with
	/// length 10, arrivals of 6 and 6 bytes return all 12 bytes decoded, because the buffer is
	/// checked only after each whole arrival.
	/// </summary>
	internal string ReadText(int length, string encoding)
	{
		if (connectionState != StateConnected)
		{
			throw new EngineException(ErrorNotConnected, "Action impossible while not connected.");
		}

		responseLength = length;
		responseEncoding = encoding;
		responseText = null;
		lineBuffer.Clear();
		lineBuffer.SetEncoding(Encodings.GetDefault());
		SetAcceptData(true);
		// A dropped link ends the wait with the pending error, or with error 32000 when there is
		// none.
		while (responseText == null)
		{
			if (!IsConnected())
			{
				throw (PendingException == null ? new EngineException(ErrorConnectionClosed, "Connection closed.") : PendingException);
			}

			WaitForTimeout();
		} // while
		responseLength = 0;
		responseEncoding = null;
		return (responseText);
	}

	public virtual void Send(byte[] data)
	{
		SendAllBytes(data);
	}

	public virtual void SendBytes(byte[] data)
	{
		SendAllBytes(data);
	}

	public virtual void SendRange(byte[] data, int offset, int length)
	{
		SendBytesRange(data, offset, length);
	}

	/// <summary>
	/// SendText encodes with GetCharset, while SendLine uses the default encoding and appends
	/// LineEnding.
	/// </summary>
	public virtual void SendText(string text)
	{
		SendAllBytes(StringHelper.Encode(text, GetCharset()));
	}

	public void SendLine(string text)
	{
		SendAllBytes(Encodings.GetBytes(text + LineEnding));
	}
	#endregion
	#region Firewall Support
	public virtual FirewallSettings GetFirewall()
	{
		return firewall;
	}

	/// <summary>
	/// Stores a clone when Clone succeeds and the given instance otherwise. In both cases the
	/// stored settings are marked disconnected.
	/// </summary>
	public virtual void SetFirewall(FirewallSettings value)
	{
		lock (SyncRoot)
		{
			if (connectionState == StateDisconnected || connectionState == StateDisconnecting)
			{
				if (value != null)
				{
					try
					{
						firewall = (FirewallSettings)(value.Clone());
					}
					catch (System.Exception)
					{
						firewall = value;
					}

					firewall.SetConnected(false);
				}
				else
				{
					firewall = null;
				}

				return;
			}

			throw new EngineException(ErrorInvalidState, "Action impossible in control's present state.");
		} // lock
	}

	public byte[] GetFirewallData()
	{
		return firewallData;
	}

	/// <summary>
	/// Stores a copy of the given range, so later changes to the caller's array are not sent. null
	/// stores an empty array.
	/// </summary>
	public void SetFirewallData(byte[] data, int offset, int length)
	{
		lock (SyncRoot)
		{
			if (connectionState == StateDisconnected || connectionState == StateDisconnecting)
			{
				if (data == null)
				{
					firewallData = PdfConstants.EmptyBytes;
				}
				else
				{
					firewallData = new byte[length];
					ArrayUtil.Copy(data, offset, firewallData, 0, length);
				}

				return;
			}

			throw new EngineException(ErrorInvalidState, "Action impossible in control's present state.");
		} // lock
	}

	public void SetFirewallData(byte[] data)
	{
		this.SetFirewallData(data, 0, data == null ? 0 : data.Length);
	}

	/// <summary>
	/// Keeps the text as given for GetLocalHost and passes the normalized form to the connection.
	/// </summary>
	public virtual void SetLocalHost(string host)
	{
		lock (SyncRoot)
		{
			if (connectionState == StateDisconnected || connectionState == StateDisconnecting)
			{
				localHost = host;
				connection.SetLocalHost(StringHelper.Normalize(host));
			}
			else
			{
				string message = "Cannot change the LocalHost at this time. A connection is in progress.";
				throw new EngineException(ErrorLocalHostBusy, message);
			}
		} // lock
	}

	/// <summary>
	/// While connected, a local host recorded by this class, such as a SOCKS5 bind address, takes
	/// precedence over the socket's own value.
	/// </summary>
	public virtual string GetLocalHost()
	{
		lock (SyncRoot)
		{
			return (connectionState == StateConnected && localHost.Length > 0 ? localHost : connection.GetLocalHost());
		} // lock
	}

	public virtual void SetLocalPort(int port)
	{
		lock (SyncRoot)
		{
			if (connectionState == StateDisconnected || connectionState == StateDisconnecting)
			{
				connection.SetLocalPort(port);
				return;
			}

			string message = "Cannot change the LocalPort at this time. A connection is in progress.";
			throw new EngineException(ErrorLocalPortBusy, message);
		} // lock
	}

	/// <summary>
	/// As with GetLocalHost, a port taken from a SOCKS5 bind reply takes precedence while
	/// connected.
	/// </summary>
	public virtual int GetLocalPort()
	{
		lock (SyncRoot)
		{
			return (connectionState == StateConnected && localPort != 0 ? localPort : connection.GetLocalPort());
		} // lock
	}

	public virtual void SetRemoteHost(string host)
	{
		lock (SyncRoot)
		{
			if (connectionState == StateDisconnected || connectionState == StateDisconnecting)
			{
				remoteHost = StringHelper.Normalize(host);
			}
			else
			{
				string message = "Cannot change the RemoteHost at this time. A connection is in progress.";
				throw new EngineException(ErrorRemoteHostBusy, message);
			}
		} // lock
	}

	public virtual string GetRemoteHost()
	{
		return remoteHost;
	}

	/// <summary>
	/// Returns the address that the socket actually reached, which is the proxy when one is used.
	/// Any error gives an empty string.
	/// </summary>
	public string GetRemoteHostIP()
	{
		try
		{
			if (connection != null)
			{
				return (connection.GetRemoteHost());
			}
		}
		catch (System.Exception)
		{
		}

		return ("");
	}

	public string GetSslServerName()
	{
		return sslServerName;
	}

	/// <summary>
	/// null is stored as an empty string. An empty name makes NegotiateSsl fall back to the remote
	/// host name.
	/// </summary>
	public void SetSslServerName(string value)
	{
		if (value == null)
		{
			value = "";
		}

		sslServerName = value;
	}

	public void SetRemotePort(int port)
	{
		lock (SyncRoot)
		{
			if (connectionState == StateDisconnected || connectionState == StateDisconnecting)
			{
				remotePort = port;
				return;
			}

			string message = "Cannot change the RemotePort at this time. A connection is in progress.";
			throw new EngineException(ErrorRemotePortBusy, message);
		} // lock
	}

	public virtual int GetRemotePort()
	{
		return remotePort;
	}

	/// <summary>
	/// Also clears negotiationStep, so each restarted timer goes with a fresh TLS state.
	/// </summary>
	internal override void ResetState()
	{
		base.ResetState();
		negotiationStep = ModeNone;
	}

	/// <summary>
	/// Opens or closes the link. A call is blocking when a timeout is set, or when connecting with
	/// ConnectionTimeout above zero.
	/// </summary>
	public virtual void SetConnected(bool connect)
	{
		lock (SyncRoot)
		{
			// For example, with TimeoutCount 0 and ConnectionTimeout 15, connecting is blocking.
			// With no timer running yet, startedTimer is then true and this call owns the timer.
			bool blocking = (TimeoutCount > 0 || (connect && connectionTimeout > 0));
			bool startedTimer = blocking && TimeoutStart == 0;
			if (connect)
			{
				if (connectionState == StateConnecting)
				{
					throw new EngineException(ErrorAlreadyConnecting, "Already connecting. If you want to reconnect, close the current connection first.");
				}
				else if (connectionState == StateConnected)
				{
					throw new EngineException(ErrorAlreadyConnected, "Already connected. If you want to reconnect, close the current connection first.");
				}

				// Only the caller that started the timer resets it, and the finally block clears
				// TimeoutStart again so that nested calls do not share a deadline.
				if (startedTimer)
				{
					ResetState();
				}
				else
				{
					negotiationStep = 0;
				}
			}

			try
			{
				ChangeConnection(connect, blocking);
			}
			finally
			{
				if (startedTimer)
				{
					TimeoutStart = 0;
					if (SynchronizeEvents)
					{
						PopThread();
					}
				}
			} // try
		} // lock
	}

	/// <summary>
	/// Shared by connect and disconnect. It prepares the target endpoint and state, tells the
	/// connection to act, and in blocking mode waits until a callback changes connectionState.
	/// </summary>
	internal virtual void ChangeConnection(bool connect, bool blocking)
	{
		int savedTimeout = TimeoutCount;
		long savedStart = TimeoutStart;
		bool restoreTimeout = false;
		// A blocking connect with ConnectionTimeout above zero uses that value in place of
		// TimeoutCount. The finally block restores it, and restores TimeoutStart only when
		// AbsoluteTimeoutEnabled is set.
		if (connect && blocking)
		{
			if (connectionTimeout > 0)
			{
				TimeoutCount = connectionTimeout;
				restoreTimeout = true;
			}

			if (TimeoutCount > 0)
			{
				ResetState();
			}
		}
		else if (!connect && blocking)
		{
			// A blocking disconnect gets a fresh timer start so that it has its own time budget.
			if (TimeoutCount > 0)
			{
				ResetTimeoutStart();
			}
		}
		try
		{
			int previousState;
			if (connect)
			{
				// CheckProtocols can throw before any socket activity, so invalid TLS settings
				// fail without touching the network.
				UpdateStatus();
				CheckProtocols();
				if (!IsConnected())
				{
					// The system proxy is looked up only when auto-detect is on and no proxy is
					// already enabled. A host that the registry bypasses gets firewall type 0,
					// which means a direct connection.
					if (firewall != null && firewall.GetAutoDetect())
					{
						if (!firewall.IsProxyEnabled())
						{
							if (!ProxyCredentials.IsBypassedByRegistry(remoteHost, remotePort, null))
							{
								DetectSystemProxy();
							}
							else
							{
								firewall.SetFirewallType(ModeNone);
							}
						}
					}
				}

				bool bypassed;
				// The firewall's keep-alive flag serves as the switch for this connection:
				// IsFirewallActive and OnConnected require it. A host listed in ProxyExceptions
				// therefore connects directly even when a proxy is configured.
				bypassed = ProxyCredentials.MatchesBypassList(GetProxyExceptions(), remoteHost, remotePort, null);
				if (firewall != null)
				{
					firewall.SetKeepAlive(!bypassed);
				}

				// With an active proxy the socket goes to the proxy, and the real host and port
				// are sent later in the handshake.
				if (IsFirewallActive())
				{
					connection.SetRemoteHost(firewall.GetHost());
					connection.SetRemotePort(firewall.GetPort());
				}
				else
				{
					connection.SetRemoteHost(remoteHost);
					connection.SetRemotePort(remotePort);
				}

				negotiatedProtocols = "";
				connectionState = StateConnecting;
				firewallStep = 0;
				lineBuffer.Clear();
				SetLastError(null);
				connection.SetEnabled(true);
			}
			else
			{
				// If already disconnected, only the connection is told to close, and the state
				// machine is left unchanged.
				if (connectionState == StateDisconnected)
				{
					connection.ChangeConnection(false, false);
					return;
				}

				connectionState = StateDisconnecting;
			}

			// previousState holds Connecting or Disconnecting. The blocking wait below runs until
			// a callback moves connectionState away from it.
			connectMode = blocking ? 1 : 2;
			previousState = connectionState;
			try
			{
				connection.ChangeConnection(connect, blocking);
			}
			catch (EngineException exc)
			{
				// After a failure, the state becomes Disconnected unless a callback has already
				// moved a connect attempt to Disconnecting.
				if (!connect || connectionState != StateDisconnecting)
				{
					connectionState = StateDisconnected;
				}

				throw exc;
			}

			// A non-blocking call returns here. The outcome then arrives only through events.
			if (connectMode != 1)
			{
				return;
			}

			bool wasConnected;
			// Also keeps waiting while sslNegotiating is set, so a blocking connect returns only
			// after the TLS step has finished.
			while (previousState == connectionState || sslNegotiating)
			{
				try
				{
					WaitForTimeout();
				}
				catch (EngineException error)
				{
					// A timeout or error while waiting forces Disconnected and closes the socket.
					// Disconnected is raised only if the link had reached Connected.
					wasConnected = connectionState == StateConnected;
					connectionState = StateDisconnected;
					connection.ChangeConnection(false, false);
					if (wasConnected)
					{
						RaiseDisconnected(error);
					}

					throw error;
				}
			}
		}
		finally
		{
			// Runs on every exit path, so the caller's timeout settings are never left replaced by
			// ConnectionTimeout.
			if (restoreTimeout)
			{
				TimeoutCount = savedTimeout;
				if (AbsoluteTimeoutEnabled)
				{
					TimeoutStart = savedStart;
				}
			}
		}
	}

	/// <summary>
	/// Fills the firewall settings from the operating system's proxy configuration. An HTTPS proxy
	/// becomes type 1 and a SOCKS proxy becomes type 3.
	/// </summary>
	void DetectSystemProxy()
	{
		// On macOS the HTTPS lookup is tried first and the SOCKS lookup second. The first answer
		// with a host and a port of at least 0 wins.
		if (PdfConstants.IsMacOS() && IsCoreFoundationAvailable())
		{
			string proxyHost = "";
			int proxyPort = -1;
			GetMacProxy("https://" + remoteHost, ref proxyHost, ref proxyPort);
			if (proxyHost.Length > 0 && proxyPort > -1)
			{
				firewall.SetHost(proxyHost);
				firewall.SetPort(proxyPort);
				firewall.SetFirewallType(1);
				return;
			}

			GetMacProxy("socks://" + remoteHost + ":" + remotePort.ToString(), ref proxyHost, ref proxyPort);
			if (proxyHost.Length > 0 && proxyPort > -1)
			{
				firewall.SetHost(proxyHost);
				firewall.SetPort(proxyPort);
				firewall.SetFirewallType(3);
				return;
			}
		}

		if (!ProxyCredentials.ReadProxyEnabled(raiseProxyReadErrors))
		{
			return;
		}

		// Parses entries such as "https=p1:8080;socks=p2:1080". The host runs up to the first
		// colon, entries without a "socks=" or "https=" prefix are ignored, and a non-numeric port
		// throws from int.Parse.
		PathSplitter splitter = new PathSplitter(ProxyCredentials.ReadProxyServer(raiseProxyReadErrors), ";");
		string socksHost = "";
		string httpsHost = "";
		int socksPort = -1;
		int httpsPort = -1;

		while (splitter.HasMoreTokens())
		{
			string entry = splitter.NextToken();
			int equalsIndex = entry.IndexOf("=", System.StringComparison.Ordinal);
			int colonIndex = entry.IndexOf(":", System.StringComparison.Ordinal);
			if (equalsIndex > -1 && colonIndex > -1 && entry.StartsWith("socks=", System.StringComparison.Ordinal))
			{
				socksHost = StringHelper.Substring(entry, equalsIndex + 1, colonIndex);
				socksPort = int.Parse(StringHelper.SubstringFrom(entry, colonIndex + 1).Trim());
			}
			else if (equalsIndex > -1 && colonIndex > -1 && entry.StartsWith("https=", System.StringComparison.Ordinal))
			{
				httpsHost = StringHelper.Substring(entry, equalsIndex + 1, colonIndex);
				httpsPort = int.Parse(StringHelper.SubstringFrom(entry, colonIndex + 1).Trim());
			}
		}

		// HTTPS beats SOCKS. For the example above the result is host p1, port 8080, type 1.
		if (httpsHost.Length > 0 && httpsPort > -1)
		{
			firewall.SetHost(httpsHost);
			firewall.SetPort(httpsPort);
			firewall.SetFirewallType(1);
			return;
		}

		if (socksHost.Length > 0 && socksPort > -1)
		{
			firewall.SetHost(socksHost);
			firewall.SetPort(socksPort);
			firewall.SetFirewallType(3);
		}
	}
	#endregion
	#region State
	public bool GetFlagA()
	{
		return flagA;
	}

	public void SetFlagA(bool value)
	{
		flagA = value;
	}

	public bool GetFlagB()
	{
		return flagB;
	}

	public void SetFlagB(bool value)
	{
		flagB = value;
	}

	public bool IsDisconnected()
	{
		return connectionState == StateDisconnected;
	}

	public bool IsConnecting()
	{
		return connectionState == StateConnecting;
	}

	public virtual bool IsConnected()
	{
		return connectionState == StateConnected;
	}

	public bool IsDisconnecting()
	{
		return connectionState == StateDisconnecting;
	}

	public virtual void PauseData()
	{
		SetAcceptData(false);
	}

	public virtual void ResumeData()
	{
		SetAcceptData(true);
	}

	/// <summary>
	/// The value is always stored, but it reaches the connection only while connected. StartSession
	/// applies it when a session begins.
	/// </summary>
	public virtual void SetAcceptData(bool value)
	{
		lock (SyncRoot)
		{
			acceptData = value;
			if (connectionState == StateConnected)
			{
				connection.SetEnabled(value);
			}
		} //lock
	}

	public bool GetAcceptData()
	{
		return this.IsAcceptData();
	}

	public bool IsAcceptData()
	{
		return acceptData;
	}

	/// <summary>
	/// Stores a copy, so the caller can reuse its array.
	/// </summary>
	public void SetEolDelimiter(byte[] delimiter)
	{
		lock (SyncRoot)
		{
			eolDelimiter = StringHelper.CloneBytes(delimiter);

			if (connectionState == StateConnected)
			{
				connection.SetDelimiter(eolDelimiter);
			}
		} //lock
	}

	/// <summary>
	/// Pauses data while the framing settings change, then restores the earlier acceptance. That
	/// restore also overrides the pause that SetSingleLineMode may apply.
	/// </summary>
	public void SetLineMode(byte[] delimiter, int maxLength, bool singleLine)
	{
		lock (SyncRoot)
		{
			bool wasAccepting = this.IsAcceptData();
			this.SetAcceptData(false);
			this.SetEolDelimiter(delimiter);
			this.SetMaxLineLength(maxLength);
			this.SetSingleLineMode(singleLine);
			this.SetAcceptData(wasAccepting);
		} //lock
	}

	public void SetEolDelimiter(byte[] data, int offset, int length)
	{
		this.SetEolDelimiter(StringHelper.CopyRange(data, offset, length));
	}

	public byte[] GetEolDelimiter()
	{
		return eolDelimiter;
	}
	#endregion

	//File transfers

	public virtual void SendFile(string path)
	{
		// Reads the file through a stream that SendStreamCore always closes. An IOException while
		// opening becomes ErrorCannotOpenFile.
		try
		{
			fileTransfer = true;
			fileBytesSent = 0;
			this.SendStreamCore(StreamAdapter.Wrap(new StreamWrapper(StreamAdapter.FromSource(new FileSource(path)))), true);
		}
		catch (System.IO.IOException ioe)
		{
			string message = "Could not open file: " + EngineException.GetMessage(ioe);
			throw new EngineException(ErrorCannotOpenFile, message);
		}
	}

	/// <summary>
	/// Clears fileTransfer, so GetBytesToSend does not report file progress for plain streams.
	/// </summary>
	public void SendStream(StreamAdapter stream)
	{
		fileTransfer = false;
		SendStreamCore(stream, closeStreamAfterTransfer);
	}

	/// <summary>
	/// Copies a stream to the link in buffer-sized reads until Read returns 0 or less.
	/// </summary>
	public virtual void SendStreamCore(StreamAdapter stream, bool closeAfter)
	{
		try
		{
			// Refused when the connection is non-blocking and the timeout is zero, because the
			// loop below needs blocking sends.
			if ((!connection.GetBlocking()) && GetTimeout() == 0)
			{
				throw new EngineException(ErrorUnsupportedOperation, "This operation cannot be performed in a non-blocking manner.");
			}

			// Starts the timer only if none is running. The inner finally clears it again, as
			// SetConnected does.
			bool startedTimer = (TimeoutCount > 0 && TimeoutStart == 0);
			if (startedTimer)
			{
				ResetState();
			}

			try
			{
				// An out-buffer size of 0 gives a 65536-byte buffer.
				byte[] buffer = new byte[GetOutBufferSize() == 0 ? 65536 : GetOutBufferSize()];
				int read = -1;
				// Each block is sent under the lock through SendWithMode, which splits it into
				// 65536-byte slices and checks the link before each slice.
				while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
				{
					lock (SyncRoot)
					{
						SendWithMode(buffer, 0, read, 1);
						if (fileTransfer)
						{
							fileBytesSent += read;
						}
					} // lock
				} // while
			}
			finally
			{
				if (startedTimer)
				{
					TimeoutStart = 0;
					if (SynchronizeEvents)
					{
						PopThread();
					}
				}
			} // try
			return;
		}
		catch (System.IO.IOException ioe)
		{
			// Read errors become ErrorCannotRead. Errors while closing the stream in the finally
			// block are ignored.
			throw new EngineException(ErrorCannotRead, "Cannot read from stream: " + EngineException.GetMessage(ioe));
		}
		finally
		{
			try
			{
				// The stream is closed even after a failure, as long as closeAfter was requested.
				if (closeAfter && stream != null)
				{
					stream.Close();
				}
			}
			catch (System.IO.IOException)
			{
				;
			}
		} // try
	}

	/// <summary>
	/// Data that arrives while no ReadText is pending is written here, in addition to being raised
	/// as events.
	/// </summary>
	public virtual void SetDownloadStream(StreamAdapter stream)
	{
		downloadStream = stream;
	}

	protected internal virtual void Abort()
	{
		try
		{
			ChangeConnection(false, false);
		}
		catch (EngineException)
		{
		}
	}

	/// <summary>
	/// Empty or null data is ignored instead of being passed to the socket.
	/// </summary>
	public void SendUrgent(byte[] data)
	{
		if (data != null && data.Length != 0)
		{
			connection.SendUrgentData(data);
		}
	}

	public void SendAllBytes(byte[] data)
	{
		if (data == null || data.Length == 0)
		{
			return;
		}

		SendBytesRange(data, 0, data.Length);
	}

	/// <summary>
	/// Clears fileTransfer. Null or zero-length data returns before the connected check, so it
	/// succeeds even when the client is not connected.
	/// </summary>
	public virtual void SendBytesRange(byte[] data, int offset, int length)
	{
		{
			fileTransfer = false;
			if (data == null || length == 0)
			{
				return;
			}

			lock (SyncRoot)
			{
				if (connectionState != StateConnected)
				{
					throw new EngineException(ErrorNotConnected, "Action impossible while not connected.");
				}

				bool startedTimer;
				startedTimer = TimeoutCount > 0 && TimeoutStart == 0;
				if (startedTimer)
				{
					ResetState();
				}
				try
				{
					connection.SendRange(data, offset, length);
					return;
				}
				finally
				{
					if (startedTimer)
					{
						TimeoutStart = 0;
						if (SynchronizeEvents)
						{
							PopThread();
						}
					}
				} // try
			} // lock
		}
	}

	internal void SendChunked(byte[] data, int mode, int chunkSize)
	{
		SendChunkedRange(data, 0, data.Length, mode, chunkSize);
	}

	/// <summary>
	/// Sends the range in slices of at most chunkSize bytes. For example, 150000 bytes with a
	/// chunkSize of 65536 go out as 65536, 65536 and 18928.
	/// </summary>
	internal void SendChunkedRange(byte[] data, int offset, int length, int mode, int chunkSize)
	{
		lock (SyncRoot)
		{
			while (length > 0)
			{
				// Checked before every slice, so a link that drops in the middle throws after a
				// partial send.
				if (connectionState != StateConnected)
				{
					throw new EngineException(ErrorNotConnected, "Action impossible while not connected.");
				}

				int count = length > chunkSize ? chunkSize : length;
				connection.SendWithMode(data, offset, count, mode);
				offset += count;
				length -= count;
			} // while
		} // lock
	}

	internal virtual void WriteBytes(byte[] data, int mode)
	{
		SendChunkedRange(data, 0, data.Length, mode, 65536);
	}

	internal void SendWithMode(byte[] data, int offset, int length, int mode)
	{
		SendChunkedRange(data, offset, length, mode, 65536);
	}

	/// <summary>
	/// Returns 0 when not connected. During SendFile it returns the bytes already sent.
	/// </summary>
	public virtual int GetBytesToSend()
	{
		lock (SyncRoot)
		{
			if (connectionState != StateConnected)
			{
				return (0);
			}

			if (fileTransfer)
			{
				return (fileBytesSent);
			}

			// In blocking mode (a non-zero timeout) it returns 0. Only non-blocking mode asks the
			// connection.
			if (GetTimeout() != 0)
			{
				return (0);
			}

			return (connection.GetOutgoingType());
		} // lock
	}

	public virtual bool IsReadyToSend()
	{
		return sslNegotiationPending;
	}

	/// <summary>
	/// Also sets the connection's read chunk size, so one value limits both the line length and
	/// each read.
	/// </summary>
	public void SetMaxLineLength(int value)
	{
		lock (SyncRoot)
		{
			maxLineLength = value;
			connection.SetReadChunkSize(value);
		} // lock
	}

	public int GetMaxLineLength()
	{
		return maxLineLength;
	}

	/// <summary>
	/// After updating the size, dispatches once more outside the lock, so data already buffered is
	/// delivered under the new size.
	/// </summary>
	public void ApplyEventChunkSize(int value)
	{
		this.SetEventChunkSize(value);
		if (!dispatchingChunks)
		{
			DispatchChunks(PdfConstants.EmptyBytes, 0, 0, false);
		}
	}

	/// <summary>
	/// Flushes buffered data at once under the new size, unless a dispatch is already running.
	/// </summary>
	public void SetEventChunkSize(int value)
	{
		lock (SyncRoot)
		{
			eventChunkSize = value;
			if (!dispatchingChunks)
			{
				DispatchChunks(PdfConstants.EmptyBytes, 0, 0, false);
			}
		} //lock
	}

	public int GetEventChunkSize()
	{
		return eventChunkSize;
	}

	/// <summary>
	/// Stored as the connection's secured flag.
	/// </summary>
	public bool GetUseHttpPolicyFileMethod()
	{
		return connection.IsSecuredFlag();
	}

	public void SetUseHttpPolicyFileMethod(bool value)
	{
		lock (SyncRoot)
		{
			connection.SetSecured(value);
		} // lock
	}

	public void SetLinger(bool value)
	{
		lock (SyncRoot)
		{
			connection.SetLingerEnabled(value);
		}
	}

	public bool GetLinger()
	{
		return connection.GetLingerEnabled();
	}

	public void SetLingerTime(int value)
	{
		lock (SyncRoot)
		{
			connection.SetLingerTime(value);
		}
	}

	public int GetLingerTime()
	{
		return connection.GetLingerTime();
	}

	public void SetOutOfBandInline(bool value)
	{
		lock (SyncRoot)
		{
			connection.SetOutOfBandInline(value);
		}
	}

	public bool GetOutOfBandInline()
	{
		return connection.GetOutOfBandInline();
	}

	public void SetNoDelay(bool value)
	{
		lock (SyncRoot)
		{
			connection.SetNoDelay(value);
		}
	}

	public bool GetNoDelay()
	{
		return connection.GetNoDelay();
	}

	public virtual void SetTcpKeepAlive(bool value)
	{
		lock (SyncRoot)
		{
			connection.SetKeepAlive2(value);
		}
	}

	public virtual bool GetTcpKeepAlive()
	{
		return connection.GetKeepAlive();
	}

	public void SetKeepAliveTime(int value)
	{
		lock (SyncRoot)
		{
			connection.SetKeepAliveTime(value);
		}
	}

	public int GetKeepAliveTime()
	{
		return connection.GetKeepAliveTime();
	}

	public virtual void SetKeepAliveInterval(int value)
	{
		lock (SyncRoot)
		{
			connection.SetKeepAliveInterval(value);
		}
	}

	public virtual int GetKeepAliveInterval()
	{
		return connection.GetKeepAliveInterval();
	}

	public virtual void SetInBufferSize(int value)
	{
		lock (SyncRoot)
		{
			connection.SetReceiveBufferHint(value);
		}
	}

	public int GetInBufferSize()
	{
		return connection.GetReceiveBufferHint();
	}

	public virtual void SetOutBufferSize(int value)
	{
		lock (SyncRoot)
		{
			connection.SetSendBufferHint(value);
		}
	}

	public int GetOutBufferSize()
	{
		return connection.GetSendBufferHint();
	}

	internal void SetMaxTransferRate(long value)
	{
		lock (SyncRoot)
		{
			connection.SetReadRateLimit(value);
		}
	}

	internal long GetMaxTransferRate()
	{
		return connection.GetReadRateLimit();
	}

	/// <summary>
	/// A timeout of 0 makes the connection non-blocking, and any positive timeout makes it
	/// blocking.
	/// </summary>
	public override void SetTimeout(int seconds)
	{
		base.SetTimeout(seconds);
		connection.SetBlocking((seconds > 0));
	}

	/// <summary>
	/// True only for a non-zero firewall type whose keep-alive flag is set, meaning
	/// ChangeConnection did not bypass the proxy for this host.
	/// </summary>
	public bool IsFirewallActive()
	{
		return firewall != null && firewall.GetFirewallType() != ModeNone && firewall.GetKeepAlive();
	}

	/// <summary>
	/// Adds a User-Agent header only when the firewall tag is not empty.
	/// </summary>
	string GetUserAgentHeader()
	{
		string userAgent;
		userAgent = firewall.GetTag();
		if (!StringHelper.IsNullOrEmpty(userAgent))
		{
			return "User-Agent: " + userAgent + LineEnding;
		}

		return "";
	}

	/// <summary>
	/// Sends the CONNECT request line, an optional Basic Proxy-Authorization header, the optional
	/// User-Agent header and firewallData. A final CRLF then ends the header block. For example,
	/// host ::1 and port 443 give "CONNECT [::1]:443 HTTP/1.0".
	/// </summary>
	void SendHttpConnect()
	{
		string host = BracketIPv6(remoteHost);
		string request = "CONNECT " + host + ":" + remotePort.ToString() + " HTTP/1.0\r\n";
		string authorization = firewall.GetAuthorization();
		if (authorization.Length > 0)
		{
			request = request + "Proxy-Authorization: Basic " + authorization + LineEnding;
		}

		request += GetUserAgentHeader();
		SendRaw(StringHelper.StringToBytes(((object)request).ToString()));
		if (firewallData.Length != 0)
		{
			SendRaw(firewallData);
		}

		SendRaw(PdfConstants.CrLf);
	}

	/// <summary>
	/// Handles the HTTP CONNECT reply when OnConnected has set a line-feed delimiter, so each
	/// completed unit is one line. The first completed line is kept as the status line, and a later
	/// empty line (or one starting with CR) ends the headers.
	/// </summary>
	void HandleHttpTunnelReply(byte[] data, bool complete)
	{
		int length = data.Length;

		if (firewallResponse == null)
		{
			if (complete)
			{
				responseBuffer.AppendRange(data, 0, data.Length);
				int end = responseBuffer.Length();
				// Removes the CR left before the line feed. length is reduced to match, so the
				// trailing CR is also left out of the forwarded data.
				if (responseBuffer.ByteAt(end - 1) == 13)
				{
					end--;
					length--;
				}

				firewallResponse = responseBuffer.Slice(0, end);
			}
			else
			{
				responseBuffer.Append(data);
			} // if
		}
		else if (complete)
		{
			if (data.Length == 0 || data[0] == 13)
			{
				try
				{
					// Index 9 is the first status digit: in "HTTP/1.0 200 OK" it is '2', which has
					// the byte value 50. The values 52 and 53 stand for the digits 4 and 5. Other
					// first digits neither complete the tunnel nor throw.
					if (firewallResponse[9] == 50)
					{
						CompleteConnection();
					}
					else if (firewallResponse[9] == 52 || firewallResponse[9] == 53)
					{
						string message = "Firewall error. " + StringHelper.DecodeString(firewallResponse, errorEncoding) + ".";
						OnStatusLine(ErrorFirewall, message);
						throw new EngineException(ErrorFirewall, message);
					} // if
				}
				catch (System.Exception)
				{
					// Every exception here, including a status line shorter than ten bytes, is
					// rethrown as a firewall error that quotes the status line.
					throw new EngineException(ErrorFirewall, "Firewall error. " + StringHelper.DecodeString(firewallResponse, errorEncoding) + ".");
				} // try
			} // if
		} // if

		// Every line is also passed to OnFirewallData, because the OnDataArrived caller skips the
		// raw forward for type 1.
		if (length == data.Length)
		{
			OnFirewallData(data);
			return;
		}

		OnFirewallData(StringHelper.CopyRange(data, 0, length));
	}

	/// <summary>
	/// Type 4 uses NTLM. Types 5 and 11 use Negotiate.
	/// </summary>
	string GetAuthScheme()
	{
		if (firewall.GetFirewallType() != ModeFour)
		{
			return "Negotiate";
		}

		return "NTLM";
	}

	/// <summary>
	/// The TLS filter state, if a filter is attached, is passed to the authenticator as channel
	/// binding data.
	/// </summary>
	object GetChannelBinding()
	{
		if (connection.GetFilter() != null)
		{
			return connection.GetFilter().GetStreamState();
		}

		return null;
	}

	internal string CreateAuthToken(string scheme, string user, string password, string host, string challenge)
	{
		// Built once, with the NTLMv2 setting and server certificate current at that time. Later
		// changes to either do not reach an existing authenticator.
		if (ntlmAuthenticator == null)
		{
			ntlmAuthenticator = new NtlmAuthenticator(false, useSystemSspi, extendedProtection);
			ntlmAuthenticator.SetUseNtlmV2(GetUseNtlmV2());
			ntlmAuthenticator.SetServerCertificate(GetServerCertificate());
		}
		try
		{
			ntlmAuthenticator.SetNoLmResponse(noLmResponse);
			// The challenge is Base64 text. An empty challenge yields the first token of the
			// exchange.
			byte[] challengeBytes = StringHelper.Base64Decode(StringHelper.GetAsciiBytes(challenge));
			byte[] token = ntlmAuthenticator.CreateToken(scheme, user, domain, password, host, challengeBytes, GetChannelBinding());
			if (token == null)
			{
				return "";
			}

			// The returned Base64 text has LineEnding removed, so it fits in a single header line.
			// A null token gives an empty string.
			return (StringHelper.GetAsciiString(StringHelper.Base64Encode(token)).Replace(LineEnding, ""));
		}
		catch (System.Exception ex)
		{
			throw new EngineException(0, EngineException.GetMessage(ex));
		}
	}

	internal byte[] GetSessionKey()
	{
		if (ntlmAuthenticator != null)
		{
			return (ntlmAuthenticator.GetSessionKey());
		}

		return PdfConstants.EmptyBytes;
	}

	/// <summary>
	/// result is a one-element array filled in by UnwrapMessage. Without an authenticator the
	/// method returns an empty string.
	/// </summary>
	internal string ProcessAuthChallenge(string challenge, int flags, bool[] result)
	{
		if (ntlmAuthenticator == null)
		{
			return "";
		}

		try
		{
			byte[] challengeBytes = StringHelper.Base64Decode(StringHelper.GetAsciiBytes(challenge));
			return StringHelper.GetAsciiString(StringHelper.Base64Encode(ntlmAuthenticator.UnwrapMessage(challengeBytes, flags, result)));
		}
		catch (System.Exception ex)
		{
			throw new EngineException(0, EngineException.GetMessage(ex));
		}
	}

	/// <summary>
	/// Without an authenticator the method returns an empty string. Otherwise the wrapped bytes are
	/// Base64-encoded without line endings, and errors are rethrown with code 0.
	/// </summary>
	internal string WrapAuthMessage(byte[] data, int flags, bool encrypt)
	{
		if (ntlmAuthenticator == null)
		{
			return "";
		}

		try
		{
			return (StringHelper.GetAsciiString(StringHelper.Base64Encode(ntlmAuthenticator.WrapMessage(data, flags, encrypt))).Replace(LineEnding, ""));
		}
		catch (System.Exception ex)
		{
			throw new EngineException(0, EngineException.GetMessage(ex));
		}
	}

	/// <summary>
	/// Processes the challenge first, then wraps a message made of a first byte of 1, three zero
	/// bytes and the text. For example, "ab" becomes the six bytes 1, 0, 0, 0, 'a', 'b'.
	/// </summary>
	internal string WrapText(string challenge, string text)
	{
		if (ntlmAuthenticator == null)
		{
			return "";
		}

		bool[] result = new bool[1];
		ProcessAuthChallenge(challenge, 0, result);
		byte[] textBytes = StringHelper.StringToBytes(text);
		byte[] message = new byte[4 + textBytes.Length];
		message[0] = 1;
		ArrayUtil.Copy(textBytes, 0, message, 4, textBytes.Length);
		return WrapAuthMessage(message, 0, true);
	}

	/// <summary>
	/// Writes straight to the connection without the connected check, which the proxy handshake
	/// needs while the state is still Connecting.
	/// </summary>
	protected internal virtual void SendRaw(byte[] data)
	{
		connection.SendAll(data);
	}

	/// <summary>
	/// Sends the first authenticated CONNECT, built from an empty challenge. firewallStep 1 makes
	/// HandleNtlmReply read the status line next.
	/// </summary>
	void SendNtlmConnect()
	{
		string token = CreateAuthToken(GetAuthScheme(), firewall.GetUser(), firewall.GetPassword(), GetRemoteHost(), "");
		OnLog(2, GetAuthLog(), "Info");
		string host = BracketIPv6(remoteHost);
		String request = "CONNECT " + host + ":" + remotePort.ToString() + " HTTP/1.0\r\nProxy-Authorization: " + GetAuthScheme() + " " + token + "\r\nProxy-Connection: Keep-Alive\r\n" + GetUserAgentHeader() + LineEnding;
		SendRaw(StringHelper.StringToBytes((request).ToString()));
		if (firewallData.Length != 0)
		{
			SendRaw(firewallData);
		}

		firewallStep = 1;
	}

	/// <summary>
	/// IPv6 literals are put in brackets so that the colon before the port stays unambiguous.
	/// </summary>
	static string BracketIPv6(string host)
	{
		return SystemUtilities.IsIPv6Literal(host) ? "[" + host + "]" : host;
	}

	/// <summary>
	/// The Negotiate token comes from the firewall's Authorization setting rather than from the
	/// authenticator. Replies are handled by HandleNtlmReply.
	/// </summary>
	void SendNegotiateConnect()
	{
		string host = BracketIPv6(remoteHost);

		string request = "CONNECT " + host + ":" + remotePort.ToString() + " HTTP/1.0\r\nProxy-Authorization: Negotiate " + firewall.GetAuthorization() + "\r\nProxy-Connection: Keep-Alive\r\n" + GetUserAgentHeader() + LineEnding;
		SendRaw(StringHelper.StringToBytes((request).ToString()));
		if (firewallData.Length != 0)
		{
			SendRaw(firewallData);
		}

		firewallStep = 1;
	}

	/// <summary>
	/// Sends an unauthenticated CONNECT to obtain the proxy's digest challenge.
	/// </summary>
	void SendDigestConnect()
	{
		string host = BracketIPv6(remoteHost);
		String request = "CONNECT " + host + ":" + remotePort.ToString() + " HTTP/1.0\r\nHost: " + host + ":" + remotePort.ToString() + "\r\nContent-Length: 0\r\nProxy-Connection: Keep-Alive\r\nPragma: no-cache\r\n" + GetUserAgentHeader() + LineEnding;
		SendRaw(StringHelper.StringToBytes((request).ToString()));
		if (firewallData.Length != 0)
		{
			SendRaw(firewallData);
		}

		firewallStep = 1;
	}

	/// <summary>
	/// Runs the digest tunnel as a state machine on firewallStep. 1 reads the status line, 2 the
	/// headers, 7 a chunk size, 3 the body, 4 sends the authorized CONNECT and 5 checks the final
	/// status.
	/// </summary>
	void HandleDigestReply(byte[] data, bool complete)
	{
		lineBuffer.Append(data);

		// In event-driven mode partial data is collected until a complete unit arrives. In raw
		// mode every arrival is processed at once.
		if (!complete && connection.IsEventDriven())
		{
			return;
		}

		string line = "";
		int firstSpace = 0;
		int secondSpace = 0;
		string statusCode = "";
		string reason = "";

		switch (firewallStep)
		{
		case 1:
			line = lineBuffer.GetString();
			firstSpace = line.IndexOf(" ", System.StringComparison.Ordinal);
			secondSpace = line.IndexOf(" ", firstSpace + 1, System.StringComparison.Ordinal);
			statusCode = StringHelper.Substring(line, firstSpace + 1, secondSpace);
			reason = StringHelper.SubstringFrom(line, secondSpace + 1);
			int status = int.Parse(statusCode.Trim());
			// 401 and 407 lead on to the headers. A status starting with 2 completes the tunnel at
			// once, and any other status closes the link and throws.
			switch (status)
			{
			case 401:
				break;
			case 407:
				break;
			default:
				if (statusCode[0] != '2')
				{
					ChangeConnection(false, false);
					OnStatusLine(ErrorFirewall, line);
					string message = "Firewall error while attempting digest authentication. Expected 401 or 407 but got: " + status + " " + reason;
					throw new EngineException(ErrorFirewall, message);
				}
				break;
			}
			lineBuffer.Clear();
			if (statusCode[0] == '2')
			{
				firewallStep = 6;
				connection.SetEventDriven(savedEventDriven);
				connection.SetDelimiter(savedDelimiter);
				CompleteConnection();
			}
			else
			{
				firewallStep = 2;
			}
			break;

		case 2:
			line = lineBuffer.GetString();
			// An empty line ends the headers. A chunked body goes on to step 7 to read chunk
			// sizes, and any other body is read raw in step 3.
			if (line.Length == 0)
			{
				if (chunked)
				{
					firewallStep = 7;
					break;
				}

				firewallStep = 3;
				connection.SetEventDriven(false);
				connection.SetDelimiter(PdfConstants.EmptyBytes);
			}

			string headerName = HeaderList.ExtractName(line);
			string headerValue = HeaderList.ExtractValue(line);

			if (StringHelper.EqualsIgnoreCase(headerName, "Content-Length"))
			{
				bodyLength = int.Parse(headerValue.Trim());
				bodyRead = 0;
				chunked = false;
			}
			else if (StringHelper.EqualsIgnoreCase(headerName, "Proxy-Authenticate"))
			{
				// Only challenges that start with "digest" are parsed. Other schemes are skipped.
				if (!headerValue.ToLower(System.Globalization.CultureInfo.InvariantCulture).Trim().StartsWith("digest", System.StringComparison.Ordinal))
				{
					break;
				}

				digestAuthenticator.ParseChallenge(headerValue);
			}
			else if (StringHelper.EqualsIgnoreCase(headerName, "Transfer-Encoding") && headerValue.Length > 0 && StringHelper.EqualsIgnoreCase(headerValue, "Chunked"))
			{
				chunked = true;
			}

			break;

		case 7:
			try
			{
				// Chunk sizes are hex, so "1a" gives 26. A size of 0 goes straight to sending the
				// authorized request in step 4.
				bodyLength = int.Parse(lineBuffer.GetString().Trim(), System.Globalization.NumberStyles.HexNumber);
				bodyRead = 0;
				if (bodyLength == 0)
				{
					connection.SetEventDriven(false);
					connection.SetDelimiter(PdfConstants.EmptyBytes);
					firewallStep = 4;
				}
				else
				{
					firewallStep = 3;
				}
			}
			catch (System.Exception ex)
			{
				throw new EngineException(ErrorFirewall, "Failed to parse trunked length: " + EngineException.GetMessage(ex));
			}
			break;

		// A plain body waits until bodyRead reaches Content-Length. A chunked body counts 2 extra
		// bytes for each arrival that is still short of the chunk size, and once the size is
		// reached it goes back to step 7.
		case 3:
			bodyRead += lineBuffer.Length();
			if (!chunked && bodyRead < bodyLength)
			{
				break;
			}

			if (chunked)
			{
				if (bodyRead < bodyLength)
				{
					bodyRead += 2;
					break;
				}
				else
				{
					firewallStep = 7;
					break;
				}
			}

			firewallStep = 4;
			// Falls into step 4 in the same call, so the authorized request goes out as soon as
			// the body has been consumed.
			goto case 4;

		case 4:
			string host = BracketIPv6(GetRemoteHost());
			// The URI used in the digest is the FirewallTunnelDigestAuthURI setting when one is
			// present, and host:port otherwise.
			string uri = StringHelper.IsNullOrEmpty(firewall.GetBypassList()) ? host + ":" + GetRemotePort().ToString() : firewall.GetBypassList();

			digestAuthenticator.SetCredentials(firewall.GetUser(), firewall.GetPassword());
			digestAuthenticator.SetRequest("CONNECT", uri, PdfConstants.EmptyBytes);
			string authorization = digestAuthenticator.GetAuthorization();

			String request = "CONNECT " + host + ":" + GetRemotePort().ToString() + " HTTP/1.0\r\nContent-Length: 0\r\nProxy-Connection: Keep-Alive\r\nPragma: no-cache\r\nProxy-Authorization: " + authorization + LineEnding + GetUserAgentHeader() + LineEnding;
			SendRaw(StringHelper.StringToBytes((request).ToString()));
			firewallStep = 5;
			break;

		case 5:
			line = lineBuffer.GetString();
			firstSpace = line.IndexOf(" ", System.StringComparison.Ordinal);
			secondSpace = line.IndexOf(" ", firstSpace + 1, System.StringComparison.Ordinal);
			statusCode = StringHelper.Substring(line, firstSpace + 1, secondSpace);
			reason = StringHelper.SubstringFrom(line, secondSpace + 1);
			// Any status not starting with 2 closes the link and reports the collected response
			// text through OnStatusLine.
			if (statusCode[0] != '2')
			{
				ChangeConnection(false, false);
				OnStatusLine(ErrorFirewall, responseBuffer.GetString());
				string message = "Firewall error after digest authentication. Expected a status code beginning with 2 but got: " + statusCode + " " + reason;
				throw new EngineException(ErrorFirewall, message);
			}
			lineBuffer.Clear();
			firewallStep = 6;
			connection.SetEventDriven(savedEventDriven);
			connection.SetDelimiter(savedDelimiter);
			CompleteConnection();
			break;
		}

		// Runs after every processed unit, so each call starts with an empty line buffer.
		lineBuffer.Clear();
	}

	/// <summary>
	/// Runs the NTLM or Negotiate tunnel on firewallStep. 1 reads the status, 2 the headers, 3
	/// skips the body and sends the token request, 6 reads a chunk size, 4 checks the final status
	/// and 5 waits for the end of the headers.
	/// </summary>
	void HandleNtlmReply(byte[] data, bool complete)
	{
		lineBuffer.Append(data);

		if (!complete && connection.IsEventDriven())
		{
			return;
		}

		string line = "";
		int firstSpace = 0;
		int secondSpace = 0;
		string statusCode = "";
		string reason = "";

		int step = firewallStep;
		switch (step)
		{
		case 1:
			line = lineBuffer.GetString();
			firstSpace = line.IndexOf(" ", System.StringComparison.Ordinal);
			secondSpace = line.IndexOf(" ", firstSpace + 1, System.StringComparison.Ordinal);
			statusCode = StringHelper.Substring(line, firstSpace + 1, secondSpace);
			reason = StringHelper.SubstringFrom(line, secondSpace + 1);
			int status = int.Parse(statusCode.Trim());
			switch (status)
			{
			case 401:
				break;
			case 407:
				break;
			default:
				if (statusCode[0] != '2')
				{
					ChangeConnection(false, false);
					OnStatusLine(ErrorFirewall, line);
					string message = "Firewall error while attempting NTLM authentication. Expected 401 or 407 but got: " + status + " " + reason;
					throw new EngineException(ErrorFirewall, message);
				}
				break;
			}
			lineBuffer.Clear();

			// A 2xx first reply needs no authentication and goes to step 5 to wait for the end of
			// the headers. 401 and 407 go to step 2.
			firewallStep = statusCode[0] == '2' ? 5 : 2;

			return;

		case 2:
			line = lineBuffer.GetString();
			string headerName = HeaderList.ExtractName(line);
			string headerValue = HeaderList.ExtractValue(line);

			if (StringHelper.EqualsIgnoreCase(headerName, "Content-Length"))
			{
				bodyLength = int.Parse(headerValue.Trim());
				bodyRead = 0;
			}
			else if (StringHelper.EqualsIgnoreCase(headerName, "Proxy-Authenticate"))
			{
				string scheme = "";
				scheme = GetAuthScheme();
				// The challenge is taken from after the scheme name and a space. For example,
				// "NTLM abc=" with the scheme NTLM keeps "abc=".
				if (headerValue.Length > (scheme.Length + 1))
				{
					responseBuffer.Assign(StringHelper.SubstringFrom(headerValue, scheme.Length + 1));
				}
			}
			else if (StringHelper.EqualsIgnoreCase(headerName, "Transfer-Encoding") && headerValue.Length > 0 && StringHelper.EqualsIgnoreCase(headerValue, "Chunked"))
			{
				chunked = true;
			}

			// A complete empty unit ends the headers. A plain body is then read raw, and a chunked
			// body goes to step 6 for its size line.
			if (complete && data.Length == 0)
			{
				firewallStep = this.chunked ? 6 : 3;
				if (firewallStep == 3)
				{
					connection.SetDelimiter(PdfConstants.EmptyBytes);
					connection.SetEventDriven(false);
				}
			}
			lineBuffer.Clear(); // clear the buffer

			if (firewallStep != 3)
			{
				return;
			}

			// With no body to skip, falls into step 3 so the authenticated request is sent at
			// once.
			if (bodyLength != 0)
			{
				return;
			}
			goto case 3;

		case 3:
			bodyRead += lineBuffer.Length();
			lineBuffer.Clear();
			if (bodyRead < bodyLength)
			{
				return;
			}

			// The body has been consumed, so CRLF line framing returns for the next response.
			connection.SetDelimiter(PdfConstants.CrLf);
			connection.SetEventDriven(true);

			// if this is a chunked response, skip the protocol message body
			if (chunked && bodyLength > 0)
			{
				firewallStep = 6;
				return;
			}

			string token = CreateAuthToken(GetAuthScheme(), firewall.GetUser(), firewall.GetPassword(), GetRemoteHost(), responseBuffer.GetString());
			string[] parts = new string[ConnectRequestPartCount];
			parts[0] = "CONNECT ";
			parts[1] = BracketIPv6(GetRemoteHost());
			parts[2] = ":";
			parts[3] = GetRemotePort().ToString();
			parts[4] = " HTTP/1.0\r\nProxy-Authorization: ";
			parts[5] = GetAuthScheme();
			parts[6] = " ";
			parts[7] = token;
			parts[8] = "\r\nProxy-Connection: Keep-Alive\r\n";
			parts[9] = GetUserAgentHeader();
			parts[10] = LineEnding;
			String request;
			request = string.Concat(parts);
			SendRaw(StringHelper.StringToBytes((request)));
			// Clears the body tracking so the final response is parsed from scratch.
			chunked = false;
			bodyLength = 0;
			bodyRead = 0;
			firewallStep = 4;
			return;

		// Reads the hex chunk size and switches to raw reading of that many bytes in step 3.
		case 6:
			if (lineBuffer.Length() > 0)
			{
				bodyLength = int.Parse(lineBuffer.GetString().Trim(), System.Globalization.NumberStyles.HexNumber);
				bodyRead = 0;
				firewallStep = 3;
				connection.SetDelimiter(PdfConstants.EmptyBytes);
				connection.SetEventDriven(false);
			}
			lineBuffer.Clear();
			return;

		case 4:
			line = lineBuffer.GetString();
			firstSpace = line.IndexOf(" ", System.StringComparison.Ordinal);
			secondSpace = line.IndexOf(" ", firstSpace + 1, System.StringComparison.Ordinal);
			statusCode = StringHelper.Substring(line, firstSpace + 1, secondSpace);
			reason = StringHelper.SubstringFrom(line, secondSpace + 1);
			if (statusCode[0] != '2')
			{
				ChangeConnection(false, false);
				OnStatusLine(ErrorFirewall, responseBuffer.GetString());
				string message = "Firewall error after NTLM authentication. Expected a status code beginning with 2 but got: " + statusCode + " " + reason;
				throw new EngineException(ErrorFirewall, message);
			}
			lineBuffer.Clear();
			firewallStep = 5;
			return;

		case 5:
			lineBuffer.Clear();

			// A complete empty unit ends the headers of the final response. The saved framing is
			// then put back and the connection completes.
			if (complete && data.Length == 0)
			{
				connection.SetEventDriven(savedEventDriven);
				connection.SetDelimiter(savedDelimiter);
				CompleteConnection();
			}
			return;
		}
	}

	/// <summary>
	/// Builds a SOCKS4 CONNECT request: version 4, command 1, the port in two big-endian bytes,
	/// four IPv4 bytes, the user id and a terminating zero. For example, port 8080 is sent as 31,
	/// 144.
	/// </summary>
	void SendSocks4Request()
	{
		byte[] address = EncodeSocksAddress(remoteHost);
		// A host that is not a dotted IPv4 literal is resolved first, because SOCKS4 carries only
		// an IPv4 address. A failed lookup becomes a firewall error.
		if (address[0] != 1)
		{
			try
			{
				remoteHost = SystemUtilities.ResolveHostAddressText(remoteHost, GetUseIPv6());
				address = EncodeSocksAddress(remoteHost);
			}
			catch (System.Exception)
			{
				throw new EngineException(ErrorFirewall, "Firewall error. Only resolved ip addresses are accepted.");
			}
		}

		byte[] user = StringHelper.StringToBytes(firewall.GetUser());
		byte[] request = new byte[user.Length + 9];
		request[0] = 4;
		request[1] = 1;
		request[2] = (byte) (remotePort >> 8);
		request[3] = (byte) (remotePort & 255);
		ArrayUtil.Copy(address, 1, request, 4, 4);
		ArrayUtil.Copy(user, 0, request, 8, user.Length);
		request[request.Length - 1] = 0;

		SendRaw(request);
	}

	/// <summary>
	/// OnConnected sets the read size to 8, so data is the 8-byte reply, and byte 1 holds the
	/// status. Any status other than granted throws with text from Socks4Errors, for example 92
	/// maps to index 2.
	/// </summary>
	void HandleSocks4Reply(byte[] data, bool complete)
	{
		if (data[1] == Socks4Granted)
		{
			CompleteConnection();
			return;
		}

		string description;
		try
		{
			description = data[1] + ": " + Socks4Errors[data[1] - Socks4Granted];
		}
		catch (System.Exception)
		{
			description = data[1] + ": <not known>";
		}

		throw new EngineException(ErrorFirewall, "Firewall error. " + description + ".");
	}

	void SendSocks4aRequest()
	{
		byte[] user = StringHelper.StringToBytes(firewall.GetUser());
		byte[] host = StringHelper.StringToBytes(remoteHost);
		int hostLength = host.Length;
		byte[] request = new byte[8 + user.Length + 1 + hostLength + 1];
		request[0] = 4;
		request[1] = 1;
		request[2] = (byte) (remotePort >> 8);
		request[3] = (byte) (remotePort & 255);
		request[4] = request[5] = request[6] = (byte) 0;
		request[7] = 1;
		ArrayUtil.Copy(user, 0, request, 8, user.Length);
		request[8 + user.Length] = 0;
		ArrayUtil.Copy(host, 0, request, 9 + user.Length, hostLength);
		request[request.Length - 1] = 0;

		SendRaw(request);
	}

	/// <summary>
	/// Offers two SOCKS5 methods: 0 (no authentication) and 2 (username and password).
	/// </summary>
	void SendSocks5Greeting()
	{
		byte[] greeting = new byte[4];
		greeting[0] = 5;
		greeting[1] = 2;
		greeting[2] = 0;
		greeting[3] = 2;
		SendRaw(greeting);
	}

	/// <summary>
	/// Sends the username and password sub-negotiation: version 1, then the user name and the
	/// password, each preceded by its length in a single byte.
	/// </summary>
	void SendSocks5Credentials()
	{
		byte[] user = StringHelper.StringToBytes(firewall.GetUser());
		byte[] password = StringHelper.StringToBytes(firewall.GetPassword());
		byte[] request = new byte[3 + user.Length + password.Length];
		request[0] = 1;
		request[1] = unchecked((byte)user.Length);
		ArrayUtil.Copy(user, 0, request, 2, user.Length);
		request[2 + user.Length] = unchecked((byte)password.Length);
		ArrayUtil.Copy(password, 0, request, 3 + user.Length, password.Length);
		SendRaw(request);
	}

	byte[] EncodeSocksAddress(string host)
	{
		PathSplitter splitter = new PathSplitter(host, ".");
		byte[] address = new byte[5];
		address[0] = 1;
		int index = 1;
		while (splitter.HasMoreTokens())
		{
			try
			{
				if (index > 4)
				{
					index = 6;
					break;
				}
				// A label that does not parse as a number, or a fifth label, sets index to 6 and
				// forces the domain form.
				address[index++] = unchecked((byte)int.Parse(splitter.NextToken().Trim()));
			}
			catch (System.FormatException)
			{
				index = 6;
			}
		}
		// The domain form is type 3, a length byte, then the name bytes. For example, "a.b" gives
		// 3, 3, 'a', '.', 'b'.
		if (index == 1 || index == 6)
		{
			byte length = (byte) host.Length;
			address = new byte[length + 2];
			address[0] = 3;
			address[1] = length;
			ArrayUtil.Copy(StringHelper.StringToBytes(host), 0, address, 2, length);
		}
		return address;
	}

	/// <summary>
	/// Clears socksBoundAddress, so a plain CONNECT reply is not collected as an address.
	/// </summary>
	void SendSocks5Command()
	{
		socksBoundAddress = null;
		// The first read of the reply takes 5 bytes: version, reply code, reserved, address type
		// and the first address byte.
		connection.SetReadChunkSize(5);

		// A BIND clears both endpoints. ReadSocks5Address fills them from the proxy's two replies.
		if (firewallListener)
		{
			localHost = "";
			localPort = 0;
			remoteHost = "";
			remotePort = 0;
			SendSocks5Bind();
		}
		else
		{
			SendSocks5Connect();
		}
	}

	/// <summary>
	/// Sends a SOCKS5 CONNECT: version 5, command 1, a reserved 0, the encoded address and a
	/// big-endian port.
	/// </summary>
	void SendSocks5Connect()
	{
		byte[] address = EncodeSocksAddress(remoteHost);
		int length = address.Length;
		byte[] request = new byte[length + 5];
		request[0] = 5;
		request[1] = 1;
		request[2] = 0;
		ArrayUtil.Copy(address, 0, request, 3, length);
		request[3 + length] = (byte) (remotePort >> 8);
		request[4 + length] = (byte) (remotePort & 255);

		SendRaw(request);
	}

	/// <summary>
	/// Sends a SOCKS5 BIND (command 2) with an empty domain address and port 0.
	/// </summary>
	void SendSocks5Bind()
	{
		byte[] address = EncodeSocksAddress("");
		int length = address.Length;
		byte[] request = new byte[length + 5];
		request[0] = 5;
		request[1] = 2;
		request[2] = 0;
		ArrayUtil.Copy(address, 0, request, 3, length);
		request[3 + length] = 0;
		request[4 + length] = 0;

		SendRaw(request);
	}

	/// <summary>
	/// Sets the size of the next read to the rest of the address plus the two port bytes. IPv4
	/// needs 3 + 2 = 5, a domain needs its length byte + 2, and IPv6 needs 15 + 2 = 17.
	/// </summary>
	void ReadSocks5AddressType(byte addressType, byte firstByte)
	{
		int remaining;
		string prefix;
		switch (addressType)
		{
		case 1:
			prefix = (firstByte & 255) + ".";
			remaining = 5;
			break;

		case 3:
			prefix = "";
			remaining = (byte)(firstByte + 2);
			break;

		case 4:
			prefix = (StringHelper.ToHexByte(firstByte)) + ":";
			remaining = 17;
			break;

		default:
			throw new EngineException(ErrorFirewall, "Firewall error. " + StringHelper.DumpBytes(firewallResponse) + ".");
		}

		// Only a BIND collects the address, starting from the first address byte that has already
		// been read.
		if (firewallListener)
		{
			socksBoundAddress = prefix;
		}

		firewallStep = 4;
		connection.SetReadChunkSize(remaining);
	}

	/// <summary>
	/// For a plain CONNECT the reply is only consumed, and the tunnel is complete.
	/// </summary>
	void ReadSocks5Address(byte[] data)
	{
		if (socksBoundAddress == null)
		{
			CompleteConnection();
			return;
		}

		int port;
		try
		{
			int index;
			if (socksBoundAddress.EndsWith(".", System.StringComparison.Ordinal))
			{
				index = 3;
				socksBoundAddress = socksBoundAddress + (data[0] & 255) + "." + (data[1] & 255) + "." + (data[2] & 255);
			}
			else if (socksBoundAddress.Length == 0)
			{
				index = data.Length - 2;
				socksBoundAddress = StringHelper.BytesToAscii(data, 0, index);
			}
			else
			{
				index = 0;
				for (; index < 15; index++)
				{
					socksBoundAddress += StringHelper.ToHexByte(data[index]);
					if (index < 14)
					{
						socksBoundAddress += ":";
					}
				} // for
			} // if
			// The port is read big-endian from the two bytes after the address.
			port = (data[index] & 255) << 8 | data[index + 1] & 255;
		}
		catch (System.Exception)
		{
			throw new EngineException(ErrorFirewall, "Firewall error. " + StringHelper.DumpBytes(firewallResponse) + ".");
		}

		// The first BIND reply names the proxy's listening endpoint and becomes the local
		// endpoint, then step 3 waits for a second reply. That second reply names the peer that
		// connected and completes the tunnel.
		if (localHost.Length == 0)
		{
			localHost = socksBoundAddress;
			localPort = port;
			firewallStep = 3;
		}
		else
		{
			remoteHost = socksBoundAddress;
			remotePort = port;
			CompleteConnection();
		}
		socksBoundAddress = null;
	}

	/// <summary>
	/// Dispatches SOCKS5 replies by firewallStep. 1 is method selection, 2 the credential result, 3
	/// the command reply and 4 the rest of the address.
	/// </summary>
	void HandleSocks5Reply(byte[] data, bool complete)
	{
		switch (firewallStep)
		{
		case 1:
			// Method 2 sends credentials and method 0 goes straight to the command. 255 means none
			// of the offered methods was accepted.
			if (data[1] == 2)
			{
				firewallStep = 2;
				SendSocks5Credentials();
			}
			else if (data[1] == 0)
			{
				firewallStep = 3;
				SendSocks5Command();
			}
			else if (data[1] == 255)
			{
				firewallStep = 0;
				throw new EngineException(ErrorFirewall, "Firewall error. Authentication method not accepted by server.");
			}
			else
			{
				throw new EngineException(ErrorFirewall, "Firewall error. Authentication method not accepted by server.");
			}
			break;

		case 2:
			if (data[1] == 0)
			{
				firewallStep = 3;
				SendSocks5Command();
			}
			else
			{
				throw new EngineException(ErrorFirewall, "Firewall error. User " + firewall.GetUser() + " not accepted.");
			}
			break;

		// Reply code 0 means success and the bound address is read next. Any other code is looked
		// up in Socks5Errors, and codes beyond the table read as "Unassigned".
		case 3:
			if (data[1] == 0)
			{
				ReadSocks5AddressType(data[3], data[4]);
			}
			else
			{
				string description;
				try
				{
					description = data[1] + ": " + Socks5Errors[data[1]];
				}
				catch (System.Exception)
				{
					description = data[1] + ": Unassigned";
				}
				throw new EngineException(ErrorFirewall, "Firewall error." + description + ".");
			}
			break;

		case 4:
			ReadSocks5Address(data);
			break;
		}
	}

	/// <summary>
	/// Puts back the caller's delimiter, read size and event-driven setting after a proxy handshake
	/// or a TLS setup has changed them.
	/// </summary>
	void RestoreLineSettings()
	{
		connection.SetDelimiter(eolDelimiter);
		connection.SetReadChunkSize(maxLineLength);
		connection.SetEventDriven(singleLineMode);
	}

	/// <summary>
	/// Empty hook for derived classes that accept sockets.
	/// </summary>
	protected internal virtual void OnAccepted(object socket)
	{
	}

	/// <summary>
	/// Called when the TCP connect finishes. On failure it reports the error as the connection
	/// result. On success it either completes at once or starts the handshake for the configured
	/// proxy type.
	/// </summary>
	internal void OnConnected(EngineException error)
	{
		if (error != null)
		{
			ReportConnectionStatus("Remote host disconnected.", error);
			SetLastError(error);
			SetConnectionResult(error);
		}
		else
		{
			ResetDelayStart();
			OpenRecording();
			try
			{
				// No proxy, or a proxy bypassed for this host, completes at once.
				if (firewall == null || firewall.GetFirewallType() == ModeNone || !firewall.GetKeepAlive())
				{
					CompleteConnection();
				}
				else
				{
					// Keeps the current framing so that the handshake can change it and
					// CompleteConnection's caller can restore it.
					savedEventDriven = connection.IsEventDriven();
					savedDelimiter = connection.GetDelimiter();
					connection.SetEventDriven(false);

					switch (firewall.GetFirewallType())
					{
					// Type 1 reads the reply in line-feed-delimited units through
					// HandleHttpTunnelReply. Types 8, 4, 5 and 11 switch to event-driven mode for
					// their header parsers.
					case 1:
						connection.SetDelimiter(PdfConstants.LineFeed);
						// clear out buffer before sending
						responseBuffer.Clear();

						firewallResponse = null;
						SendHttpConnect();
						break;

					case 8:
						// tunneling /tunnel
						connection.SetEventDriven(true);

						// clear out building http buffer
						responseBuffer.Clear();

						// clear out the buffer from previous transmissions
						firewallResponse = null;

						// clear out credentials
						digestAuthenticator.ClearAll();

						// send connect msg
						SendDigestConnect();
						break;

					case 4:
					case 5:
						// tunneling
						connection.SetEventDriven(true);

						// clear out building http buffer
						responseBuffer.Clear();

						// clear out the buffer from previous transmissions
						firewallResponse = null;

						SendNtlmConnect();
						break;

					// SOCKS4 and SOCKS4a read raw 8-byte replies.
					case 2:
						connection.SetDelimiter(PdfConstants.EmptyBytes);
						connection.SetReadChunkSize(8);
						SendSocks4Request();
						break;

					case 10:
						connection.SetDelimiter(PdfConstants.EmptyBytes);
						connection.SetReadChunkSize(8);
						SendSocks4aRequest();
						break;

					// SOCKS5 starts by reading the 2-byte method reply to the greeting.
					case 3:
						firewallStep = 1;

						connection.SetDelimiter(PdfConstants.EmptyBytes);
						connection.SetReadChunkSize(2);

						SendSocks5Greeting();
						break;

					// Type 11 (Negotiate) is parsed by the NTLM reply handler.
					case 11:
						connection.SetEventDriven(true);

						// clear out building http buffer
						responseBuffer.Clear();

						firewallResponse = null;

						SendNegotiateConnect();
						break;
					}
				}
			}
			catch (EngineException ex)
			{
				// A handshake send that fails records the error. In blocking mode it also sets
				// Disconnected so the wait in ChangeConnection ends, and then the socket is
				// closed.
				SetLastError(ex);
				if (connectMode == 1)
				{
					connectionState = StateDisconnected;
				}

				try
				{
					connection.ChangeConnection(false, false);
				}
				catch (EngineException)
				{
				}
			} // try
		} // if
	}

	/// <summary>
	/// Routes every incoming block. While connected, data feeds a pending read or the download
	/// stream and is then raised as events. Before that, it feeds the proxy handshake.
	/// </summary>
	internal void OnDataArrived(byte[] data, bool complete)
	{
		// Once an error is pending, all further data is dropped.
		if (PendingException != null)
		{
			return;
		}

		if (connectionState == StateConnected)
		{
			// responseText is null only while ReadText is waiting.
			if (responseText == null)
			{
				// With reduceMemoryAllocation, only eventDataLength bytes of the buffer are valid.
				lineBuffer.Write(data, 0,
					reduceMemoryAllocation ? eventDataLength : data.Length);

				// The read ends on a complete unit, or once the buffer holds at least
				// responseLength bytes. Data is then paused so that nothing more is added before
				// the waiter runs.
				if (complete || (responseLength > 0 && lineBuffer.Length() >= responseLength))
				{
					SetAcceptData(false);
					if (responseEncoding == null)
					{
						responseText = lineBuffer.Decode();
					}
					else
					{
						responseText = StringHelper.DecodeString(lineBuffer.ToArray(), responseEncoding);
					}

					lineBuffer.Clear();
					SystemUtilities.NotifyAllWaiters(SyncRoot);
				}
			}
			else
			{
				try
				{
					// Without a pending read, data goes to the download stream. Write errors are
					// stored, not thrown.
					if (downloadStream != null)
					{
						downloadStream.Write(data, 0, reduceMemoryAllocation ? eventDataLength : data.Length);
					}
				}
				catch (System.Exception ex)
				{
					SetLastError(ex);
				} // try
			}

			// With a chunk size set, events arrive in fixed-size slices through DispatchChunks
			// instead of one event per arrival.
			if (eventChunkSize > 0)
			{
				DispatchChunks(data, 0, reduceMemoryAllocation ? eventDataLength : data.Length, complete);
				return;
			}

			OnDataReceived(data, complete);
			return;
		}

		try
		{
			// Without a proxy, data that arrives before the Connected state waits in SyncRoot
			// waits of ErrorRemotePortBusy (100) milliseconds each. It is delivered once
			// connected, or dropped if the socket changes or a disconnect starts.
			if (firewall == null || firewall.GetFirewallType() == ModeNone || !firewall.GetKeepAlive())
			{
				object socket = connection.GetActiveSocket();
				while (socket == connection.GetActiveSocket() && connectionState != StateDisconnecting)
				{
					SystemUtilities.WaitOnMonitorWithTimeout(SyncRoot, ErrorRemotePortBusy);
					if (connectionState == StateConnected)
					{
						OnDataArrived(data, complete);
						break;
					}
				}
			}
			else
			{
				// Every proxy type except HTTP CONNECT also sees the raw bytes through
				// OnFirewallData before parsing.
				if (firewall.GetFirewallType() != 1)
				{
					OnFirewallData(data); // raw data stream
				}

				switch (firewall.GetFirewallType())
				{
				case 1:
					HandleHttpTunnelReply(data, complete);
					break;

				case 8:
					HandleDigestReply(data, complete);
					break;

				case 4:
				case 5:
				case 11:
					HandleNtlmReply(data, complete);
					break;

				case 2:
				case 10:
					HandleSocks4Reply(data, complete);
					break;

				case 3:
					HandleSocks5Reply(data, complete);
					break;
				} // switch
			}
		}
		catch (EngineException ex)
		{
			SetLastError(ex);
			// Handshake errors get the same cleanup as in OnConnected: record the error, end a
			// blocking wait and close the socket.
			if (connectMode == 1)
			{
				connectionState = StateDisconnected;
			}

			try
			{
				connection.ChangeConnection(false, false);
			}
			catch (EngineException)
			{
			}
		} // try
	}

	protected internal virtual void OnFirewallData(byte[] data)
	{
	}

	/// <summary>
	/// Called when the socket closes. A link that was still connecting ends with a failed
	/// connection result, and an open link raises Disconnected with any pending error.
	/// </summary>
	internal void OnDisconnected(EngineException error)
	{
		if (error != null)
		{
			SetLastError(error);
		}

		CloseRecording();

		negotiationStep = ModeNone;

		// Without a pending error, the failure uses code 32000, "Could not establish connection."
		if (connectionState == StateConnecting)
		{
			SetConnectionResult(PendingException == null ? new EngineException(ErrorConnectionClosed, "Could not establish connection.") : PendingException);
		}
		else if (connectionState != StateDisconnected)
		{
			RaiseDisconnected(PendingException);
		}

		if (firewall != null)
		{
			firewall.SetConnected(false);
		}
	}

	/// <summary>
	/// A send that failed on an open connection: the error is kept for the running operation and
	/// the connection is closed, which reports the disconnection with that error.
	/// </summary>
	private void HandleTransferError(EngineException error)
	{
		// Closing ends up in OnDisconnected, which raises Disconnected with the error stored here
		// as PendingException.
		SetLastError(error);
		try
		{
			ChangeConnection(false, false);
		}
		catch (EngineException)
		{
		}
	}

	/// <summary>
	/// Gives way to the events of the caller's GUI while the owning thread waits.
	/// </summary>
	private void ProcessPendingEvents()
	{
		if (IsGuiAvailable() && GuiEventPump.HasPending)
		{
			GuiEventPump.DoEvents();
		}
	}

	/// <summary>
	/// Write errors are ignored unless the link is connected.
	/// </summary>
	internal void OnWriteError(EngineException error)
	{
		if (connectionState == StateConnected)
		{
			HandleTransferError(error);
		}
	}

	/// <summary>
	/// Raises ready-to-send when the link is connected. With sslStartMode 1, it waits instead for
	/// negotiationStep 3, when the handshake has finished.
	/// </summary>
	internal void OnWritable()
	{
		bool ready = connectionState == StateConnected;

		if (sslStartMode == ModeOne)
		{
			ready = negotiationStep == 3;
		}

		if (ready)
		{
			RaiseReadyToSend();
		}
	}

	internal void ClearReadyToSend()
	{
		sslNegotiationPending = false;
	}

	/// <summary>
	/// Builds a TLS stream with the platform engine (Windows only) or the internal engine, copies
	/// every TLS setting to it and attaches it to the connection. It returns true in every case
	/// that does not throw.
	/// </summary>
	private bool NegotiateSsl(int timeoutSeconds)
	{
		lock (SyncRoot)
		{
			ApplySslProvider();
			bool useInternal = GetUseInternalSecurity();
			try
			{
				// Keeps the blocking loop in ChangeConnection waiting until this method finishes.
				// The finally block clears it on every path.
				sslNegotiating = true;

				IPdfStream stream = null;

				if (!useInternal)
				{
					if (!PdfConstants.IsWindows())
					{
						throw new EngineException(ErrorUnsupportedOperation, "Functionality not available on " + PlatformInfo.GetPlatformName() + ".");
					}

					stream = new SecureChannel(sslClientMode, useDefaultCredentials, GetSslCipherStrength(), GetSslProviderName(), GetSslSecurityFlags(), reuseSslSession, certChainFlags, includeCertChainPlatform);
					((SecureChannel)stream).SetApplicationProtocols(alpnProtocols);
					((SecureChannel)stream).SetOptions(sessionOptions);

					// A cached session must belong to the engine in use. A session from the other
					// engine is dropped so that a new one is created.
					if (this.sslSession != null && !(sslSession is SecurityCredentials))
					{
						this.sslSession = null; // trash it so a new one will be created
					}

					FireSSLStatus("Using platform security API.");
				}
				else
				{
					stream = new TlsConnection(sslClientMode, GetSslSecurityFlags());

					((TlsConnection)stream).SetEnableServerName(allowPlatformAes);
					((TlsConnection)stream).SetSignatureAlgorithms12(tls12SignatureAlgorithms);
					((TlsConnection)stream).SetSupportedGroups12(tls12SupportedGroups);
					((TlsConnection)stream).SetSignatureAlgorithms13(tls13SignatureAlgorithms);
					((TlsConnection)stream).SetSupportedGroups13(tls13SupportedGroups);
					((TlsConnection)stream).SetPreferredGroups(tls13KeyShareGroups);
					((TlsConnection)stream).SetApplicationProtocols(alpnProtocols);
					((TlsConnection)stream).SetExtensionsRaw(sslExtensions);
					((TlsConnection)stream).SetAllowWeakCiphers(allowWeakDhKeys);
					((TlsConnection)stream).SetEphemeralKeySize(maxSslDataSize);
					((TlsConnection)stream).SetCertStoreName(caCertFilePaths);
					((TlsConnection)stream).SetLogEnabled(logSslPackets);
					((TlsConnection)stream).SetCertificateChainPath(caCerts);
					((TlsConnection)stream).SetSessionOptions(sessionOptions);
					((TlsConnection)stream).SetValidateCertificate(validateCertificate);
					((TlsConnection)stream).SetStreamTag(clientCaCerts);
					((TlsConnection)stream).SetKeyLogFile(keyLogFile);

					if (this.sslSession != null && !(sslSession is CachedSession))
					{
						this.sslSession = null; // trash it so a new one will be created
					}

					FireSSLStatus("Using internal security API.");
				}

				// Invalid cipher names throw here, before the stream is attached.
				ValidateCipherSuites(useInternal, sslCipherList);
				stream.SetStreamMeta(this);
				stream.SetStreamFilter(sslCertificate);
				stream.SetCompressed(GetCompression());
				stream.SetStreamValue(sslSession);
				stream.SetStreamHandler(sessionCache);
				stream.SetStreamLength(sslEnabledProtocols);
				// As a client, the server name sent is sslServerName, or the remote host when it
				// is empty. As a server, the local host is used.
				stream.SetStreamType(sslClientMode ? StringHelper.IsNullOrEmpty(sslServerName) ? GetRemoteHost() : sslServerName : GetLocalHost());
				stream.SetStreamFlag(reuseSslSession);
				stream.SetStreamEnabled(useInternal ? includeCertChainInternal : includeCertChainPlatform);
				stream.SetStreamName(sslCipherList);
				stream.SetStreamDirty(enableRenegotiation);
				stream.SetStreamTag(clientCaCerts);

				// From this point the connection runs the handshake. OnSslHandshakeComplete or
				// FinishSsl set negotiationStep to 3 when it is done.
				connection.StartReceive(stream);

				// A timeout of 0 returns at once, and the handshake then finishes asynchronously.
				if (timeoutSeconds > 0)
				{
					// For example, a timeout of 20 sets the deadline 20000 ms ahead. Each wait
					// gets only the milliseconds still left.
					long deadline = ArrayUtil.CurrentTimeMillis() + (timeoutSeconds * MillisecondsPerSecond);
					int startState = connectionState;
					while (negotiationStep != 3 && connectionState == startState)
					{
						WaitMilliseconds((int)(deadline - ArrayUtil.CurrentTimeMillis()));
					}

					// A drop during the handshake throws the engine's own error if it has one, and
					// a generic "disconnected during SSL negotiation" error otherwise.
					if (connectionState == StateDisconnected)
					{
						if (!useInternal)
						{
							if (((SecureChannel)stream).GetLastError() != null)
							{
								throw ((SecureChannel)stream).GetLastError();
							}
						}
						else
						{
							if (((TlsConnection)stream).fatalError != null)
							{
								throw ((TlsConnection)stream).fatalError;
							}
						}
						throw new EngineException(ErrorConnectionClosed, "Remote host disconnected during SSL negotiation.");
					}

					// The negotiated protocol text is read from whichever engine was used.
					if (!useInternal)
					{
						negotiatedProtocols = ((SecureChannel)stream).GetConnectionInfo();
					}
					else
					{
						negotiatedProtocols = ((TlsConnection)stream).GetNegotiatedProtocols();
					}
				} // if

				return (true);
			}
			finally
			{
				sslNegotiating = false;
			}
		} // lock
	}

	/// <summary>
	/// Turns sslProviderKind into securityFlags before each handshake and connect. 0 clears the
	/// value 8, 1 selects the platform API and clears the values 1 and 8 (-10 is ~9), and 2 sets 8.
	/// </summary>
	public void ApplySslProvider()
	{
		if (!PdfConstants.UseInternalSecurityApi && sslProviderKind == ModeOne)
		{
			throw new EngineException(202, "The value set for SSLProvider is not compatible with the value set for UseInternalSecurityAPI");
		}

		bool tls13Available = false;
		// With provider 1 and every bit of 12288 enabled, the OS must support TLS 1.3 unless
		// ignoreUnsupportedTlsVersions is set. The answer is cached for all instances.
		if (sslProviderKind == ModeOne && (GetSslEnabledProtocols() & 12288) == 12288)
		{
			if (tls13Support < 0)
			{
				tls13Support = (IsTls13Supported() ? 1 : 0);
			}

			if (tls13Support == 1)
			{
				tls13Available = true;
			}
			else if (!ignoreUnsupportedTlsVersions)
			{
				throw new EngineException(202, "TLS1.3 is not supported on the current version of Windows.");
			}
		}

		if (sslProviderKind == ModeNone)
		{
			if ((securityFlags & 8) != 0)
			{
				securityFlags &= -9;
				return;
			}
		}
		else if (sslProviderKind == ModeOne)
		{
			// With TLS 1.3 available, the provider is switched back to 0 through
			// SetSecurityProvider.
			SetUseInternalSecurity(false);
			securityFlags &= -10;
			if (tls13Available)
			{
				SetSecurityProvider(ModeNone);
				return;
			}
		}
		else if (sslProviderKind == ModeTwo)
		{
			securityFlags |= 8;
		}
	}

	/// <summary>
	/// Requires Windows with a major version of at least 10. The third version element must then be
	/// at least 20348 on server editions or 22000 on other editions.
	/// </summary>
	public bool IsTls13Supported()
	{
		if (!PdfConstants.IsWindows())
		{
			return false;
		}

		bool isServer = NetworkNativeApi.IsServerOs();
		int[] version = NetworkNativeApi.GetWin32NtVersion();

		return ((version[0] >= 10) && (isServer && (version[2] >= 20348) || (!isServer && (version[2] >= 22000))));
	}

	/// <summary>
	/// Applies the provider settings and then, for the internal engine with activeConnectionMode 1,
	/// rejects the protocol bits named in the messages. For example, the default 4032 shares no bit
	/// with 48 or 12 and passes.
	/// </summary>
	protected internal void CheckProtocols()
	{
		ApplySslProvider();
		if (activeConnectionMode == ModeOne && GetUseInternalSecurity())
		{
			if ((sslEnabledProtocols & 48) != 0 && (sslEnabledProtocols & 12) != 0)
			{
				throw new EngineException(278, "Unsupported SSL protocols enabled: SSL 3.0, SSL 2.0");
			}

			if ((sslEnabledProtocols & 48) != 0)
			{
				throw new EngineException(278, "Unsupported SSL protocol enabled: SSL 3.0");
			}

			if ((sslEnabledProtocols & 12) != 0)
			{
				throw new EngineException(278, "Unsupported SSL protocol enabled: SSL 2.0");
			}
		}
	}

	/// <summary>
	/// "*" allows every suite. Otherwise each name in the ';'-separated list must resolve, and the
	/// first name that does not throws error 202.
	/// </summary>
	public static void ValidateCipherSuites(bool useInternal, string cipherList)
	{
		if (StringHelper.EqualsIgnoreCase(cipherList.Trim(), "*"))
		{
			return;
		}

		string[] suites = StringHelper.Split(cipherList, ";", true);

		for (int i = 0; i < suites.Length; i++)
		{
			bool valid = true;
			if (useInternal)
			{
				// The internal engine accepts a name whose suite id is above zero.
				valid = CipherSuite.LookupSuiteId(suites[i], PdfConstants.ExtendedCipherNames) > 0;
			}
			else
			{
				if (!PdfConstants.IsWindows())
				{
					throw new EngineException(ErrorUnsupportedOperation, "Functionality not available on " + PlatformInfo.GetPlatformName() + ".");
				}

				uint suiteId = 0;
				// The platform lookup takes upper-case names and works only on Windows.
				valid = LookupCipherSuite(suites[i].ToUpper(), ref suiteId);
			}

			if (!valid)
			{
				throw new EngineException(202, "Invalid SSLEnabledCipherSuites Value: " + suites[i] + ".");
			} // if
		} // for
	}

	/// <summary>
	/// The TCP link, and the tunnel if any, is up. Status events are reported before the optional
	/// TLS step starts.
	/// </summary>
	void CompleteConnection()
	{
		ResetDelayStart();
		if (this.IsFirewallActive())
		{
			ReportConnectionStatus("Firewall connection complete.", null);
		}

		ReportConnectionStatus("Remote host connection complete.", null);

		StartSession();
	}

	/// <summary>
	/// Runs the TLS step chosen by activeConnectionMode. If the session is ready, it restores
	/// framing, marks the link Connected and wakes any blocking waiter.
	/// </summary>
	void StartSession()
	{
		try
		{
			// Input is paused during setup so that no data is delivered before the framing is
			// restored.
			connection.SetEnabled(false);
			// For example, with no timer running and ConnectionTimeout 0 the handshake gets 20.
			// With ConnectionTimeout 30 it gets 30.
			int timeout = TimeoutStart != 0 ? TimeoutCount : 20;
			if (GetConnectionTimeout() > 0)
			{
				timeout = GetConnectionTimeout();
			}
			bool ready = true;
			// Mode 1 negotiates at once and mode 3 never negotiates. Mode 2 reads negotiationStep:
			// 0 goes plain, 1 moves to step 2 and reads CRLF lines without finishing, and 2
			// negotiates.
			switch (activeConnectionMode)
			{
			case 1:
				ready = NegotiateSsl(timeout);
				break;

			case 2:
				switch (negotiationStep)
				{
				case 0:
					break;

				case 1:
					negotiationStep = 2;
					connection.SetDelimiter(PdfConstants.CrLf);
					connection.SetEnabled(true);
					return;

				case 2:
					ready = NegotiateSsl(timeout);
					break;
				} // switch
				break;

			case 3:
				break;
			}

			// ready stays true for the plain modes, so they also complete here.
			if (ready)
			{
				RestoreLineSettings();
				SetConnectionResult(null);
				connection.SetEnabled(acceptData);
				SystemUtilities.NotifyAllWaiters(SyncRoot);
			}
		}
		catch (System.Exception ex)
		{
			// Any failure becomes the connection result and closes the socket.
			SetLastError(ex);
			SetConnectionResult(GetLastError());
			try
			{
				connection.ChangeConnection(false, false);
			}
			catch (EngineException)
			{
			}
		} // try
	}


	/// <summary>
	/// Wakes waiters, then polls every 20 ms until the owning thread has run the queued call or an
	/// error is pending.
	/// </summary>
	protected internal virtual void WaitForDeferredCall()
	{
		SystemUtilities.NotifyAllWaiters(SyncRoot);
		while (PendingException == null && !deferredCall.IsIdle())
		{
			SystemUtilities.WaitOnMonitorWithTimeout(SyncRoot, 20);
		}
	}

	/// <summary>
	/// Buffers incoming bytes and raises events in slices of exactly eventChunkSize bytes with
	/// complete set to false, keeping any remainder. For example, with a size of 4 and 10 buffered
	/// bytes, two events go out and 2 bytes stay.
	/// </summary>
	void DispatchChunks(byte[] data, int offset, int length, bool complete)
	{
		dispatchingChunks = true;
		try
		{
			if (data != null && length > 0)
			{
				chunkBuffer.AppendRange(data, offset, offset + length);
			}

			// With a size of 0, any buffered bytes pass this test and leave in a single event that
			// carries the caller's complete flag.
			while (chunkBuffer.Length() >= eventChunkSize && chunkBuffer.Length() > 0)
			{
				if (eventChunkSize > 0)
				{
					byte[] chunk = chunkBuffer.Slice(0, eventChunkSize);
					chunkBuffer = chunkBuffer.Remove(0, eventChunkSize);

					if (reduceMemoryAllocation)
					{
						eventDataLength = chunk.Length;
					}

					OnDataReceived(chunk, false);
				}
				else
				{
					// Sends the whole buffer when the chunk size is 0.
					data = chunkBuffer.ToArray();
					chunkBuffer.Clear();

					if (reduceMemoryAllocation)
					{
						eventDataLength = data.Length;
					}

					OnDataReceived(data, complete);
				} // if
			} // while
		}
		finally
		{
			dispatchingChunks = false;
		}
	}

	/// <summary>
	/// Closes the link, ignoring errors, and then signals the interrupt to whatever is waiting.
	/// </summary>
	public override void Interrupt()
	{
		lock (SyncRoot)
		{
			try
			{
				ChangeConnection(false, false);
			}
			catch (EngineException)
			{
			}

			SignalInterrupt();
		} // lock
	}

	internal void RaiseSslStatus(string status)
	{
		FireSSLStatus(status);
	}


	public virtual void OnSslStartModeChanged() { }
	/// <summary>
	/// Raised off the owning thread, the status is queued and the caller blocks until it has been
	/// delivered.
	/// </summary>
	public virtual void FireSSLStatus(string status)
	{
		if (CurrentThread != null && SystemUtilities.GetCurrentThread() != CurrentThread)
		{
			deferredCall.SetText(status);
			WaitForDeferredCall();
			return;
		}

		if (sslEvents != null)
		{
			sslEvents.FireSSLStatus(status);
		}
	}

	internal void RaiseSslServerAuthentication(byte[] certEncoded, string subject, string issuer, string status, bool[] accept)
	{
		FireSSLServerAuthentication(certEncoded, subject, issuer, status, accept);
	}

	/// <summary>
	/// Decides whether to accept the server certificate. accept is a one-element array shared with
	/// the TLS engine, so a value that is already true stays true, and the sink can still change
	/// it.
	/// </summary>
	public virtual void FireSSLServerAuthentication(byte[] certEncoded, string subject, string issuer, string status, bool[] accept)
	{
		if (CurrentThread != null && SystemUtilities.GetCurrentThread() != CurrentThread)
		{
			deferredCall.SetData(certEncoded, subject, issuer, status, accept);
			WaitForDeferredCall();
			return;
		}

		// Setting acceptAnyServerCert accepts the certificate outright. Otherwise the expected
		// certificate is compared byte for byte, and a wildcard value accepts any certificate.
		Certificate2 cert = this.GetExpectedServerCertificate();

		Certificate2 tempCert = new Certificate2(certEncoded);
		if (acceptAnyServerCert)
		{
			accept[0] = true;
		}
		else if (cert != null)
		{
			byte[] raw = cert.GetRawCertificate();

			if (!accept[0] && raw.Length != 0)
			{
				if (StringHelper.MatchesWildcard(raw, TlsConstants.AnyCertificate))
				{
					accept[0] = true;
				}
				else
				{
					accept[0] = StringHelper.BytesEqual(raw, tempCert.GetRawCertificate());
				}
			}
		}

		// The trusted certificate gets the same check when the certificate is still not accepted.
		if (!accept[0] && trustedCertificate != null)
		{
			byte[] raw = trustedCertificate.GetRawCertificate();
			if (raw.Length != 0)
			{
				if (StringHelper.MatchesWildcard(raw, TlsConstants.AnyCertificate))
				{
					accept[0] = true;
				}
				else
				{
					accept[0] = StringHelper.BytesEqual(raw, tempCert.GetRawCertificate());
				}
			}
		}

		// Records the presented certificate whatever the decision, so GetServerCertificate
		// reflects the last handshake.
		serverCertificate = tempCert;

		if (sslEvents != null)
		{
			sslEvents.FireSSLServerAuthentication(certEncoded, subject, issuer, status, accept);
		}
	}

	/// <summary>
	/// Finishes a handshake. On success the session is kept for reuse, and on failure the link is
	/// closed. negotiationStep 3 then releases the wait in NegotiateSsl.
	/// </summary>
	public virtual void OnSslHandshakeComplete(EngineException error)
	{
		if (CurrentThread != null && SystemUtilities.GetCurrentThread() != CurrentThread)
		{
			deferredCall.SetCancel(error);
			WaitForDeferredCall();
			return;
		}

		if (error == null)
		{
			ReportConnectionStatus("SSL handshake complete.", PendingException);
			if (connection.GetFilter() != null)
			{
				object session = connection.GetFilter().GetStreamObject();
				// A new session object replaces the previous one, and the displaced object is
				// disposed.
				if (session != null && !session.Equals(sslSession))
				{
					if (previousSession is System.IDisposable)
					{
						(previousSession as System.IDisposable).Dispose();
					}
					previousSession = session;
				}
				sslSession = session;
			}
		}
		else
		{
			SetLastError(error);
			ReportConnectionStatus("SSL connection broken.", PendingException);
			try
			{
				ChangeConnection(false, false);
			}
			catch (EngineException)
			{
			}
		}

		// The result is set only when the link is connected or an error occurred.
		if (connectionState == StateConnected || error != null)
		{
			SetConnectionResult(error);
		}

		negotiationStep = 3;
	}

	internal void ClearNegotiationStep()
	{
		negotiationStep = ModeNone;
	}

	/// <summary>
	/// Same as OnSslResultSync, except that a call from a foreign thread is first marshalled to the
	/// owning thread.
	/// </summary>
	internal void OnSslResult(EngineException error, object state, object context)
	{
		if (CurrentThread != null && SystemUtilities.GetCurrentThread() != CurrentThread)
		{
			deferredCall.SetCallback(error, state, context);
			WaitForDeferredCall();
			return;
		}

		if (error != null)
		{
			SetLastError(error);
			ReportConnectionStatus("SSL connection broken.", PendingException);
		}
		else
		{
			ReportConnectionStatus("SSL handshake complete.", PendingException);
		}

		FinishSsl(error, state, context, false);
	}

	internal void OnSslResultSync(EngineException error, object state, object context)
	{
		if (error != null)
		{
			SetLastError(error);
			ReportConnectionStatus("SSL connection broken.", PendingException);
		}
		else
		{
			ReportConnectionStatus("SSL handshake complete.", PendingException);
		}

		FinishSsl(error, state, context, true);
	}

	/// <summary>
	/// Without a pending error, marks data as pending and triggers a read, so bytes buffered during
	/// the handshake are processed. With a pending error, closes the link instead.
	/// </summary>
	internal void FinishSsl(EngineException error, object state, object context, bool synchronous)
	{
		if (PendingException == null)
		{
			connection.SetPendingData(true);
			connection.OnReadable();
		}
		else
		{
			try
			{
				ChangeConnection(false, false);
			}
			catch (EngineException)
			{
			}
		}

		if (PendingException == null)
		{
			connection.SetPendingData(true);
			connection.OnReadable();
		}
		else
		{
			try
			{
				ChangeConnection(false, false);
			}
			catch (EngineException)
			{
			}
		}

		if (connectionState == StateConnected || error != null)
		{
			SetConnectionResult(error);
		}

		negotiationStep = 3;
	}

	/// <summary>
	/// Records readiness for IsReadyToSend and tells the sink through OnFlush.
	/// </summary>
	void RaiseReadyToSend()
	{
		sslNegotiationPending = true;
		OnFlush();
	}

	/// <summary>
	/// Marshalled only when synchronizeStatusEvent is set. A null error is reported as code 0,
	/// "OK".
	/// </summary>
	public void ReportConnectionStatus(string description, EngineException error)
	{
		if (synchronizeStatusEvent && CurrentThread != null && SystemUtilities.GetCurrentThread() != CurrentThread)
		{
			deferredCall.SetMessageError(description, error);
			WaitForDeferredCall();
			return;
		}

		if (error == null)
		{
			OnConnectionStatus(description, 0, "OK", "");
		}
		else
		{
			OnConnectionStatus(description, error.GetCode(), error.GetDescription(), "");
		}
	}

	/// <summary>
	/// The only place connectionState becomes Connected: a null error connects and anything else
	/// disconnects. The firewall state follows.
	/// </summary>
	public void SetConnectionResult(EngineException error)
	{
		if (CurrentThread != null && SystemUtilities.GetCurrentThread() != CurrentThread)
		{
			deferredCall.SetError(error);
			WaitForDeferredCall();
			return;
		}

		connectionState = error == null ? StateConnected : StateDisconnected;

		if (firewall != null)
		{
			firewall.SetConnected(connectionState == StateConnected);
		}

		if (error != null)
		{
			HandleControl(error.GetCode(), error.GetDescription());
		}
		else
		{
			HandleControl(0, "OK");
			// Proxy connections raise ready-to-send here. Direct connections get it through
			// OnWritable.
			if (IsFirewallActive())
			{
				RaiseReadyToSend();
			}
		}
	}

	/// <summary>
	/// Clears TLS progress and state, then reports "Remote host disconnected." followed by an error
	/// event, which is code 0 "OK" when there is no error.
	/// </summary>
	public virtual void RaiseDisconnected(EngineException error)
	{
		if (CurrentThread != null && SystemUtilities.GetCurrentThread() != CurrentThread)
		{
			deferredCall.SetFatalError(error);
			WaitForDeferredCall();
			return;
		}

		negotiationStep = ModeNone;
		connectionState = StateDisconnected;

		if (firewall != null)
		{
			firewall.SetConnected(false);
		}

		ReportConnectionStatus("Remote host disconnected.", error);

		if (error != null)
		{
			OnError(error.GetCode(), error.GetDescription());
		}
		else
		{
			OnError(0, "OK");
		}
	}

	/// <summary>
	/// These event methods forward to the sink set by SetEventSink and do nothing when there is
	/// none.
	/// </summary>
	public virtual void HandleControl(int code, string description)
	{
		if (events != null)
		{
			events.ReportRevocationCheck(code, description);
		}
	}

	public virtual void OnConnectionStatus(string description, int code, string status, string detail)
	{
		if (events != null)
		{
			events.ReportRevocationSource(description, code, status);
		}
	}

	public virtual void OnDataReceived(byte[] data, bool complete)
	{
		if (events != null)
		{
			events.ReportRevocationData(data, complete);
		}
	}

	public virtual void OnBytesTransferred(int direction, byte[] data)
	{
	}

	public override void OnStatusLine(int code, string line)
	{
		if (events != null)
		{
			events.ReportRevocationStatus(code, line);
		}
	}

	public virtual void OnFlush()
	{
		if (events != null)
		{
			events.ReportRevocationComplete();
		}
	}

	public virtual void OnError(int code, string description)
	{
		if (events != null)
		{
			events.ReportRevocationError(code, description);
		}
	}

	public virtual void OnLog(int level, string message, string type)
	{
	}

	/// <summary>
	/// Indexed by SOCKS5 reply code. Entry 0 is a placeholder because 0 means success.
	/// </summary>
	static string[] Socks5Errors = new string[] {
		"",
		"General SOCKS server failure.",
		"Connection not allowed by ruleset.",
		"Network unreachable.",
		"Host unreachable.",
		"Connection refused.",
		"TTL expired.",
		"Command not supported.",
		"Address type not supported."
	};

	/// <summary>
	/// Indexed by SOCKS4 reply code minus 90, so 91 maps to entry 1.
	/// </summary>
	static string[] Socks4Errors = new string[] {
		"",
		"Request rejected or failed.",
		"Request rejected because SOCKS server cannot connect to identd on the client.",
		"Request rejected because the client program and identd report different user-ids."
	};

	/// <summary>
	/// Shared by all instances and computed once by ApplySslProvider.
	/// </summary>
	static int tls13Support = -1; // -1: not set, 0: no tls1.3, 1: tls1.3 supported
}
}
#pragma warning restore 1591

/*
 * Drives a TLS 1.3 handshake for a QUIC connection and owns the packet protectors for each
 * encryption level. DeriveTrafficSecrets builds the initial protectors from the connection id, and
 * BuildClientHello configures a TlsConnection and collects its first output.
 * CreateHandshakeProtectors and CreateApplicationProtectors then build later protectors from
 * secrets the TLS layer has produced. The class also receives the TLS layer's callbacks:
 * ProcessHashRange buffers or sends output bytes depending on _state, and FinalizeHash reports
 * completion. A key update replaces both application protectors and keeps the previous server one
 * until EndKeyUpdate.
 */
using System;
using System.Security.Cryptography;
using App.CertificateStorage;

namespace PdfSigning2
{
	internal class TlsHandshake : IHashEngine, ISslEvents, IEncryptionSink
	{
		/// <summary>
		/// Integrity key, nonce and salt come in pairs: the V2 set is used when the version equals
		/// 1798521807, and the V1 set otherwise.
		/// </summary>
		public static byte[] IntegrityKeyV1 = new byte[16];

		public static byte[] IntegrityNonceV1 = new byte[12];

		public static byte[] SaltV1 = new byte[20];

		public static byte[] IntegrityKeyV2 = new byte[16];

		public static byte[] IntegrityNonceV2 = new byte[12];

		public static byte[] SaltV2 = new byte[20];

		public const int LevelInitial = 0;

		public const int LevelZeroRtt = 1;

		public const int LevelHandshake = 2;

		public const int LevelOneRtt = 3;

		public const int LevelRetry = 4;

		public const int EpochZero = 0;

		public const int EpochOne = 1;

		public const int EpochTwo = 2;

		public const int EpochThree = 3;

		private const int Aes128GcmSuite = 4865;

		private const int Aes256GcmSuite = 4866;

		private const int ChaChaSuite = 4867;

		public const int DefaultKeyLength = 16;

		private TransportParameters _transportParameters;

		private TlsConnection _tls;

		/// <summary>
		/// 0 after ResetSession, 1 while BuildClientHello configures the TLS layer, and 2
		/// afterwards; ProcessHashRange reads it to route output.
		/// </summary>
		private int _state;

		private PacketProtector _initialProtector;

		private PacketProtector _clientInitialProtector;

		private PacketProtector _serverInitialProtector;

		private PacketProtector _clientHandshakeProtector;

		private PacketProtector _serverHandshakeProtector;

		private PacketProtector _clientAppProtector;

		private PacketProtector _serverAppProtector;

		private ConnectionContext _connection;

		private bool _keyUpdating;

		private int _keyPhase;

		private long _keyUpdateTime;

		private PacketProtector _previousProtector;

		private bool _clientSide = true;

		private byte[] _retryToken = PdfConstants.EmptyBytes;

		private byte[] _resumptionTicket = PdfConstants.EmptyBytes;

		private string _serverName = "";

		private string _cipherList = "";

		/// <summary>
		/// Collects TLS output produced before _state reaches 2; BuildClientHello drains it.
		/// </summary>
		private ByteBuffer2 _handshakeOutput = new ByteBuffer2();

		private ByteBuffer2 _handshakeInput = new ByteBuffer2();

		private bool _acceptAllCertificates;

		private Certificate2 _trustedCertificate;

		private Certificate2 _serverCertificate;

		private Certificate2 _clientCertificate;

		private byte[] _initialConnectionId = PdfConstants.EmptyBytes;

		/// <summary>
		/// -1 while no key update is in progress.
		/// </summary>
		private long _keyUpdatePacketNumber = -1L;

		public TlsHandshake(ConnectionContext connection)
		{
			_connection = connection;
		}

		public bool IsServer()
		{
			return _connection.IsClient();
		}

		public long GetVersion()
		{
			return _connection.GetVersion();
		}

		public PacketProtector GetInitialProtector()
		{
			return _initialProtector;
		}

		public PacketProtector GetInitialProtectorCopy()
		{
			return _initialProtector;
		}

		public PacketProtector GetClientInitialProtector()
		{
			return _clientInitialProtector;
		}

		public PacketProtector GetServerInitialProtector()
		{
			return _serverInitialProtector;
		}

		public PacketProtector GetClientHandshakeProtector()
		{
			return _clientHandshakeProtector;
		}

		public PacketProtector GetServerHandshakeProtector()
		{
			return _serverHandshakeProtector;
		}

		public PacketProtector GetClientAppProtector()
		{
			return _clientAppProtector;
		}

		public PacketProtector GetServerAppProtector()
		{
			return _serverAppProtector;
		}

		public string GetHostName()
		{
			return _tls.GetHostName();
		}

		public void SetHostName(string hostName)
		{
			_tls.SetStreamType(hostName);
		}

		public string GetServerName()
		{
			return _serverName;
		}

		public void SetServerName(string serverName)
		{
			_serverName = serverName;
		}

		public void SetCipherList(string cipherList)
		{
			_cipherList = cipherList;
		}

		public string GetCipherList()
		{
			return _cipherList;
		}

		public TransportParameters GetTransportParameters()
		{
			return _transportParameters;
		}

		public void SetTransportParameters(TransportParameters parameters)
		{
			_transportParameters = parameters;
		}

		public int GetKeyPhase()
		{
			return _keyPhase;
		}

		public bool IsKeyUpdatePending()
		{
			return _keyUpdating;
		}

		public long GetKeyUpdatePacketNumber()
		{
			return _keyUpdatePacketNumber;
		}

		public PacketProtector GetPreviousProtector()
		{
			return _previousProtector;
		}

		public long GetKeyUpdateTime()
		{
			return _keyUpdateTime;
		}

		public System.Collections.Hashtable GetExtensions()
		{
			return _tls.GetAttributes();
		}

		public TransportParameters GetRemoteTransportParams()
		{
			// Returns null when the peer has not sent the custom extension; otherwise decodes a
			// fresh TransportParameters from its bytes on every call.
			byte[] data = _tls.GetCustomExtensionData();
			if (data == null)
			{
				return null;
			}
			TransportParameters parameters = new TransportParameters();
			parameters.Decode(data);
			return parameters;
		}

		public void SetProtectorPacketNumber(int level, bool outgoing, long packetNumber)
		{
			PacketProtector protector = null;
			// Level 0 selects the initial protectors, 1 the handshake ones and 2 the application
			// ones. An outgoing call picks this side's own protector, and an incoming call picks
			// the peer's.
			switch (level)
			{
			case 0:
				if (outgoing)
				{
					protector = ((!_connection.IsClient()) ? GetServerInitialProtector() : GetClientInitialProtector());
				}
				else
				{
					protector = ((!_connection.IsClient()) ? GetClientInitialProtector() : GetServerInitialProtector());
				}
				break;
			case 1:
				if (outgoing)
				{
					protector = ((!_connection.IsClient()) ? GetServerHandshakeProtector() : GetClientHandshakeProtector());
				}
				else
				{
					protector = ((!_connection.IsClient()) ? GetClientHandshakeProtector() : GetServerHandshakeProtector());
				}
				break;
			case 2:
				if (outgoing)
				{
					protector = ((!_connection.IsClient()) ? GetServerAppProtector() : GetClientAppProtector());
				}
				else
				{
					protector = ((!_connection.IsClient()) ? GetClientAppProtector() : GetServerAppProtector());
				}
				break;
			}
			protector.PacketNumber = packetNumber;
		}

		public bool HasHandshakeSecrets()
		{
			// True only when both the client and the server handshake secrets are present.
			if (_tls.GetClientHandshakeSecret() != null)
			{
				return _tls.GetServerHandshakeSecret() != null;
			}
			return false;
		}

		public bool HasApplicationSecrets()
		{
			if (_tls.GetClientApplicationSecret() != null)
			{
				return _tls.GetServerApplicationSecret() != null;
			}
			return false;
		}

		public Certificate2 GetServerCertificate()
		{
			return _serverCertificate;
		}

		public Certificate2 GetTrustedCertificate()
		{
			return _trustedCertificate;
		}

		public void SetTrustedCertificate(Certificate2 certificate)
		{
			_trustedCertificate = certificate;
		}

		public Certificate2 GetClientCertificate()
		{
			return _clientCertificate;
		}

		public void SetClientCertificate(Certificate2 certificate)
		{
			_clientCertificate = certificate;
		}

		public bool GetAcceptAllCertificates()
		{
			return _acceptAllCertificates;
		}

		public void SetAcceptAllCertificates(bool acceptAll)
		{
			_acceptAllCertificates = acceptAll;
		}

		public void InitializeInitialSecrets()
		{
			// Uses the TLS layer's null secret with no suite, so the protector gets the default
			// AES-128-GCM parameters; _tls must already exist.
			byte[] secret = _tls.GetNullSecret();
			_initialProtector = PacketProtector.CreateProtector(secret, null, GetVersion());
		}

		public void DeriveTrafficSecrets(byte[] connectionId)
		{
			// A repeat call with the same connection id keeps the existing protectors.
			if (ByteBuffer2.AreEqual(connectionId, _initialConnectionId))
			{
				return;
			}
			// Any exception is swallowed; the connection id is recorded only after both initial
			// protectors have been built.
			try
			{
				// The initial secret is an HMAC (mac id 3) over the version's salt and the
				// connection id. The client and server secrets are then each expanded to 32 bytes
				// with the "client in" and "server in" labels.
				byte[] salt = ((GetVersion() != 1798521807) ? SaltV1 : SaltV2);
				byte[] initialSecret = CipherSuite.HmacOf(3, salt, connectionId);
				byte[] clientSecret = PacketProtector.DeriveKeyMaterial(3, initialSecret, "client in", 32);
				byte[] serverSecret = PacketProtector.DeriveKeyMaterial(3, initialSecret, "server in", 32);
				_clientInitialProtector = PacketProtector.CreateProtector(clientSecret, null, GetVersion());
				_serverInitialProtector = PacketProtector.CreateProtector(serverSecret, null, GetVersion());
				_initialConnectionId = connectionId;
				// A new connection id invalidates every later-level protector, so they are cleared
				// and must be rebuilt from the TLS secrets.
				_clientHandshakeProtector = null;
				_serverHandshakeProtector = null;
				_clientAppProtector = null;
				_serverAppProtector = null;
			}
			catch (Exception)
			{
			}
		}

		public void CreateHandshakeProtectors()
		{
			// The pair is built once, and later calls keep it until DeriveTrafficSecrets or
			// ResetSession clears it. Both protectors use the cipher the TLS layer negotiated.
			if (_clientHandshakeProtector == null)
			{
				_clientHandshakeProtector = PacketProtector.CreateProtector(_tls.GetClientHandshakeSecret(), _tls.GetActiveCipher(), GetVersion());
				_serverHandshakeProtector = PacketProtector.CreateProtector(_tls.GetServerHandshakeSecret(), _tls.GetActiveCipher(), GetVersion());
			}
		}

		public void CreateApplicationProtectors()
		{
			if (_clientAppProtector == null)
			{
				_clientAppProtector = PacketProtector.CreateProtector(_tls.GetClientApplicationSecret(), _tls.GetActiveCipher(), GetVersion());
				_serverAppProtector = PacketProtector.CreateProtector(_tls.GetServerApplicationSecret(), _tls.GetActiveCipher(), GetVersion());
			}
		}

		public void FeedTlsData(byte[] data)
		{
			try
			{
				_tls.ProcessRawBytes(data);
			}
			catch (Exception ex)
			{
				// Any failure in the TLS layer is rethrown wrapped in an EngineException.
				throw new EngineException(ex);
			}
		}

		public byte[] BuildClientHello(TransportParameters parameters)
		{
			try
			{
				// With _state at 1, ProcessHashRange buffers the output produced while the
				// connection is configured, and that buffered output is returned as the
				// ClientHello bytes. Only after _state becomes 2 does later output go straight to
				// the connection.
				_state = 1;
				_tls = new TlsConnection(_clientSide, 0);
				_tls.SetStreamType(_connection.GetRemoteHost());
				_tls.SetStreamMeta(this);
				_tls.SetSendCustomExtension(true);
				_tls.SetStreamLength(12288);
				// An empty cipher list falls back to the three TLS 1.3 suites this class can
				// protect.
				_tls.SetStreamName((!StringHelper.IsNullOrEmpty(_cipherList)) ? _cipherList : "TLS_AES_128_GCM_SHA256;TLS_AES_256_GCM_SHA384;TLS_CHACHA20_POLY1305_SHA256");
				_tls.SetSupportedGroups13("ecdhe_x25519,ecdhe_secp256r1,ecdhe_secp384r1,ecdhe_secp521r1");
				_tls.SetApplicationProtocols(_serverName);
				_tls.SetCustomExtensionData(parameters.Encode());
				_tls.SetHashHandler(this);
				byte[] result = _handshakeOutput.ToArray();
				_handshakeOutput.Clear();
				_state = 2;
				return result;
			}
			catch (Exception)
			{
				// Any failure during configuration yields null instead of an exception.
				return null;
			}
		}

		public byte[] ComputeIntegrityTag(byte[] originalConnectionId, byte[] packet)
		{
			try
			{
				// The input is the original connection id prefixed by its one-byte length,
				// followed by the packet. It is passed as associated data to AES-128-GCM with an
				// empty payload, under the version's integrity key and nonce. Any failure returns
				// an empty array.
				PacketBuffer buffer = new PacketBuffer();
				buffer.WriteByte(originalConnectionId.Length);
				buffer.WriteBytes(originalConnectionId);
				buffer.WriteBytes(packet);
				CipherSuite suite = PacketProtector.CreateAes128Suite();
				byte[] key = ((GetVersion() != 1798521807) ? IntegrityKeyV1 : IntegrityKeyV2);
				byte[] nonce = ((GetVersion() != 1798521807) ? IntegrityNonceV1 : IntegrityNonceV2);
				suite.SetRandoms(key, PdfConstants.EmptyBytes);
				suite.InitEncryption(nonce, buffer.ToArray(), null);
				return suite.Decrypt(PdfConstants.EmptyBytes);
			}
			catch (Exception)
			{
				return PdfConstants.EmptyBytes;
			}
		}

		public void UpdateKeys()
		{
			// Both directions advance one generation, and the server's old protector is kept in
			// _previousProtector until EndKeyUpdate clears it.
			_clientAppProtector = PacketProtector.DeriveNextProtector(_clientAppProtector);
			_previousProtector = _serverAppProtector;
			_serverAppProtector = PacketProtector.DeriveNextProtector(_serverAppProtector);
		}

		public void BeginKeyUpdate(long packetNumber, int keyPhase)
		{
			// Key updates cannot overlap; starting a second one before EndKeyUpdate throws.
			if (_keyUpdating)
			{
				throw new EngineException("startKeyUpdating: IsKeyUpdating is true");
			}
			_keyUpdating = true;
			// The update window closes one probe timeout from now, in milliseconds.
			_keyUpdateTime = ArrayUtil.CurrentTimeMillis() + _connection.GetRttEstimator().GetProbeTimeout(0L);
			_keyUpdatePacketNumber = packetNumber;
			_keyPhase = keyPhase;
			_connection.LogInfo("KeyUpdate Start: PktNum(" + packetNumber + "), KeyPhase(" + keyPhase + ")");
		}

		public void EndKeyUpdate()
		{
			if (!_keyUpdating)
			{
				throw new EngineException("endKeyUpdating: IsKeyUpdating is false");
			}
			_keyUpdating = false;
			_keyUpdateTime = 0L;
			_keyUpdatePacketNumber = -1L;
			_previousProtector = null;
			_connection.LogInfo("KeyUpdate End");
		}

		public void ResetSession()
		{
			_retryToken = PdfConstants.EmptyBytes;
			_resumptionTicket = PdfConstants.EmptyBytes;
			_transportParameters = null;
			_tls = null;
			_handshakeOutput.Clear();
			_handshakeInput.Clear();
			_state = 0;
			_initialProtector = null;
			_clientInitialProtector = null;
			_serverInitialProtector = null;
			_clientHandshakeProtector = null;
			_serverHandshakeProtector = null;
			_clientAppProtector = null;
			_serverAppProtector = null;
			_initialConnectionId = PdfConstants.EmptyBytes;
			_keyUpdating = false;
			_keyPhase = 0;
			_keyUpdateTime = 0L;
			_previousProtector = null;
			_keyUpdatePacketNumber = -1L;
			_serverCertificate = null;
		}

		public int ComputeHashSlice(byte[] data, int offset, int length)
		{
			return 0;
		}

		public void ProcessHashRange(byte[] data, int offset, int length, int start, int end)
		{
			// Output callback from the TLS layer: once _state is 2, bytes go straight to the
			// connection as crypto data; before that, they are buffered for BuildClientHello.
			if (_state == 2)
			{
				_connection.SendCryptoData(data);
			}
			else
			{
				_handshakeOutput.Append(data);
			}
		}

		public void UpdateHash(byte[] data)
		{
		}

		public void SetHashAlgorithm(EngineException algorithm)
		{
		}

		public void FinalizeHash()
		{
			// Called by the TLS layer when the handshake ends; it only forwards completion to the
			// connection.
			_connection.OnHandshakeComplete();
		}

		public void SetHashEnabled(bool enabled)
		{
		}

		public void ResetHash()
		{
		}

		public void FireSSLStatus(string message)
		{
			_connection.FireSslStatus(message);
		}

		public void FireSSLServerAuthentication(byte[] certEncoded, string certSubject, string certIssuer, string status, bool[] accept)
		{
			Certificate2 certificate = new Certificate2(certEncoded);
			// Accept-all wins outright. Otherwise, a trusted certificate with raw bytes accepts
			// when it matches the any-certificate marker or equals the presented certificate, and
			// an accept[0] that is already true is left as is. Without a trusted certificate,
			// accept[0] keeps the value passed in.
			if (_acceptAllCertificates)
			{
				accept[0] = true;
			}
			else if (_trustedCertificate != null)
			{
				byte[] trusted = _trustedCertificate.GetRawCertificate();
				if (!accept[0] && trusted.Length != 0)
				{
					if (StringHelper.EqualsBytes(trusted, TlsConstants.AnyCertificate))
					{
						accept[0] = true;
					}
					else
					{
						accept[0] = StringHelper.CompareCertificates(trusted, certificate.GetRawCertificate());
					}
				}
			}
			// The certificate is stored whatever the decision, and the connection's handler sees
			// the current accept value and may change it.
			_serverCertificate = certificate;
			_connection.FireSslServerAuthentication(certEncoded, certSubject, certIssuer, status, accept);
		}

		public void EncryptDocument(string name, byte[] data, string algorithm, string ownerPassword, string userPassword, bool[] cancel)
		{
			_connection.FireEncryptDocument(name, data, algorithm, ownerPassword, userPassword, cancel);
		}

		public void SetOwnerPassword(string user, string password)
		{
			_connection.FireSetOwnerPassword(user, password);
		}

		public void SetPermissions(string name, string owner, string user, int[] flags, string[] allowed, string[] denied, string[] extra)
		{
			_connection.FireSetPermissions(name, owner, user, flags, allowed, denied, extra);
		}
	}
}

/*
 * Carries out TLS handshake steps: it builds ClientHello messages, runs the TLS 1.3 key schedule,
 * parses hello extensions and reads ClientKeyExchange bodies for RSA, DH and ECDH. The async
 * methods start state machines that share this object's fields: the pending and active TlsContext,
 * the transcript in handshakeMessages, the key shares and the negotiated protocol list.
 * BuildClientHello13 fills the supported groups and key share lists. DeriveHandshakeSecrets reads
 * the pending session's shared secret and the transcript, derives handshake keys and the master
 * secret, and publishes them to activeContext. DeriveTrafficSecrets must run after that, because
 * it derives the application keys from the stored master secret. The three Process*KeyExchange
 * methods each read one key exchange body and hand the resulting secret to SetPreMasterSecret.
 */
using System;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Net.Sockets;
using System.Threading.Tasks;
namespace PdfSigning {
	internal partial class ClientHandshake : IStreamBuffer {

		/// <summary>
		/// Code passed to PdfException when a peer sends an empty DH or ECDH public value and has
		/// no certificate.
		/// </summary>
		public const int NoCertificateError = 276;

		/// <summary>
		/// Code passed to PdfException when a peer sends an empty DH or ECDH public value but did
		/// present a certificate.
		/// </summary>
		public const int AlertCodeLevel = 278;

		/// <summary>
		/// Length of the random pre-master secret that ProcessRsaKeyExchange substitutes when
		/// decryption or the version check fails.
		/// </summary>
		public const int MasterSecretLength = 48;

		/// <summary>
		/// Equals the lowest version id that BuildClientHello13 can put in its versions list.
		/// </summary>
		public const int Ssl30Version = 768;

		/// <summary>
		/// When SecurityProviderBase.UseFipsCompliantApi is set, BuildClientHello13 skips any
		/// configured group not found here. The test is a substring match on the whole string, so a
		/// name passes if it appears anywhere in it.
		/// </summary>
		public const string SupportedGroupNames = "ecdhe_secp256r1,ecdhe_secp384r1,ecdhe_secp521r1,ffdhe_2048,ffdhe_3072,ffdhe_4096,ffdhe_6144,ffdhe_8192";

		/// <summary>
		/// Context that the traffic derivations write into. DeriveHandshakeSecrets either adopts
		/// pendingContext as this object or copies pendingContext into it.
		/// </summary>
		private TlsContext activeContext;

		/// <summary>
		/// Context under negotiation. It holds the randoms, the key exchange session and the hash
		/// contexts, and it receives the handshake keys before they are published to activeContext.
		/// </summary>
		private TlsContext pendingContext;

		/// <summary>
		/// Transcript buffer. Its bytes are hashed into both handshake traffic secrets, so every
		/// message that must be covered has to be appended before DeriveHandshakeSecrets runs.
		/// </summary>
		private TlsBuffer handshakeMessages;

		/// <summary>
		/// Certificate whose EC parameters become the session's private key for the two key
		/// exchange kinds checked in ProcessEcdhKeyExchange.
		/// </summary>
		private Certificate2 clientOptions;

		/// <summary>
		/// Cached session that BuildClientHello13 consults. Its GetCertificate bytes are sent as
		/// the ticket identity in extension 41.
		/// </summary>
		private CachedSession cryptoProvider;

		/// <summary>
		/// When true, DeriveHandshakeSecrets derives the PSK from resumptionSecret and
		/// resumptionContext instead of using zeroKey.
		/// </summary>
		private bool isEstablished;

		/// <summary>
		/// Sent in the server name extension only when IsHostName accepts it.
		/// </summary>
		private string targetHost;

		/// <summary>
		/// When set, DeriveHandshakeSecrets also dumps the raw transcript bytes before it hashes
		/// them.
		/// </summary>
		private bool debugEnabled;

		/// <summary>
		/// Written as the 4-byte age field that follows the ticket in extension 41.
		/// </summary>
		private long obfuscatedTicketAge;

		/// <summary>
		/// When set, DeriveHandshakeSecrets also derives the client early traffic secret, key and
		/// IV.
		/// </summary>
		private bool earlyDataEnabled;

		/// <summary>
		/// Set by ParseExtensions only when extension 23 arrives while extensionFlags.IsStrict
		/// holds.
		/// </summary>
		private bool extendedMasterRequested;

		/// <summary>
		/// Its ExtraData is hashed to form the context of the early traffic secret.
		/// </summary>
		private ClientHello keyExchange;

		/// <summary>
		/// Adds extension 57 to the hello, but only when extraExtensionData is also non-null.
		/// </summary>
		private bool extraExtensionEnabled;

		/// <summary>
		/// Set by DeriveHandshakeSecrets. Each handshake secret is expanded into a key, an IV and a
		/// finished key.
		/// </summary>
		private byte[] clientHandshakeSecret;

		private byte[] serverHandshakeSecret;

		/// <summary>
		/// Set by DeriveTrafficSecrets from MasterSecret and the transcript hash. Each secret is
		/// expanded into a traffic key and an IV.
		/// </summary>
		private byte[] clientAppSecret;

		private byte[] serverAppSecret;

		private byte[] extraExtensionData;

		/// <summary>
		/// Comma-separated ALPN names offered in the hello. A null or empty value leaves the
		/// extension out.
		/// </summary>
		private string alpnProtocols;

		/// <summary>
		/// ALPN names read back from the peer, joined with commas. It must be non-null before
		/// ParseExtensions appends to it, because its Length is read.
		/// </summary>
		private string negotiatedProtocols;

		/// <summary>
		/// A non-empty value makes each derivation also call WriteKeyLogEntry. It must be non-null,
		/// because every check reads its Length.
		/// </summary>
		private string keyLogFile;

		/// <summary>
		/// IsStrict both adds an empty extension 23 to the hello and lets an incoming 23 set
		/// extendedMasterRequested.
		/// </summary>
		private ProtectionOptions extensionFlags;

		/// <summary>
		/// Suite ids, written as 2-byte values by both hello builders.
		/// </summary>
		private int[] cipherSuites;

		/// <summary>
		/// Passed to SetSignatureAlgorithmNames for the hello's signature extension.
		/// </summary>
		private string keyExchangeModes;

		/// <summary>
		/// Comma-separated group names. Each name that passes the FIPS filter is added to
		/// incomingFragments as a group id.
		/// </summary>
		private string configuredGroups;

		/// <summary>
		/// Configured groups also named here get a key share generated, except while renegotiating.
		/// </summary>
		private string legacyGroups;

		/// <summary>
		/// ClientCertificateSet objects whose public values fill the key share extension. They
		/// persist across calls, so a later hello reuses them while both lists are non-empty.
		/// </summary>
		private Utilities.ByteArrayList keyShareEntries;

		/// <summary>
		/// Group ids for the supported groups extension, filled in the same loop as
		/// keyShareEntries.
		/// </summary>
		private Utilities.ByteArrayList incomingFragments;

		/// <summary>
		/// Written as the single binder entry after the ticket identity in extension 41.
		/// </summary>
		private byte[] emptyBytes;

		/// <summary>
		/// With resumptionContext, the input to the "resumption" derivation that yields the PSK
		/// when isEstablished is set.
		/// </summary>
		private byte[] resumptionSecret;

		private byte[] resumptionContext;

		/// <summary>
		/// Stores this instance and the message in the state machine. State -1 marks it as not
		/// started. Builder.Start runs the machine synchronously up to its first incomplete await,
		/// and the returned task completes or faults when the machine finishes.
		/// </summary>
		[AsyncStateMachine(typeof(DeferredStateMachine))]
		public Task HandleMessageAsync(TlsBuffer message) {
			DeferredStateMachine stateMachine = default(DeferredStateMachine);
			stateMachine.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine.Owner = this;
			stateMachine.Reader = message;
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		/// <summary>
		/// Derives the application traffic secrets, the exporter secret, and the traffic keys and
		/// IVs from the master secret held in MasterSecret and the transcript hash. It must run
		/// after DeriveHandshakeSecrets has set that master secret. useSecondary chooses which hash
		/// factory supplies the suite.
		/// </summary>
		private void DeriveTrafficSecrets(bool useSecondary) {
			// The transcript hash taken here fixes the context of all application secrets, so
			// every message they must cover has to be in the transcript already.
			byte[] handshakeHash = GetHandshakeHash();
			WriteHexDump("data for h4, hsMessages", handshakeHash);
			// This digest from the active context is the context argument for the two traffic
			// secrets and the exporter secret below.
			byte[] verifyHash = activeContext.ComputeVerifyHash(handshakeHash);
			WriteHexDump("h4", verifyHash);
			// useSecondary picks which hash context's suite supplies the hash id, key size and IV
			// size for every step below.
			CipherSuite cipherSuite = activeContext.SelectHashFactory(useSecondary);
			clientAppSecret = CipherSuite.DeriveKeyWithHashSize(cipherSuite.GetHashId(), activeContext.MasterSecret, TlsConstants.ClientApplicationTrafficLabel, verifyHash, TlsConstants.Tls13Label);
			// Key-log lines are written only when keyLogFile is non-empty, and each line is
			// labelled with the client random.
			if (keyLogFile.Length > 0) {
				WriteKeyLogEntry("CLIENT_TRAFFIC_SECRET_0", activeContext.ClientRandom, clientAppSecret);
			}
			WriteHexDump("context.Tls13_ClientTrafficSecret", clientAppSecret);
			serverAppSecret = CipherSuite.DeriveKeyWithHashSize(cipherSuite.GetHashId(), activeContext.MasterSecret, TlsConstants.ServerApplicationTrafficLabel, verifyHash, TlsConstants.Tls13Label);
			if (keyLogFile.Length > 0) {
				WriteKeyLogEntry("SERVER_TRAFFIC_SECRET_0", activeContext.ClientRandom, serverAppSecret);
			}
			WriteHexDump("context.Tls13_ServerTrafficSecret", serverAppSecret);
			// The exporter secret comes from the same master secret and transcript hash as the two
			// traffic secrets, under its own label, and is stored in ClientWriteKey.
			activeContext.ClientWriteKey = CipherSuite.DeriveKeyWithHashSize(cipherSuite.GetHashId(), activeContext.MasterSecret, TlsConstants.ExporterMasterSecretLabel, verifyHash, TlsConstants.Tls13Label);
			if (keyLogFile.Length > 0) {
				WriteKeyLogEntry("EXPORTER_SECRET", activeContext.ClientRandom, activeContext.ClientWriteKey);
			}
			WriteHexDump("context.Tls13_ExportSecret", activeContext.ClientWriteKey);
			// Each traffic secret is expanded twice with an empty context. "key" yields
			// GetKeySize() bytes and "iv" yields GetFixedIvSize() bytes, so a suite with a 16-byte
			// key and a 12-byte IV gives arrays of 16 and 12 bytes.
			activeContext.HandshakeHashes = CipherSuite.DeriveKey(cipherSuite.GetHashId(), clientAppSecret, StringUtil.ToBytes("key"), SecurityProviderBase.EmptyBytes, cipherSuite.GetKeySize(), TlsConstants.Tls13Label);
			WriteHexDump("context.Tls13_ClientTrafficKey", activeContext.HandshakeHashes);
			activeContext.FinishedHash = CipherSuite.DeriveKey(cipherSuite.GetHashId(), clientAppSecret, StringUtil.ToBytes("iv"), SecurityProviderBase.EmptyBytes, cipherSuite.GetFixedIvSize(), TlsConstants.Tls13Label);
			WriteHexDump("context.Tls13_ClientTrafficIV", activeContext.FinishedHash);
			// The server key and IV mirror the client pair above but are taken from
			// serverAppSecret, and they are stored in KeyBlock and PskBinder.
			activeContext.KeyBlock = CipherSuite.DeriveKey(cipherSuite.GetHashId(), serverAppSecret, StringUtil.ToBytes("key"), SecurityProviderBase.EmptyBytes, cipherSuite.GetKeySize(), TlsConstants.Tls13Label);
			WriteHexDump("context.Tls13_ServerTrafficKey", activeContext.KeyBlock);
			activeContext.PskBinder = CipherSuite.DeriveKey(cipherSuite.GetHashId(), serverAppSecret, StringUtil.ToBytes("iv"), SecurityProviderBase.EmptyBytes, cipherSuite.GetFixedIvSize(), TlsConstants.Tls13Label);
			WriteHexDump("context.Tls13_ServerTrafficIV", activeContext.PskBinder);
		}

		[AsyncStateMachine(typeof(AsyncSetupStateMachine))]
		private Task ReadExtensionsAsync(TlsBuffer message, int length) {
			AsyncSetupStateMachine stateMachine = default(AsyncSetupStateMachine);
			stateMachine.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine.Owner = this;
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		/// <summary>
		/// Same start pattern as HandleMessageAsync, with the message stored as Input.
		/// </summary>
		[AsyncStateMachine(typeof(ConnectStateMachine))]
		private Task ProcessKeyExchangeAsync(TlsBuffer message, int length) {
			ConnectStateMachine stateMachine = default(ConnectStateMachine);
			stateMachine.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine.Owner = this;
			stateMachine.Input = message;
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		/// <summary>
		/// Stores the message as Input and the length as Offset before starting the state machine.
		/// </summary>
		[AsyncStateMachine(typeof(HandshakeStateMachine))]
		private Task ReadEncryptedRecordAsync(TlsBuffer message, int length) {
			HandshakeStateMachine stateMachine = default(HandshakeStateMachine);
			stateMachine.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine.Owner = this;
			stateMachine.Input = message;
			stateMachine.Offset = length;
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		/// <summary>
		/// Maps a comma-separated list of signature scheme names to ids and keeps only the ids that
		/// fit the certificate's key. Kind 1 keeps 2052, 2053 and 2054. Kind 3 keeps the one id
		/// matching EC curve id 0, 1 or 2. Kind 4 keeps the one matching curve id 3 or 4. The
		/// result keeps the order of schemeNames, and a name listed twice is kept twice.
		/// </summary>
		private static Utilities.ByteArrayList SelectSupportedGroups(Certificate2 certificate, string schemeNames) {
			string[] names = StringUtil.Split(schemeNames, ",", true, false);
			int[] schemeIds = new int[names.Length];
			for (int i = 0; i < names.Length; i++) {
				schemeIds[i] = TlsConstants.GetSignatureSchemeId(names[i]);
			}
			Utilities.ByteArrayList result = new Utilities.ByteArrayList();
			// keyKind stays 0 for a null certificate, and 0 matches none of the branches below, so
			// the list comes back empty, as it does for any other kind.
			int keyKind = 0;
			if (certificate != null) {
				keyKind = certificate.GetKeyAlgorithmKind();
			}
			if (keyKind == 1) {
				for (int j = 0; j < schemeIds.Length; j++) {
					int schemeId = schemeIds[j];
					if (schemeId == 2052 || schemeId == 2053 || schemeId == 2054) {
						result.Add(schemeId);
					}
				}
			} else if (keyKind == 3) {
				// Each curve id admits exactly one scheme id. For example, curve id 1 keeps 1283
				// if it was listed and drops everything else.
				int curveId = ((EccCurveParams)CertificateBuilder.ExportEcParameters(certificate)).CurveId;
				for (int k = 0; k < schemeIds.Length; k++) {
					int schemeId = schemeIds[k];
					if ((curveId == 0 && schemeId == 1027) || (curveId == 1 && schemeId == 1283) || (curveId == 2 && schemeId == 1539)) {
						result.Add(schemeId);
					}
				}
			} else if (keyKind == 4) {
				int curveId = ((EccCurveParams)CertificateBuilder.ExportEdParameters(certificate)).CurveId;
				for (int l = 0; l < schemeIds.Length; l++) {
					int schemeId = schemeIds[l];
					if ((curveId == 3 && schemeId == 2055) || (curveId == 4 && schemeId == 2056)) {
						result.Add(schemeId);
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Copies the context, the suite id and the selected group into the state machine before
		/// starting it.
		/// </summary>
		[AsyncStateMachine(typeof(HelloRetryRequestSendState))]
		private Task SendHandshakeMessageAsync(TlsContext context, int cipherSuiteId, int selectedGroup) {
			HelloRetryRequestSendState stateMachine = default(HelloRetryRequestSendState);
			stateMachine.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine.Handshake = this;
			stateMachine.Parameters = context;
			stateMachine.CipherSuiteId = cipherSuiteId;
			stateMachine.SelectedGroup = selectedGroup;
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		[AsyncStateMachine(typeof(ClientHelloStateMachine))]
		private Task ParseClientHelloAsync(TlsBuffer message) {
			ClientHelloStateMachine stateMachine = default(ClientHelloStateMachine);
			stateMachine.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine.Owner = this;
			stateMachine.Reader = message;
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		[AsyncStateMachine(typeof(ComputeFinishedState))]
		private Task ComputeFinishedAsync(TlsContext context) {
			ComputeFinishedState stateMachine = default(ComputeFinishedState);
			stateMachine.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine.Handshake = this;
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		[AsyncStateMachine(typeof(HandshakeState))]
		private Task ProcessSessionTicketAsync(CachedSession session) {
			HandshakeState stateMachine = default(HandshakeState);
			stateMachine.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine.Owner = this;
			stateMachine.Settings = session;
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		/// <summary>
		/// Runs the TLS 1.3 key schedule on pendingContext up to the master secret, using the
		/// session's shared secret and the transcript in handshakeMessages, then publishes the
		/// result to activeContext. Every step is an HMAC extract or a labelled expansion under the
		/// hash id of the primary hash context's suite, which SetHashAlgorithmIndex selects first.
		/// DeriveTrafficSecrets later depends on the MasterSecret set here.
		/// </summary>
		private void DeriveHandshakeSecrets() {
			pendingContext.ClientWriteMac = null;
			// The session is reset before its shared secret is read.
			pendingContext.Session.Reset();
			byte[] sharedSecret = pendingContext.Session.GetSharedSecretBytes();
			WriteHexDump("dhSecret", sharedSecret);
			pendingContext.SetHashAlgorithmIndex();
			CipherSuite suite = pendingContext.PrimaryHashContext.Suite;
			// zeroKey has the suite's HMAC length. It is the extract salt for the early secret,
			// the PSK when there is no resumption, and the input keying material for the master
			// secret.
			byte[] zeroKey = new byte[suite.GetHmacLength()];
			if (isEstablished) {
				pendingContext.ClientWriteMac = CipherSuite.DeriveKey(suite.GetHashId(), resumptionSecret, StringUtil.ToBytes("resumption"), resumptionContext, suite.GetHmacLength(), TlsConstants.Tls13Label);
			} else if (pendingContext.ClientWriteMac == null) {
				pendingContext.ClientWriteMac = zeroKey;
			}
			WriteHexDump("PSK", pendingContext.ClientWriteMac);
			// Early secret = HMAC(zeroKey, PSK), keyed under the suite's hash id.
			byte[] earlySecret = CipherSuite.ComputeHmac(suite.GetHashId(), zeroKey, pendingContext.ClientWriteMac);
			if (keyLogFile.Length > 0) {
				WriteKeyLogEntry("CLIENT_EARLY_TRAFFIC_SECRET", pendingContext.ClientRandom, earlySecret);
			}
			WriteHexDump("Tls13_EarlySecret", earlySecret);
			if (earlyDataEnabled) {
				// The early traffic secret takes a hash of keyExchange.ExtraData as its context,
				// not the running transcript.
				byte[] earlyTrafficSecret = CipherSuite.DeriveKeyWithHashSize(suite.GetHashId(), earlySecret, TlsConstants.ClientEarlyTrafficLabel, CryptoEngine.ComputeHash(suite.GetHashName(), keyExchange.ExtraData), TlsConstants.Tls13Label);
				if (keyLogFile.Length > 0) {
					WriteKeyLogEntry("CLIENT_EARLY_TRAFFIC_SECRET", pendingContext.ClientRandom, earlyTrafficSecret);
				}
				WriteHexDump("Tls13_ClientEarlyTrafficSecret", earlyTrafficSecret);
				pendingContext.ServerWriteKey = CipherSuite.DeriveKey(suite.GetHashId(), earlyTrafficSecret, StringUtil.ToBytes("key"), SecurityProviderBase.EmptyBytes, suite.GetKeySize(), TlsConstants.Tls13Label);
				WriteHexDump("Tls13_ClientEarlyTrafficKey", pendingContext.ServerWriteKey);
				pendingContext.ClientWriteIv = CipherSuite.DeriveKey(suite.GetHashId(), earlyTrafficSecret, StringUtil.ToBytes("iv"), SecurityProviderBase.EmptyBytes, suite.GetFixedIvSize(), TlsConstants.Tls13Label);
				WriteHexDump("Tls13_ClientEarlyTrafficIV", pendingContext.ClientWriteIv);
			}
			// Hash of empty input, used as the context for both "derived" steps in this method.
			byte[] emptyHash = CryptoEngine.ComputeHash(suite.GetHashName(), SecurityProviderBase.EmptyBytes);
			WriteHexDump("h0", emptyHash);
			// The early secret is expanded with the derived label before the DH shared secret is
			// mixed in at the next extract.
			byte[] preHandshakeSecret = CipherSuite.DeriveKeyWithHashSize(suite.GetHashId(), earlySecret, TlsConstants.DerivedLabel, emptyHash, TlsConstants.Tls13Label);
			WriteHexDump("preHandshakeSecret", preHandshakeSecret);
			byte[] handshakeSecret = CipherSuite.ComputeHmac(suite.GetHashId(), preHandshakeSecret, sharedSecret);
			WriteHexDump("Tls13_HandshakeSecret", handshakeSecret);
			if (debugEnabled) {
				WriteHexDump("h2 bytes:", handshakeMessages.ToArray());
			}
			// helloHash covers handshakeMessages as it stands at this call. Appending another
			// message first would change both handshake traffic secrets.
			byte[] helloHash = pendingContext.ComputeVerifyHash(handshakeMessages.ToArray());
			WriteHexDump("h2", helloHash);
			clientHandshakeSecret = CipherSuite.DeriveKeyWithHashSize(suite.GetHashId(), handshakeSecret, TlsConstants.ClientHandshakeTrafficLabel, helloHash, TlsConstants.Tls13Label);
			if (keyLogFile.Length > 0) {
				WriteKeyLogEntry("CLIENT_HANDSHAKE_TRAFFIC_SECRET", pendingContext.ClientRandom, clientHandshakeSecret);
			}
			WriteHexDump("Tls13_ClientHandshakeTrafficSecret", clientHandshakeSecret);
			serverHandshakeSecret = CipherSuite.DeriveKeyWithHashSize(suite.GetHashId(), handshakeSecret, TlsConstants.ServerHandshakeTrafficLabel, helloHash, TlsConstants.Tls13Label);
			if (keyLogFile.Length > 0) {
				WriteKeyLogEntry("SERVER_HANDSHAKE_TRAFFIC_SECRET", pendingContext.ClientRandom, serverHandshakeSecret);
			}
			WriteHexDump("Tls13_ServerHandshakeTrafficSecret", serverHandshakeSecret);
			byte[] clientHandshakeKey = CipherSuite.DeriveKey(suite.GetHashId(), clientHandshakeSecret, StringUtil.ToBytes("key"), SecurityProviderBase.EmptyBytes, suite.GetKeySize(), TlsConstants.Tls13Label);
			WriteHexDump("Tls13_ClientHandshakeKey", clientHandshakeKey);
			byte[] clientHandshakeIv = CipherSuite.DeriveKey(suite.GetHashId(), clientHandshakeSecret, StringUtil.ToBytes("iv"), SecurityProviderBase.EmptyBytes, suite.GetFixedIvSize(), TlsConstants.Tls13Label);
			WriteHexDump("Tls13_ClientHandshakeIV", clientHandshakeIv);
			// The client handshake key and IV are stored in ServerWriteIv and PreMasterSecret, and
			// they are also passed to UpdateSecondaryHash below.
			pendingContext.ServerWriteIv = clientHandshakeKey;
			pendingContext.PreMasterSecret = clientHandshakeIv;
			byte[] serverHandshakeKey = CipherSuite.DeriveKey(suite.GetHashId(), serverHandshakeSecret, StringUtil.ToBytes("key"), SecurityProviderBase.EmptyBytes, suite.GetKeySize(), TlsConstants.Tls13Label);
			WriteHexDump("Tls13_ServerHandshakeKey", serverHandshakeKey);
			byte[] serverHandshakeIv = CipherSuite.DeriveKey(suite.GetHashId(), serverHandshakeSecret, StringUtil.ToBytes("iv"), SecurityProviderBase.EmptyBytes, suite.GetFixedIvSize(), TlsConstants.Tls13Label);
			WriteHexDump("Tls13_ServerHandshakeIV", serverHandshakeIv);
			// The handshake secret goes through a second derived step. Master secret = HMAC(that
			// result, zeroKey).
			byte[] preMasterSecret = CipherSuite.DeriveKeyWithHashSize(suite.GetHashId(), handshakeSecret, TlsConstants.DerivedLabel, emptyHash, TlsConstants.Tls13Label);
			// MasterSecret holds the master secret from here on. DeriveTrafficSecrets reads it
			// from there as the base for the application secrets.
			pendingContext.MasterSecret = CipherSuite.ComputeHmac(suite.GetHashId(), preMasterSecret, zeroKey);
			WriteHexDump("MasterSecret", pendingContext.MasterSecret);
			// The client key and IV go to the secondary hash context, and the server key and IV go
			// to the primary one.
			pendingContext.UpdateSecondaryHash(clientHandshakeKey, clientHandshakeIv);
			pendingContext.UpdatePrimaryHash(serverHandshakeKey, serverHandshakeIv);
			// Each finished key is expanded from its handshake traffic secret with the finished
			// label and an empty context, to GetHmacLength() bytes.
			byte[] clientFinishedKey = CipherSuite.DeriveKey(suite.GetHashId(), clientHandshakeSecret, TlsConstants.FinishedLabel, SecurityProviderBase.EmptyBytes, suite.GetHmacLength(), TlsConstants.Tls13Label);
			WriteHexDump("client_finished_key", clientFinishedKey);
			byte[] serverFinishedKey = CipherSuite.DeriveKey(suite.GetHashId(), serverHandshakeSecret, TlsConstants.FinishedLabel, SecurityProviderBase.EmptyBytes, suite.GetHmacLength(), TlsConstants.Tls13Label);
			WriteHexDump("server_finished_key", serverFinishedKey);
			pendingContext.VerifyData = clientFinishedKey;
			pendingContext.UpdateHashesSwapped(clientFinishedKey, serverFinishedKey);
			pendingContext.UpdateHashesOrdered(clientHandshakeIv, serverHandshakeIv);
			// Both hash contexts are cleared once they have been keyed.
			pendingContext.PrimaryHashContext.Clear();
			pendingContext.SecondaryHashContext.Clear();
			// On the first derivation, activeContext becomes the same object as pendingContext.
			// After that, pendingContext's state is copied into the existing activeContext.
			if (activeContext == null) {
				activeContext = pendingContext;
				return;
			}
			activeContext.CopyFrom(pendingContext);
		}

		[AsyncStateMachine(typeof(ReadCertificateVerifyState))]
		private Task ReadCertificateVerifyAsync(TlsBuffer message, int length) {
			ReadCertificateVerifyState stateMachine = default(ReadCertificateVerifyState);
			stateMachine.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine.Owner = this;
			stateMachine.Message = message;
			stateMachine.remainingLength = length;
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		[AsyncStateMachine(typeof(ReadFinishedState))]
		private Task ReadFinishedAsync(TlsBuffer message, int extraFlags) {
			ReadFinishedState stateMachine = default(ReadFinishedState);
			stateMachine.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine.Owner = this;
			stateMachine.Message = message;
			stateMachine.ExtraFlags = extraFlags;
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		/// <summary>
		/// Walks the hello extensions within length bytes, taking 4 header bytes plus the body for
		/// each. ALPN (16) names are joined with commas into negotiatedProtocols. Extended master
		/// secret (23) is recorded only in strict mode. Other extensions are skipped by their
		/// length.
		/// </summary>
		private void ParseExtensions(TlsBuffer message, int length) {
			// length counts the bytes still unread. Each pass subtracts 4 plus the declared body
			// length, so two extensions with 3-byte and 0-byte bodies reduce it by 7 and then by
			// 4.
			while (length > 0) {
				int extensionType = message.ReadUInt16();
				int extensionLength = message.ReadUInt16();
				switch (extensionType) {
				case 16: {
					// The ALPN body begins with a 2-byte list length. Each entry is a 1-byte
					// length followed by the name, so the name "h2" takes 3 from count.
					int count = message.ReadUInt16();
					while (count > 0) {
						int nameLength = message.ReadByte();
						// A comma goes in only when earlier names are present, so the first name
						// is not preceded by a separator.
						if (negotiatedProtocols.Length > 0) {
							negotiatedProtocols += ",";
						}
						negotiatedProtocols += StringUtil.FromBytes(message.ReadBytes(nameLength));
						count -= nameLength + 1;
					}
					break;
				}
				case 23:
					if (extensionFlags.IsStrict) {
						extendedMasterRequested = true;
					}
					break;
				default:
					// Unrecognised bodies are read and discarded so the reader stays aligned with
					// length.
					message.ReadBytes(extensionLength);
					break;
				}
				length -= 4 + extensionLength;
			}
		}

		[AsyncStateMachine(typeof(CertificateParseMachine))]
		private Task ReadServerNameAsync(TlsBuffer message, int length) {
			CertificateParseMachine stateMachine = default(CertificateParseMachine);
			stateMachine.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine.Owner = this;
			stateMachine.Reader = message;
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		[AsyncStateMachine(typeof(CertificateMessageMachine))]
		private Task ReadSupportedGroupsAsync(TlsBuffer message, int length) {
			CertificateMessageMachine stateMachine = default(CertificateMessageMachine);
			stateMachine.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine.Owner = this;
			stateMachine.Reader = message;
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		[AsyncStateMachine(typeof(CertificateVerifyLegacyMachine))]
		private Task ReadSignatureAlgorithmsAsync(TlsBuffer message, int length) {
			CertificateVerifyLegacyMachine stateMachine = default(CertificateVerifyLegacyMachine);
			stateMachine.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine.Owner = this;
			stateMachine.Reader = message;
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		[AsyncStateMachine(typeof(CertificateVerifyMachine))]
		private Task ReadKeyShareAsync(TlsBuffer message, int length) {
			CertificateVerifyMachine stateMachine = default(CertificateVerifyMachine);
			stateMachine.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine.Owner = this;
			stateMachine.Reader = message;
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		[AsyncStateMachine(typeof(ReadPskModesState))]
		private Task ReadPskModesAsync(TlsBuffer message, int offset) {
			ReadPskModesState stateMachine = default(ReadPskModesState);
			stateMachine.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine.Owner = this;
			stateMachine.Message = message;
			stateMachine.Offset = offset;
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		[AsyncStateMachine(typeof(CertificateRequestStateMachine))]
		private Task ReadAlpnAsync(TlsBuffer message, int length) {
			CertificateRequestStateMachine stateMachine = default(CertificateRequestStateMachine);
			stateMachine.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine.Owner = this;
			stateMachine.Reader = message;
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		[AsyncStateMachine(typeof(CertificateRequestLegacyStateMachine))]
		private Task ReadSupportedVersionsAsync(TlsBuffer message, int length) {
			CertificateRequestLegacyStateMachine stateMachine = default(CertificateRequestLegacyStateMachine);
			stateMachine.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine.Owner = this;
			stateMachine.Reader = message;
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		[AsyncStateMachine(typeof(ReadCookieState))]
		private Task ReadCookieAsync(TlsBuffer message, int length) {
			ReadCookieState stateMachine = default(ReadCookieState);
			stateMachine.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine.Owner = this;
			stateMachine.Reader = message;
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		[AsyncStateMachine(typeof(ReadEarlyDataState))]
		private Task ReadEarlyDataAsync(TlsBuffer message, int length) {
			ReadEarlyDataState stateMachine = default(ReadEarlyDataState);
			stateMachine.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine.Owner = this;
			stateMachine.Reader = message;
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		[AsyncStateMachine(typeof(ReadPreSharedKeyState))]
		private Task ReadPreSharedKeyAsync(TlsBuffer message) {
			ReadPreSharedKeyState stateMachine = default(ReadPreSharedKeyState);
			stateMachine.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine.Owner = this;
			stateMachine.Message = message;
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		[AsyncStateMachine(typeof(SendAlertState))]
		private Task SendAlertAsync(int alert) {
			SendAlertState stateMachine = default(SendAlertState);
			stateMachine.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine.Owner = this;
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		[AsyncStateMachine(typeof(FinishedStateMachine))]
		private Task WriteRecordAsync(TlsBuffer message, int verifyDataLength) {
			FinishedStateMachine stateMachine = default(FinishedStateMachine);
			stateMachine.builder = AsyncTaskMethodBuilder.Create();
			stateMachine.owner = this;
			stateMachine.reader = message;
			stateMachine.verifyDataLength = verifyDataLength;
			stateMachine.state = -1;
			stateMachine.builder.Start(ref stateMachine);
			return stateMachine.builder.Task;
		}

		[AsyncStateMachine(typeof(ClientKeyExchangeStateMachine))]
		private Task FlushOutputAsync(TlsBuffer message, int messageOffset) {
			ClientKeyExchangeStateMachine stateMachine = default(ClientKeyExchangeStateMachine);
			stateMachine.builder = AsyncTaskMethodBuilder.Create();
			stateMachine.owner = this;
			stateMachine.message = message;
			stateMachine.messageOffset = messageOffset;
			stateMachine.state = -1;
			stateMachine.builder.Start(ref stateMachine);
			return stateMachine.builder.Task;
		}

		/// <summary>
		/// Reads an RSA-encrypted pre-master secret and stores it. When IsTls10OrLater holds, the
		/// ciphertext has its own 2-byte length prefix. Otherwise the whole message length is taken
		/// as the ciphertext.
		/// </summary>
		private void ProcessRsaKeyExchange(TlsBuffer message, int length) {
			RaiseStatus("ClientKeyExchange message with rsa encrypted pre-master-secret received");
			int encryptedLength = length;
			if (pendingContext.IsTls10OrLater()) {
				encryptedLength = message.ReadUInt16();
			}
			byte[] encrypted = message.ReadBytes(encryptedLength);
			byte[] preMaster = null;
			// Decryption exceptions are swallowed. The resulting null is handled by the check
			// below.
			try {
				preMaster = pendingContext.RsaDecryptPremaster(encrypted);
			} catch (Exception) {
			}
			// The expected first two bytes are the client version split into high and low bytes.
			// For example, 771 gives 3 and 3.
			short majorVersion = (byte)(pendingContext.ClientVersion >> 8);
			short minorVersion = (byte)(pendingContext.ClientVersion & 255);
			// On failed decryption or a version mismatch, a random 48-byte value replaces the
			// pre-master secret. The method then returns normally instead of throwing.
			if (preMaster == null || preMaster[0] != majorVersion || preMaster[1] != minorVersion) {
				preMaster = CryptoEngine.GenerateRandomBytes(MasterSecretLength);
				RaiseStatus("Failed to decrypt Client RSA pre-master-secret, generating new random one");
			}
			SetPreMasterSecret(preMaster);
			// The local array is wiped after SetPreMasterSecret has received it.
			ClearBytes(preMaster);
		}

		/// <summary>
		/// Reads the peer's DH public value, which has a 2-byte length prefix. An empty value
		/// throws: NoCertificateError when there is no peer certificate, AlertCodeLevel otherwise.
		/// A non-empty value is set on the session before the shared secret is computed.
		/// </summary>
		private void ProcessDhKeyExchange(TlsBuffer message, int length) {
			RaiseStatus("ClientKeyExchange with client's diffie-hellman public key received");
			byte[] publicValue = message.ReadBytes(message.ReadUInt16());
			if (publicValue.Length != 0) {
				pendingContext.Session.SetPeerValue(publicValue);
			} else {
				if (pendingContext.PeerCertificate == null) {
					throw new PdfException(NoCertificateError, "Client has no certificate and didn't provide DH keys");
				}
				throw new PdfException(AlertCodeLevel, "Certificates with Fixed Diffie-Hellman keys not supported at this time");
			}
			byte[] sharedSecret = pendingContext.Session.GetSharedSecret();
			// The shared secret is stored with its leading zero stripped by
			// TlsContext.StripLeadingZero.
			SetPreMasterSecret(TlsContext.StripLeadingZero(sharedSecret));
			ClearBytes(sharedSecret);
		}

		private void ProcessEcdhKeyExchange(TlsBuffer message) {
			RaiseStatus("ClientKeyExchange with client's Elliptic Curve Diffie-Hellman public key received");
			// The ECDH public value has a 1-byte length prefix. Masking with 255 keeps the count
			// between 0 and 255.
			int count = message.ReadByte() & 255;
			byte[] publicValue = message.ReadBytes(count);
			if (publicValue.Length != 0) {
				pendingContext.Session.SetPeerValue(publicValue);
			} else {
				if (pendingContext.PeerCertificate == null) {
					throw new PdfException(NoCertificateError, "Client has no certificate and didn't provide ECDH keys");
				}
				throw new PdfException(AlertCodeLevel, "Certificates with Fixed Elliptic Curve Diffie-Hellman keys not supported at this time");
			}
			// For key exchange kinds 14 and 13, the session's private key is loaded from
			// clientOptions' EC parameters before the shared secret is computed.
			if (pendingContext.PrimaryHashContext.Suite.GetKeyExchange() == 14 || pendingContext.PrimaryHashContext.Suite.GetKeyExchange() == 13) {
				EccCurveParams curveParams = (EccCurveParams)CertificateBuilder.ExportEcParameters(clientOptions);
				((EccKeyExchange)pendingContext.Session).SetPrivateKey(curveParams);
			}
			byte[] sharedSecret = pendingContext.Session.GetSharedSecret();
			SetPreMasterSecret(sharedSecret);
			ClearBytes(sharedSecret);
		}

		[AsyncStateMachine(typeof(LogNegotiatedStateMachine))]
		private Task SendFinishedAsync2() {
			LogNegotiatedStateMachine stateMachine = default(LogNegotiatedStateMachine);
			stateMachine.builder = AsyncTaskMethodBuilder.Create();
			stateMachine.owner = this;
			stateMachine.state = -1;
			stateMachine.builder.Start(ref stateMachine);
			return stateMachine.builder.Task;
		}

		[AsyncStateMachine(typeof(LogAndFailState))]
		private Task LogAndFailAsync(string peerMessage) {
			LogAndFailState stateMachine = default(LogAndFailState);
			stateMachine.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine.Owner = this;
			stateMachine.PeerMessage = peerMessage;
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		[AsyncStateMachine(typeof(CertificateFlightSender))]
		private Task CompleteHandshakeAsync() {
			CertificateFlightSender stateMachine = default(CertificateFlightSender);
			stateMachine.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine.Owner = this;
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		[AsyncStateMachine(typeof(Ssl2ClientHelloSender))]
		private Task StartHandshakeAsync2() {
			Ssl2ClientHelloSender stateMachine = default(Ssl2ClientHelloSender);
			stateMachine.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine.Owner = this;
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		[AsyncStateMachine(typeof(ClientHelloSender))]
		private Task NegotiateVersionAsync2() {
			ClientHelloSender stateMachine = default(ClientHelloSender);
			stateMachine.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine.Owner = this;
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		[AsyncStateMachine(typeof(SendSessionTicketState))]
		private Task SendSessionTicketAsync() {
			SendSessionTicketState stateMachine = default(SendSessionTicketState);
			stateMachine.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine.Owner = this;
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		/// <summary>
		/// Builds a handshake message of type 1 in the older layout: version, random, session id,
		/// cipher suites, a one-entry compression list, then the extensions block from
		/// BuildExtensions.
		/// </summary>
		private TlsBuffer BuildClientHello() {
			TlsBuffer message = CreateMessageHeader(1);
			message.WriteVersion(pendingContext.ClientVersion);
			message.WriteBytes(pendingContext.ClientRandom);
			// The session id gets a 1-byte length. A null id is written as a single 0 byte.
			if (pendingContext.SessionId != null) {
				message.WriteByte(pendingContext.SessionId.Length);
				message.WriteBytes(pendingContext.SessionId);
			} else {
				message.WriteByte(0);
			}
			// The list length counts bytes, two per suite, so three suites write 6.
			message.WriteUInt16(cipherSuites.Length * 2);
			for (int i = 0; i < cipherSuites.Length; i++) {
				message.WriteUInt16(cipherSuites[i]);
			}
			// One compression method follows, with value 0.
			message.WriteByte(1);
			message.WriteByte(0);
			TlsBuffer extensions = BuildExtensions();
			// The extensions length is always written, even when it is 0. The bytes follow only
			// when there are some.
			message.WriteUInt16(extensions.GetLength());
			if (extensions.GetLength() > 0) {
				message.WriteBytes(extensions.ToArray());
			}
			return message;
		}

		/// <summary>
		/// Builds the hello through a ClientHello object. It adds, in order, the versions,
		/// supported groups and key share extensions, then an optional cookie, extension 45, an
		/// optional server name, signature names, optional ALPN, 23 and 57, and finally either 41
		/// with a ticket or an empty 35. The serialized hello follows the type 1 message header.
		/// </summary>
		private TlsBuffer BuildClientHello13() {
			TlsBuffer message = CreateMessageHeader(1);
			ClientHello hello = new ClientHello();
			hello.Version = pendingContext.ClientVersion;
			hello.Random = pendingContext.ClientRandom;
			hello.SessionId = pendingContext.SessionId;
			hello.CipherSuites = cipherSuites;
			hello.CompressionMethods = new byte[1];
			TlsExtension versionsExtension = new TlsExtension();
			Utilities.ByteArrayList versions = new Utilities.ByteArrayList();
			// 772 is always offered first. Each HasVersionMask check that holds appends one lower
			// id, down to 768.
			versions.Add(772);
			if (HasVersionMaskD()) {
				versions.Add(771);
			}
			if (HasVersionMaskC()) {
				versions.Add(770);
			}
			if (HasVersionMaskB()) {
				versions.Add(769);
			}
			if (HasVersionMaskA()) {
				versions.Add(768);
			}
			versionsExtension.SetVersions(versions);
			hello.Extensions.Add(versionsExtension);
			// Groups and key shares are generated only when either list is empty. Otherwise the
			// shares from an earlier call are sent again unchanged.
			if (keyShareEntries.Count == 0 || incomingFragments.Count == 0) {
				string[] groupNames = StringUtil.Split(configuredGroups, ",", true, false);
				for (int i = 0; i < groupNames.Length; i++) {
					string groupName = groupNames[i];
					if (SecurityProviderBase.UseFipsCompliantApi && !SupportedGroupNames.Contains(groupName)) {
						continue;
					}
					int groupId = TlsConstants.GetGroupId(groupName);
					incomingFragments.Add(groupId);
					// Only groups named in legacyGroups get a key share. While renegotiating, the
					// share goes only to the group equal to RecordVersionIndex, and the break
					// below stops after that one share.
					bool sendKeyShare = legacyGroups.Contains(groupName);
					if (pendingContext.IsRenegotiating) {
						sendKeyShare = groupId == pendingContext.RecordVersionIndex;
					}
					if (!sendKeyShare) {
						continue;
					}
					ClientCertificateSet keyShare;
					// ECDHE group ids get an EC key pair on the named curve. Any other id gets a
					// DH share initialised for that group.
					if (IsEcdheGroupId(groupId)) {
						keyShare = ClientCertificateSet.CreateEcdh();
						EccKeyExchange eccKeyExchange = (EccKeyExchange)keyShare;
						eccKeyExchange.SetNamedCurve(groupId, true);
						eccKeyExchange.LoadCurveKey();
					} else {
						keyShare = ClientCertificateSet.CreateDh();
						keyShare.Initialize(false, groupId, true);
					}
					keyShareEntries.Add(keyShare);
					if (pendingContext.IsRenegotiating) {
						break;
					}
				}
			}
			TlsExtension groupsExtension = new TlsExtension();
			groupsExtension.SetSupportedGroups(incomingFragments);
			hello.Extensions.Add(groupsExtension);
			Utilities.ByteArrayList shareGroups = new Utilities.ByteArrayList();
			Utilities.ByteArrayList shareValues = new Utilities.ByteArrayList();
			// Shares are listed in keyShareEntries order, each group id paired with its encoded
			// public value.
			for (int j = 0; j < keyShareEntries.Count; j++) {
				ClientCertificateSet keyShare = (ClientCertificateSet)keyShareEntries[j];
				byte[] publicValue = keyShare.GetEncodedPublicValue();
				shareGroups.Add(keyShare.GetGroupId());
				shareValues.Add(publicValue);
				WriteHexDump("send keyshare pbk", publicValue);
			}
			TlsExtension keyShareExtension = new TlsExtension();
			keyShareExtension.SetKeyShares(shareGroups, shareValues);
			hello.Extensions.Add(keyShareExtension);
			// While renegotiating, a stored SessionTicket is echoed back in a cookie extension.
			if (pendingContext.IsRenegotiating && pendingContext.SessionTicket != null) {
				TlsExtension cookieExtension = new TlsExtension();
				cookieExtension.SetCookie(pendingContext.SessionTicket);
				hello.Extensions.Add(cookieExtension);
			}
			// Extension 45 always carries a one-entry list holding the value 1.
			hello.Extensions.Add(new TlsExtension(45, new byte[1] { 1 }, 1));
			if (IsHostName(targetHost)) {
				TlsExtension serverNameExtension = new TlsExtension();
				serverNameExtension.SetServerName(targetHost);
				hello.Extensions.Add(serverNameExtension);
			}
			TlsExtension signatureExtension = new TlsExtension();
			signatureExtension.SetSignatureAlgorithmNames(keyExchangeModes);
			hello.Extensions.Add(signatureExtension);
			if (!StringUtil.IsNullOrEmpty(alpnProtocols)) {
				TlsExtension alpnExtension = new TlsExtension();
				alpnExtension.SetProtocolNames(alpnProtocols);
				hello.Extensions.Add(alpnExtension);
			}
			if (extensionFlags.IsStrict) {
				hello.Extensions.Add(new TlsExtension(23, SecurityProviderBase.EmptyBytes));
			}
			if (extraExtensionEnabled && extraExtensionData != null) {
				hello.Extensions.Add(new TlsExtension(57, extraExtensionData));
			}
			// Resumption requires a resumable session, a non-empty ticket from cryptoProvider and
			// HasTicket. Failing any of these, an empty extension 35 is sent instead.
			if (HasResumableSession() && cryptoProvider.GetCertificate().Length != 0 && cryptoProvider.HasTicket()) {
				byte[] ticket = cryptoProvider.GetCertificate();
				TlsBuffer pskData = new TlsBuffer();
				// The identity list length is 2 for the ticket length, plus the ticket, plus 4 for
				// the age, so a 100-byte ticket gives 106. The binder list holds one entry of
				// emptyBytes with a 1-byte length, so its list length is that length plus 1.
				pskData.WriteUInt16(2 + ticket.Length + 4);
				pskData.WriteUInt16(ticket.Length);
				pskData.WriteBytes(ticket);
				pskData.WriteUInt32(obfuscatedTicketAge);
				pskData.WriteUInt16(1 + emptyBytes.Length);
				pskData.WriteByte(emptyBytes.Length);
				pskData.WriteBytes(emptyBytes);
				hello.Extensions.Add(new TlsExtension(41, pskData.ToArray()));
			} else {
				hello.Extensions.Add(new TlsExtension(35, SecurityProviderBase.EmptyBytes));
			}
			message.WriteBytes(hello.Serialize());
			return message;
		}

		/// <summary>
		/// Writes a 2-byte type, a 2-byte outer length that covers the inner length field and the
		/// data, then the inner length and the data. With 5 data bytes and lengthSize 2 it writes
		/// the type, 7, 5 and the bytes. Any lengthSize other than 1 writes the inner length in 2
		/// bytes.
		/// </summary>
		private void WriteHandshakeHeader(TlsBuffer buffer, int type, byte[] data, int lengthSize) {
			buffer.WriteUInt16(type);
			buffer.WriteUInt16(data.Length + lengthSize);
			if (lengthSize == 1) {
				buffer.WriteByte(data.Length);
			} else {
				buffer.WriteUInt16(data.Length);
			}
			buffer.WriteBytes(data);
		}
	}
}

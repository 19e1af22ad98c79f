/*
 * Client side of a TLS-style secure channel. It holds handshake settings, the negotiated secrets
 * and session data, and helpers that build and split records and handshake messages. Each public
 * or private async entry point only seeds a state-machine struct with this instance as owner, plus
 * its arguments, and returns that machine's task. State shared across the machines lives in this
 * class: the read and pending contexts, handshakeState, the handshake transcript,
 * pendingRecordData, which holds an incomplete incoming record tail, and applicationData, which
 * Read drains. sendLock, readLock and writeLock are per-instance objects available for serialising
 * access to that state.
 */
using App.Core;
using System;
using System.Collections;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace PdfSigning
{
    internal partial class ClientHandshake : IStreamBuffer
    {
        /// <summary>
        /// Seeds SemaphoreGuardedSender with this instance as Owner and State -1, the value the
        /// builder starts from, then returns the builder's Task. Every other async stub in this
        /// class follows the same pattern with its own state type and arguments.
        /// </summary>
        [AsyncStateMachine(typeof(SemaphoreGuardedSender))]
        private Task SendGuardedAsync()
        {
            SemaphoreGuardedSender stateMachine = default(SemaphoreGuardedSender);
            stateMachine.Builder = AsyncTaskMethodBuilder.Create();
            stateMachine.Owner = this;
            stateMachine.State = -1;
            stateMachine.Builder.Start<SemaphoreGuardedSender>(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        /// <summary>
        /// Initial and maximum count are both 1, so at most one caller holds it at a time when it
        /// is awaited and released in pairs.
        /// </summary>
        private SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Values stored in handshakeState. IsHandshakeIncomplete treats HandshakeStateClosed (10)
        /// and also 20, the value of ChangeCipherSpecContentType, as end values.
        /// </summary>
        public const int HandshakeStateNone = 0;

        public const int HandshakeStateStarted = 1;

        public const int HandshakeStateWaiting = 2;

        public const int HandshakeStateKeyExchange = 3;

        public const int HandshakeStateFinished = 4;

        public const int HandshakeStateEncrypted = 8;

        public const int HandshakeStateClosed = 10;

        /// <summary>
        /// 20 is the TLS record content type for change_cipher_spec.
        /// </summary>
        public const int ChangeCipherSpecContentType = 20;

        public const int ReadStateWaiting = 30;

        public const int ReadStateData = 31;

        public const int PrintableMinimum = 32;

        /// <summary>
        /// 16384 is the TLS maximum plaintext fragment size, 2 to the 14th. ResetRecordBuffer uses
        /// it as the capacity of a fresh recordBuffer.
        /// </summary>
        public const int MaxRecordSize = 16384;

        public const int MaxRecordSizeExtended = 19456;

        /// <summary>
        /// ExtractRecord throws with this code in strict mode when a record does not begin with a
        /// known content type.
        /// </summary>
        public const int NoCertificateError = 276;

        public const int AlertCodeLevel = 278;

        public const int AlertCodeClose = 279;

        public const int AlertCodeHandshake = 280;

        public const int AlertCodeInternal = 286;

        /// <summary>
        /// Two-bit masks over allowedProtocols. 12 covers bits 2-3, 48 bits 4-5, 192 bits 6-7, 768
        /// bits 8-9, 3072 bits 10-11 and 12288 bits 12-13. The HasVersionMask methods test the last
        /// five.
        /// </summary>
        public const int ProtocolFlagsLow = 12;

        /// <summary>
        /// 48 is the TLS master secret length in bytes. HasVersionMaskA also uses this constant as
        /// its bit mask.
        /// </summary>
        public const int MasterSecretLength = 48;

        public const int VersionMaskB = 192;

        /// <summary>
        /// 768 is 0x0300, the SSL 3.0 version word. HasVersionMaskC uses it as a mask.
        /// </summary>
        public const int Ssl30Version = 768;

        public const int VersionMaskD = 3072;

        public const int VersionMaskE = 12288;

        /// <summary>
        /// Default lists are comma-separated and ordered by preference. The matching fields below
        /// repeat these literals rather than referring to the constants, so editing a constant
        /// leaves the field's default unchanged.
        /// </summary>
        public const string SignatureAlgorithmsLegacy = "sha512-ecdsa,sha512-rsa,sha512-dsa,sha384-ecdsa,sha384-rsa,sha384-dsa,sha256-ecdsa,sha256-rsa,sha256-dsa,sha224-ecdsa,sha224-rsa,sha224-dsa,sha1-ecdsa,sha1-rsa,sha1-dsa";

        public const string SignatureSchemesTls13Default = "rsa_pss_sha256,rsa_pss_sha384,rsa_pss_sha512,rsa_pkcs1_sha256,rsa_pkcs1_sha384,rsa_pkcs1_sha512,ecdsa_secp256r1_sha256,ecdsa_secp384r1_sha384,ecdsa_secp521r1_sha512,ed25519,ed448";

        public const string EcdheCurvesTls12 = "ecdhe_secp256r1,ecdhe_secp384r1,ecdhe_secp521r1";

        /// <summary>
        /// Same as SupportedGroupNames with ecdhe_x25519 and ecdhe_x448 added in front. The
        /// supportedGroups field starts with this longer list.
        /// </summary>
        public const string SupportedGroupNamesAll = "ecdhe_x25519,ecdhe_x448,ecdhe_secp256r1,ecdhe_secp384r1,ecdhe_secp521r1,ffdhe_2048,ffdhe_3072,ffdhe_4096,ffdhe_6144,ffdhe_8192";

        public const string SupportedGroupNames = "ecdhe_secp256r1,ecdhe_secp384r1,ecdhe_secp521r1,ffdhe_2048,ffdhe_3072,ffdhe_4096,ffdhe_6144,ffdhe_8192";

        public const string SupportedGroupsLegacyDefault = "ecdhe_x25519,ecdhe_secp256r1,ecdhe_secp384r1,ffdhe_2048,ffdhe_3072";

        private const long ByteLimit = 1073741824L;

        private bool enabled;

        private bool allowInsecure;

        private bool established;

        private bool allowWeakCiphers;

        private bool sendClientCertificate;

        private bool resumeSession;

        private bool isTls13;

        private long byteCount;

        private bool renegotiating;

        private bool helloRetry;

        private bool heartbeatEnabled;

        private byte[] clientRandom;

        private byte[] serverRandom;

        private byte[] masterSecret;

        private byte[] sessionId;

        private byte[] preMasterSecret;

        /// <summary>
        /// Defaults favour checking: hostname verification on, SNI on, and a 2048-bit minimum key
        /// size further down.
        /// </summary>
        private bool verifyHostname = true;

        /// <summary>
        /// 65535 sets all 16 low bits, so every HasVersionMask method returns true until SetLevel
        /// narrows it.
        /// </summary>
        private int allowedProtocols = 65535;

        /// <summary>
        /// Kept upper-case by SetTitleText; "*" is what an empty or null filter turns into.
        /// </summary>
        private string hostnameFilter = "*";

        private bool allowSsl3 = true;

        /// <summary>
        /// Same literal as SignatureAlgorithmsLegacy. Read and replaced through
        /// Get/SetSignatureAlgorithms.
        /// </summary>
        private string signatureAlgorithms = "sha512-ecdsa,sha512-rsa,sha512-dsa,sha384-ecdsa,sha384-rsa,sha384-dsa,sha256-ecdsa,sha256-rsa,sha256-dsa,sha224-ecdsa,sha224-rsa,sha224-dsa,sha1-ecdsa,sha1-rsa,sha1-dsa";

        private string certificateFile = "";

        private string negotiatedProtocols = "";

        private int minimumKeyBits = 2048;

        private string ecdheCurves = "ecdhe_secp256r1,ecdhe_secp384r1,ecdhe_secp521r1";

        private bool enableSni = true;

        private string sniHostName = "";

        private string textValue = "";

        private string proxyHost = "";

        private string userText = "";

        private string extraText = "";

        private ProtectionOptions trustedCerts = new ProtectionOptions();

        private int[] cipherIds = new int[0];

        /// <summary>
        /// Same literal as SignatureSchemesTls13Default.
        /// </summary>
        private string signatureSchemes = "rsa_pss_sha256,rsa_pss_sha384,rsa_pss_sha512,rsa_pkcs1_sha256,rsa_pkcs1_sha384,rsa_pkcs1_sha512,ecdsa_secp256r1_sha256,ecdsa_secp384r1_sha384,ecdsa_secp521r1_sha512,ed25519,ed448";

        /// <summary>
        /// Starts from SupportedGroupNamesAll, not SupportedGroupNames.
        /// </summary>
        private string supportedGroups = "ecdhe_x25519,ecdhe_x448,ecdhe_secp256r1,ecdhe_secp384r1,ecdhe_secp521r1,ffdhe_2048,ffdhe_3072,ffdhe_4096,ffdhe_6144,ffdhe_8192";

        private string legacyGroups = "ecdhe_x25519,ecdhe_secp256r1,ecdhe_secp384r1,ffdhe_2048,ffdhe_3072";

        private ObjectList receivedExtensionTypes = new ObjectList();

        private ObjectList receivedExtensionData = new ObjectList();

        /// <summary>
        /// These byte arrays start as SecurityProviderBase.EmptyBytes rather than null, so their
        /// Length can be read before anything is assigned.
        /// </summary>
        private byte[] cookie = SecurityProviderBase.EmptyBytes;

        /// <summary>
        /// Starts at -1, outside the range of any zero-based index.
        /// </summary>
        private int selectedIdentity = -1;

        private byte[] earlySecret = SecurityProviderBase.EmptyBytes;

        private byte[] handshakeSecret = SecurityProviderBase.EmptyBytes;

        private byte[] sessionTicket = SecurityProviderBase.EmptyBytes;

        private string hostNameOverride = "";

        /// <summary>
        /// Initial capacity 6. VerifyServerCertificate writes "SSLNegotiatedKeyExchange" here
        /// through CoreUtilities.SyncSet, and GetTable hands out this same instance.
        /// </summary>
        private Hashtable negotiatedInfo = new Hashtable(6);

        private byte[] clientFinished = SecurityProviderBase.EmptyBytes;

        private byte[] serverFinished = SecurityProviderBase.EmptyBytes;

        protected internal PdfException lastException;

        private IAsyncStream asyncStream;

        private ISslEvents events;

        private IDocumentSigner signer;

        private bool allowResumption = true;

        /// <summary>
        /// Bytes left over by ExtractRecord when the buffer ends mid-record. Null when nothing is
        /// left over.
        /// </summary>
        private byte[] pendingRecordData;

        /// <summary>
        /// Read-side context. SwitchReadContext first adopts pendingContext here and afterwards
        /// copies pending state into it.
        /// </summary>
        private TlsContext readContext;

        private TlsContext pendingContext;

        /// <summary>
        /// Volatile so that IsHandshakeIncomplete, which reads it without a lock, sees the latest
        /// written value.
        /// </summary>
        private volatile int handshakeState;

        private bool connectionClosed;

        /// <summary>
        /// AppendHandshakeMessage adds every handshake message except type 0 here.
        /// </summary>
        private TlsBuffer handshakeTranscript;

        private Certificate2 certificate;

        private CachedSession cachedSession;

        private SessionCache sessionCache;

        private string targetHost;

        private TlsBuffer recordBuffer;

        /// <summary>
        /// Decrypted bytes waiting for Read. Null means none, which is what IsReady tests.
        /// </summary>
        private byte[] applicationData;

        private byte[] writeData;

        private int options;

        private SessionTicketState ticketState;

        private ClientHello clientHello;

        private bool clientHelloSent;

        private bool strictMode = true;

        private object readLock = new object();

        private object writeLock = new object();

        /// <summary>
        /// strict decides whether ExtractRecord throws on bytes that do not start a known record
        /// type or falls back to the two-byte-header form. protocolOptions is stored as-is in
        /// options.
        /// </summary>
        public ClientHandshake(bool strict, int protocolOptions)
        {
            strictMode = strict;
            options = protocolOptions;
        }

        public void SetAllowResumption(bool value)
        {
            allowResumption = value;
        }

        public bool IsStrictMode()
        {
            return strictMode;
        }

        public void SetSendClientCertificate(bool value)
        {
            sendClientCertificate = value;
        }

        public void SetCertificate(Certificate2 value)
        {
            certificate = value;
        }

        public void SetEnabled(bool value)
        {
            enabled = value;
        }

        /// <summary>
        /// Returns the CachedSession set through SetTag, or null if none was set.
        /// </summary>
        public object GetState()
        {
            return cachedSession;
        }

        /// <summary>
        /// Only a CachedSession is taken. Any other object, and null, leave the current value in
        /// place.
        /// </summary>
        public void SetTag(object value)
        {
            if (value is CachedSession)
            {
                cachedSession = (CachedSession)value;
            }
        }

        public void SetHandler(SessionCache value)
        {
            sessionCache = value;
        }

        /// <summary>
        /// Replaces the whole allowedProtocols mask. For example, SetLevel(192) leaves only
        /// HasVersionMaskB returning true.
        /// </summary>
        public void SetLevel(int value)
        {
            allowedProtocols = value;
        }

        public void SetEnableSni(bool value)
        {
            enableSni = value;
        }

        public void SetProxyHost(string value)
        {
            proxyHost = value;
        }

        public bool IsSniEnabled()
        {
            return enableSni;
        }

        public string GetEcdheCurves()
        {
            return ecdheCurves;
        }

        public void SetEcdheCurves(string value)
        {
            ecdheCurves = value;
        }

        public string GetSignatureAlgorithms()
        {
            return signatureAlgorithms;
        }

        public void SetSignatureAlgorithms(string value)
        {
            signatureAlgorithms = value;
        }

        public string GetSignatureSchemes()
        {
            return signatureSchemes;
        }

        public void SetSignatureSchemes(string value)
        {
            signatureSchemes = value;
        }

        public string GetSupportedGroups()
        {
            return supportedGroups;
        }

        public void SetSupportedGroups(string value)
        {
            supportedGroups = value;
        }

        public string GetLegacyGroups()
        {
            return legacyGroups;
        }

        public void SetLegacyGroups(string value)
        {
            legacyGroups = value;
        }

        public void SetResumeSession(bool value)
        {
            resumeSession = value;
        }

        public void SetSniHostName(string value)
        {
            sniHostName = value;
        }

        public void SetText(string value)
        {
            textValue = value;
        }

        public void SetTrustedCerts(ProtectionOptions value)
        {
            trustedCerts = value;
        }

        public string GetCertificateFile()
        {
            return certificateFile;
        }

        public void SetCertificateFile(string value)
        {
            certificateFile = value;
        }

        public string GetNegotiatedProtocols()
        {
            return negotiatedProtocols;
        }

        public bool GetAllowWeakCiphers()
        {
            return allowWeakCiphers;
        }

        public void SetAllowWeakCiphers(bool value)
        {
            allowWeakCiphers = value;
        }

        public int GetMinimumKeyBits()
        {
            return minimumKeyBits;
        }

        public void SetMinimumKeyBits(int value)
        {
            minimumKeyBits = value;
        }

        public string GetHostNameOverride()
        {
            return hostNameOverride;
        }

        public void SetHostNameOverride(string value)
        {
            hostNameOverride = value;
        }

        /// <summary>
        /// Tests bits 4-5 of allowedProtocols (value 48). With the default 65535 this is true.
        /// </summary>
        public bool HasVersionMaskA()
        {
            return (allowedProtocols & MasterSecretLength) != 0;
        }

        public bool HasVersionMaskB()
        {
            return (allowedProtocols & VersionMaskB) != 0;
        }

        public bool HasVersionMaskC()
        {
            return (allowedProtocols & Ssl30Version) != 0;
        }

        public bool HasVersionMaskD()
        {
            return (allowedProtocols & VersionMaskD) != 0;
        }

        public bool HasVersionMaskE()
        {
            return (allowedProtocols & VersionMaskE) != 0;
        }

        /// <summary>
        /// Stores targetHost. ParseNewSessionTicket records it with each cached session.
        /// </summary>
        public void SetSubjectText(string value)
        {
            targetHost = value;
        }

        public string GetTargetHost()
        {
            return targetHost;
        }

        public string GetHostnameFilter()
        {
            return hostnameFilter;
        }

        /// <summary>
        /// Null or empty becomes "*". The result is upper-cased with the invariant culture so the
        /// stored filter does not depend on the thread's culture, e.g. "example.com" becomes
        /// "EXAMPLE.COM".
        /// </summary>
        public void SetTitleText(string value)
        {
            if (value == null || value.Length == 0)
            {
                value = "*";
            }
            hostnameFilter = value.ToUpper(CultureInfo.InvariantCulture);
        }

        public bool IsHostnameVerified()
        {
            return verifyHostname;
        }

        /// <summary>
        /// Sets verifyHostname, the flag IsHostnameVerified returns.
        /// </summary>
        public void SetVisible(bool value)
        {
            verifyHostname = value;
        }

        public bool AllowsInsecure()
        {
            return allowInsecure;
        }

        /// <summary>
        /// Sets allowInsecure, the flag AllowsInsecure returns.
        /// </summary>
        public void SetLocked(bool value)
        {
            allowInsecure = value;
        }

        /// <summary>
        /// Sets allowSsl3, the flag IsSslV3Allowed returns.
        /// </summary>
        public void SetAllowed(bool value)
        {
            allowSsl3 = value;
        }

        public bool IsSslV3Allowed()
        {
            return allowSsl3;
        }

        public byte[] GetSessionTicket()
        {
            return sessionTicket;
        }

        public void SetSessionTicket(byte[] value)
        {
            sessionTicket = value;
        }

        public bool IsEstablished()
        {
            return established;
        }

        /// <summary>
        /// True for every handshakeState except 10 and 20. For example, a state of 8
        /// (HandshakeStateEncrypted) still reports true.
        /// </summary>
        public bool IsHandshakeIncomplete()
        {
            return handshakeState != HandshakeStateClosed && handshakeState != ChangeCipherSpecContentType;
        }

        /// <summary>
        /// Returns null in all cases.
        /// </summary>
        public object GetContext()
        {
            return null;
        }

        public Hashtable GetTable()
        {
            return negotiatedInfo;
        }

        /// <summary>
        /// Requires readContext to be set, which SwitchReadContext does, because it is dereferenced
        /// without a check.
        /// </summary>
        public CipherSuite GetReadKeyExchange()
        {
            return readContext.PrimaryHashContext.CipherSuite;
        }

        /// <summary>
        /// Returns null in all cases.
        /// </summary>
        public byte[] GetPendingKey()
        {
            return null;
        }

        /// <summary>
        /// These getters return the stored arrays themselves, so a caller that writes into one
        /// changes this instance's state.
        /// </summary>
        public byte[] GetClientRandom()
        {
            return clientRandom;
        }

        public byte[] GetServerRandom()
        {
            return serverRandom;
        }

        public byte[] GetMasterSecret()
        {
            return masterSecret;
        }

        public byte[] GetSessionId()
        {
            return sessionId;
        }

        public void SetHeartbeatEnabled(bool value)
        {
            heartbeatEnabled = value;
        }

        public byte[] GetPreMasterSecret()
        {
            return preMasterSecret;
        }

        public void SetPreMasterSecret2(byte[] value)
        {
            preMasterSecret = value;
        }

        /// <summary>
        /// Seeds HandshakeCompletionStateMachine with the stream as its context and returns the
        /// resulting task.
        /// </summary>
        [AsyncStateMachine(typeof(HandshakeCompletionStateMachine))]
        public Task AttachSink(IAsyncStream stream)
        {
            HandshakeCompletionStateMachine stateMachine = default(HandshakeCompletionStateMachine);
            stateMachine.builder = AsyncTaskMethodBuilder.Create();
            stateMachine.processor = this;
            stateMachine.context = stream;
            stateMachine.state = -1;
            stateMachine.builder.Start<HandshakeCompletionStateMachine>(ref stateMachine);
            return stateMachine.builder.Task;
        }

        /// <summary>
        /// Seeds ShutdownState with this owner.
        /// </summary>
        [AsyncStateMachine(typeof(ShutdownState))]
        public Task CompleteAsync()
        {
            ShutdownState stateMachine = default(ShutdownState);
            stateMachine.Builder = AsyncTaskMethodBuilder.Create();
            stateMachine.Owner = this;
            stateMachine.State = -1;
            stateMachine.Builder.Start<ShutdownState>(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        public bool IsReady()
        {
            return applicationData != null;
        }

        /// <summary>
        /// Clamps count twice: first to the room after offset, then to what is buffered. It copies
        /// from the front of applicationData and keeps the rest. Example: 10 bytes buffered, an
        /// 8-byte buffer, offset 2 and count 100 give min(6,100)=6, then min(10,6)=6. Six bytes are
        /// copied and 4 remain. applicationData must be non-null, so check IsReady first.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            count = Math.Min(buffer.Length - offset, count);
            count = Math.Min(applicationData.Length, count);
            Array.Copy(applicationData, 0, buffer, offset, count);
            // A partial read keeps the unread tail as a new array. A full read clears the field,
            // so IsReady turns false.
            if (count < applicationData.Length)
            {
                applicationData = StringUtil.SubArray(applicationData, count, applicationData.Length - count);
            }
            else
            {
                applicationData = null;
            }
            return count;
        }

        /// <summary>
        /// Seeds SendRecordStateMachine with the caller's data, offset and count.
        /// </summary>
        [AsyncStateMachine(typeof(SendRecordStateMachine))]
        public Task ReadAsync(byte[] data, int offset, int count)
        {
            SendRecordStateMachine stateMachine = default(SendRecordStateMachine);
            stateMachine.Builder = AsyncTaskMethodBuilder.Create();
            stateMachine.Owner = this;
            stateMachine.Data = data;
            stateMachine.Offset = offset;
            stateMachine.Count = count;
            stateMachine.State = -1;
            stateMachine.Builder.Start<SendRecordStateMachine>(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        /// <summary>
        /// Seeds ReceiveDataStateMachine with the buffer, offset, length and count.
        /// </summary>
        [AsyncStateMachine(typeof(ReceiveDataStateMachine))]
        public Task ReadAsyncChunk(byte[] buffer, int offset, int length, int count)
        {
            ReceiveDataStateMachine stateMachine = default(ReceiveDataStateMachine);
            stateMachine.Builder = AsyncTaskMethodBuilder.Create();
            stateMachine.Owner = this;
            stateMachine.Buffer = buffer;
            stateMachine.Offset = offset;
            stateMachine.Length = length;
            stateMachine.Count = count;
            stateMachine.State = -1;
            stateMachine.Builder.Start<ReceiveDataStateMachine>(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        /// <summary>
        /// Both checks run, so one object implementing both interfaces fills both fields. Other
        /// types and null are ignored.
        /// </summary>
        public void SetValue(object value)
        {
            if (value is ISslEvents)
            {
                events = (ISslEvents)value;
            }
            if (value is IDocumentSigner)
            {
                signer = (IDocumentSigner)value;
            }
        }

        /// <summary>
        /// Pushes the error into the attached stream as a PdfException. Listeners are told only
        /// when the events object also derives from SecurityProviderBase; any other ISslEvents
        /// implementation gets no call from this method.
        /// </summary>
        private void FireError(int code, string message)
        {
            if (asyncStream != null)
            {
                asyncStream.SetSink(new PdfException(code, message));
            }
            if (events != null)
            {
                SecurityProviderBase provider = events as SecurityProviderBase;
                if (provider != null)
                {
                    provider.OnError(code, message);
                }
            }
        }

        [AsyncStateMachine(typeof(HandleFailureAsync))]
        private Task HandleFailure(Exception failure)
        {
            HandleFailureAsync stateMachine = default(HandleFailureAsync);
            stateMachine.Builder = AsyncTaskMethodBuilder.Create();
            stateMachine.Owner = this;
            stateMachine.Failure = failure;
            stateMachine.State = -1;
            stateMachine.Builder.Start<HandleFailureAsync>(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        private void FireStatus(string message)
        {
            if (events != null)
            {
                events.FireSSLStatus(message);
            }
        }

        /// <summary>
        /// With a listener, the key-exchange name is recorded first. Under TLS 1.3 it is the group
        /// name from readContext's session; otherwise it is the pending cipher suite's key-exchange
        /// name.
        /// </summary>
        private bool VerifyServerCertificate(byte[] certificateData, Certificate2 serverCertificate, uint status, string description)
        {
            if (events != null)
            {
                string keyExchange = isTls13 ? TlsConstants.GetGroupName(readContext.Session.GetGroupId()) : pendingContext.PrimaryHashContext.CipherSuite.GetKeyExchangeName();
                CoreUtilities.SyncSet(negotiatedInfo, "SSLNegotiatedKeyExchange", keyExchange);
                // The one-element array lets the listener overturn the default. The default is
                // true only when status is TlsConstants.ErrorCodeNone, and whatever accept[0]
                // holds after the event is returned.
                bool[] accept = new bool[] { status == TlsConstants.ErrorCodeNone };
                if (status != TlsConstants.ErrorCodeNone)
                {
                    // A failing status is prefixed to the description as "[code] ", formatted by
                    // StringUtil.FormatCode.
                    description = "[" + StringUtil.FormatCode((int)status) + "] " + description;
                }
                events.FireSSLServerAuthentication(certificateData, serverCertificate.GetSubjectIdentifier(), serverCertificate.GetIssuerIdentifier(), description, accept);
                return accept[0];
            }
            // Without a listener, the status alone decides.
            return status == TlsConstants.ErrorCodeNone;
        }

        [AsyncStateMachine(typeof(CloseConnectionAsync))]
        private Task CloseWithError(PdfException error)
        {
            CloseConnectionAsync stateMachine = default(CloseConnectionAsync);
            stateMachine.Builder = AsyncTaskMethodBuilder.Create();
            stateMachine.Owner = this;
            stateMachine.Error = error;
            stateMachine.State = -1;
            stateMachine.Builder.Start<CloseConnectionAsync>(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        /// <summary>
        /// Forwards to the signer with an empty first argument. It does nothing when no signer has
        /// been set through SetValue.
        /// </summary>
        private void NotifyFields(string first, string second, int[] codes, string[] names, string[] values, string[] extra)
        {
            if (signer != null)
            {
                signer.ExportFields("", first, second, codes, names, values, extra);
            }
        }

        /// <summary>
        /// Same accept-array scheme as VerifyServerCertificate, but routed to signer.SignDocument.
        /// It leaves negotiatedInfo untouched.
        /// </summary>
        private bool ConfirmSignature(byte[] certificateData, Certificate2 peerCertificate, uint status, string description)
        {
            if (signer != null)
            {
                bool[] accept = new bool[] { status == TlsConstants.ErrorCodeNone };
                if (status != TlsConstants.ErrorCodeNone)
                {
                    description = "[" + StringUtil.FormatCode((int)status) + "] " + description;
                }
                signer.SignDocument("", certificateData, peerCertificate.GetSubjectIdentifier(), peerCertificate.GetIssuerIdentifier(), description, accept);
                return accept[0];
            }
            return status == TlsConstants.ErrorCodeNone;
        }

        [AsyncStateMachine(typeof(AwaitPendingWriteAsync))]
        private Task WaitForPendingWrite()
        {
            AwaitPendingWriteAsync stateMachine = default(AwaitPendingWriteAsync);
            stateMachine.Builder = AsyncTaskMethodBuilder.Create();
            stateMachine.Owner = this;
            stateMachine.State = -1;
            stateMachine.Builder.Start<AwaitPendingWriteAsync>(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        /// <summary>
        /// Replaces rather than clears the buffer, so anything held in the old one is dropped.
        /// </summary>
        private void ResetRecordBuffer()
        {
            recordBuffer = new TlsBuffer(MaxRecordSize);
        }

        [AsyncStateMachine(typeof(SendBufferAsync))]
        private Task FlushSendBuffer()
        {
            SendBufferAsync stateMachine = default(SendBufferAsync);
            stateMachine.Builder = AsyncTaskMethodBuilder.Create();
            stateMachine.Owner = this;
            stateMachine.State = -1;
            stateMachine.Builder.Start<SendBufferAsync>(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        /// <summary>
        /// Seeds ReceiveContext with the buffer, offset, position and content type.
        /// </summary>
        [AsyncStateMachine(typeof(ReceiveContext))]
        private Task ReceiveRecord(byte[] buffer, int offset, int position, int contentType)
        {
            ReceiveContext stateMachine = default(ReceiveContext);
            stateMachine.Builder = AsyncTaskMethodBuilder.Create();
            stateMachine.Owner = this;
            stateMachine.Buffer = buffer;
            stateMachine.Offset = offset;
            stateMachine.Position = position;
            stateMachine.ContentType = contentType;
            stateMachine.State = -1;
            stateMachine.Builder.Start<ReceiveContext>(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        /// <summary>
        /// Seeds AlertSendState with the alert level, description and message buffer.
        /// </summary>
        [AsyncStateMachine(typeof(AlertSendState))]
        private Task SendAlertMessage(byte level, short description, TlsBuffer message)
        {
            AlertSendState stateMachine = default(AlertSendState);
            stateMachine.Builder = AsyncTaskMethodBuilder.Create();
            stateMachine.Handshake = this;
            stateMachine.AlertLevel = level;
            stateMachine.AlertDescription = description;
            stateMachine.Message = message;
            stateMachine.State = -1;
            stateMachine.Builder.Start<AlertSendState>(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        /// <summary>
        /// Seeds RecordSendState with the record type, version and the slice of data to send.
        /// </summary>
        [AsyncStateMachine(typeof(RecordSendState))]
        private Task SendRecord(byte recordType, short recordVersion, byte[] data, int offset, int length)
        {
            RecordSendState stateMachine = default(RecordSendState);
            stateMachine.Builder = AsyncTaskMethodBuilder.Create();
            stateMachine.Handshake = this;
            stateMachine.RecordType = recordType;
            stateMachine.RecordVersion = recordVersion;
            stateMachine.Data = data;
            stateMachine.Offset = offset;
            stateMachine.Length = length;
            stateMachine.State = -1;
            stateMachine.Builder.Start<RecordSendState>(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        [AsyncStateMachine(typeof(HandshakeRecordSendState))]
        private Task SendHandshakeRecord(TlsBuffer message)
        {
            HandshakeRecordSendState stateMachine = default(HandshakeRecordSendState);
            stateMachine.Builder = AsyncTaskMethodBuilder.Create();
            stateMachine.Handshake = this;
            stateMachine.Message = message;
            stateMachine.State = -1;
            stateMachine.Builder.Start<HandshakeRecordSendState>(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        /// <summary>
        /// A handshake message starts with a 1-byte type and a 3-byte length, so the body length is
        /// the total minus 4, written at offset 1. Example: a 40-byte message gets 36. Call it only
        /// after the whole body has been written into the buffer from CreateHandshakeHeader, whose
        /// length starts as 0.
        /// </summary>
        private void UpdateHandshakeLength(TlsBuffer message)
        {
            int length = message.GetLength() - 4;
            message.SetInt24At(1, length);
        }

        [AsyncStateMachine(typeof(FatalAlertState))]
        private Task SendFatalAlert(int level, string message)
        {
            FatalAlertState stateMachine = default(FatalAlertState);
            stateMachine.Builder = AsyncTaskMethodBuilder.Create();
            stateMachine.Owner = this;
            stateMachine.Level = level;
            stateMachine.Message = message;
            stateMachine.State = -1;
            stateMachine.Builder.Start<FatalAlertState>(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        [AsyncStateMachine(typeof(EncryptRecordAsync))]
        private Task EncryptRecord(TlsBuffer payload)
        {
            EncryptRecordAsync stateMachine = default(EncryptRecordAsync);
            stateMachine.Builder = AsyncTaskMethodBuilder.Create();
            stateMachine.Owner = this;
            stateMachine.Payload = payload;
            stateMachine.State = -1;
            stateMachine.Builder.Start<EncryptRecordAsync>(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        [AsyncStateMachine(typeof(RecordEncryptionState))]
        private Task SendEncrypted(TlsBuffer message)
        {
            RecordEncryptionState stateMachine = default(RecordEncryptionState);
            stateMachine.Builder = AsyncTaskMethodBuilder.Create();
            stateMachine.Handshake = this;
            stateMachine.Message = message;
            stateMachine.State = -1;
            stateMachine.Builder.Start<RecordEncryptionState>(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        /// <summary>
        /// Writes only the type byte and the 2-byte version. The 2-byte length that completes a
        /// 5-byte record header is not written here.
        /// </summary>
        private TlsBuffer CreateRecordHeader(byte recordType, short version)
        {
            TlsBuffer header = new TlsBuffer();
            header.WriteByte(recordType);
            header.WriteInt16(version);
            return header;
        }

        /// <summary>
        /// Writes the type byte and a zero 24-bit length placeholder, which UpdateHandshakeLength
        /// fills in later.
        /// </summary>
        private TlsBuffer CreateHandshakeHeader(byte messageType)
        {
            TlsBuffer header = new TlsBuffer();
            header.WriteByte(messageType);
            header.WriteInt24(0);
            return header;
        }

        /// <summary>
        /// Reads a length prefix of sizeBytes (1-4), then reads values of intSize bytes until that
        /// many bytes are consumed. It returns the bytes consumed including the prefix. Example:
        /// sizeBytes 2, prefix 6, intSize 2 gives three values and a return of 8. intSize is
        /// checked only inside the loop, so a zero prefix returns sizeBytes without validating it.
        /// </summary>
        private static int ReadIntList(TlsBuffer reader, int sizeBytes, int intSize, ObjectList values)
        {
            int read = 0;
            int total;
            switch (sizeBytes)
            {
                case 1:
                    total = reader.ReadUInt8();
                    break;
                case 2:
                    total = reader.ReadUInt16();
                    break;
                case 3:
                    total = reader.ReadUInt24();
                    break;
                case 4:
                    // The 4-byte case goes through ReadInt32, so a prefix with the top bit set
                    // comes back negative and the loop does not run.
                    total = reader.ReadInt32();
                    break;
                default:
                    throw new PdfException("Invalid sizeBytes=" + sizeBytes.ToString());
            }
            while (read < total)
            {
                switch (intSize)
                {
                    case 1:
                        values.Add(reader.ReadUInt8());
                        break;
                    case 2:
                        values.Add(reader.ReadUInt16());
                        break;
                    case 3:
                        values.Add(reader.ReadUInt24());
                        break;
                    case 4:
                        values.Add(reader.ReadInt32());
                        break;
                    default:
                        throw new PdfException("Invalid intSize=" + intSize.ToString());
                }
                read += intSize;
            }
            return read + sizeBytes;
        }

        /// <summary>
        /// Reads a length-prefixed block of items. Each item is an optional type of typeSize bytes
        /// (0 means none is read and nothing is added to types), an item length of itemLenSize
        /// bytes, then that many bytes. The count starts at sizeBytes and the loop runs until it
        /// reaches total plus sizeBytes. Example: sizes 2/2/2 and one 3-byte item give a prefix of
        /// 7, and the count goes 2, 4, 6, 9, which is returned.
        /// </summary>
        private static int ReadTypedItems(TlsBuffer reader, int sizeBytes, int typeSize, int itemLenSize, ObjectList types, ObjectList items)
        {
            int read = 0;
            int total;
            switch (sizeBytes)
            {
                case 1:
                    total = reader.ReadUInt8();
                    break;
                case 2:
                    total = reader.ReadUInt16();
                    break;
                case 3:
                    total = reader.ReadUInt24();
                    break;
                case 4:
                    total = reader.ReadInt32();
                    break;
                default:
                    throw new PdfException("Invalid sizeBytes=" + sizeBytes.ToString());
            }
            read += sizeBytes;
            while (read < total + sizeBytes)
            {
                switch (typeSize)
                {
                    case 0:
                        break;
                    case 1:
                        types.Add(reader.ReadUInt8());
                        break;
                    case 2:
                        types.Add(reader.ReadUInt16());
                        break;
                    case 3:
                        types.Add(reader.ReadUInt24());
                        break;
                    case 4:
                        types.Add(reader.ReadInt32());
                        break;
                    default:
                        throw new PdfException("Invalid typeSize=" + typeSize.ToString());
                }
                read += typeSize;
                int itemLength;
                switch (itemLenSize)
                {
                    case 1:
                        itemLength = reader.ReadUInt8();
                        break;
                    case 2:
                        itemLength = reader.ReadUInt16();
                        break;
                    case 3:
                        itemLength = reader.ReadUInt24();
                        break;
                    case 4:
                        itemLength = reader.ReadInt32();
                        break;
                    default:
                        throw new PdfException("Invalid itemLenSize=" + itemLenSize.ToString());
                }
                read += itemLenSize;
                byte[] item = reader.ReadBytes(itemLength);
                read += itemLength;
                // When typeSize is nonzero, types and items grow together, so index i in one
                // matches index i in the other.
                items.Add(item);
            }
            return read;
        }

        /// <summary>
        /// Seeds ParseExtensionsStateMachine. Its task yields an int.
        /// </summary>
        [AsyncStateMachine(typeof(ParseExtensionsStateMachine))]
        private Task<int> ParseExtensions(TlsBuffer reader)
        {
            ParseExtensionsStateMachine stateMachine = default(ParseExtensionsStateMachine);
            stateMachine.Builder = AsyncTaskMethodBuilder<int>.Create();
            stateMachine.Owner = this;
            stateMachine.Reader = reader;
            stateMachine.State = -1;
            stateMachine.Builder.Start<ParseExtensionsStateMachine>(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        /// <summary>
        /// Returns the number of bytes this ticket occupied, measured from the reader's position on
        /// entry. cachedSession must already be set through SetTag, because both branches call into
        /// it unchecked.
        /// </summary>
        private int ParseNewSessionTicket(TlsBuffer reader, bool tls13)
        {
            int start = reader.GetPosition();
            if (tls13)
            {
                // The TLS 1.3 ticket is parsed from the reader's raw data. The one-element array
                // carries the start position in and the end position out. The session is stored
                // under readContext's id, resumption secret and cipher suite id.
                NewSessionTicket ticket = new NewSessionTicket(true);
                int[] position = new int[] { reader.GetPosition() };
                ticket.Parse(reader.GetData(), position);
                cachedSession.SetSessionDetails(readContext.SessionId, readContext.ResumptionMasterSecret, ticket.Ticket, ticket.TicketLifetime, ticket.TicketAgeAdd, ticket.TicketNonce, targetHost, readContext.PrimaryHashContext.CipherSuite.GetId());
                return position[0] - start;
            }
            // Earlier versions use a 4-byte lifetime and a 2-byte-length ticket. Example: a
            // 100-byte ticket gives 4+2+100 = 106.
            long lifetime = reader.ReadNumber(4);
            byte[] ticketData = reader.ReadBytes(reader.ReadUInt16());
            // A null or empty pending session id is replaced by fresh random bytes, so the cached
            // session always gets an id.
            byte[] id = pendingContext.SessionId == null || pendingContext.SessionId.Length == 0 ? CreateRandomBytes() : pendingContext.SessionId;
            cachedSession.SetSession(id, pendingContext.MasterSecret, ticketData, lifetime, targetHost);
            return reader.GetPosition() - start;
        }

        /// <summary>
        /// Seeds NewSessionTicketSendState with the TLS 1.3 flag.
        /// </summary>
        [AsyncStateMachine(typeof(NewSessionTicketSendState))]
        private Task SendNewSessionTicket(bool tls13)
        {
            NewSessionTicketSendState stateMachine = default(NewSessionTicketSendState);
            stateMachine.Builder = AsyncTaskMethodBuilder.Create();
            stateMachine.Handshake = this;
            stateMachine.Tls13 = tls13;
            stateMachine.State = -1;
            stateMachine.Builder.Start<NewSessionTicketSendState>(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        [AsyncStateMachine(typeof(ProcessRecordStateMachine))]
        private Task ProcessRecord(TlsBuffer input)
        {
            ProcessRecordStateMachine stateMachine = default(ProcessRecordStateMachine);
            stateMachine.Builder = AsyncTaskMethodBuilder.Create();
            stateMachine.Owner = this;
            stateMachine.Input = input;
            stateMachine.State = -1;
            stateMachine.Builder.Start<ProcessRecordStateMachine>(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        [AsyncStateMachine(typeof(VersionCheckStateMachine))]
        private Task CheckVersion(TlsBuffer reader)
        {
            VersionCheckStateMachine stateMachine = default(VersionCheckStateMachine);
            stateMachine.builder = AsyncTaskMethodBuilder.Create();
            stateMachine.processor = this;
            stateMachine.reader = reader;
            stateMachine.state = -1;
            stateMachine.builder.Start<VersionCheckStateMachine>(ref stateMachine);
            return stateMachine.builder.Task;
        }

        /// <summary>
        /// Type 0 is skipped. In TLS that is HelloRequest, which stays out of the handshake hash.
        /// Every other message is appended from the given offset and length.
        /// </summary>
        private void AppendHandshakeMessage(byte messageType, TlsBuffer buffer, int offset, int length)
        {
            if (messageType == 0)
            {
                return;
            }
            handshakeTranscript.Append(buffer.GetBuffer(), offset, length);
        }

        /// <summary>
        /// Builds a per-record nonce by XOR-ing the 64-bit sequence, big-endian, into the last 8
        /// bytes of a copy of iv, leaving iv itself unchanged. Example: a 12-byte iv and sequence
        /// 0x0102 give nonce[11] ^= 0x02 and nonce[10] ^= 0x01. iv must be at least 8 bytes long.
        /// </summary>
        internal byte[] ApplySequenceToNonce(byte[] iv, long sequence)
        {
            byte[] nonce = StringUtil.CloneBytes(iv);
            for (int i = 0; i < 8; i++)
            {
                nonce[nonce.Length - i - 1] ^= (byte)((sequence >> (i * 8)) & 255L);
            }
            return nonce;
        }

        [AsyncStateMachine(typeof(DecryptRecordAsync))]
        private Task<TlsBuffer> DecryptRecord(TlsBuffer payload)
        {
            DecryptRecordAsync stateMachine = default(DecryptRecordAsync);
            stateMachine.Builder = AsyncTaskMethodBuilder<TlsBuffer>.Create();
            stateMachine.Owner = this;
            stateMachine.Payload = payload;
            stateMachine.State = -1;
            stateMachine.Builder.Start<DecryptRecordAsync>(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        /// <summary>
        /// Keeps the bytes from offset to the end for the next pass, or clears the field when
        /// offset is already at the end.
        /// </summary>
        private void SavePendingData(TlsBuffer buffer, int offset)
        {
            if (buffer.GetLength() - offset == 0)
            {
                pendingRecordData = null;
                return;
            }
            pendingRecordData = buffer.ToArrayFrom(offset);
        }

        /// <summary>
        /// Returns one whole record starting at offset, or null after saving the tail when the
        /// buffer ends too soon. Fewer than 5 bytes cannot hold a record header, so it saves and
        /// waits.
        /// </summary>
        private TlsBuffer ExtractRecord(TlsBuffer buffer, int offset)
        {
            int available = buffer.GetLength() - offset;
            if (available < 5)
            {
                SavePendingData(buffer, offset);
                return null;
            }
            if (TlsConstants.IsRecordContentType(buffer.GetByteAt(offset)))
            {
                // The length sits in bytes 3-4 of the header. Example: 100 bytes available and a
                // length of 80 return an 85-byte record; the caller handles the 15 bytes that
                // follow.
                int length = buffer.GetUInt16At(offset + 3);
                if (available < length + 5)
                {
                    SavePendingData(buffer, offset);
                    return null;
                }
                return new TlsBuffer(buffer.GetBuffer(), offset, length + 5);
            }
            if (strictMode)
            {
                throw new PdfException(NoCertificateError, "Unrecognized SSL packet data received.");
            }
            // Non-strict fallback for the two-byte-header record form: the top bit of the 16-bit
            // word is masked off, and that many bytes are expected after the 2-byte header.
            int legacyLength = buffer.GetUInt16At(0) & 32767;
            if (available < legacyLength + 2)
            {
                SavePendingData(buffer, offset);
                return null;
            }
            return new TlsBuffer(buffer.GetBuffer(), offset, legacyLength + 2);
        }

        /// <summary>
        /// Seeds QueuedStateMachine with the fragment buffer.
        /// </summary>
        [AsyncStateMachine(typeof(QueuedStateMachine))]
        private Task ProcessQueued(TlsBuffer fragments)
        {
            QueuedStateMachine stateMachine = default(QueuedStateMachine);
            stateMachine.Builder = AsyncTaskMethodBuilder.Create();
            stateMachine.Owner = this;
            stateMachine.Fragments = fragments;
            stateMachine.State = -1;
            stateMachine.Builder.Start<QueuedStateMachine>(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        /// <summary>
        /// Seeds AppendBufferStateMachine with the source buffer and length.
        /// </summary>
        [AsyncStateMachine(typeof(AppendBufferStateMachine))]
        private Task AppendBuffer(TlsBuffer source, int length)
        {
            AppendBufferStateMachine stateMachine = default(AppendBufferStateMachine);
            stateMachine.Builder = AsyncTaskMethodBuilder.Create();
            stateMachine.Owner = this;
            stateMachine.Source = source;
            stateMachine.Length = length;
            stateMachine.State = -1;
            stateMachine.Builder.Start<AppendBufferStateMachine>(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        /// <summary>
        /// Seeds ReadBytesStateMachine. Its task yields an int.
        /// </summary>
        [AsyncStateMachine(typeof(ReadBytesStateMachine))]
        private Task<int> ReadBytes(byte[] data, int offset, int count)
        {
            ReadBytesStateMachine stateMachine = default(ReadBytesStateMachine);
            stateMachine.Builder = AsyncTaskMethodBuilder<int>.Create();
            stateMachine.Owner = this;
            stateMachine.Data = data;
            stateMachine.Offset = offset;
            stateMachine.Count = count;
            stateMachine.State = -1;
            stateMachine.Builder.Start<ReadBytesStateMachine>(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        [AsyncStateMachine(typeof(ReadRecordsAsync))]
        private Task ReadRecords()
        {
            ReadRecordsAsync stateMachine = default(ReadRecordsAsync);
            stateMachine.Builder = AsyncTaskMethodBuilder.Create();
            stateMachine.Owner = this;
            stateMachine.State = -1;
            stateMachine.Builder.Start<ReadRecordsAsync>(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        [AsyncStateMachine(typeof(FinishEarlyDataStateMachine))]
        private Task FinishEarlyData(TlsBuffer message)
        {
            FinishEarlyDataStateMachine stateMachine = default(FinishEarlyDataStateMachine);
            stateMachine.Builder = AsyncTaskMethodBuilder.Create();
            stateMachine.Owner = this;
            stateMachine.State = -1;
            stateMachine.Builder.Start<FinishEarlyDataStateMachine>(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        [AsyncStateMachine(typeof(ReceiveAlertStateMachine))]
        private Task ReceiveAlert(TlsBuffer reader)
        {
            ReceiveAlertStateMachine stateMachine = default(ReceiveAlertStateMachine);
            stateMachine.Builder = AsyncTaskMethodBuilder.Create();
            stateMachine.Owner = this;
            stateMachine.Reader = reader;
            stateMachine.State = -1;
            stateMachine.Builder.Start<ReceiveAlertStateMachine>(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        /// <summary>
        /// On the first switch readContext becomes the pending context object itself. On later
        /// switches it keeps its own object and receives the pending hash context, which is reset
        /// before the rest of the pending state is copied over. The hash algorithm index is set
        /// last, after the copy.
        /// </summary>
        private void SwitchReadContext()
        {
            if (readContext == null)
            {
                readContext = pendingContext;
            }
            readContext.PrimaryHashContext = pendingContext.PrimaryHashContext;
            readContext.PrimaryHashContext.Reset();
            FireStatus("ChangeCipherSpec message received. Switching read context");
            readContext.CopyFrom(pendingContext);
            readContext.SetHashAlgorithmIndex();
        }

        /// <summary>
        /// Seeds ReadHandshakeStateMachine with the reader and the number of bytes remaining.
        /// </summary>
        [AsyncStateMachine(typeof(ReadHandshakeStateMachine))]
        private Task ReadHandshake(TlsBuffer reader, int remaining)
        {
            ReadHandshakeStateMachine stateMachine = default(ReadHandshakeStateMachine);
            stateMachine.Builder = AsyncTaskMethodBuilder.Create();
            stateMachine.Owner = this;
            stateMachine.Reader = reader;
            stateMachine.Remaining = remaining;
            stateMachine.State = -1;
            stateMachine.Builder.Start<ReadHandshakeStateMachine>(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        /// <summary>
        /// Entry point for bytes arriving from the transport: the fragment is handed to
        /// RecordReaderStateMachine.
        /// </summary>
        [AsyncStateMachine(typeof(RecordReaderStateMachine))]
        public Task WriteAsync(byte[] fragment)
        {
            RecordReaderStateMachine stateMachine = default(RecordReaderStateMachine);
            stateMachine.builder = AsyncTaskMethodBuilder.Create();
            stateMachine.processor = this;
            stateMachine.fragment = fragment;
            stateMachine.state = -1;
            stateMachine.builder.Start<RecordReaderStateMachine>(ref stateMachine);
            return stateMachine.builder.Task;
        }
    }
}

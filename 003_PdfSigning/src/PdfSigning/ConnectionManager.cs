/*
 * Keeps the settings and state of one socket session that can run over TLS. The work on the wire
 * goes through a SecureStream that the constructor creates, and keep-alive, no-delay, buffer
 * sizes, byte counters and socket attachment are all forwarded to it. Most members are get/set
 * pairs over fields whose defaults appear twice, once in the field initializers and again in
 * ResetState. An integer connectionState gates several setters, which throw PdfException with the
 * codes declared at the top when called in the wrong state. Events go to up to two sinks, each
 * chosen by the interface it implements, and closing completes the closeSignal task before any
 * close event is raised.
 */
using System;
using System.Threading.Tasks;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Collections;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using nsoftware.Sys.Internal.Public; // CFLib
namespace PdfSigning
{
    internal partial class ConnectionManager : ExpectSession, ISslEvents
    {
/// <summary>
/// PdfException below takes several of these codes as its first argument (InvalidStateError,
/// ConnectedError, NoPrivateKeyError, NoCertificateError), so changing a value changes the code
/// that callers receive.
/// </summary>
public const int PortSocks = 100;
public const int PortFtp = 101;
public const int PortSmtp = 102;
public const int PortPop3 = 104;
public const int LocalPortError = 106;
public const int LocalHostError = 107;
public const int Error109 = 109;
public const int Error112 = 112;
public const int Error113 = 113;
public const int Error116 = 116;
public const int Error117 = 117;
public const int Error135 = 135;
public const int ConnectionClosedError = 143;
public const int InvalidStateError = 211;
public const int ConnectedError = 212;
public const int NoPrivateKeyError = 223;
public const int Error276 = 276;
public const int NoCertificateError = 281;
public const int Error282 = 282;
public const int GeneralError = 1000;
public const int Error1105 = 1105;
public const int Error1117 = 1117;
public const int Error1118 = 1118;
public const int Error1120 = 1120;
public const int Error13001 = 13001;
public const int Error13003 = 13003;
public const int Error32000 = 32000;

public const int FirewallError = 118;
public const int Kind0 = 0;
public const int Kind1 = 1;
public const int Kind2 = 2;
public const int Kind3 = 3;
public const int Kind4 = 4;
public const int Kind5 = 5;
public const int Kind8 = 8;
public const int Kind11 = 11;

public const int Type0 = 0;
public const int Type1 = 1;
public const int Type2 = 2;
public const int Type10 = 10;
public const int Type7 = 7;

public const int Mode0 = 0;
public const int Mode1 = 1;
public const int Mode2 = 2;
public const int Mode3 = 3;

public const int Code42 = 42;
private const byte ByteValue1 = 1;
private const byte ByteValue3 = 3;
private const int Phase0 = 0;
private const int Phase1 = 1;
private const int Phase2 = 2;
private const int Phase3 = 3;
private const int Step0 = 0;
private const int Step1 = 1;
private const int Step2 = 2;
private const int Step3 = 3;
private const int Step4 = 4;
private const int Stage0 = 0;
private const int Stage1 = 1;
private const int Stage2 = 2;
private const int Stage3 = 3;
private const int Stage4 = 4;
private const int Stage5 = 5;
private const int Stage6 = 6;
private const int Status0 = 0;
private const int Status1 = 1;
private const int Status2 = 2;
private const int Status3 = 3;
private const int Status4 = 4;
private const int Status5 = 5;
private const int Status6 = 6;
private const int Status7 = 7;
private const int Flag1 = 1;
private const int Flag2 = 2;
        private const string HttpVersion = "HTTP/1.0";
        private const int DefaultTimeout = 90;
        /// <summary>
        /// connectionState drives the state checks in this class. State 0 allows AttachSocket and
        /// SetPending, and 3 also allows SetPending. States 1 and 2 make SetMode throw, and 2 is
        /// the only state in which SetSingleLineMode pushes its value to the connection.
        /// </summary>
        private int connectionState, bytesSent, bytesReceived;
        private bool singleLineMode;
        private int remotePort;
        protected internal int localPort;
        protected internal bool connected;
        /// <summary>
        /// The constructor creates this stream and ResetState does not replace it, so settings
        /// already forwarded to it outlive a reset.
        /// </summary>
        protected internal SecureStream connection;
        private NtlmSession certificate;
        /// <summary>
        /// isWindows6Plus is computed in the constructor from the OS version.
        /// </summary>
        protected internal bool ntlmUseSsp, isWindows6Plus;
        protected internal int serverPort;
        private bool auxFlag;
        private int auxCount1, auxCount2;
        private bool pendingFlag;
        /// <summary>
        /// SetPending and IsPending read and write this field.
        /// </summary>
        private bool logFirewallAddress;
        private WorkflowRunner eventQueue;
        private bool useCallbackQueue;
        private Utilities.HttpRequestData credentialStore;
        private bool hasCachedPosition;
        private bool allowCompression;
        private bool allowPipelining;
        private int cachedPosition, retryCount;
        internal int localPort2, localPortAlt;
        private bool sendFlag;
        private object negotiatedSession;
        /// <summary>
        /// GetClientCertificate returns this field and ResetState clears it to null.
        /// </summary>
        private Certificate2 clientCert;
        private SessionCache proxySettings;
        private object lastSessionKey;
        private bool tlsOption;
        private bool sniEnabled;
        private bool auxFlag2;
        private Certificate2 serverCert;
        protected internal Certificate2 localCert, sslCert;
        protected internal int sslProvider;
        private bool tls13Allowed;
        protected internal int bytesSent2;
        private bool readyToSend;
        private bool trusted;
        private bool localOnly;
        private bool acceptAllCertificates;
        /// <summary>
        /// SetEventSink fills eventSink and logger independently, according to which interfaces the
        /// object passed in implements.
        /// </summary>
        private ISslEvents eventSink;
        private string pendingText;
        private IEncryptionEvents logger;
        public bool enabled;
        public int lastError;
        private int auxCount3, sendCount; 
        private bool auxFlag3;
        private bool quiet;
        /// <summary>
        /// OnClosed completes this at most once. ResetState does not recreate it, so after the
        /// first close it stays null for the rest of the object's life.
        /// </summary>
        protected System.Threading.Tasks.TaskCompletionSource<int> closeSignal = new System.Threading.Tasks.TaskCompletionSource<int>();

        protected override void OnClosed(int a)
        {
            // Interlocked.Exchange takes the source and leaves null in one atomic step. A second
            // or concurrent close then sees null and skips SetResult, which would throw on an
            // already completed source.
            System.Threading.Tasks.TaskCompletionSource<int> s6f = System.Threading.Interlocked.Exchange(ref closeSignal, null);
            if (s6f != null)
            {
            s6f.SetResult(0);
            }
            // Only a positive code raises the close event. A zero or negative code still completes
            // the signal but raises nothing.
            if (a > 0)
            {
                RaiseCloseEvent(a);
            }
        }

        private bool encryptionActive = true;
        private byte[] eolDelimiter = SecurityProviderBase.EmptyBytes;
        private int maxLineLength = 2048;
        private string remoteHost = "";
        protected internal string localHost = "";
        private string firewallAddress = "";
        protected internal string hostName = "";
        private bool useLoginPrompt = true;
        private string sessionId = "";
        protected internal FirewallSettings proxy = new FirewallSettings();
        private byte[] requestBytes = SecurityProviderBase.EmptyBytes;
        private byte[] responseBytes = SecurityProviderBase.EmptyBytes;
        private DigestAuthenticator responseHeaders = new DigestAuthenticator();
        private string encoding = "";
        private ByteBuffer sentHeaders = new ByteBuffer();
        private ByteBuffer receivedHeaders = new ByteBuffer();
        private byte[] firewallData = SecurityProviderBase.EmptyBytes;
        protected internal bool active = true;
        private bool cacheEnabled = true;
        internal int timeout = 40;
        public string cipherList = "*";
        /// <summary>
        /// SetSslOptions also updates StateFlags, but this initializer and ResetState assign the
        /// field directly, so neither of them touches StateFlags.
        /// </summary>
        public int sslOptions = 4032;
        public int maxBufferSize = 2048;
        /// <summary>
        /// These comma-separated lists are written again as literals in ResetState, so any change
        /// here must be repeated there or a reset will restore the old list.
        /// </summary>
        private string signatureAlgorithms = "sha512-ecdsa,sha512-rsa,sha512-dsa,sha384-ecdsa,sha384-rsa,sha384-dsa,sha256-ecdsa,sha256-rsa,sha256-dsa,sha224-ecdsa,sha224-rsa,sha224-dsa,sha1-ecdsa,sha1-rsa,sha1-dsa";
        private string keyExchangeAlgorithms = "ecdhe_secp256r1,ecdhe_secp384r1,ecdhe_secp521r1";
        private string cipherListText = "";
        private string userName = "";
        private string cipherAlgorithms = "";
        private string alpnProtocols = "";
        private byte[] extensionData = SecurityProviderBase.EmptyBytes;
        private string tlsAlpn = "";
        private ProtectionOptions tlsOptions = new ProtectionOptions();
        private string tlsSignatureSchemes = "rsa_pss_sha256,rsa_pss_sha384,rsa_pss_sha512,rsa_pkcs1_sha256,rsa_pkcs1_sha384,rsa_pkcs1_sha512,ecdsa_secp256r1_sha256,ecdsa_secp384r1_sha384,ecdsa_secp521r1_sha512,ed25519,ed448";
        private string tlsGroups = "ecdhe_x25519,ecdhe_x448,ecdhe_secp256r1,ecdhe_secp384r1,ecdhe_secp521r1,ffdhe_2048,ffdhe_3072,ffdhe_4096,ffdhe_6144,ffdhe_8192";
        private string tlsPreferredGroups = "ecdhe_x25519,ecdhe_secp256r1,ecdhe_secp384r1,ffdhe_2048,ffdhe_3072";
        public string sslProviderName = "*";
        private int mode = 3;
        protected internal int connectionRole = 3;
        private bool enabledOption = true;
        private bool internalLocalOnly = true;
        private bool flagSet = true;
        private bool pipelining = true;
        private string userAgent = "";
        protected internal string proxyText = "";
        protected internal bool useProxy = true;
        private bool allowHandshake = true;
        private bool cacheable = true;
        protected internal string auxText = "";
        private ByteBuffer trustedCerts = new ByteBuffer();
        private string textEncoding = "UTF-8";
        /// <summary>
        /// Semicolon-separated file paths. ResetState repeats this literal too.
        /// </summary>
        private string caBundlePaths = "/etc/ssl/ca-bundle.pem;/etc/pki/tls/certs/ca-bundle.crt;/etc/ssl/certs/ca-certificates.crt;/etc/pki/tls/cacert.pem";
        private bool auxFlag4 = true;
        /// <summary>
        /// Passes a null socket, so remoteHost and remotePort keep their defaults ("" and 0) until
        /// something else sets them.
        /// </summary>
        public ConnectionManager(object a, object b):this(a, null, b)
        {
            
        }
        /// <summary>
        /// The base constructor and the new SecureStream receive the same c. The stream also gets
        /// this instance, so it is built only after SetEventSink has run.
        /// </summary>
        public ConnectionManager(object a, Socket b, object c):base(c)
        {
            SetEventSink(a);
            mode = 3;
            eventQueue = new WorkflowRunner(this);
            connection = new SecureStream(this, b, c);
            // For a socket that is already connected, the peer address and port are captured here
            // once. AttachSocket does not capture them again.
            if (b != null)
            {
                remoteHost = CoreUtilities.GetRemoteAddressText(b);
                remotePort = CoreUtilities.GetRemotePort(b);
            }
            // The check requires a major version above 6, or exactly 6 with a minor above 0. For
            // example, 6.0 gives false, while 6.1 and 10.0 give true.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT && (Environment.OSVersion.Version.Major > 6 || (Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor > 0)))
            {
                isWindows6Plus = true;
            }
        }
        /// <summary>
        /// The public entry point. It delegates to the overridable ResetState, so subclasses can
        /// extend what a reset clears.
        /// </summary>
        public virtual void Reset()
        {
            ResetState();
        }
        /// <summary>
        /// ResetState writes most fields back to their initializer defaults. It leaves connection,
        /// eventQueue, logger, eventSink, sslProvider, enabled, lastError, closeSignal,
        /// tls13Allowed, extensionData and auxFlag4 untouched.
        /// </summary>
        protected internal virtual void ResetState()
        {
            connectionState = 0;
            bytesSent = bytesReceived = 0;
            encryptionActive = true;
            eolDelimiter = SecurityProviderBase.EmptyBytes;
            maxLineLength = 2048;
            singleLineMode = false;
            remotePort = 0;
            remoteHost = "";
            localPort = 0;
            localHost = "";
            connected = false;
            firewallAddress = "";
            SetFlowLimit(60);
            hostName = "";
            certificate = null;
            useLoginPrompt = true;
            ntlmUseSsp = false;
            // Unlike the constructor, this step clears the flag without rechecking the OS, so
            // after a reset it reads false on every platform.
            isWindows6Plus = false;
            serverPort = 0;
            sessionId = "";
            // Fresh instances are created here rather than cleared, so any outside code still
            // holding the old FirewallSettings, DigestAuthenticator or ByteBuffer objects no
            // longer affects this manager.
            proxy = new FirewallSettings();
            requestBytes = SecurityProviderBase.EmptyBytes;
            auxFlag = false;
            responseBytes = SecurityProviderBase.EmptyBytes;
            responseHeaders = new DigestAuthenticator();
            encoding = "";
            sentHeaders = new ByteBuffer();
            receivedHeaders = new ByteBuffer();
            auxCount1 = auxCount2 = 0;
            pendingFlag = false;
            firewallData = SecurityProviderBase.EmptyBytes;
            logFirewallAddress = false;
            useCallbackQueue = false;
            credentialStore = null;
            active = true;
            cacheEnabled = true;
            hasCachedPosition = false;
            allowCompression = false;
            allowPipelining = false;
            cachedPosition = 0;
            retryCount = 0;
            pollInterval = 0;
            lastPollTicks = 0L;
            timeout = 40;
            localPort2 = localPortAlt = 0;
            sendFlag = false;
            negotiatedSession = null;
            cipherList = "*";
            sslOptions = 4032;
            maxBufferSize = 2048;
            clientCert = null;
            proxySettings = null;
            lastSessionKey = null;
            signatureAlgorithms = "sha512-ecdsa,sha512-rsa,sha512-dsa,sha384-ecdsa,sha384-rsa,sha384-dsa,sha256-ecdsa,sha256-rsa,sha256-dsa,sha224-ecdsa,sha224-rsa,sha224-dsa,sha1-ecdsa,sha1-rsa,sha1-dsa";
            keyExchangeAlgorithms = "ecdhe_secp256r1,ecdhe_secp384r1,ecdhe_secp521r1";
            cipherListText = "";
            userName = "";
            cipherAlgorithms = "";
            alpnProtocols = "";
            tlsAlpn = "";
            tlsOptions = new ProtectionOptions();
            cacheable = true;
            // A chained assignment: all three flags become false.
            tlsOption = sniEnabled = auxFlag2 = false;
            tlsSignatureSchemes = "rsa_pss_sha256,rsa_pss_sha384,rsa_pss_sha512,rsa_pkcs1_sha256,rsa_pkcs1_sha384,rsa_pkcs1_sha512,ecdsa_secp256r1_sha256,ecdsa_secp384r1_sha384,ecdsa_secp521r1_sha512,ed25519,ed448";
            tlsGroups = "ecdhe_x25519,ecdhe_x448,ecdhe_secp256r1,ecdhe_secp384r1,ecdhe_secp521r1,ffdhe_2048,ffdhe_3072,ffdhe_4096,ffdhe_6144,ffdhe_8192";
            tlsPreferredGroups = "ecdhe_x25519,ecdhe_secp256r1,ecdhe_secp384r1,ffdhe_2048,ffdhe_3072";
            sslProviderName = "*";
            // Clears the server, local and SSL certificates together, so a reset drops any
            // certificate that passed SetSslCertificate's checks.
            serverCert = localCert = sslCert = null;
            bytesSent2 = 0;
            mode = 3;
            connectionRole = 3;
            enabledOption = true;
            readyToSend = trusted = localOnly = false;
            internalLocalOnly = true;
            acceptAllCertificates = false;
            flagSet = true;
            pipelining = true;
            userAgent = "";
            proxyText = "";
            pendingText = null;
            useProxy = true;
            allowHandshake = true;
            auxText = "";
            auxCount3 = 0;
            sendCount = 0;
            trustedCerts = new ByteBuffer();
            textEncoding = "UTF-8";
            caBundlePaths = "/etc/ssl/ca-bundle.pem;/etc/pki/tls/certs/ca-bundle.crt;/etc/ssl/certs/ca-certificates.crt;/etc/pki/tls/cacert.pem";
            quiet = false;
        }
        /// <summary>
        /// Passes the same lock object down to the stream, so the manager and its stream share one
        /// sync root.
        /// </summary>
        public override void SetSyncRoot(object a)
        {
            base.SetSyncRoot(a);
            if (connection != null && connection != null)
            {
                connection.SetSyncRoot(a);
            }
        }
        /// <summary>
        /// An object that implements both interfaces fills both slots. One that implements neither
        /// leaves the current sinks as they are, so ClearEventSink is the way to remove them.
        /// </summary>
        public virtual void SetEventSink(object a)
        {
            if (a is IEncryptionEvents)
            {
                logger = (IEncryptionEvents)a;
            }
            if (a is ISslEvents)
            {
                eventSink = (ISslEvents)a;
            }
        }
        public virtual void ClearEventSink()
        {
            logger = null;
            eventSink = null;
        }
        /// <summary>
        /// Work for disposing runs only when a is true, but base.DisposeCore runs in both cases.
        /// </summary>
        public override void Dispose3(bool a)
        {
            if (a)
            {
                if (!IsDisposed)
                {
                    try
                    {
                        // The close is posted, not awaited, and an exception from starting it is
                        // swallowed so that disposal can continue.
                        App.Core.AsyncResultHelper.Post(CloseCoreAsync(false, false));
                    }
                    catch (Exception)
                    {
                    }
                eventQueue = null;
                }
                // The stream and a disposable negotiatedSession are disposed even when IsDisposed
                // was already true.
                if (connection != null && connection != null)
                {
                    connection.Dispose();
                }
                if (negotiatedSession is IDisposable)
                {
                    ((IDisposable)negotiatedSession).Dispose();
                }
            }
            base.DisposeCore(a);
        }
        public void SetQuiet(bool a)
        {
            quiet = a;
        }
        public bool IsQuiet()
        {
            return quiet;
        }
        public void SetCacheEnabled(bool a)
        {
            cacheEnabled = a;
        }
        public bool IsCacheEnabled()
        {
            return cacheEnabled;
        }
        public void SetUserName(string a)
        {
            userName = a;
        }
        public string GetUserName()
        {
            return userName;
        }
        public bool IsSniEnabled()
        {
            return sniEnabled;
        }
        public void SetSniEnabled(bool a)
        {
            sniEnabled = a;
        }
        /// <summary>
        /// There is no null check here. certificate starts null and ResetState clears it, so this
        /// call depends on it having been assigned first.
        /// </summary>
        public string GetCertificateSubject()
        {
            return certificate.GetSubject();
        }
        public int GetLastError()
        {
            return lastError;
        }
        /// <summary>
        /// Returns true when the line carries any one of seven SSLNegotiated* names.
        /// </summary>
        private bool HasNegotiatedInfo(ConfigLine a)
        {
            return a.HasName("SSLNegotiatedVersion") || a.HasName("SSLNegotiatedCipher") || a.HasName("SSLNegotiatedCipherEncAlg") || a.HasName("SSLNegotiatedCipherSuite") || a.HasName("SSLNegotiatedKeySize") || a.HasName("SSLNegotiatedKeyExchange") || a.HasName("SSLNegotiatedKeyExchangeSize");
        }
        /// <summary>
        /// Returns null instead of throwing when there is no stream.
        /// </summary>
        private System.Collections.Hashtable GetSocketInfo()
        {
            if (connection != null)
            {
                return connection.GetSocketInfo();
            }
            return null;
        }
        /// <summary>
        /// Like the other plain forwarders here, this one assumes the stream exists.
        /// </summary>
        internal void SetKeepAlive(bool a)
        {
            connection.SetKeepAlive(a);
        }
        internal bool IsKeepAlive()
        {
            return connection.IsKeepAlive();
        }
        internal bool IsConnectionAlive()
        {
            return connection.IsConnectionAlive();
        }
        internal void SetNoDelay(bool a)
        {
            connection.SetNoDelay(a);
        }
        /// <summary>
        /// a is the receive buffer size and b the send buffer size. Unlike its neighbours, this
        /// method does nothing when there is no stream.
        /// </summary>
        internal void SetBufferSizes(int a, int b)
        {
            if (connection != null)
            {
                connection.ReceiveBufferSize = a;
                connection.SendBufferSize = b;
            }
        }
        /// <summary>
        /// The flag is passed through to the stream unchanged, and the count comes from the stream,
        /// not from this class's own counters.
        /// </summary>
        public long GetBytesSent(bool a)
        {
            return connection.GetBytesSent(a);
        }
        public long GetBytesReceived(bool a)
        {
            return connection.GetBytesReceived(a);
        }
        public virtual void SetRetryCount(int a)
        {
            retryCount = a;
        }
        public virtual int GetRetryCount()
        {
            return retryCount;
        }
        /// <summary>
        /// User data is stored in the field lastSessionKey, and ResetState sets it back to null.
        /// </summary>
        public object GetUserData()
        {
            return lastSessionKey;
        }
        public void SetUserData(Object a)
        {
                lastSessionKey = a;
        }
        public string GetSignatureAlgorithms()
        {
            return signatureAlgorithms;
        }
        public void SetSignatureAlgorithms(string a)
        {
            signatureAlgorithms = a;
        }
        public string GetKeyExchangeAlgorithms()
        {
            return keyExchangeAlgorithms;
        }
        public void SetKeyExchangeAlgorithms(string a)
        {
            keyExchangeAlgorithms = a;
        }
        public string GetTlsSignatureSchemes()
        {
            return tlsSignatureSchemes;
        }
        public void SetTlsSignatureSchemes(string a)
        {
            tlsSignatureSchemes = a;
        }
        public string GetTlsPreferredGroups()
        {
            return tlsPreferredGroups;
        }
        public void SetTlsPreferredGroups(string a)
        {
            tlsPreferredGroups = a;
        }
        public string GetTlsGroups()
        {
            return tlsGroups;
        }
        public void SetTlsGroups(string a)
        {
            tlsGroups = a;
        }
        /// <summary>
        /// The ALPN accessors use alpnProtocols, while GetTlsApplicationData and
        /// SetTlsApplicationData use tlsAlpn. These are two separate fields.
        /// </summary>
        public string GetTlsAlpn()
        {
            return alpnProtocols;
        }
        public void SetTlsAlpn(string a)
        {
            alpnProtocols = a;
        }
        public string GetCipherAlgorithms()
        {
            return cipherAlgorithms;
        }
        public void SetCipherAlgorithms(string a)
        {
            cipherAlgorithms = a;
        }
        /// <summary>
        /// GetCipherList reads cipherListText, whereas GetCipherListValue reads cipherList. Setting
        /// one does not change the other.
        /// </summary>
        public string GetCipherList()
        {
            return cipherListText;
        }
        public void SetCipherList(string a)
        {
            cipherListText = a;
        }
        public bool IsTlsOptionSet()
        {
            return tlsOption;
        }
        public void SetTlsOption(bool a)
        {
            tlsOption = a;
        }
        public int GetMaxBufferSize()
        {
            return maxBufferSize;
        }
        public void SetMaxBufferSize(int a)
        {
            maxBufferSize = a;
        }
        public void SetAllowHandshake(bool a)
        {
            allowHandshake = a;
        }
        public bool IsAllowHandshake()
        {
            return allowHandshake;
        }
        public void SetHostName(string a)
        {
            hostName = a;
        }
        public string GetHostName()
        {
            return hostName;
        }
        public void SetKeepConnection(bool a)
        {
            connection.SetKeepConnection(a);
        }
        public bool IsKeepConnection()
        {
            return connection.IsKeepConnection();
        }
        public int GetKeepAliveInterval()
        {
            return connection.GetKeepAliveInterval();
        }
        public void SetKeepAliveInterval(int a)
        {
            connection.SetKeepAliveInterval(a);
        }
        public void SetTextEncoding(string a)
        {
            textEncoding = a;
        }
        public string GetTextEncoding()
        {
            return textEncoding;
        }
        public void SetCacheable(bool a)
        {
            cacheable = a;
        }
        public virtual bool IsCacheable()
        {
            return cacheable;
        }
        public string GetTlsApplicationData()
        {
            return tlsAlpn;
        }
        public void SetTlsApplicationData(string a)
        {
            tlsAlpn = a;
        }
        public ProtectionOptions GetTlsOptions()
        {
            return tlsOptions;
        }
        public void SetTlsOptions(ProtectionOptions a)
        {
            tlsOptions = a;
        }
        public bool IsActive()
        {
            return active;
        }
        public void SetActive(bool a)
        {
            active = a;
        }
        public bool GetSingleLineMode()
        {
            return singleLineMode;
        }
        /// <summary>
        /// This flag is stored in the field named singleLineMode, and GetSingleLineMode reads that same field.
        /// Turning it on while caching is enabled posts a flush without waiting for it. The new
        /// value reaches the live connection only when connectionState is 2; in any other state it
        /// is only stored.
        /// </summary>
        public void SetSingleLineMode(bool a)
        {
            singleLineMode = a;
            if (singleLineMode && cacheEnabled)
            {
                App.Core.AsyncResultHelper.Post(FlushAsync(false));
            }
            if (connectionState == 2)
            {
                connection.SetSecure(a);
            }
        }
        /// <summary>
        /// The state check and the write happen under the same SyncRoot lock. In any state other
        /// than 0 or 3, the method throws InvalidStateError and keeps the old value.
        /// </summary>
        public void SetPending(bool a)
        {
            lock (SyncRoot)
            {
                if (connectionState == 0 || connectionState == 3)
                {
                    logFirewallAddress = a;
                    return;
                }
                throw new PdfException(InvalidStateError, "Action impossible in control's present state.");
            }
        }
        public bool IsPending()
        {
            return logFirewallAddress;
        }
        public void SetEncoding(string a)
        {
            encoding = a;
        }
        public string GetEncoding()
        {
            return encoding;
        }
        public virtual string GetSessionId()
        {
            return sessionId;
        }
        public virtual void SetSessionId(string a)
        {
            sessionId = a;
        }
        /// <summary>
        /// Two separate fields back this value, and RequiresFallback chooses between them at each
        /// call. A value set while RequiresFallback returned true is not what IsLocalOnly returns
        /// after it starts returning false.
        /// </summary>
        public bool IsLocalOnly()
        {
            if (!RequiresFallback())
            {
                return localOnly;
            }
            return internalLocalOnly;
        }
        public void SetLocalOnly(bool a)
        {
            if (RequiresFallback())
            {
                internalLocalOnly = a;
                return;
            }
            localOnly = a;
        }
        /// <summary>
        /// Copies both fields, so the copy matches the source whichever one RequiresFallback later
        /// selects.
        /// </summary>
        public void CopyLocalOnlyFrom(ConnectionManager a)
        {
            localOnly = a.localOnly;
            internalLocalOnly = a.internalLocalOnly;
        }
        public bool IsTrusted()
        {
            return trusted;
        }
        public void SetTrusted(bool a)
        {
            trusted = a;
        }
        /// <summary>
        /// Throws ConnectedError in states 1 and 2. Setting the current value again does nothing,
        /// and OnHandshakeStarted runs only when the mode actually changes.
        /// </summary>
        public virtual void SetMode(int a)
        {
            lock (SyncRoot)
            {
                if (connectionState == 1 || connectionState == 2)
                {
                    throw new PdfException(ConnectedError, "Action impossible while connected.");
                }
                if (a != mode)
                {
                    mode = a;
                    OnHandshakeStarted();
                }
            }
        }
        public virtual int GetMode()
        {
            return mode;
        }
        /// <summary>
        /// Mode 3 counts as disabled, and any other mode counts as enabled.
        /// </summary>
        public bool IsModeEnabled()
        {
            return mode != 3;
        }
        /// <summary>
        /// Enabling switches to serverPort's current value. For example, with serverPort 0 the mode
        /// becomes 0, and with serverPort 3 enabling leaves the mode unchanged.
        /// </summary>
        public void SetModeEnabled(bool a)
        {
            if (IsModeEnabled() != a)
            {
                SetMode(a ? serverPort : 3);
            }
        }
        /// <summary>
        /// Mode 0 maps to 1 and every other mode is copied through. For example, 0 gives 1, 2 gives
        /// 2 and 3 gives 3.
        /// </summary>
        internal virtual void UpdateEffectiveTimeout()
        {
            connectionRole = ((mode == 0) ? 1 : mode);
        }
        public bool IsEnabled()
        {
            return enabledOption;
        }
        public void SetEnabled(bool a)
        {
            enabledOption = a;
        }
        public bool IsFlagSet()
        {
            return flagSet;
        }
        public void SetFlag(bool a)
        {
            flagSet = a;
        }
        public void SetPipelining(bool a)
        {
            pipelining = a;
        }
        public bool IsPipelining()
        {
            return pipelining;
        }
        public bool IsReadyToSend()
        {
            return readyToSend;
        }
        public void SetReadyToSend(bool a)
        {
            readyToSend = a;
        }
        public virtual void SetServerCertificate(Certificate2 a)
        {
            serverCert = a;
        }
        public virtual Certificate2 GetServerCertificate()
        {
            return serverCert;
        }
        public Certificate2 GetCurrentServerCertificate()
        {
            return serverCert;
        }
        public virtual Certificate2 GetSslCertificate()
        {
            return sslCert;
        }
        public int GetSslProvider()
        {
            return sslProvider;
        }
        /// <summary>
        /// The checks run in order. Passing the current value returns at once. Then 1 is rejected
        /// while the process-wide flag is off, and finally anything outside 0 to 2 is rejected. For
        /// example, 1 with UsePlatformSecurityApi false throws the compatibility error, and 3
        /// throws the range error.
        /// </summary>
        public void SetSslProvider(int a)
        {
            if (a == sslProvider)
            {
                return;
            }
            if (!SecurityProviderBase.UsePlatformSecurityApi && a == 1)
            {
                throw new PdfException(202, "The value set for SSLProvider is not compatible with the value set for UseInternalSecurityAPI");
            }
            if (a < 0 || a > 2)
            {
                throw new PdfException(202, "Invalid value for SSLProvider");
            }
            sslProvider = a;
        }
        /// <summary>
        /// A null certificate skips all checks and clears sslCert. A non-null one must pass each
        /// check in turn, and on the first failure the method throws and sslCert keeps its old
        /// value.
        /// </summary>
        public virtual void SetSslCertificate(Certificate2 a)
        {
            if (a != null)
            {
                if (!a.HasPrivateKey())
                {
                    throw new PdfException(NoPrivateKeyError, "SSLCert must have a private key.");
                }
                if (a.IsEdDsaStore())
                {
                    throw new PdfException(ErrorPlatformUnavailable, "PKCS11 certificates are not yet supported for this operation.");
                }
                if (!a.UseInternalApi() && a.GetNativeHandle() == IntPtr.Zero)
                {
                    throw new PdfException(NoCertificateError, "SSLCert must have an X509 certificate.");
                }
            }
            sslCert = a;
        }
        /// <summary>
        /// The value is normalized before it is stored, under SyncRoot.
        /// </summary>
        public void SetSslProviderName(string a)
        {
            lock (SyncRoot)
            {
                sslProviderName = StringUtil.Normalize(a);
            }
        }
        /// <summary>
        /// The wildcard "*" maps to a fixed provider name, and any other stored name is returned as
        /// is.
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
        /// Names are compared without regard to case. "Internal" turns off a static flag, which
        /// changes every instance in the process. "InternalThisInstance" changes only this
        /// instance, through SetFlagBit. Any other name turns the static flag back on and stores
        /// the name. The nested lock in SetSslProviderName is re-entered on the same thread, so it
        /// does not block.
        /// </summary>
        public void SetSslProviderByName(string a)
        {
            lock (SyncRoot)
            {
                if (StringUtil.EqualsIgnoreCase(a, "Internal"))
                {
                    SecurityProviderBase.UsePlatformSecurityApi = false;
                    return;
                }
                if (StringUtil.EqualsIgnoreCase(a, "InternalThisInstance"))
                {
                    SetFlagBit(true);
                    return;
                }
                SecurityProviderBase.UsePlatformSecurityApi = true;
                SetSslProviderName(a);
            }
        }
        /// <summary>
        /// While RequiresFallback is true, "Internal" is reported whatever name is stored.
        /// </summary>
        public string GetSslProviderDescription()
        {
            if (RequiresFallback())
            {
                return "Internal";
            }
            return GetSslProviderName();
        }
        /// <summary>
        /// The flag is stored in acceptAllCertificates and returned unchanged by
        /// IsCertificateValidation.
        /// </summary>
        public void SetCertificateValidation(bool a)
        {
            acceptAllCertificates = a;
        }
        public bool IsCertificateValidation()
        {
            return acceptAllCertificates;
        }
        /// <summary>
        /// The base implementation does nothing and IsCertificateRequired returns false. Subclasses
        /// override these to take part in certificate requests.
        /// </summary>
        public virtual void OnCertificateRequest(bool a)
        {
        }
        public virtual bool IsCertificateRequired()
        {
            return false;
        }
        public virtual Certificate2 GetClientCertificate()
        {
            return clientCert;
        }
        public void SetTimeout(int a)
        {
            timeout = a;
        }
        public int GetTimeout()
        {
            return timeout;
        }
        /// <summary>
        /// The stored list is filtered only when RequiresFallback and UseFipsCompliantApi are both
        /// true. In every other case it is returned as stored.
        /// </summary>
        public string GetCipherListValue()
        {
            if (!RequiresFallback() || !SecurityProviderBase.UseFipsCompliantApi)
            {
                return cipherList;
            }
            return CipherSuite.FilterSuiteNames(cipherList);
        }
        public void SetCipherListValue(string a)
        {
            cipherList = a;
        }
        /// <summary>
        /// Both bits of the 12288 mask must be present to set the value 2 in StateFlags. For
        /// example, 12288 or 16383 sets it, while 4096 alone clears it. The -3 mask clears only
        /// that bit and leaves the others.
        /// </summary>
        public void SetSslOptions(int a)
        {
            if ((a & 12288) == 12288)
            {
                StateFlags |= 2;
            }
            else
            {
                StateFlags &= -3;
            }
            sslOptions = a;
        }
        public int GetSslOptions()
        {
            return sslOptions;
        }
        public void SetLocalPort2(int a)
        {
            localPort2 = a;
        }
        public int GetLocalPort2()
        {
            return localPort2;
        }
        /// <summary>
        /// Any exception from CFLib, including one from loading it, is reported as false.
        /// </summary>
        public static bool IsCfAvailable()
        {
            try
            {
                return CFLib.IsCFAvailable();
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Exceptions are swallowed and the method returns normally, so b and c should hold
        /// fallback values before the call.
        /// </summary>
        public static void GetMacProxy(string a, ref string b, ref int c)
        {
            try
            {
                CFLib.GetMacProxy(a, ref b, ref c);
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Both the result and the value written to b come straight from
        /// NetworkInterop.TryGetCipherName.
        /// </summary>
        public static bool TryGetUInt(string a, ref uint b)
        {
            return NetworkInterop.TryGetCipherName(a, ref b);
        }
        public SessionCache GetProxySettings2()
        {
            return proxySettings;
        }
        public void SetProxySettings(SessionCache a)
        {
            proxySettings = a;
        }
        /// <summary>
        /// Allowed only in state 0, and otherwise throws InvalidStateError. The socket goes
        /// straight to the stream, and remoteHost and remotePort are not refreshed from it.
        /// </summary>
        public virtual void AttachSocket(Socket a)
        {
            lock (SyncRoot)
            {
                if (connectionState != 0)
                {
                    throw new PdfException(InvalidStateError, "Action impossible in control's present state.");
                }
                connection.AttachSocket(a);
            }
        }
    }
}

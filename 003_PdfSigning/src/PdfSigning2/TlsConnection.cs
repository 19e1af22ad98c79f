/*
 * Implements both ends of a TLS connection, from SSL 3.0 through TLS 1.3: it parses and builds
 * handshake messages, derives keys, and protects and unprotects records. Bytes from the network
 * enter through WriteBytes. ExtractRecord cuts them into records, DecryptRecord opens protected
 * ones, and ProcessRecord dispatches each to the alert, change-cipher-spec, handshake or
 * application-data handler. Outgoing application bytes from WriteBytesAt are fragmented, sealed
 * and handed to the hash engine, which serves as the transport. The integer state field decides
 * which handshake message is accepted next; pendingParams collects the negotiation in progress
 * while currentParams holds the keys in use. SetHashHandler must be called first: it attaches the
 * transport and, for a client, sends the first ClientHello.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using App.CertificateStorage;

namespace PdfSigning2
{
    /// <summary>
    /// One instance serves one connection and one side, fixed by the constructor. Through
    /// IPdfStream, callers push received bytes in with WriteBytes, push application bytes out with
    /// WriteBytesAt, and pull decrypted bytes with ReadBytes. The many Set methods only store
    /// configuration, and they must run before SetHashHandler starts the handshake.
    /// </summary>
    internal class TlsConnection : IPdfStream
    {
        /// <summary>
        /// HelloRequestType through StateConnected repeat the literal values the state field takes.
        /// 0 means a client is waiting for ServerHello, 1 follows a TLS 1.2 ServerHello, and 2
        /// means a server is waiting for ClientHello. 3 and 4 surround the certificate exchange
        /// (certificate expected, then CertificateVerify expected), and 8 is set once a Finished
        /// message may arrive.
        /// </summary>
        public const int HelloRequestType = 0;
        public const int ClientHelloType = 1;
        public const int ServerHelloType = 2;
        public const int StateWaitServerFinished = 3;
        public const int StateCertificateRequested = 4;
        public const int StateConnected = 8;
        /// <summary>
        /// AlertUnexpectedMessage (10) is also the state CompleteHandshake sets when a handshake
        /// finishes. AlertBadRecordMac (20) is also the state for a closed connection, the content
        /// type passed by SendChangeCipherSpec, and the handshake type passed by SendFinished.
        /// IsHandshakeInProgress treats every state other than these two as still negotiating.
        /// </summary>
        public const int AlertUnexpectedMessage = 10;
        public const int AlertBadRecordMac = 20;

        /// <summary>
        /// ProcessServerHello13 sets 30 once TLS 1.3 handshake keys are installed.
        /// ProcessEncryptedExtensions then moves to StateWaitCertificate (31), which
        /// ProcessCertificate13 and ProcessCertificateRequest13 require, or straight to 8 for a
        /// resumed session.
        /// </summary>
        public const int StateWaitServerHello = 30;
        public const int StateWaitCertificate = 31;
        /// <summary>
        /// Besides being the length of session ids and hello randoms, the value 32 is the state a
        /// TLS 1.3 server uses while it accepts early data, until EndOfEarlyData moves it to 8.
        /// </summary>
        public const int SessionIdLength = 32;

        public const int MaxRecordLength = 16384; // max fragment size for output
        public const int ExtendedRecordLimit = 19456; // max input buffer size
        /// <summary>
        /// These are error codes carried by EngineException. HandshakeFailureCode covers protocol
        /// violations, IllegalParameterCode covers unsupported parameters, and the two certificate
        /// codes cover chain and verification problems; VerifyCertificate treats a result of 280 as
        /// fatal at once. DecodeErrorCode covers records that are malformed or fail to decrypt.
        /// </summary>
        public const int HandshakeFailureCode = 276;
        public const int IllegalParameterCode = 278;
        public const int CertificateChainErrorCode = 279;
        public const int CertificateVerifyErrorCode = 280;
        public const int DecodeErrorCode = 286;
        /// <summary>
        /// The value 12 is passed to CreateHandshakeHeader as the ServerKeyExchange message type,
        /// matching the case 12 that ProcessHandshakeMessage sends to ProcessServerKeyExchange.
        /// </summary>
        public const int HandshakeHeaderSize = 12;

        /// <summary>
        /// This is the length in bytes of every master secret and of the random pre-master secret
        /// made for RSA key exchange. Its value 48 is also the SSL 3.0 bit mask that HasSsl3Flag
        /// tests.
        /// </summary>
        public const int MasterSecretLength = 48;

        /// <summary>
        /// The next four constants, together with MasterSecretLength, are two-bit masks over
        /// enabledProtocols: 48 covers bits 4–5, 192 bits 6–7, 768 bits 8–9, 3072 bits 10–11 and
        /// 12288 bits 12–13. The Has…Flag methods pair each mask with one protocol version.
        /// </summary>
        public const int Tls12MaskBits = 192;
        public const int Ssl3Version = 768;
        public const int Tls12Flags = 3072;
        public const int Tls13Flags = 12288;

        /// <summary>
        /// This is the default TLS 1.2 signature_algorithms text, as hash-signature pairs.
        /// ParseSignatureAlgorithms turns each pair into two bytes, and
        /// ValidateTls12SignatureAlgorithms accepts only pairs made of the same words.
        /// </summary>
        public const string LegacySignatureAlgorithmList = "sha512-ecdsa,sha512-rsa,sha512-dsa,sha384-ecdsa,sha384-rsa,sha384-dsa,sha256-ecdsa,sha256-rsa,sha256-dsa,sha224-ecdsa,sha224-rsa,sha224-dsa,sha1-ecdsa,sha1-rsa,sha1-dsa";

        /// <summary>
        /// Every TLS 1.3 signature scheme name this class accepts; ValidateTls13SignatureAlgorithms
        /// checks configured text against this string.
        /// </summary>
        public const string Tls13SignatureAlgorithmList = "rsa_pss_sha256,rsa_pss_sha384,rsa_pss_sha512,rsa_pkcs1_sha256,rsa_pkcs1_sha384,rsa_pkcs1_sha512,ecdsa_secp256r1_sha256,ecdsa_secp384r1_sha384,ecdsa_secp521r1_sha512,ed25519,ed448";

        /// <summary>
        /// Group names that ValidateSupportedGroups allows for TLS 1.2 configuration.
        /// </summary>
        public const string Tls12SupportedGroupList = "ecdhe_secp256r1,ecdhe_secp384r1,ecdhe_secp521r1";

        /// <summary>
        /// Group names allowed for TLS 1.3. The list also limits which group a server's
        /// HelloRetryRequest may ask for.
        /// </summary>
        public const string AllSupportedGroupList = "ecdhe_x25519,ecdhe_x448,ecdhe_secp256r1,ecdhe_secp384r1,ecdhe_secp521r1,ffdhe_2048,ffdhe_3072,ffdhe_4096,ffdhe_6144,ffdhe_8192";

        /// <summary>
        /// These groups are the ones permitted in FIPS mode. With PdfConstants.FipsMode set,
        /// configured group names not found in this text are skipped, both when a client offers TLS
        /// 1.3 groups and when a server accepts them.
        /// </summary>
        public const string DefaultGroupList = "ecdhe_secp256r1,ecdhe_secp384r1,ecdhe_secp521r1,ffdhe_2048,ffdhe_3072,ffdhe_4096,ffdhe_6144,ffdhe_8192";

        /// <summary>
        /// Default for preferredGroups: the groups for which a TLS 1.3 client generates key shares
        /// up front. Other configured groups are only listed in supported_groups.
        /// </summary>
        public const string PreferredGroupList = "ecdhe_x25519,ecdhe_secp256r1,ecdhe_secp384r1,ffdhe_2048,ffdhe_3072";

        private const long MaxContentLength = 1073741824; // max Content-Length

        /// <summary>
        /// SavePending sets this to the unconsumed tail of the input. WriteBytes and
        /// ProcessRawBytes prepend it, under readLock, to the next chunk they receive. It is null
        /// when nothing is left over.
        /// </summary>
        private byte[] pendingInput; // accumulates handshake fragments
        /// <summary>
        /// pendingParams is created at each hello and filled as messages arrive.
        /// ProcessChangeCipherSpec, SendChangeCipherSpec, DeriveHandshakeSecrets and
        /// ProcessServerHello promote or copy it into currentParams, whose read and write states
        /// protect records. While currentParams is null, SendRecordFragment sends in the clear.
        /// </summary>
        private SecurityParameters currentParams;  // current handshake state
        private SecurityParameters pendingParams;  // pending handshake state
        /// <summary>
        /// Handlers compare this against the numeric codes above before doing anything else, and
        /// call UnexpectedMessage when a message arrives out of order.
        /// </summary>
        private int state;   // current connection state

        /// <summary>
        /// True from an accepted renegotiation ClientHello until the following CompleteHandshake.
        /// While it is set, WriteBytesAt and SendApplicationData keep sending instead of waiting
        /// for the handshake to end.
        /// </summary>
        private bool renegotiating;
        /// <summary>
        /// The transcript is reset by each fresh hello and replaced by a synthetic hash message
        /// after a HelloRetryRequest. CompleteHandshake sets it to null, so every transcript-based
        /// computation must run before that point.
        /// </summary>
        private PacketBuffer handshakeMessages; // all handshake messages

        /// <summary>
        /// Set through SetCompressed. On the server it triggers a CertificateRequest, takes part in
        /// suite selection, and makes a handshake fail when the client sends no certificate.
        /// </summary>
        private bool requireClientCertificate;
        private Certificate2 localCertificate;
        private CachedSession session;
        /// <summary>
        /// Set through SetStreamEnabled. When false, ProcessCertificate stops reading after the
        /// first certificate in the peer's list.
        /// </summary>
        private bool readFullChain;
        private bool resumed;
        private SessionCache sessionCache;
        private bool isClient = true;
        /// <summary>
        /// writeLock serializes outgoing application writes. readLock guards only the merge of
        /// pendingInput with new bytes, so record processing itself runs outside any lock.
        /// </summary>
        private object writeLock = new object();
        private object readLock = new object();
        /// <summary>
        /// Whether renegotiation_info is in use. A client starts from renegotiationAllowed; a
        /// server turns it on when the ClientHello carries the extension or the suite value 255.
        /// </summary>
        private bool secureRenegotiation;
        private string hostName;
        /// <summary>
        /// Non-null only between BeginBuffering and FlushBuffered. While set, WriteRaw appends to
        /// it, so a whole flight of handshake records leaves in one write.
        /// </summary>
        private PacketBuffer outputBuffer;
        /// <summary>
        /// Holds decrypted application bytes that the hash engine has not yet accepted. ReadBytes
        /// and IsOpen read it, and DrainPendingData empties it before a close.
        /// </summary>
        private byte[] pendingAppData;
        private bool resumptionEnabled = true;
        /// <summary>
        /// Holds the start of a handshake message that runs past the end of its record.
        /// ProcessRecord joins it to the next record's body before dispatching.
        /// </summary>
        private byte[] partialHandshake;
        /// <summary>
        /// Set through SetStreamLength. Each protocol version has a two-bit field, and the default
        /// 65535 enables every field.
        /// </summary>
        private int enabledProtocols = 65535;
        /// <summary>
        /// Passed to certificate chain building. If bit 0x80000000 is set, VerifyCertificate skips
        /// the host-name check.
        /// </summary>
        private int validationFlags;
        private bool allowWeakCiphers = false;
        private bool traceEnabled;
        private bool logEnabled;
        /// <summary>
        /// True once TLS 1.3 is chosen. It changes record framing, the AEAD nonce and additional
        /// data, which Finished path runs, and how the summary in CompleteHandshake names the key
        /// exchange.
        /// </summary>
        private bool isTls13;
        /// <summary>
        /// The age value the client writes into its pre_shared_key identity; PreparePskBinder loads
        /// it from the cached session.
        /// </summary>
        private long ticketAge;
        /// <summary>
        /// The server-side ticket state recovered by FindPsk; null when no offered PSK matched.
        /// </summary>
        private SessionStateProtector resumedState;
        /// <summary>
        /// Set only when a PSK was accepted, the client sent early_data, and the ticket allowed it.
        /// It adds early_data to EncryptedExtensions and makes the server read early data before
        /// EndOfEarlyData.
        /// </summary>
        private bool earlyDataAccepted;
        /// <summary>
        /// Turned on when the peer lists extension 23 and sessionOptions.isEnabled is set.
        /// ComputeTlsMasterSecret then hashes the transcript instead of using the two randoms.
        /// </summary>
        private bool extendedMasterSecret;
        /// <summary>
        /// Kept so DeriveHandshakeSecrets can hash its extraData, the raw ClientHello bytes, for
        /// the early traffic secret.
        /// </summary>
        private ClientHello receivedClientHello;
        /// <summary>
        /// Stored in upper case; CipherSuite uses it to choose which suites are offered and
        /// accepted. SetStreamName maps null or empty text to "*".
        /// </summary>
        private string cipherFilter = "*";
        protected internal EngineException fatalError; // last exception
        /// <summary>
        /// Every byte leaving the connection passes through its ProcessHashRange, and every
        /// decrypted application byte through ComputeHashSlice. Most send paths write nothing when
        /// it is null.
        /// </summary>
        private IHashEngine hashEngine; // TLS record layer

        private bool renegotiationAllowed = true;
        /// <summary>
        /// Receives status text and server-certificate decisions. If the same object is a
        /// PdfConstants it also gets status lines, and if it is a SecureTcpClient it gets the
        /// handshake result.
        /// </summary>
        private ISslEvents events;

        /// <summary>
        /// On the server side, receives the connection request and the client-certificate decision.
        /// </summary>
        private IEncryptionSink encryptionSink;

        private string tls12SignatureAlgorithms = "sha512-ecdsa,sha512-rsa,sha512-dsa,sha384-ecdsa,sha384-rsa,sha384-dsa,sha256-ecdsa,sha256-rsa,sha256-dsa,sha224-ecdsa,sha224-rsa,sha224-dsa,sha1-ecdsa,sha1-rsa,sha1-dsa";

        /// <summary>
        /// Comma-separated ALPN names the client offers. negotiatedProtocols below holds what the
        /// peer selected.
        /// </summary>
        private string applicationProtocols = "";

        private string negotiatedProtocols = "";

        /// <summary>
        /// Passed to the finite-field Diffie-Hellman key generator when a TLS 1.2 server builds
        /// ServerKeyExchange.
        /// </summary>
        private int ephemeralKeySize = 2048;

        private string tls12SupportedGroups = "ecdhe_secp256r1,ecdhe_secp384r1,ecdhe_secp521r1";

        private bool serverNameEnabled = true;
        private bool sendCustomExtension;

        /// <summary>
        /// Text passed to CertificateStore.LoadFromBase64 by SendCertificate and SendCertificate13,
        /// to supply extra certificates for building the local chain.
        /// </summary>
        private string certificateChainPath = "";

        /// <summary>
        /// Set through SetStreamTag and handed to chain validation in VerifyCertificate.
        /// </summary>
        private string extraCertificates = "";

        /// <summary>
        /// When non-empty, WriteKeyLog appends each derived secret to this file.
        /// </summary>
        private string keyLogFile = "";

        /// <summary>
        /// Text descriptions of the signature each side used, shown in the TLS 1.2 summary that
        /// CompleteHandshake builds.
        /// </summary>
        private string remoteSignatureScheme = "";

        private string localSignatureScheme = "";

        /// <summary>
        /// Its fields control several features: isEnabled turns on extended master secret, limit
        /// sets early data in issued tickets, isLenient reports non-resumed sessions as errors, and
        /// GetFlags and checksum feed revocation checking in VerifyCertificate.
        /// </summary>
        private CodecOptions sessionOptions = new CodecOptions();

        /// <summary>
        /// The suite ids sent in the last ClientHello; ProcessServerHello13 rejects any server
        /// choice outside them.
        /// </summary>
        private int[] offeredCipherSuites = new int[0];

        private string tls13SignatureAlgorithms = "rsa_pss_sha256,rsa_pss_sha384,rsa_pss_sha512,rsa_pkcs1_sha256,rsa_pkcs1_sha384,rsa_pkcs1_sha512,ecdsa_secp256r1_sha256,ecdsa_secp384r1_sha384,ecdsa_secp521r1_sha512,ed25519,ed448";

        private string tls13SupportedGroups = "ecdhe_x25519,ecdhe_x448,ecdhe_secp256r1,ecdhe_secp384r1,ecdhe_secp521r1,ffdhe_2048,ffdhe_3072,ffdhe_4096,ffdhe_6144,ffdhe_8192";

        private string preferredGroups = "ecdhe_x25519,ecdhe_secp256r1,ecdhe_secp384r1,ffdhe_2048,ffdhe_3072";

        /// <summary>
        /// Key exchange objects whose public values went into the TLS 1.3 key_share extension.
        /// ProcessServerHello13 keeps the one whose group the server answered with, so the private
        /// keys must survive until then.
        /// </summary>
        private ObjectList clientKeyShares = new ObjectList();

        /// <summary>
        /// Group ids written in supported_groups. SendClientHello13 clears this list and
        /// clientKeyShares together before each new hello.
        /// </summary>
        private ObjectList clientGroups = new ObjectList();

        /// <summary>
        /// Starts empty. PreparePskBinder first sets it to a zero-filled placeholder of digest
        /// size, so the test ClientHello has its final length, and then to the computed binder.
        /// </summary>
        private byte[] pskBinder = PdfConstants.EmptyBytes;
        /// <summary>
        /// Index of the client's PSK identity that the server accepted, echoed in ServerHello; -1
        /// means none.
        /// </summary>
        private int selectedPskIndex = -1;
        /// <summary>
        /// Inputs to the PSK derivation in DeriveHandshakeSecrets. The server takes the secret from
        /// the ticket state and leaves the nonce empty; the client takes both from its cached
        /// session.
        /// </summary>
        private byte[] resumptionSecret = PdfConstants.EmptyBytes;
        private byte[] resumptionNonce = PdfConstants.EmptyBytes;
        /// <summary>
        /// Raw, already encoded extension bytes appended unchanged to a TLS 1.2 ClientHello.
        /// </summary>
        private byte[] extraExtensions = PdfConstants.EmptyBytes;
        /// <summary>
        /// TLS 1.3 traffic secrets from DeriveHandshakeSecrets and DeriveApplicationSecrets,
        /// exposed through the getters below.
        /// </summary>
        private byte[] clientHandshakeSecret;
        private byte[] serverHandshakeSecret;
        private byte[] clientApplicationSecret;
        private byte[] serverApplicationSecret;
        private string certStoreName = "";
        /// <summary>
        /// Filled by CompleteHandshake and FireServerAuthentication with the negotiated version,
        /// cipher, key sizes and key exchange names.
        /// </summary>
        private Hashtable attributes = new Hashtable(6);
        /// <summary>
        /// Finished verify data from the last handshake, used by renegotiation_info. On a new
        /// connection both are empty, which a server answers with an empty extension.
        /// </summary>
        private byte[] clientVerifyData = PdfConstants.EmptyBytes;

        private byte[] serverVerifyData = PdfConstants.EmptyBytes;

        /// <summary>
        /// Body of extension 57. It is sent in a ClientHello when sendCustomExtension is set, and
        /// filled from a received EncryptedExtensions.
        /// </summary>
        private byte[] customExtensionData;

        private bool validateCertificate = true;

        /// <summary>
        /// a chooses the side (true for client) and b the validation flags for chain building.
        /// Nothing is sent until SetHashHandler runs.
        /// </summary>
        public TlsConnection(bool a, int b)
        {
            isClient = a;
            validationFlags = b;
        }

        public void SetValidateCertificate(bool a)
        {
            validateCertificate = a;
        }

        public bool IsServer()
        {
            return isClient;
        }

        public void SetTraceEnabled(bool a)
        {
            traceEnabled = a;
        }

        /// <summary>
        /// Sets the certificate and key used for this side's Certificate message and signatures. A
        /// server needs it non-null, because ProcessClientHello reads its store fields before
        /// selecting a suite.
        /// </summary>
        public void SetStreamFilter(Certificate2 a)
        {
            localCertificate = a;
        }

        public void SetCompressed(bool a)
        {
            requireClientCertificate = a;
        }

        public object GetStreamObject()
        {
            return session;
        }

        /// <summary>
        /// Only a CachedSession is stored; any other object is ignored and the previous session
        /// stays.
        /// </summary>
        public void SetStreamValue(object a)
        {
            if (a is CachedSession)
            {
                session = (CachedSession)a;
            }
        }

        public void SetStreamHandler(SessionCache a)
        {
            sessionCache = a;
        }

        public void SetStreamLength(int a)
        {
            enabledProtocols = a;
        }

        public void SetEnableServerName(bool a)
        {
            serverNameEnabled = a;
        }

        public void SetKeyLogFile(string a)
        {
            keyLogFile = a;
        }

        public bool IsServerNameEnabled()
        {
            return serverNameEnabled;
        }

        public string GetSupportedGroups12()
        {
            return tls12SupportedGroups;
        }

        public void SetSupportedGroups12(string a)
        {
            tls12SupportedGroups = a;
        }

        public string GetSignatureAlgorithms12()
        {
            return tls12SignatureAlgorithms;
        }

        public void SetSignatureAlgorithms12(string a)
        {
            tls12SignatureAlgorithms = a;
        }

        public string GetSignatureAlgorithms13()
        {
            return tls13SignatureAlgorithms;
        }

        public void SetSignatureAlgorithms13(string a)
        {
            tls13SignatureAlgorithms = a;
        }

        public string GetSupportedGroups13()
        {
            return tls13SupportedGroups;
        }

        public void SetSupportedGroups13(string a)
        {
            tls13SupportedGroups = a;
        }

        public string GetPreferredGroups()
        {
            return preferredGroups;
        }

        public void SetPreferredGroups(string a)
        {
            preferredGroups = a;
        }

        public void SetLogEnabled(bool a)
        {
            logEnabled = a;
        }

        public void SetCertificateChainPath(string a)
        {
            certificateChainPath = a;
        }

        public void SetStreamTag(string a)
        {
            extraCertificates = a;
        }

        public void SetSessionOptions(CodecOptions a)
        {
            sessionOptions = a;
        }

        public string GetApplicationProtocols()
        {
            return applicationProtocols;
        }

        public void SetApplicationProtocols(string a)
        {
            applicationProtocols = a;
        }

        public string GetNegotiatedProtocols()
        {
            return negotiatedProtocols;
        }

        public bool GetAllowWeakCiphers()
        {
            return allowWeakCiphers;
        }

        public void SetAllowWeakCiphers(bool a)
        {
            allowWeakCiphers = a;
        }

        public int GetEphemeralKeySize()
        {
            return ephemeralKeySize;
        }

        public void SetEphemeralKeySize(int a)
        {
            ephemeralKeySize = a;
        }

        public string GetCertStoreName()
        {
            return certStoreName;
        }

        public void SetCertStoreName(string a)
        {
            certStoreName = a;
        }

        public bool HasSsl3Flag()
        {
            // Tests the SSL 3.0 field, bits 4–5. For example, with enabledProtocols 3072 this
            // returns false and only HasTls12Flag returns true.
            return (enabledProtocols & MasterSecretLength) != 0;
        }

        public bool HasTls10Flag()
        {
            // Tests the TLS 1.0 field, bits 6–7 (mask 192).
            return (enabledProtocols & Tls12MaskBits) != 0;
        }

        public bool HasTls11Flag()
        {
            // Tests the TLS 1.1 field, bits 8–9 (mask 768).
            return (enabledProtocols & Ssl3Version) != 0;
        }

        public bool HasTls12Flag()
        {
            // Tests the TLS 1.2 field, bits 10–11 (mask 3072).
            return (enabledProtocols & Tls12Flags) != 0;
        }

        // TLS 1.3
        public bool HasTls13Flag()
        {
            // Tests bits 12–13. When enabledProtocols equals this mask exactly,
            // ProcessClientHello13 refuses every lower version.
            return (enabledProtocols & Tls13Flags) != 0;
        }

        /// <summary>
        /// Host name used for SNI and for the server identity check. IsHostName rejects IP
        /// literals, so those are never sent as SNI.
        /// </summary>
        public void SetStreamType(string a)
        {
            hostName = a;
        }

        public string GetHostName()
        {
            return hostName;
        }

        public string GetCipherFilter()
        {
            return cipherFilter;
        }

        public void SetStreamName(string a)
        {
            // An empty filter means every suite; the filter is stored in upper case, using
            // invariant culture.
            if (a == null || a.Length == 0)
            {
                a = "*";
            }
            cipherFilter = a.ToUpper(System.Globalization.CultureInfo.InvariantCulture);
        }

        public bool IsResumptionAllowed()
        {
            return resumptionEnabled;
        }

        public void SetStreamFlag(bool a)
        {
            resumptionEnabled = a;
        }

        public bool IsPeerCertificateRequested()
        {
            return readFullChain;
        }

        public void SetStreamEnabled(bool a)
        {
            readFullChain = a;
        }

        public void SetStreamDirty(bool a)
        {
            renegotiationAllowed = a;
        }

        public bool IsRenegotiationAllowed()
        {
            return renegotiationAllowed;
        }

        public byte[] GetExtensionsRaw()
        {
            return extraExtensions;
        }

        public void SetExtensionsRaw(byte[] a)
        {
            extraExtensions = a;
        }

        public bool IsResumed()
        {
            return resumed;
        }

        public bool IsHandshakeInProgress()
        {
            // True for every state except 10 (finished) and 20 (closed). This includes state 0
            // before SetHashHandler runs, so writers block until a handshake completes.
            return state != AlertUnexpectedMessage && (state != AlertBadRecordMac);
        }


        public object GetStreamState()
        {
            return null;
        }

        public Hashtable GetAttributes()
        {
            return attributes;
        }

        public CipherSuite GetActiveCipher()
        {
            // Throws while no keys are installed, because currentParams is still null.
            return currentParams.ReadState.cipher;
        }

        public byte[] GetNullSecret()
        {
            return null;
        }

        public byte[] GetClientHandshakeSecret()
        {
            return clientHandshakeSecret;
        }

        public byte[] GetServerHandshakeSecret()
        {
            return serverHandshakeSecret;
        }

        public byte[] GetClientApplicationSecret()
        {
            return clientApplicationSecret;
        }

        public byte[] GetServerApplicationSecret()
        {
            return serverApplicationSecret;
        }

        public void SetSendCustomExtension(bool a)
        {
            sendCustomExtension = a;
        }

        public byte[] GetCustomExtensionData()
        {
            return customExtensionData;
        }

        public void SetCustomExtensionData(byte[] a)
        {
            customExtensionData = a;
        }

        /// <summary>
        /// Attaches the transport and starts a fresh negotiation. Both parameter sets and the
        /// negotiated extras are cleared. A client then sends its first hello at once, while a
        /// server only enters state 2 to wait for one. Any failure, including one while building
        /// the ClientHello, goes through ReportError before being rethrown as EngineException, so
        /// listeners see it even if the caller swallows the exception.
        /// </summary>
        public void SetHashHandler(IHashEngine a)
        {
            hashEngine = a;
            try
            {
                currentParams = null;
                pendingParams = null;
                negotiatedProtocols = "";
                extendedMasterSecret = false;
                renegotiating = false;
                remoteSignatureScheme = localSignatureScheme = "";
                if (isClient)
                {
                    // A client offers renegotiation_info only when renegotiation is allowed; a
                    // server decides later from the ClientHello it receives.
                    secureRenegotiation = renegotiationAllowed;
                    StartClientHandshake();
                }
                else
                {
                    secureRenegotiation = false;
                    state = 2;
                }
            }
            catch (Exception e)
            {
                ReportError(e);
                throw new EngineException(e);
            }
        }

        /// <summary>
        /// Closes in two steps. The first call sends a warning-level close_notify, ignoring send
        /// errors because the peer may already be gone, and moves to state 20. A second call, made
        /// when the state is already 20, detaches the hash engine so nothing more is written.
        /// </summary>
        public void FlushStream()
        {
            if (state != AlertBadRecordMac)
            {
                try
                {
                    SendCloseNotify();
                }
                catch (Exception)
                {
                }
                state = AlertBadRecordMac;
            }
            else
            {
                hashEngine = null;
            }
        }

        public bool IsOpen()
        {
            // True while decrypted application data is waiting to be read.
            return pendingAppData != null;
        }

        /// <summary>
        /// Copies buffered decrypted bytes into a from offset b: at most c bytes and never past the
        /// end of the array. Example: with 100 bytes pending, c = 40 and room for 60, it copies 40
        /// and keeps the other 60. Taking all 100 sets the buffer to null, so IsOpen turns false.
        /// The buffer must be non-null, so callers check IsOpen first.
        /// </summary>
        public int ReadBytes(byte[] a, int b, int c)
        {
            c = Math.Min(a.Length - b, c);
            c = Math.Min(pendingAppData.Length, c);
            ArrayUtil.Copy(pendingAppData, 0, a, b, c);
            if (c < pendingAppData.Length)
            {
                pendingAppData = StringHelper.SubArray(pendingAppData, c, pendingAppData.Length - c);
            }
            else
            {
                pendingAppData = null;
            }
            return c;
        }

        /// <summary>
        /// Entry point for bytes received from the network. Under readLock, the partial record left
        /// by the previous call is prepended. ProcessRecords then runs outside the lock and may
        /// send replies. A zero-length call does nothing. Every failure is reported and rethrown as
        /// EngineException.
        /// </summary>
        public void WriteBytes(byte[] a, int b, int c)
        {
            if (c == 0)
            {
                return;
            }
            Exception e = null;
            PacketBuffer f = null;
            lock (readLock)
            {
                int length = (pendingInput != null) ? pendingInput.Length : 0;
                f = new PacketBuffer(length + c);
                if (length > 0)
                {
                    f.WriteBytes(pendingInput);
                }
                f.WriteRange(a, b, c);
            }
            try
            {
                ProcessRecords(f);
            }
            catch (Exception exception)
            {
                e = exception;
            }
            if ((object)e != null)
            {
                ReportError(e);
                if ((object)e is EngineException)
                {
                    throw (EngineException)(object)e;
                }
                throw new EngineException(e);
            }
            // A close_notify in this input moved the state to 20; the hash engine is then told
            // through SetHashEnabled(true).
            if (state == AlertBadRecordMac && hashEngine != null)
            {
                hashEngine.SetHashEnabled(true);
            }
        }

        /// <summary>
        /// Entry point for application bytes to send; d is passed on to SendApplicationData. After
        /// close (state 20) the bytes go to the hash engine unchanged. Otherwise the caller waits
        /// while a handshake runs, unless it is a renegotiation, and the data is then fragmented
        /// and encrypted under writeLock so concurrent writers cannot interleave records.
        /// </summary>
        public void WriteBytesAt(byte[] a, int b, int c, int d)
        {
            lock (writeLock)
            {
                if (state == AlertBadRecordMac && hashEngine != null)
                {
                    hashEngine.ProcessHashRange(a, b, c, d, c);
                    return;
                }
                // The loop exits only when another path moves the state to 10 or 20 or sets
                // renegotiating; WaitForData itself changes none of these.
                while (IsHandshakeInProgress() && !renegotiating)
                {
                    WaitForData();
                }
                try
                {
                    SendApplicationData(a, b, c, d);
                }
                catch (Exception exception)
                {
                    ReportError(exception);
                    if ((object)exception is EngineException)
                    {
                        throw;
                    }
                    throw new EngineException(exception);
                }
            }
        }

        /// <summary>
        /// One object may implement both interfaces and is then stored in both fields; an object
        /// implementing neither is ignored.
        /// </summary>
        public void SetStreamMeta(object a)
        {
            if (a is ISslEvents)
            {
                events = (ISslEvents)a;
            }
            if (a is IEncryptionSink)
            {
                encryptionSink = (IEncryptionSink)a;
            }
        }

        /// <summary>
        /// Reports a non-fatal problem. The code and text go to the hash engine as an
        /// EngineException, and to the status line when the events object is also a PdfConstants
        /// listener. Processing continues.
        /// </summary>
        private void ReportWarning(int a, string b)
        {
            if (hashEngine != null)
            {
                hashEngine.SetHashAlgorithm(new EngineException(a, b));
            }
            if (events != null)
            {
                PdfConstants listener = (object)events as PdfConstants;
                if (listener != null)
                {
                    listener.OnStatusLine(a, b);
                }
            }
        }

        /// <summary>
        /// Central error reporting, used by every public entry point. Exceptions that are not
        /// EngineException are wrapped, so the hash engine and the status listener always get a
        /// code. Unless a handshake had already completed (state 10), the failure is also delivered
        /// as the handshake result through NotifyHandshakeComplete, which finalizes the hash
        /// engine.
        /// </summary>
        private void ReportError(Exception a)
        {
            EngineException error;
            if ((object)a is EngineException)
            {
                error = (EngineException)(object)a;
            }
            else
            {
                error = new EngineException(a);
            }
            if (hashEngine != null)
            {
                hashEngine.SetHashAlgorithm(error);
            }
            if (events != null)
            {
                PdfConstants listener = (object)events as PdfConstants;
                if (listener != null)
                {
                    listener.OnStatusLine(error.GetCode(), a.Message);
                }
            }
            if (state != AlertUnexpectedMessage)
            {
                NotifyHandshakeComplete(error);
            }
        }

        private void FireStatus(string a)
        {
            if (events != null)
            {
                events.FireSSLStatus(a);
            }
        }

        /// <summary>
        /// The one-element bool array is an in/out slot. It starts true only when validation
        /// returned ValidationOk, and the handler may change it to accept or reject the
        /// certificate. A non-OK code is prefixed to the message in hex. Before asking, the
        /// negotiated key exchange name is stored, taken from the TLS 1.3 group or the TLS 1.2
        /// suite. Without an events object the certificate is accepted.
        /// </summary>
        private bool FireServerAuthentication(byte[] a, Certificate2 b, uint c, string d)
        {
            if (events != null)
            {
                string keyExchange = isTls13 ? TlsConstants.GetGroupName(currentParams.KeyExchange.GetGroupId()) : pendingParams.ReadState.cipher.GetKeyExchangeName();
                SystemUtilities.SetSynchronized(attributes, "SSLNegotiatedKeyExchange", keyExchange);
                bool[] array = new bool[] { (c == TlsConstants.ValidationOk) };
                if (c != TlsConstants.ValidationOk)
                {
                    d = "[" + StringHelper.ToHex((int)c) + "] " + d;
                }
                events.FireSSLServerAuthentication(a, b.GetSubjectDn(), b.GetIssuerDn(), d, array);
                return array[0];
            }
            return true;
        }

        /// <summary>
        /// Delivers the handshake result: null for success, the error otherwise. Only a
        /// SecureTcpClient events object is notified, and the error is kept in fatalError for it.
        /// The hash engine, when present, is always finalized.
        /// </summary>
        private void NotifyHandshakeComplete(EngineException a)
        {
            if (events != null && (object)events is SecureTcpClient)
            {
                SecureTcpClient client = (SecureTcpClient)(object)events;
                fatalError = a;
                client.OnSslHandshakeComplete(a);
            }
            if (hashEngine != null)
            {
                hashEngine.FinalizeHash();
            }
        }

        /// <summary>
        /// Lets the encryption sink see the client's suites and signature schemes, and replace the
        /// server certificate. The one-element arrays carry store type, store name, password and
        /// subject in and out.
        /// </summary>
        private void FireConnectionRequest(string a, string b, int[] c, string[] d, string[] e, string[] f)
        {
            if (encryptionSink != null)
            {
                encryptionSink.SetPermissions("", a, b, c, d, e, f);
            }
        }

        /// <summary>
        /// Server-side counterpart of FireServerAuthentication. The encryption sink may overrule
        /// the validation result through the bool slot, and with no sink the client certificate is
        /// accepted.
        /// </summary>
        private bool FireClientAuthentication(byte[] a, Certificate2 b, uint c, string d)
        {
            if (encryptionSink != null)
            {
                bool[] array = new bool[] { c == TlsConstants.ValidationOk };
                if (c != TlsConstants.ValidationOk)
                {
                    d = "[" + StringHelper.ToHex((int)c) + "] " + d;
                }
                encryptionSink.EncryptDocument("", a, b.GetSubjectDn(), b.GetIssuerDn(), d, array);
                return array[0];
            }
            return true;
        }

        /// <summary>
        /// Called inside busy-wait loops. It only asks the hash engine to reset, and does nothing
        /// when no events object is attached.
        /// </summary>
        private void WaitForData()
        {
            if (events != null)
            {
                hashEngine.ResetHash();
            }
        }

        /// <summary>
        /// Starts collecting outgoing records in a buffer of MaxRecordLength initial size;
        /// FlushBuffered later writes them in one go.
        /// </summary>
        private void BeginBuffering()
        {
            outputBuffer = new PacketBuffer(MaxRecordLength);
        }

        private void FlushBuffered()
        {
            // The field is cleared before writing so that WriteRaw sends the collected bytes to
            // the transport instead of appending them to the buffer again.
            PacketBuffer buffered = outputBuffer;
            outputBuffer = null;
            WriteRaw(buffered);
        }

        /// <summary>
        /// Splits application data into records of at most MaxRecordLength bytes and waits before
        /// each record while a handshake is active. Example: 40000 bytes go out as 16384, 16384 and
        /// 7232. When d is 2, each fragment's plaintext is also passed to hashEngine.UpdateHash;
        /// when d is 3, UpdateHash gets null once per fragment.
        /// </summary>
        private void SendApplicationData(byte[] a, int b, int c, int d)
        {
            int num = c;
            while (num > 0)
            {
                int num2 = Math.Min(MaxRecordLength, num);
                while (IsHandshakeInProgress() && !renegotiating)
                {
                    WaitForData();
                }
                SendRecordFragment(23, currentParams.Version, a, b, num2);
                if (d == 2 && hashEngine != null)
                {
                    byte[] b2 = StringHelper.SubArray(a, b, num2);
                    hashEngine.UpdateHash(b2);
                }
                else if (d == 3 && hashEngine != null)
                {
                    hashEngine.UpdateHash(null);
                }
                b += num2;
                num -= num2;
            }
        }

        /// <summary>
        /// Sends one record body of type a. With sendCustomExtension set, the buffer is written as
        /// it is, with no record header or encryption, and logged. Otherwise SendRecordFragment
        /// frames it and encrypts it when keys are active.
        /// </summary>
        private void SendRecord(byte a, short b, PacketBuffer c)
        {
            if (sendCustomExtension)
            {
                WriteRaw(c);
                if (logEnabled)
                {
                    LogRecordDetails(c, null, true);
                    return;
                }
            }
            else
            {
                SendRecordFragment(a, b, c.GetRawData(), 0, c.GetDataLength());
            }
        }

        /// <summary>
        /// Frames c[d..d+e) as a record: type, version, two-byte length, body. TLS 1.3 always puts
        /// 771 in the record header. When currentParams has an active write cipher, the plaintext
        /// record is rewound and passed to EncryptAndSend, which builds a new header; otherwise the
        /// plaintext record is written and logged.
        /// </summary>
        private void SendRecordFragment(byte a, short b, byte[] c, int d, int e)
        {
            if (isTls13)
            {
                b = 771;
            }
            PacketBuffer record = CreateRecordHeader(a, b);
            record.WriteUInt16(e);
            record.WriteRange(c, d, e);
            if (currentParams != null && currentParams.IsWriteEncrypted())
            {
                record.ResetPosition();
                EncryptAndSend(record);
                return;
            }
            WriteRaw(record);
            if (logEnabled)
            {
                LogRecordDetails(record, null, true);
            }
        }

        /// <summary>
        /// Fixes the message length, then appends the whole message to the transcript before it is
        /// sent, so later transcript hashes include it. pendingParams must exist, because its
        /// version goes into the record header.
        /// </summary>
        private void SendHandshake(PacketBuffer a)
        {
            SetHandshakeLength(a);
            handshakeMessages.WriteBytes(a.ToArray());
            SendRecord(22, pendingParams.Version, a);
        }

        /// <summary>
        /// The 24-bit length at offsets 1–3 counts the body only. Example: a 42-byte message buffer
        /// gets length 38.
        /// </summary>
        private void SetHandshakeLength(PacketBuffer a)
        {
            int num = a.GetDataLength() - 4;
            a.SetInt24(1, num);
        }

        /// <summary>
        /// Sends a fatal (level 2) alert with description a and aborts with message b. Because of
        /// the throw, statements after a FailWithAlert call, such as the following break, are never
        /// reached.
        /// </summary>
        private void FailWithAlert(int a, string b)
        {
            SendAlert(2, a);
            throw new EngineException(b);
        }

        /// <summary>
        /// Rebuilds a plaintext record (type, version, length, body) as a protected one. AEAD
        /// ciphers get a per-record nonce and additional data. CBC and stream ciphers get a MAC,
        /// padding and, when needed, an explicit IV. Every path takes one write sequence number.
        /// </summary>
        private void EncryptAndSend(PacketBuffer a)
        {
            byte b = a.ReadByte();
            byte b2 = b;
            short num = a.ReadInt16();
            // In TLS 1.3 every protected record travels as outer type 23; b2 keeps the original
            // type for the inner plaintext.
            if (isTls13)
            {
                b = 23;
            }
            int length = a.ReadInt16();
            PacketBuffer plain = new PacketBuffer();
            int num2 = currentParams.WriteState.cipher.GetIvLength();
            byte[] array = a.ReadBytes(length);
            // TLS 1.3 inner plaintext is the body followed by its real content type and num3 zero
            // bytes of padding, which is none here. Example: a 5-byte handshake body becomes 6
            // bytes ending in 22.
            if (isTls13)
            {
                TraceBytes("AEAD plainText", array);
                int num3 = 0;
                byte[] array2 = new byte[array.Length + 1 + num3];
                ArrayUtil.Copy(array, 0, array2, 0, array.Length);
                array2[array.Length] = b2;
                for (int i = 0; i < num3; i++)
                {
                    array2[array.Length + i + 1] = 0;
                }
                array = array2;
                TraceBytes("AEAD plainTextWithPadding", array2);
            }
            PacketBuffer record = CreateRecordHeader(b, num);
            if (currentParams.WriteState.cipher.IsAead())
            {
                PacketBuffer nonce = new PacketBuffer();
                PacketBuffer additionalData = new PacketBuffer();
                long num4 = currentParams.WriteState.NextSequenceNumber();
                // In TLS 1.3 the nonce is the write IV XORed with the sequence number. The
                // additional data is the outer header with the ciphertext length, meaning the
                // inner plaintext plus the tag.
                if (isTls13)
                {
                    byte[] array3 = currentParams.WriteState.Finish();
                    nonce.WriteBytes(ComputeAeadNonce(array3, num4));
                    additionalData.AppendByte(b);
                    additionalData.WriteInt16(num);
                    additionalData.WriteUInt16(array.Length + currentParams.WriteState.cipher.GetAeadTagLength());
                }
                else
                {
                    nonce.WriteBytes(currentParams.WriteState.Finish());
                    nonce.WriteInt64(num4);
                    additionalData.WriteInt64(num4);
                    additionalData.AppendByte(b);
                    additionalData.WriteInt16(num);
                    additionalData.WriteUInt16(length);
                }
                currentParams.WriteState.cipher.InitEncryption(nonce.ToArray(), additionalData.ToArray(), null);
                if (traceEnabled)
                {
                    TraceBytes("AEAD encrypt Nonce", nonce.ToArray());
                    TraceBytes("AEAD encrypt additional_data", additionalData.ToArray());
                    TraceBytes("AEAD encrypt Key", currentParams.WriteState.cipher.GetClientRandom());
                }
                byte[] array4 = currentParams.WriteState.cipher.Decrypt(array);
                TraceBytes("AEAD encrypted data+tag", array4);
                // TLS 1.3 sends only ciphertext and tag. TLS 1.2 sends the sequence number in
                // front as the 8-byte explicit nonce, so the record length grows by 8.
                if (isTls13)
                {
                    record.WriteUInt16(array4.Length);
                    record.WriteBytes(array4);
                }
                else
                {
                    record.WriteUInt16(8 + array4.Length);
                    record.WriteInt64(num4);
                    record.WriteBytes(array4);
                }
                WriteRaw(record);
            }
            else
            {
                // For block ciphers whose version needs one, a random explicit IV precedes the
                // data. The MAC covers only the bare body, not the IV.
                if (!currentParams.WriteState.cipher.IsRc4() && currentParams.UsesExplicitIv())
                {
                    byte[] array5 = CryptoProvider.GenerateRandomBytes(num2);
                    plain.WriteBytes(array5);
                }
                plain.WriteBytes(array);
                long num5 = currentParams.WriteState.NextSequenceNumber();
                AppendMac(array, plain, num5, b);
                // CBC padding: num7 bytes of value num7, plus a final length byte, bring the total
                // to a multiple of the IV length. Example: block 16 with 45 bytes of IV, data and
                // MAC gives (45 + 1) % 16 = 14, so num7 = 2 and three bytes 02 02 02 make 48. When
                // length + 1 already fits, num7 comes out as 16, is reset to 0, and only a single
                // 00 byte is added.
                if (!currentParams.WriteState.cipher.IsRc4())
                {
                    int num6 = plain.GetDataLength();
                    int num7 = num2 - (num6 + 1) % num2;
                    if (num7 == num2)
                    {
                        num7 = 0;
                    }
                    for (int j = 0; j < num7; j++)
                    {
                        plain.WriteByte(num7);
                    }
                    plain.WriteByte(num7);
                }
                byte[] array6 = plain.ToArray();
                TraceBytes("Plain", array6);
                byte[] array7 = currentParams.WriteState.cipher.Decrypt(array6);
                TraceBytes("Encrypted", array7);
                record.WriteUInt16(array7.Length);
                record.WriteBytes(array7);
                WriteRaw(record);
            }
            if (logEnabled)
            {
                LogRecordDetails(a, record, true);
            }
        }

        /// <summary>
        /// Sends finished record bytes. While buffering they are appended to outputBuffer;
        /// otherwise they go to the hash engine. With neither present, the bytes are not written
        /// anywhere.
        /// </summary>
        private void WriteRaw(PacketBuffer a)
        {
            byte[] b = a.GetRawData();
            int num = a.GetDataLength();
            if (outputBuffer == null)
            {
                if (hashEngine != null)
                {
                    hashEngine.ProcessHashRange(b, 0, num, 1, num);
                    return;
                }
            }
            else
            {
                outputBuffer.WriteRange(b, 0, num);
            }
        }

        /// <summary>
        /// Writes only the type and version; the caller adds the two-byte length and the body.
        /// </summary>
        private PacketBuffer CreateRecordHeader(byte a, short b)
        {
            PacketBuffer header = new PacketBuffer();
            header.AppendByte(a);
            header.WriteInt16(b);
            return header;
        }

        /// <summary>
        /// Writes the type and a zero 24-bit length placeholder, which SetHandshakeLength fills in
        /// once the body is complete.
        /// </summary>
        private PacketBuffer CreateHandshakeHeader(byte a)
        {
            PacketBuffer header = new PacketBuffer();
            header.AppendByte(a);
            header.WriteInt24(0);
            return header;
        }

        /// <summary>
        /// Reads a list with a b-byte length prefix of c-byte integers into d, and returns the
        /// bytes consumed including the prefix. Callers compare this with the enclosing extension
        /// length to detect malformed data. Example: prefix 00 04 with 2-byte items reads two
        /// integers and returns 6. Any size outside 1–4 throws.
        /// </summary>
        private static int ReadIntList(PacketBuffer a, int b, int c, ObjectList d)
        {
            int length = 0;
            int num;
            switch (b)
            {
                case 1:
                    num = a.ReadByte();
                    break;
                case 2:
                    num = a.ReadInt16();
                    break;
                case 3:
                    num = a.ReadInt24();
                    break;
                case 4:
                    num = a.ReadInt32();
                    break;
                default:
                    throw new EngineException("Invalid sizeBytes=" + b.ToString());
            }
            while (length < num)
            {
                switch (c)
                {
                    case 1:
                        {
                            int num2 = a.ReadByte();
                            d.Add(num2);
                            length += c;
                            break;
                        }
                    case 2:
                        {
                            int num3 = a.ReadInt16();
                            d.Add(num3);
                            length += c;
                            break;
                        }
                    case 3:
                        {
                            int num4 = a.ReadInt24();
                            d.Add(num4);
                            length += c;
                            break;
                        }
                    case 4:
                        {
                            int num5 = a.ReadInt32();
                            d.Add(num5);
                            length += c;
                            break;
                        }
                    default:
                        length += c;
                        throw new EngineException("Invalid intSize=" + c.ToString());
                }
            }
            return length + b;
        }

        /// <summary>
        /// Reads a list with a b-byte length prefix. Each entry is an optional c-byte type (0 means
        /// no type), added to e, then a d-byte length and that many bytes, added to f. Returns
        /// bytes consumed including the prefix. Example: with sizes (2, 2, 2), an entry 00 0A 00 04
        /// plus 4 bytes adds type 10 and a 4-byte body and advances num by 8.
        /// </summary>
        private static int ReadTypedItems(PacketBuffer a, int b, int c, int d, ObjectList e, ObjectList f)
        {
            int num = 0;
            int num2 = 0;
            switch (b)
            {
                case 1:
                    num2 = a.ReadByte();
                    break;
                case 2:
                    num2 = a.ReadInt16();
                    break;
                case 3:
                    num2 = a.ReadInt24();
                    break;
                case 4:
                    num2 = a.ReadInt32();
                    break;
                default:
                    throw new EngineException("Invalid sizeBytes=" + b.ToString());
            }
            num += b;
            while (num < num2 + b)
            {
                switch (c)
                {
                    case 1:
                        {
                            int num3 = a.ReadByte();
                            e.Add(num3);
                            break;
                        }
                    case 2:
                        {
                            int num4 = a.ReadInt16();
                            e.Add(num4);
                            break;
                        }
                    case 3:
                        {
                            int num5 = a.ReadInt24();
                            e.Add(num5);
                            break;
                        }
                    case 4:
                        {
                            int num6 = a.ReadInt32();
                            e.Add(num6);
                            break;
                        }
                    default:
                        throw new EngineException("Invalid typeSize=" + c.ToString());
                    case 0:
                        break;
                }
                num += c;
                int num7 = 0;
                switch (d)
                {
                    case 1:
                        num7 = a.ReadByte();
                        break;
                    case 2:
                        num7 = a.ReadInt16();
                        break;
                    case 3:
                        num7 = a.ReadInt24();
                        break;
                    case 4:
                        num7 = a.ReadInt32();
                        break;
                    default:
                        throw new EngineException("Invalid itemLenSize=" + d.ToString());
                }
                num += d;
                byte[] item = a.ReadBytes(num7);
                num += num7;
                f.Add(item);
            }
            return num;
        }

        /// <summary>
        /// Client-side parse of TLS 1.3 EncryptedExtensions. Each entry is a 2-byte type and a
        /// 2-byte length, and i counts consumed bytes so the return value i + 2 (adding the list
        /// prefix) can be checked against the message length. Server-name acknowledgements are
        /// skipped and supported groups are only length-checked. Every other type except ALPN and
        /// 57, early data included, aborts with alert 47.
        /// </summary>
        private int ProcessEncryptedExtensions(PacketBuffer a)
        {
            int num = a.ReadInt16();
            int i = 0;
            while (i < num)
            {
                int num2 = a.ReadInt16() & 65535;
                int num3 = a.ReadInt16();
                i += 4 + num3;
                switch (num2)
                {
                    case 0:
                        a.Skip(num3);
                        break;
                    case 1:
                        a.Skip(num3);
                        FailWithAlert(47, "Unsupported extension: EXT_MAX_FRAGMENT_LENGTH");
                        break;
                    case 10:
                        {
                            ObjectList groups = new ObjectList();
                            if (ReadIntList(a, 2, 2, groups) != num3)
                            {
                                FailWithAlert(50, "Invalid EXT_SUPPORTED_GROUPS size.");
                            }
                            break;
                        }
                    case 14:
                        a.Skip(num3);
                        FailWithAlert(47, "Unsupported extension: EXT_USE_SRTP");
                        break;
                    case 15:
                        a.Skip(num3);
                        FailWithAlert(47, "Unsupported extension: EXT_HEARTBEAT");
                        break;
                    // ALPN body: a 2-byte list length, then names each with a 1-byte length. num4
                    // starts at 2 to count the list prefix, and names are joined with commas.
                    case 16:
                        {
                            a.ReadInt16();
                            int num4 = 2;
                            negotiatedProtocols = "";
                            while (num4 < num3)
                            {
                                int num5 = a.ReadByte() & 255;
                                if (num5 > 0 && negotiatedProtocols.Length > 0)
                                {
                                    negotiatedProtocols += ",";
                                }
                                if (num5 > 0)
                                {
                                    negotiatedProtocols += StringHelper.GetString(a.ReadBytes(num5));
                                }
                                num4 += num5 + 1;
                            }
                            break;
                        }
                    case 19:
                        a.Skip(num3);
                        FailWithAlert(47, "Unsupported extension: EXT_CLIENT_CERTIFICATE_TYPE");
                        break;
                    case 42:
                        a.Skip(num3);
                        FailWithAlert(47, "Unsupported extension: EXT_EARLY_DATA");
                        break;
                    case 57:
                        customExtensionData = a.ReadBytes(num3);
                        break;
                    default:
                        a.Skip(num3);
                        FailWithAlert(47, "Unsupported extension: " + num2.ToString());
                        break;
                }
            }
            // A resumed session expects no certificate, so it moves straight to 8; otherwise the
            // server's Certificate or CertificateRequest comes next.
            state = resumed ? 8 : StateWaitCertificate;
            return i + 2;
        }

        /// <summary>
        /// b selects the format. A TLS 1.3 ticket is parsed by NewSessionTicket from the current
        /// position and saved into session with the resumption master secret and the suite. The
        /// older format is a 4-byte lifetime and a ticket with a 2-byte length, saved with the
        /// pending master secret; a session id is generated when the server sent none. Returns
        /// bytes consumed; session must already be non-null.
        /// </summary>
        private int ProcessNewSessionTicket(PacketBuffer a, bool b)
        {
            int result = a.GetPosition();
            if (b)
            {
                NewSessionTicket ticket = new NewSessionTicket(true);
                int[] offset = new int[]
                {
                    a.GetPosition()
                };
                ticket.Parse(a.ToArray(), offset);
                session.AssignDetails(currentParams.SessionId, currentParams.ResumptionMasterSecret, ticket.ticket, ticket.ticketLifetime, ticket.ticketAgeAdd, ticket.ticketNonce, hostName, currentParams.ReadState.cipher.GetSuiteId());
                return offset[0] - result;
            }
            long num = a.ReadSized(4);
            byte[] firstPartOfKeyMaterial = a.ReadBytes(a.ReadInt16());
            byte[] sessionID = pendingParams.SessionId == null || pendingParams.SessionId.Length == 0 ? GenerateSessionId() : pendingParams.SessionId;
            session.Assign(sessionID, pendingParams.MasterSecret, firstPartOfKeyMaterial, num, hostName);
            return a.GetPosition() - result;
        }

        /// <summary>
        /// A TLS 1.3 server sends this after the handshake. The ticket seals the resumption master
        /// secret and suite with SessionStateProtector, stores sessionOptions.limit as the
        /// early-data flag, and advertises that limit when it is positive. It bypasses
        /// SendHandshake, so it never enters the transcript, matching the receive side. With a =
        /// false nothing is sent.
        /// </summary>
        private void SendNewSessionTicket(bool a)
        {
            if (a)
            {
                PacketBuffer message = CreateHandshakeHeader(4);
                NewSessionTicket ticket = new NewSessionTicket(true);
                SessionStateProtector protector = new SessionStateProtector(772, currentParams.ReadState.cipher.GetSuiteId(), currentParams.ResumptionMasterSecret);
                protector.flags = sessionOptions.limit;
                ticket.ticket = protector.Protect();
                if (sessionOptions.limit > 0)
                {
                    ticket.SetMaxEarlyDataSize(sessionOptions.limit);
                }
                message.WriteBytes(ticket.Serialize());
                SetHandshakeLength(message);
                SendRecord(22, pendingParams.Version, message);
                FireStatus("NewSessionTicket message sent");
            }
        }

        /// <summary>
        /// Handles one complete record. It decrypts when needed, joins continued handshake
        /// fragments, logs, and dispatches by content type: 20 ChangeCipherSpec, 21 alert, 22
        /// handshake, 23 application data.
        /// </summary>
        private void ProcessRecord(PacketBuffer a)
        {
            PacketBuffer record = a;
            PacketBuffer encrypted = new PacketBuffer();
            // After close, record bytes are passed on unparsed.
            if (state == AlertBadRecordMac)
            {
                DeliverData(record.GetRawData(), 0, record.GetDataLength());
                return;
            }
            byte b = record.GetByte(0);
            // Decrypt whenever a read cipher is active. In TLS 1.3 only outer type 23 is
            // protected, so plaintext ChangeCipherSpec records pass through.
            if (currentParams != null && currentParams.IsReadEncrypted() && (!isTls13 || b == 23))
            {
                if (logEnabled)
                {
                    encrypted.WriteBytes(a.ToArray());
                }
                record = DecryptRecord(record);
            }
            // Before any parameters exist, GetHighestVersion is called only for its check: it
            // throws when no TLS version is enabled.
            if (currentParams == null)
            {
                if (pendingParams == null)
                {
                    GetHighestVersion();
                }
            }
            int length;
            // Continuation of a handshake message cut off at the end of the previous record. The
            // new record's body, after its 5-byte header, is appended, and the joined bytes are
            // treated as one handshake record.
            if (partialHandshake != null)
            {
                byte[] array = TlsConstants.Concat(partialHandshake, record.GetBytesFrom(5));
                record = new PacketBuffer(array);
                b = 22;
                length = array.Length;
                partialHandshake = null;
            }
            else
            {
                b = record.ReadByte();
                record.ReadInt16();
                length = record.ReadInt16();
            }
            if (logEnabled)
            {
                LogRecordDetails(record, encrypted.GetDataLength() > 0 ? encrypted : null, false);
            }
            switch (b)
            {
                case 20:
                    {
                        // A server must not receive ChangeCipherSpec before it has a master
                        // secret.
                        if (!isClient && pendingParams.MasterSecret == null)
                        {
                            UnexpectedMessage("ChangeCipherSpec");
                        }
                        ProcessChangeCipherSpec();
                        return;
                    }
                case 21:
                    ProcessAlert(record);
                    return;
                case 22:
                    ProcessHandshakeRecord(record, length);
                    return;
                case 23:
                    ProcessApplicationData(record, length);
                    return;
                default:
                    // An unknown content type while a server still waits for its first hello
                    // (state 2) is taken as SSL 2.0 framing and refused with an alert; otherwise
                    // the record is refused outright.
                    if (state == 2)
                    {
                        ProcessSsl2Record(a);
                        return;
                    }
                    throw new EngineException(IllegalParameterCode, "SSL data packet with unknown Content Type");
            }
        }

        /// <summary>
        /// Reads the record again from the start: the 2-byte SSL 2.0 header, then the message type.
        /// For a hello (type 1), the version is recorded in fresh pending parameters, because
        /// SendAlert needs a parameter set to take a version from; then a fatal alert 40 is sent.
        /// Anything else fails without an alert.
        /// </summary>
        private void ProcessSsl2Record(PacketBuffer a)
        {
            a.ResetPosition();
            a.ReadInt16();
            if (a.ReadByte() == 1)
            {
                pendingParams = CreateSecurityParameters();
                pendingParams.Version = a.ReadInt16();
                SendAlert(2, 40);
                throw new EngineException(IllegalParameterCode, "SSL 3.0 and SSL 2.0 are not supported");
            }
            throw new EngineException(IllegalParameterCode, "SSL 2.0 not supported");
        }

        /// <summary>
        /// Adds one handshake message (offset c, length d in b's raw bytes) to the transcript.
        /// HelloRequest (type 0) is never part of it.
        /// </summary>
        private void AppendHandshakeMessage(byte a, PacketBuffer b, int c, int d)
        {
            if (a == 0)
            {
                return;
            }
            handshakeMessages.WriteRange(b.GetRawData(), c, d);
        }

        /// <summary>
        /// XORs the 64-bit sequence number into the last 8 bytes of a copy of the IV, most
        /// significant byte first. Example: sequence 1 flips only the lowest bit of the last byte,
        /// and 0x0102 changes the last two bytes by 0x01 and 0x02. The IV passed in is left
        /// unchanged and must be at least 8 bytes long.
        /// </summary>
        internal byte[] ComputeAeadNonce(byte[] a, long b)
        {
            byte[] array = StringHelper.CloneBytes(a);
            for (int i = 0; i < 8; i++)
            {
                array[array.Length - i - 1] ^= (byte)((b >> i * 8) & 255L);
            }
            return array;
        }

        /// <summary>
        /// Turns a protected record into a plaintext record (type, version, length, body)
        /// positioned at the start. Any failure sends a fatal alert and throws DecodeErrorCode.
        /// Each decryption uses the next read sequence number, so records must be processed in
        /// arrival order.
        /// </summary>
        private PacketBuffer DecryptRecord(PacketBuffer a)
        {
            PacketBuffer result = new PacketBuffer();
            byte b = a.ReadByte();
            short num = a.ReadInt16();
            int num2 = a.ReadInt16();
            if (currentParams.ReadState.cipher.IsAead())
            {
                PacketBuffer nonce = new PacketBuffer();
                PacketBuffer additionalData = new PacketBuffer();
                byte[] array = PdfConstants.EmptyBytes;
                byte[] array2 = PdfConstants.EmptyBytes;
                if (isTls13)
                {
                    // A TLS 1.3 record must hold more than a tag, because the inner plaintext
                    // carries at least its content type.
                    if (num2 <= currentParams.ReadState.cipher.GetAeadTagLength())
                    {
                        SendAlert(2, 50);
                        throw new EngineException(DecodeErrorCode, "AEAD encrypted packet is too short.");
                    }
                    byte[] array3 = currentParams.ReadState.Finish();
                    long num3 = currentParams.ReadState.NextSequenceNumber();
                    nonce.WriteBytes(ComputeAeadNonce(array3, num3));
                    // Everything except the last tag-length bytes is ciphertext; the additional
                    // data repeats the outer header as received.
                    array = a.ReadBytes(a.GetRemainingLength() - currentParams.ReadState.cipher.GetAeadTagLength());
                    array2 = a.ReadBytes(currentParams.ReadState.cipher.GetAeadTagLength());
                    additionalData.AppendByte(b);
                    additionalData.WriteInt16(num);
                    additionalData.WriteUInt16(num2);
                }
                else
                {
                    // A TLS 1.2 AEAD record starts with an 8-byte explicit nonce, so anything
                    // shorter than that plus the tag cannot be valid.
                    if (num2 < 8 + currentParams.ReadState.cipher.GetAeadTagLength())
                    {
                        SendAlert(2, 50);
                        throw new EngineException(DecodeErrorCode, "AEAD encrypted packet is too short.");
                    }
                    long num4 = currentParams.ReadState.NextSequenceNumber();
                    byte[] array4 = a.ReadBytes(8);
                    int count = num2 - 8 - currentParams.ReadState.cipher.GetAeadTagLength();
                    // The nonce is the cipher's GetMasterSecret() bytes followed by the explicit 8
                    // bytes. The additional data uses the local read sequence number and the
                    // plaintext length count.
                    nonce.WriteBytes(currentParams.ReadState.cipher.GetMasterSecret());
                    nonce.WriteBytes(array4);
                    additionalData.WriteInt64(num4);
                    additionalData.AppendByte(b);
                    additionalData.WriteInt16(num);
                    additionalData.WriteUInt16(count);
                    array = a.ReadBytes(count);
                    array2 = a.ReadBytes(currentParams.ReadState.cipher.GetAeadTagLength());
                }
                try
                {
                    currentParams.ReadState.cipher.InitEncryption(nonce.ToArray(), additionalData.ToArray(), array2);
                    if (traceEnabled)
                    {
                        TraceBytes("AEAD decrypt Nonce", nonce.ToArray());
                        TraceBytes("AEAD decrypt additional_data", additionalData.ToArray());
                        TraceBytes("AEAD decrypt tag", array2);
                        TraceBytes("AEAD encrypt Key", currentParams.ReadState.cipher.GetClientRandom());
                        TraceBytes("AEAD encrypted data", array);
                    }
                    byte[] array5 = currentParams.ReadState.cipher.Encrypt(array);
                    TraceBytes("PlainText from Decrypted", array5);
                    // Trailing zero bytes are TLS 1.3 padding, and the last non-zero byte is the
                    // real content type. Example: a plaintext ending in 17 00 00 gives type 23,
                    // and the body loses those three bytes. A plaintext made only of zeros throws
                    // when indexed, which the catch turns into the usual alert.
                    if (isTls13)
                    {
                        int num5 = 0;
                        for (int i = array5.Length - 1; i >= 0; i--)
                        {
                            if (array5[i] != 0)
                            {
                                break;
                            }
                            num5++;
                        }
                        byte b2 = array5[array5.Length - num5 - 1];
                        if (traceEnabled)
                        {
                            TraceMessage("Data realContentType:" + b2.ToString());
                        }
                        array5 = StringHelper.SubArray(array5, 0, array5.Length - num5 - 1);
                        result.AppendByte(b2);
                    }
                    else
                    {
                        result.AppendByte(b);
                    }
                    result.WriteInt16(num);
                    TraceBytes("AEAD decrypted plaintext", array5);
                    result.WriteUInt16(array5.Length);
                    result.WriteBytes(array5);
                }
                catch (Exception ex)
                {
                    if (traceEnabled)
                    {
                        TraceMessage("AEAD decrypt failed. (" + EngineException.GetMessage(ex) + ")");
                    }
                    SendAlert(2, AlertBadRecordMac);
                    throw new EngineException(DecodeErrorCode, "AEAD decrypt failed.");
                }
            }
            else
            {
                // CBC and stream ciphers: the whole body is decrypted, then padding, any explicit
                // IV and the MAC are removed.
                result.AppendByte(b);
                result.WriteInt16(num);
                byte[] array6 = a.ReadBytes(num2);
                TraceBytes("Encrypted data", array6);
                byte[] array7 = currentParams.ReadState.cipher.Encrypt(array6);
                TraceBytes("Decrypted data", array7);
                int num6 = array7.Length;
                int num7 = 0;
                int num8 = 0;
                if (!currentParams.ReadState.cipher.IsRc4())
                {
                    // The last byte is the padding length, and it must be smaller than the
                    // decrypted length.
                    num7 = array7[num6 - 1] & 255;
                    if (num7 >= num6)
                    {
                        SendAlert(2, AlertBadRecordMac);
                        throw new EngineException(DecodeErrorCode, "Invalid padding found in encrypted packet");
                    }
                    // num8 skips the explicit IV at the front when the version uses one.
                    if (currentParams.UsesExplicitIv())
                    {
                        num8 += currentParams.ReadState.cipher.GetIvLength();
                    }
                }
                int num9 = currentParams.ReadState.cipher.GetMacDigestSize();
                // num10 is where the MAC starts. Example: 64 decrypted bytes, a 20-byte MAC and
                // padding length 11 give 64 − 20 − 12 = 32. With a 16-byte explicit IV, the data
                // is bytes 16–31, which is 16 bytes.
                int num10 = num6 - num9 - (currentParams.ReadState.cipher.IsRc4() ? 0 : (num7 + 1));
                long num11 = currentParams.ReadState.NextSequenceNumber();
                byte[] array8 = ComputeMac(currentParams.ReadState, array7, num8, num10 - num8, num11, b);
                // For TLS every padding byte must equal the padding length. SSL 3.0 padding
                // content is not checked.
                if (!currentParams.ReadState.cipher.IsRc4() && currentParams.IsTls())
                {
                    for (int j = num6 - 2; j >= num6 - 1 - num7; j--)
                    {
                        if (array7[j] != (byte)num7)
                        {
                            SendAlert(2, AlertBadRecordMac);
                            throw new EngineException(DecodeErrorCode, "Invalid padding found in encrypted packet");
                        }
                    }
                }
                // The received MAC must match the one computed over the data with this record's
                // sequence number.
                for (int k = 0; k < num9; k++)
                {
                    if (array7[num10 + k] != array8[k])
                    {
                        SendAlert(2, AlertBadRecordMac);
                        throw new EngineException(DecodeErrorCode, "Invalid MAC found in encrypted packet");
                    }
                }
                result.WriteUInt16(num10 - num8);
                result.WriteRange(array7, num8, num10 - num8);
            }
            result.ResetPosition();
            return result;
        }

        /// <summary>
        /// Keeps the bytes from offset b onward for the next call, or clears the buffer when b is
        /// exactly at the end.
        /// </summary>
        private void SavePending(PacketBuffer a, int b)
        {
            if (a.GetDataLength() - b == 0)
            {
                pendingInput = null;
                return;
            }
            pendingInput = a.GetBytesFrom(b);
        }

        /// <summary>
        /// Returns the complete record at offset b as a view on a's bytes. If fewer bytes are
        /// present than the header announces, it saves the rest and returns null. Example: 300
        /// bytes left and a header length of 512 give null, and the 300 bytes wait for more input.
        /// </summary>
        private PacketBuffer ExtractRecord(PacketBuffer a, int b)
        {
            int num = a.GetDataLength() - b;
            if (num < 5)
            {
                SavePending(a, b);
                return null;
            }
            if (TlsConstants.IsKnownContentType(a.GetByte(b)))
            {
                // A known TLS content type has a 5-byte header, with the body length at offsets
                // 3–4.
                int num2 = a.GetInt16(b + 3);
                if (num < num2 + 5)
                {
                    SavePending(a, b);
                    return null;
                }
                int count = num2 + 5;
                return new PacketBuffer(a.GetRawData(), b, count);
            }
            else
            {
                // Other leading bytes are accepted only by a server, as SSL 2.0 framing: a 2-byte
                // header whose low 15 bits give the length that follows.
                if (isClient)
                {
                    throw new EngineException(HandshakeFailureCode, "Unrecognized SSL packet data received.");
                }
                int num3 = a.GetInt16(0) & 32767;
                if (num < num3 + 2)
                {
                    SavePending(a, b);
                    return null;
                }
                return new PacketBuffer(a.GetRawData(), b, num3 + 2);
            }
        }

        /// <summary>
        /// Walks the buffer one record at a time, with num as the offset of the next record. The
        /// loop always ends with ExtractRecord returning null after SavePending has replaced
        /// pendingInput with the unprocessed tail.
        /// </summary>
        private void ProcessRecords(PacketBuffer a)
        {
            int num = 0;
            bool flag = true;
            while (flag)
            {
                PacketBuffer record = ExtractRecord(a, num);
                if (record != null && record.GetDataLength() != 0)
                {
                    num += record.GetDataLength();
                    ProcessRecord(record);
                }
                else
                {
                    flag = false;
                }
            }
        }

        /// <summary>
        /// Hands decrypted application data to the hash engine, which may accept less than it is
        /// offered. Older unaccepted bytes go first; if they are still not all taken, the new
        /// record is queued behind them without being offered. Whatever the engine leaves stays in
        /// pendingAppData. Without a hash engine the data is dropped.
        /// </summary>
        private void ProcessApplicationData(PacketBuffer a, int b)
        {
            if (hashEngine == null)
            {
                return;
            }
            int num = 0;
            int num2 = a.GetPosition();
            byte[] array = a.GetRawData();
            if (pendingAppData != null)
            {
                num = DeliverData(pendingAppData, 0, pendingAppData.Length);
                if (num < pendingAppData.Length)
                {
                    PacketBuffer remaining = new PacketBuffer(pendingAppData.Length - num + b);
                    remaining.WriteRange(pendingAppData, num, pendingAppData.Length - num);
                    remaining.WriteRange(array, num2, b);
                    pendingAppData = remaining.GetRawData();
                    return;
                }
            }
            num = DeliverData(array, num2, b);
            if (num < b)
            {
                pendingAppData = StringHelper.SubArray(array, num2 + num, b - num);
                return;
            }
            pendingAppData = null;
        }

        /// <summary>
        /// Returns the hash engine's result, which callers treat as the number of bytes taken.
        /// Without an engine, all c bytes count as delivered.
        /// </summary>
        private int DeliverData(byte[] a, int b, int c)
        {
            int result = c;
            if (hashEngine != null)
            {
                result = hashEngine.ComputeHashSlice(a, b, c);
            }
            return result;
        }

        /// <summary>
        /// Called on close_notify so buffered application data is delivered before the connection
        /// closes. It repeats until everything is taken, calling WaitForData each time a pass takes
        /// nothing.
        /// </summary>
        private void DrainPendingData()
        {
            if (hashEngine == null || pendingAppData == null)
            {
                return;
            }
            int num = 0;
            while (num < pendingAppData.Length)
            {
                int num2 = DeliverData(pendingAppData, num, pendingAppData.Length - num);
                num += num2;
                if (num2 == 0)
                {
                    WaitForData();
                }
            }
            pendingAppData = null;
        }

        /// <summary>
        /// TLS 1.3 server, allowed only in state 32 (early data accepted). It switches reading from
        /// the early-data keys to the client handshake key, IV and finished key, and moves to state
        /// 8, where the client's Finished is expected.
        /// </summary>
        private void ProcessEndOfEarlyData(PacketBuffer a)
        {
            if (state != SessionIdLength)
            {
                UnexpectedMessage("EndOfEarlyData");
            }
            state = 8;
            currentParams.ReadState.SetCipherSuite(currentParams.ReadState.cipher.GetSuiteId());
            currentParams.SetClientKeys(currentParams.ClientHandshakeKey, currentParams.ClientHandshakeIv);
            currentParams.ReadState.Update(currentParams.ClientHandshakeIv);
            currentParams.ReadState.Process(currentParams.ClientFinishedKey);
            currentParams.ReadState.Activate();
        }

        private void SendCloseNotify()
        {
            // Warning-level (1) alert with description 0, which is close_notify.
            SendAlert(1, 0);
        }

        /// <summary>
        /// The alert body is a level byte and a description byte. On close_notify, pending data is
        /// delivered, one close_notify is sent back (send errors ignored), and the state becomes
        /// 20. Other fatal alerts (level 2) are reported as errors but do not throw here, so the
        /// rest of the input is still processed. Warnings only produce a status line.
        /// </summary>
        private void ProcessAlert(PacketBuffer a)
        {
            byte b = a.ReadByte();
            byte b2 = a.ReadByte();
            string text = TlsConstants.GetAlertDescription(b2);
            if (b2 == 0)
            {
                DrainPendingData();
                FireStatus("Received ALERT_CLOSE_NOTIFY, closing SSL connection");
                if (state != AlertBadRecordMac)
                {
                    try
                    {
                        SendCloseNotify();
                    }
                    catch (EngineException)
                    {
                    }
                }
                state = AlertBadRecordMac;
                return;
            }
            if (b == 2)
            {
                ReportError(new EngineException(DecodeErrorCode, "Received fatal alert: " + text));
                return;
            }
            FireStatus("Warning Alert: " + text);
        }

        /// <summary>
        /// Switches the read direction to the negotiated keys. On the first handshake pendingParams
        /// becomes currentParams; otherwise the pending read state replaces the current one. Later
        /// records are decrypted with it.
        /// </summary>
        private void ProcessChangeCipherSpec()
        {
            if (currentParams == null)
            {
                currentParams = pendingParams;
            }
            currentParams.ReadState = pendingParams.ReadState;
            currentParams.ReadState.Activate();
            FireStatus("ChangeCipherSpec message received. Switching read context");
            currentParams.CopyFrom(pendingParams);
            currentParams.InitializeCiphers();
        }

        /// <summary>
        /// A record may hold several handshake messages, or only the start of one. Each message
        /// size is its 24-bit length plus the 4-byte header. Example: a 60-byte body holding a
        /// 40-byte message and the first 20 bytes of a 100-byte message processes the first one and
        /// keeps the 20 bytes in partialHandshake.
        /// </summary>
        private void ProcessHandshakeRecord(PacketBuffer a, int b)
        {
            while (b > 0)
            {
                int num = a.GetPosition();
                int num2 = a.GetInt24(num + 1) + 4;
                // The message fills the rest of the record, so the record buffer is processed
                // directly without copying.
                if (num2 == b)
                {
                    ProcessHandshakeMessage(a);
                    partialHandshake = null;
                    b -= num2;
                }
                else if (num2 < b)
                {
                    PacketBuffer message = new PacketBuffer(a.ReadBytes(num2));
                    ProcessHandshakeMessage(message);
                    partialHandshake = null;
                    b -= num2;
                }
                else
                {
                    partialHandshake = a.GetBytesFrom(num);
                    b = 0;
                }
            }
        }

        /// <summary>
        /// Takes bare handshake messages with no record framing. It shares pendingInput with
        /// WriteBytes: leftover bytes are merged in under readLock, whole messages are dispatched,
        /// and the remainder is saved back.
        /// </summary>
        public void ProcessRawBytes(byte[] a)
        {
            PacketBuffer buffer = null;
            lock (readLock)
            {
                int length = (pendingInput != null) ? pendingInput.Length : 0;
                buffer = new PacketBuffer(length + a.Length);
                if (length > 0)
                {
                    buffer.WriteBytes(pendingInput);
                }
                buffer.WriteBytes(a);
            }
            buffer.ResetPosition();
            while (buffer.GetRemainingLength() >= 4)
            {
                // Header bytes 1–3 are the big-endian body length. Example: header 0B 00 01 2C
                // announces 300 bytes, so 304 bytes must be present.
                int length2 = StringHelper.ReadBigEndian(buffer.GetBytes(buffer.GetPosition() + 1, 3), 0, 3);
                if (buffer.GetRemainingLength() < length2 + 4)
                {
                    break;
                }
                PacketBuffer message = new PacketBuffer(buffer.ReadBytes(length2 + 4));
                ProcessHandshakeMessage(message);
            }
            lock (readLock)
            {
                pendingInput = buffer.ReadBytes(buffer.GetRemainingLength());
            }
        }

        /// <summary>
        /// Dispatches one handshake message by its type byte and maintains the transcript in
        /// handshakeMessages. Order matters here. Most messages are appended before they are
        /// processed, but CertificateVerify and Finished are checked first and appended afterwards,
        /// because their checks cover the transcript only up to the message before them.
        /// </summary>
        public void ProcessHandshakeMessage(PacketBuffer a)
        {
            int num = a.GetPosition();
            byte b = a.ReadByte();
            int num2 = a.ReadInt24();
            int b2 = num2 + 4;
            switch (b)
            {
                case 1:
                    FireStatus("ClientHello message received");
                    // A new ClientHello restarts the transcript. The exception is the second
                    // ClientHello after a TLS 1.3 HelloRetryRequest, which must follow the
                    // synthetic hash of the first one.
                    if (!isTls13 || pendingParams == null || !pendingParams.HelloRetrySent)
                    {
                        handshakeMessages = new PacketBuffer();
                    }
                    AppendHandshakeMessage(b, a, num, b2);
                    if (traceEnabled)
                    {
                        TraceBytes("ClientHello", a.GetBytes(num, b2));
                    }
                    // With TLS 1.3 enabled, the 1.3 parser runs first; it calls ProcessClientHello
                    // itself if a lower version wins.
                    if (HasTls13Flag())
                    {
                        ProcessClientHello13(a, num2);
                        return;
                    }
                    ProcessClientHello(a, num2);
                    return;
                case 2:
                    if (traceEnabled)
                    {
                        TraceBytes("ServerHello", a.GetBytes(num, b2));
                    }
                    AppendHandshakeMessage(b, a, num, b2);
                    if (HasTls13Flag())
                    {
                        ProcessServerHello13(a, num2);
                        return;
                    }
                    ProcessServerHello(a, num2);
                    return;
                case 4:
                    {
                        if (traceEnabled)
                        {
                            TraceBytes("NEW_SESSION_TICKET", a.GetBytes(num, b2));
                        }
                        // TLS 1.3 tickets arrive after the handshake and are not part of the
                        // transcript.
                        if (!isTls13)
                        {
                            AppendHandshakeMessage(b, a, num, b2);
                        }
                        if (ProcessNewSessionTicket(a, isTls13) != num2)
                        {
                            FailWithAlert(50, "Invalid NEW_SESSION_TICKET length.");
                            return;
                        }
                        break;
                    }
                case 5:
                    {
                        if (traceEnabled)
                        {
                            TraceBytes("EndOfEarlyData", a.GetBytes(num, b2));
                        }
                        AppendHandshakeMessage(b, a, num, b2);
                        ProcessEndOfEarlyData(a);
                        return;
                    }
                case 8:
                    {
                        if (traceEnabled)
                        {
                            TraceBytes("EncryptedExtensions", a.GetBytes(num, b2));
                        }
                        AppendHandshakeMessage(b, a, num, b2);
                        if (ProcessEncryptedExtensions(a) != num2)
                        {
                            FailWithAlert(50, "Invalid Encrypted Extensions length.");
                            return;
                        }
                        break;
                    }
                case 11:
                    if (traceEnabled)
                    {
                        TraceBytes("CERTIFICATE", a.GetBytes(num, b2));
                    }
                    AppendHandshakeMessage(b, a, num, b2);
                    if (SecurityParameters.IsTls13Version(pendingParams.Version))
                    {
                        ProcessCertificate13(a, num2);
                        return;
                    }
                    ProcessCertificate(a, num2);
                    return;
                case 12:
                    AppendHandshakeMessage(b, a, num, b2);
                    ProcessServerKeyExchange(a, num2);
                    return;
                case 13:
                    AppendHandshakeMessage(b, a, num, b2);
                    if (SecurityParameters.IsTls13Version(pendingParams.Version))
                    {
                        ProcessCertificateRequest13(a, num2);
                        return;
                    }
                    ProcessCertificateRequest(a, num2);
                    return;
                // ServerHelloDone is appended first, so the transcript that the client's
                // CertificateVerify signs includes it.
                case 14:
                    AppendHandshakeMessage(b, a, num, b2);
                    ProcessServerHelloDone(num2);
                    return;
                case 15:
                    if (traceEnabled)
                    {
                        TraceBytes("CERTIFICATE_VERIFY", a.GetBytes(num, b2));
                    }
                    if (SecurityParameters.IsTls13Version(pendingParams.Version))
                    {
                        ProcessCertificateVerify13(a, num2);
                    }
                    else
                    {
                        ProcessCertificateVerify(a, num2);
                    }
                    AppendHandshakeMessage(b, a, num, b2);
                    return;
                case 16:
                    // ClientKeyExchange is appended before the master secret is computed, because
                    // the extended master secret hashes the transcript including this message. The
                    // key block is derived right after.
                    AppendHandshakeMessage(b, a, num, b2);
                    ProcessClientKeyExchange(a, num2);
                    DeriveKeys(pendingParams);
                    return;
                case 20:
                    if (traceEnabled)
                    {
                        TraceBytes("FINISHED", a.GetBytes(num, b2));
                    }
                    ProcessFinished(a, num2);
                    AppendHandshakeMessage(b, a, num, b2);
                    // For TLS 1.3, a client that has just verified the server's Finished derives
                    // application secrets from the transcript through it. If asked, it sends its
                    // certificate messages, then its own Finished, and then switches to
                    // application keys. A server already sent its Finished and only activates keys
                    // here.
                    if (isTls13)
                    {
                        if (pendingParams.IsClient)
                        {
                            DeriveApplicationSecrets(false);
                            if (pendingParams.CertificateRequested)
                            {
                                SendCertificate13();
                                SendCertificateVerify13();
                            }
                            SendFinished(pendingParams);
                        }
                        ActivateApplicationKeys(pendingParams);
                    }
                    else if ((isClient && resumed) || (!isClient && !resumed))
                    {
                        SendChangeCipherSpec();
                        SendFinished(pendingParams);
                    }
                    CompleteHandshake();
                    // A TLS 1.3 server sends a session ticket once the handshake is complete.
                    if (isTls13 && !pendingParams.IsClient)
                    {
                        SendNewSessionTicket(true);
                        return;
                    }
                    break;
                case 0:
                    ProcessHelloRequest(a, num2);
                    return;
                default:
                    FireStatus("Unexpected Handshake message: " + b.ToString());
                    break;
            }
        }

        /// <summary>
        /// Derives TLS 1.3 application traffic secrets. The transcript hash covers every message
        /// through the server's Finished. From the master secret it derives client and server
        /// traffic secrets and the exporter secret, and expands each traffic secret into a key and
        /// an IV. Results go into currentParams, and ActivateApplicationKeys installs them later.
        /// Both sides call this at the same transcript point, or their keys would differ.
        /// </summary>
        private void DeriveApplicationSecrets(bool a)
        {
            byte[] array = GetHandshakeMessages();
            TraceBytes("data for h4, hsMessages", array);
            byte[] array2 = currentParams.HashHandshake(array);
            TraceBytes("h4", array2);
            CipherSuite suite = currentParams.GetFinishedCipher(a);
            clientApplicationSecret = CipherSuite.DeriveSecret(suite.GetMacId(), currentParams.MasterSecret, TlsConstants.ClientApplicationLabel, array2, TlsConstants.LabelPrefix);
            if (keyLogFile.Length > 0)
            {
                WriteKeyLog("CLIENT_TRAFFIC_SECRET_0", currentParams.ClientRandom, clientApplicationSecret);
            }
            TraceBytes("context.Tls13_ClientTrafficSecret", clientApplicationSecret);
            serverApplicationSecret = CipherSuite.DeriveSecret(suite.GetMacId(), currentParams.MasterSecret, TlsConstants.ServerApplicationLabel, array2, TlsConstants.LabelPrefix);
            if (keyLogFile.Length > 0)
            {
                WriteKeyLog("SERVER_TRAFFIC_SECRET_0", currentParams.ClientRandom, serverApplicationSecret);
            }
            TraceBytes("context.Tls13_ServerTrafficSecret", serverApplicationSecret);
            currentParams.ExporterSecret = CipherSuite.DeriveSecret(suite.GetMacId(), currentParams.MasterSecret, TlsConstants.ExporterLabel, array2, TlsConstants.LabelPrefix);
            if (keyLogFile.Length > 0)
            {
                WriteKeyLog("EXPORTER_SECRET", currentParams.ClientRandom, currentParams.ExporterSecret);
            }
            TraceBytes("context.Tls13_ExportSecret", currentParams.ExporterSecret);
            currentParams.ClientTrafficKey = CipherSuite.HkdfExpandLabel(suite.GetMacId(), clientApplicationSecret, StringHelper.GetBytes("key"), PdfConstants.EmptyBytes, suite.GetKeyLength(), TlsConstants.LabelPrefix);
            TraceBytes("context.Tls13_ClientTrafficKey", currentParams.ClientTrafficKey);
            currentParams.ClientTrafficIv = CipherSuite.HkdfExpandLabel(suite.GetMacId(), clientApplicationSecret, StringHelper.GetBytes("iv"), PdfConstants.EmptyBytes, suite.GetIvLength(), TlsConstants.LabelPrefix);
            TraceBytes("context.Tls13_ClientTrafficIV", currentParams.ClientTrafficIv);
            currentParams.ServerTrafficKey = CipherSuite.HkdfExpandLabel(suite.GetMacId(), serverApplicationSecret, StringHelper.GetBytes("key"), PdfConstants.EmptyBytes, suite.GetKeyLength(), TlsConstants.LabelPrefix);
            TraceBytes("context.Tls13_ServerTrafficKey", currentParams.ServerTrafficKey);
            currentParams.ServerTrafficIv = CipherSuite.HkdfExpandLabel(suite.GetMacId(), serverApplicationSecret, StringHelper.GetBytes("iv"), PdfConstants.EmptyBytes, suite.GetIvLength(), TlsConstants.LabelPrefix);
            TraceBytes("context.Tls13_ServerTrafficIV", currentParams.ServerTrafficIv);
        }

        /// <summary>
        /// A client honours a server's HelloRequest only after a completed handshake (state 10).
        /// With renegotiation disabled it sends warning alert 100 instead; otherwise it starts over
        /// with a new ClientHello.
        /// </summary>
        private void ProcessHelloRequest(PacketBuffer a, int b)
        {
            FireStatus("HelloRequest message received; server wants to renegotiate connection");
            if (state != AlertUnexpectedMessage)
            {
                return;
            }
            if (!IsRenegotiationAllowed())
            {
                FireStatus("Renegotiate is disabled. Send NO_RENEGOTIATION alert message.");
                SendAlert(1, 100);
                return;
            }
            SendClientHello();
        }

        /// <summary>
        /// Server handling of a ClientHello for TLS 1.2 and lower. It negotiates the version, reads
        /// the random, session id, suites, compression and extensions, and lets the encryption sink
        /// swap the certificate. It then selects a suite and group and sends the server flight
        /// through SendServerHandshake. A ClientHello after a completed handshake is a
        /// renegotiation and is refused when not allowed.
        /// </summary>
        private void ProcessClientHello(PacketBuffer a, int b)
        {
            if (state == AlertUnexpectedMessage && !IsRenegotiationAllowed())
            {
                FireStatus("Renegotiate is disabled. Send NO_RENEGOTIATION alert message.");
                SendAlert(1, 100);
                return;
            }
            if (state != AlertUnexpectedMessage && state != 2)
            {
                UnexpectedMessage("ClientHello");
            }
            FireStatus(DescribeEnabledVersions());
            pendingParams = CreateSecurityParameters();
            ClientHello hello = new ClientHello();
            // The ClientHello object is parsed only to get the legacy version and supported
            // versions. The fields below are read again from the buffer itself, starting with the
            // two-byte version.
            hello.Parse(a.GetRawData(), new int[]
            {
                a.GetPosition()
            });
            a.ReadInt16();
            pendingParams.ClientVersion = (short)hello.legacyVersion;
            // b = true keeps 772 out of the result, so this path never picks TLS 1.3.
            short num = NegotiateVersion(hello, true);
            // When TLS 1.3 is enabled but a lower version was chosen, the matching sentinel is
            // written over the last bytes of ServerRandom. A TLS 1.3 client checks for it in
            // ProcessServerHello13.
            if (HasTls13Flag())
            {
                byte[] array = null;
                if (num == 771)
                {
                    array = TlsConstants.Tls12DowngradeSentinel;
                }
                else if (num == 770)
                {
                    array = TlsConstants.Tls11DowngradeSentinel;
                }
                if (array != null)
                {
                    ArrayUtil.Copy(array, 0, pendingParams.ServerRandom, pendingParams.ServerRandom.Length - array.Length, array.Length);
                }
            }
            isTls13 = false;
            pendingParams.Version = num;
            pendingParams.ClientRandom = a.ReadBytes(SessionIdLength);
            byte[] array2 = a.ReadBytes(a.ReadByte());
            CachedSession cached = FindSession(array2);
            if (cached != null)
            {
                FireStatus("Resuming previous SSL session.");
            }
            // Each suite id is 2 bytes, so a list length of 8 means four suites.
            int num2 = a.ReadInt16() / 2;
            int[] array3 = new int[num2];
            for (int i = 0; i < num2; i++)
            {
                array3[i] = a.ReadInt16() & 65535;
            }
            FireStatus(DescribeCipherSuites(array3));
            byte[] array4 = a.ReadBytes(a.ReadByte());
            int compression = -1;
            // The client must offer null compression (0); anything else ends the handshake with
            // alert 40.
            for (int j = 0; j < array4.Length; j++)
            {
                if (array4[j] == 0)
                {
                    compression = (int)array4[j];
                    break;
                }
            }
            if (compression != 0)
            {
                SendAlert(2, 40);
                throw new EngineException(IllegalParameterCode, "Could not agree on a compression method");
            }
            ObjectList extensionTypes = new ObjectList();
            ObjectList extensionData = new ObjectList();
            int num4 = a.GetRemainingLength();
            // The extension block must be consumed exactly. ReadTypedItems counts its own 2-byte
            // prefix, so its result is compared with all remaining bytes.
            if (num4 > 0 && ReadTypedItems(a, 2, 2, 2, extensionTypes, extensionData) != num4)
            {
                FailWithAlert(50, "Invalid Extensions.");
            }
            ObjectList groups = new ObjectList();
            ObjectList signatureSchemes = new ObjectList();
            for (int k = 0; k < extensionTypes.Count; k++)
            {
                int num5 = (int)extensionTypes[k] & 65535;
                byte[] array5 = (byte[])extensionData[k];
                switch (num5)
                {
                    case 10:
                        {
                            ObjectList offeredGroups = new ObjectList();
                            if (ReadIntList(new PacketBuffer(array5), 2, 2, offeredGroups) != array5.Length)
                            {
                                FailWithAlert(50, "Invalid EXT_SUPPORTED_GROUPS");
                            }
                            // Offered groups are kept in the client's order when they also appear
                            // in tls12SupportedGroups, so groups[0] below is the client's most
                            // preferred shared group.
                            string[] array6 = StringHelper.Split(tls12SupportedGroups, ",", true, false);
                            for (int l = 0; l < offeredGroups.Count; l++)
                            {
                                int num6 = (int)offeredGroups[l];
                                for (int m = 0; m < array6.Length; m++)
                                {
                                    if (TlsConstants.GetGroupId(array6[m]) == num6)
                                    {
                                        groups.Add(num6);
                                        break;
                                    }
                                }
                            }
                            break;
                        }
                    case 13:
                        {
                            if (ReadIntList(new PacketBuffer(array5), 2, 2, signatureSchemes) != array5.Length)
                            {
                                FailWithAlert(50, "Invalid EXT_SIG_ALG");
                            }
                            break;
                        }
                    case 23:
                        // Extended master secret (23) is used only when the local options enable
                        // it.
                        if (sessionOptions.isEnabled)
                        {
                            extendedMasterSecret = true;
                        }
                        break;
                    // renegotiation_info: on a first handshake the body must be empty. During
                    // renegotiation it must carry 12 or 36 bytes (TLS or SSL 3.0 Finished size)
                    // equal to the client's last verify data. Any mismatch is fatal.
                    case 65281:
                        {
                            PacketBuffer info = new PacketBuffer(array5);
                            int length = info.ReadByte();
                            if (length == 0)
                            {
                                if (state == AlertUnexpectedMessage)
                                {
                                    SendAlert(2, 40);
                                    throw new EngineException(DecodeErrorCode, "Invalid EXT_RENEGOTIATION_INFO");
                                }
                                clientVerifyData = (serverVerifyData = PdfConstants.EmptyBytes);
                            }
                            else
                            {
                                if (length != 12 && length != 36)
                                {
                                    SendAlert(2, 47);
                                    throw new EngineException(DecodeErrorCode, "Invalid EXT_RENEGOTIATION_INFO");
                                }
                                if (!StringHelper.BytesEqual(info.ReadBytes(length), clientVerifyData))
                                {
                                    SendAlert(2, 47);
                                    throw new EngineException(DecodeErrorCode, "Invalid EXT_RENEGOTIATION_INFO");
                                }
                                if (state == AlertUnexpectedMessage)
                                {
                                    renegotiating = true;
                                    FireStatus("Rehandshake start");
                                }
                            }
                            secureRenegotiation = true;
                            break;
                        }
                }
            }
            string text = "";
            string text2 = "";
            for (int n = 0; n < array3.Length; n++)
            {
                // Suite value 255 acts like an empty renegotiation_info: it is refused during
                // renegotiation and otherwise turns on secure renegotiation.
                if (array3[n] == 255)
                {
                    if (state == AlertUnexpectedMessage)
                    {
                        SendAlert(2, 40);
                        throw new EngineException(DecodeErrorCode, "Invalid EXT_RENEGOTIATION_INFO");
                    }
                    secureRenegotiation = true;
                    serverVerifyData = (clientVerifyData = PdfConstants.EmptyBytes);
                }
                // Builds the comma list of known suite names for the connection request event,
                // leaving out unknown ones.
                string text3 = CipherSuite.GetSuiteName(array3[n]);
                if (!text3.StartsWith("Unknown", StringComparison.Ordinal))
                {
                    if (text.Length > 0)
                    {
                        text += ",";
                    }
                    text += text3;
                }
            }
            for (int num7 = 0; num7 < signatureSchemes.Count; num7++)
            {
                string text4 = TlsConstants.GetSignatureSchemeName((int)signatureSchemes[num7]);
                // GetSignatureSchemeName returns the bare number for unknown schemes, so only
                // named schemes reach the event.
                if (!text4.Equals(((int)signatureSchemes[num7]).ToString() ?? ""))
                {
                    if (text2.Length > 0)
                    {
                        text2 += ",";
                    }
                    text2 += text4;
                }
            }
            // The current certificate's store fields go out through the one-element arrays, and
            // the handler may replace them.
            string item = StringHelper.BytesToString(localCertificate.GetStoreNameBytes());
            int[] array7 = new int[]
            {
                localCertificate.GetStoreType()
            };
            string[] array8 = new string[]
            {
                item
            };
            string[] array9 = new string[]
            {
                localCertificate.GetStorePassword()
            };
            string[] array10 = new string[]
            {
                localCertificate.GetSubjectDn()
            };
            FireConnectionRequest(text, text2, array7, array8, array9, array10);
            // The certificate is replaced only when all three strings came back non-null and at
            // least one of the four values differs.
            if (array8[0] != null && array9[0] != null && array10[0] != null && (array7[0] != localCertificate.GetStoreType() || !array8[0].Equals(item) || !array9[0].Equals(localCertificate.GetStorePassword()) || !array10[0].Equals(localCertificate.GetSubjectDn())))
            {
                localCertificate = new Certificate2(array7[0], array8[0], array9[0], array10[0]);
                pendingParams.LocalCertificate = localCertificate;
                FireStatus("The certificate is changed in the event SSLConnectionRequest.");
            }
            // Suite choice also depends on the certificate, the shared groups, the filter, client
            // authentication, weak-cipher permission and the chosen version.
            CipherSuite suite = CipherSuite.SelectSuite(array3, localCertificate, groups, cipherFilter, requireClientCertificate, allowWeakCiphers, false, num);
            if (suite == null)
            {
                SendAlert(2, 40);
                throw new EngineException(IllegalParameterCode, "Could not agree on a cipher suite");
            }
            FireStatus(DescribeTlsVersion(num));
            FireStatus("Selected Cipher Suite: " + ((suite != null) ? suite.ToString() : null));
            // Static ECDH takes its curve from the certificate's key. Ephemeral ECDH takes the
            // first shared group and fails with alert 40 when there is none.
            if (suite.IsEcdhFamily())
            {
                int num8;
                if (suite.IsEcdhStatic())
                {
                    num8 = EccKeyState.MapNamedCurveToAlgorithm(((CurveNames)CertificateHelper.GetEcKeyObject(localCertificate)).CurveId);
                }
                else
                {
                    if (groups.Count == 0)
                    {
                        SendAlert(2, 40);
                        throw new EngineException(IllegalParameterCode, "Could not agree on a group");
                    }
                    num8 = (int)groups[0];
                }
                FireStatus("Selected Group: " + TlsConstants.GetGroupName(num8));
                KeyExchangeBase keyExchange = KeyExchangeBase.CreateEcc();
                ((EccKeyState)(object)keyExchange).SetCurve(num8, false);
                pendingParams.KeyExchange = keyExchange;
            }
            // A session not found in the cache gets a fresh 32-byte id. A cached one keeps the
            // client's id, and SendServerHandshake then resumes.
            if (!isTls13 && cached == null)
            {
                array2 = GenerateSessionId();
            }
            pendingParams.SessionId = array2;
            pendingParams.ReadState.SetCipher(suite);
            pendingParams.ReadState.SetKeyLevel(compression);
            pendingParams.WriteState.SetCipher(suite);
            pendingParams.WriteState.SetKeyLevel(compression);
            pendingParams.InitializeCiphers();
            SendServerHandshake(cached);
        }

        /// <summary>
        /// Server handling of a ClientHello when TLS 1.3 is enabled. It chooses a version, suite
        /// and group, and falls back to ProcessClientHello when something lower wins. It checks an
        /// offered PSK, picks a signature scheme for the certificate and a key share, or sends a
        /// HelloRetryRequest when no share fits. It then sends the server flight.
        /// </summary>
        private void ProcessClientHello13(PacketBuffer a, int b)
        {
            ObjectList groups = new ObjectList();
            List<PskIdentity> list = new List<PskIdentity>();
            ObjectList signatureSchemes = new ObjectList();
            CipherSuite suite = null;
            ClientHello hello = new ClientHello();
            // isTls13 is set before parsing and cleared again if a lower version or a non-1.3
            // suite wins. selectedPskIndex and resumedState are reset so nothing from an earlier
            // hello carries over.
            isTls13 = true;
            selectedPskIndex = -1;
            resumedState = null;
            receivedClientHello = hello;
            // extraData keeps the complete ClientHello including its 4-byte header;
            // DeriveHandshakeSecrets hashes it for the early traffic secret.
            hello.extraData = StringHelper.SubArray(a.ToArray(), a.GetPosition() - 4, b + 4);
            // Parse works on a position copied into an array, so a itself is not advanced. The
            // fallback to ProcessClientHello relies on that.
            hello.Parse(a.GetRawData(), new int[]
            {
                a.GetPosition()
            });
            // b = false lets 772 win when the client lists it and TLS 1.3 is enabled; the client's
            // list order decides.
            short num = NegotiateVersion(hello, false);
            if (SecurityParameters.IsTls13Version(num))
            {
                // Offered groups are kept in the client's order when they appear in
                // tls13SupportedGroups and, in FIPS mode, also in DefaultGroupList.
                if (hello.Extensions.Contains(10))
                {
                    ObjectList offeredGroups = hello.Extensions.Find(10).GetSupportedGroups();
                    string[] array = StringHelper.Split(tls13SupportedGroups, ",", true, false);
                    for (int i = 0; i < offeredGroups.Count; i++)
                    {
                        int num2 = (int)offeredGroups[i];
                        for (int j = 0; j < array.Length; j++)
                        {
                            if (!PdfConstants.FipsMode || DefaultGroupList.Contains(array[j]))
                            {
                                if (TlsConstants.GetGroupId(array[j]) == num2)
                                {
                                    groups.Add(num2);
                                    break;
                                }
                            }
                        }
                    }
                }
                suite = CipherSuite.SelectSuite(hello.CipherSuites, localCertificate, groups, cipherFilter, requireClientCertificate, allowWeakCiphers, true, num);
                // A suite for an older version means the connection continues as TLS 1.2 or lower.
                if (suite != null && suite.GetTlsVersion() != 772)
                {
                    isTls13 = false;
                }
            }
            else
            {
                isTls13 = false;
            }
            if (!isTls13)
            {
                // When enabledProtocols equals Tls13Flags exactly, no fallback is possible and the
                // hello is refused with fatal alert 40.
                if (enabledProtocols == Tls13Flags)
                {
                    SendAlert(2, 40);
                    throw new EngineException(IllegalParameterCode, "Could not agree on tls version. Only tls 1.3 is accepted.");
                }
                ProcessClientHello(a, b);
                return;
            }
            if (state == AlertUnexpectedMessage && !IsRenegotiationAllowed())
            {
                FireStatus("Renegotiate is disabled. Send NO_RENEGOTIATION alert message.");
                SendAlert(1, 100);
                return;
            }
            if (state != AlertUnexpectedMessage && state != 2)
            {
                UnexpectedMessage("ClientHello");
            }
            FireStatus(DescribeEnabledVersions());
            // After a HelloRetryRequest the earlier pending parameters are kept, with
            // HelloRetrySent and ServerRandom, so the second hello continues the same negotiation.
            if (pendingParams == null || !pendingParams.HelloRetrySent)
            {
                pendingParams = CreateSecurityParameters();
            }
            pendingParams.ClientVersion = (short)hello.legacyVersion;
            pendingParams.Version = num;
            pendingParams.ClientRandom = hello.random;
            byte[] sessionId = hello.sessionId;
            CachedSession cached = FindSession(sessionId);
            if (cached != null)
            {
                FireStatus("Resuming previous SSL session.");
            }
            FireStatus(DescribeCipherSuites(hello.CipherSuites));
            if (hello.CompressionMethods.Length != 1 || hello.CompressionMethods[0] != 0)
            {
                SendAlert(2, 40);
                throw new EngineException(IllegalParameterCode, "Could not agree on a compression method");
            }
            if (hello.Extensions.Contains(13))
            {
                signatureSchemes = hello.Extensions.Find(13).GetIdentifierList();
            }
            if (hello.Extensions.Contains(51))
            {
                list = hello.Extensions.Find(51).GetPskIdentities();
            }
            // pre_shared_key (41): FindPsk opens each offered ticket and checks its binder against
            // the ClientHello bytes. A match sets resumed and the resumption secret. Early data is
            // accepted only if the client asked for it (42) and the ticket allows it (flags > 0).
            if (hello.Extensions.Contains(41))
            {
                byte[] pskData = hello.Extensions.Find(41).data;
                byte[] b2 = a.GetBytes(5, b + 4);
                int[] array2 = new int[]
                {
                    -1
                };
                resumedState = FindPsk(pskData, b2, array2);
                resumptionSecret = ((resumedState == null) ? PdfConstants.EmptyBytes : resumedState.masterSecret);
                resumptionNonce = PdfConstants.EmptyBytes;
                selectedPskIndex = array2[0];
                resumed = (selectedPskIndex >= 0);
                earlyDataAccepted = (resumed && hello.Extensions.Contains(42) && resumedState.flags > 0);
            }
            if (hello.Extensions.Contains(23) && sessionOptions.isEnabled)
            {
                extendedMasterSecret = true;
            }
            string b3 = "";
            string b4 = "";
            for (int k = 0; k < hello.CipherSuites.Length; k++)
            {
                // Suite value 255 turns on secure renegotiation with empty verify data. The loop
                // also builds the list of suite names for the connection request event.
                if (hello.CipherSuites[k] == 255)
                {
                    secureRenegotiation = true;
                    serverVerifyData = (clientVerifyData = PdfConstants.EmptyBytes);
                }
                string text = CipherSuite.GetSuiteName(hello.CipherSuites[k]);
                if (!text.StartsWith("Unknown", StringComparison.Ordinal))
                {
                    if (b3.Length > 0)
                    {
                        b3 += ",";
                    }
                    b3 += text;
                }
            }
            for (int l = 0; l < signatureSchemes.Count; l++)
            {
                string text2 = TlsConstants.GetSignatureSchemeName((int)signatureSchemes[l]);
                if (!text2.Equals(((int)signatureSchemes[l]).ToString() ?? ""))
                {
                    if (b4.Length > 0)
                    {
                        b4 += ",";
                    }
                    b4 += text2;
                }
            }
            string text3 = StringHelper.BytesToString(localCertificate.GetStoreNameBytes());
            int[] array3 = new int[]
            {
                localCertificate.GetStoreType()
            };
            string[] array4 = new string[]
            {
                text3
            };
            string[] array5 = new string[]
            {
                localCertificate.GetStorePassword()
            };
            string[] array6 = new string[]
            {
                localCertificate.GetSubjectDn()
            };
            FireConnectionRequest(b3, b4, array3, array4, array5, array6);
            // The certificate is replaced only when all three strings came back non-null and at
            // least one of the four values differs.
            if (array4[0] != null && array5[0] != null && array6[0] != null && (array3[0] != localCertificate.GetStoreType() || !array4[0].Equals(text3) || !array5[0].Equals(localCertificate.GetStorePassword()) || !array6[0].Equals(localCertificate.GetSubjectDn())))
            {
                localCertificate = new Certificate2(array3[0], array4[0], array5[0], array6[0]);
                pendingParams.LocalCertificate = localCertificate;
                FireStatus("The certificate is changed in the event SSLConnectionRequest.");
            }
            int num3 = 0;
            // Chooses the first scheme, in the client's order, that the local certificate can
            // produce. If the client sent no signature_algorithms, or none match, num3 stays 0 and
            // the handshake fails with alert 40.
            if (signatureSchemes.Count != 0)
            {
                ObjectList supported = GetSignatureSchemesForCertificate(localCertificate, tls13SignatureAlgorithms);
                for (int m = 0; m < signatureSchemes.Count; m++)
                {
                    int num4 = (int)signatureSchemes[m];
                    for (int n = 0; n < supported.Count; n++)
                    {
                        if (num4 == (int)supported[n])
                        {
                            pendingParams.PeerSignatureScheme = num4;
                            num3 = num4;
                            break;
                        }
                    }
                    if (num3 != 0)
                    {
                        pendingParams.LocalSignatureScheme = num3;
                        break;
                    }
                }
                if (traceEnabled)
                {
                    TraceMessage("Selected Tls13_PeerSignatureScheme:" + TlsConstants.GetSignatureSchemeName(pendingParams.PeerSignatureScheme));
                    TraceMessage("Selected Tls13_OurSignatureScheme:" + TlsConstants.GetSignatureSchemeName(pendingParams.LocalSignatureScheme));
                }
            }
            if (num3 == 0)
            {
                FailWithAlert(40, "Cannot find a matching signature scheme.");
            }
            if (suite == null)
            {
                SendAlert(2, 40);
                throw new EngineException(IllegalParameterCode, "Could not agree on a cipher suite");
            }
            FireStatus(DescribeTlsVersion(num));
            FireStatus("Selected Cipher Suite: " + ((suite != null) ? suite.ToString() : null));
            byte[] array7 = null;
            int num5 = 0;
            if (groups.Count == 0)
            {
                SendAlert(2, 40);
                throw new EngineException(IllegalParameterCode, "Could not agree on a group");
            }
            for (int num6 = 0; num6 < list.Count; num6++)
            {
                PskIdentity share = list[num6];
                for (int num7 = 0; num7 < groups.Count; num7++)
                {
                    if ((int)groups[num7] == share.obfuscatedTicketAge)
                    {
                        array7 = share.identity;
                        num5 = share.obfuscatedTicketAge;
                        break;
                    }
                }
                if (array7 != null)
                {
                    break;
                }
            }
            FireStatus("Selected Group: " + TlsConstants.GetGroupName(num5));
            // No usable share. The first time, the server sends a HelloRetryRequest for groups[0],
            // replacing the transcript with a message_hash entry: type 254, a 24-bit length, then
            // the hash of the first ClientHello. A second miss fails with alert 50.
            if (array7 == null)
            {
                if (groups.Count > 0 && !pendingParams.HelloRetrySent)
                {
                    pendingParams.SessionId = sessionId;
                    pendingParams.ReadState.SetCipher(suite);
                    pendingParams.InitializeCiphers();
                    byte[] array8 = pendingParams.HashHandshake(handshakeMessages.GetRawData());
                    handshakeMessages.Clear();
                    handshakeMessages.WriteByte(254);
                    handshakeMessages.WriteBytes(new byte[2]);
                    handshakeMessages.WriteByte(array8.Length);
                    handshakeMessages.WriteBytes(array8);
                    SendHelloRetryRequest(pendingParams, suite.GetSuiteId(), (int)groups[0]);
                    return;
                }
                FailWithAlert(50, "Invalid key share for DHE group.");
            }
            KeyExchangeBase keyExchange;
            // Groups 23, 24, 25, 29 and 30 use elliptic-curve keys; the rest are finite-field
            // groups. The server's key pair is created here so its public value can go into
            // ServerHello.
            if (IsEcdhGroup(num5))
            {
                keyExchange = KeyExchangeBase.CreateEcc();
                EccKeyState ecc = (EccKeyState)(object)keyExchange;
                ecc.SetCurve(num5, true);
                ecc.CreateActiveKey();
            }
            else
            {
                keyExchange = KeyExchangeBase.CreateFfdhe();
                keyExchange.Initialize(false, num5, true);
            }
            pendingParams.KeyExchange = keyExchange;
            TraceBytes("selectedKeyShare", array7);
            pendingParams.KeyExchange.SetPeerPublicValue(array7);
            pendingParams.SessionId = sessionId;
            pendingParams.ReadState.SetCipher(suite);
            pendingParams.WriteState.SetCipher(suite);
            pendingParams.InitializeCiphers();
            SendServerHandshake(cached);
        }

        /// <summary>
        /// Lists the TLS 1.3 schemes from the configured text b that the certificate's key can
        /// produce, in configured order. Key algorithm id 1 yields only the RSA-PSS schemes
        /// 2052–2054. Id 3 (elliptic curve) yields one ECDSA scheme for curve 0, 1 or 2, and id 4
        /// (Edwards) yields 2055 or 2056. A null certificate or any other key gives an empty list.
        /// </summary>
        private static ObjectList GetSignatureSchemesForCertificate(Certificate2 a, string b)
        {
            string[] array = StringHelper.Split(b, ",", true, false);
            int[] array2 = new int[array.Length];
            for (int i = 0; i < array.Length; i++)
            {
                array2[i] = TlsConstants.GetSignatureSchemeId(array[i]);
            }
            ObjectList result = new ObjectList();
            int num = 0;
            if (a != null)
            {
                num = a.GetKeyAlgorithmId();
            }
            if (num == 1)
            {
                for (int j = 0; j < array2.Length; j++)
                {
                    int num2 = array2[j];
                    if (num2 == 2052 || num2 == 2053 || num2 == 2054)
                    {
                        result.Add(num2);
                    }
                }
            }
            else if (num == 3)
            {
                int curveId = ((CurveNames)CertificateHelper.GetEcKeyObject(a)).CurveId;
                for (int k = 0; k < array2.Length; k++)
                {
                    int num3 = array2[k];
                    if (curveId == 0 && num3 == 1027)
                    {
                        result.Add(num3);
                    }
                    else if (curveId == 1 && num3 == 1283)
                    {
                        result.Add(num3);
                    }
                    else if (curveId == 2 && num3 == 1539)
                    {
                        result.Add(num3);
                    }
                }
            }
            else if (num == 4)
            {
                int curveId2 = ((CurveNames)CertificateHelper.GetEdKeyObject(a)).CurveId;
                for (int l = 0; l < array2.Length; l++)
                {
                    int num4 = array2[l];
                    if (curveId2 == 3 && num4 == 2055)
                    {
                        result.Add(num4);
                    }
                    else if (curveId2 == 4 && num4 == 2056)
                    {
                        result.Add(num4);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Sends a HelloRetryRequest as a ServerHello that carries HelloRetryRandom, the client's
        /// session id, suite b and the compression byte. Its extensions are key_share (51), naming
        /// only group c, and supported_versions (43). It goes through SendHandshake, so it follows
        /// the synthetic hash in the transcript. HelloRetrySent is set afterwards, which keeps the
        /// transcript when the second ClientHello arrives.
        /// </summary>
        private void SendHelloRetryRequest(SecurityParameters a, int b, int c)
        {
            PacketBuffer message = CreateHandshakeHeader(2);
            message.WriteUInt16(771);
            message.WriteBytes(TlsConstants.HelloRetryRandom);
            message.WriteByte(a.SessionId.Length);
            message.WriteBytes(a.SessionId);
            message.WriteUInt16(b);
            message.WriteByte(a.ReadState.GetKeyLevel());
            PacketBuffer extensions = new PacketBuffer();
            extensions.WriteUInt16(51);
            extensions.WriteUInt16(2);
            extensions.WriteUInt16(c);
            extensions.WriteUInt16(43);
            extensions.WriteUInt16(2);
            extensions.WriteInt16(a.Version);
            message.WriteUInt16(extensions.GetDataLength());
            message.WriteBytes(extensions.ToArray());
            SendHandshake(message);
            FireStatus("HelloRetryRequest message sent");
            a.HelloRetrySent = true;
        }

        /// <summary>
        /// Handles an SSL 2.0 format hello. Cipher specs are 3 bytes each, and the client's session
        /// id is read but replaced by a new one. The challenge, at least 16 bytes, becomes a
        /// 32-byte client random: shorter values are right-aligned after zeros, longer ones keep
        /// their last 32 bytes. Example: a 16-byte challenge gives 16 zero bytes followed by the
        /// challenge.
        /// </summary>
        private void ProcessSsl2ClientHello(PacketBuffer a)
        {
            FireStatus("ClientHello (SSL2) message received");
            short num = a.ReadInt16();
            if (num < Ssl3Version)
            {
                throw new EngineException(IllegalParameterCode, "SSL2 not supported");
            }
            pendingParams = CreateSecurityParameters();
            pendingParams.ClientVersion = num;
            num = SelectVersion(num);
            pendingParams.Version = num;
            int num2 = a.ReadInt16() / 3;
            int num3 = a.ReadInt16();
            int num4 = a.ReadInt16();
            int[] array = new int[num2];
            for (int i = 0; i < num2; i++)
            {
                array[i] = a.ReadInt24();
            }
            FireStatus(DescribeCipherSuites(array));
            CipherSuite suite = CipherSuite.SelectSuite(array, localCertificate, null, cipherFilter, requireClientCertificate, allowWeakCiphers, false, num);
            if (suite == null)
            {
                SendAlert(2, 40);
                throw new EngineException(IllegalParameterCode, "Could not agree on a cipher suite");
            }
            FireStatus(DescribeTlsVersion(num));
            FireStatus("Selected Cipher Suite: " + ((suite != null) ? suite.ToString() : null));
            byte[] array2 = a.ReadBytes(num3);
            array2 = GenerateSessionId();
            byte[] array3 = a.ReadBytes(num4);
            if (num4 < 16)
            {
                throw new EngineException(IllegalParameterCode, "SSL2 ClientHello challenge too short");
            }
            if (num4 >= 16 && num4 < SessionIdLength)
            {
                byte[] array4 = new byte[SessionIdLength];
                ArrayUtil.Copy(array3, 0, array4, array4.Length - num4, num4);
                array3 = array4;
            }
            else if (num4 > SessionIdLength)
            {
                byte[] array5 = new byte[SessionIdLength];
                ArrayUtil.Copy(array3, array3.Length - array5.Length, array5, 0, array5.Length);
                array3 = array5;
            }
            pendingParams.SessionId = array2;
            pendingParams.ClientRandom = array3;
            pendingParams.ReadState.SetCipher(suite);
            pendingParams.WriteState.SetCipher(suite);
            pendingParams.ReadState.SetKeyLevel(0);
            pendingParams.WriteState.SetKeyLevel(0);
            pendingParams.InitializeCiphers();
            SendServerHandshake(null);
        }

        /// <summary>
        /// Sends the extension list, which is empty except for early_data (42) when early data was
        /// accepted.
        /// </summary>
        private void SendEncryptedExtensions(SecurityParameters a)
        {
            PacketBuffer message = CreateHandshakeHeader(8);
            ExtensionList extensions = new ExtensionList();
            if (earlyDataAccepted)
            {
                extensions.Add(new TlsExtension(42, PdfConstants.EmptyBytes));
            }
            message.WriteBytes(extensions.Serialize());
            SendHandshake(message);
            FireStatus("Encrypted Extensions message sent");
        }

        /// <summary>
        /// Sends the server's answer once a ClientHello has been accepted; a is the cached session,
        /// or null.
        /// </summary>
        private void SendServerHandshake(CachedSession a)
        {
            // TLS 1.3: ServerHello goes out in the clear. Handshake secrets are derived next from
            // the transcript including it, so everything after is encrypted. Unless resumed, the
            // server sends a certificate request when required, then Certificate and
            // CertificateVerify, then Finished; application secrets come from the transcript
            // through that Finished.
            if (isTls13)
            {
                SendServerHello13(pendingParams);
                DeriveHandshakeSecrets();
                SendEncryptedExtensions(pendingParams);
                if (!resumed)
                {
                    if (requireClientCertificate && !pendingParams.ReadState.cipher.IsAnonymous())
                    {
                        SendCertificateRequest13();
                    }
                    SendCertificate13();
                    SendCertificateVerify13();
                }
                SendFinished(pendingParams);
                DeriveApplicationSecrets(true);
                // With early data, reading switches to the early keys and state 32 waits for
                // EndOfEarlyData. Otherwise state 3 waits for the client's certificate, or state 8
                // for its Finished.
                if (earlyDataAccepted)
                {
                    pendingParams.SetClientKeys(pendingParams.ClientEarlyKey, pendingParams.ClientEarlyIv);
                    pendingParams.ReadState.Update(pendingParams.ClientEarlyIv);
                    state = SessionIdLength;
                    return;
                }
                state = ((requireClientCertificate && !pendingParams.ReadState.cipher.IsAnonymous()) ? 3 : 8);
                return;
            }
            else
            {
                // TLS 1.2: a cached session resumes. Its master secret gives the key block, and
                // the server sends ChangeCipherSpec and Finished at once; the client answers with
                // its own.
                SendServerHello(pendingParams);
                state = 8;
                if (currentParams == null)
                {
                    currentParams = CreateSecurityParameters();
                }
                if (a != null)
                {
                    pendingParams.MasterSecret = a.GetMasterSecret();
                    resumed = true;
                    DeriveKeys(pendingParams);
                    SendChangeCipherSpec();
                    SendFinished(pendingParams);
                    return;
                }
                // A full handshake sends the certificate (unless anonymous), ServerKeyExchange
                // when the suite needs one, an optional CertificateRequest (which changes state 8
                // to 3) and ServerHelloDone, all buffered into a single write.
                BeginBuffering();
                try
                {
                    if (localCertificate != null && !pendingParams.ReadState.cipher.IsAnonymous())
                    {
                        SendCertificate();
                    }
                    SendServerKeyExchange();
                    if (requireClientCertificate && !pendingParams.ReadState.cipher.IsAnonymous())
                    {
                        SendCertificateRequest();
                    }
                    SendServerHelloDone();
                }
                finally
                {
                    FlushBuffered();
                }
                return;
            }
        }

        /// <summary>
        /// TLS 1.3 key schedule up to the handshake keys, shared by client and server. Early secret
        /// from the PSK, handshake secret from the DHE secret, client and server handshake traffic
        /// secrets from the transcript through ServerHello, then keys, IVs, finished keys and the
        /// master secret. It installs the handshake keys in both directions and promotes
        /// pendingParams into currentParams.
        /// </summary>
        private void DeriveHandshakeSecrets()
        {
            // Reset so a PSK from an earlier run is not reused; the shared DHE secret comes from
            // the key exchange object.
            pendingParams.PreSharedKey = null;
            pendingParams.KeyExchange.SkipKeyExchange();
            byte[] array = pendingParams.KeyExchange.ComputePremasterSecret();
            TraceBytes("dhSecret", array);
            pendingParams.InitializeCiphers();
            CipherSuite suite = pendingParams.ReadState.cipher;
            byte[] array2 = new byte[suite.GetMacDigestSize()];
            // When resumed, the PSK is expanded from the resumption secret with the "resumption"
            // label and nonce. Otherwise the zero-filled array2, of digest size, stands in for it.
            if (resumed)
            {
                pendingParams.PreSharedKey = CipherSuite.HkdfExpandLabel(suite.GetMacId(), resumptionSecret, StringHelper.GetBytes("resumption"), resumptionNonce, suite.GetMacDigestSize(), TlsConstants.LabelPrefix);
            }
            else if (pendingParams.PreSharedKey == null)
            {
                pendingParams.PreSharedKey = array2;
            }
            TraceBytes("PSK", pendingParams.PreSharedKey);
            // HmacOf(salt, input) serves as the extract step: here it takes the early secret from
            // the PSK.
            byte[] array3 = CipherSuite.HmacOf(suite.GetMacId(), array2, pendingParams.PreSharedKey);
            if (keyLogFile.Length > 0)
            {
                WriteKeyLog("CLIENT_EARLY_TRAFFIC_SECRET", pendingParams.ClientRandom, array3);
            }
            TraceBytes("Tls13_EarlySecret", array3);
            // The client early traffic secret is derived from the hash of the raw ClientHello, and
            // its key and IV are what a server uses to read early data.
            if (earlyDataAccepted)
            {
                byte[] array4 = CipherSuite.DeriveSecret(suite.GetMacId(), array3, TlsConstants.ClientEarlyLabel, CryptoProvider.ComputeHash(suite.GetMacName(), receivedClientHello.extraData), TlsConstants.LabelPrefix);
                if (keyLogFile.Length > 0)
                {
                    WriteKeyLog("CLIENT_EARLY_TRAFFIC_SECRET", pendingParams.ClientRandom, array4);
                }
                TraceBytes("Tls13_ClientEarlyTrafficSecret", array4);
                pendingParams.ClientEarlyKey = CipherSuite.HkdfExpandLabel(suite.GetMacId(), array4, StringHelper.GetBytes("key"), PdfConstants.EmptyBytes, suite.GetKeyLength(), TlsConstants.LabelPrefix);
                TraceBytes("Tls13_ClientEarlyTrafficKey", pendingParams.ClientEarlyKey);
                pendingParams.ClientEarlyIv = CipherSuite.HkdfExpandLabel(suite.GetMacId(), array4, StringHelper.GetBytes("iv"), PdfConstants.EmptyBytes, suite.GetIvLength(), TlsConstants.LabelPrefix);
                TraceBytes("Tls13_ClientEarlyTrafficIV", pendingParams.ClientEarlyIv);
            }
            byte[] array5 = CryptoProvider.ComputeHash(suite.GetMacName(), PdfConstants.EmptyBytes);
            TraceBytes("h0", array5);
            byte[] array6 = array3;
            // Handshake secret: extract with the derived secret as salt and the DHE secret as
            // input. The traffic secrets then use the hash of the transcript through ServerHello.
            array6 = CipherSuite.DeriveSecret(suite.GetMacId(), array3, TlsConstants.DerivedLabel, array5, TlsConstants.LabelPrefix);
            TraceBytes("preHandshakeSecret", array6);
            byte[] array7 = CipherSuite.HmacOf(suite.GetMacId(), array6, array);
            TraceBytes("Tls13_HandshakeSecret", array7);
            if (traceEnabled)
            {
                TraceBytes("h2 bytes:", handshakeMessages.ToArray());
            }
            byte[] array8 = pendingParams.HashHandshake(handshakeMessages.ToArray());
            TraceBytes("h2", array8);
            clientHandshakeSecret = CipherSuite.DeriveSecret(suite.GetMacId(), array7, TlsConstants.ClientHandshakeLabel, array8, TlsConstants.LabelPrefix);
            if (keyLogFile.Length > 0)
            {
                WriteKeyLog("CLIENT_HANDSHAKE_TRAFFIC_SECRET", pendingParams.ClientRandom, clientHandshakeSecret);
            }
            TraceBytes("Tls13_ClientHandshakeTrafficSecret", clientHandshakeSecret);
            serverHandshakeSecret = CipherSuite.DeriveSecret(suite.GetMacId(), array7, TlsConstants.ServerHandshakeLabel, array8, TlsConstants.LabelPrefix);
            if (keyLogFile.Length > 0)
            {
                WriteKeyLog("SERVER_HANDSHAKE_TRAFFIC_SECRET", pendingParams.ClientRandom, serverHandshakeSecret);
            }
            TraceBytes("Tls13_ServerHandshakeTrafficSecret", serverHandshakeSecret);
            byte[] array9 = CipherSuite.HkdfExpandLabel(suite.GetMacId(), clientHandshakeSecret, StringHelper.GetBytes("key"), PdfConstants.EmptyBytes, suite.GetKeyLength(), TlsConstants.LabelPrefix);
            TraceBytes("Tls13_ClientHandshakeKey", array9);
            byte[] clientIv = CipherSuite.HkdfExpandLabel(suite.GetMacId(), clientHandshakeSecret, StringHelper.GetBytes("iv"), PdfConstants.EmptyBytes, suite.GetIvLength(), TlsConstants.LabelPrefix);
            TraceBytes("Tls13_ClientHandshakeIV", clientIv);
            pendingParams.ClientHandshakeKey = array9;
            pendingParams.ClientHandshakeIv = clientIv;
            byte[] array10 = CipherSuite.HkdfExpandLabel(suite.GetMacId(), serverHandshakeSecret, StringHelper.GetBytes("key"), PdfConstants.EmptyBytes, suite.GetKeyLength(), TlsConstants.LabelPrefix);
            TraceBytes("Tls13_ServerHandshakeKey", array10);
            byte[] serverIv = CipherSuite.HkdfExpandLabel(suite.GetMacId(), serverHandshakeSecret, StringHelper.GetBytes("iv"), PdfConstants.EmptyBytes, suite.GetIvLength(), TlsConstants.LabelPrefix);
            TraceBytes("Tls13_ServerHandshakeIV", serverIv);
            // Master secret: one more derived step, extracted over the zero-filled array.
            // DeriveApplicationSecrets starts from it.
            byte[] derivedSecret = CipherSuite.DeriveSecret(suite.GetMacId(), array7, TlsConstants.DerivedLabel, array5, TlsConstants.LabelPrefix);
            pendingParams.MasterSecret = CipherSuite.HmacOf(suite.GetMacId(), derivedSecret, array2);
            TraceBytes("MasterSecret", pendingParams.MasterSecret);
            pendingParams.SetClientKeys(array9, clientIv);
            pendingParams.SetServerKeys(array10, serverIv);
            // Finished keys are installed as MAC keys. Both directions are activated with the
            // handshake keys before currentParams takes over the pending set.
            byte[] clientFinishedKey = CipherSuite.HkdfExpandLabel(suite.GetMacId(), clientHandshakeSecret, TlsConstants.FinishedLabel, PdfConstants.EmptyBytes, suite.GetMacDigestSize(), TlsConstants.LabelPrefix);
            TraceBytes("client_finished_key", clientFinishedKey);
            byte[] serverFinishedKey = CipherSuite.HkdfExpandLabel(suite.GetMacId(), serverHandshakeSecret, TlsConstants.FinishedLabel, PdfConstants.EmptyBytes, suite.GetMacDigestSize(), TlsConstants.LabelPrefix);
            TraceBytes("server_finished_key", serverFinishedKey);
            pendingParams.ClientFinishedKey = clientFinishedKey;
            pendingParams.SetMacKeys(clientFinishedKey, serverFinishedKey);
            pendingParams.SetIvs(clientIv, serverIv);
            pendingParams.ReadState.Activate();
            pendingParams.WriteState.Activate();
            if (currentParams == null)
            {
                currentParams = pendingParams;
                return;
            }
            currentParams.CopyFrom(pendingParams);
        }

        /// <summary>
        /// Client handling of a ServerHello for TLS 1.2 and lower. b tracks the remaining length,
        /// so extensions are parsed only when bytes remain after the compression byte. Example: a
        /// 70-byte body (2 + 32 + 1 + 32 + 2 + 1) has no extensions. State 1 follows, waiting for
        /// the server's certificate or key exchange.
        /// </summary>
        private void ProcessServerHello(PacketBuffer a, int b)
        {
            FireStatus("ServerHello message received");
            if (state != 0)
            {
                UnexpectedMessage("ServerHello");
            }
            short num = a.ReadInt16();
            if (!IsVersionEnabled(num))
            {
                throw new EngineException(HandshakeFailureCode, "Error during handshake: The client and server cannot communicate, because they do not possess a common algorithm.");
            }
            b -= 2;
            pendingParams.ServerRandom = a.ReadBytes(SessionIdLength);
            TraceBytes("ServerRandom", pendingParams.ServerRandom);
            b -= SessionIdLength;
            pendingParams.Version = num;
            byte[] array = a.ReadBytes(a.ReadByte());
            b -= array.Length + 1;
            int num2 = a.ReadInt16() & 65535;
            byte b2 = a.ReadByte();
            b -= 3;
            pendingParams.SessionId = array;
            pendingParams.ReadState.SetCipherSuite(num2);
            pendingParams.ReadState.SetKeyLevel(b2);
            pendingParams.WriteState.SetCipherSuite(num2);
            pendingParams.WriteState.SetKeyLevel(b2);
            pendingParams.InitializeCiphers();
            if (b > 0)
            {
                int b3 = a.ReadInt16();
                ProcessServerHelloExtensions(a, b3);
            }
            FireStatus(DescribeTlsVersion((int)pendingParams.Version));
            FireStatus("Selected " + pendingParams.ReadState.cipher?.ToString() + " cipher suite");
            state = 1;
            resumed = false;
            // If the server echoed the cached session id, CreateSecurityParameters has already
            // loaded its master secret. The key block is derived at once and state 8 waits for the
            // server's ChangeCipherSpec and Finished.
            if (session != null && array.Length != 0 && session.MatchesSessionId(array))
            {
                state = 8;
                DeriveKeys(pendingParams);
                if (keyLogFile.Length > 0 && pendingParams.Version != 772)
                {
                    WriteKeyLog("CLIENT_RANDOM", pendingParams.ClientRandom, pendingParams.MasterSecret);
                }
                if (currentParams == null)
                {
                    currentParams = pendingParams;
                }
                else
                {
                    currentParams.CopyFrom(pendingParams);
                }
                resumed = true;
                FireStatus("Resuming previous SSL session.");
            }
        }

        /// <summary>
        /// Client handling of a ServerHello when TLS 1.3 was offered. For a lower version it checks
        /// the downgrade sentinel and hands over to ProcessServerHello. For TLS 1.3 it checks the
        /// suite, the PSK choice and the key share, then derives handshake secrets. A
        /// HelloRetryRequest instead rebuilds the transcript and sends a second ClientHello.
        /// </summary>
        private void ProcessServerHello13(PacketBuffer a, int b)
        {
            FireStatus("ServerHello message received");
            if (state != 0)
            {
                UnexpectedMessage("ServerHello");
            }
            ServerHello hello = new ServerHello();
            int[] array = new int[]
            {
                a.GetPosition()
            };
            hello.Parse(a.ToArray(), array);
            int num = hello.GetNegotiatedVersion();
            if (!IsVersionEnabled((short)num))
            {
                throw new EngineException(HandshakeFailureCode, "Error during handshake: The client and server cannot communicate, because they do not possess a common algorithm.");
            }
            pendingParams.ServerRandom = hello.random;
            TraceBytes("ServerRandom", pendingParams.ServerRandom);
            pendingParams.Version = (short)num;
            isTls13 = SecurityParameters.IsTls13Version(num);
            if (!isTls13)
            {
                byte[] array2 = null;
                string str = "";
                if (num == 771)
                {
                    array2 = TlsConstants.Tls12DowngradeSentinel;
                    str = "tls 1.2 downgrade attack detected.";
                }
                else
                {
                    array2 = TlsConstants.Tls11DowngradeSentinel;
                    str = "tls 1.1 downgrade attack detected.";
                }
                // The sentinel is compared from its last byte backwards against the end of
                // ServerRandom. num3 < 0 means every byte matched, which is fatal only when TLS
                // 1.3 is enabled here.
                if (array2 != null)
                {
                    int num2 = pendingParams.ServerRandom.Length - array2.Length;
                    int num3 = array2.Length - 1;
                    while (num3 >= 0 && array2[num3] == pendingParams.ServerRandom[num2 + num3])
                    {
                        num3--;
                    }
                    if (num3 < 0 && HasTls13Flag())
                    {
                        FailWithAlert(47, str);
                    }
                }
                ProcessServerHello(a, b);
                return;
            }
            bool flag = false;
            // A ServerRandom equal to HelloRetryRandom marks a HelloRetryRequest, which may come
            // only once per handshake.
            if (StringHelper.BytesEqual(pendingParams.ServerRandom, TlsConstants.HelloRetryRandom))
            {
                if (pendingParams.HelloRetrySent)
                {
                    FailWithAlert(AlertUnexpectedMessage, "HELLO_RETRY_REQUEST can only be sent once.");
                }
                flag = true;
                pendingParams.HelloRetrySent = true;
            }
            if (!IsVersionSupported(772))
            {
                FailWithAlert(70, "Invalid version.");
            }
            FireStatus(DescribeTlsVersion(772));
            pendingParams.SessionId = hello.sessionId;
            short num4 = (short)hello.cipherSuite;
            bool flag3 = false;
            // The server's suite must be one of those offered in the ClientHello.
            for (int i = 0; i < offeredCipherSuites.Length; i++)
            {
                if ((int)num4 == offeredCipherSuites[i])
                {
                    flag3 = true;
                    break;
                }
            }
            if (!flag3)
            {
                FailWithAlert(47, "Cipher suite invalid.");
            }
            FireStatus("Selected cipher suite: " + CipherSuite.GetSuiteName((int)num4));
            pendingParams.ReadState.SetCipherSuite(num4);
            pendingParams.WriteState.SetCipherSuite(num4);
            byte b2 = hello.compressionMethod;
            pendingParams.ReadState.SetKeyLevel(b2);
            pendingParams.WriteState.SetKeyLevel(b2);
            resumed = false;
            byte[] array3 = null;
            if (hello.HasExtension(44))
            {
                pendingParams.Cookie = hello.GetHelloRetryCookie();
            }
            // The client offers a single PSK identity, so only index 0 is accepted.
            if (hello.HasExtension(41))
            {
                if (hello.GetSelectedPskIdentity() == 0)
                {
                    resumed = true;
                }
                else
                {
                    FailWithAlert(47, "Invalid EXT_PRE_SHARED_KEY.");
                }
            }
            if (hello.HasExtension(51))
            {
                // A HelloRetryRequest names the group the server wants; it must be known, and
                // becomes RetryGroup for the next key share.
                if (flag)
                {
                    bool flag4 = false;
                    int num5 = hello.GetSelectedKeyShareGroup();
                    string[] array4 = StringHelper.Split(AllSupportedGroupList, ",", true, false);
                    for (int j = 0; j < array4.Length; j++)
                    {
                        if (num5 == TlsConstants.GetGroupId(array4[j]))
                        {
                            flag4 = true;
                            break;
                        }
                    }
                    if (!flag4)
                    {
                        FailWithAlert(50, "Cannot find a matching group id in HELLO_RETRY_REQUEST, the selected groupid is: " + num5.ToString());
                    }
                    pendingParams.RetryGroup = num5;
                }
                else
                {
                    // A normal ServerHello must carry one share, for a group the client generated
                    // a key for. The stored key exchange object supplies the private key.
                    if (pendingParams.KeyExchange != null)
                    {
                        FailWithAlert(47, "The server sent more than one server_share entry.");
                    }
                    PskIdentity share = hello.GetSelectedKeyShare();
                    array3 = share.identity;
                    FireStatus("Selected Group: " + TlsConstants.GetGroupName(share.obfuscatedTicketAge));
                    TraceBytes("group_key", share.identity);
                    for (int k = 0; k < clientKeyShares.Count; k++)
                    {
                        KeyExchangeBase keyExchange = (KeyExchangeBase)clientKeyShares[k];
                        if (keyExchange.GetGroupId() == share.obfuscatedTicketAge)
                        {
                            pendingParams.KeyExchange = keyExchange;
                            break;
                        }
                    }
                    if (pendingParams.KeyExchange == null)
                    {
                        FailWithAlert(47, "No matching group found.");
                    }
                }
            }
            if (!flag)
            {
                TraceBytes("group_key", array3);
                pendingParams.KeyExchange.SetPeerPublicValue(array3);
                DeriveHandshakeSecrets();
            }
            // Retry: the transcript becomes message_hash of the first ClientHello followed by the
            // HelloRetryRequest bytes. SendClientHello13 keeps it because HelloRetrySent is now
            // true.
            if (flag)
            {
                pendingParams.SessionId = null;
                pendingParams.InitializeCiphers();
                byte[] array5 = handshakeMessages.GetRawData();
                int num6 = array5.Length - (a.GetDataLength() - 4 - 1);
                byte[] data = pendingParams.HashHandshake(handshakeMessages.GetBytes(0, num6));
                handshakeMessages.Clear();
                handshakeMessages.WriteByte(254);
                handshakeMessages.WriteBytes(new byte[2]);
                handshakeMessages.WriteByte(data.Length);
                handshakeMessages.WriteBytes(data);
                handshakeMessages.WriteRange(array5, num6, array5.Length - num6);
                SendClientHello13();
                return;
            }
            state = StateWaitServerHello;
        }

        /// <summary>
        /// Walks the ServerHello extension block; b counts remaining bytes and each entry takes 4
        /// plus its length. ALPN (16) sets negotiatedProtocols, extension 23 turns on extended
        /// master secret when the local options allow it, and anything else is skipped.
        /// </summary>
        private void ProcessServerHelloExtensions(PacketBuffer a, int b)
        {
            while (b > 0)
            {
                int num = a.ReadInt16();
                int num2 = a.ReadInt16();
                switch (num)
                {
                    default:
                        a.ReadBytes(num2);
                        break;
                    case 16:
                        {
                            int num3 = a.ReadInt16();
                            while (num3 > 0)
                            {
                                int num4 = (int)a.ReadByte();
                                if (negotiatedProtocols.Length > 0)
                                {
                                    negotiatedProtocols += ",";
                                }
                                negotiatedProtocols = StringHelper.GetString(a.ReadBytes(num4));
                                num3 -= num4 + 1;
                            }
                            break;
                        }
                    case 23:
                        if (sessionOptions.isEnabled)
                        {
                            extendedMasterSecret = true;
                        }
                        break;
                }
                b -= 4 + num2;
            }
        }

        /// <summary>
        /// Reads a TLS 1.2 Certificate message: a 24-bit list length, then certificates each with a
        /// 24-bit length. It is accepted by a client in state 1 or a server in state 3. Only the
        /// first certificate becomes the peer certificate, and the whole list feeds
        /// VerifyCertificate, which may throw or end the connection. A server then waits for
        /// CertificateVerify (state 4).
        /// </summary>
        private void ProcessCertificate(PacketBuffer a, int b)
        {
            FireStatus("Certificate message received");
            if ((isClient && state != 1) || (!isClient && state != 3))
            {
                UnexpectedMessage("Certificate");
            }
            ObjectList certificates = new ObjectList();
            int num2 = a.ReadInt24();
            int num3 = 0;
            while (num3 < num2)
            {
                int num4 = a.ReadInt24();
                num3 += 3;
                if (num4 > 0)
                {
                    byte[] certificate = a.ReadBytes(num4);
                    certificates.Add(certificate);
                    num3 += num4;
                    if (!IsPeerCertificateRequested())
                    {
                        break;
                    }
                }
            }
            if (certificates.Count > 0)
            {
                pendingParams.PeerCertificate = new Certificate2((byte[])certificates[0]);
            }
            if (pendingParams.PeerCertificate == null && !isClient && requireClientCertificate)
            {
                throw new EngineException(HandshakeFailureCode, "Client did not send any certificates and SSLAuthenticateClients is true");
            }
            VerifyCertificate(pendingParams.PeerCertificate, certificates);
            // Key exchange ids 13 and 14 take the elliptic-curve key from the peer's certificate
            // instead of a key exchange message.
            if (pendingParams.ReadState.cipher.GetKeyExchange() == 13 || pendingParams.ReadState.cipher.GetKeyExchange() == 14)
            {
                KeyExchangeBase keyExchange = KeyExchangeBase.CreateEcc();
                EccKeyState ecc = (EccKeyState)(object)keyExchange;
                CurveNames curve = (CurveNames)CertificateHelper.GetEcKeyObject(pendingParams.PeerCertificate);
                ecc.ImportKeyMaterial(curve);
                pendingParams.KeyExchange = keyExchange;
            }
            if (!isClient)
            {
                state = 4;
            }
            remoteSignatureScheme = pendingParams.PeerCertificate.GetSigningAlgorithm();
        }

        /// <summary>
        /// TLS 1.3 Certificate, accepted in state 3 or 31. CertificateMessage parses the list; the
        /// first entry becomes the peer certificate and the whole list is validated. Both sides
        /// then wait for CertificateVerify (state 4).
        /// </summary>
        private void ProcessCertificate13(PacketBuffer a, int b)
        {
            FireStatus("Certificate message received");
            if (state != 3 && state != StateWaitCertificate)
            {
                UnexpectedMessage("Certificate");
            }
            int[] array = new int[]
            {
                a.GetPosition()
            };
            CertificateMessage message = new CertificateMessage(true);
            message.Parse(a.ToArray(), array);
            if (message.Certificates.Count > 0)
            {
                pendingParams.PeerCertificate = new Certificate2((byte[])message.Certificates[0]);
            }
            if (pendingParams.PeerCertificate == null && !isClient && requireClientCertificate)
            {
                throw new EngineException(HandshakeFailureCode, "Client did not send any certificates and SSLAuthenticateClients is true");
            }
            VerifyCertificate(pendingParams.PeerCertificate, message.Certificates);
            if (pendingParams.ReadState.cipher.GetKeyExchange() == 13 || pendingParams.ReadState.cipher.GetKeyExchange() == 14)
            {
                KeyExchangeBase keyExchange = KeyExchangeBase.CreateEcc();
                EccKeyState ecc = (EccKeyState)(object)keyExchange;
                CurveNames curve = (CurveNames)CertificateHelper.GetEcKeyObject(pendingParams.PeerCertificate);
                ecc.ImportKeyMaterial(curve);
                pendingParams.KeyExchange = keyExchange;
            }
            state = 4;
            remoteSignatureScheme = pendingParams.PeerCertificate.GetSigningAlgorithm();
        }

        /// <summary>
        /// Checks a TLS 1.2-and-lower CertificateVerify in state 4: a signature over the transcript
        /// up to the previous message. TLS 1.2 names the scheme, whose hash byte selects the
        /// digest. Older versions, or an unknown hash, use MD5SHA1 for RSA keys and SHA1 otherwise,
        /// with RSA raised to SHA256 or SHA384 by PrfHashType. Success moves to state 8.
        /// </summary>
        private void ProcessCertificateVerify(PacketBuffer a, int b)
        {
            FireStatus("CertificateVerify message received");
            if (state != 4)
            {
                UnexpectedMessage("CertificateVerify");
            }
            string text = "";
            if (pendingParams.IsTls12())
            {
                int signatureScheme = (int)a.ReadInt16();
                text = GetHashNameFromScheme(signatureScheme);
                if (traceEnabled)
                {
                    TraceMessage("CertificateVerify SignatureScheme:" + TlsConstants.GetSignatureSchemeName(signatureScheme));
                }
            }
            byte[] array = a.ReadBytes(a.ReadInt16());
            TraceBytes("signature", array);
            byte[] array2 = GetHandshakeMessages();
            TraceBytes("data for h2 : hsMessages", array2);
            bool flag = pendingParams.PeerCertificate.GetKeyAlgorithmId() == 1;
            if (text.Length == 0)
            {
                text = (flag ? "MD5SHA1" : "SHA1");
                if (flag && pendingParams.PrfHashType == 1)
                {
                    text = "SHA256";
                }
                if (flag && pendingParams.PrfHashType == 2)
                {
                    text = "SHA384";
                }
            }
            if (!pendingParams.VerifySignature(array2, array, text, false))
            {
                FireStatus("Could not validate client certificate verify message");
                throw new EngineException(HandshakeFailureCode, "Could not verify certificate verify signature");
            }
            remoteSignatureScheme = DescribeSignatureScheme(pendingParams.PeerCertificate, text, false);
            state = 8;
        }

        /// <summary>
        /// TLS 1.3 CertificateVerify. SessionTicketInfo serves as the container: ticketAge carries
        /// the scheme and ticket the signature. The signed content is built from the transcript,
        /// which does not yet include this message. RSA-PSS schemes are verified as PSS. Success
        /// moves to state 8.
        /// </summary>
        private void ProcessCertificateVerify13(PacketBuffer a, int b)
        {
            FireStatus("CertificateVerify message received");
            if (state != 4)
            {
                UnexpectedMessage("CertificateVerify");
            }
            SessionTicketInfo verify = new SessionTicketInfo(true);
            int[] array = new int[]
            {
                a.GetPosition()
            };
            verify.Parse(a.ToArray(), array);
            pendingParams.PeerSignatureScheme = verify.ticketAge;
            if (traceEnabled)
            {
                TraceMessage("CertificateVerify SignatureScheme:" + TlsConstants.GetSignatureSchemeName(verify.ticketAge));
            }
            byte[] signature = verify.ticket;
            TraceBytes("signature", signature);
            byte[] array2 = GetHandshakeMessages();
            TraceBytes("data for h2 : hsMessages", array2);
            byte[] array3 = pendingParams.BuildCertificateVerifyContent(array2, false);
            TraceBytes("toVerify", array3);
            string text = TlsConstants.GetSchemeHashName(pendingParams.PeerSignatureScheme);
            bool isPss = pendingParams.IsPssScheme(pendingParams.PeerSignatureScheme);
            if (!pendingParams.VerifySignature(array3, signature, text, isPss))
            {
                FireStatus("Could not validate client certificate verify message");
                throw new EngineException(HandshakeFailureCode, "Could not verify certificate verify signature");
            }
            remoteSignatureScheme = DescribeSignatureScheme(pendingParams.PeerCertificate, text, false);
            state = 8;
        }

        /// <summary>
        /// Dispatches ServerKeyExchange by the suite's key exchange id: 2 is ephemeral RSA, 11, 12
        /// and 15 are ephemeral elliptic curve, and 1, 13 and 14 must not send one. Everything else
        /// is parsed as finite-field Diffie-Hellman. Only valid in state 1.
        /// </summary>
        private void ProcessServerKeyExchange(PacketBuffer a, int b)
        {
            FireStatus("ServerKeyExchange message received");
            if (state != 1)
            {
                UnexpectedMessage("ServerKeyExchange");
            }
            switch (pendingParams.ReadState.cipher.GetKeyExchange())
            {
                case 2:
                    ProcessServerRsaKeyExchange(a);
                    return;
                case 11:
                case 12:
                case 15:
                    ProcessServerEcdhKeyExchange(a, b);
                    return;
                case 1:
                case 13:
                case 14:
                    UnexpectedMessage("ServerKeyExchange");
                    return;
                default:
                    ProcessServerDhKeyExchange(a, b);
                    return;
            }
        }

        /// <summary>
        /// TLS 1.3 CertificateRequest, valid in state 31. The client keeps the request context for
        /// its Certificate. For signature_algorithms (13) or signature_algorithms_cert (50), it
        /// picks the first offered scheme its own certificate supports, and the choice from 50 wins
        /// over 13. A certificate that supports none fails with alert 40, no overlap with alert
        /// 109, and unknown extensions are ignored.
        /// </summary>
        private void ProcessCertificateRequest13(PacketBuffer a, int b)
        {
            FireStatus("CertificateRequest message received");
            if (state != StateWaitCertificate)
            {
                UnexpectedMessage("CertificateRequest");
            }
            CertificateRequest request = new CertificateRequest();
            int[] offset = new int[]
            {
                a.GetPosition()
            };
            request.Parse(a.ToArray(), offset);
            pendingParams.CertificateRequestContext = request.requestContext;
            bool flag = false;
            for (int i = 0; i < request.Extensions.GetCount(); i++)
            {
                TlsExtension extension = request.Extensions.GetAt(i);
                if (extension.extensionType == 13 || extension.extensionType == 50)
                {
                    ObjectList offered = extension.GetIdentifierList();
                    ObjectList supported = GetSignatureSchemesForCertificate(localCertificate, tls13SignatureAlgorithms);
                    if (supported.Count == 0)
                    {
                        FailWithAlert(40, "Invalid signature schemes: " + tls13SignatureAlgorithms);
                    }
                    int num = 0;
                    for (int j = 0; j < offered.Count; j++)
                    {
                        int num2 = (int)offered[j];
                        for (int k = 0; k < supported.Count; k++)
                        {
                            if (num2 == (int)supported[k])
                            {
                                num = num2;
                                break;
                            }
                        }
                        if (num > 0)
                        {
                            break;
                        }
                    }
                    if (num == 0)
                    {
                        FailWithAlert(109, "No matching signature scheme.");
                    }
                    if (extension.extensionType == 50)
                    {
                        if (traceEnabled)
                        {
                            TraceMessage("Selected Tls13_OurSignatureScheme(EXT_SIG_ALG_CERT):" + TlsConstants.GetSignatureSchemeName(num));
                        }
                        flag = true;
                        pendingParams.LocalSignatureScheme = num;
                    }
                    else if (!flag)
                    {
                        if (traceEnabled)
                        {
                            TraceMessage("Selected Tls13_OurSignatureScheme(EXT_SIG_ALG):" + TlsConstants.GetSignatureSchemeName(num));
                        }
                        pendingParams.LocalSignatureScheme = num;
                    }
                }
                else
                {
                    FireStatus("Unknown extension \"" + extension.extensionType.ToString() + "\" in the CertificateRequest, ignore it.");
                }
            }
            state = 3;
            pendingParams.CertificateRequested = true;
        }

        /// <summary>
        /// TLS 1.2 client: the certificate types and the CA name list are read and thrown away.
        /// Only the request itself is kept, which makes ProcessServerHelloDone send Certificate and
        /// CertificateVerify.
        /// </summary>
        private void ProcessCertificateRequest(PacketBuffer a, int b)
        {
            FireStatus("CertificateRequest message received");
            if (state != 1)
            {
                UnexpectedMessage("CertificateRequest");
            }
            int i = a.ReadByte() & 65535;
            int[] array = new int[i];
            for (int i2 = 0; i2 < i; i2++)
            {
                array[i2] = (int)a.ReadByte();
            }
            int num = a.ReadInt16();
            a.ReadBytes(num);
            pendingParams.CertificateRequested = true;
        }

        /// <summary>
        /// Reads an elliptic-curve ServerKeyExchange. Only curve type 3 (named curve) is accepted:
        /// a 2-byte group id, then a point with a 1-byte length. Unless the suite is anonymous, the
        /// signature covers both randoms plus these parameter bytes.
        /// </summary>
        private void ProcessServerEcdhKeyExchange(PacketBuffer a, int b)
        {
            KeyExchangeBase keyExchange = KeyExchangeBase.CreateEcc();
            int num = a.GetPosition();
            byte b2 = a.ReadByte();
            if (b2 == 3)
            {
                int num2 = a.ReadInt16() & 65535;
                FireStatus("Selected Group: " + TlsConstants.GetGroupName(num2));
                byte[] publicValue = a.ReadBytes(a.ReadByte() & 255);
                EccKeyState ecc = (EccKeyState)(object)keyExchange;
                ecc.SetCurve(num2, false);
                ecc.SetPeerPublicValue(publicValue);
            }
            else
            {
                throw new EngineException("Unsupported curve type: " + b2.ToString());
            }
            int num3 = a.GetPosition() - num;
            byte[] array = a.GetBytes(num, num3);
            if (!pendingParams.ReadState.cipher.IsAnonymous())
            {
                bool flag = false;
                string text = pendingParams.ReadState.cipher.IsRsaAuth() ? "MD5SHA1" : "SHA1";
                // In the TLS 1.2 SignatureAndHashAlgorithm, the first byte picks the hash (1–6).
                // Values 2052–2054 and 2057–2059 are RSA-PSS with SHA256, SHA384 or SHA512.
                // Unknown values keep the default digest and produce only a status line.
                if (pendingParams.IsTls12())
                {
                    int num4 = (int)a.ReadByte();
                    int num5 = num4 << 8 | (int)a.ReadByte();
                    if (num4 == 1)
                    {
                        text = "MD5";
                    }
                    else if (num4 == 2)
                    {
                        text = "SHA1";
                    }
                    else if (num4 == 3)
                    {
                        text = "SHA224";
                    }
                    else if (num4 == 4)
                    {
                        text = "SHA256";
                    }
                    else if (num4 == 5)
                    {
                        text = "SHA384";
                    }
                    else if (num4 == 6)
                    {
                        text = "SHA512";
                    }
                    else if (num5 == 2052 || num5 == 2057)
                    {
                        text = "SHA256";
                        flag = true;
                    }
                    else if (num5 == 2053 || num5 == 2058)
                    {
                        text = "SHA384";
                        flag = true;
                    }
                    else if (num5 == 2054 || num5 == 2059)
                    {
                        text = "SHA512";
                        flag = true;
                    }
                    else
                    {
                        FireStatus("onServerECDHKeyExchange: Unknown hash algorithm value 0x" + StringHelper.ToHex(num5));
                    }
                }
                VerifyKeyExchangeSignature(array, a, text, flag);
                remoteSignatureScheme = DescribeSignatureScheme(pendingParams.PeerCertificate, text, flag);
            }
            pendingParams.KeyExchange = keyExchange;
        }

        /// <summary>
        /// Reads a finite-field Diffie-Hellman ServerKeyExchange: prime, generator and public
        /// value, each with a 2-byte length. Primes under 1024 bits are refused unless weak ciphers
        /// are allowed. Example: a 128-byte prime (1024 bits) passes, and a 96-byte one (768 bits)
        /// fails with alert 47.
        /// </summary>
        private void ProcessServerDhKeyExchange(PacketBuffer a, int b)
        {
            KeyExchangeBase keyExchange = KeyExchangeBase.CreateDh();
            int num = a.GetPosition();
            keyExchange.SetPrime(a.ReadBytes(a.ReadInt16()));
            keyExchange.SetGenerator(a.ReadBytes(a.ReadInt16()));
            keyExchange.SetPeerPublicValue(a.ReadBytes(a.ReadInt16()));
            if (!allowWeakCiphers && keyExchange.GetPrime().Length * 8 < 1024)
            {
                SendAlert(2, 47);
                throw new EngineException(DecodeErrorCode, "Received a weak ephemeral Diffie-Hellman key (less than 1024 bits) in Server Key Exchange handshake message.");
            }
            int num2 = a.GetPosition() - num;
            byte[] array = a.GetBytes(num, num2);
            if (!pendingParams.ReadState.cipher.IsAnonymous())
            {
                bool flag = false;
                string text = pendingParams.ReadState.cipher.IsRsaAuth() ? "MD5SHA1" : "SHA1";
                // For TLS 1.2 the 2-byte scheme decides the digest: 513, 1025, 1281 and 1537
                // (0x0201, 0x0401, 0x0501, 0x0601) mean SHA1, SHA256, SHA384 and SHA512, and the
                // 2052–2059 values mean PSS. An unknown value keeps the digest chosen from the
                // suite and PRF.
                if (pendingParams.IsTls12())
                {
                    int num3 = a.ReadInt16();
                    if (pendingParams.ReadState.cipher.IsRsaAuth())
                    {
                        text = "SHA256";
                        if (pendingParams.PrfHashType == 2)
                        {
                            text = "SHA384";
                        }
                    }
                    if (num3 == 513)
                    {
                        text = "SHA1";
                    }
                    else if (num3 == 1281)
                    {
                        text = "SHA384";
                    }
                    else if (num3 == 1025)
                    {
                        text = "SHA256";
                    }
                    else if (num3 == 1537)
                    {
                        text = "SHA512";
                    }
                    else if (num3 == 2052 || num3 == 2057)
                    {
                        text = "SHA256";
                        flag = true;
                    }
                    else if (num3 == 2053 || num3 == 2058)
                    {
                        text = "SHA384";
                        flag = true;
                    }
                    else if (num3 == 2054 || num3 == 2059)
                    {
                        text = "SHA512";
                        flag = true;
                    }
                    else
                    {
                        FireStatus("onServerDHKeyExchange: Unknown hash algorithm value 0x" + StringHelper.ToHex(num3));
                    }
                }
                VerifyKeyExchangeSignature(array, a, text, flag);
                remoteSignatureScheme = DescribeSignatureScheme(pendingParams.PeerCertificate, text, flag);
            }
            pendingParams.KeyExchange = keyExchange;
        }

        /// <summary>
        /// Reads an ephemeral RSA key (modulus and exponent, each with a 2-byte length) signed with
        /// MD5SHA1 over both randoms. SendRsaClientKeyExchange later encrypts the pre-master secret
        /// with it.
        /// </summary>
        private void ProcessServerRsaKeyExchange(PacketBuffer a)
        {
            RSAParameters rsaparameters = default(RSAParameters);
            int num = a.GetPosition();
            rsaparameters.Modulus = a.ReadBytes(a.ReadInt16());
            rsaparameters.Exponent = a.ReadBytes(a.ReadInt16());
            int num2 = a.GetPosition();
            byte[] array = a.GetBytes(num, num2 - num);
            VerifyKeyExchangeSignature(array, a, "MD5SHA1", false);
            pendingParams.SetRsaKey(rsaparameters);
            remoteSignatureScheme = DescribeSignatureScheme(pendingParams.PeerCertificate, "MD5SHA1", false);
        }

        /// <summary>
        /// The client's second flight. Certificate if requested (possibly empty), ClientKeyExchange
        /// (which computes the master secret and key block), CertificateVerify if requested,
        /// ChangeCipherSpec, then Finished, already encrypted under the new write keys. Everything
        /// is buffered into one write, and finally flushes even when a step throws. State 8 is set
        /// first so the server's Finished is accepted.
        /// </summary>
        private void ProcessServerHelloDone(int a)
        {
            FireStatus("ServerHelloDone message received");
            state = 8;
            BeginBuffering();
            try
            {
                if (pendingParams.CertificateRequested)
                {
                    SendCertificate();
                }
                SendClientKeyExchange();
                if (pendingParams.CertificateRequested)
                {
                    SendCertificateVerify();
                }
                SendChangeCipherSpec();
                SendFinished(pendingParams);
            }
            finally
            {
                FlushBuffered();
            }
        }

        /// <summary>
        /// Verifies the peer's Finished in state 8. The expected value uses the peer's label and
        /// the transcript, which does not yet include this message. The received verify data is
        /// kept for renegotiation_info, in the field chosen by IsServer(). With sendCustomExtension
        /// set, the read keys are switched here, since no separate ChangeCipherSpec record is
        /// handled.
        /// </summary>
        private void ProcessFinished(PacketBuffer a, int b)
        {
            if (sendCustomExtension)
            {
                ProcessChangeCipherSpec();
            }
            if (state != 8)
            {
                UnexpectedMessage("Finished");
            }
            byte[] b2 = a.ReadBytes(b);
            TraceBytes("theirVerify", b2);
            byte[] label = currentParams.GetFinishedLabel(false);
            TraceBytes("label", label);
            byte[] array = ComputeVerifyData(currentParams, label, false);
            TraceBytes("ourVerify", array);
            if (!StringHelper.BytesEqual(array, b2))
            {
                SendAlert(2, 40);
                throw new EngineException(DecodeErrorCode, "Could not verify the Finished message received");
            }
            if (IsServer())
            {
                serverVerifyData = b2;
            }
            else
            {
                clientVerifyData = b2;
            }
            FireStatus("Finished message received and verified successfully");
        }

        /// <summary>
        /// Server side, valid in state 8 (no client certificate requested) or 4 (client certificate
        /// received). The suite's key exchange id selects RSA (1, 2), elliptic curve (11–15) or
        /// finite-field Diffie-Hellman parsing.
        /// </summary>
        private void ProcessClientKeyExchange(PacketBuffer a, int b)
        {
            if (state != 8 && state != 4)
            {
                UnexpectedMessage("ClientKeyExchange");
            }
            int num = pendingParams.ReadState.cipher.GetKeyExchange();
            switch (num)
            {
                case 1:
                case 2:
                    ProcessClientRsaKeyExchange(a, b);
                    break;
                case 11:
                case 12:
                case 13:
                case 14:
                case 15:
                    ProcessClientEcdhKeyExchange(a);
                    break;
                default:
                    ProcessClientDhKeyExchange(a, b);
                    break;
            }
        }

        /// <summary>
        /// Decrypts the RSA-encrypted pre-master secret; TLS puts a 2-byte length in front, SSL 3.0
        /// sends the bare body. A failed decryption, or first two bytes that differ from the
        /// client's offered version, is replaced by 48 random bytes instead of ending the
        /// handshake. The mismatch then shows only when Finished fails. The secret is zeroed after
        /// use.
        /// </summary>
        private void ProcessClientRsaKeyExchange(PacketBuffer a, int b)
        {
            FireStatus("ClientKeyExchange message with rsa encrypted pre-master-secret received");
            int num = b;
            if (pendingParams.IsTls())
            {
                num = a.ReadInt16();
            }
            byte[] encryptedData = a.ReadBytes(num);
            byte[] array = null;
            try
            {
                array = pendingParams.DecryptPremaster(encryptedData);
            }
            catch (Exception)
            {
            }
            byte b2 = (byte)(pendingParams.ClientVersion >> 8);
            byte b3 = (byte)(pendingParams.ClientVersion & 255);
            if (array == null || array[0] != b2 || array[1] != b3)
            {
                array = CryptoProvider.GenerateRandomBytes(MasterSecretLength);
                FireStatus("Failed to decrypt Client RSA pre-master-secret, generating new random one");
            }
            ComputeMasterSecret(array);
            ClearBytes(array);
        }

        /// <summary>
        /// Takes the client's public value (2-byte length). An empty value would mean a fixed-DH
        /// certificate, which is refused. Leading zero bytes are stripped from the shared secret
        /// before it becomes the pre-master secret, as the sending side also does.
        /// </summary>
        private void ProcessClientDhKeyExchange(PacketBuffer a, int b)
        {
            FireStatus("ClientKeyExchange with client's diffie-hellman public key received");
            byte[] array = a.ReadBytes(a.ReadInt16());
            if (array.Length != 0)
            {
                pendingParams.KeyExchange.SetPeerPublicValue(array);
            }
            else
            {
                if (pendingParams.PeerCertificate == null)
                {
                    throw new EngineException(HandshakeFailureCode, "Client has no certificate and didn't provide DH keys");
                }
                throw new EngineException(IllegalParameterCode, "Certificates with Fixed Diffie-Hellman keys not supported at this time");
            }
            byte[] array2 = pendingParams.KeyExchange.GenerateSharedSecret();
            ComputeMasterSecret(SecurityParameters.StripLeadingZeros(array2));
            ClearBytes(array2);
        }

        /// <summary>
        /// Takes the client's point (1-byte length). For static ECDH suites (13, 14) the server's
        /// certificate key is installed as its own key before the shared secret is computed.
        /// </summary>
        private void ProcessClientEcdhKeyExchange(PacketBuffer a)
        {
            FireStatus("ClientKeyExchange with client's Elliptic Curve Diffie-Hellman public key received");
            int num = a.ReadByte() & 255;
            byte[] array = a.ReadBytes(num);
            if (array.Length != 0)
            {
                pendingParams.KeyExchange.SetPeerPublicValue(array);
            }
            else
            {
                if (pendingParams.PeerCertificate == null)
                {
                    throw new EngineException(HandshakeFailureCode, "Client has no certificate and didn't provide ECDH keys");
                }
                throw new EngineException(IllegalParameterCode, "Certificates with Fixed Elliptic Curve Diffie-Hellman keys not supported at this time");
            }
            if (pendingParams.ReadState.cipher.GetKeyExchange() == 14 || pendingParams.ReadState.cipher.GetKeyExchange() == 13)
            {
                CurveNames curve = (CurveNames)CertificateHelper.GetEcKeyObject(localCertificate);
                ((EccKeyState)(object)pendingParams.KeyExchange).SetActiveKey(curve);
            }
            byte[] array2 = pendingParams.KeyExchange.GenerateSharedSecret();
            ComputeMasterSecret(array2);
            ClearBytes(array2);
        }

        /// <summary>
        /// Finishes a handshake. It builds the summary text and negotiated attributes, and for TLS
        /// 1.3 derives the resumption master secret from the full transcript, creating an empty
        /// session for the coming ticket if needed. It then drops the transcript, moves to state 10
        /// and reports the result. A renegotiation reports nothing, and isLenient turns a
        /// non-resumed session into error 293.
        /// </summary>
        private void CompleteHandshake()
        {
            string text = "Negotiated SSL parameters:";
            text += " Protocol: ";
            string from;
            switch (currentParams.Version)
            {
                case 768:
                    from = "SSL3";
                    break;
                case 769:
                    from = "TLS1";
                    break;
                case 770:
                    from = "TLS1.1";
                    break;
                case 771:
                    from = "TLS1.2";
                    break;
                case 772:
                    from = "TLS1.3";
                    break;
                default:
                    from = "";
                    break;
            }
            text += from;
            CipherSuite suite = currentParams.ReadState.cipher;
            text = text + " Cipher: " + suite.GetCipherName() + " Cipher strength: " + (suite.GetKeyLength() * 8).ToString();
            if (!suite.IsAead())
            {
                text = text + " Hash: " + suite.GetMacName();
                text = text + " Hash Strength: " + StringHelper.FormatInt(suite.GetMacDigestSize(), 4);
            }
            string arg = "";
            if (isTls13)
            {
                arg = TlsConstants.GetGroupName(currentParams.KeyExchange.GetGroupId());
            }
            else
            {
                arg = suite.GetKeyExchangeName();
            }
            text = text + " Key exchange: " + arg + " Key exchange strength: " + currentParams.GetKeyExchangeStrength().ToString();
            if (isTls13)
            {
                text = text + " Local Signature scheme: " + ((currentParams.LocalSignatureScheme == 0) ? "None" : TlsConstants.GetSignatureSchemeName(currentParams.LocalSignatureScheme));
                text = text + " Remote Signature scheme: " + ((currentParams.PeerSignatureScheme == 0) ? "None" : TlsConstants.GetSignatureSchemeName(currentParams.PeerSignatureScheme));
            }
            else
            {
                text = text + " Local Signature scheme: " + ((localSignatureScheme.Length == 0) ? "None" : localSignatureScheme);
                text = text + " Remote Signature scheme: " + ((remoteSignatureScheme.Length == 0) ? "None" : remoteSignatureScheme);
            }
            SystemUtilities.SetSynchronized(attributes, "SSLNegotiatedVersion", from);
            SystemUtilities.SetSynchronized(attributes, "SSLNegotiatedCipher", suite.GetCipherName());
            SystemUtilities.SetSynchronized(attributes, "SSLNegotiatedCipherSuite", suite.GetName());
            SystemUtilities.SetSynchronized(attributes, "SSLNegotiatedKeySize", (suite.GetKeyLength() * 8).ToString() ?? "");
            SystemUtilities.SetSynchronized(attributes, "SSLNegotiatedKeyExchange", arg);
            SystemUtilities.SetSynchronized(attributes, "SSLNegotiatedKeyExchangeSize", currentParams.GetKeyExchangeStrength().ToString() ?? "");
            if (isTls13)
            {
                try
                {
                    byte[] seed = currentParams.HashHandshake(handshakeMessages.ToArray());
                    currentParams.ResumptionMasterSecret = CipherSuite.DeriveSecret(currentParams.ReadState.cipher.GetMacId(), currentParams.MasterSecret, TlsConstants.ResMasterLabel, seed, TlsConstants.LabelPrefix);
                }
                catch (Exception ex)
                {
                    throw new EngineException(ex);
                }
                if (session == null)
                {
                    session = new CachedSession(PdfConstants.EmptyBytes, PdfConstants.EmptyBytes);
                }
            }
            FireStatus(text);
            handshakeMessages = null;
            state = AlertUnexpectedMessage;
            currentParams.HelloRetrySent = false;
            if (sessionOptions.isLenient && !resumed)
            {
                NotifyHandshakeComplete(new EngineException(293, "TLS session is not resumed"));
                return;
            }
            if (renegotiating)
            {
                renegotiating = false;
                FireStatus("Rehandshake done");
                return;
            }
            NotifyHandshakeComplete(null);
        }

        /// <summary>
        /// Sends fatal alert 10 and aborts; every state check uses it.
        /// </summary>
        private void UnexpectedMessage(string a)
        {
            SendAlert(2, AlertUnexpectedMessage);
            FireStatus("Unexpected " + a + " message received from peer. Aborting.");
            throw new EngineException(HandshakeFailureCode, a);
        }

        /// <summary>
        /// With SSL 3.0 enabled and TLS 1.3 not enabled, the first hello uses SSL 2.0 format.
        /// Otherwise a TLS 1.3-capable or a plain TLS hello is sent.
        /// </summary>
        private void StartClientHandshake()
        {
            if (HasSsl3Flag() && !HasTls13Flag())
            {
                SendSsl2ClientHello();
                return;
            }
            if (HasTls13Flag())
            {
                SendClientHello13();
                return;
            }
            SendClientHello();
        }

        /// <summary>
        /// Builds an SSL 2.0 format hello: a 2-byte header, type 1, version, three lengths, 3-byte
        /// cipher specs, the session id, and a 16-byte challenge. The first 16 bytes of
        /// ClientRandom are zeroed and the challenge is its last 16, which matches how a server
        /// right-aligns a short challenge. The header is the length with the top bit set; for
        /// example, a 34-byte body gives 0x8022. The transcript starts after the header.
        /// </summary>
        private void SendSsl2ClientHello()
        {
            state = 0;
            partialHandshake = null;
            handshakeMessages = new PacketBuffer();
            pendingParams = CreateSecurityParameters();
            PacketBuffer message = new PacketBuffer();
            message.WriteUInt16(0);
            message.AppendByte(1);
            pendingParams.ClientVersion = GetHighestVersion();
            message.WriteInt16(pendingParams.ClientVersion);
            FireStatus(DescribeEnabledVersions());
            int[] array = CipherSuite.GetSuiteIds(cipherFilter, pendingParams.ClientVersion, allowWeakCiphers, enabledProtocols, PdfConstants.FipsMode);
            byte[] array2 = pendingParams.SessionId;
            if (array2 == null)
            {
                array2 = PdfConstants.EmptyBytes;
            }
            message.WriteUInt16(array.Length * 3);
            message.WriteUInt16(array2.Length);
            message.WriteUInt16(16);
            for (int i = 0; i < array.Length; i++)
            {
                message.WriteInt24(array[i]);
            }
            FireStatus(DescribeCipherSuites(array));
            message.WriteBytes(array2);
            for (int j = 0; j < 16; j++)
            {
                pendingParams.ClientRandom[j] = 0;
            }
            message.WriteRange(pendingParams.ClientRandom, 16, 16);
            int num = message.GetDataLength() - 2;
            num = (num & 32767) | 32768;
            message.SetInt16(0, num);
            handshakeMessages.WriteRange(message.GetRawData(), 2, message.GetDataLength() - 2);
            WriteRaw(message);
            FireStatus("ClientHello (SSL2) message sent");
        }

        /// <summary>
        /// Starts a TLS 1.2-and-lower handshake with fresh parameters and transcript, state 0
        /// (waiting for ServerHello). It offers the highest enabled version and the suites allowed
        /// by the filter.
        /// </summary>
        private void SendClientHello()
        {
            state = 0;
            partialHandshake = null;
            handshakeMessages = new PacketBuffer();
            pendingParams = CreateSecurityParameters();
            pendingParams.ClientVersion = GetHighestVersion();
            pendingParams.Version = pendingParams.ClientVersion;
            offeredCipherSuites = CipherSuite.GetSuiteIds(cipherFilter, pendingParams.ClientVersion, allowWeakCiphers, enabledProtocols, PdfConstants.FipsMode);
            FireStatus(DescribeEnabledVersions());
            FireStatus(DescribeCipherSuites(offeredCipherSuites));
            PacketBuffer message = BuildClientHello();
            if (traceEnabled)
            {
                TraceBytes("ClientHello", message.ToArray());
            }
            SendHandshake(message);
            FireStatus("ClientHello message sent");
        }

        /// <summary>
        /// Starts a TLS 1.3-capable handshake, or sends the second hello after a HelloRetryRequest.
        /// In that case the transcript and parameters are kept, so the new hello follows the
        /// synthetic hash. Clearing the group and share lists makes BuildClientHello13 create new
        /// shares. When a ticketed session can be resumed, PreparePskBinder runs first.
        /// </summary>
        private void SendClientHello13()
        {
            state = 0;
            partialHandshake = null;
            if (handshakeMessages == null || (pendingParams != null && !pendingParams.HelloRetrySent))
            {
                handshakeMessages = new PacketBuffer();
                pendingParams = CreateSecurityParameters();
            }
            pendingParams.ClientVersion = GetHighestVersion();
            if (!isTls13 && !pendingParams.HelloRetrySent)
            {
                pendingParams.Version = pendingParams.ClientVersion;
            }
            offeredCipherSuites = CipherSuite.GetSuiteIds(cipherFilter, 772, allowWeakCiphers, enabledProtocols, PdfConstants.FipsMode);
            FireStatus(DescribeEnabledVersions());
            FireStatus(DescribeCipherSuites(offeredCipherSuites));
            clientGroups.Clear();
            clientKeyShares.Clear();
            if (CanResume() && session.GetNonce().Length != 0 && session.IsTicketed())
            {
                PreparePskBinder();
            }
            PacketBuffer message = BuildClientHello13();
            if (traceEnabled)
            {
                TraceBytes("ClientHello", message.ToArray());
            }
            SendHandshake(message);
            FireStatus("ClientHello message sent");
        }

        /// <summary>
        /// Layout: version, random, session id with a 1-byte length (empty when none), suites with
        /// a 2-byte list length, one compression method (null), then the extension block. The block
        /// is preceded by its 2-byte length even when it is empty.
        /// </summary>
        private PacketBuffer BuildClientHello()
        {
            PacketBuffer message = CreateHandshakeHeader(1);
            message.WriteInt16(pendingParams.ClientVersion);
            message.WriteBytes(pendingParams.ClientRandom);
            if (pendingParams.SessionId != null)
            {
                message.WriteByte(pendingParams.SessionId.Length);
                message.WriteBytes(pendingParams.SessionId);
            }
            else
            {
                message.WriteByte(0);
            }
            message.WriteUInt16(offeredCipherSuites.Length * 2);
            for (int i = 0; i < offeredCipherSuites.Length; i++)
            {
                message.WriteUInt16(offeredCipherSuites[i]);
            }
            message.WriteByte(1);
            message.WriteByte(0);
            PacketBuffer extensions = BuildClientHelloExtensions();
            message.WriteUInt16(extensions.GetDataLength());
            if (extensions.GetDataLength() > 0)
            {
                message.WriteBytes(extensions.ToArray());
            }
            return message;
        }

        /// <summary>
        /// Builds the TLS 1.3 ClientHello. supported_versions lists 772 first, then each enabled
        /// lower version. Key shares are generated only when the lists are empty, so the hello
        /// built for the PSK binder and the hello that is sent use the same keys. The
        /// pre_shared_key extension is added last, as ComputePskBinder's truncation needs.
        /// </summary>
        private PacketBuffer BuildClientHello13()
        {
            PacketBuffer message = CreateHandshakeHeader(1);
            ClientHello hello = new ClientHello();
            hello.legacyVersion = pendingParams.ClientVersion;
            hello.random = pendingParams.ClientRandom;
            hello.sessionId = pendingParams.SessionId;
            hello.CipherSuites = offeredCipherSuites;
            hello.CompressionMethods = new byte[1];
            TlsExtension versionsExtension = new TlsExtension();
            ObjectList versions = new ObjectList();
            versions.Add(772);
            if (HasTls12Flag())
            {
                versions.Add(771);
            }
            if (HasTls11Flag())
            {
                versions.Add(770);
            }
            if (HasTls10Flag())
            {
                versions.Add(769);
            }
            if (HasSsl3Flag())
            {
                versions.Add(Ssl3Version);
            }
            versionsExtension.SetVersions(versions);
            hello.Extensions.Add(versionsExtension);
            if (clientKeyShares.Count == 0 || clientGroups.Count == 0)
            {
                string[] array = StringHelper.Split(tls13SupportedGroups, ",", true, false);
                for (int i = 0; i < array.Length; i++)
                {
                    if (!PdfConstants.FipsMode || DefaultGroupList.Contains(array[i]))
                    {
                        int num = TlsConstants.GetGroupId(array[i]);
                        clientGroups.Add(num);
                        bool flag = preferredGroups.Contains(array[i]);
                        // After a retry only the group the server asked for gets a share, and the
                        // loop stops there.
                        if (pendingParams.HelloRetrySent)
                        {
                            flag = (num == pendingParams.RetryGroup);
                        }
                        if (flag)
                        {
                            KeyExchangeBase keyExchange;
                            if (IsEcdhGroup(num))
                            {
                                keyExchange = KeyExchangeBase.CreateEcc();
                                EccKeyState ecc = (EccKeyState)(object)keyExchange;
                                ecc.SetCurve(num, true);
                                ecc.CreateActiveKey();
                            }
                            else
                            {
                                keyExchange = KeyExchangeBase.CreateDh();
                                keyExchange.Initialize(false, num, true);
                            }
                            clientKeyShares.Add(keyExchange);
                            if (pendingParams.HelloRetrySent)
                            {
                                break;
                            }
                        }
                    }
                }
            }
            TlsExtension groupsExtension = new TlsExtension();
            groupsExtension.SetSupportedGroups(clientGroups);
            hello.Extensions.Add(groupsExtension);
            ObjectList groupIds = new ObjectList();
            ObjectList publicValues = new ObjectList();
            for (int j = 0; j < clientKeyShares.Count; j++)
            {
                KeyExchangeBase share = (KeyExchangeBase)clientKeyShares[j];
                byte[] array2 = share.GetClientPublicValue();
                groupIds.Add(share.GetGroupId());
                publicValues.Add(array2);
                TraceBytes("send keyshare pbk", array2);
            }
            TlsExtension keyShareExtension = new TlsExtension();
            keyShareExtension.SetKeyShares(groupIds, publicValues);
            hello.Extensions.Add(keyShareExtension);
            if (pendingParams.HelloRetrySent && pendingParams.Cookie != null)
            {
                TlsExtension cookieExtension = new TlsExtension();
                cookieExtension.SetCookie(pendingParams.Cookie);
                hello.Extensions.Add(cookieExtension);
            }
            // psk_key_exchange_modes (45) with the single mode 1.
            hello.Extensions.Add(new TlsExtension(45, new byte[] { 1 }, 1));
            if (IsHostName(hostName))
            {
                TlsExtension serverNameExtension = new TlsExtension();
                serverNameExtension.SetServerName(hostName);
                hello.Extensions.Add(serverNameExtension);
            }
            TlsExtension signatureExtension = new TlsExtension();
            signatureExtension.SetSignatureAlgorithms(tls13SignatureAlgorithms);
            hello.Extensions.Add(signatureExtension);
            if (!StringHelper.IsNullOrEmpty(applicationProtocols))
            {
                TlsExtension alpnExtension = new TlsExtension();
                alpnExtension.SetAlpnProtocols(applicationProtocols);
                hello.Extensions.Add(alpnExtension);
            }
            if (sessionOptions.isEnabled)
            {
                hello.Extensions.Add(new TlsExtension(23, PdfConstants.EmptyBytes));
            }
            if (sendCustomExtension && customExtensionData != null)
            {
                hello.Extensions.Add(new TlsExtension(57, customExtensionData));
            }
            // The PSK identity list holds one ticket (2-byte length) and its 4-byte age. The
            // binder list holds one binder with a 1-byte length, so the list takes 3 + binder
            // length bytes at the very end. Without a resumable ticket, an empty session_ticket
            // (35) is sent instead.
            if (CanResume() && session.GetNonce().Length != 0 && session.IsTicketed())
            {
                byte[] array3 = session.GetNonce();
                PacketBuffer psk = new PacketBuffer();
                psk.WriteUInt16(2 + array3.Length + 4);
                psk.WriteUInt16(array3.Length);
                psk.WriteBytes(array3);
                psk.WriteUInt32(ticketAge);
                psk.WriteUInt16(1 + pskBinder.Length);
                psk.WriteByte(pskBinder.Length);
                psk.WriteBytes(pskBinder);
                hello.Extensions.Add(new TlsExtension(41, psk.ToArray()));
            }
            else
            {
                hello.Extensions.Add(new TlsExtension(35, PdfConstants.EmptyBytes));
            }
            message.WriteBytes(hello.Serialize());
            return message;
        }

        /// <summary>
        /// Writes an extension whose body is c behind a d-byte length, where d is 1 or 2. Example:
        /// 12 bytes with d = 1 give type, length 13, byte 0C, then the 12 bytes.
        /// </summary>
        private void WriteExtension(PacketBuffer a, int b, byte[] c, int d)
        {
            a.WriteUInt16(b);
            a.WriteUInt16(c.Length + d);
            if (d == 1)
            {
                a.WriteByte(c.Length);
            }
            else
            {
                a.WriteUInt16(c.Length);
            }
            a.WriteBytes(c);
        }

        /// <summary>
        /// Builds the TLS 1.2 ClientHello extensions. Supported groups (10) and point formats (11)
        /// are sent only when an elliptic-curve suite is offered. Signature algorithms are sent
        /// only with TLS 1.2 enabled, and renegotiation_info only when secure renegotiation is on.
        /// The stored ticket goes into session_ticket (35) for a non-ticketed resumable session;
        /// otherwise it is empty.
        /// </summary>
        private PacketBuffer BuildClientHelloExtensions()
        {
            PacketBuffer extensions = new PacketBuffer();
            if (IsHostName(hostName))
            {
                // Server name layout: list length, name type 0, name length, name. Example: an
                // 11-byte host name gives extension length 16 and list length 14.
                byte[] array = StringHelper.ToAsciiBytes(hostName);
                extensions.WriteUInt16(0);
                extensions.WriteUInt16(array.Length + 1 + 2 + 2);
                extensions.WriteUInt16(array.Length + 1 + 2);
                extensions.WriteByte(0);
                extensions.WriteUInt16(array.Length);
                extensions.WriteBytes(array);
            }
            if (CipherSuite.ContainsEcdhSuite(offeredCipherSuites))
            {
                PacketBuffer data = new PacketBuffer();
                string[] array2 = StringHelper.Split(tls12SupportedGroups, ",", true, false);
                for (int i = 0; i < array2.Length; i++)
                {
                    int v = TlsConstants.GetGroupId(array2[i]);
                    data.WriteUInt16(v);
                }
                WriteExtension(extensions, 10, data.ToArray(), 2);
                data.Clear();
                for (int j = 0; j < EcPointFormats.Length; j++)
                {
                    data.WriteByte(EcPointFormats[j]);
                }
                WriteExtension(extensions, 11, data.ToArray(), 1);
            }
            if (HasTls12Flag() && !StringHelper.IsNullOrEmpty(tls12SignatureAlgorithms))
            {
                byte[] array3 = ParseSignatureAlgorithms(tls12SignatureAlgorithms);
                if (array3.Length != 0)
                {
                    extensions.WriteUInt16(13);
                    extensions.WriteUInt16(array3.Length + 2);
                    extensions.WriteUInt16(array3.Length);
                    extensions.WriteBytes(array3);
                }
            }
            if (!StringHelper.IsNullOrEmpty(applicationProtocols))
            {
                string[] array4 = StringHelper.SplitSimple(applicationProtocols, ",");
                if (array4.Length != 0)
                {
                    PacketBuffer protocols = new PacketBuffer();
                    for (int k = 0; k < array4.Length; k++)
                    {
                        // ALPN names longer than 255 characters cannot fit a 1-byte length and are
                        // left out.
                        if (array4[k].Length <= 255)
                        {
                            protocols.AppendByte((byte)(array4[k].Length & 255));
                            protocols.WriteBytes(StringHelper.GetBytes(array4[k]));
                        }
                    }
                    byte[] array5 = protocols.ToArray();
                    extensions.WriteUInt16(16);
                    extensions.WriteUInt16(array5.Length + 2);
                    extensions.WriteUInt16(array5.Length);
                    extensions.WriteBytes(array5);
                }
            }
            if (sessionOptions.isEnabled)
            {
                extensions.WriteBytes(new byte[]
                {
                    0,
                    23,
                    0,
                    0
                });
            }
            if (secureRenegotiation)
            {
                WriteExtension(extensions, 65281, clientVerifyData, 1);
            }
            if (sendCustomExtension && customExtensionData != null)
            {
                extensions.WriteUInt16(57);
                extensions.WriteUInt16(customExtensionData.Length);
                extensions.WriteBytes(customExtensionData);
            }
            if (extraExtensions != null && extraExtensions.Length != 0)
            {
                extensions.WriteBytes(extraExtensions);
            }
            if (CanResume() && session.GetNonce().Length != 0 && !session.IsTicketed())
            {
                extensions.WriteUInt16(35);
                extensions.WriteUInt16(session.GetNonce().Length);
                extensions.WriteBytes(session.GetNonce());
            }
            else
            {
                extensions.WriteBytes(new byte[]
                {
                    0,
                    35,
                    0,
                    0
                });
            }
            return extensions;
        }

        /// <summary>
        /// TLS 1.2-and-lower ServerHello: version, random, session id, suite, compression.
        /// Extensions are point formats for elliptic-curve suites, renegotiation_info (empty on a
        /// first handshake, both verify data otherwise) and extended master secret. The extension
        /// block is written only when it is non-empty.
        /// </summary>
        private void SendServerHello(SecurityParameters a)
        {
            PacketBuffer message = CreateHandshakeHeader(2);
            message.WriteInt16(a.Version);
            message.WriteBytes(a.ServerRandom);
            message.WriteByte(a.SessionId.Length);
            message.WriteBytes(a.SessionId);
            int num = a.ReadState.cipher.GetSuiteId();
            message.WriteUInt16(num);
            PacketBuffer extensions = new PacketBuffer();
            message.WriteByte(a.ReadState.GetKeyLevel());
            if (CipherSuite.IsEcdhSuiteId(num))
            {
                PacketBuffer formats = new PacketBuffer();
                for (int i = 0; i < EcPointFormats.Length; i++)
                {
                    formats.WriteByte(EcPointFormats[i]);
                }
                WriteExtension(extensions, 11, formats.ToArray(), 1);
            }
            if (secureRenegotiation)
            {
                if (clientVerifyData.Length == 0)
                {
                    WriteExtension(extensions, 65281, PdfConstants.EmptyBytes, 1);
                }
                else
                {
                    WriteExtension(extensions, 65281, StringHelper.Concat(clientVerifyData, serverVerifyData), 1);
                }
            }
            if (extendedMasterSecret)
            {
                extensions.WriteBytes(new byte[]
                {
                    0,
                    23,
                    0,
                    0
                });
            }
            int num2 = extensions.GetDataLength();
            if (num2 > 0)
            {
                message.WriteUInt16(num2);
                message.WriteBytes(extensions.ToArray());
            }
            SendHandshake(message);
            if (traceEnabled)
            {
                TraceBytes("ServerHello", message.ToArray());
            }
            FireStatus("ServerHello message sent");
        }

        /// <summary>
        /// TLS 1.3 ServerHello with legacy version 771. Extensions: the server's key share,
        /// supported_versions with the chosen version, and the accepted PSK index when one matched.
        /// </summary>
        private void SendServerHello13(SecurityParameters a)
        {
            PacketBuffer message = CreateHandshakeHeader(2);
            ServerHello hello = new ServerHello();
            hello.legacyVersion = 771;
            hello.random = a.ServerRandom;
            hello.sessionId = a.SessionId;
            hello.cipherSuite = a.ReadState.cipher.GetSuiteId();
            TlsExtension keyShare = new TlsExtension();
            keyShare.SetKeyShare(a.KeyExchange.GetGroupId(), a.KeyExchange.GetClientPublicValue());
            hello.Extensions.Add(keyShare);
            TlsExtension version = new TlsExtension();
            version.SetSelectedVersion(a.Version);
            hello.Extensions.Add(version);
            if (selectedPskIndex >= 0)
            {
                TlsExtension psk = new TlsExtension();
                psk.SetPskSelectedIndex(selectedPskIndex);
                hello.Extensions.Add(psk);
            }
            message.WriteBytes(hello.Serialize());
            SendHandshake(message);
            if (traceEnabled)
            {
                TraceBytes("ServerHello", message.ToArray());
            }
            FireStatus("ServerHello message sent");
        }

        private void SendServerHelloDone()
        {
            PacketBuffer message = CreateHandshakeHeader(14);
            SendHandshake(message);
            FireStatus("ServerHelloDone message sent");
        }

        /// <summary>
        /// TLS 1.2-and-lower CertificateRequest. Certificate types count 2 with values 1 and 2, and
        /// for TLS 1.2 the pairs sha256-rsa and sha1-dsa. The CA names come from the system
        /// bundles, and the list is cut off before the message would pass MaxRecordLength. Its
        /// 2-byte length is written as a placeholder and patched afterwards. State 3 then waits for
        /// the client's certificate.
        /// </summary>
        private void SendCertificateRequest()
        {
            PacketBuffer message = CreateHandshakeHeader(13);
            message.WriteByte(2);
            message.WriteByte(1);
            message.WriteByte(2);
            if (pendingParams.IsTls12())
            {
                byte[] array = ParseSignatureAlgorithms("sha256-rsa,sha1-dsa");
                message.WriteUInt16(array.Length);
                message.WriteBytes(array);
            }
            List<Certificate2> list = CertificateHelper.LoadSystemCertificates("/etc/ssl/ca-bundle.pem;/etc/pki/tls/certs/ca-bundle.crt;/etc/ssl/certs/ca-certificates.crt;/etc/pki/tls/cacert.pem", true);
            int num = message.GetPosition();
            message.WriteUInt16(0);
            int num2 = 0;
            for (int i = 0; i < list.Count; i++)
            {
                byte[] array2 = DistinguishedName.Encode(list[i].GetSubjectDn());
                if (message.GetPosition() + array2.Length + 2 > MaxRecordLength)
                {
                    FireStatus("CA certificates list exceeds 16K. The list will be truncated.");
                    break;
                }
                message.WriteUInt16(array2.Length);
                message.WriteBytes(array2);
                num2 += array2.Length + 2;
            }
            message.SetInt16(num, num2);
            SendHandshake(message);
            state = 3;
            FireStatus("CertificateRequest message sent");
        }

        /// <summary>
        /// TLS 1.3 CertificateRequest with an empty context unless one was stored, carrying
        /// signature_algorithms from tls13SignatureAlgorithms.
        /// </summary>
        private void SendCertificateRequest13()
        {
            PacketBuffer message = CreateHandshakeHeader(13);
            CertificateRequest request = new CertificateRequest();
            request.requestContext = ((pendingParams.CertificateRequestContext != null) ? pendingParams.CertificateRequestContext : PdfConstants.EmptyBytes);
            TlsExtension extension = new TlsExtension();
            extension.SetSignatureAlgorithms(tls13SignatureAlgorithms);
            request.Extensions.Add(extension);
            message.WriteBytes(request.Serialize());
            SendHandshake(message);
            FireStatus("CertificateRequest message sent");
        }

        /// <summary>
        /// Sends the one-byte ChangeCipherSpec record (content type 20) and switches the write
        /// direction to the pending keys. A client keeps the session, with host name, for later
        /// resumption; a server stores it in the session cache. The master secret must be known
        /// before this call.
        /// </summary>
        private void SendChangeCipherSpec()
        {
            PacketBuffer message = new PacketBuffer();
            message.WriteByte(1);
            SendRecord(AlertBadRecordMac, pendingParams.Version, message);
            if (isClient)
            {
                session = new CachedSession(pendingParams.SessionId, pendingParams.MasterSecret);
                session.SetServerName(hostName);
            }
            else
            {
                StoreSession(new CachedSession(pendingParams.SessionId, pendingParams.MasterSecret));
            }
            if (!isClient || currentParams == null)
            {
                currentParams = pendingParams;
            }
            currentParams.WriteState = pendingParams.WriteState;
            currentParams.WriteState.Activate();
            FireStatus("ChangeCipherSpec message sent. Switching write context");
        }

        /// <summary>
        /// Sends Finished (handshake type 20) using this side's label over the transcript so far.
        /// The verify data is kept for renegotiation_info.
        /// </summary>
        private void SendFinished(SecurityParameters a)
        {
            byte[] label = a.GetFinishedLabel(true);
            PacketBuffer message = CreateHandshakeHeader(AlertBadRecordMac);
            if (IsServer())
            {
                clientVerifyData = ComputeVerifyData(a, label, true);
                message.WriteBytes(clientVerifyData);
            }
            else
            {
                serverVerifyData = ComputeVerifyData(a, label, true);
                message.WriteBytes(serverVerifyData);
            }
            SendHandshake(message);
            FireStatus("Finished message sent");
        }

        /// <summary>
        /// Installs TLS 1.3 application keys and IVs in both directions, replacing the handshake
        /// keys; until then every record uses the handshake keys.
        /// </summary>
        private void ActivateApplicationKeys(SecurityParameters a)
        {
            a.ReadState.SetCipherSuite(a.ReadState.cipher.GetSuiteId());
            a.WriteState.SetCipherSuite(a.WriteState.cipher.GetSuiteId());
            a.SetClientKeys(a.ClientTrafficKey, a.ClientTrafficIv);
            a.SetServerKeys(a.ServerTrafficKey, a.ServerTrafficIv);
            a.SetIvs(a.ClientTrafficIv, a.ServerTrafficIv);
            a.ReadState.Activate();
            a.WriteState.Activate();
        }

        /// <summary>
        /// a is the level (1 warning, 2 fatal) and b the description. The record version comes from
        /// pendingParams when present, otherwise from currentParams, so at least one of them must
        /// exist.
        /// </summary>
        private void SendAlert(int a, int b)
        {
            PacketBuffer message = new PacketBuffer(2);
            message.WriteByte(a);
            message.WriteByte(b);
            short version = (pendingParams != null) ? pendingParams.Version : currentParams.Version;
            SendRecord(21, version, message);
        }

        /// <summary>
        /// Returns a copy of the transcript so far; after CompleteHandshake has set the field to
        /// null this call throws.
        /// </summary>
        private byte[] GetHandshakeMessages()
        {
            return handshakeMessages.ToArray();
        }

        /// <summary>
        /// TLS 1.2-and-lower Certificate message. Without a certificate it sends an empty list,
        /// which is a client's answer to a request it cannot meet. Otherwise it builds the chain
        /// from the local certificate plus any extra store, and tries to extend it from the system
        /// bundles when its last element fails MatchesThis. Failure only warns; an exception sends
        /// the leaf alone.
        /// </summary>
        private void SendCertificate()
        {
            PacketBuffer message = CreateHandshakeHeader(11);
            if (localCertificate == null)
            {
                message.WriteInt24(0);
                if (pendingParams.IsClient && pendingParams.CertificateRequested)
                {
                    FireStatus("Client certificate is not specified.");
                }
            }
            else
            {
                PacketBuffer chain = new PacketBuffer();
                Certificate2[] array = null;
                try
                {
                    ObjectList certificates = new ObjectList();
                    if (!StringHelper.IsNullOrEmpty(certificateChainPath))
                    {
                        CertificateStore store = new CertificateStore();
                        store.LoadFromBase64(certificateChainPath);
                        ObjectList entries = store.GetAllCertificates();
                        for (int i = 0; i < entries.Count; i++)
                        {
                            certificates.Add(new Certificate2(((TrustedCertificateEntry)entries[i]).GetEncoded()));
                        }
                    }
                    array = localCertificate.BuildChain(certificates);
                    if (array.Length == 0 || !array[array.Length - 1].MatchesThis())
                    {
                        List<Certificate2> list = new List<Certificate2>();
                        List<Certificate2> list2 = CertificateHelper.LoadSystemCertificates("/etc/ssl/ca-bundle.pem;/etc/pki/tls/certs/ca-bundle.crt;/etc/ssl/certs/ca-certificates.crt;/etc/pki/tls/cacert.pem", true);
                        for (int j = 0; j < list2.Count; j++)
                        {
                            list.Add(list2[j]);
                        }
                        for (int k = 0; k < certificates.Count; k++)
                        {
                            list.Add((Certificate2)certificates[k]);
                        }
                        List<Certificate2> list3 = new List<Certificate2>();
                        for (int l = 0; l < array.Length; l++)
                        {
                            list3.Add(array[l]);
                        }
                        bool flag = CertificateHelper.ExtendChainFromStore(list3, list);
                        if (!flag)
                        {
                            ReportWarning(CertificateChainErrorCode, "Could not get certificate chain for our certificate");
                        }
                        else
                        {
                            array = list3.ToArray();
                        }
                    }
                }
                catch (EngineException)
                {
                    ReportWarning(CertificateChainErrorCode, "Could not get certificate chain for our certificate");
                    array = new Certificate2[]
                    {
                        localCertificate
                    };
                }
                for (int m = 0; array != null && m < array.Length; m++)
                {
                    // Every element except the last is sent when the chain has more than one.
                    // Example: leaf, intermediate, root sends leaf and intermediate, while a leaf
                    // alone is still sent.
                    if (m != array.Length - 1 || m <= 0)
                    {
                        byte[] der = array[m].GetDerBytes();
                        if (der != null && der.Length != 0)
                        {
                            chain.WriteInt24(der.Length);
                            chain.WriteBytes(der);
                        }
                    }
                }
                message.WriteInt24(chain.GetDataLength());
                message.WriteRange(chain.GetRawData(), 0, chain.GetDataLength());
                localSignatureScheme = localCertificate.GetSigningAlgorithm();
            }
            SendHandshake(message);
            if (localCertificate != null)
            {
                FireStatus("Certificate sent to peer");
            }
        }

        /// <summary>
        /// TLS 1.3 Certificate message with the request context. The chain is chosen exactly as in
        /// SendCertificate, the last element is dropped when there are several, and an absent
        /// certificate gives an empty list.
        /// </summary>
        private void SendCertificate13()
        {
            PacketBuffer message = CreateHandshakeHeader(11);
            CertificateMessage certificateMessage = new CertificateMessage(true);
            certificateMessage.requestContext = ((pendingParams.CertificateRequestContext != null) ? pendingParams.CertificateRequestContext : PdfConstants.EmptyBytes);
            if (localCertificate == null)
            {
                if (pendingParams.IsClient && pendingParams.CertificateRequested)
                {
                    FireStatus("Client certificate is not specified.");
                }
            }
            else
            {
                Certificate2[] array = null;
                try
                {
                    ObjectList certificates = new ObjectList();
                    if (!StringHelper.IsNullOrEmpty(certificateChainPath))
                    {
                        CertificateStore store = new CertificateStore();
                        store.LoadFromBase64(certificateChainPath);
                        ObjectList entries = store.GetAllCertificates();
                        for (int i = 0; i < entries.Count; i++)
                        {
                            certificates.Add(new Certificate2(((TrustedCertificateEntry)entries[i]).GetEncoded()));
                        }
                    }
                    array = localCertificate.BuildChain(certificates);
                    if (array.Length == 0 || !array[array.Length - 1].MatchesThis())
                    {
                        List<Certificate2> list = new List<Certificate2>();
                        List<Certificate2> list2 = CertificateHelper.LoadSystemCertificates("/etc/ssl/ca-bundle.pem;/etc/pki/tls/certs/ca-bundle.crt;/etc/ssl/certs/ca-certificates.crt;/etc/pki/tls/cacert.pem", true);
                        for (int j = 0; j < list2.Count; j++)
                        {
                            list.Add(list2[j]);
                        }
                        for (int k = 0; k < certificates.Count; k++)
                        {
                            list.Add((Certificate2)certificates[k]);
                        }
                        List<Certificate2> list3 = new List<Certificate2>();
                        for (int l = 0; l < array.Length; l++)
                        {
                            list3.Add(array[l]);
                        }
                        bool flag = CertificateHelper.ExtendChainFromStore(list3, list);
                        if (!flag)
                        {
                            ReportWarning(CertificateChainErrorCode, "Could not get certificate chain for our certificate");
                        }
                        else
                        {
                            array = list3.ToArray();
                        }
                    }
                }
                catch (EngineException)
                {
                    ReportWarning(CertificateChainErrorCode, "Could not get certificate chain for our certificate");
                    array = new Certificate2[]
                    {
                        localCertificate
                    };
                }
                for (int m = 0; array != null && m < array.Length; m++)
                {
                    if (m != array.Length - 1 || m <= 0)
                    {
                        certificateMessage.Certificates.Add(array[m].GetDerBytes());
                    }
                }
                localSignatureScheme = localCertificate.GetSigningAlgorithm();
            }
            message.WriteBytes(certificateMessage.Serialize());
            SendHandshake(message);
            if (localCertificate != null)
            {
                FireStatus("Certificate sent to peer");
            }
        }

        /// <summary>
        /// Sends ServerKeyExchange only when the suite's key exchange needs one: RSA (2) only for
        /// export suites, finite-field Diffie-Hellman for ids 5–10, and ephemeral elliptic curve
        /// for 11, 12 and 15. Other ids send nothing.
        /// </summary>
        private void SendServerKeyExchange()
        {
            switch (pendingParams.ReadState.cipher.GetKeyExchange())
            {
                default:
                    return;
                case 2:
                    if (pendingParams.IsExportRsa())
                    {
                        SendRsaKeyExchange();
                    }
                    return;
                case 5:
                case 6:
                case 7:
                case 8:
                case 9:
                case 10:
                    SendDhKeyExchange();
                    return;
                case 3:
                case 4:
                case 13:
                case 14:
                    return;
                case 11:
                case 12:
                case 15:
                    SendEcdhKeyExchange();
                    return;
            }
        }

        /// <summary>
        /// Generates a temporary RSA key, sends its modulus and exponent, each with a 2-byte
        /// length, and signs them over both randoms with MD5SHA1. The key is kept so the client's
        /// encrypted pre-master secret can be decrypted.
        /// </summary>
        private void SendRsaKeyExchange()
        {
            RSAParameters parameters = SecurityParameters.GenerateRsaKey();
            byte[] array = SecurityParameters.StripLeadingZeros(parameters.Modulus);
            byte[] array2 = SecurityParameters.StripLeadingZeros(parameters.Exponent);
            pendingParams.SetRsaKey(parameters);
            PacketBuffer keyData = new PacketBuffer(array.Length + array2.Length + 4);
            keyData.WriteUInt16(array.Length);
            keyData.WriteBytes(array);
            keyData.WriteUInt16(array2.Length);
            keyData.WriteBytes(array2);
            byte[] array3 = keyData.ToArray();
            PacketBuffer message = CreateHandshakeHeader(HandshakeHeaderSize);
            message.WriteBytes(array3);
            byte[] array4 = SignKeyExchange(array3, "MD5SHA1");
            message.WriteUInt16(array4.Length);
            message.WriteBytes(array4);
            SendHandshake(message);
            FireStatus("ServerKeyExchange message with ephemeral RSA keys sent");
            localSignatureScheme = DescribeSignatureScheme(pendingParams.LocalCertificate, "MD5SHA1", false);
        }

        /// <summary>
        /// Generates a finite-field Diffie-Hellman key of ephemeralKeySize and sends prime,
        /// generator and public value. Unless the suite is anonymous it signs them; for TLS 1.2 it
        /// first writes the pair, for example sha256-rsa as bytes 4 and 1, then the signature. The
        /// key exchange object is kept for the client's reply.
        /// </summary>
        private void SendDhKeyExchange()
        {
            KeyExchangeBase keyExchange = KeyExchangeBase.CreateFfdhe();
            keyExchange.Initialize(pendingParams.ReadState.cipher.IsExport(), ephemeralKeySize, false);
            byte[] array = SecurityParameters.StripLeadingZeros(keyExchange.GetPrime());
            byte[] array2 = keyExchange.GetGenerator();
            byte[] array3 = SecurityParameters.StripLeadingZeros(keyExchange.GetEncodedPoint());
            PacketBuffer keyData = new PacketBuffer(array.Length + array2.Length + array3.Length + 6);
            keyData.WriteUInt16(array.Length);
            keyData.WriteBytes(array);
            keyData.WriteUInt16(array2.Length);
            keyData.WriteBytes(array2);
            keyData.WriteUInt16(array3.Length);
            keyData.WriteBytes(array3);
            byte[] buffer = keyData.ToArray();
            PacketBuffer message = CreateHandshakeHeader(HandshakeHeaderSize);
            message.WriteBytes(buffer);
            if (!pendingParams.ReadState.cipher.IsAnonymous())
            {
                bool flag = pendingParams.ReadState.cipher.IsRsaAuth();
                string text = flag ? "MD5SHA1" : "SHA1";
                if (pendingParams.IsTls12())
                {
                    string text2 = "sha1";
                    if (flag && pendingParams.PrfHashType == 1)
                    {
                        text2 = "sha256";
                        text = "SHA256";
                    }
                    if (flag && pendingParams.PrfHashType == 2)
                    {
                        text2 = "sha384";
                        text = "SHA384";
                    }
                    message.WriteBytes(ParseSignatureAlgorithms(text2 + (flag ? "-rsa" : "-dsa")));
                }
                byte[] array4 = SignKeyExchange(buffer, text);
                message.WriteUInt16(array4.Length);
                message.WriteBytes(array4);
                localSignatureScheme = DescribeSignatureScheme(pendingParams.LocalCertificate, text, false);
            }
            pendingParams.KeyExchange = keyExchange;
            SendHandshake(message);
            FireStatus("ServerKeyExchange message with Diffie-Hellman keys sent");
        }

        /// <summary>
        /// Creates the server's key on the curve chosen in ProcessClientHello and sends curve type
        /// 3, the 2-byte curve id and the point. Unless the suite is anonymous, TLS 1.2 adds the
        /// hash byte (4 or 5 by PRF hash, otherwise 2) and signature byte (3 for key exchange 11,
        /// otherwise 1) before the signature.
        /// </summary>
        private void SendEcdhKeyExchange()
        {
            EccKeyState ecc = (EccKeyState)(object)pendingParams.KeyExchange;
            ecc.CreateActiveKey();
            byte[] array = ecc.GetEncodedPoint();
            PacketBuffer keyData = new PacketBuffer();
            keyData.WriteByte(3);
            keyData.WriteUInt16(ecc.GetCurveAlgorithmId());
            keyData.WriteByte(array.Length);
            keyData.WriteBytes(array);
            byte[] buffer = keyData.ToArray();
            PacketBuffer message = CreateHandshakeHeader(HandshakeHeaderSize);
            message.WriteBytes(buffer);
            if (!pendingParams.ReadState.cipher.IsAnonymous())
            {
                string text = "MD5SHA1";
                if (pendingParams.IsTls12())
                {
                    int num;
                    if (pendingParams.PrfHashType == 1)
                    {
                        num = 4;
                        text = "sha256";
                    }
                    else if (pendingParams.PrfHashType == 2)
                    {
                        num = 5;
                        text = "sha384";
                    }
                    else
                    {
                        num = 2;
                        text = "sha1";
                    }
                    int num2;
                    if (pendingParams.ReadState.cipher.GetKeyExchange() == 11)
                    {
                        num2 = 3;
                    }
                    else
                    {
                        num2 = 1;
                    }
                    message.WriteByte(num);
                    message.WriteByte(num2);
                }
                byte[] array2 = SignKeyExchange(buffer, text);
                message.WriteUInt16(array2.Length);
                message.WriteBytes(array2);
                localSignatureScheme = DescribeSignatureScheme(pendingParams.LocalCertificate, text, false);
            }
            SendHandshake(message);
            FireStatus("ServerKeyExchange message with Elliptic Curve Diffie-Hellman keys sent");
        }

        /// <summary>
        /// Sends ClientKeyExchange for the suite's key exchange. Each sender computes the master
        /// secret after the message has entered the transcript, and the key block is derived from
        /// it here.
        /// </summary>
        private void SendClientKeyExchange()
        {
            switch (pendingParams.WriteState.cipher.GetKeyExchange())
            {
                case 1:
                case 2:
                    SendRsaClientKeyExchange();
                    break;
                case 11:
                case 12:
                case 13:
                case 14:
                case 15:
                    SendEcdhClientKeyExchange();
                    break;
                default:
                    SendDhClientKeyExchange();
                    break;
            }
            DeriveKeys(pendingParams);
        }

        /// <summary>
        /// The pre-master secret is 48 random bytes whose first two bytes repeat the offered client
        /// version; the server checks them. It is encrypted with the server's key, given a 2-byte
        /// length under TLS, and zeroed after the master secret is computed.
        /// </summary>
        private void SendRsaClientKeyExchange()
        {
            byte[] array = CryptoProvider.GenerateRandomBytes(MasterSecretLength);
            array[0] = (byte)(pendingParams.ClientVersion >> 8);
            array[1] = (byte)(pendingParams.ClientVersion & 255);
            PacketBuffer message = CreateHandshakeHeader(16);
            byte[] array2 = pendingParams.EncryptPremaster(array);
            if (pendingParams.IsTls())
            {
                message.WriteUInt16(array2.Length);
            }
            message.WriteBytes(array2);
            SendHandshake(message);
            FireStatus("ClientKeyExchange message with encrypted pre-master-secret sent");
            ComputeMasterSecret(array);
            ClearBytes(array);
        }

        /// <summary>
        /// Generates the client's key on the server's curve and sends the point with a 1-byte
        /// length. The shared secret becomes the pre-master secret and is zeroed afterwards.
        /// </summary>
        private void SendEcdhClientKeyExchange()
        {
            pendingParams.KeyExchange.GenerateKeyPair();
            byte[] array = pendingParams.KeyExchange.GetEncodedPoint();
            int num = array.Length;
            PacketBuffer message = CreateHandshakeHeader(16);
            message.WriteByte(num);
            message.WriteBytes(array);
            SendHandshake(message);
            FireStatus("ClientKeyExchange message with Elliptic Curve Diffie-Hellman public key sent");
            byte[] array2 = pendingParams.KeyExchange.GenerateSharedSecret();
            ComputeMasterSecret(array2);
            ClearBytes(array2);
        }

        /// <summary>
        /// Sends the client's Diffie-Hellman public value with a 2-byte length. An odd-length value
        /// loses its first byte; for example, 257 bytes are sent as the last 256. Leading zeros are
        /// stripped from the shared secret, matching the server side.
        /// </summary>
        private void SendDhClientKeyExchange()
        {
            pendingParams.KeyExchange.GenerateKeyPair();
            byte[] array = pendingParams.KeyExchange.GetClientPublicValue();
            PacketBuffer message = CreateHandshakeHeader(16);
            if ((array.Length & 1) != 0)
            {
                message.WriteUInt16(array.Length - 1);
                message.WriteRange(array, 1, array.Length - 1);
            }
            else
            {
                message.WriteUInt16(array.Length);
                message.WriteBytes(array);
            }
            SendHandshake(message);
            FireStatus("ClientKeyExchange message with Diffie-Hellman public key sent");
            byte[] array2 = pendingParams.KeyExchange.GenerateSharedSecret();
            ComputeMasterSecret(SecurityParameters.StripLeadingZeros(array2));
            ClearBytes(array2);
        }

        /// <summary>
        /// Signs the transcript so far, which does not yet include this message. RSA keys use
        /// MD5SHA1, SHA256 or SHA384 by PRF hash type, and other keys use SHA1. TLS 1.2 writes the
        /// matching hash-signature pair first. Without a local certificate nothing is sent.
        /// </summary>
        private void SendCertificateVerify()
        {
            if (localCertificate == null)
            {
                return;
            }
            PacketBuffer message = CreateHandshakeHeader(15);
            byte[] array = GetHandshakeMessages();
            TraceBytes("Calc certificate verify, hsMessages:", array);
            string text = "SHA1";
            if (pendingParams.LocalCertificate.GetKeyAlgorithmId() == 1)
            {
                if (pendingParams.PrfHashType == 0)
                {
                    text = "MD5SHA1";
                }
                if (pendingParams.PrfHashType == 1)
                {
                    text = "SHA256";
                }
                if (pendingParams.PrfHashType == 2)
                {
                    text = "SHA384";
                }
            }
            byte[] array2 = pendingParams.Sign(array, text, false);
            TraceBytes("Calc certificate verify, signature:", array2);
            if (pendingParams.IsTls12())
            {
                bool flag = pendingParams.LocalCertificate.GetKeyAlgorithmId() == 1;
                string text2 = "sha1";
                if (flag && pendingParams.PrfHashType == 1)
                {
                    text2 = "sha256";
                }
                if (flag && pendingParams.PrfHashType == 2)
                {
                    text2 = "sha384";
                }
                message.WriteBytes(ParseSignatureAlgorithms(text2 + (flag ? "-rsa" : "-dsa")));
                localSignatureScheme = DescribeSignatureScheme(pendingParams.LocalCertificate, text2, false);
            }
            message.WriteUInt16(array2.Length);
            message.WriteBytes(array2);
            SendHandshake(message);
        }

        /// <summary>
        /// Signs the TLS 1.3 CertificateVerify content built from the transcript with the scheme
        /// chosen earlier, using PSS for RSA-PSS schemes. SessionTicketInfo carries the scheme in
        /// ticketAge and the signature in ticket. Without a local certificate nothing is sent.
        /// </summary>
        private void SendCertificateVerify13()
        {
            if (localCertificate == null)
            {
                return;
            }
            PacketBuffer message = CreateHandshakeHeader(15);
            byte[] array = GetHandshakeMessages();
            TraceBytes("Calc certificate verify, hsMessages:", array);
            byte[] array2 = pendingParams.BuildCertificateVerifyContent(array, true);
            TraceBytes("Calc certificate verify, toVerify:", array2);
            string text = TlsConstants.GetSchemeHashName(pendingParams.LocalSignatureScheme);
            bool isPss = pendingParams.IsPssScheme(pendingParams.LocalSignatureScheme);
            byte[] array3 = pendingParams.Sign(array2, text, isPss);
            TraceBytes("Calc certificate verify, signature:", array3);
            SessionTicketInfo verify = new SessionTicketInfo(true);
            verify.ticketAge = pendingParams.LocalSignatureScheme;
            verify.ticket = array3;
            message.WriteBytes(verify.Serialize());
            SendHandshake(message);
        }

        /// <summary>
        /// Computes Finished verify data over the transcript so far, with label b. SSL 3.0 uses its
        /// own MD5 and SHA1 construction. TLS 1.3 uses an HMAC with the finished key chosen by c
        /// over the transcript hash. Other versions run the PRF over the master secret, label and
        /// transcript hash, using the write suite's flags, or the read suite's when none is set.
        /// </summary>
        private byte[] ComputeVerifyData(SecurityParameters a, byte[] b, bool c)
        {
            byte[] masterSecret = a.MasterSecret;
            byte[] array = GetHandshakeMessages();
            TraceBytes("masterSecret", masterSecret);
            TraceBytes("data for hsMessages", array);
            if (a.IsSsl3())
            {
                return ComputeSsl3VerifyData(b, masterSecret, array);
            }
            if (a.IsTls13())
            {
                byte[] seed = a.HashHandshake(array);
                TraceBytes("hash", seed);
                CipherSuite finishedCipher = a.GetFinishedCipher(c);
                TraceBytes("cipher hmac base key", finishedCipher.GetMacSecret());
                return finishedCipher.ComputeHmac(seed);
            }
            byte[] hash = a.HashHandshake(array);
            CipherSuite suite = a.WriteState.cipher;
            if (suite == null)
            {
                suite = a.ReadState.cipher;
            }
            return currentParams.Prf(masterSecret, b, hash, suite.GetFlags());
        }

        /// <summary>
        /// SSL 3.0 Finished: MD5 over transcript, sender label, master secret and pad1, then MD5
        /// over master secret, pad2 and that inner hash; the same again with SHA1. The result is
        /// the 16-byte MD5 value followed by the 20-byte SHA1 value, 36 bytes in all.
        /// </summary>
        private byte[] ComputeSsl3VerifyData(byte[] a, byte[] b, byte[] c)
        {
            PacketBuffer data = new PacketBuffer();
            data.WriteBytes(c);
            if (a != null)
            {
                data.WriteBytes(a);
            }
            data.WriteBytes(b);
            CryptoProvider md5 = new CryptoProvider();
            md5.InitializeHash("MD5");
            md5.AppendHashData(data.ToArray(), false);
            md5.AppendHashData(CipherSuite.Pad1Md5, true);
            byte[] array = md5.FinishHash();
            md5.FinalizeProvider();
            md5.AppendHashData(b, false);
            md5.AppendHashData(CipherSuite.Pad2Md5, false);
            md5.AppendHashData(array, true);
            CryptoProvider sha = new CryptoProvider();
            sha.InitializeHash("SHA1");
            sha.AppendHashData(data.ToArray(), false);
            sha.AppendHashData(CipherSuite.Pad1Sha, true);
            array = sha.FinishHash();
            sha.FinalizeProvider();
            sha.AppendHashData(b, false);
            sha.AppendHashData(CipherSuite.Pad2Sha, false);
            sha.AppendHashData(array, true);
            return TlsConstants.Concat(md5.FinishHash(), sha.FinishHash());
        }

        /// <summary>
        /// Turns the pre-master secret into the 48-byte master secret, with the TLS or SSL 3.0
        /// derivation depending on version, and logs it to the key log file when configured.
        /// </summary>
        private void ComputeMasterSecret(byte[] a)
        {
            TraceBytes("pre-master-secret", a);
            if (pendingParams.IsTls())
            {
                pendingParams.MasterSecret = ComputeTlsMasterSecret(a);
            }
            else
            {
                pendingParams.MasterSecret = ComputeSsl3MasterSecret(a);
            }
            if (keyLogFile.Length > 0)
            {
                WriteKeyLog("CLIENT_RANDOM", pendingParams.ClientRandom, pendingParams.MasterSecret);
            }
            TraceBytes("master-secret", pendingParams.MasterSecret);
            FireStatus("Master Secret Key generated");
        }

        /// <summary>
        /// With extended master secret, the seed is the label and the hash of the transcript
        /// through ClientKeyExchange. Otherwise it is the label, client random and server random,
        /// in that order.
        /// </summary>
        private byte[] ComputeTlsMasterSecret(byte[] a)
        {
            if (extendedMasterSecret)
            {
                byte[] array = PdfConstants.EmptyBytes;
                FireStatus("Use extended master secret");
                byte[] array2 = GetHandshakeMessages();
                array = pendingParams.HashHandshake(array2);
                byte[] seed = TlsConstants.Concat3(TlsConstants.ExtendedMasterSecretLabel, array, PdfConstants.EmptyBytes);
                TraceBytes("calc Session hash, hsMessages", array2);
                TraceBytes("seed", seed);
                return pendingParams.DeriveMasterSecret(a, seed, MasterSecretLength);
            }
            byte[] label = TlsConstants.MasterSecretLabel;
            byte[] clientRandom = pendingParams.ClientRandom;
            TraceBytes("client-random", clientRandom);
            byte[] serverRandom = pendingParams.ServerRandom;
            TraceBytes("server-random", serverRandom);
            byte[] seed2 = TlsConstants.Concat3(label, clientRandom, serverRandom);
            return pendingParams.DeriveMasterSecret(a, seed2, MasterSecretLength);
        }

        /// <summary>
        /// SSL 3.0 derives from the client random followed by the server random, with no label.
        /// </summary>
        private byte[] ComputeSsl3MasterSecret(byte[] a)
        {
            byte[] clientRandom = pendingParams.ClientRandom;
            TraceBytes("client-random", clientRandom);
            byte[] serverRandom = pendingParams.ServerRandom;
            TraceBytes("server-random", serverRandom);
            byte[] clientRandomServerRandom = TlsConstants.Concat(clientRandom, serverRandom);
            return pendingParams.DeriveMasterSecret(a, clientRandomServerRandom, MasterSecretLength);
        }

        /// <summary>
        /// New parameters default to version 769. They carry over session id, peer certificate and
        /// master secret from the current connection, and take a cached session's id and master
        /// secret when it is valid, resumption is on, and its server name matches. This side's
        /// 32-byte random is 4 bytes of Unix seconds followed by 28 random bytes.
        /// </summary>
        private SecurityParameters CreateSecurityParameters()
        {
            SecurityParameters parameters = new SecurityParameters();
            parameters.IsClient = isClient;
            parameters.Version = 769;
            parameters.LocalCertificate = localCertificate;
            if (currentParams != null)
            {
                parameters.SessionId = currentParams.SessionId;
                parameters.PeerCertificate = currentParams.PeerCertificate;
                parameters.MasterSecret = currentParams.MasterSecret;
            }
            if (session != null && session.IsValid() && resumptionEnabled && session.MatchesServerName(hostName))
            {
                parameters.SessionId = session.GetSessionId();
                parameters.MasterSecret = session.GetMasterSecret();
                FireStatus("Resuming previous SSL session.");
            }
            PacketBuffer random = new PacketBuffer();
            random.WriteUInt32(ArrayUtil.CurrentTimeMillis() / 1000L);
            random.WriteBytes(CryptoProvider.GenerateRandomBytes(28));
            if (isClient)
            {
                parameters.ClientRandom = random.ToArray();
            }
            else
            {
                parameters.ServerRandom = random.ToArray();
            }
            return parameters;
        }

        /// <summary>
        /// Derives the TLS 1.2-and-lower key block from the master secret, seeded with server
        /// random then client random. AEAD suites need 2 × (key length + 4) bytes: for a 16-byte
        /// key, 40 bytes as client key, server key, then 4-byte client and server implicit IVs.
        /// Other suites draw MAC keys, then encryption keys, then IVs from a 256-byte block.
        /// </summary>
        private void DeriveKeys(SecurityParameters a)
        {
            byte[] masterSecret = a.MasterSecret;
            CipherSuite suite = a.ReadState.cipher;
            byte[] label = a.IsSsl3() ? PdfConstants.EmptyBytes : TlsConstants.KeyExpansionLabel;
            byte[] seed = TlsConstants.Concat(a.ServerRandom, a.ClientRandom);
            if (suite.IsAead())
            {
                byte[] array = a.Prf(masterSecret, label, seed, 2 * (suite.GetKeyLength() + 4));
                TraceBytes("Key Block", array);
                PacketBuffer keyBlock = new PacketBuffer(array);
                byte[] array2 = keyBlock.ReadBytes(suite.GetKeyLength());
                byte[] array3 = keyBlock.ReadBytes(suite.GetKeyLength());
                byte[] array4 = keyBlock.ReadBytes(4);
                byte[] array5 = keyBlock.ReadBytes(4);
                a.SetClientKeys(array2, PdfConstants.EmptyBytes);
                a.SetServerKeys(array3, PdfConstants.EmptyBytes);
                a.SetIvs(array4, array5);
                return;
            }
            byte[] array6 = a.Prf(masterSecret, label, seed, 256);
            TraceBytes("Key Block", array6);
            PacketBuffer block = new PacketBuffer(array6);
            byte[] array7 = block.ReadBytes(suite.GetMacDigestSize());
            TraceBytes("Client MAC Key", array7);
            byte[] array8 = block.ReadBytes(suite.GetMacDigestSize());
            TraceBytes("Server MAC Key", array8);
            byte[] array9 = block.ReadBytes(suite.GetKeyLength());
            byte[] array10 = block.ReadBytes(suite.GetKeyLength());
            // Export suites turn the short keys into final keys with a second PRF pass, seeded
            // with client random then server random. Their IVs come from a PRF with an empty
            // secret.
            if (suite.IsExport())
            {
                seed = TlsConstants.Concat(a.ClientRandom, a.ServerRandom);
                array9 = a.Prf(array9, TlsConstants.ClientWriteKeyLabel, seed, suite.GetExportKeyLength());
                array10 = a.Prf(array10, TlsConstants.ServerWriteKeyLabel, seed, suite.GetExportKeyLength());
                block = new PacketBuffer(a.Prf(PdfConstants.EmptyBytes, TlsConstants.IvBlockLabel, seed, 2 * suite.GetIvLength()));
            }
            byte[] array11 = block.ReadBytes(suite.GetIvLength());
            byte[] array12 = block.ReadBytes(suite.GetIvLength());
            TraceBytes("Client Encryption Key", array9);
            TraceBytes("Server Encryption Key", array10);
            TraceBytes("Client IV", array11);
            TraceBytes("server IV", array12);
            a.SetMacKeys(array7, array8);
            a.SetClientKeys(array9, array11);
            a.SetServerKeys(array10, array12);
        }

        /// <summary>
        /// Checks the version a server chose. Alongside the per-version flags, enabling TLS 1.3
        /// also accepts 771 and any TLS 1.3 value, since a TLS 1.3 ServerHello carries 771 in its
        /// legacy field.
        /// </summary>
        private bool IsVersionEnabled(short a)
        {
            if (a == Ssl3Version && HasSsl3Flag())
            {
                return true;
            }
            if (a == 769 && HasTls10Flag())
            {
                return true;
            }
            if (a == 770 && HasTls11Flag())
            {
                return true;
            }
            if (a == 771 && HasTls12Flag())
            {
                return true;
            }
            return (HasTls13Flag() && (SecurityParameters.IsTls13Version(a) || a == 771));
        }

        /// <summary>
        /// Strict form: each version, 772 included, needs its own flag.
        /// </summary>
        private bool IsVersionSupported(short a)
        {
            if (a == Ssl3Version && HasSsl3Flag())
            {
                return true;
            }
            if (a == 769 && HasTls10Flag())
            {
                return true;
            }
            if (a == 770 && HasTls11Flag())
            {
                return true;
            }
            if (a == 771 && HasTls12Flag())
            {
                return true;
            }
            return (a == 772 && HasTls13Flag());
        }

        /// <summary>
        /// Validates a peer chain. Certificates are joined as PEM text and passed to chain
        /// building. A client also checks the TLS 1.2 signature algorithms and, unless
        /// validationFlags bit 0x80000000 is set, the host name. Code 280 is fatal at once; other
        /// failures are reported as warnings and left to the authentication event. A rejection
        /// sends alert 46 and throws. Returning means the certificate was accepted.
        /// </summary>
        private bool VerifyCertificate(Certificate2 a, ObjectList b)
        {
            string[] array = new string[1];
            string[] array2 = new string[1];
            string text = "";
            for (int i = 0; i < b.Count; i++)
            {
                text = text + StringHelper.GetString(StringHelper.ToPem((byte[])b[i], "CERTIFICATE")) + "\r\n";
            }
            int flags = sessionOptions.GetFlags();
            uint num2 = CertificateHelper.BuildChainCore(a, text, extraCertificates, sessionOptions.checksum, certStoreName, validationFlags, array, array2, flags, validateCertificate, "");
            if (num2 == TlsConstants.ValidationOk && isClient && pendingParams.IsTls12())
            {
                num2 = CertificateHelper.ValidateSignatureAlgorithm(tls12SignatureAlgorithms, a, array2);
            }
            if (num2 == TlsConstants.ValidationOk && isClient && (validationFlags & 2147483648L) == 0L)
            {
                num2 = CertificateHelper.CheckServerIdentity(hostName, a, array2);
            }
            if (flags != 0 && num2 == TlsConstants.ValidationOk)
            {
                FireStatus("OCSP/CRL check OK.");
            }
            if (!StringHelper.IsNullOrEmpty(array[0]))
            {
                ReportWarning(CertificateVerifyErrorCode, array[0]);
            }
            if (num2 == 280u)
            {
                FireStatus(array2[0]);
                throw new EngineException(CertificateVerifyErrorCode, array2[0]);
            }
            string text2 = (isClient) ? "Server" : "Client";
            if (num2 != TlsConstants.ValidationOk)
            {
                string text3 = "Error verifying " + text2 + " certificate: " + StringHelper.ToHexPadded(num2, 4, true) + " " + array2[0];
                FireStatus(text3);
                ReportWarning(CertificateVerifyErrorCode, text3);
            }
            bool flag = false;
            if (isClient)
            {
                flag = FireServerAuthentication(StringHelper.GetBytes(text), a, num2, array2[0]);
            }
            else
            {
                flag = FireClientAuthentication(StringHelper.GetBytes(text), a, num2, array2[0]);
            }
            if (!flag)
            {
                SendAlert(2, 46);
                FireStatus(text2 + " certificate verification failed. Aborting connection...");
                throw new EngineException(CertificateVerifyErrorCode, text2 + " certificate verification failed. Connection aborted.");
            }
            return flag;
        }

        /// <summary>
        /// Appends the MAC over a whole plaintext body a, using the write state.
        /// </summary>
        private void AppendMac(byte[] a, PacketBuffer b, long c, byte d)
        {
            byte[] mac = ComputeMac(currentParams.WriteState, a, 0, a.Length, c, d);
            b.WriteBytes(mac);
        }

        /// <summary>
        /// Picks the TLS HMAC or the SSL 3.0 MAC by currentParams' version; either way the MAC
        /// input has no version field for SSL 3.0.
        /// </summary>
        private byte[] ComputeMac(RecordState a, byte[] b, int c, int d, long e, byte f)
        {
            if (currentParams.IsTls())
            {
                return ComputeTlsMac(a, b, c, d, e, f);
            }
            return ComputeSsl3Mac(a, b, c, d, e, f);
        }

        /// <summary>
        /// TLS MAC input is sequence (8), type (1), version (2) and length (2), the 13 bytes
        /// preallocated, followed by the data. currentParams.Version is used for both directions.
        /// </summary>
        private byte[] ComputeTlsMac(RecordState a, byte[] b, int c, int d, long e, byte f)
        {
            PacketBuffer data = new PacketBuffer(13 + d);
            data.WriteInt64(e);
            data.AppendByte(f);
            data.WriteInt16(currentParams.Version);
            data.WriteUInt16(d);
            data.WriteRange(b, c, d);
            return a.cipher.ComputeHmac(data.ToArray());
        }

        /// <summary>
        /// SSL 3.0 MAC: hash(secret + pad2 + hash(secret + pad1 + sequence + type + length +
        /// data)), with no version field.
        /// </summary>
        private byte[] ComputeSsl3Mac(RecordState a, byte[] b, int c, int d, long e, byte f)
        {
            CipherSuite suite = a.cipher;
            byte[] array = suite.GetMacSecret();
            byte[] array2 = suite.GetPad1();
            PacketBuffer data = new PacketBuffer(array.Length + 8 + 1 + 2 + d + array2.Length);
            data.WriteBytes(array);
            data.WriteBytes(array2);
            data.WriteInt64(e);
            data.AppendByte(f);
            data.WriteUInt16(d);
            data.WriteRange(b, c, d);
            string text = suite.GetMacName();
            byte[] array3 = CryptoProvider.ComputeHash(text, data.ToArray());
            byte[] outer = TlsConstants.Concat3(array, suite.GetPad2(), array3);
            return CryptoProvider.ComputeHash(text, outer);
        }

        /// <summary>
        /// Verifies a key exchange signature over client random, server random and the parameter
        /// bytes a. The signature follows in b with a 2-byte length. Failure sends a level-1 alert
        /// 40 and aborts.
        /// </summary>
        private void VerifyKeyExchangeSignature(byte[] a, PacketBuffer b, string c, bool d)
        {
            byte[] expectedDataToVerify = TlsConstants.Concat3(pendingParams.ClientRandom, pendingParams.ServerRandom, a);
            byte[] byteSignature = b.ReadBytes(b.ReadInt16());
            if (!pendingParams.VerifySignature(expectedDataToVerify, byteSignature, c, d))
            {
                SendAlert(1, 40);
                throw new EngineException(HandshakeFailureCode, "Failed to verify key exchange signature");
            }
        }

        /// <summary>
        /// Signs client random, server random and the parameter bytes in that order, the same input
        /// VerifyKeyExchangeSignature checks.
        /// </summary>
        private byte[] SignKeyExchange(byte[] a, string b)
        {
            byte[] data = TlsConstants.Concat3(pendingParams.ClientRandom, pendingParams.ServerRandom, a);
            return pendingParams.Sign(data, b, false);
        }

        /// <summary>
        /// Builds display text such as key algorithm name, "_SHA256", then "_PSS" when c is set;
        /// empty for a null certificate.
        /// </summary>
        private string DescribeSignatureScheme(Certificate2 a, string b, bool c)
        {
            if (a == null)
            {
                return "";
            }
            return a.GetKeyAlgorithmName() + "_" + b.ToUpper(System.Globalization.CultureInfo.InvariantCulture) + (c ? "_PSS" : "");
        }

        /// <summary>
        /// New 32-byte random session ids.
        /// </summary>
        private byte[] GenerateSessionId()
        {
            return CryptoProvider.GenerateRandomBytes(SessionIdLength);
        }

        /// <summary>
        /// Zeroes secrets in place once they are no longer needed.
        /// </summary>
        private void ClearBytes(byte[] a)
        {
            for (int i = 0; i < a.Length; i++)
            {
                a[i] = 0;
            }
        }

        /// <summary>
        /// Without a session cache nothing is stored and FindSession always misses, so every
        /// handshake is a full one.
        /// </summary>
        private void StoreSession(CachedSession a)
        {
            if (sessionCache != null)
            {
                sessionCache.Store(a);
            }
        }

        private CachedSession FindSession(byte[] a)
        {
            if (sessionCache != null)
            {
                return sessionCache.Retrieve(a);
            }
            return null;
        }

        /// <summary>
        /// Returns the version for the ClientHello legacy field. TLS 1.3 also yields 771, since a
        /// 1.3 offer is made through supported_versions. SSL 3.0 alone is not enough and throws.
        /// </summary>
        private short GetHighestVersion()
        {
            if (HasTls12Flag() || HasTls13Flag())
            {
                return 771;
            }
            if (HasTls11Flag())
            {
                return 770;
            }
            if (HasTls10Flag())
            {
                return 769;
            }
            throw new EngineException(IllegalParameterCode, "No supported protocol versions enabled");
        }

        /// <summary>
        /// Used only in an error message; SSL 3.0 is not considered.
        /// </summary>
        private short GetLowestVersion()
        {
            if (HasTls10Flag())
            {
                return 769;
            }
            if (HasTls11Flag())
            {
                return 770;
            }
            if (HasTls12Flag() || HasTls13Flag())
            {
                return 771;
            }
            throw new EngineException(IllegalParameterCode, "No supported protocol versions enabled");
        }

        private string GetVersionName(short a)
        {
            switch (a)
            {
                case 768:
                    return "SSL3.0";
                case 769:
                    return "TLS1.0";
                case 770:
                    return "TLS1.1";
                case 771:
                    return "TLS1.2";
                case 772:
                    return "TLS1.3";
                default:
                    return "Unknown SSL/TLS version";
            }
        }

        /// <summary>
        /// Picks the highest enabled version not above the client's. Example: a client at 770 with
        /// TLS 1.2 and 1.1 enabled gets 770, and with only TLS 1.2 enabled it gets alert 40 and an
        /// error naming the lowest enabled version.
        /// </summary>
        private short SelectVersion(short a)
        {
            if (a < 768)
            {
                throw new EngineException(IllegalParameterCode, "SSL 2.0 not supported");
            }
            if (HasTls12Flag() || HasTls13Flag())
            {
                if (a >= 771)
                {
                    return 771;
                }
            }
            if (HasTls11Flag() && a >= 770)
            {
                return 770;
            }
            if (HasTls10Flag() && a >= 769)
            {
                return 769;
            }
            if (HasSsl3Flag() && a >= 768)
            {
                return 768;
            }
            SendAlert(2, 40);
            throw new EngineException(HandshakeFailureCode, "Client wants " + GetVersionName(a) + " protocol, but the lowest enabled protocol is " + GetVersionName(GetLowestVersion()));
        }

        /// <summary>
        /// Returns the first version in the client's supported list that is enabled, so the
        /// client's order decides. 772 counts only when b is false. If none match, it sends alert
        /// 40 and throws with the client's versions listed.
        /// </summary>
        private short NegotiateVersion(ClientHello a, bool b)
        {
            if (a.legacyVersion < 768)
            {
                throw new EngineException(IllegalParameterCode, "SSL 2.0 not supported");
            }
            int[] array = a.GetSupportedVersions();
            string text = "";
            for (int i = 0; i < array.Length; i++)
            {
                int num = array[i];
                if ((!b && num == 772 && HasTls13Flag()) || (num == 771 && HasTls12Flag()) || (num == 770 && HasTls11Flag()) || (num == 769 && HasTls10Flag()) || (num == 768 && HasSsl3Flag()))
                {
                    return (short)num;
                }
                if (text.Length > 0)
                {
                    text += ",";
                }
                text += GetVersionName((short)num);
            }
            SendAlert(2, 40);
            throw new EngineException(HandshakeFailureCode, "Negotiate SSL version failed: client wants " + text);
        }

        /// <summary>
        /// A cached session can be offered only when resumption is on and the session is valid.
        /// </summary>
        private bool CanResume()
        {
            return resumptionEnabled && session != null && session.IsValid();
        }

        /// <summary>
        /// Computes the client's PSK binder before the real hello is built. A hello is built once
        /// with a zero-filled binder of digest size, so every length is final, and the binder is
        /// computed over it. The session's GetFlags value supplies the suite, and the ticket and
        /// master secret become the resumption nonce and secret for DeriveHandshakeSecrets.
        /// </summary>
        private void PreparePskBinder()
        {
            try
            {
                SecurityParameters parameters = new SecurityParameters();
                parameters.Version = 772;
                parameters.ReadState.SetCipherSuite(session.GetFlags());
                parameters.InitializeCiphers();
                CipherSuite suite = parameters.ReadState.cipher;
                pskBinder = new byte[suite.GetMacDigestSize()];
                ticketAge = session.GetTicketAge();
                PacketBuffer clientHello = BuildClientHello13();
                SetHandshakeLength(clientHello);
                pskBinder = ComputePskBinder(clientHello.ToArray(), suite, session.GetMasterSecret(), session.GetTicket());
                resumptionNonce = session.GetTicket();
                resumptionSecret = session.GetMasterSecret();
            }
            catch (Exception ex)
            {
                throw new EngineException(ex);
            }
        }

        /// <summary>
        /// TLS 1.3 binder. The PSK is expanded from the resumption secret c with nonce d, the early
        /// secret extracted from it, the binder key derived, and a finished key expanded. The HMAC
        /// covers the hash of ClientHello a without its binder list. Example: with SHA-256 the last
        /// 3 + 32 = 35 bytes are cut off.
        /// </summary>
        private byte[] ComputePskBinder(byte[] a, CipherSuite b, byte[] c, byte[] d)
        {
            TraceBytes("CalcPSKBinder ClientHello", a);
            TraceBytes("CalcPSKBinder Cipher", StringHelper.GetBytes(b.GetCipherName()));
            TraceBytes("CalcPSKBinder ResumptionSecret", c);
            TraceBytes("CalcPSKBinder Nonce", d);
            PacketBuffer truncated = new PacketBuffer(a, 0, a.Length - (3 + b.GetMacDigestSize()));
            byte[] array = CipherSuite.HkdfExpandLabel(b.GetMacId(), c, TlsConstants.ResumptionLabel, d, b.GetMacDigestSize(), TlsConstants.LabelPrefix);
            byte[] array2 = CipherSuite.HmacOf(b.GetMacId(), new byte[b.GetMacDigestSize()], array);
            byte[] binderKey = CipherSuite.DeriveSecret(b.GetMacId(), array2, TlsConstants.ResumptionBinderLabel, CryptoProvider.ComputeHash(b.GetMacName(), PdfConstants.EmptyBytes), TlsConstants.LabelPrefix);
            byte[] transcriptHash = CryptoProvider.ComputeHash(b.GetMacName(), truncated.ToArray());
            byte[] finishedKey = CipherSuite.HkdfExpandLabel(b.GetMacId(), binderKey, TlsConstants.FinishedLabel, PdfConstants.EmptyBytes, b.GetMacDigestSize(), TlsConstants.LabelPrefix);
            CryptoProvider hmac = new CryptoProvider();
            hmac.InitializeHmac(CipherSuite.GetHmacName(b.GetMacId()), finishedKey);
            hmac.AppendHmacData(transcriptHash, true);
            return hmac.FinishHmac();
        }

        /// <summary>
        /// Server side. It parses the PSK extension a into identities, each with a 2-byte length
        /// and a 4-byte age, and binders, each with a 1-byte length. Each identity is opened as a
        /// ticket, skipped when that fails or when it is older than 604800 seconds (7 days), and
        /// its binder recomputed over ClientHello b. The first match sets c[0] and is returned;
        /// none gives -1 and null.
        /// </summary>
        private SessionStateProtector FindPsk(byte[] a, byte[] b, int[] c)
        {
            try
            {
                ObjectList identities = new ObjectList();
                ObjectList ages = new ObjectList();
                ObjectList binders = new ObjectList();
                PacketBuffer data = new PacketBuffer(a);
                int num = data.ReadInt16();
                while (num > 0)
                {
                    int num2 = (int)data.ReadInt16();
                    identities.Add(data.ReadBytes(num2));
                    ages.Add(data.ReadInt32());
                    num -= 2 + num2 + 4;
                }
                num = data.ReadInt16();
                while (num > 0)
                {
                    int num3 = (int)data.ReadByte();
                    binders.Add(data.ReadBytes(num3));
                    num -= 1 + num3;
                }
                if (identities.Count != binders.Count)
                {
                    throw new EngineException(HandshakeFailureCode, "Invalid Pre-Shared Key extension");
                }
                for (int i = 0; i < identities.Count; i++)
                {
                    SessionStateProtector candidate = new SessionStateProtector();
                    try
                    {
                        candidate.Unprotect((byte[])identities[i]);
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    if (StringHelper.CurrentUnixTime() - candidate.createdTime <= 604800L)
                    {
                        SecurityParameters parameters = new SecurityParameters();
                        parameters.Version = 772;
                        parameters.ReadState.SetCipherSuite(candidate.cipherSuite);
                        parameters.InitializeCiphers();
                        CipherSuite suite = parameters.ReadState.cipher;
                        byte[] array = ComputePskBinder(b, suite, candidate.masterSecret, new byte[0]);
                        if (StringHelper.BytesEqual(array, (byte[])binders[i]))
                        {
                            c[0] = i;
                            return candidate;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new EngineException(ex);
            }
            c[0] = -1;
            return null;
        }

        /// <summary>
        /// Appends one key-log line: label, space, hex of the client random, space, hex of the
        /// secret, newline. The file is created if missing and opened for append with shared
        /// access; each call opens and closes it.
        /// </summary>
        private void WriteKeyLog(string a, byte[] b, byte[] c)
        {
            if (!System.IO.File.Exists(keyLogFile))
            {
                System.IO.File.Create(keyLogFile).Close();
            }
            System.IO.FileStream fileStream = System.IO.File.Open(keyLogFile, System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite);
            byte[] bytes = StringHelper.GetBytes(a);
            fileStream.Write(bytes, 0, a.Length);
            fileStream.WriteByte((byte)32);
            byte[] array = StringHelper.ToHexBytes(b);
            fileStream.Write(array, 0, 2 * b.Length);
            fileStream.WriteByte((byte)32);
            array = StringHelper.ToHexBytes(c);
            fileStream.Write(array, 0, 2 * c.Length);
            fileStream.WriteByte((byte)10);
            fileStream.Close();
        }

        /// <summary>
        /// True for a non-empty name that IPAddress.Parse rejects, so IP literals are never sent as
        /// server names.
        /// </summary>
        internal static bool IsHostName(string a)
        {
            if (a == null || a.Length == 0)
            {
                return false;
            }
            try
            {
                System.Net.IPAddress.Parse(a);
                return false;
            }
            catch
            {
                return true;
            }
        }

        internal static byte[] ParseSignatureAlgorithms(string a)
        {
            // Hash algorithms:
            // none(0),
            // md5(1),
            // sha1(2),
            // sha224(3),
            // sha256(4), sha384(5), sha512(6),
            // (255)
            // } HashAlgorithm;
            //
            // enum {
            // anonymous(0),
            // rsa(1),
            // dsa(2),
            // ecdsa(3),
            // (255)
            // } SignatureAlgorithm;
            string[] array = StringHelper.Split(a, ",", true, true);
            // Turns "hash-signature" pairs into two bytes each, silently skipping entries with an
            // unknown word or a wrong shape. Example: "sha256-rsa,foo-rsa,sha1-ecdsa" gives 04 01
            // 02 03.
            ByteBuffer2 buffer = new ByteBuffer2();
            for (int i = 0; i < array.Length; i++)
            {
                string[] array2 = StringHelper.Split(array[i], "-", true, true);
                if (array2.Length == 2)
                {
                    int num = -1;
                    int num2 = -1;
                    string text = array2[0].Trim().ToLower(System.Globalization.CultureInfo.InvariantCulture);
                    string text2 = array2[1].Trim().ToLower(System.Globalization.CultureInfo.InvariantCulture);
                    if (text.Equals("none"))
                    {
                        num = 0;
                    }
                    else if (text.Equals("md5"))
                    {
                        num = 1;
                    }
                    else if (text.Equals("sha1"))
                    {
                        num = 2;
                    }
                    else if (text.Equals("sha224"))
                    {
                        num = 3;
                    }
                    else if (text.Equals("sha256"))
                    {
                        num = 4;
                    }
                    else if (text.Equals("sha384"))
                    {
                        num = 5;
                    }
                    else if (text.Equals("sha512"))
                    {
                        num = 6;
                    }
                    else if (text.Equals("all"))
                    {
                        num = 255;
                    }
                    if (text2.Equals("anonymous"))
                    {
                        num2 = 0;
                    }
                    else if (text2.Equals("rsa"))
                    {
                        num2 = 1;
                    }
                    else if (text2.Equals("dsa"))
                    {
                        num2 = 2;
                    }
                    else if (text2.Equals("ecdsa"))
                    {
                        num2 = 3;
                    }
                    else if (text2.Equals("all"))
                    {
                        num2 = 255;
                    }
                    if (num >= 0 && num2 >= 0)
                    {
                        buffer.Append(new byte[]
                        {
                            (byte)num,
                            (byte)num2
                        });
                    }
                }
            }
            return buffer.ToArray();
        }

        /// <summary>
        /// Maps the high byte of a TLS 1.2 scheme to a digest name. Example: 1025 (0x0401) gives
        /// SHA256. PSS values such as 2052 (0x0804) have high byte 8 and give an empty string, so
        /// callers fall back to their defaults.
        /// </summary>
        internal static string GetHashNameFromScheme(int a)
        {
            int num = (a & 65280) >> 8;
            if (num == 0)
            {
                return "";
            }
            if (num == 1)
            {
                return "MD5";
            }
            if (num == 2)
            {
                return "SHA1";
            }
            if (num == 3)
            {
                return "SHA224";
            }
            if (num == 4)
            {
                return "SHA256";
            }
            if (num == 5)
            {
                return "SHA384";
            }
            if (num == 6)
            {
                return "SHA512";
            }
            return "";
        }

        /// <summary>
        /// Multi-line status text listing suite names, one per line, separated by semicolons.
        /// </summary>
        internal static string DescribeCipherSuites(int[] a)
        {
            App.CertificateStorage.TextBuilder builder = new App.CertificateStorage.TextBuilder();
            builder.Append("Cipher Suites:\r\n    ");
            for (int i = 0; i < a.Length; i++)
            {
                if (i > 0)
                {
                    builder.Append(";\r\n    ");
                }
                builder.Append(CipherSuite.GetSuiteName(a[i]));
            }
            return builder.GetText();
        }

        /// <summary>
        /// Status text for a numeric version; values outside 768–771 count as TLS 1.3 when
        /// IsTls13Version accepts their low 16 bits.
        /// </summary>
        internal static string DescribeTlsVersion(int a)
        {
            App.CertificateStorage.TextBuilder builder = new App.CertificateStorage.TextBuilder();
            builder.Append("Selected TLS Version: ");
            switch (a)
            {
                case 768:
                    builder.Append("SSL3.0");
                    break;
                case 769:
                    builder.Append("TLS1.0");
                    break;
                case 770:
                    builder.Append("TLS1.1");
                    break;
                case 771:
                    builder.Append("TLS1.2");
                    break;
                default:
                    if (SecurityParameters.IsTls13Version((short)(a & 65535)))
                    {
                        builder.Append("TLS1.3");
                    }
                    else
                    {
                        builder.Append("Unknown (" + a.ToString() + ")");
                    }
                    break;
            }
            return builder.GetText();
        }

        /// <summary>
        /// Status text listing every enabled version, newest first.
        /// </summary>
        internal string DescribeEnabledVersions()
        {
            App.CertificateStorage.TextBuilder builder = new App.CertificateStorage.TextBuilder();
            builder.Append("Enabling TLS versions: ");
            if (HasTls13Flag())
            {
                builder.Append("TLS1.3 ");
            }
            if (HasTls12Flag())
            {
                builder.Append("TLS1.2 ");
            }
            if (HasTls11Flag())
            {
                builder.Append("TLS1.1 ");
            }
            if (HasTls10Flag())
            {
                builder.Append("TLS1.0 ");
            }
            if (HasSsl3Flag())
            {
                builder.Append("SSL3.0");
            }
            return builder.GetText();
        }

        /// <summary>
        /// Trace lines go to the status event only while tracing is on.
        /// </summary>
        internal void TraceMessage(string a)
        {
            if (!traceEnabled)
            {
                return;
            }
            FireStatus("==" + a);
        }

        /// <summary>
        /// Hex dump for tracing: 16 bytes per line as hex pairs, followed by a text column where
        /// non-printable bytes show as dots. A short last line is padded with three spaces per
        /// missing byte. Example: 20 bytes give one full line plus 4 bytes padded with 36 spaces.
        /// </summary>
        internal void TraceBytes(string a, byte[] b)
        {
            if (!traceEnabled)
            {
                return;
            }
            string text = "==" + a + "==(" + b.Length.ToString() + " bytes)\r\n";
            string text2 = "0123456789ABCDEF";
            string text3 = "";
            for (int i = 0; i < b.Length; i++)
            {
                text = text + text2[(b[i] & 255) >> 4].ToString() + text2[b[i] & 15].ToString() + " ";
                if (b[i] < 32 || b[i] > 126)
                {
                    text3 += ".";
                }
                else
                {
                    text3 += ((char)b[i]).ToString();
                }
                if ((i + 1) % 16 == 0)
                {
                    text = text + "    " + text3 + "\r\n";
                    text3 = "";
                }
            }
            if (text3.Length > 0)
            {
                for (int j = 0; j < 16 - text3.Length; j++)
                {
                    text += "   ";
                }
                text = text + "    " + text3;
            }
            FireStatus(text);
        }

        /// <summary>
        /// Logs one record. a is the plaintext record and b, when given, the protected form. The
        /// handshake type is byte 5, right after the 5-byte record header. The reported size is the
        /// protected length when one exists, and with b both dumps are shown.
        /// </summary>
        internal void LogRecordDetails(PacketBuffer a, PacketBuffer b, bool c)
        {
            if (!logEnabled)
            {
                return;
            }
            byte[] array = a.ToArray();
            byte[] array2 = (b != null) ? b.ToArray() : PdfConstants.EmptyBytes;
            TextBuilder output = new TextBuilder();
            TextBuilder description = new TextBuilder();
            int num = (int)array[0];
            if (num == 22)
            {
                int num2 = (int)array[5];
                switch (num2)
                {
                    case 0:
                        description.Append("Handshake Protocol: Hello Request");
                        break;
                    case 1:
                        description.Append("Handshake Protocol: Client Hello");
                        break;
                    case 2:
                        description.Append("Handshake Protocol: Server Hello");
                        break;
                    case 4:
                        description.Append("Handshake Protocol: New Session Ticket");
                        break;
                    case 5:
                        description.Append("Handshake Protocol: End of Early Data");
                        break;
                    case 8:
                        description.Append("Handshake Protocol: Encrypted Extensions");
                        break;
                    case 11:
                        description.Append("Handshake Protocol: Certificate");
                        break;
                    case 12:
                        description.Append("Handshake Protocol: Server Key Exchange");
                        break;
                    case 13:
                        description.Append("Handshake Protocol: Certificate Request");
                        break;
                    case 14:
                        description.Append("Handshake Protocol: Server Hello Done");
                        break;
                    case 15:
                        description.Append("Handshake Protocol: Certificate Verify");
                        break;
                    case 16:
                        description.Append("Handshake Protocol: Client Key Exchange");
                        break;
                    case 20:
                        description.Append("Handshake Protocol: Finished");
                        break;
                    default:
                        description.AppendFormat("Handshake Protocol: Unknown (%d)", new object[]
                        {
                            num2
                        });
                        break;
                }
            }
            else if (num == 20)
            {
                description.Append("ChangeCipherSpecProtocol: ChangeCipherSpec");
            }
            else if (num == 21)
            {
                description.Append("Alert");
            }
            else if (num == 23)
            {
                description.Append("Application Data Protocol: Application Data");
            }
            else
            {
                description.AppendFormat("Unknown SSL Content Type (%d)", new object[]
                {
                    num
                });
            }
            output.AppendFormat("[TLS] %s %s (%d bytes)\r\n", new object[]
            {
                c ? "Outgoing" : "Incoming",
                description.GetText(),
                (array2.Length != 0) ? array2.Length : array.Length
            });
            if (b != null)
            {
                output.AppendHexDump(array2);
                output.AppendFormatted("\r\n-----Decrypted (%d bytes)-----\r\n", new object[]
                {
                    array.Length
                });
            }
            output.AppendHexDump(array);
            FireStatus(output.GetText());
        }

        /// <summary>
        /// Named groups 23, 24 and 25 (the secp curves) and 29 and 30 (x25519, x448) use
        /// elliptic-curve key exchange; any other id is treated as finite-field.
        /// </summary>
        public static bool IsEcdhGroup(int a)
        {
            return a == 23 || a == 24 || a == 25 || a == 29 || a == 30;
        }

        /// <summary>
        /// Checks every comma-separated entry against the words ParseSignatureAlgorithms
        /// understands and throws error 202 on the first bad one. Returns the trimmed text, or an
        /// empty string for null or blank input.
        /// </summary>
        public static string ValidateTls12SignatureAlgorithms(string a)
        {
            if (a == null)
            {
                return "";
            }
            a = a.Trim();
            if (a.Length == 0)
            {
                return "";
            }
            string[] array = StringHelper.Split(a, ",", true, false);
            for (int i = 0; i < array.Length; i++)
            {
                string[] array2 = StringHelper.Split(array[i], "-", true, false);
                if (array2.Length == 2)
                {
                    string text = array2[0].Trim().ToLower(System.Globalization.CultureInfo.InvariantCulture);
                    string text2 = array2[1].Trim().ToLower(System.Globalization.CultureInfo.InvariantCulture);
                    bool flag = text.Equals("none") || text.Equals("md5") || text.Equals("sha1") || text.Equals("sha224") || text.Equals("sha256") || text.Equals("sha384") || text.Equals("sha512") || text.Equals("all");
                    bool flag2 = text2.Equals("anonymous") || text2.Equals("rsa") || text2.Equals("dsa") || text2.Equals("ecdsa") || text2.Equals("all");
                    if (!flag || !flag2)
                    {
                        throw new EngineException(202, "Invalid TLS12SignatureAlgorithms value '" + array[i] + "'.");
                    }
                }
                else
                {
                    throw new EngineException(202, "Invalid TLS12SignatureAlgorithms value '" + array[i] + "'.");
                }
            }
            return a;
        }

        /// <summary>
        /// Checks each entry with string Contains against Tls13SignatureAlgorithmList and throws
        /// error 202 for one not found. Returns the trimmed text, or an empty string for null or
        /// blank input.
        /// </summary>
        public static string ValidateTls13SignatureAlgorithms(string a)
        {
            if (a == null)
            {
                return "";
            }
            a = a.Trim();
            if (a.Length == 0)
            {
                return "";
            }
            string[] array = StringHelper.Split(a, ",", true, false);
            for (int i = 0; i < array.Length; i++)
            {
                if (!Tls13SignatureAlgorithmList.Contains(array[i]))
                {
                    throw new EngineException(202, "Invalid TLS13SignatureAlgorithms value '" + array[i] + "'.");
                }
            }
            return a;
        }

        /// <summary>
        /// Checks each group against AllSupportedGroupList when b is true, otherwise against the
        /// TLS 1.2 list, using string Contains. It throws error 202 for one not found and returns
        /// the trimmed text.
        /// </summary>
        public static string ValidateSupportedGroups(string a, bool b)
        {
            if (a == null)
            {
                return "";
            }
            a = a.Trim();
            if (a.Length == 0)
            {
                return "";
            }
            string[] array = StringHelper.Split(a, ",", true, false);
            string groups = b ? AllSupportedGroupList : Tls12SupportedGroupList;
            for (int i = 0; i < array.Length; i++)
            {
                if (!groups.Contains(array[i]))
                {
                    throw new EngineException(202, "Invalid TLSSupportedGroups value '" + array[i] + "'.");
                }
            }
            return a;
        }

        /// <summary>
        /// A single entry, 0 by default, offered in the ClientHello and echoed in the ServerHello
        /// point-format extension (11); being static, it is shared by every instance.
        /// </summary>
        public static int[] EcPointFormats = new int[1];
    }
}

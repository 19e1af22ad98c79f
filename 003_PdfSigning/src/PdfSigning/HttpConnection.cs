/*
 * Holds the state of one HTTP client connection: request settings, authentication flags, cookies,
 * buffers and how a proxy is chosen. The constructor stores the owner as the event sink when it
 * implements IFormFillEvents, then calls ResetState3, which Reset also uses to restore defaults
 * and rebuild the helper objects. PrepareConnection checks the server and scheme, then tries a
 * system proxy URL. If that gives nothing, it reads the registry proxy list through
 * ConfigureProxy, LoadProxyFromRegistry and the two GetRegistryProxy helpers. It then applies the
 * bypass list, picks the remote host, port and mode, and logs the request line.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;

namespace PdfSigning {
	internal partial class HttpConnection : TransferSession {
		#region Child Types

		/// <summary>
		/// Default value of agentName; PrepareConnection passes a non-empty agentName to
		/// proxy.SetTag.
		/// </summary>
		public const string ProductIdentifier = "IPWorks HTTP Component - www.nsoftware.example";

		#endregion
		#region Constants

		/// <summary>
		/// Error codes carried by PdfException. SetTcpKeepAlive raises ErrorConnectedState, and
		/// PrepareConnection raises ErrorNoServer and ErrorInvalidScheme.
		/// </summary>
		public const int ErrorInvalidState = 151;
		public const int ErrorNoServer = 152;
		public const int ErrorInvalidScheme = 153;
		public const int ErrorConnectedState = 143;
		public const int ErrorTimeout = 155;
		public const int ErrorConnectionFailed = 156;
		public const int ErrorRedirectLimit = 157;
		public const int ContextTagZero = 160;
		public const int ContextTagOne = 161;
		public const int ContextTagTwo = 162;
		public const int ErrorCookieInvalid = 163;
		public const int ErrorHeaderInvalid = 164;
		public const int ErrorBodyInvalid = 165;
		public const int ErrorFirewallBlocked = 166;
		public const int ErrorSslNotSupported = 310;
		
		protected internal const int DefaultPort = 80;
		protected internal const int DefaultSslPort = 443;
		
		/// <summary>
		/// The numbers 0 and 3 also appear through these names in the proxy code: 0 is passed as a
		/// firewall type and 3 is compared with ResolveScheme results.
		/// </summary>
		protected internal const int ConnectionStateIdle = 0;
		protected internal const int ConnectionStateConnecting = 1;
		protected internal const int ConnectionStateConnected = 2;
		protected internal const int ConnectionStateClosing = 3;

		/// <summary>
		/// PrepareConnection matches ProxyHttp and ProxySocks4 against the result of
		/// proxySettings.ResolveScheme, and passes ProxyHttp to SetMode and SetFirewallType.
		/// </summary>
		protected internal const int ProxyNone = 0;
		protected internal const int ProxyHttp = 1;
		protected internal const int ProxySocks4 = 2;
		protected internal const int ProxySocks5 = 3;
		protected internal const int ProxyTunnel = 4;
		protected internal const int ProxyPac = 5;

		public const int FirewallTypeNone = 0;
		public const int FirewallTypeSocks4 = 1;
		public const int FirewallTypeSocks5 = 2;
		
		internal const int AuthNone = 0;
		internal const int AuthBasic = 1;
		internal const int AuthDigest = 2;
		internal const int AuthNtlm = 3;
		internal const int AuthNegotiate = 4;
		internal const int AuthKerberos = 5;
		internal const int AuthCertificate = 6;
		internal const int AuthOther = 7;
		
		/// <summary>
		/// IsAuthReady compares the inherited Timeout value against ModeManual, ModeBuffer and
		/// ModeChunk.
		/// </summary>
		internal const int ModeAuto = 0;
		internal const int ModeManual = 1;
		internal const int ModeRaw = 2;
		internal const int ModeStream = 3;
		internal const int ModeBuffer = 4;
		internal const int ModeChunk = 5;
		internal const int ModeSecure = 6;

		public const int LogNone = 0;
		public const int LogError = 1;
		public const int LogWarning2 = 2;
		public const int LogInfo2 = 3;
		public const int LogDebug = 4;
		public const int LogVerbose = 5;
		public const int LogTrace = 6;
		public const int LogAll = 7;

		public const string InfoCategory = "Info";
		public const string SectionRequestHeaders = "RequestHeaders";
		public const string SectionResponseHeaders = "ResponseHeaders";
		public const string SectionRequestBody = "RequestBody";
		public const string SectionResponseBody = "ResponseBody";
		public const string SectionProxyRequest = "ProxyRequest";
		public const string SectionProxyResponse = "ProxyResponse";
		public const string SectionFirewallRequest = "FirewallRequest";
		public const string FirewallResponseCategory = "FirewallResponse";
		#endregion
		#region Protected predefined constants

		internal const int HttpVersionNone = 0;
		internal const int HttpVersionSimple = 1;
		internal const int HttpVersionFull = 2;

		internal const string Http10Version = "1.0";
		internal const string Http11Version = "1.1";
		internal const string Http20Version = "2.0";
		internal const string Http30Version = "3.0";
		internal const int ProxyAuthNone = 0;
		internal const int ProxyAuthBasic = 1;
		internal const int ProxyAuthDigest = 2;
		internal const int ProxyAuthNtlm = 3;

		internal const string ProxyHeaderPrefix = "x-nsproxy-";

		public const int ChunkStateSize = 0;
		public const int ChunkStateData = 1;
		public const int ChunkStateTrailer = 2;
		public const int ChunkStateDone = 3;

		#endregion
		private const string ChunkedHeader = "Transfer-Encoding: chunked";
		private const bool TraceBody = false;
		#region Protected Instance Fields
		private int errorCode;
		protected internal int statusCode;
		private int retryCount;
		protected internal int connectionState;

		private long bytesSent;
		private long bytesReceived;
		private long totalBytes;

		private bool keepAlive;
		private bool transferStarted;
		private bool sendUserAgent = true;
		private bool useChunking = true;
		private bool headersSent;
		private bool chunkedUpload;
		private bool responseStarted;
		private bool compressed;
		private bool closeAfterRequest;

		private string url = "";
		private string urlScheme = "";
		private string urlServer = "";
		private string urlUser = "";
		private DigestWriter queryWriter;

		private bool isRedirect;
		private bool acceptCookies = true;
		private bool useRange;
		private bool transparent;

		private int redirectCount;
		private string contentType = "";
		private string referer = "";
		private string ifModifiedSince = "";
		private string authorization = "";
		private string fromHeader = "";
		private string acceptEncoding = "gzip, deflate";
		private string otherHeaders = "";
		private string range = "";
		private string cookieHeader = "";
		private string statusLine = "";

		private string responseHeaders = "";
		protected internal string rawRequest = "";

		private string httpVersion = Http11Version;
		private string agentName = ProductIdentifier;

		private string password = "";
		private string user = "";
		private string authRealm = "";
		private string authScheme = "NTLM";
		private string proxyAuthorization = "";
		private bool followRedirects;
		private bool preauthenticate = true;

		private bool pipelining;
		private bool authenticated;
		private bool proxyAuthenticated;
		private bool digestAuth;

		private bool useCookies;
		private int authAttempts;
		private bool keepAllCookies;
		private bool ntlmStarted;
		private bool useBasicAuth;

		private DigestAuthenticator digest = new DigestAuthenticator();
		private DigestAuthenticator proxyDigest = new DigestAuthenticator();
		private Http2Connection http2Connection;
		private Http3Session http3Session;

		private int urlPort = DefaultPort;
		private int remotePort = DefaultPort;
		protected internal string scheme = "http";
		private long contentLength;

		private byte[] postData = SecurityProviderBase.EmptyBytes;

		private string userAgent = "";
		private string statusText = "";
		private string location = "";
		private string lastProxyScheme = "";
		private string urlPassword = "";
		private string urlPath = "";

		protected internal byte[] bodyBuffer;
		/// <summary>
		/// Holds Cookie objects; RemoveExpiredCookies casts each entry to Cookie, so nothing else
		/// may be stored here.
		/// </summary>
		private Utilities.ByteArrayList cookies = new Utilities.ByteArrayList();
		protected internal ByteBuffer requestBody;

		private string transferEncoding = "";
		private ByteBuffer sendBuffer = new ByteBuffer();
		private ByteBuffer receiveBuffer = new ByteBuffer();
		private IFormFillEvents events;
		private byte[] crlf = new byte[2];
		protected internal ProxyCredential proxySettings = new ProxyCredential();

		private bool useCache;
		private bool followed;
		private bool negotiated;

		private bool fallbackToHttp = true;
		private int contentRemaining = -1;
		private int expectedStatus = -1;
		protected internal Utilities.ByteArrayList headers = new Utilities.ByteArrayList();
		private ContentDecoder decoder = new ContentDecoder();
		private int maxRedirects = 20;
		/// <summary>
		/// ResetState3 replaces this initial value with FlagCompactFormat, and the constructor
		/// always calls ResetState3.
		/// </summary>
		private int bufferSize = 16384;

		protected internal string httpScheme = "HTTP";
		protected internal string httpsScheme = "HTTPS";

		private bool requestPending;
		private bool retrying;
		private bool aborted;
		private string lastError = "";
		private KerberosEventForwarder kerberosEvents;
		private bool logBody = true;
		private string acceptHeader = "";
		private int streamId = 1;
		private int responseStatus;
		/// <summary>
		/// When false, PrepareConnection skips the system proxy lookup and goes straight to the
		/// registry path.
		/// </summary>
		private bool useAutoProxy = true;
		private bool detached;
		private System.Reflection.PropertyInfo cachedProperty;
		#endregion
		
		#region Constructors
		/// <summary>
		/// events must be assigned before ResetState3 runs, because ResetState3 builds
		/// kerberosEvents from it. If the owner does not implement IFormFillEvents, events stays
		/// null and that null is what the forwarder receives.
		/// </summary>
		public HttpConnection(object owner, object context) : base(owner, context) {
			if (owner is IFormFillEvents) {
				events = (IFormFillEvents)owner;
			}
			ResetState3();
		}
		
		#endregion // Constructors

		#region Public methods
		#region Initialization
		/// <summary>
		/// Recreates the digest authenticators, buffers, cookie and header lists and proxy
		/// credential, so any caller holding the old objects no longer sees the live ones. The
		/// fields password, pipelining, compressed, fallbackToHttp, useAutoProxy, logBody,
		/// acceptHeader and the pending, retrying, aborted and detached flags keep their values
		/// across a reset.
		/// </summary>
		public void ResetState3() {
			SetFlowLimit(60);
			errorCode = 0;
			statusCode = 0;
			retryCount = 0;
			connectionState = 0;

			bytesSent = 0;
			bytesReceived = 0;
			totalBytes = 0;

			keepAlive = false;
			transferStarted = false;
			sendUserAgent = true;
			headersSent = false;
			chunkedUpload = false;
			responseStarted = false;
			closeAfterRequest = false;

			url = "";
			urlScheme = "";
			urlServer = "";
			urlUser = "";
			queryWriter = null;

			isRedirect = false;
			acceptCookies = true;
			useRange = false;
			transparent = false;

			redirectCount = 0;
			contentType = "";
			referer = "";
			ifModifiedSince = "";
			authorization = "";
			fromHeader = "";
			acceptEncoding = "gzip, deflate";
			otherHeaders = "";
			range = "";
			cookieHeader = "";
			statusLine = "";

			responseHeaders = "";
			rawRequest = "";

			httpVersion = Http11Version;
			agentName = ProductIdentifier;

			authenticated = false;
			proxyAuthenticated = false;
			digestAuth = false;

			useCookies = false;
			authAttempts = 0;
			user = "";
			authRealm = "";
			authScheme = "NTLM";
			proxyAuthorization = "";
			followRedirects = false;
			preauthenticate = true;

			keepAllCookies = false;
			ntlmStarted = false;
			useBasicAuth = false;

			digest = new DigestAuthenticator();
			proxyDigest = new DigestAuthenticator();
			urlPort = DefaultPort;
			remotePort = DefaultPort;
			scheme = "http";
			postData = SecurityProviderBase.EmptyBytes;
			userAgent = "";
			statusText = "";
			location = "";
			lastProxyScheme = "";
			urlPassword = "";
			urlPath = "";
			contentLength = 0;

			bodyBuffer = null;
			requestBody = null;
			cookies = new Utilities.ByteArrayList();
			transferEncoding = "";
			sendBuffer = new ByteBuffer();
			receiveBuffer = new ByteBuffer();
			proxySettings = new ProxyCredential();

			contentRemaining = -1;
			expectedStatus = -1;
			headers = new Utilities.ByteArrayList();
			// The decoder is reused, not replaced, so its resources are released here instead.
			decoder.ReleaseResources();
			useCache = false;
			maxRedirects = 20;
			// Buffer size and maximum line length are both set from the same inherited value.
			bufferSize = FlagCompactFormat;
			SetMaxLineLength(FlagCompactFormat);
			httpScheme = "HTTP";
			httpsScheme = "HTTPS";
			followed = false;
			negotiated = false;
			lastError = "";

			// Recreated right after being cleared above, so queryWriter is never null once a reset
			// finishes; parameters are joined with '&'.
			queryWriter = new DigestWriter(null, SyncRoot);
			queryWriter.SetOccurrenceMode(3);
			queryWriter.SetSeparator('&', true);

			// Created only once and kept across resets, unlike the other helpers.
			if (http2Connection == null) {
				http2Connection = new Http2Connection(this);
			}
			// The flush is posted through the helper and not awaited here.
			App.Core.AsyncResultHelper.Post(FlushAsync(false));
			ReadyState = DefaultPort;
			ClearRequestState();

			// Built last, after events and SyncRoot are in place.
			kerberosEvents = new KerberosEventForwarder(events, SyncRoot, this);
			streamId = 1;
			responseStatus = 0;
		}

		public override void Reset() {
			ResetState3();
		}

		/// <summary>
		/// Each helper is released only if it exists. The Kerberos forwarder detaches its logger
		/// before it is disposed, and the base class is disposed last.
		/// </summary>
		public override void Dispose3(bool disposing) {
			if (queryWriter != null) queryWriter.Dispose();
			if (kerberosEvents != null) {
				kerberosEvents.DetachLogger();
				kerberosEvents.Dispose();
			}
			if (http2Connection != null) http2Connection.Detach();
			if (http3Session != null) http3Session.Release();

			base.Dispose3(disposing);
		}

		public override void SetTcpKeepAlive(bool value) {
			// KeepAlive cannot change on a live connection; the check uses IsConnected, not
			// connectionState.
			if (IsConnected()) throw new PdfException(ErrorConnectedState, "KeepAlive cannot be set while connected.");
			keepAlive = value;
		}

		public override bool GetTcpKeepAlive() {
			return keepAlive;
		}

		public virtual void SetUserAgent2(string value) {
			// Null is stored as an empty string, so GetUserAgent2 never returns null.
			userAgent = ((value == null) ? "" : value);
		}

		public virtual string GetUserAgent2() {
			return userAgent;
		}

		public string GetAuthorization() {
			return authorization;
		}

		public void SetAuthorization(string value) {
			// Stored as given, null included; IsAuthReady reads authorization.Length in manual
			// mode.
			authorization = value;
		}

		public void SetAcceptEncoding(string value) {
			acceptEncoding = value;
		}

		public void SetFollowRedirects(bool value) {
			followRedirects = value;
		}

		public bool GetFollowRedirects() {
			return followRedirects;
		}

		public void SetPreauthenticate(bool value) {
			preauthenticate = value;
		}

		public bool GetPreauthenticate() {
			return preauthenticate;
		}

		public void SetUseCookies(bool value) {
			useCookies = value;
		}

		public bool GetUseCookies() {
			return useCookies;
		}

		public long GetTotalBytes() {
			return totalBytes;
		}

		public virtual void SendRequestHeaders() {
			// Posts ReadResponseAsync with argument 4 and returns without waiting for it.
			App.Core.AsyncResultHelper.Post(ReadResponseAsync(4));
		}

		/// <summary>
		/// Linear search that returns the first position where Cookie.Equals matches, or -1 when
		/// none does or the list is empty.
		/// </summary>
		public int FindCookieIndex(Cookie cookie) {
			for (int i = 0; i < cookies.Count; ++i) {
				if (cookie.Equals(cookies[i])) {
					return i;
				}
			}
			return -1;
		}

		public void RemoveExpiredCookies() {
			// Nothing is removed when keepAllCookies is set or the list is empty.
			if (keepAllCookies || cookies.Count == 0) return;
			// Builds a new list of cookies whose IsSimple is true and swaps it in, keeping their
			// order.
			Utilities.ByteArrayList kept = new Utilities.ByteArrayList();
			for (int i = 0; i < cookies.Count; ++i) {
				Cookie c = (Cookie)cookies[i];
				if (c.IsSimple()) {
					kept.Add(c);
				}
			}
			cookies = kept;
		}

		/// <summary>
		/// A cookie equal to an existing one replaces it in place and keeps its position. Any other
		/// cookie is appended, so repeated calls never add duplicates by Equals.
		/// </summary>
		public void AddCookie(string name, string value) {
			Cookie c = new Cookie(name, value, "", "", "", false, true);
			int index = FindCookieIndex(c);
			if (index == -1) {
				cookies.Add(c);
			} else {
				cookies.SetAt(c, index);
			}
		}

		public virtual void SendRequest(Utilities.HttpRequestData request) {
			SetRemoteStream(request);
			// SourcePath is cleared only when a request was given; a null request still reaches
			// SetRemoteStream.
			if (request != null) SourcePath = "";
		}

		public virtual void SendMessage(Utilities.HttpRequestData request) {
			SetLocalStream(request);
			// Mirrors SendRequest for the local side, clearing TargetPath.
			if (request != null) TargetPath = "";
		}

		#endregion

		#region Implemented Methods
		/// <summary>
		/// Pipelining needs the flag and a version other than 2.0 or 3.0; for example, pipelining
		/// with version 1.1 gives true.
		/// </summary>
		private bool CanPipeline() {
			return (pipelining && !httpVersion.Equals(Http20Version) && !httpVersion.Equals(Http30Version));
		}

		/// <summary>
		/// Returns true at once when preauthenticate is off or the connection is already
		/// authenticated. For Timeout 1 it needs earlier attempts, or basic auth with a non-empty
		/// authorization. For 5 a completed negotiation is enough; for 4 and 5 it otherwise needs
		/// non-empty proxyAuthorization. Any other value gives true.
		/// </summary>
		private bool IsAuthReady() {
			if (!preauthenticate) return true;
			if (authenticated) return true;
			switch (Timeout) {
			case ModeManual:
				if (authAttempts > 0) return true;
				return useBasicAuth && (authorization.Length > 0);
			case ModeBuffer:
			case ModeChunk:
				if (Timeout == ModeChunk && negotiated) return true;
				return (proxyAuthorization != null && (proxyAuthorization.Length > 0));
			}
			return true;
		}

		private string MaskHeaders(string text, string names) {
			// names is a comma-separated list of header labels whose values are replaced by
			// MaskedValue.
			if (StringUtil.IsEmpty(names)) return text;
			try {
				string[] patterns = StringUtil.SplitTrim(names, ",", true);
				if (patterns.Length == 0) return text;
				int lineEnd = text.IndexOf(NewLine, StringComparison.Ordinal);
				int colon = text.IndexOf(":", StringComparison.Ordinal);
				string firstLine = "";
				string headerText = text;
				// A line break before the first colon marks a status or request line, which is
				// kept apart and copied back unchanged.
				if (lineEnd < colon) {
					firstLine = StringUtil.SubstringRange(text, 0, lineEnd + NewLine.Length);
					headerText = StringUtil.SubstringFrom(text, lineEnd + NewLine.Length);
				}
				Utilities.ByteArrayList list = new Utilities.ByteArrayList();
				MessageHeaders.ParseInto(list, headerText);
				bool changed = false;
				for (int s = 0; s < list.Count; ++s) {
					NameWithText header = (NameWithText)list[s];
					for (int r = 0; r < patterns.Length; ++r) {
						if (header.MatchesLabel(patterns[r])) {
							header.SetValue(MaskedValue);
							changed = true;
							break;
						}
					}
				}
				// The original text is returned untouched when no header matched.
				if (!changed) return text;
				// The rebuilt text writes each header as label, ": ", value and NewLine, then a
				// closing blank line. For example, "Authorization: x" becomes "Authorization: "
				// followed by MaskedValue.
				Utilities.StringBuilderLite builder = new Utilities.StringBuilderLite();
				builder.Append(firstLine);
				for (int f = 0; f < list.Count; ++f) {
					NameWithText item = (NameWithText)list[f];
					builder.Append(item.GetLabel());
					builder.Append(": ");
					builder.Append(item.GetValue());
					builder.Append(NewLine);
				}
				builder.Append(NewLine);
				return builder.GetString();
			} catch (Exception) {
				// Any parsing failure falls back to the unmasked text.
				return text;
			}
		}

		private void LoadProxyFromRegistry(string proxyScheme) {
			// Switching from a named scheme back to an empty one clears earlier state through
			// ResetState2 first.
			if (lastProxyScheme.Length != 0 && proxyScheme.Length == 0) {
				ResetState2();
			}
			lastProxyScheme = proxyScheme;
			if (proxy == null) {
				proxy = new FirewallSettings();
			}
			string registryHost = GetRegistryProxyHost(proxyScheme);
			// When fallbackToHttp is set and no https entry exists, the http entry is used
			// instead. The scheme variable then reads "http", so the type chosen below is 7.
			if (fallbackToHttp && StringUtil.IsEmpty(registryHost) && proxyScheme.Equals("https")) {
				proxyScheme = "http";
				registryHost = GetRegistryProxyHost(proxyScheme);
			}
			proxy.SetFirewallHost(registryHost);
			proxy.SetFirewallPort(GetRegistryProxyPort(proxyScheme));

			int firewallPort;
			// On Mono with CF available, a proxy returned for the current URL overrides the
			// registry host and port, but only when both are valid.
			if (SecurityProviderBase.IsMonoRuntime() && ConnectionManager.IsCfAvailable()) {
				string host = "";
				int port = -1;
				ConnectionManager.GetMacProxy(this.url, ref host, ref port);
				if (host.Length > 0 && port > -1) {
					proxy.SetFirewallHost(host);
					proxy.SetFirewallPort(port);
				}
			}

			string firewallHost = proxy.GetFirewallHost();
			firewallPort = proxy.GetFirewallPort();
			// A missing host or a zero port leaves the firewall type at 0, meaning no firewall.
			if (firewallHost.Length == 0 || firewallPort == 0) {
				proxy.SetFirewallType(ConnectionStateIdle);
				return;
			}
			// The firewall type depends on the scheme finally used: 7 for http, 1 for https and 3
			// for socks. Any other scheme gives 0.
			if (proxyScheme.Equals("http")) {
				proxy.SetFirewallType(7);
				return;
			} else if (proxyScheme.Equals("https")) {
				proxy.SetFirewallType(1);
				return;
			} else if (proxyScheme.Equals("socks")) {
				proxy.SetFirewallType(3);
				return;
			}
			proxy.SetFirewallType(ConnectionStateIdle);
		}

		private string GetRegistryProxyHost(string proxyScheme) {
			// Returns an empty host when the registry reports no enabled proxy.
			if (!ProxyCredential.IsProxyEnabledInRegistry(useProxy)) {
				return "";
			}
			Utilities.StringTokenizer tokens = new Utilities.StringTokenizer(ProxyCredential.ReadProxyServerFromRegistry(useProxy), ";");
			while (tokens.HasMoreTokens()) {
				string entry = tokens.NextToken();
				//find the delimeter, which can be '=', '://'
				int separator = entry.IndexOf("=", StringComparison.Ordinal);
				if (separator < 0) {
					separator = entry.IndexOf("://", StringComparison.Ordinal);
					if (separator >= 0) {
						// Moving the index two places puts it on the last slash, so separator + 1
						// below starts just after "//".
						separator = separator + 2;
					}
				}

				int colon = entry.LastIndexOf(":", StringComparison.Ordinal);
				// An entry with no '=' or "://" applies to every scheme except socks; for example,
				// "proxy:8080" gives "proxy" for http and https.
				if (separator < 0 && colon > -1) {
					if(!proxyScheme.Equals("socks")) {
					  return StringUtil.SubstringRange(entry, 0, colon); //let support single configuration and not specify proxy type
				    }				    
				}

				// The host runs from just past the separator to the last colon, so the port is
				// left out.
				if (colon > -1 && entry.StartsWith(proxyScheme + "=", StringComparison.Ordinal)) {
					return StringUtil.SubstringRange(entry, separator + 1, colon);
				}

				//support ://, set it as http:// or https://
				if (colon > 0 && entry.StartsWith(proxyScheme + "://", StringComparison.Ordinal)) {
					return StringUtil.SubstringRange(entry, separator + 1, colon);
				}
			}
			// An empty result means no matching entry, and the caller then treats the proxy as
			// absent.
			return "";
		}
		/// <summary>
		/// Same list as GetRegistryProxyHost. Only "scheme=" and "scheme://" entries and entries
		/// without "=" or "://" give a port. A non-numeric port makes int.Parse throw FormatException. With no match the result
		/// is 0, which callers treat as no proxy.
		/// </summary>
		private int GetRegistryProxyPort(string proxyScheme) {
			if (!ProxyCredential.IsProxyEnabledInRegistry(useProxy)) {
				return 0;
			}
			Utilities.StringTokenizer tokens = new Utilities.StringTokenizer(ProxyCredential.ReadProxyServerFromRegistry(useProxy), ";");
			int result = 0;
			while (tokens.HasMoreTokens()) {
				string entry = tokens.NextToken();
				int separator = entry.IndexOf("=", StringComparison.Ordinal);
				int ps = entry.LastIndexOf(":", StringComparison.Ordinal);
				if (ps > -1) {
					if (separator < 0 && entry.IndexOf("://", StringComparison.Ordinal) < 0 && !proxyScheme.Equals("socks")) return int.Parse(StringUtil.SubstringFrom(entry, ps + 1).Trim());
					if (entry.StartsWith(proxyScheme + "=", StringComparison.Ordinal) || entry.StartsWith(proxyScheme + "://", StringComparison.Ordinal)) return int.Parse(StringUtil.SubstringFrom(entry, ps + 1).Trim());
				}
			}
			return result;
		}
		
		public void ConfigureProxy(string proxyScheme) {
			// LoadProxyFromRegistry must run first, because it creates proxy when needed and fills
			// in its host, port and type.
			LoadProxyFromRegistry(proxyScheme);
			// With no proxy for the scheme, the socks entry is loaded and kept, which can again
			// leave the type at 0.
			if (proxy.GetFirewallType() == 0) {
				LoadProxyFromRegistry("socks");
				return;
			}
			// For http and https, the host and port move into proxySettings and the firewall type
			// is cleared. PrepareConnection then connects to that proxy directly instead of
			// tunnelling through a firewall.
			if (proxyScheme.Equals("http") || proxyScheme.Equals("https")) {
				proxySettings.SetHost(proxy.GetFirewallHost());
				proxySettings.SetPort(proxy.GetFirewallPort());
				proxy.SetFirewallType(ConnectionStateIdle);
			}
		}

		public int GetStatusCode() {
			// Returns responseStatus, which ResetState3 sets to 0; the statusCode field is
			// separate.
			return responseStatus;
		}

		private void PrepareConnection(string method) {
			if (urlServer.Length == 0) {
				throw new PdfException(ErrorNoServer, "No server specified in URL.");
			}
			// By operator precedence, HTTPS is always accepted, while HTTP is accepted only when
			// GetCharsetName differs from the literal compared here. Any other scheme throws.
			if (!StringUtil.EqualsIgnoreCase(GetCharsetName(), "IPWorksSSL") && StringUtil.EqualsIgnoreCase(urlScheme, httpScheme) || StringUtil.EqualsIgnoreCase(urlScheme, httpsScheme)) {
				//Do nothing
			} else {
				throw new PdfException(ErrorInvalidScheme, "Specified URLScheme (" + urlScheme + ") is invalid.");
			}
			string requestText = "Sending Request: " + method + " (HTTP " + httpVersion + ") to " + GetRequestUrl();
			string proxyText = "";
			string pacResult = "";
			// A system proxy lookup runs when a proxy or auto-detect is enabled and useAutoProxy
			// is set. Each line of its log goes to the debug log.
			if ((proxySettings.GetIsProxy() || proxy.GetAutoDetect()) && useAutoProxy) {
				TextBuilder log = new TextBuilder();
				pacResult = ProxyCredential.GetSystemProxyUrl(url, log);
				string[] lines = StringUtil.Split(log.GetText(), NewLine);
				for (int i = 0; i < lines.Length; ++i) {
					LogDebug2(lines[i], InfoCategory);
				}
				// Only the first ';' entry is used. The port follows its last colon, and the
				// prefix decides the type. For example, "PROXY proxy.local:8080" gives host
				// "proxy.local", port 8080 and ProxyHttp. An entry without a colon makes int.Parse
				// fail on the whole entry.
				if (pacResult.Length > 0) {
					string[] entries = StringUtil.Split(pacResult, ";");
					int colon = entries[0].LastIndexOf(":", StringComparison.Ordinal);
					proxy.SetFirewallPort(int.Parse(entries[0].Substring(colon + 1)));
					if (entries[0].StartsWith("https://", StringComparison.Ordinal)) {
						int prefixLength = "https://".Length;
						proxy.SetFirewallHost(entries[0].Substring(prefixLength, colon - prefixLength));
						proxy.SetFirewallType(1);
					} else if (entries[0].StartsWith("PROXY ", StringComparison.Ordinal)) {
						int prefixLength = "PROXY ".Length;
						proxy.SetFirewallHost(entries[0].Substring(prefixLength, colon - prefixLength));
						proxy.SetFirewallType(ProxyHttp);
					} else if (entries[0].StartsWith("SOCKS ", StringComparison.Ordinal)) {
						int prefixLength = "SOCKS ".Length;
						proxy.SetFirewallHost(entries[0].Substring(prefixLength, colon - prefixLength));
						proxy.SetFirewallType(3);
					} else {
						proxy.SetFirewallHost(entries[0].Substring(0, colon));
						proxy.SetFirewallType(3);
					}
					proxy.SetProxyEnabled(true);
				}
			}

			// The registry is used only when the lookup gave nothing. A server bypassed by the
			// registry clears both the firewall type and the proxySettings host.
			if (pacResult.Length == 0 && proxySettings.GetIsProxy()) {
				if (!ProxyCredential.IsBypassedByRegistry(urlServer, urlPort, urlScheme)) {
					ConfigureProxy(urlScheme);
				} else {
					if (proxy != null) {
						proxy.SetFirewallType(ConnectionStateIdle);
					}
					if (proxySettings.GetHost().Length > 0) proxySettings.SetHost("");
				}
			}

			// The bypass-list result turns off the proxy-in-use flag and proxy
			// pre-authentication for matching servers. It also gates every proxy branch below.
			bool bypassed = ProxyCredential.IsBypassedByList(GetEncoding(), urlServer, urlPort, urlScheme);
			if (proxy != null) {
				proxy.SetProxyInUse(!bypassed);
			}
			if (proxySettings != null) {
				proxySettings.SetPreAuthenticate(!bypassed);
			}
			// A proxySettings host is used as the remote endpoint unless ResolveScheme returns 3
			// or the server is bypassed. The logged password goes through MaskCredentials.
			if (proxySettings.GetHost().Length > 0 && proxySettings.ResolveScheme(StringUtil.EqualsIgnoreCase(urlScheme, httpsScheme)) != ConnectionStateClosing && !bypassed) {
				proxy.SetFirewallType(ConnectionStateIdle);
				SetRemoteHost(proxySettings.GetHost());
				SetRemotePort(proxySettings.GetPort());
				proxyText = " via proxy server '" + proxySettings.GetHost() + ":" + proxySettings.GetPort() + "' with credentials '" + proxySettings.GetUserName() + "\\" + MaskCredentials(proxySettings.GetPassword()) + "' (" + proxySettings.GetCurrentSchemeName() + ")";
			} else {
				SetRemoteHost(urlServer);
				SetRemotePort(urlPort);
			}
			if (!StringUtil.IsEmpty(agentName)) {
				proxy.SetTag(agentName);
			}
			// The mode is first set from the URL scheme, 3 for HTTP and 1 for HTTPS; the proxy
			// switch below can override it.
			if (StringUtil.EqualsIgnoreCase(urlScheme, httpScheme)) {
				SetMode(3);
			} else if (StringUtil.EqualsIgnoreCase(urlScheme, httpsScheme)) {
				SetMode(ProxyHttp);
			} else {
				throw new PdfException(ErrorInvalidScheme, "Specified URLScheme is invalid.");
			}
			if (proxySettings.GetHost().Length > 0 && !bypassed) {
				switch (proxySettings.ResolveScheme(StringUtil.EqualsIgnoreCase(urlScheme, httpsScheme))) {
				case ProxyHttp:
					SetMode(ProxyHttp);
					break;
				case ProxySocks4:
					SetMode(3);
					break;
				// A ResolveScheme result of 3 configures the firewall from proxySettings instead:
				// the type follows the current scheme, and scheme 1 also takes its bypass list
				// from GetQuery.
				case ConnectionStateClosing:
					switch (proxySettings.GetCurrentScheme()) {
					case 0:
					case 3:
						proxy.SetFirewallType(1);
						break;
					case 1:
						proxy.SetFirewallType(8);
						proxy.SetBypassList(GetQuery());
						break;
					case 4:
						proxy.SetFirewallType(4);
						break;
					case 5:
						proxy.SetFirewallType(5);
						break;
					}
					proxy.SetFirewallHost(proxySettings.GetHost());
					proxy.SetFirewallPort(proxySettings.GetPort());
					proxy.SetFirewallUser(proxySettings.GetUserName());
					proxy.SetFirewallPassword(proxySettings.GetPassword());
					break;
				}
			}
			// When a firewall is active and the server is not bypassed, this text replaces any
			// earlier proxy description, so only one proxy is named in the log.
			if (proxy.GetFirewallType() != 0 && !bypassed) {
				proxyText = " via proxy server '" + proxy.GetFirewallHost() + ":" + proxy.GetFirewallPort() + "' with credentials '" + proxy.GetFirewallUser() + "\\" + MaskCredentials(proxy.GetFirewallPassword()) + "' (" + proxySettings.GetCurrentSchemeName() + ")";
			}

			// Logged once, after all proxy choices are final.
			LogInfo(requestText + proxyText);
		}
		#endregion
		
		#endregion //Methods
	}
}

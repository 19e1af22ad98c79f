/*
 * Handles the response side of an HTTP exchange and the per-request URL and credential state that
 * feeds it. Response headers arrive one at a time in ProcessResponseHeader, which records into
 * fields the status line, redirect target, authentication challenges, body length or chunking,
 * compression and cookies. ValidateResponseStatus then turns the status line in rawRequest into
 * exceptions or redirect bookkeeping, and ShouldReauthenticate reads the stored challenges to
 * decide whether another authenticated round trip is needed. ApplyUrl splits a URL into scheme,
 * host, port and path fields and closes the connection when the endpoint changes, while
 * ClearRequestState wipes that state between requests. Server certificate checks are attached to
 * HttpWebRequest by reflection and routed to the SSLServerAuthentication event.
 */
namespace PdfSigning{
	internal partial class HttpConnection:TransferSession{
		/// <summary>
		/// Empty virtual hook that receives the request builder; the base class adds nothing to it.
		/// </summary>
		protected internal virtual void OnRequestStarting(Utilities.StringBuilderLite a) {
		}

		private void ApplyCertificateCallback(System.Net.HttpWebRequest a) {
			// The reflective lookup runs once per instance, guarded by isValidated; later calls
			// reuse reflectedProperty, including a null result when HttpWebRequest has no
			// ServerCertificateValidationCallback property.
			if (!isValidated) {
				isValidated = true;
				reflectedProperty = typeof(System.Net.HttpWebRequest).GetProperty("ServerCertificateValidationCallback");
			}
			if (reflectedProperty
				 != null) {
				// Because the property is set through reflection, no compile-time reference to it
				// is needed; each request gets ValidateServerCertificate as its callback.
				reflectedProperty.SetValue(a, new System.Net.Security.RemoteCertificateValidationCallback(ValidateServerCertificate), null)
				;
				FireSSLStatus(
					".NET 4.5 or higher is present on this system. The SSLServerAuthentication event will be fired."
					);
			}else{
				FireSSLStatus(".NET 4.5 or higher is not present on this system. The SSLServerAuthentication event will not be fired."
					);
			}
		}

		private bool ValidateServerCertificate(object a, System.Security.Cryptography.X509Certificates.X509Certificate b, System.Security.Cryptography.X509Certificates.X509Chain c, System.Net.Security.SslPolicyErrors d) {
			// The accept flag is a one-element array so event handlers can overwrite it; it starts
			// true only when there are no policy errors, so by default any error rejects the
			// certificate. The error text is passed as e.g.
			// "SslPolicyErrors.RemoteCertificateNameMismatch".
			bool[] e=new bool[]{d==System.Net.Security.SslPolicyErrors.None};
			// Locking SyncRoot keeps handler calls from running alongside other code that holds
			// the same lock.
			lock(this.SyncRoot){
				FireSSLServerAuthentication(b.GetRawCertData(),b.Subject,b.Issuer,System.String.Concat("SslPolicyErrors.",d.ToString()),e);
			}
			return e[0];
		}

		private void AbortIfCancelled(System.Net.HttpWebRequest a) {
			// When isCookieEnabled is set, the request is aborted first and ThrowPendingException
			// is called afterwards.
			if (isCookieEnabled) {
				a.Abort();
				ThrowPendingException();
			}
		}

		/// <summary>
		/// The async state must be a ProbeFlag; any other object makes the as-cast yield null and
		/// the assignment throw NullReferenceException.
		/// </summary>
		private void MarkAsyncCompleted(System.IAsyncResult a) {
			(a.AsyncState as ProbeFlag).IsEnabled = true;
		}

		public override bool IsConnected() {
			// For HTTP/3 the connection state comes from http3Session rather than the base socket
			// state.
			if (httpVersion.Equals(Http30Version))
			{
				return http3Session.IsOpen();
			}
			return base.IsConnected();
		}

		public  void RaiseSslStatus2(string a) {
			// Without an owner the status text is dropped silently.
			if (!(owner == null)) {
				owner.FireSSLStatus(a);
			}
		}

		public  void RaiseSslServerAuthentication(byte[] a,string b,string c,string d,bool[] e) {
			// Without an owner the event is not raised, so the accept flag in e keeps its incoming
			// value.
			if (!(owner == null)) {
				owner.FireSSLServerAuthentication(a,b,c,d,e);
			}
		}

		protected internal string ParseStatusCode(string a) {
			try {
				// Returns the second whitespace-separated token, e.g. "HTTP/1.1 404 Not Found"
				// gives "404"; a null or single-token line ends up in the catch and becomes a
				// PdfException quoting the line.
				Utilities.StringTokenizer b=new Utilities.StringTokenizer(a);
				b.NextToken();
				return b.NextToken();
			}catch (System.Exception) {
				string c="HTTP protocol error. Cannot parse status line";
				if (a!=null){
					c=c+" \""+a+"\"";
				}
				c+=".";
				throw new PdfException(ErrorCookieInvalid, c);
			}
		}

		protected internal string GetStatusMessage(string a) {
			try {
				Utilities.StringTokenizer b=new Utilities.StringTokenizer(a);
				b.NextToken();
				string c = b.NextToken();
				// Returns the text after the code and one separator: for "HTTP/1.1 404 Not Found"
				// the code is at index 9, so 9+3+1=13 gives "Not Found". Any failure yields an
				// empty string.
				return StringUtil.SubstringFrom(a, a.IndexOf(c, System.StringComparison.OrdinalIgnoreCase)+c.Length+1);
			}
			catch (System.Exception) {
				return "";
			}
		}

		protected internal int GetAttemptCount() {
			return statusCode;
		}

		protected internal int GetTransferMode() {
			// chunkRemaining is 0 before any length header, 1 after Content-Length and 2 after
			// chunked Transfer-Encoding, as set in ProcessResponseHeader.
			return chunkRemaining;
		}

		protected internal bool IsSuccessStatus() {
			try {
				// Any 2xx code counts as success; an unparseable status line gives false instead
				// of an exception.
				return ParseStatusCode(rawRequest).StartsWith("2", System.StringComparison.OrdinalIgnoreCase);
			}catch (PdfException ) {
				return false;
			}
		}

		protected internal bool HasEmptyBody() {
			// bytesSent holds the parsed Content-Length, so this is also true when no length has
			// been parsed since the last reset.
			return bytesSent==0;
		}

		protected internal virtual string ReplaceAuthorization(string a) {
			// Masking happens only when a non-empty authorization value occurs in the text and
			// IsCacheable holds. For the four known schemes the scheme word is kept, e.g. "Basic
			// dXNlcg==" becomes "Basic " plus MaskedValue; any other value is replaced whole.
			if (authorization.Length>0 && a.Contains(authorization) && IsCacheable()) {
				string b="";
				if (authorization.StartsWith("Basic ", System.StringComparison.OrdinalIgnoreCase) || authorization.StartsWith("Digest ", System.StringComparison.OrdinalIgnoreCase) ||
					 authorization.StartsWith("NTLM ", System.StringComparison.OrdinalIgnoreCase) || authorization.StartsWith("Negotiate ", System.StringComparison.OrdinalIgnoreCase))
					{
						b=StringUtil.SubstringRange(authorization, 0, authorization.IndexOf(' '));
						b+=" ";
					}
				b+=MaskedValue;
				return a.Replace(authorization, b);
			}
			return a;
		}

		private void ValidateResponseStatus() {
			// Authentication checks come before the generic status checks, so a stored challenge
			// with the scheme value the message reports as authNone throws even if the status is
			// 2xx.
			string a=ParseStatusCode(rawRequest);
			if (acceptHeader.Length>0 && Timeout==3){
				throw new PdfException(ContextTagZero, "Server requires authentication and AuthScheme was set to authNone.");
			}
			else if (acceptCharset.Length>0 && proxySettings.GetCurrentScheme()==3){
				throw new PdfException(ContextTagZero, "Server requires proxy authentication and proxy AuthScheme was set to authNone.");
			}
			else if (userAgent.Length>0 && !a.Equals("206")){
				string b="HTTP protocol error. " + a + " " + GetStatusMessage(rawRequest);
				throw new PdfException(ErrorInvalidState, b);
			}
			else if (!a.StartsWith("2", System.StringComparison.OrdinalIgnoreCase) && !a.Equals("101")){
				if (redirectCount==1 || redirectCount==3){
					// contentType holds the Location target stored by ProcessResponseHeader; 304
					// and 305 drop it when redirectCount is 1 or 3.
					if (a.Equals("304") || a.Equals("305")){
						contentType="";
					}
				}
				// A 303, or a 302 while isTimedOut is set, marks a redirect with redirectCount 1,
				// drops the request body, clears the realm unless proxyPassword is empty or GET,
				// and releases the remote stream, which is nulled even when this connection does
				// not own it.
				if (a.Equals("303") || (a.Equals("302") && isTimedOut)){
					redirectCount=1;
					payloadBuffer=SecurityProviderBase.EmptyBytes;
					if (proxyPassword.Length>0 && !StringUtil.EqualsIgnoreCase(proxyPassword,"GET")){
						SetRealm("");
					}					
					if (OwnsRemoteStream && RemoteStream!=null){
						try {
							RemoteStream.Close();
						}catch(System.IO.IOException ) {
						}
					}
					RemoteStream=null;
				}
				// The message uses everything after the first space, e.g. "HTTP/1.1 407 Proxy
				// Authentication Required" gives "HTTP protocol error. 407 Proxy Authentication
				// Required."; 407 gets a different error code and a "Proxy error: " prefix.
				string c="HTTP protocol error. " + StringUtil.SubstringFrom(rawRequest, rawRequest.IndexOf(' ') + 1) + ".";
				if (a.Equals("407")){
					throw new PdfException(ErrorRedirectLimit, "Proxy error: " + c);
				}
				else {
					throw new PdfException(ErrorInvalidState, c);				
				}
			}
		}

		private long ParseContentLength(string a, int b) {
			string c;
			try {
				// Radix 10 uses long.Parse; other radices go through Convert.ToInt64. Negative
				// values and parse failures both end in the same PdfException, e.g. "-5" gives
				// "HTTP protocol error. Value -5 not valid."
				long d=(b == 10) ? long.Parse(a) : System.Convert.ToInt64(a, b);
				if (d >= 0){
					return d;
				}
				else{
					c="HTTP protocol error. Value " + a + " not valid.";
				}
			}catch (System.Exception ) {
				c="HTTP protocol error. Value " + a + " not valid.";
			}
			throw new PdfException(ErrorInvalidState, c);
		}

		private void ProcessNtlmChallenge(string a) {
			// Any non-empty challenge sets isChunked, Basic included; only NTLM or Negotiate
			// challenges update authMethod and proxyAuthorization.
			if(a.Length==0){return;}
			isChunked=true;
			string b=a.ToLower(System.Globalization.CultureInfo.InvariantCulture);
			if(b.StartsWith("ntlm", System.StringComparison.OrdinalIgnoreCase) || b.StartsWith("negotiate", System.StringComparison.OrdinalIgnoreCase)){
				Utilities.StringTokenizer c=new Utilities.StringTokenizer(a);
				// The first token keeps the server's casing and becomes the scheme word of later
				// headers; a bare "NTLM" leaves an empty token.
				authMethod=c.NextToken();
				if (c.HasMoreTokens()) {
					proxyAuthorization=c.NextToken();
				}
				else {
					proxyAuthorization="";
				}
			}
		}

		private void ProcessResponseHeader(string a,string b) {
			// Every header is stored under its original name before the name is lowercased for
			// matching; matching uses StartsWith, so a name only has to begin with the expected
			// text.
			AddHeader(a,b);
			a=a.ToLower(System.Globalization.CultureInfo.InvariantCulture);
			if (a.Equals(":status")) {
				// HTTP/2 and HTTP/3 have no status line, so one is synthesized as "HTTP/<version>
				// <code> <reason>" for the later parsers; a non-numeric value makes int.Parse
				// throw.
				int c = int.Parse(b.Trim());
				string d = Http2Session.GetReasonPhrase(c);
				rawRequest="HTTP/" + GetVersion() + " " + b + " " + d;
				NotifyResponse( GetVersion(),c,d);
				return;
			}
			if (a.StartsWith("location", System.StringComparison.OrdinalIgnoreCase) && retryCount!=0){
				try {
					// The Location value is kept only when retryCount is non-zero and the current
					// status is 3xx; an unparseable status line just skips it.
					if (ParseStatusCode(rawRequest).StartsWith("3", System.StringComparison.OrdinalIgnoreCase)){
						contentType=b;
					}
				}catch(PdfException ) {
				}
			}
			else if (a.StartsWith("www-authenticate", System.StringComparison.OrdinalIgnoreCase)){
				string e=b.ToLower(System.Globalization.CultureInfo.InvariantCulture);
				// Timeout selects the server scheme: 7 accepts any offered one, otherwise 0 needs
				// basic, 1 digest, 4 ntlm and 5 negotiate. Only the first matching branch stores
				// the challenge.
				if ((Timeout==7 || Timeout==0) && e.IndexOf("basic", System.StringComparison.OrdinalIgnoreCase) > -1){
					acceptHeader=b;
					ProcessNtlmChallenge(acceptHeader);
				}
				else if ((Timeout==7 || Timeout==1) && e.IndexOf("digest", System.StringComparison.OrdinalIgnoreCase) > -1){
					acceptHeader=b;
					requestHeaders.ParseChallenge(acceptHeader);
				}
				else if ((Timeout==7 || Timeout==4) && e.IndexOf("ntlm", System.StringComparison.OrdinalIgnoreCase) > -1){
					acceptHeader=b;
					ProcessNtlmChallenge(acceptHeader);
				}
				else if ((Timeout==7 || Timeout==5) && e.IndexOf("negotiate", System.StringComparison.OrdinalIgnoreCase) > -1){
					acceptHeader=b;
					ProcessNtlmChallenge(acceptHeader);
				}
				else if (isSslEnabled && Timeout==5 && StringUtil.IsNullOrEmpty(acceptHeader) && e.IndexOf("ntlm", System.StringComparison.OrdinalIgnoreCase) > -1){
					acceptHeader=b;
					if (authorization.ToLower(System.Globalization.CultureInfo.InvariantCulture).StartsWith("negotiate", System.StringComparison.OrdinalIgnoreCase)){
						authorization="";
					}
					ProcessNtlmChallenge(acceptHeader);
				}				
			}			
			else if (a.StartsWith("proxy-authenticate", System.StringComparison.OrdinalIgnoreCase)){
				// Proxy challenges follow the same pattern with the proxy scheme, where 6 accepts
				// any and 4 takes either NTLM or Negotiate.
				int o=proxySettings.GetCurrentScheme();
				string p=b.ToLower(System.Globalization.CultureInfo.InvariantCulture);
				if ((o==6 || o==0) && p.IndexOf("basic", System.StringComparison.OrdinalIgnoreCase) > -1){
					acceptCharset=b;
					ProcessNtlmChallenge(acceptCharset);
				}
				else if ((o==6 || o==1) && p.IndexOf("digest", System.StringComparison.OrdinalIgnoreCase) > -1){
					acceptCharset=b;
					responseHeaders.ParseChallenge(acceptCharset);
				}
				else if ((o==6 || o==4 ) && (p.IndexOf("ntlm", System.StringComparison.OrdinalIgnoreCase) > -1 || p.IndexOf("negotiate", System.StringComparison.OrdinalIgnoreCase) > -1)){
					acceptCharset=b;
					ProcessNtlmChallenge(acceptCharset);
				}
			}
			else if (isFirstRequest && a.StartsWith("content-encoding", System.StringComparison.OrdinalIgnoreCase)){
				string @as = b.ToLower(System.Globalization.CultureInfo.InvariantCulture);
				if (@as.IndexOf("gzip", System.StringComparison.OrdinalIgnoreCase) > -1){	
					parserState.SetEncoding("gzip");					
				}
				else if (@as.IndexOf("deflate", System.StringComparison.OrdinalIgnoreCase) > -1){					
					parserState.SetEncoding("deflate");
				}
			}
			else if (a.StartsWith("content-length", System.StringComparison.OrdinalIgnoreCase) && chunkRemaining==0){
				try {
					bytesSent=ParseContentLength(b.Trim(), 10);
					Segments[1].Length=bytesSent;
					chunkRemaining=1;
				}catch (PdfException ex){
					// An invalid length is reported, a shutdown is posted with its PdfException
					// ignored, and the error is stored with SetError.
					ReportError(ex);
					try {
						App.Core.AsyncResultHelper.Post(ShutdownAsync(false));
					}catch (PdfException ) {
					}
					SetError(ex);
				}
			}
			else if (a.StartsWith("transfer-encoding", System.StringComparison.OrdinalIgnoreCase) && StringUtil.EqualsIgnoreCase(b.Trim(),"chunked")){		
				// Chunked encoding overrides an earlier length, and a later Content-Length is then
				// skipped.
				chunkRemaining=2;
			}
			else if (a.StartsWith("content-type", System.StringComparison.OrdinalIgnoreCase)){	
				// Keeps the media type before the first ';', e.g. "text/html; charset=utf-8"
				// stores "text/html", which GetContentType2 returns.
				int ce=b.IndexOf(";", System.StringComparison.OrdinalIgnoreCase);
				if (ce==-1){
					ce=b.Length;
				}
				proxyUser=StringUtil.SubstringRange(b, 0, ce);
			}
			else if (a.StartsWith("set-cookie", System.StringComparison.OrdinalIgnoreCase)){
				// Cookies that Cookie.Parse rejects with null are ignored.
				Cookie cD=Cookie.Parse(b);
				if (cD != null){
					StoreCookie(cD);
				}
			}
		}

		protected internal virtual void ResetState2() {
			ClearRequestState();
		}

		private long GetCachedContentLength() {
			App.Core.FileInfoWrapper a;
			long b;
			// Without useCookies, or when the file is missing or reading its info throws, the
			// length is 0.
			if (useCookies) {
				try {
					a=new App.Core.FileInfoWrapper(TargetPath);
					b=(a.Exists()) ? a.Length : 0 ;
				}catch (System.Exception ) {
					b=0;
				}
				return b;
			}else{
				return 0;
			}
		}

		private void ClearRequestState() {
			// With isSecure set, the endpoint and connection monitors are kept; otherwise host,
			// scheme and port return to their defaults.
			if (!isSecure) {
				port=lastPort;
				urlScheme=scheme;
				serverHost="";
			}
			payloadBuffer=SecurityProviderBase.EmptyBytes;
			proxyList=serverPath=proxyHost=proxyUser=cacheControl=connectionHeader=contentType2=expectHeader=charset=path=rawRequest=SourcePath=TargetPath=proxyPassword=contentType=userAgent=proxyDomain="";
			requestHeaders.Reset();
			responseHeaders.Reset();
			// isChunked starts true for server schemes 4 and 5 so those flows are marked from the
			// outset.
			isChunked = (Timeout==4 || Timeout==5);
			proxyAuthorization = acceptHeader = acceptCharset = "";
			authScheme=0;
			proxySettings.SetUserName("");
			proxySettings.SetPassword("");
			proxySettings.AuthorizationHeader="";
			// The URL credentials survive only when Kerberos is configured and enabled and
			// followRedirects is set.
			if (kerberosConfig==null || !kerberosConfig.IsEnabled() || !followRedirects) {
				contentEncoding=password="";
			}
			authorization="";
			cookieList.Clear();
			headers.Clear();
			if (!isSecure){
				connectionMonitor.Reset();
				if(http3Session!=null){
					http3Session.Reset();
				}
			}
			parserState.Reset();
		}

		public virtual int GetRedirectState() {
			return redirectCount;
		}

		internal override void ResetTransferState() {
			base.ResetTransferState();
			bytesSent=bytesReceived=totalBytes=0;
			chunkRemaining=0;
			connectionState=0;
			// The buffer is emptied rather than dropped, so HasCookies stays true after a reset.
			if (requestBody != null) {
				requestBody.Clear();
			}
		}

		internal void ResetRedirectState() {
			redirectCount=0;
		}

		public bool IsNotRedirecting() {
			return redirectCount==0;
		}

		private bool ShouldReauthenticate(bool[] a) {
			bool b=false;
			// The server challenge is used when present, otherwise the proxy one, together with
			// the matching scheme number.
			if (acceptHeader.Length!=0 || acceptCharset.Length!=0){
				bool c=(acceptHeader.Length==0);
				string d=(c) ? acceptCharset.ToLower(System.Globalization.CultureInfo.InvariantCulture) : acceptHeader.ToLower(System.Globalization.CultureInfo.InvariantCulture);
				int e=(c) ? proxySettings.GetCurrentScheme() : Timeout;
				switch (e) {
				case 1: 
					// Digest retries only once (authScheme still 0) and only if credentials exist
					// for that side.
					if (d.StartsWith("digest", System.StringComparison.OrdinalIgnoreCase) && authScheme==0 &&
						 !((c && StringUtil.IsNullOrEmpty(proxySettings.GetUserName()) && StringUtil.IsNullOrEmpty(proxySettings.GetPassword())) ||
						 (!c && StringUtil.IsNullOrEmpty(contentEncoding) && StringUtil.IsNullOrEmpty(password)))){
						SetError(null);
						b=true;
					}
					break;
				case 4: 
				case 5: 
					if (d.StartsWith("ntlm", System.StringComparison.OrdinalIgnoreCase) || d.StartsWith("negotiate", System.StringComparison.OrdinalIgnoreCase))
					{
						if (c)
						{
							// For a proxy, retry while no proxy header has been built or the
							// challenge carried a token; a[0] tells the caller whether the proxy
							// sent Proxy-Connection: close.
							if (proxySettings.AuthorizationHeader.Length==0 || proxyAuthorization.Length!=0)
							{
								SetError(null);
								b=true;
							}
							NameWithText f=MessageHeaders.FindHeader(headers, "Proxy-Connection");
							a[0]=f!=null && StringUtil.EqualsIgnoreCase(f.GetValue(), "close");
						}
						else if (authorization.Length==0 || proxyAuthorization.Length!=0)
						{
							// For the server, retry until NtlmSession reports the handshake
							// complete; a[0] is forced false. SetError(null) clears the stored
							// error before each retry.
							if (!NtlmSession.IsHandshakeComplete(authorization))
							{
								SetError(null);
								b=true;
								a[0]=false;
							}
						}
					}
					break;
				}
			}			
			return b;
		}

		public virtual string GetRequestUrl() {
			return proxyList;
		}

		public virtual void SetRequestUrl(string a) {
			ApplyUrl(a, false);
		}

		private void ApplyUrl(string a,bool b) {
			int[] c=new int[1];
			string[] d=new string[]{""};
			string[] e=new string[]{""};
			string[] f=new string[]{""};
			string[] p=new string[]{""};
			string[] s=new string[]{""};
			string t=serverHost;
			int u=port;
			// An empty URL resets the endpoint to defaults and clears the URL credentials.
			if (a.Length==0){
				proxyList="";
				urlScheme=scheme;
				serverHost="";
				port=lastPort;
				serverPath="";
				contentEncoding=password="";
				return;
			}
			bool h;
			if (b) {
				// On a redirect, a URL equal to the current one with no proxy configured closes
				// the connection and throws, preventing an endless loop.
				if (!isProxyConfigured && a.Equals(proxyList)){
					App.Core.AsyncResultHelper.Post(CloseCoreAsync(false, false));
					string g="Attempting to redirect to identical URL.  Aborting connection.";
					throw new PdfException(ErrorInvalidState, g);
				}
				// A redirect resolves relative to the current scheme, host, port and path.
				d[0]=urlScheme;
				e[0]=serverHost;
				c[0]=port;
				f[0]=serverPath;
			}else {
				string g=a.ToUpper(System.Globalization.CultureInfo.InvariantCulture);
				if (g.StartsWith(httpScheme + ":", System.StringComparison.OrdinalIgnoreCase)){
					lastPort=DefaultPort;
				}else if (g.StartsWith(httpsScheme + ":", System.StringComparison.OrdinalIgnoreCase)){
					lastPort=DefaultSslPort;
				}
				c[0]=lastPort;
				d[0]=scheme;
			}
			proxyList=a;
			ResolveUrl(a,d,e,f,p,s,c,b);
			serverPath = f[0];
			h=false;
			// A change of scheme, host or port closes the current connection asynchronously and
			// also resets the server digest state below.
			if (!(StringUtil.EqualsIgnoreCase(urlScheme,d[0]) && StringUtil.EqualsIgnoreCase(serverHost,e[0]) && port==c[0])){
				App.Core.AsyncResultHelper.Post(CloseCoreAsync(false, false));
				h=true;
			}
			if (d[0].Length>0) {
				urlScheme=d[0];
			}
			if (e[0].Length>0) {
				SetPathInternal(e[0]);
			}
			if (c[0] != 0){
				port=c[0];
			}
			if (h || !useAuthorization){
				requestHeaders.Reset();
			}			
			responseHeaders.Reset();
			urlScheme=d[0];
			SetPathInternal(e[0]);
			port=c[0];
			// Credentials are replaced when the URL carries them, or on a redirect unless
			// retryCount is 1.
			if ((b && retryCount != 1) || (p[0].Length>0 || s[0].Length>0)){
				contentEncoding=p[0];
				password=s[0];
			}
			// Cookies are pruned only for a non-redirect endpoint change; stored challenges are
			// cleared on any endpoint change, and authScheme is always reset.
			if (!b && (port!=u || !StringUtil.EqualsIgnoreCase(serverHost, t))){
				RemoveExpiredCookies();
			}
			if (port!=u || !StringUtil.EqualsIgnoreCase(serverHost, t)){
				proxyAuthorization = acceptHeader = acceptCharset = "";
			}
			authScheme=0;
		}

		private void ResolveUrl(string a, string[] b,string[] c,string[] d,string[] e,string[] f,int[] p,bool s) {
			bool[] u=new bool[1];
			string[] v=new string[]{""};
			StringUtil.ParseUrl(a, b, c, d, v, e, f, p, u, s, keepPending, useCompression, isAuthenticated2, httpScheme, DefaultPort, httpsScheme, DefaultSslPort, GetCharset(), headerWriter);
			// ParseUrl's flag output turns on keep-connection.
			if (u[0]){
				SetKeepConnection(true);
			}		
			if (v[0].Length>0) {
				// A query is rejoined to the path, e.g. "/a" and "x=1" give "/a?x=1".
				d[0]=d[0]+"?"+v[0];
			}
		}

		protected internal string BuildRequestUri(string a,bool b) {
			return StringUtil.BuildUri(headerWriter, a, b, GetCharset());
		}

		public string GetHost() {
			return urlScheme;
		}

		public void SetHost(string a) {
			urlScheme=StringUtil.Normalize(a);
		}

		public string GetPath2() {
			return serverHost;
		}

		public void SetPath(string a) {
			string b=serverHost;
			SetPathInternal(a!=null ? a : "");
			// Cookies are pruned only when the host changes, compared case-insensitively.
			if (!StringUtil.EqualsIgnoreCase(b, serverHost)){
				RemoveExpiredCookies();
			}
		}

		private void SetPathInternal(string a) {
			// With isAuthenticated set, non-ASCII hosts are stored in punycode form.
			if (isAuthenticated && !StringUtil.IsAscii(a)){
				serverHost=StringUtil.ToPunycode(a);
				return;
			}			
			serverHost=a;
		}

		public int GetPort() {
			return port;
		}

		public void SetPort(int a) {
			// Setting the same port again keeps the cookies.
			if (port != a){
				port=a;
				RemoveExpiredCookies();
			}
		}

		public string GetQuery() {
			return serverPath;
		}

		public void SetQuery(string a) {
			serverPath=StringUtil.Normalize(a);
		}

		public ProxyCredential GetProxySettings3() {
			return proxySettings;
		}

		public void SetProxySettings(ProxyCredential a) {
			proxySettings=a;
		}

		public byte[] GetRequestBody() {
			return payloadBuffer;
		}

		public void SetRequestBody(byte[] a) {
			payloadBuffer=StringUtil.CopyBytes(a);
		}

		public void SetRequestBodyRange(byte[] a,int b,int c) {
			payloadBuffer=StringUtil.CopyRange(a, b, c);
		}

		public virtual string GetUserAgent3() {
			return proxyHost;
		}

		public virtual void SetUserAgent3(string a) {
			proxyHost=(a!=null) ? a : "";
		}

		public string GetContentType2() {
			return proxyUser;
		}

		public bool HasCookies() {
			return requestBody != null;
		}

		public void EnableCookies(bool a) {
			if (a) {
				// Enabling always starts a new empty buffer, discarding earlier content;
				// GetCookieHeader returns "" while it is disabled.
				requestBody=new ByteBuffer();
			}else {
				requestBody=null;
			}
		}

		public string GetCookieHeader()
		{
			if (requestBody==null){
				return "";
			}else{
				byte[] b=requestBody.ToArray();
				return StringUtil.BytesToString(b);
			}			
		}
		
		public bool IsDecompressionEnabled() {
			return isFirstRequest;
		}

		public void SetDecompression(bool a) {
			isFirstRequest=a;
		}

		public bool IsAutoRedirect() {
			return isNoDelay;
		}

		public void SetAutoRedirect(bool a) {
			isNoDelay=a;
		}

		public bool IsKeepAliveEnabled() {
			return isRedirected;
		}

		public void SetKeepAliveEnabled(bool a) {
			isRedirected=a;
		}

		public virtual string GetAuthorizationHeader() {
			return authorization;
		}

		private string MaskCredentials(string a) {
			// Any non-empty value is hidden when IsCacheable holds, so logs never show the real
			// text.
			if (a.Length>0 && IsCacheable()){
				return MaskedValue;
			}
			return a;
		}

		private void ApplyProxyAuthentication() {
			// Nothing happens unless autoReset is set; each case clears the header before possibly
			// rebuilding it.
			if (!autoReset){return;}
			string a="";
			int b=proxySettings.GetCurrentScheme();
			switch (b) {
			case 0: 
				proxySettings.AuthorizationHeader="";
				if (proxySettings.GetUserName().Length!=0 || proxySettings.GetPassword().Length!=0){
					a=proxySettings.GetCurrentSchemeName();
					LogDebug2("Proxy AuthScheme: " + a, InfoCategory);
					// Basic sends "Basic " plus the Base64 of "user:password".
					proxySettings.AuthorizationHeader="Basic " + StringUtil.Base64Encode(1, proxySettings.GetUserName() + ":" + proxySettings.GetPassword());
				}
				break;
			case 1: 
				proxySettings.AuthorizationHeader="";
				if (!(proxySettings.GetUserName().Length==0 && proxySettings.GetPassword().Length==0)){
					// Digest can only answer once a proxy challenge has been stored by
					// ProcessResponseHeader.
					if (acceptCharset.Length>0){
						a=proxySettings.GetCurrentSchemeName();
						LogDebug2("Proxy AuthScheme: " + a,InfoCategory);
						responseHeaders.SetCredentials(proxySettings.GetUserName(),proxySettings.GetPassword());
						responseHeaders.ComputeResponse(proxyDomain,GetQuery(),GetRequestBody());
						proxySettings.AuthorizationHeader=responseHeaders.GetHeader();
					}
				}
				break;
			case 4: 
				proxySettings.AuthorizationHeader="";
				// NTLM starts a handshake while connecting without a token, or answers a stored
				// challenge, using the scheme word taken from that challenge.
				if ((isConnecting && proxyAuthorization.Length==0) || acceptCharset.Length!=0){
					a=proxySettings.GetCurrentSchemeName();
					LogDebug2("Proxy AuthScheme: " + a,InfoCategory);
					proxySettings.AuthorizationHeader = authMethod + " " + BuildNtlmMessage(authMethod, proxySettings.GetUserName(), proxySettings.GetPassword(), serverHost, proxyAuthorization);
					LogDebug2(GetCertificateSubject(), SectionProxyRequest);
				}
				break;
			case 5: 
				proxySettings.AuthorizationHeader="";
				if (isConnecting || acceptCharset.Length!=0 ){
					a=proxySettings.GetCurrentSchemeName();
					LogDebug2("Proxy AuthScheme: " + a,InfoCategory);
					string c=proxySettings.GetRealm();
					if (StringUtil.IsNullOrEmpty(c)){
						// Without a realm, the Negotiate target becomes "HTTP/" plus the host,
						// e.g. "HTTP/example.org".
						c="HTTP/" + serverHost;
					}
					proxySettings.AuthorizationHeader="Negotiate " + BuildNtlmMessage("Negotiate", proxySettings.GetUserName(), proxySettings.GetPassword(), c, proxyAuthorization);
					LogDebug2(GetCertificateSubject(), SectionProxyRequest);
				}
				break;			
			}
			// Logging runs only when a scheme name was set above, and the header and password are
			// passed through MaskCredentials.
			if (!StringUtil.IsNullOrEmpty(a)){
				LogDebug2("Proxy Authorization: " + MaskCredentials(proxySettings.AuthorizationHeader),InfoCategory);
				LogDebug2("Authenticating to Proxy: Server '"+proxySettings.GetHost()
					+"' on port "+proxySettings.GetPort()+" with AuthScheme "+a
					+". User:'"+proxySettings.GetUserName()+"', Password:'"+MaskCredentials(proxySettings.GetPassword())+"'", InfoCategory);
			}
		}
	}
}

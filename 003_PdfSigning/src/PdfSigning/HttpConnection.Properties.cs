/*
 * Holds the per-request settings of an HTTP connection (credentials, auth scheme, headers,
 * cookies, body buffers, HTTP version, log level) and turns the chosen scheme and credentials into
 * the value of the `authorization` field. The scheme number lives in `Timeout`: `SetState` and
 * `SetAuthorizationHeader` change it, and `WriteAuthorizationAsync` reads it to pick Basic,
 * Digest, NTLM or Negotiate. Incoming headers and cookies are stored in `headers` and `cookieList`
 * up to optional caps, and each one is also passed on to `owner`. Logging is filtered by
 * `logLevel` in `LogAtLevel` and then reaches `owner` through `OnSocksReply`, so nothing is
 * reported when `owner` is null.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using App.Core;

namespace PdfSigning
{
    internal partial class HttpConnection : TransferSession
    {
        /// <summary>
        /// Rebuilds `authorization` from the scheme in `Timeout` and the stored credentials, but
        /// only while `autoReset` is set; `a` turns on debug logging of the chosen scheme and the
        /// final header. Scheme values not handled by the switch (for example 2 or 6, which
        /// `SetAuthorizationHeader` sets) leave `authorization` as it was, so a header assigned by
        /// hand survives.
        /// </summary>
        private async Task WriteAuthorizationAsync(bool a)
        {
            if (autoReset)
            {
                 // Cleared before every rebuild; only the Negotiate branch sets it again, so it is
                 // true only when the last Negotiate token turned out to be an NTLM token.
                 allowNtlmFallback = false;
                 
                // A local copy, so the NTLM downgrade below affects this call only and does not
                // change the stored scheme.
                int b = Timeout;
                 
                // Over SSL, Negotiate (5) is treated as NTLM (4) when `acceptHeader` contains
                // "ntlm" in any letter case; for example, an `acceptHeader` of "NTLM" with scheme
                // 5 takes the NTLM branch.
                if (isSslEnabled && b == 5 && acceptHeader.ToLower(CultureInfo.InvariantCulture).IndexOf("ntlm", StringComparison.Ordinal) > -1)
                {
                                b = 4;
                }
                 
                // `proxyAuthorization` is passed to `BuildNtlmMessage` below, so with no open
                // connection the NTLM message is built from an empty value.
                if (!IsConnected()) 
                {
                    proxyAuthorization = ""; 
                }
                 
                switch (b)
                {
                    case 0:
                        authorization = "";
                        // Basic needs a user name or a password; if both are empty the header
                        // stays empty instead of encoding a lone ":".
                        if (contentEncoding.Length == 0 && password.Length == 0)
                        {
                            break;
                        }
                        if (a)
                        {
                            LogDebug2("AuthScheme: Basic", InfoCategory);
                        }
                        // The user name is read from `contentEncoding`. It is joined to the
                        // password with a colon and Base64-encoded; user "u" with password "p"
                        // encodes "u:p".
                        authorization = "Basic " + StringUtil.EncodeBase64(1, contentEncoding + ":" + password);
                        break;

                    case 1:
                        authorization = "";
                        // `&&` binds tighter than `||`, so Digest is skipped when both credentials
                        // are empty, or when `acceptHeader` is empty and `useAuthorization` is
                        // false.
                        if (contentEncoding.Length == 0 && password.Length == 0 || acceptHeader.Length <= 0 && !useAuthorization)
                        {
                            break;
                        }
                        if (a)
                        {
                            LogDebug2("AuthScheme: Digest", InfoCategory);
                        }
                        // The credentials must be set, and then the request data, before
                        // `BuildResponse` computes the Digest value from them.
                        requestHeaders.SetCredentials(contentEncoding, password);
                        requestHeaders.SetRequest(proxyDomain, GetQuery(), GetRequestBody());
                        authorization = requestHeaders.BuildResponse();
                        break;

                    case 4:
                        authorization = "";
                        // NTLM is skipped only when `acceptHeader` is empty and either
                        // `followRedirects` is false or `proxyAuthorization` already holds a
                        // value.
                        if ((!followRedirects || proxyAuthorization.Length != 0) && acceptHeader.Length <= 0)
                        {
                            break;
                        }
                        if (a)
                        {
                            LogDebug2("AuthScheme: NTLM", InfoCategory);
                        }
                        // The header is `authMethod`, a space, and then the message built from the
                        // credentials, `serverHost` and the `proxyAuthorization` value.
                        authorization = authMethod + " " + BuildNtlmMessage(authMethod, contentEncoding, password, serverHost, proxyAuthorization);
                        if (a)
                        {
                            LogDebug2(GetCertificateSubject(), InfoCategory);
                        }
                        break;

                    case 5:
                        authorization = "";
                        if (!followRedirects && acceptHeader.Length <= 0)
                        {
                            break;
                        }
                        if (a)
                        {
                            LogDebug2("AuthScheme: Negotiate", InfoCategory);
                        }
                        // The service principal comes from `GetSessionId` when that returns a
                        // non-empty value; otherwise it becomes "HTTP/" plus the server host, for
                        // example "HTTP/example.org".
                        var c = GetSessionId();
                        if (c == null || c.Length == 0)
                        {
                            c = "HTTP/" + serverHost;
                        }
                        // The Kerberos path runs when `isPipelined` is set or a KDC is configured;
                        // otherwise the token is an NTLM message built under the name "Negotiate".
                        if (isPipelined || !StringUtil.IsNullOrEmpty(kerberosConfig.GetKdc()))
                        {
                            // The password is given to the Kerberos configuration only when
                            // neither a KDC nor a credential cache is set.
                            if (StringUtil.IsNullOrEmpty(kerberosConfig.GetKdc()) && 
                                StringUtil.IsNullOrEmpty(kerberosConfig.GetCredentialCache()))
                            {
                                kerberosConfig.SetPassword(password);
                            }
                            kerberosConfig.SetServicePrincipal(c); 
                            kerberosConfig.SetUser(contentEncoding);
                            
                            // `spnHost` takes priority over `serverHost` as the target host
                            // whenever it is non-empty.
                            if (!StringUtil.IsNullOrEmpty(spnHost))
                            {
                                kerberosConfig.SetTargetHost(spnHost);
                            }
                            else 
                            {
                                kerberosConfig.SetTargetHost(serverHost);
                            }
                            
                            kerberosConfig.SetMutualAuthentication(true);

                            // Must finish before `GetToken`, which returns the token that the
                            // authentication produced; that raw token is Base64-encoded here.
                            await kerberosConfig.AuthenticateAsync();
                            authorization = StringUtil.BytesToBase64(kerberosConfig.GetToken());
                        }
                        else
                        {
                            authorization = BuildNtlmMessage("Negotiate", contentEncoding, password, c, proxyAuthorization);
                            if (a)
                            {
                                LogDebug2(GetCertificateSubject(), InfoCategory);
                            }
                        }
                        // Checked on the bare token, before the "Negotiate " prefix is added, so
                        // `IsNtlmToken` sees only the token.
                        allowNtlmFallback = NtlmSession.IsNtlmToken(authorization);
                        authorization = "Negotiate " + authorization;
                        break;
                }
                 
                if (a)
                {
                    // The logged text is the result of `ReplaceAuthorization`, not the raw
                    // `authorization` field.
                    string d = ReplaceAuthorization(authorization);
                    LogDebug2("Authorization: " + d, InfoCategory);
                }
            }
        }
        
        public bool IsAuthenticated()
        {
             return isAuthenticated2;
        }
        
        public void SetAuthenticated(bool a)
        {
             isAuthenticated2 = a;
        }
        
        public virtual string GetUserName2()
        {
            return contentEncoding;
        }
        
        public virtual void SetUserName2(string a)
        {
             contentEncoding = StringUtil.NullToEmpty(a);
        }
        
        public virtual string GetPassword()
        {
            return password;
        }
        
        public virtual void SetPassword(string a)
        {
             password = StringUtil.NullToEmpty(a);
        }
        
        public virtual void SetAuthorizationHeader(string a)
        {
             authorization = StringUtil.NullToEmpty(a);
             
        
            // Assigning a header by hand moves the scheme to 2 unless it is already 2 or 6. Both
            // values fall outside the switch in `WriteAuthorizationAsync`, so this header is kept.
            if (Timeout != 2 && Timeout != 6)
            {
                 Timeout = 2;
            }
        }
        
        public int GetState()
        {
             return Timeout;
        }
        
        /// <summary>
        /// Switching to a different scheme clears the user name, password and authorization, so
        /// credentials never carry over between schemes; setting the current scheme again keeps
        /// them.
        /// </summary>
        public void SetState(int a)
        {
             if (Timeout != a)
             {
                 Timeout = a;
                 contentEncoding = password = authorization = "";
             }
             // Recomputed on every call, even when the scheme is unchanged: true only for NTLM (4)
             // and Negotiate (5).
             isChunked = Timeout == 4 || Timeout == 5;
             
        }
        
        public string GetUserAgent4()
        {
             return cacheControl;
        }
        
        public void SetUserAgent4(string a)
        {
             cacheControl = a != null ? a : "";
        }
        
        public virtual string GetOrigin()
        {
            return connectionHeader;
        }
        
        public virtual void SetOrigin(string a)
        {
             connectionHeader = a != null ? a : "";
        }
        
        public string GetAccept()
        {
             return accept;
        }
        
        public void SetAccept(string a)
        {
             accept = a != null ? a : "";
        }
        
        public string GetContentType()
        {
             return contentType2;
        }
        
        public void SetContentType(string a)
        {
             contentType2 = a != null ? a : "";
        }
        
        public string GetReferrer()
        {
             return expectHeader;
        }
        
        public void SetReferrer(string a)
        {
             expectHeader = a != null ? a : "";
        }
        
        public string GetCharset()
        {
             return charset;
        }
        
        public void SetCharset(string a)
        {
             charset = a != null ? a : "";
        }
        
        public virtual string GetPath()
        {
            return path;
        }
        
        public virtual void SetPath2(string a)
        {
             path = TransferSession.ExtractHeaders(a);
        }
        
        public string GetUrl()
        {
             return rawRequest;
        }
        
        public bool IsSecure2()
        {
             return hasCredentials;
        }
        
        public void SetSecure2(bool a)
        {
             hasCredentials = a;
        }
        
        public string GetVersion()
        {
             return httpVersion;
        }
        
        /// <summary>
        /// Accepts only the four version constants and throws code 202 for null, empty or any other
        /// text.
        /// </summary>
        public void ValidateVersion(string a)
        {
            if (StringUtil.IsNullOrEmpty(a) || (!Http10Version.Equals(a) && !Http11Version.Equals(a) && !Http20Version.Equals(a) && !Http30Version.Equals(a)))
            {
                throw new PdfException(202, "Invalid HTTP version. Please use a supported HTTP version (1.0, 1.1, 2.0, 3.0).");
            }
        }
        
        /// <summary>
        /// The value is stored before it is validated. A rejected value throws before the cipher
        /// list or the HTTP/3 session is touched.
        /// </summary>
        public void SetVersion(string a)
        {
            httpVersion = a != null ? a : "";
            
            ValidateVersion(a);
            if (httpVersion.Equals(Http20Version))
            {
                // "2.0" asks for the "h2" value in `SetCipherList`; any other accepted version
                // resets it to empty.
                SetCipherList("h2");
            }
            else
            {
                SetCipherList("");
            }
            // The HTTP/3 session is created once and reused by later calls that set "3.0" again.
            if (httpVersion.Equals(Http30Version) && http3Session == null)
            {
                http3Session = new Http3Session(this);
            }
        }
        
        public int GetRetryCount2()
        {
             return retryCount;
        }
        
        public void SetRetryCount2(int a)
        {
             retryCount = a;
        }
        
        public long GetContentLength()
        {
             return contentLength;
        }
        
        public void SetContentLength(long a)
        {
             // Negative lengths are clamped to zero, so -5 is stored as 0.
             contentLength = a >= 0 ? a : 0;
        }
        
        public ObjectList GetCookies()
        {
             return cookieList;
        }
        
        protected internal void SetCookies(ObjectList a)
        {
             cookieList = a;
        }
        
        public int GetCookieCount()
        {
             return cookieList.Count;
        }
        
        public Cookie GetCookie(int a)
        {
             EnsureCookie(a);
             
             return (Cookie)cookieList[a];
        }
        
        /// <summary>
        /// Throws for an index outside 0..Count-1 and fills a null slot with a new `Cookie`, so
        /// `GetCookie` never returns null for a valid index.
        /// </summary>
        internal void EnsureCookie(int a)
        {
            if (a < 0 || a >= cookieList.Count)
            {
                throw new PdfException(ErrorConnectionFailed, "Invalid cookie index.");
            }
            
            if (cookieList[a] == null)
            {
                 cookieList.SetAt(new Cookie(), a);
            }
        }
        
        public void AddCookie(Cookie a)
        {
             cookieList.Add(a);
        }
        
        public void RemoveCookieAt(int a)
        {
             cookieList.RemoveAt(a);
        }
        
        public ObjectList GetHeaders()
        {
             return headers;
        }
        
        public int GetHeaderCount()
        {
             return headers.Count;
        }
        
        public string GetRealm()
        {
             return proxyPassword;
        }
        
        public void SetRealm(string a)
        {
             proxyPassword = StringUtil.NullToEmpty(a);
        }
        
        public byte[] GetBodyBytes()
        {
             return bodyBuffer2.ToArray();
        }
        
        public void SetBodyBytes(byte[] a)
        {
             bodyBuffer2.SetBytes(a);
        }
        
        public string GetBodyText()
        {
             return sendBuffer.ToText();
        }
        
        public long GetTotalBytes2()
        {
             return bytesReceived;
        }
        
        public  override int GetLogLevel()
        {
             return logLevel;
        }
        
        /// <summary>
        /// Levels 2 and above also turn on Kerberos packet logging. The call blocks until the
        /// asynchronous configuration step returns.
        /// </summary>
        public  override void SetLogLevel(int a)
        {
            logLevel = a;
            
            if (logLevel >= 2)
            {
                 AsyncResultHelper.WaitResult<string>(kerberosConfig.ProcessConfigNameAsync("LogKerberosPackets=true"));
            }
            else
            {
                 AsyncResultHelper.WaitResult<string>(kerberosConfig.ProcessConfigNameAsync("LogKerberosPackets=false"));
            }
        }
        
         /// <summary>
         /// With `enabled` set the buffer is released; otherwise it is only cleared.
         /// </summary>
         protected internal void ResetBuffer()
         {
            if (enabled)
            {
                bodyBuffer2.Release();
            }
            else 
            {
                bodyBuffer2.Clear();
            }
         }
         
        /// <summary>
        /// Reads a DER-encoded SPNEGO reply. The integer at child path 0/0/0 must be 0
        /// (accept-completed), and any other value throws code 202. The nested reader at 0/2/0 is
        /// then parsed, and the data of its third child is returned as the inner token.
        /// </summary>
        private byte[] ParseSpnegoResponse(byte[] a)
        {
             DerStream b = new DerStream(a);
             
             b.ParseAll();

             if (b.GetChild(0).GetChild(0).GetChild(0).ReadInteger() != 0)
             {
                throw new PdfException(202, "The target dosen't accept the preferred security mechanism.");
             }
             
             DerStream c = b.GetChild(0).GetChild(2).GetChild(0).GetSubReader();
             
             c.ParseAll();
             
             return c.GetChild(2).GetData();
        }
        
        /// <summary>
        /// Wraps a Kerberos token in a SPNEGO initial token. The structure is an application tag
        /// 96, the SPNEGO OID, then a [0] sequence whose [0] mechanism list names only Kerberos V5,
        /// and a [2] octet string holding `a`. Each Begin call is closed by the matching End call
        /// in reverse order, which nests the encoding correctly.
        /// </summary>
        private byte[] BuildSpnegoToken(byte[] a)
        {
             DerStream b = new DerStream();
             
             b.BeginExplicit(96);
             b.WriteOid("1.3.6.1.5.5.2");
             b.BeginExplicit(HttpConnection.ContextTagZero);
             b.BeginSequence();
             b.BeginExplicit(HttpConnection.ContextTagZero);
             b.BeginSequence();
             b.WriteOid("1.2.840.113554.1.2.2");
             b.EndSequence();
             b.EndExplicit();
             b.BeginExplicit(HttpConnection.ContextTagTwo);
             b.WriteOctetString(a);
             b.EndExplicit();
             b.EndSequence();
             b.EndExplicit();
             b.EndExplicit();
             
             return b.GetEncodedBytes();
        }
        
        public void LogInfo(string a)
        {
             LogStatus(a, InfoCategory);
        }
        
        public virtual void LogStatus(string a, string b)
        {
            LogAtLevel(1, a, b);
        }
        
        public virtual void LogWarning(string a, string b)
        {
            LogAtLevel(3, a, b);
        }
        
        public virtual void LogDebug2(string a, string b)
        {
            LogAtLevel(2, a, b);
        }
        
        /// <summary>
        /// A message passes only when its level is at most `logLevel`. Status is 1, debug 2 and
        /// warning 3, so with `logLevel` 2 status and debug messages pass and warnings are dropped.
        /// </summary>
        public virtual void LogAtLevel(int a, string b, string c)
        {
            if (a > logLevel)
            {
                return;
            }
            
            OnSocksReply(a, b, c);
        }
        
        /// <summary>
        /// The base handling runs first. Any exception from formatting or logging the bytes is
        /// swallowed, so logging cannot interrupt the receive path.
        /// </summary>
        protected internal override void OnDataReceived(byte[] a)
        {
            base.OnDataReceived(a);
            try
            {
                if (logLevel >= 1)
                {
                    LogStatus(FormatBytes(a), HttpConnection.FirewallResponseCategory);
                }
            }
            catch (Exception)
            {
            }
        }
        
        protected internal override async Task ProcessChallengeAsync(byte[] a)
        {
            await base.ProcessChallengeAsync(a);
            // Unlike `OnDataReceived`, a failure while logging here is not caught.
            if (logLevel >= 1)
            {
                LogStatus(FormatBytes(a), HttpConnection.FirewallResponseCategory);
            }
        }

        /// <summary>
        /// Turns raw bytes into loggable text. Control bytes below 32 other than CR (13) and LF
        /// (10) become "0x" plus their `StringUtil.ToHex` form, so a tab byte 9 is written as hex
        /// while line breaks stay as they are. Every other byte is cast straight to a char.
        /// </summary>
        private string FormatBytes(byte[] a)
        {
            StringBuilder stringBuilder = new StringBuilder();
            for (int i = 0; i < a.Length; i++)
            {
                byte b = a[i];
                if ((((int)b < 32) && (b != 13)) && (b != 10))
                {
                    stringBuilder.Append("0x" + StringUtil.ToHex(b, 1));
                }
                else
                {
                    stringBuilder.Append((char)b);
                }
            }
            return stringBuilder.ToString();
        }
        
        protected internal override async Task<string> GetTunnelInfoAsync(ConfigLine a)
        {
            string b = await base.GetTunnelInfoAsync(a);
            return b;
        }
        
        public override async Task OnStatusAsync(int a, string b)
        {
            await base.OnStatusAsync(a, b);
        }
        
        public override void LogMessage(string a, int b, string c, string d)
        {
            if (owner != null)
            {
                 owner.SetNamedField(a, b, c);
            }
        }
        
        public override async Task ProcessStatusAsync(int a, string b)
        {
            await base.ProcessStatusAsync(a, b);
        }
        
        public override void OnProgress(int a)
        {
            if (owner != null)
            {
                 owner.SetTabOrder(a);
            }
        }
        
        public override void OnDataBlock(int a, long b, byte[] c)
        {
             // The chunk length is looked up from the segment at index `a` for offset `b` before
             // the chunk is passed on.
             NotifyChunk(a, b, Segments[a].GetLength(b), c);
        }
        
        public virtual void NotifyChunk(int a, long b, int c, byte[] d)
        {
            if (owner != null)
            {
                 owner.SetRawField(a, b, c, d);
            }
        }
        
        public override async Task ReceiveDataAsync(int a, byte[] b)
        {
            await base.ReceiveDataAsync(a, b);
        }
        
        public override void OnComplete(int a)
        {
            if (owner != null)
            {
                 owner.SetIndex(a);
            }
        }
        
        public override void OnStatusMessage(int a, string b)
        {
            if (owner != null)
            {
                 owner.SetChoice(a, b);
            }
        }
        
        /// <summary>
        /// An empty name marks a continuation line, appended to the last stored header's value.
        /// `cachedStatus` caps the header count, and -1 means no cap. With a cap of 3 and 3 stored
        /// headers, a new named header is dropped while a continuation is still appended. The owner
        /// is notified in either case.
        /// </summary>
        public void AddHeader(string a, string b)
        {
            if (a.Length == 0 && (this.cachedStatus == -1 || this.headers.Count <= this.cachedStatus))
            {
                ((NameWithText)ArrayHelper.Last(headers)).AppendValue(b);
            }
            else if (this.cachedStatus == -1 || this.headers.Count < this.cachedStatus)
            {
                this.headers.Add(new NameWithText(a, b));
            }
            NotifyHeader(a, b);
            
        }
        
        public virtual void NotifyHeader(string a, string b)
        {
            // Header notifications are suppressed while `PendingException` is set.
            if (owner != null && PendingException == null)
            {
                 owner.SetSignatureText(a, b);
            }
        }
        
        public virtual void NotifyResponse(string a, int b, string c)
        {
            if (owner != null)
            {
                 owner.SetFieldIndex(a, b, c);
            }
        }
        
        public override void OnSocksReply(int a, string b, string c)
        {
            if (owner != null)
            {
                 owner.SetOptionText(a, b, c);
            }
        }
        
        /// <summary>
        /// A cookie that `FindCookieIndex` locates replaces the stored one in place. New cookies
        /// are added only while the count is below `cachedPort`, where -1 means no limit. The owner
        /// is notified even when the cookie was not stored.
        /// </summary>
        public void StoreCookie(Cookie a)
        {
            int num = this.FindCookieIndex(a);
            if (num != -1)
            {
                this.cookieList.SetAt(a, num);
            }
            else if (this.cachedPort == -1 || this.cookieList.Count < this.cachedPort)
            {
                this.cookieList.Add(a);
            }
            NotifyCookie(a.GetName(), a.GetValue(), a.GetExpires(), a.GetDomain(), a.GetPath(), a.IsSecure());
        }
        
        public virtual void NotifyCookie(string a, string b, string c, string d, string e, bool o)
        {
            // As with headers, cookie notifications are skipped while `PendingException` is set.
            if (owner != null && PendingException == null)
            {
                 owner.SetFieldValues(a, b, c, d, e, o);
            }
        }
        
        public virtual void NotifyFlags(string a, bool[] b)
        {
            if (owner != null)
            {
                 owner.SetFlags(a, b);
            }
        }
    }
}

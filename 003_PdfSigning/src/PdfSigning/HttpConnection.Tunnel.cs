using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.IO.Compression;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using App.Core;

namespace PdfSigning
{
    internal partial class HttpConnection : TransferSession
    {
        // Functions to set and get properties.
        public override async Task<string> GetTunnelInfoAsync(_Cig Store)
        {
            // Each branch matches one option name. When Store._r6B() is true it returns the
            // current value. Otherwise it stores the value carried by Store and returns an empty
            // string. Branches that handle only one of the two directions fall through to the
            // empty-string return at the end.
            if(Store._ajC("UsePlatformHTTPClient"))
            {
                if(Store._r6B())
                {
                    // The flag is returned as text. A write stores it through SetSecure2.
                    return IsSecure2().ToString();
                }
                else
                {
                    SetSecure2(Store._D2b());
                    return "";
                }
            }
            else if(Store._ajC("HttpVersion"))
            {
                if(Store._r6B())
                {
                    return GetVersion();
                }
                else
                {
                    SetVersion(Store._awg());
                    return "";
                }
            }
            else if(Store._ajC("HTTPMethodOverride"))
            {
                if(Store._r6B())
                {
                    return isHttp11.ToString();
                }
                else
                {
                    isHttp11 = Store._D2b();
                    return "";
                }
            }
            else if(Store._ajC("UseChunkedEncoding"))
            {
                if(Store._r6B())
                {
                    return IsKeepAliveEnabled().ToString();
                }
                else
                {
                    SetKeepAliveEnabled(Store._D2b());
                    return "";
                }
            }
            else if(Store._ajC("IgnoreInvalidChunkHeaders"))
            {
            }
            else if(Store._ajC("AllowHTTPCompression"))
            {
                if(Store._r6B())
                {
                    return IsDecompressionEnabled().ToString();
                }
                else
                {
                    SetDecompression(Store._D2b());
                    return "";
                }
            }
            else if(Store._ajC("UserAgent"))
            {
                if(Store._r6B())
                {
                    return GetAccept();
                }
                else
                {
                    SetAccept(Store._awg());
                    return "";
                }
            }
            else if(Store._ajC("Authorization"))
            {
                if(Store._r6B())
                {
                    // The authorization write is started before the header is read. It is handed
                    // to AsyncResultHelper.Post rather than awaited, so this method does not wait
                    // for it to finish.
                    AsyncResultHelper.Post(WriteAuthorizationAsync(false));
                    return GetAuthorizationHeader();
                }
                else
                {
                    SetAuthorizationHeader(Store._awg());
                    return "";
                }
            }
            else if(Store._ajC("AuthorizationString"))
            {
                if(Store._r6B())
                {
                    // Same ordering as for Authorization: the write task is started first, then
                    // the stored authorization string is returned.
                    AsyncResultHelper.Post(WriteAuthorizationAsync(false));
                    return GetAuthorization();
                }
                else
                {
                    SetAuthorization(Store._awg());
                    return "";
                }
            }
            else if(Store._ajC("TransferredDataLimit") || Store._ajC("MaxTransferredData"))
            {
                if(Store._r6B())
                {
                    return contentLength.ToString();
                }
                else
                {
                    contentLength = Store._YUd();
                    return "";
                }
            }
            else if(Store._ajC("TransferredData"))
            {
                if(Store._r6B())
                {
                    // Read-only. The body bytes are converted to text with StringUtil._flC.
                    return StringUtil._flC(GetBodyBytes());
                }
            }
            else if(Store._ajC("ResetTransferredData"))
            {
                if(Store._r6B())
                {
                    // The buffer is cleared as a side effect of reading this option. A write does
                    // nothing and returns an empty string.
                    ResetBuffer();
                    return "";
                }
            }
            else if(Store._ajC("TransferredHeaders"))
            {
                if(Store._r6B())
                {
                    // Read-only. A write falls through to the empty-string return.
                    return GetBodyText();
                }
            }
            else if(Store._ajC("StatusLine"))
            {
                if(Store._r6B())
                {
                    // Read-only. StatusCode parses this same value.
                    return GetUrl();
                }
            }
            else if(Store._ajC("StatusCode"))
            {
                if(Store._r6B())
                {
                    string statusLine = GetUrl();
                    // An empty status line yields an empty string rather than going to
                    // ParseStatusCode.
                    if(StringUtil._4WA(statusLine))
                    {
                        return "";
                    }

                    // Parses the code out of the same text that StatusLine returns.
                    return ParseStatusCode(statusLine);
                }
            }
            else if(Store._ajC("TransferredRequest"))
            {
                if(Store._r6B())
                {
                    // A null cookie header is reported as an empty string.
                    return GetCookieHeader() ?? "";
                }
                else
                {
                    // The cookie setting becomes the result of comparing the value with "On". Any
                    // value that does not match turns cookies off.
                    EnableCookies(StringUtil._H5A(Store._OWE(), "On"));
                    return "";
                }
            }
            else if(Store._ajC("SentHeaders"))
            {
                if(Store._r6B())
                {
                    // With no buffered data this returns an empty string. Otherwise the buffered
                    // text has the proxyBypass value applied by InjectProxyHeaders. Changing
                    // SecureHeaderFields therefore changes what this option returns.
                    return (bodyBuffer == null) ? "" : InjectProxyHeaders(StringUtil._flC(bodyBuffer), proxyBypass);
                }
            }
            else if(Store._ajC("SecureHeaderFields"))
            {
                if(Store._r6B())
                {
                    // This is the same field that SentHeaders passes to InjectProxyHeaders.
                    return proxyBypass;
                }
                else
                {
                    proxyBypass = Store._OWE();
                    return "";
                }
            }
            else if(Store._ajC("ReturnedContentType"))
            {
                if(Store._r6B())
                {
                    // Read-only. A write falls through to the empty-string return.
                    return GetContentType2();
                }
            }
            else if(Store._ajC("KeepAlive"))
            {
                if(Store._r6B())
                {
                    return IsBlocking().ToString() ?? "";
                }
                else
                {
                    SetBlocking(Store._D2b());
                    return "";
                }
            }
            else if(Store._ajC("ProxyAuthScheme"))
            {
                if(Store._r6B())
                {
                    // The scheme is stored in proxySettings and read back as text.
                    return proxySettings._gGe().ToString();
                }
                else
                {
                    proxySettings._hrh(Store._32E());
                    return "";
                }
            }
            else if(Store._ajC("ProxyAuthorization"))
            {
                if(Store._r6B())
                {
                    return proxySettings._HiA();
                }
                else
                {
                    proxySettings._wbD(Store._awg());
                    return "";
                }
            }
            else if(Store._ajC("ProxyPassword"))
            {
                if(Store._r6B())
                {
                    return proxySettings._vXc();
                }
                else
                {
                    proxySettings._4lb(Store._awg());
                    return "";
                }
            }
            else if(Store._ajC("ProxyUser"))
            {
                if(Store._r6B())
                {
                    return proxySettings._P8B();
                }
                else
                {
                    proxySettings._7z(Store._awg());
                    return "";
                }
            }
            else if(Store._ajC("ProxyServer"))
            {
                if(Store._r6B())
                {
                    return proxySettings._FYf();
                }
                else
                {
                    proxySettings._HXC(Store._awg());
                    return "";
                }
            }
            else if(Store._ajC("ProxyPort"))
            {
                if(Store._r6B())
                {
                    // The port is kept in proxySettings as a number and returned as text.
                    return proxySettings._bkh().ToString();
                }
                else
                {
                    proxySettings._j3G(Store._32E());
                    return "";
                }
            }
            else if(Store._ajC("ProxySSL"))
            {
                if(Store._r6B())
                {
                    // Stored in proxySettings, as with the other proxy options.
                    return proxySettings._3Rd().ToString();
                }
                else
                {
                    proxySettings._SeA(Store._32E());
                    return "";
                }
            }
            else if(Store._ajC("ProxyKerberosSPN"))
            {
                if(Store._r6B())
                {
                    return proxySettings._SKG();
                }
                else
                {
                    proxySettings._1Ib(Store._awg());
                    return "";
                }
            }
            else if(Store._ajC("IfModifiedSince"))
            {
                if(Store._r6B())
                {
                    return GetContentType();
                }
                else
                {
                    SetContentType(Store._OWE());
                    return "";
                }
            }
            else if(Store._ajC("LocalFile"))
            {
                if(Store._r6B())
                {
                    return GetTargetPath();
                }
                else
                {
                    SetTargetPath(Store._OWE());
                    return "";
                }
            }
            else if(Store._ajC("MaxHTTPCookies"))
            {
                if(Store._r6B())
                {
                    // Read and written as a number through cachedPort.
                    return cachedPort.ToString();
                }
                else
                {
                    cachedPort = Store._32E();
                    return "";
                }
            }
            else if(Store._ajC("MaxHeaders"))
            {
                if(Store._r6B())
                {
                    // Read and written as a number through cachedStatus.
                    return cachedStatus.ToString();
                }
                else
                {
                    cachedStatus = Store._32E();
                    return "";
                }
            }
            else if(Store._ajC("AcceptEncoding"))
            {
                if(Store._r6B())
                {
                    // A null value is reported as an empty string.
                    return acceptEncoding ?? "";
                }
                else
                {
                    acceptEncoding = Store._awg();
                    return "";
                }
            }
            else if(Store._ajC("EncodeURL"))
            {
                if(Store._r6B())
                {
                    return IsAuthenticated().ToString() ?? "";
                }
                else
                {
                    SetAuthenticated(Store._D2b());
                    return "";
                }
            }
            else if(Store._ajC("EncodeQueryString"))
            {
                if(Store._r6B())
                {
                    return keepPending.ToString();
                }
                else
                {
                    keepPending = Store._D2b();
                    return "";
                }
            }
            else if(Store._ajC("EncodeRedirectLocation"))
            {
                if(Store._r6B())
                {
                    return useCompression.ToString();
                }
                else
                {
                    useCompression = Store._D2b();
                    return "";
                }
            }
            else if(Store._ajC("GetOn302Redirect"))
            {
                if(Store._r6B())
                {
                    return isTimedOut.ToString();
                }
                else
                {
                    isTimedOut = Store._D2b();
                    return "";
                }
            }
            else if(Store._ajC("AbsoluteURI"))
            {
                if(Store._r6B())
                {
                    return isDisposed.ToString() ?? "";
                }
                else
                {
                    isDisposed = Store._D2b();
                    return "";
                }
            }
            else if(Store._ajC("AuthenticateAfterHeader"))
            {
                if(Store._r6B())
                {
                    // AuthenticateAfterHeader and PreAuthenticate share followRedirects with
                    // opposite sense. Reading one always gives the negation of the other, and
                    // writing one changes both.
                    return ((!followRedirects).ToString());
                }
                else
                {
                    // Stored inverted, so writing true here reads back as false through
                    // PreAuthenticate.
                    followRedirects = !Store._D2b();
                    return "";
                }
            }
            else if(Store._ajC("PreAuthenticate"))
            {
                if(Store._r6B())
                {
                    return followRedirects.ToString();
                }
                else
                {
                    // Also changes what AuthenticateAfterHeader reports, because that option reads
                    // the same field negated.
                    followRedirects = Store._D2b();
                    return "";
                }
            }
            else if(Store._ajC("Append"))
            {
                if(Store._r6B())
                {
                    return useCookies.ToString();
                }
                else
                {
                    useCookies = Store._D2b();
                    return "";
                }
            }
            else if(Store._ajC("PostDataAfterNegotiate"))
            {
                if(Store._r6B())
                {
                    return preauthenticate.ToString();
                }
                else
                {
                    preauthenticate = Store._D2b();
                    return "";
                }
            }
            else if(Store._ajC("DontClearCookiesOnUrlChange"))
            {
                if(Store._r6B())
                {
                    return cookiesDisabled.ToString();
                }
                else
                {
                    cookiesDisabled = Store._D2b();
                    return "";
                }
            }
            else if(Store._ajC("FollowRedirects"))
            {
                if(Store._r6B())
                {
                    return GetRetryCount2().ToString();
                }
                else
                {
                    SetRetryCount2(Store._32E());
                    return "";
                }
            }
            else if(Store._ajC("MaxRedirectAttempts"))
            {
                if(Store._r6B())
                {
                    return maxRedirects.ToString();
                }
                else
                {
                    // The value is stored as given. This handler applies no range check.
                    maxRedirects = Store._32E();
                    return "";
                }
            }
            else if(Store._ajC("HttpCookies"))
            {
                if(Store._r6B())
                {
                    // A null value is reported as an empty string.
                    return (cookieDomain) ?? "";
                }
                else
                {
                    cookieDomain = Store._awg();
                    return "";
                }
            }
            else if(Store._ajC("BytesTransferred"))
            {
                if(Store._r6B())
                {
                    // Read-only. A write falls through to the empty-string return.
                    return bytesReceived.ToString() ?? "";
                }
            }
            else if(Store._ajC("ChunkSize"))
            {
                if(Store._r6B())
                {
                    return bufferSize.ToString();
                }
                else
                {
                    bufferSize = Store._32E();
                    // The new size is pushed to connectionMonitor straight away, so the field and
                    // the monitor stay equal. Updating only the field would leave the monitor on
                    // the old size.
                    connectionMonitor._9hb(bufferSize);
                    return "";
                }
            }
            else if(Store._ajC("AllowIdenticalRedirectURL"))
            {
                if(Store._r6B())
                {
                    return isProxyConfigured.ToString();
                }
                else
                {
                    isProxyConfigured = Store._D2b();
                    return "";
                }
            }
            else if(Store._ajC("ProxyAuthenticateAfterHeader"))
            {
                if(Store._r6B())
                {
                    // Returned negated so that the option and isConnecting always hold opposite
                    // values.
                    return ((!isConnecting).ToString());
                }
                else
                {
                    // Stored inverted, so a round trip through this option returns what was
                    // written.
                    isConnecting = !Store._D2b();
                    return "";
                }
            }
            else if(Store._ajC("SpnegoSecurityData"))
            {
                // Only a write whose value compares as "kerberos" reads the response text. Every
                // read, and every write with any other value, returns the next header line
                // instead.
                if(!Store._r6B() && StringUtil._H5A(Store._awg(), "kerberos"))
                {
                    return await ReadResponseTextAsync();
                }
                else
                {
                    return await ReadHeaderLineAsync();
                }
            }
            else if(Store._ajC("OtherHeaders"))
            {
                if(Store._r6B())
                {
                    // A null path is reported as an empty string.
                    return GetPath() ?? "";
                }
                else
                {
                    SetPath2(Store._awg());
                    return "";
                }
            }
            else if(Store._ajC("KerberosToken"))
            {
                if(!Store._r6B())
                {
                    // Write-only. The state is set to 2 before the header is built, so the header
                    // is stored with that state already in place. The value from Store is prefixed
                    // with "Negotiate " to form the Authorization header. A read falls through and
                    // returns an empty string.
                    SetState(2);
                    SetAuthorizationHeader("Negotiate " + Store._OWE());
                    return "";
                }
            }
            else if(Store._ajC("NegotiatedHTTPVersion"))
            {
                if(Store._r6B())
                {
                    // Read-only. Returns hostHeader as it is, which may be null.
                    return hostHeader;
                }
            }
            else if(Store._ajC("LogLevel"))
            {
                if(Store._r6B())
                {
                    return GetLogLevel().ToString();
                }
                else
                {
                    // The level is stored as given, with no range check here.
                    SetLogLevel(Store._32E());
                    return "";
                }
            }
            else if(Store._ajC("AllowNTLMFallback"))
            {
                if(Store._r6B())
                {
                    return isSslEnabled.ToString();
                }
                else
                {
                    isSslEnabled = Store._D2b();
                    return "";
                }
            }
            else if(Store._ajC("AllowHTTPFallback"))
            {
                if(Store._r6B())
                {
                    return isDefaultAuth.ToString();
                }
                else
                {
                    isDefaultAuth = Store._D2b();
                    return "";
                }
            }
            else if(Store._ajC("HTTP2HeadersWithoutIndexing"))
            {
                if(Store._r6B())
                {
                    // Returned as connectionMonitor gives it, with no conversion.
                    return connectionMonitor._EHg();
                }
                else
                {
                    connectionMonitor._cte(Store._awg());
                    return "";
                }
            }
            else if(Store._ajC("UseInternalKerberos"))
            {
                if(Store._r6B())
                {
                    return isPipelined.ToString();
                }
                else
                {
                    isPipelined = Store._D2b();
                    return "";
                }
            }
            else if(Store._ajC("KerberosKeytabFile"))
            {
                // Forwarded whole to kerberosConfig, which handles both directions for this name.
                return await kerberosConfig._Nme(Store);
            }
            else if(Store._ajC("KerberosEncryptionTypes"))
            {
                // Same forwarding as KerberosKeytabFile. kerberosConfig decides the direction
                // itself.
                return await kerberosConfig._Nme(Store);
            }
            else if(Store._ajC("KerberosUseTCP"))
            {
                if(Store._r6B())
                {
                    return kerberosConfig._8ge().ToString();
                }
                else
                {
                    kerberosConfig._Kwf(Store._D2b());
                    return "";
                }
            }
            else if(Store._ajC("KerberosCredentialsCacheFile"))
            {
                if(Store._r6B())
                {
                    return kerberosConfig._ZeG();
                }
                else
                {
                    kerberosConfig._3Kg(Store._awg());
                    return "";
                }
            }
            else if(Store._ajC("KerberosTGSKDCHost"))
            {
                if(Store._r6B())
                {
                    return kerberosConfig._wJG();
                }
                else
                {
                    kerberosConfig._tKF(Store._awg());
                    return "";
                }
            }
            else if(Store._ajC("KerberosTGSKDCPort"))
            {
                if(Store._r6B())
                {
                    return kerberosConfig._nrB().ToString();
                }
                else
                {
                    // The port is passed to kerberosConfig without validation here.
                    kerberosConfig._h8A(Store._32E());
                    return "";
                }
            }
            else if(Store._ajC("KerberosTGSRealm") || Store._ajC("KerberosServiceRealm"))
            {
                if(Store._r6B())
                {
                    return kerberosConfig._NvE();
                }
                else
                {
                    kerberosConfig._p8(Store._awg());
                    return "";
                }
            }
            else if(Store._ajC("KerberosKDCPort"))
            {
                if(Store._r6B())
                {
                    return kerberosConfig._tpC().ToString();
                }
                else
                {
                    // The port is passed to kerberosConfig without validation here.
                    kerberosConfig._Mxg(Store._32E());
                    return "";
                }
            }
            else if(Store._ajC("KerberosAutoRefreshToken"))
            {
                if(Store._r6B())
                {
                    return kerberosConfig._0nb().ToString() ?? "";
                }
                else
                {
                    kerberosConfig._snh(Store._D2b());
                    return "";
                }
            }
            else if(Store._ajC("KerberosMaxAuthRetryCount"))
            {
                if(Store._r6B())
                {
                    return kerberosConfig._VcH().ToString() ?? "";
                }
                else
                {
                    // The count is stored through kerberosConfig as given.
                    kerberosConfig._kvc(Store._32E());
                    return "";
                }
            }
            else if(Store._ajC("KerberosGSSChecksum"))
            {
                if(Store._r6B())
                {
                    // Reads the setting through the same name-keyed call that the write branch
                    // uses with "GSSChecksum=".
                    return await kerberosConfig._Ash("GSSChecksum");
                }
                else
                {
                    await kerberosConfig._Ash("GSSChecksum=" + Store._awg());
                    return "";
                }
            }
            else if(Store._ajC("KerberosIncludePAC"))
            {
                if(Store._r6B())
                {
                    return await kerberosConfig._Ash("IncludePAC");
                }
                else
                {
                    // Writing IncludePAC also turns on isPipelined and kerberosConfig._Kwf. That
                    // is the same state UseInternalKerberos and KerberosUseTCP write, so those
                    // options read back true afterwards, whatever value is passed here.
                    isPipelined = true;
                    kerberosConfig._Kwf(true);
                    // Kerberos extras go through _Ash as a single string. A bare name reads the
                    // value, and "name=value" writes it. The name before '=' must match the one
                    // used by the read branch above.
                    await kerberosConfig._Ash("IncludePAC=" + Store._D2b());
                    return "";
                }
            }
            else if(Store._ajC("KerberosIntermediateTGSCount"))
            {
                if(Store._r6B())
                {
                    return await kerberosConfig._Ash("IntermediateTGSCount");
                }
                else
                {
                    // The integer is turned into text so it can travel in the "name=value" form.
                    await kerberosConfig._Ash("IntermediateTGSCount=" + Store._32E().ToString());
                    return "";
                }
            }
            else if(Store._ajC("KerberosIntermediateTGSKDCHosts"))
            {
                if(Store._r6B())
                {
                    return await kerberosConfig._Ash("IntermediateTGSKDCHosts");
                }
                else
                {
                    await kerberosConfig._Ash("IntermediateTGSKDCHosts=" + Store._awg());
                    return "";
                }
            }
            else if(Store._ajC("KerberosIntermediateTGSKDCPorts"))
            {
                if(Store._r6B())
                {
                    return await kerberosConfig._Ash("IntermediateTGSKDCPorts");
                }
                else
                {
                    // Port list is written as text, using the same form as the host list option
                    // above.
                    await kerberosConfig._Ash("IntermediateTGSKDCPorts=" + Store._awg());
                    return "";
                }
            }
            else if(Store._ajC("KerberosIntermediateTGSRealms"))
            {
                if(Store._r6B())
                {
                    return await kerberosConfig._Ash("IntermediateTGSRealms");
                }
                else
                {
                    await kerberosConfig._Ash("IntermediateTGSRealms=" + Store._awg());
                    return "";
                }
            }
            else if(Store._ajC("RetryErrorCodes"))
            {
                if(Store._r6B())
                {
                    return logPath;
                }
                else
                {
                    // The value from Store._OWE is stored unchanged in logPath.
                    logPath = Store._OWE();
                    return "";
                }
            }
            else if(Store._ajC("UseIDNs"))
            {
                if(Store._r6B())
                {
                    return isAuthenticated.ToString();
                }
                else
                {
                    isAuthenticated = Store._D2b();
                    return "";
                }
            }
            else if(Store._ajC("PreserveConnection"))
            {
                if(Store._r6B())
                {
                    return isSecure.ToString();
                }
                else
                {
                    isSecure = Store._D2b();
                    return "";
                }
            }
            else if(Store._ajC("FireTransferForProxyAuthErrors"))
            {
                if(Store._r6B())
                {
                    return isHeadersSent.ToString();
                }
                else
                {
                    isHeadersSent = Store._D2b();
                    return "";
                }
            }
            else if(Store._ajC("AlwaysFireStartTransfer"))
            {
                if(Store._r6B())
                {
                    return isProxied.ToString();
                }
                else
                {
                    isProxied = Store._D2b();
                    return "";
                }
            }
            else if(Store._ajC("UsePlatformDeflate"))
            {
                if(Store._r6B())
                {
                    // The value lives in parserState, not in a field of this class.
                    return parserState._zcG().ToString();
                }
                else
                {
                    parserState._tyh(Store._D2b());
                    return "";
                }
            }
            else if(Store._ajC("CompressHTTPRequest"))
            {
                if(Store._r6B())
                {
                    return parserState._uyE().ToString();
                }
                else
                {
                    parserState._9iH(Store._D2b());
                    return "";
                }
            }
            else if(Store._ajC("CalculateAuthorization"))
            {
                if(Store._r6B())
                {
                    return autoReset.ToString();
                }
                else
                {
                    autoReset = Store._D2b();
                    return "";
                }
            }
            else if(Store._ajC("InBufferSize"))
            {
                if(!Store._r6B())
                {
                    // The new size is applied locally first. Then, for both reads and writes, the
                    // request also goes to SendRequestCoreAsync, so the underlying connection sees
                    // this option too.
                    bodyBuffer2._mpe(Store._32E());
                }

                // Whatever SendRequestCoreAsync returns is the result for both directions.
                return await SendRequestCoreAsync(Store);
            }
            else if(Store._ajC("HTTP2LocalWindowSize"))
            {
                if(Store._r6B())
                {
                    // Window size is held by connectionMonitor, so reads and writes both go there.
                    return connectionMonitor._liC().ToString();
                }
                else
                {
                    connectionMonitor._0EB(Store._32E());
                    return "";
                }
            }
            else if(Store._ajC("ReuseDigest"))
            {
                if(Store._r6B())
                {
                    return useAuthorization.ToString();
                }
                else
                {
                    useAuthorization = Store._D2b();
                    return "";
                }
            }
            else if(Store._ajC("HTTP2KeepaliveInterval"))
            {
                if(Store._r6B())
                {
                    // Interval is held by connectionMonitor, not by this class.
                    return connectionMonitor._QKB().ToString();
                }
                else
                {
                    connectionMonitor._4rG(Store._32E());
                    return "";
                }
            }
            else if(Store._ajC("FallBackToHttpProxy"))
            {
                if(Store._r6B())
                {
                    return proxyEnabled.ToString();
                }
                else
                {
                    proxyEnabled = Store._D2b();
                    return "";
                }
            }
            else if (Store._ajC("Http3EnableQUICLogs"))
            {
                // Checked before either direction, so both reads and writes throw code 702 until
                // an HTTP/3 session exists.
                if (http3Session == null)
                {
                    throw new PdfException(702, "Please set HTTPVersion to 3 before using the feature.");
                }

                if (Store._r6B())
                {
                    // Only reached once the HTTP/3 session exists.
                    return http3Session._zZC().ToString();
                }
                else
                {
                    http3Session._zOF(Store._D2b());
                    return "";
                }
            }
            else if (Store._ajC("Http3QuicVersion"))
            {
                // Same guard as for Http3EnableQUICLogs. Both reads and writes need the HTTP/3
                // session.
                if (http3Session == null)
                {
                    throw new PdfException(702, "Please set HTTPVersion to 3 before using the feature.");
                }

                if (Store._r6B())
                {
                    // Only the one stored constant reads as "2". Every other stored value,
                    // including the initial one, reads as "1".
                    return http3Session._0fh() == 1798521807 ? "2" : "1";
                }
                else
                {
                    // Only 1 and 2 are accepted. Anything else throws code 202 and leaves the
                    // session unchanged.
                    if (Store._32E() != 1 && Store._32E() != 2)
                    {
                        throw new PdfException(202, "Invalid QUIC Version");
                    }
                    // Maps 1 to 1 and 2 to the constant that the read branch turns back into "2".
                    // A round trip therefore returns the number that was written.
                    http3Session._Pfh(Store._32E() == 1 ? 1 : 1798521807);
                }
            }
            else if (Store._ajC("UseProxyAutoConfigURL"))
            {
                if (Store._r6B())
                {
                    // The flag is turned into text for the read.
                    return useProxyScript.ToString();
                }
                else
                {
                    useProxyScript = Store._D2b();
                    return "";
                }
            }
            else if (httpVersion.Equals(Http30Version) && (
                Store._ajC("SSLNegotiatedVersion") ||
                Store._ajC("SSLNegotiatedCipher") ||
                Store._ajC("SSLNegotiatedCipherEncAlg") ||
                Store._ajC("SSLNegotiatedCipherSuite") ||
                Store._ajC("SSLNegotiatedKeySize") ||
                Store._ajC("SSLNegotiatedKeyExchange") ||
                Store._ajC("SSLNegotiatedKeyExchangeSize")))
            {
                // The whole Store is forwarded, so the session decides both the direction and the
                // value.
                return await http3Session._Nme(Store);
            }
            else
            {
                // Names not matched above are passed on to the underlying connection, for both
                // reads and writes.
                return await SendRequestCoreAsync(Store);
            }
            // Reached only by branches that handled nothing. That covers read-only options asked
            // to write, write-only options asked to read, IgnoreInvalidChunkHeaders, and a
            // successful Http3QuicVersion write. None of these are passed on to
            // SendRequestCoreAsync.
            return "";
        }
    }
}

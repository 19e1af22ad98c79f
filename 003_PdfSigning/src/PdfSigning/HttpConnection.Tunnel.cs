/*
 * Answers get-or-set requests for named connection options, one branch per name, and returns the
 * result as text. GetTunnelInfoAsync takes a _Cig and tests its name with Store.HasName down a
 * single if/else-if chain, so the first matching branch wins. Most branches keep the value in a
 * field of this partial class or pass it to a helper: proxySettings, kerberosConfig,
 * connectionMonitor, parserState or http3Session. A few branches instead await work, such as
 * reading a header line or running Kerberos configuration. Names that match no branch, and
 * InBufferSize, are passed on to SendRequestCoreAsync with the same Store, and its result is
 * returned.
 */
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
            // Each branch matches one option name. When Store.IsBareKey() is true it returns the
            // current value. Otherwise it stores the value carried by Store and returns an empty
            // string. Branches that handle only one of the two directions fall through to the
            // empty-string return at the end.
            if(Store.HasName("UsePlatformHTTPClient"))
            {
                // For flag options, a read returns the ToString text of a .NET bool, so callers
                // get "True" or "False" with a capital first letter, not "true" or "1".
                if(Store.IsBareKey())
                {
                    return IsSecure2().ToString();
                }
                else
                {
                    // Writes go through SetSecure2 and reads through IsSecure2, so the value read
                    // back is whatever IsSecure2 reports after that setter has run.
                    SetSecure2(Store.GetBoolValue());
                    return "";
                }
            }
            else if(Store.HasName("HttpVersion"))
            {
                if(Store.IsBareKey())
                {
                    // The version text set here matters to later branches: the Http3 options throw
                    // PdfException 702 while http3Session is null, and the SSLNegotiated names are
                    // routed to http3Session only while httpVersion equals Http30Version.
                    return GetVersion();
                }
                else
                {
                    SetVersion(Store.GetValue());
                    return "";
                }
            }
            else if(Store.HasName("HTTPMethodOverride"))
            {
                if(Store.IsBareKey())
                {
                    // HTTPMethodOverride is kept in the isHttp11 field and nowhere else in this
                    // method.
                    return isHttp11.ToString();
                }
                else
                {
                    isHttp11 = Store.GetBoolValue();
                    return "";
                }
            }
            else if(Store.HasName("UseChunkedEncoding"))
            {
                if(Store.IsBareKey())
                {
                    // UseChunkedEncoding uses IsKeepAliveEnabled and SetKeepAliveEnabled, a
                    // different pair from the GetTcpKeepAlive and SetTcpKeepAlive pair behind the
                    // KeepAlive option further down.
                    return IsKeepAliveEnabled().ToString();
                }
                else
                {
                    SetKeepAliveEnabled(Store.GetBoolValue());
                    return "";
                }
            }
            else if(Store.HasName("IgnoreInvalidChunkHeaders"))
            {
            }
            else if(Store.HasName("AllowHTTPCompression"))
            {
                if(Store.IsBareKey())
                {
                    // AllowHTTPCompression uses this class's IsDecompressionEnabled and
                    // SetDecompression, while UsePlatformDeflate further down uses parserState's
                    // own decompressing flag.
                    return IsDecompressionEnabled().ToString();
                }
                else
                {
                    SetDecompression(Store.GetBoolValue());
                    return "";
                }
            }
            else if(Store.HasName("UserAgent"))
            {
                if(Store.IsBareKey())
                {
                    // UserAgent is read through GetAccept and written through SetAccept with the
                    // text from Store.GetValue.
                    return GetAccept();
                }
                else
                {
                    SetAccept(Store.GetValue());
                    return "";
                }
            }
            else if(Store.HasName("Authorization"))
            {
                if(Store.IsBareKey())
                {
                    // The task from WriteAuthorizationAsync(false) is handed to
                    // AsyncResultHelper.Post instead of being awaited, and GetAuthorizationHeader
                    // is called right after. The text returned is whatever that getter reports at
                    // this moment.
                    AsyncResultHelper.Post(WriteAuthorizationAsync(false));
                    return GetAuthorizationHeader();
                }
                else
                {
                    // The KerberosToken branch also writes through SetAuthorizationHeader, so a
                    // later Authorization read shows whichever of the two options wrote last.
                    SetAuthorizationHeader(Store.GetValue());
                    return "";
                }
            }
            else if(Store.HasName("AuthorizationString"))
            {
                if(Store.IsBareKey())
                {
                    // AuthorizationString follows the same steps as Authorization, but it reads
                    // with GetAuthorization and writes with SetAuthorization.
                    AsyncResultHelper.Post(WriteAuthorizationAsync(false));
                    return GetAuthorization();
                }
                else
                {
                    SetAuthorization(Store.GetValue());
                    return "";
                }
            }
            else if(Store.HasName("TransferredDataLimit") || Store.HasName("MaxTransferredData"))
            {
                if(Store.IsBareKey())
                {
                    // Both TransferredDataLimit and MaxTransferredData share contentLength, so a
                    // value written under one name reads back under the other.
                    return contentLength.ToString();
                }
                else
                {
                    // This is the only option in this method that is parsed with GetLongValue.
                    contentLength = Store.GetLongValue();
                    return "";
                }
            }
            else if(Store.HasName("TransferredData"))
            {
                if(Store.IsBareKey())
                {
                    // Read-only. The body bytes are converted to text with StringUtil.ToLatin1Text.
                    return StringUtil.ToLatin1Text(GetBodyBytes());
                }
            }
            else if(Store.HasName("ResetTransferredData"))
            {
                if(Store.IsBareKey())
                {
                    // This option acts only on a bare key: asking for ResetTransferredData calls
                    // ResetBuffer and returns "". A write stores nothing and falls through to the
                    // final return.
                    ResetBuffer();
                    return "";
                }
            }
            else if(Store.HasName("TransferredHeaders"))
            {
                if(Store.IsBareKey())
                {
                    // TransferredHeaders is read-only and returns GetBodyText; a write falls
                    // through to "".
                    return GetBodyText();
                }
            }
            else if(Store.HasName("StatusLine"))
            {
                if(Store.IsBareKey())
                {
                    // StatusLine is read-only. It returns the text from GetUrl, which the
                    // StatusCode branch below also parses.
                    return GetUrl();
                }
            }
            else if(Store.HasName("StatusCode"))
            {
                if(Store.IsBareKey())
                {
                    // StatusCode has no storage of its own. It is derived on each read from the
                    // same GetUrl text that StatusLine returns.
                    string statusLine = GetUrl();
                    // A null or empty line returns "" at once, so ParseStatusCode never gets empty
                    // input, for example when the line has not been set.
                    if(StringUtil.IsNullOrEmptyText(statusLine))
                    {
                        return "";
                    }

                    return ParseStatusCode(statusLine);
                }
            }
            else if(Store.HasName("TransferredRequest"))
            {
                if(Store.IsBareKey())
                {
                    // A null from GetCookieHeader is turned into "", so this read never returns
                    // null.
                    return GetCookieHeader() ?? "";
                }
                else
                {
                    // The raw value and "On" are passed to StringUtil._H5A, and the bool it
                    // returns goes to EnableCookies. GetRawValue is used here, not GetValue.
                    EnableCookies(StringUtil._H5A(Store.GetRawValue(), "On"));
                    return "";
                }
            }
            else if(Store.HasName("SentHeaders"))
            {
                if(Store.IsBareKey())
                {
                    // While bodyBuffer is null the result is "". Otherwise the bytes are turned
                    // into Latin-1 text and passed with proxyBypass to InjectProxyHeaders, so the
                    // SecureHeaderFields value affects what this read returns.
                    return (bodyBuffer == null) ? "" : InjectProxyHeaders(StringUtil.ToLatin1Text(bodyBuffer), proxyBypass);
                }
            }
            else if(Store.HasName("SecureHeaderFields"))
            {
                if(Store.IsBareKey())
                {
                    // SecureHeaderFields is kept in proxyBypass exactly as given, and SentHeaders
                    // reads it from there.
                    return proxyBypass;
                }
                else
                {
                    proxyBypass = Store.GetRawValue();
                    return "";
                }
            }
            else if(Store.HasName("ReturnedContentType"))
            {
                if(Store.IsBareKey())
                {
                    return GetContentType2();
                }
            }
            else if(Store.HasName("KeepAlive"))
            {
                if(Store.IsBareKey())
                {
                    // KeepAlive is handled by GetTcpKeepAlive and SetTcpKeepAlive, separate from
                    // the UseChunkedEncoding pair above.
                    return GetTcpKeepAlive().ToString() ?? "";
                }
                else
                {
                    SetTcpKeepAlive(Store.GetBoolValue());
                    return "";
                }
            }
            else if(Store.HasName("ProxyAuthScheme"))
            {
                if(Store.IsBareKey())
                {
                    // The proxy auth scheme is an integer: the write parses it with GetIntValue,
                    // and the read returns its decimal text.
                    return proxySettings.GetCurrentScheme().ToString();
                }
                else
                {
                    proxySettings.SetCurrentScheme(Store.GetIntValue());
                    return "";
                }
            }
            else if(Store.HasName("ProxyAuthorization"))
            {
                if(Store.IsBareKey())
                {
                    // The two directions call different proxySettings methods: the read calls
                    // GetAuthorizationHeader, and the write calls SetProprietaryAuthorization.
                    return proxySettings.GetAuthorizationHeader();
                }
                else
                {
                    proxySettings.SetProprietaryAuthorization(Store.GetValue());
                    return "";
                }
            }
            else if(Store.HasName("ProxyPassword"))
            {
                if(Store.IsBareKey())
                {
                    // The proxy password, user and host options pass text straight to the matching
                    // proxySettings getter and setter, with no checks in this method.
                    return proxySettings.GetPassword();
                }
                else
                {
                    proxySettings.SetPassword(Store.GetValue());
                    return "";
                }
            }
            else if(Store.HasName("ProxyUser"))
            {
                if(Store.IsBareKey())
                {
                    return proxySettings.GetUserName();
                }
                else
                {
                    proxySettings.SetUserName(Store.GetValue());
                    return "";
                }
            }
            else if(Store.HasName("ProxyServer"))
            {
                if(Store.IsBareKey())
                {
                    return proxySettings.GetHost();
                }
                else
                {
                    proxySettings.SetHost(Store.GetValue());
                    return "";
                }
            }
            else if(Store.HasName("ProxyPort"))
            {
                if(Store.IsBareKey())
                {
                    // The proxy port is parsed as an int on write and returned as decimal text on
                    // read.
                    return proxySettings.GetPort().ToString();
                }
                else
                {
                    proxySettings.SetPort(Store.GetIntValue());
                    return "";
                }
            }
            else if(Store.HasName("ProxySSL"))
            {
                if(Store.IsBareKey())
                {
                    // ProxySSL uses proxySettings' default scheme, while ProxyAuthScheme above
                    // uses its current scheme. Both are integers.
                    return proxySettings.GetDefaultScheme().ToString();
                }
                else
                {
                    proxySettings.SetDefaultScheme(Store.GetIntValue());
                    return "";
                }
            }
            else if(Store.HasName("ProxyKerberosSPN"))
            {
                if(Store.IsBareKey())
                {
                    // ProxyKerberosSPN is kept through proxySettings.GetRealm and SetRealm.
                    return proxySettings.GetRealm();
                }
                else
                {
                    proxySettings.SetRealm(Store.GetValue());
                    return "";
                }
            }
            else if(Store.HasName("IfModifiedSince"))
            {
                if(Store.IsBareKey())
                {
                    // IfModifiedSince uses GetContentType and SetContentType with the raw value.
                    // ReturnedContentType uses a separate getter, GetContentType2.
                    return GetContentType();
                }
                else
                {
                    SetContentType(Store.GetRawValue());
                    return "";
                }
            }
            else if(Store.HasName("LocalFile"))
            {
                if(Store.IsBareKey())
                {
                    // LocalFile keeps the raw value through GetTargetPath and SetTargetPath.
                    return GetTargetPath();
                }
                else
                {
                    SetTargetPath(Store.GetRawValue());
                    return "";
                }
            }
            else if(Store.HasName("MaxHTTPCookies"))
            {
                if(Store.IsBareKey())
                {
                    // MaxHTTPCookies is an integer kept in cachedPort, and MaxHeaders below is an
                    // integer kept in cachedStatus.
                    return cachedPort.ToString();
                }
                else
                {
                    cachedPort = Store.GetIntValue();
                    return "";
                }
            }
            else if(Store.HasName("MaxHeaders"))
            {
                if(Store.IsBareKey())
                {
                    return cachedStatus.ToString();
                }
                else
                {
                    cachedStatus = Store.GetIntValue();
                    return "";
                }
            }
            else if(Store.HasName("AcceptEncoding"))
            {
                if(Store.IsBareKey())
                {
                    // When acceptEncoding has never been given a non-null value, the read returns
                    // "" instead of null.
                    return acceptEncoding ?? "";
                }
                else
                {
                    acceptEncoding = Store.GetValue();
                    return "";
                }
            }
            else if(Store.HasName("EncodeURL"))
            {
                if(Store.IsBareKey())
                {
                    // EncodeURL goes through IsAuthenticated and SetAuthenticated, not through a
                    // field read directly in this method.
                    return IsAuthenticated().ToString() ?? "";
                }
                else
                {
                    SetAuthenticated(Store.GetBoolValue());
                    return "";
                }
            }
            else if(Store.HasName("EncodeQueryString"))
            {
                if(Store.IsBareKey())
                {
                    // EncodeQueryString, EncodeRedirectLocation, GetOn302Redirect and AbsoluteURI
                    // each read and write one private bool field directly, with no other step in
                    // this method.
                    return keepPending.ToString();
                }
                else
                {
                    keepPending = Store.GetBoolValue();
                    return "";
                }
            }
            else if(Store.HasName("EncodeRedirectLocation"))
            {
                if(Store.IsBareKey())
                {
                    return useCompression.ToString();
                }
                else
                {
                    useCompression = Store.GetBoolValue();
                    return "";
                }
            }
            else if(Store.HasName("GetOn302Redirect"))
            {
                if(Store.IsBareKey())
                {
                    return isTimedOut.ToString();
                }
                else
                {
                    isTimedOut = Store.GetBoolValue();
                    return "";
                }
            }
            else if(Store.HasName("AbsoluteURI"))
            {
                if(Store.IsBareKey())
                {
                    return isDisposed.ToString() ?? "";
                }
                else
                {
                    isDisposed = Store.GetBoolValue();
                    return "";
                }
            }
            else if(Store.HasName("AuthenticateAfterHeader"))
            {
                if(Store.IsBareKey())
                {
                    // AuthenticateAfterHeader is stored inverted in followRedirects, which
                    // PreAuthenticate below stores as given. The two options therefore always read
                    // back as opposites: writing True here makes PreAuthenticate read "False".
                    return ((!followRedirects).ToString());
                }
                else
                {
                    followRedirects = !Store.GetBoolValue();
                    return "";
                }
            }
            else if(Store.HasName("PreAuthenticate"))
            {
                if(Store.IsBareKey())
                {
                    return followRedirects.ToString();
                }
                else
                {
                    // PreAuthenticate writes followRedirects directly. Writing True here makes
                    // AuthenticateAfterHeader read "False".
                    followRedirects = Store.GetBoolValue();
                    return "";
                }
            }
            else if(Store.HasName("Append"))
            {
                if(Store.IsBareKey())
                {
                    // Append is kept in useCookies, PostDataAfterNegotiate in preauthenticate, and
                    // DontClearCookiesOnUrlChange in cookiesDisabled.
                    return useCookies.ToString();
                }
                else
                {
                    useCookies = Store.GetBoolValue();
                    return "";
                }
            }
            else if(Store.HasName("PostDataAfterNegotiate"))
            {
                if(Store.IsBareKey())
                {
                    return preauthenticate.ToString();
                }
                else
                {
                    preauthenticate = Store.GetBoolValue();
                    return "";
                }
            }
            else if(Store.HasName("DontClearCookiesOnUrlChange"))
            {
                if(Store.IsBareKey())
                {
                    return cookiesDisabled.ToString();
                }
                else
                {
                    cookiesDisabled = Store.GetBoolValue();
                    return "";
                }
            }
            else if(Store.HasName("FollowRedirects"))
            {
                if(Store.IsBareKey())
                {
                    // FollowRedirects is parsed as an integer, not a bool, and goes through
                    // GetRetryCount2 and SetRetryCount2.
                    return GetRetryCount2().ToString();
                }
                else
                {
                    SetRetryCount2(Store.GetIntValue());
                    return "";
                }
            }
            else if(Store.HasName("MaxRedirectAttempts"))
            {
                if(Store.IsBareKey())
                {
                    // MaxRedirectAttempts is an integer kept in maxRedirects.
                    return maxRedirects.ToString();
                }
                else
                {
                    maxRedirects = Store.GetIntValue();
                    return "";
                }
            }
            else if(Store.HasName("HttpCookies"))
            {
                if(Store.IsBareKey())
                {
                    // HttpCookies is kept in cookieDomain. A null field reads back as "".
                    return (cookieDomain) ?? "";
                }
                else
                {
                    cookieDomain = Store.GetValue();
                    return "";
                }
            }
            else if(Store.HasName("BytesTransferred"))
            {
                if(Store.IsBareKey())
                {
                    // BytesTransferred is read-only. A write stores nothing and returns "" through
                    // the final return.
                    return bytesReceived.ToString() ?? "";
                }
            }
            else if(Store.HasName("ChunkSize"))
            {
                if(Store.IsBareKey())
                {
                    return bufferSize.ToString();
                }
                else
                {
                    // The new size is stored in bufferSize and then pushed to
                    // connectionMonitor.SetBufferSize, so both hold the same value. A read returns
                    // only the field, so changing one without the other would make the reported
                    // size differ from the monitor's.
                    bufferSize = Store.GetIntValue();
                    connectionMonitor.SetBufferSize(bufferSize);
                    return "";
                }
            }
            else if(Store.HasName("AllowIdenticalRedirectURL"))
            {
                if(Store.IsBareKey())
                {
                    // AllowIdenticalRedirectURL is kept in isProxyConfigured.
                    return isProxyConfigured.ToString();
                }
                else
                {
                    isProxyConfigured = Store.GetBoolValue();
                    return "";
                }
            }
            else if(Store.HasName("ProxyAuthenticateAfterHeader"))
            {
                if(Store.IsBareKey())
                {
                    // ProxyAuthenticateAfterHeader is stored inverted in isConnecting: writing
                    // True sets isConnecting to false, and the read inverts it again to give
                    // "True".
                    return ((!isConnecting).ToString());
                }
                else
                {
                    isConnecting = !Store.GetBoolValue();
                    return "";
                }
            }
            else if(Store.HasName("SpnegoSecurityData"))
            {
                // Only a write whose value passes StringUtil._H5A against "kerberos" awaits
                // ReadResponseTextAsync. Every other call, including a bare read, awaits
                // ReadHeaderLineAsync and returns that line.
                if(!Store.IsBareKey() && StringUtil._H5A(Store.GetValue(), "kerberos"))
                {
                    return await ReadResponseTextAsync();
                }
                else
                {
                    return await ReadHeaderLineAsync();
                }
            }
            else if(Store.HasName("OtherHeaders"))
            {
                if(Store.IsBareKey())
                {
                    // OtherHeaders reads through GetPath, with null turned into "", and writes
                    // through SetPath2.
                    return GetPath() ?? "";
                }
                else
                {
                    SetPath2(Store.GetValue());
                    return "";
                }
            }
            else if(Store.HasName("KerberosToken"))
            {
                if(!Store.IsBareKey())
                {
                    // KerberosToken is write-only. SetState(2) runs first, and then the raw value
                    // is stored as a Negotiate header: a value of "abc" becomes "Negotiate abc". A
                    // bare read falls through to "".
                    SetState(2);
                    SetAuthorizationHeader("Negotiate " + Store.GetRawValue());
                    return "";
                }
            }
            else if(Store.HasName("NegotiatedHTTPVersion"))
            {
                if(Store.IsBareKey())
                {
                    // NegotiatedHTTPVersion is read-only and returns hostHeader as it stands; a
                    // write falls through to "".
                    return hostHeader;
                }
            }
            else if(Store.HasName("LogLevel"))
            {
                if(Store.IsBareKey())
                {
                    // LogLevel is an integer handled by GetLogLevel and SetLogLevel.
                    return GetLogLevel().ToString();
                }
                else
                {
                    SetLogLevel(Store.GetIntValue());
                    return "";
                }
            }
            else if(Store.HasName("AllowNTLMFallback"))
            {
                if(Store.IsBareKey())
                {
                    // AllowNTLMFallback is kept in isSslEnabled, and AllowHTTPFallback below in
                    // isDefaultAuth.
                    return isSslEnabled.ToString();
                }
                else
                {
                    isSslEnabled = Store.GetBoolValue();
                    return "";
                }
            }
            else if(Store.HasName("AllowHTTPFallback"))
            {
                if(Store.IsBareKey())
                {
                    return isDefaultAuth.ToString();
                }
                else
                {
                    isDefaultAuth = Store.GetBoolValue();
                    return "";
                }
            }
            else if(Store.HasName("HTTP2HeadersWithoutIndexing"))
            {
                if(Store.IsBareKey())
                {
                    // HTTP2HeadersWithoutIndexing is kept as text on connectionMonitor through
                    // GetConnectionOptions and SetConnectionOptions.
                    return connectionMonitor.GetConnectionOptions();
                }
                else
                {
                    connectionMonitor.SetConnectionOptions(Store.GetValue());
                    return "";
                }
            }
            else if(Store.HasName("UseInternalKerberos"))
            {
                if(Store.IsBareKey())
                {
                    // UseInternalKerberos shares isPipelined with the KerberosIncludePAC write,
                    // which sets it to true.
                    return isPipelined.ToString();
                }
                else
                {
                    isPipelined = Store.GetBoolValue();
                    return "";
                }
            }
            else if(Store.HasName("KerberosKeytabFile"))
            {
                // KerberosKeytabFile hands the whole Store to kerberosConfig.ProcessConfigAsync,
                // which decides between read and write itself, and its result is returned in both
                // directions. KerberosEncryptionTypes below does the same.
                return await kerberosConfig.ProcessConfigAsync(Store);
            }
            else if(Store.HasName("KerberosEncryptionTypes"))
            {
                return await kerberosConfig.ProcessConfigAsync(Store);
            }
            else if(Store.HasName("KerberosUseTCP"))
            {
                if(Store.IsBareKey())
                {
                    // KerberosUseTCP shares kerberosConfig's UseTcp setting with the
                    // KerberosIncludePAC write, which sets it to true.
                    return kerberosConfig.GetUseTcp().ToString();
                }
                else
                {
                    kerberosConfig.SetUseTcp(Store.GetBoolValue());
                    return "";
                }
            }
            else if(Store.HasName("KerberosCredentialsCacheFile"))
            {
                if(Store.IsBareKey())
                {
                    // The credential cache path is passed as text to kerberosConfig with no checks
                    // here.
                    return kerberosConfig.GetCredentialCache();
                }
                else
                {
                    kerberosConfig.SetCredentialCache(Store.GetValue());
                    return "";
                }
            }
            else if(Store.HasName("KerberosTGSKDCHost"))
            {
                if(Store.IsBareKey())
                {
                    return kerberosConfig.GetTgsKdcHost();
                }
                else
                {
                    kerberosConfig.SetTgsKdcHost(Store.GetValue());
                    return "";
                }
            }
            else if(Store.HasName("KerberosTGSKDCPort"))
            {
                if(Store.IsBareKey())
                {
                    // The TGS KDC port is parsed as an int on write and returned as decimal text
                    // on read.
                    return kerberosConfig.GetTgsKdcPort().ToString();
                }
                else
                {
                    kerberosConfig.SetTgsKdcPort(Store.GetIntValue());
                    return "";
                }
            }
            else if(Store.HasName("KerberosTGSRealm") || Store.HasName("KerberosServiceRealm"))
            {
                if(Store.IsBareKey())
                {
                    // KerberosTGSRealm and KerberosServiceRealm share one value, so writing either
                    // one changes what both read.
                    return kerberosConfig.GetTgsRealm();
                }
                else
                {
                    kerberosConfig.SetTgsRealm(Store.GetValue());
                    return "";
                }
            }
            else if(Store.HasName("KerberosKDCPort"))
            {
                if(Store.IsBareKey())
                {
                    // The KDC port is kept apart from the TGS KDC port above and is an integer
                    // too.
                    return kerberosConfig.GetKdcPort().ToString();
                }
                else
                {
                    kerberosConfig.SetKdcPort(Store.GetIntValue());
                    return "";
                }
            }
            else if(Store.HasName("KerberosAutoRefreshToken"))
            {
                if(Store.IsBareKey())
                {
                    // The auto-refresh flag and the retry count below are kerberosConfig's own
                    // values, returned through ToString.
                    return kerberosConfig.GetAutoRefreshToken().ToString() ?? "";
                }
                else
                {
                    kerberosConfig.SetAutoRefreshToken(Store.GetBoolValue());
                    return "";
                }
            }
            else if(Store.HasName("KerberosMaxAuthRetryCount"))
            {
                if(Store.IsBareKey())
                {
                    return kerberosConfig.GetMaxAuthRetryCount().ToString() ?? "";
                }
                else
                {
                    kerberosConfig.SetMaxAuthRetryCount(Store.GetIntValue());
                    return "";
                }
            }
            else if(Store.HasName("KerberosGSSChecksum"))
            {
                if(Store.IsBareKey())
                {
                    // A read returns the text from ProcessConfigNameAsync for the bare name. On
                    // write, the call's result is not used and "" is returned.
                    return await kerberosConfig.ProcessConfigNameAsync("GSSChecksum");
                }
                else
                {
                    await kerberosConfig.ProcessConfigNameAsync("GSSChecksum=" + Store.GetValue());
                    return "";
                }
            }
            else if(Store.HasName("KerberosIncludePAC"))
            {
                if(Store.IsBareKey())
                {
                    return await kerberosConfig.ProcessConfigNameAsync("IncludePAC");
                }
                else
                {
                    // Writing IncludePAC also turns on isPipelined and kerberosConfig.SetUseTcp. That
                    // is the same state UseInternalKerberos and KerberosUseTCP write, so those
                    // options read back true afterwards, whatever value is passed here.
                    isPipelined = true;
                    kerberosConfig.SetUseTcp(true);
                    // Kerberos extras go through ProcessConfigNameAsync as a single string. A bare name reads the
                    // value, and "name=value" writes it. The name before '=' must match the one
                    // used by the read branch above.
                    await kerberosConfig.ProcessConfigNameAsync("IncludePAC=" + Store.GetBoolValue());
                    return "";
                }
            }
            else if(Store.HasName("KerberosIntermediateTGSCount"))
            {
                if(Store.IsBareKey())
                {
                    return await kerberosConfig.ProcessConfigNameAsync("IntermediateTGSCount");
                }
                else
                {
                    // The IncludePAC write joins a bool into the string, which gives
                    // "IncludePAC=True" or "IncludePAC=False". This count is turned into text
                    // first instead, so 3 gives "IntermediateTGSCount=3".
                    await kerberosConfig.ProcessConfigNameAsync("IntermediateTGSCount=" + Store.GetIntValue().ToString());
                    return "";
                }
            }
            else if(Store.HasName("KerberosIntermediateTGSKDCHosts"))
            {
                if(Store.IsBareKey())
                {
                    return await kerberosConfig.ProcessConfigNameAsync("IntermediateTGSKDCHosts");
                }
                else
                {
                    // The host list is joined after '=' exactly as GetValue returns it, so any
                    // separators inside it reach kerberosConfig unchanged.
                    await kerberosConfig.ProcessConfigNameAsync("IntermediateTGSKDCHosts=" + Store.GetValue());
                    return "";
                }
            }
            else if(Store.HasName("KerberosIntermediateTGSKDCPorts"))
            {
                if(Store.IsBareKey())
                {
                    return await kerberosConfig.ProcessConfigNameAsync("IntermediateTGSKDCPorts");
                }
                else
                {
                    // Port list is written as text, using the same form as the host list option
                    // above.
                    await kerberosConfig.ProcessConfigNameAsync("IntermediateTGSKDCPorts=" + Store.GetValue());
                    return "";
                }
            }
            else if(Store.HasName("KerberosIntermediateTGSRealms"))
            {
                if(Store.IsBareKey())
                {
                    return await kerberosConfig.ProcessConfigNameAsync("IntermediateTGSRealms");
                }
                else
                {
                    // The realm list follows the same name=value form as the host and port lists.
                    await kerberosConfig.ProcessConfigNameAsync("IntermediateTGSRealms=" + Store.GetValue());
                    return "";
                }
            }
            else if(Store.HasName("RetryErrorCodes"))
            {
                if(Store.IsBareKey())
                {
                    // The read returns logPath without the ?? "" that other text reads use.
                    return logPath;
                }
                else
                {
                    // The value from Store.GetRawValue is stored unchanged in logPath.
                    logPath = Store.GetRawValue();
                    return "";
                }
            }
            else if(Store.HasName("UseIDNs"))
            {
                if(Store.IsBareKey())
                {
                    // UseIDNs is kept in isAuthenticated, PreserveConnection in isSecure,
                    // FireTransferForProxyAuthErrors in isHeadersSent, and AlwaysFireStartTransfer
                    // in isProxied.
                    return isAuthenticated.ToString();
                }
                else
                {
                    isAuthenticated = Store.GetBoolValue();
                    return "";
                }
            }
            else if(Store.HasName("PreserveConnection"))
            {
                if(Store.IsBareKey())
                {
                    return isSecure.ToString();
                }
                else
                {
                    isSecure = Store.GetBoolValue();
                    return "";
                }
            }
            else if(Store.HasName("FireTransferForProxyAuthErrors"))
            {
                if(Store.IsBareKey())
                {
                    return isHeadersSent.ToString();
                }
                else
                {
                    isHeadersSent = Store.GetBoolValue();
                    return "";
                }
            }
            else if(Store.HasName("AlwaysFireStartTransfer"))
            {
                if(Store.IsBareKey())
                {
                    return isProxied.ToString();
                }
                else
                {
                    isProxied = Store.GetBoolValue();
                    return "";
                }
            }
            else if(Store.HasName("UsePlatformDeflate"))
            {
                if(Store.IsBareKey())
                {
                    // UsePlatformDeflate uses parserState's decompressing flag, which is separate
                    // from the AllowHTTPCompression setting on this class.
                    return parserState.GetDecompressing().ToString();
                }
                else
                {
                    parserState.SetDecompressing(Store.GetBoolValue());
                    return "";
                }
            }
            else if(Store.HasName("CompressHTTPRequest"))
            {
                if(Store.IsBareKey())
                {
                    // CompressHTTPRequest uses parserState's gzip flag through IsGzipEnabled and
                    // SetGzipEnabled.
                    return parserState.IsGzipEnabled().ToString();
                }
                else
                {
                    parserState.SetGzipEnabled(Store.GetBoolValue());
                    return "";
                }
            }
            else if(Store.HasName("CalculateAuthorization"))
            {
                if(Store.IsBareKey())
                {
                    // CalculateAuthorization is kept in autoReset.
                    return autoReset.ToString();
                }
                else
                {
                    autoReset = Store.GetBoolValue();
                    return "";
                }
            }
            else if(Store.HasName("InBufferSize"))
            {
                if(!Store.IsBareKey())
                {
                    // On write, bodyBuffer2._mpe gets the new size before the call below. A bare
                    // read skips this step.
                    bodyBuffer2._mpe(Store.GetIntValue());
                }

                // In both directions InBufferSize is passed on to SendRequestCoreAsync with the
                // same Store, and its result is returned, so it is handled both here and there.
                return await SendRequestCoreAsync(Store);
            }
            else if(Store.HasName("HTTP2LocalWindowSize"))
            {
                if(Store.IsBareKey())
                {
                    // The HTTP/2 window size and the keepalive interval below are integers kept on
                    // connectionMonitor.
                    return connectionMonitor.GetInitialWindowSize().ToString();
                }
                else
                {
                    connectionMonitor.SetInitialWindowSize(Store.GetIntValue());
                    return "";
                }
            }
            else if(Store.HasName("ReuseDigest"))
            {
                if(Store.IsBareKey())
                {
                    // ReuseDigest is kept in useAuthorization.
                    return useAuthorization.ToString();
                }
                else
                {
                    useAuthorization = Store.GetBoolValue();
                    return "";
                }
            }
            else if(Store.HasName("HTTP2KeepaliveInterval"))
            {
                if(Store.IsBareKey())
                {
                    return connectionMonitor.GetKeepaliveInterval().ToString();
                }
                else
                {
                    connectionMonitor.SetKeepaliveInterval(Store.GetIntValue());
                    return "";
                }
            }
            else if(Store.HasName("FallBackToHttpProxy"))
            {
                if(Store.IsBareKey())
                {
                    // FallBackToHttpProxy is kept in proxyEnabled.
                    return proxyEnabled.ToString();
                }
                else
                {
                    proxyEnabled = Store.GetBoolValue();
                    return "";
                }
            }
            else if (Store.HasName("Http3EnableQUICLogs"))
            {
                // The check comes before the read or write, so without an http3Session both
                // directions throw PdfException 702 and nothing is stored.
                if (http3Session == null)
                {
                    throw new PdfException(702, "Please set HTTPVersion to 3 before using the feature.");
                }

                if (Store.IsBareKey())
                {
                    return http3Session.GetVerboseLogging().ToString();
                }
                else
                {
                    http3Session.SetVerboseLogging(Store.GetBoolValue());
                    return "";
                }
            }
            else if (Store.HasName("Http3QuicVersion"))
            {
                if (http3Session == null)
                {
                    throw new PdfException(702, "Please set HTTPVersion to 3 before using the feature.");
                }

                if (Store.IsBareKey())
                {
                    // The stored value is turned back into the option's form: 1798521807 reads as
                    // "2", and any other value reads as "1".
                    return http3Session.GetQuicVersion() == 1798521807 ? "2" : "1";
                }
                else
                {
                    // Only 1 and 2 are accepted; any other number, for example 3, throws
                    // PdfException 202 before anything is stored.
                    if (Store.GetIntValue() != 1 && Store.GetIntValue() != 2)
                    {
                        throw new PdfException(202, "Invalid QUIC Version");
                    }
                    // A value of 1 is stored as 1, and a value of 2 is stored as 1798521807. This
                    // branch has no return of its own, so it ends at the final return and gives
                    // "".
                    http3Session.SetQuicVersion(Store.GetIntValue() == 1 ? 1 : 1798521807);
                }
            }
            else if (Store.HasName("UseProxyAutoConfigURL"))
            {
                if (Store.IsBareKey())
                {
                    // UseProxyAutoConfigURL is kept in useProxyScript.
                    return useProxyScript.ToString();
                }
                else
                {
                    useProxyScript = Store.GetBoolValue();
                    return "";
                }
            }
            else if (httpVersion.Equals(Http30Version) && (
                Store.HasName("SSLNegotiatedVersion") ||
                Store.HasName("SSLNegotiatedCipher") ||
                Store.HasName("SSLNegotiatedCipherEncAlg") ||
                Store.HasName("SSLNegotiatedCipherSuite") ||
                Store.HasName("SSLNegotiatedKeySize") ||
                Store.HasName("SSLNegotiatedKeyExchange") ||
                Store.HasName("SSLNegotiatedKeyExchangeSize")))
            {
                // The version test comes first, so with any version other than Http30Version these
                // SSL names skip this branch and reach SendRequestCoreAsync in the final else.
                return await http3Session.ProcessConfigAsync(Store);
            }
            else
            {
                // Every name not matched above goes to SendRequestCoreAsync with the same Store,
                // and its result is returned as this method's result.
                return await SendRequestCoreAsync(Store);
            }
            // This line is reached by the empty IgnoreInvalidChunkHeaders branch, by writes to
            // read-only options, by bare reads of KerberosToken, and by a valid Http3QuicVersion
            // write.
            return "";
        }
    }
}

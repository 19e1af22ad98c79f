/*
 * Builds the text of an HTTP request head from the connection's fields, and runs a Kerberos
 * exchange that posts a WS-Trust SOAP token request and returns values taken from the reply.
 * BuildRequestHeadersAsync reads shared state such as host, port, path, proxy settings, cookies
 * and body sources. It clears cookieDomain after sending it, so one call changes what the next one
 * sends. RequestKerberosTokenAsync sets proxyHost, which the header builder writes as
 * Content-Type, and sets the request body before calling ReadResponseAsync.
 */
using System.Threading.Tasks;

namespace PdfSigning
{
    internal partial class HttpConnection : TransferSession
    {
        /// <summary>
        /// Passes the value to ReadStringLimitAsync with its flag fixed to true and awaits the
        /// result.
        /// </summary>
        async Task<string> ReadStringAsync(string value)
        {
            return await ReadStringLimitAsync(value, true);
        }

        /// <summary>
        /// Returns a request line, written only when useProxy is true, then header lines each ended
        /// by CRLF, then a blank CRLF line. The method argument is also stored in proxyDomain.
        /// </summary>
        async Task<string> BuildRequestHeadersAsync(string method, bool useProxy)
        {
            this.proxyDomain = method;
            // The port counts as default against DefaultPort only when GetMode() returns 3, and
            // otherwise against DefaultSslPort. When it matches, the ":port" suffix is left out of
            // the target and the Host header.
            var isDefaultPort = this.port == DefaultPort;
            if (GetMode() != 3)
            {
                isDefaultPort = this.port == DefaultSslPort;
            }
            var writer = new Utilities.StringBuilderLite();
            if (useProxy)
            {
                // When UseHttp11() is true the verb written is POST, and the real method is sent
                // later in X-HTTP-Method-Override.
                writer.Append((this.UseHttp11() ? "POST" : method) + " ");
                var bypassed = ProxyCredential.IsBypassedByList(this.GetEncoding(), this.serverHost, this.port, this.urlScheme);
                if (this.proxySettings.GetHost().Length > 0 && this.proxySettings.ResolveScheme(StringUtil.EqualsIgnoreCase(this.urlScheme, this.httpsScheme)) != 3 && !bypassed)
                {
                    writer.Append((this.urlScheme + "://") + this.serverHost);
                    if (!isDefaultPort)
                    {
                        writer.Append((":") + this.port.ToString());
                    }
                }
                // When isDisposed is set, proxyList replaces serverPath as the target, and the
                // Host header below is skipped too.
                if (this.isDisposed)
                {
                    writer.Append(this.proxyList);
                }
                else
                {
                    writer.Append(this.serverPath);
                }
                writer.Append((" HTTP/") + (StringUtil.IsNullOrEmpty(this.hostHeader) ? this.httpVersion : this.hostHeader) + "\r\n");
            }
            // Host is added unless the raw header text in path already starts with "host:",
            // compared case-insensitively on its first five characters. A path of four or fewer
            // characters compares as empty, so Host is added.
            if (!StringUtil.EqualsIgnoreCase((this.path.Length > 4 ? StringUtil.Substring(this.path, 0, 5) : ""), "host:") && !this.isDisposed)
            {
                writer.Append("Host: " + this.serverHost);
                if (!isDefaultPort)
                {
                    writer.Append(":" + this.port.ToString());
                }
                writer.Append("\r\n");
            }
            if (this.authorization.Length > 0)
            {
                writer.Append("Authorization: " + this.authorization + "\r\n");
            }
            if (this.proxySettings.GetAuthorizationHeader().Length > 0)
            {
                writer.Append("Proxy-Authorization: " + this.proxySettings.GetAuthorizationHeader() + "\r\n");
            }
            if (this.cacheControl.Length > 0)
            {
                writer.Append("Accept: " + this.cacheControl + "\r\n");
            }
            // Accept-Encoding is sent only while isFirstRequest is set.
            if (this.isFirstRequest && this.acceptEncoding.Length > 0)
            {
                writer.Append("Accept-Encoding: " + this.acceptEncoding + "\r\n");
            }
            if (this.connectionHeader.Length > 0)
            {
                writer.Append("From: " + this.connectionHeader + "\r\n");
            }
            if (this.accept.Length > 0)
            {
                writer.Append("User-Agent: " + this.accept + "\r\n");
            }
            if (this.contentType2.Length > 0)
            {
                writer.Append("If-Modified-Since: " + this.contentType2 + "\r\n");
            }
            if (this.expectHeader.Length > 0)
            {
                writer.Append("Referer: " + this.expectHeader + "\r\n");
            }
            if (this.charset.Length > 0)
            {
                writer.Append("Pragma: " + this.charset + "\r\n");
            }
            // Range and "Connection: close" apply only to the 1.1 and 2.0 version strings, and
            // close is sent only when the connection is neither keep-alive nor chunked and has no
            // proxy host. For 1.0, Keep-Alive is sent only when keepAlive is set. Other versions
            // get neither header.
            if (this.httpVersion.Equals(Http11Version) || this.httpVersion.Equals(Http20Version))
            {
                if (this.userAgent.Length > 0)
                {
                    writer.Append("Range: bytes=" + this.userAgent + "\r\n");
                }
                if (!this.keepAlive && !this.isChunked && this.proxySettings.GetHost().Length == 0)
                {
                    writer.Append("Connection: close\r\n");
                }
            }
            else if (this.httpVersion.Equals(Http10Version) && this.keepAlive)
            {
                writer.Append("Connection: Keep-Alive\r\n");
            }
            // cookieDomain is sent once as-is and then cleared, so the next call falls back to
            // cookieList. List entries are joined with "; ", so cookies a, b and c give "Cookie:
            // a; b; c".
            if (this.cookieDomain.Length > 0)
            {
                writer.Append("Cookie: ").Append(this.cookieDomain).Append("\r\n");
                this.cookieDomain = "";
            }
            else if (this.cookieList.Count > 0)
            {
                writer.Append("Cookie: ").Append(this.GetCookie(0).ToString());
                var count = this.cookieList.Count;
                for (var i = 1; i < count; i++)
                {
                    writer.Append("; ").Append(this.GetCookie(i).ToString());
                }
                writer.Append("\r\n");
            }
            if (this.UseHttp11())
            {
                writer.Append("X-HTTP-Method-Override: " + method + "\r\n");
            }
            // The hook receives the writer before the body headers, so whatever it appends comes
            // before Content-Length or Content-Type and before the path text.
            this.OnRequestStarting(writer);
            // The request counts as bodiless only with no payload bytes, no RemoteStream and no
            // SourcePath. redirectCount values 2, 5 and 7 force body headers even without data,
            // and values 1, 3 and 6 suppress them entirely.
            var hasNoBody = (this.payloadBuffer == null || this.payloadBuffer.Length == 0)
                && this.RemoteStream == null
                && (this.SourcePath == null || this.SourcePath.Length <= 0)
                && this.redirectCount != 2 && this.redirectCount != 5 && this.redirectCount != 7;
            if (!hasNoBody && this.redirectCount != 1 && this.redirectCount != 3 && this.redirectCount != 6)
            {
                // When NeedsAuthentication() is false, "Content-Length: 0" is sent in place of the
                // real type and length.
                if (!this.NeedsAuthentication())
                {
                    writer.Append("Content-Length: 0\r\n");
                }
                else
                {
                    if (this.proxyHost.Length > 0)
                    {
                        writer.Append("Content-Type: " + this.proxyHost + "\r\n");
                    }
                    // isRedirected chooses chunked transfer with no length. Otherwise a gzip body
                    // takes its length from GetStatusCodeAsync, and a plain body adds
                    // payloadBuffer's length to GetDataLength(): 100 payload bytes plus 50 gives
                    // "Content-Length: 150".
                    if (this.isRedirected)
                    {
                        if (this.parserState.IsGzipEnabled())
                        {
                            writer.Append("Content-encoding: gzip\r\n");
                        }
                        writer.Append("Transfer-Encoding: chunked\r\n");
                    }
                    else
                    {
                        if (this.parserState.IsGzipEnabled())
                        {
                            writer.Append("Content-encoding: gzip\r\n");
                            writer.Append("Content-Length: " + (await GetStatusCodeAsync()).ToString() + "\r\n");
                        }
                        else
                        {
                            writer.Append(("Content-Length: ") + ((this.payloadBuffer == null ? 0 : this.payloadBuffer.Length) + this.GetDataLength()).ToString() + "\r\n");
                        }
                    }
                }
            }
            if (this.path.Length > 0)
            {
                // path is appended verbatim, so any line endings it needs must already be in it.
                // The CRLF that follows ends the head.
                writer.Append(this.path);
            }
            writer.Append("\r\n");
            return writer.GetString();
        }

        /// <summary>
        /// Acquires a Kerberos ticket, wraps it as SPNEGO inside a WS-Trust RequestSecurityToken
        /// envelope, sends it and parses the reply. It returns the DecryptIssuedKey result, the
        /// SecurityContextToken's first attribute, the Identifier, the Expires text and the
        /// RequestSecurityTokenResponse's first attribute, joined by semicolons.
        /// </summary>
        async Task<string> RequestKerberosTokenAsync()
        {
            var envelope = new XmlStreamParser(null, this.SyncRoot);
            // DOM building is turned on so the ValidateXPath calls below can navigate the parsed
            // reply.
            envelope.SetBuildDom(true);
            // The leading space is kept, and the header builder writes this value after
            // "Content-Type: ".
            this.proxyHost = " application/soap+xml; charset=utf-8";
            var krbRequest = new KerberosHandlerBase(null, new object());
            // The service principal comes from GetSessionId and falls back to "HTTP/" plus
            // serverHost; a host of "srv" gives "HTTP/srv".
            var servicePrincipal = this.GetSessionId();
            if (StringUtil.IsNullOrEmpty(servicePrincipal))
            {
                servicePrincipal = "HTTP/" + this.serverHost;
            }
            krbRequest.SetServicePrincipal(servicePrincipal);
            if (!StringUtil.IsNullOrEmpty(this.targetHost))
            {
                krbRequest.SetTargetHost(this.targetHost);
            }
            else
            {
                krbRequest.SetTargetHost(this.serverHost);
            }
            krbRequest.SetDomain(this.contentEncoding);
            krbRequest.SetPassword(this.password);
            // Each optional setting is copied to krbRequest only when it is non-empty or non-zero;
            // otherwise it is left unset there.
            if (!StringUtil.IsNullOrEmpty(this.kerberosConfig.GetKdcHost()))
            {
                krbRequest.SetKdcHost(this.kerberosConfig.GetKdcHost());
            }
            if (!StringUtil.IsNullOrEmpty(this.kerberosConfig.GetKeytabFile()))
            {
                krbRequest.SetKeytabFile(this.kerberosConfig.GetKeytabFile());
            }
            if (!StringUtil.IsNullOrEmpty(this.kerberosConfig.GetCredentialCache()))
            {
                krbRequest.SetCredentialCache(this.kerberosConfig.GetCredentialCache());
            }
            if (this.kerberosConfig.GetKdcPort() != 0)
            {
                krbRequest.SetKdcPort(this.kerberosConfig.GetKdcPort());
            }
            if (!StringUtil.IsNullOrEmpty(this.kerberosConfig.GetUserPrincipal()))
            {
                krbRequest.SetUserPrincipal(this.kerberosConfig.GetUserPrincipal());
            }
            // A configured GSSChecksum is forwarded only when non-empty. KerberosEncryptionTypes
            // is forwarded every time, even when it is empty.
            if (!StringUtil.IsNullOrEmpty(await this.kerberosConfig.ProcessConfigNameAsync("GSSChecksum")))
            {
                await krbRequest.ProcessConfigNameAsync("GSSChecksum=" + await this.kerberosConfig.ProcessConfigNameAsync("GSSChecksum"));
            }
            await krbRequest.ProcessConfigNameAsync("KerberosEncryptionTypes=" + await this.kerberosConfig.ProcessConfigNameAsync("KerberosEncryptionTypes"));
            krbRequest.SetTicketMode(this.kerberosConfig.GetTicketMode());
            krbRequest.SetTicketFlags(this.kerberosConfig.GetTicketFlags());
            // A 24-byte buffer gets 16 written into its first four bytes and the combined flags 62
            // at offset 20, with the bytes between left zero. Its hex form is passed after any
            // configured checksum.
            var checksum = new byte[24];
            StringUtil.WriteInteger(16L, checksum, 0, 4);
            var checksumFlags = 2 | 4 | 8 | 16 | 32;
            StringUtil.WriteInteger(checksumFlags, checksum, 20, 4);
            await krbRequest.ProcessConfigNameAsync("GSSChecksum=" + StringUtil.ToHex(checksum));
            // The ticket is requested only after every setting is applied. Its token is wrapped by
            // BuildSpnegoToken, turned into a string and then Base64-encoded.
            await krbRequest.AcquireTicketAsync();
            var spnegoToken = StringUtil.Base64Encode(StringUtil.BytesToString(this.BuildSpnegoToken(krbRequest.GetToken()), false));
            // Two fresh GUIDs are used, one for MessageID and one inside the Context attribute as
            // "uuid-<guid>-1".
            var messageId = StringUtil.NewGuid();
            var contextId = StringUtil.NewGuid();
            var request = "<s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\" " + "xmlns:a=\"http://www.w3.org/2005/08/addressing\">" + "  <s:Header>" + "    <a:Action s:mustUnderstand=\"1\">http://schemas.xmlsoap.org/ws/2005/02/trust/RST/Issue</a:Action>" + "    <a:MessageID>urn:uuid:" + messageId + "</a:MessageID>" + "    <a:ReplyTo>" + "      <a:Address>http://www.w3.org/2005/08/addressing/anonymous</a:Address>" + "    </a:ReplyTo>" + "    <a:To s:mustUnderstand=\"1\">" + this.GetRequestUrl() + "</a:To>" + "  </s:Header>" + "  <s:Body>" + "    <t:RequestSecurityToken " + "Context=\"uuid-" + contextId + "-1\" xmlns:t=\"http://schemas.xmlsoap.org/ws/2005/02/trust\">" + "      <t:TokenType>http://schemas.xmlsoap.org/ws/2005/02/sc/sct</t:TokenType>" + "      <t:RequestType>http://schemas.xmlsoap.org/ws/2005/02/trust/Issue</t:RequestType>" + "      <t:KeySize>256</t:KeySize>" + "      <t:BinaryExchange ValueType=\"http://schemas.xmlsoap.org/ws/2005/02/trust/spnego\" " + "EncodingType=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary\">" + spnegoToken + "</t:BinaryExchange>" + "    </t:RequestSecurityToken>" + "  </s:Body>" + "</s:Envelope>";
            this.SetRequestBody(this.CharsetState.GetBytes(request));
            // The body set just above is sent, and the reply is read as bytes and decoded with the
            // same CharsetState.
            await this.ReadResponseAsync(2);
            var responseText = this.CharsetState.GetString(this.GetBodyBytes());
            await envelope.WriteTextAsync(responseText);
            // Each ValidateXPath selects the node that the next GetNodeText or GetAttributes
            // reads, so the calls must stay paired in this order. The paths carry no namespace
            // prefixes.
            envelope.ValidateXPath("/Envelope/Body/RequestSecurityTokenResponseCollection/RequestSecurityTokenResponse/BinaryExchange");
            // The BinaryExchange content is Base64-decoded, unwrapped by ParseSpnegoResponse and
            // re-encoded for ParseAPRep.
            var apReply = StringUtil.Base64Decode(envelope.GetNodeText());
            await krbRequest.ProcessConfigNameAsync("ParseAPRep=" + StringUtil.Base64Encode(StringUtil.BytesToString(this.ParseSpnegoResponse(apReply), false)));
            envelope.ValidateXPath("/Envelope/Body/RequestSecurityTokenResponseCollection/RequestSecurityTokenResponse/RequestedProofToken/EncryptedKey/CipherData/CipherValue");
            // The CipherValue text goes to DecryptIssuedKey, and its result starts the returned
            // string.
            var issuedKey = await krbRequest.ProcessConfigNameAsync("DecryptIssuedKey=" + envelope.GetNodeText());
            envelope.ValidateXPath("/Envelope/Body/RequestSecurityTokenResponseCollection/RequestSecurityTokenResponse/RequestedSecurityToken/SecurityContextToken");
            var withToken = issuedKey + ";" + ((NamespaceAttribute)envelope.GetAttributes()[0]).GetAttributeValue();
            envelope.ValidateXPath("/Envelope/Body/RequestSecurityTokenResponseCollection/RequestSecurityTokenResponse/RequestedSecurityToken/SecurityContextToken/Identifier");
            var withIdentifier = withToken + ";" + envelope.GetNodeText();
            envelope.ValidateXPath("/Envelope/Body/RequestSecurityTokenResponseCollection/RequestSecurityTokenResponse/Lifetime/Expires");
            var withExpiry = withIdentifier + ";" + envelope.GetNodeText();
            envelope.ValidateXPath("/Envelope/Body/RequestSecurityTokenResponseCollection/RequestSecurityTokenResponse");
            // The result has the shape "key;tokenAttr;identifier;expires;responseAttr", with each
            // part taken from the node selected just before it.
            var result = withExpiry + ";" + ((NamespaceAttribute)envelope.GetAttributes()[0]).GetAttributeValue();
            return result;
        }
    }
}

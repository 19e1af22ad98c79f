/*
 * Drives one HTTP action on the connection. ExecuteActionAsync marks the connection busy with the
 * action kind, resets per-request state, checks credentials and sends a GET, POST, PUT, HEAD,
 * DELETE or PATCH through ExecuteRequestAsync. It loops while a redirect or a new auth scheme
 * calls for another attempt. ShouldRetryAsync decides redirects from the location string held in
 * contentType, the retryCount policy and the redirect budget the loop passes in. After the loop,
 * keep-alive decides whether the socket is closed, shared request fields are cleared in a finally
 * block, and any pending error is thrown. The remaining members choose HTTP/3 or negotiation,
 * switch line mode between flushes, reset the auth scheme after a redirect, and stream a request
 * body, optionally with chunked framing.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using App.Core;
using PdfSigning;

namespace PdfSigning {
    internal partial class HttpConnection : TransferSession {
        /// <summary>
        ///  Sends the prepared request to the configured web server.
        /// </summary>
        private async Task ExecuteActionAsync(int actionKind) {
            // Kind 0 sends no request and only runs ResetAsync; because the busy check comes after
            // it, this works even while another action is running.
            if (actionKind == 0) {
                await (ResetAsync());
                return;
            }
            // redirectCount is both the busy flag and the current action kind; it stays nonzero
            // from the assignment below until the finally block clears it, so a second call in
            // that time throws.
            if (redirectCount != 0) {
                throw new PdfException(ErrorConnectedState, "Busy performing other action.");
            }
            LogDebug2("URL: " + GetRequestUrl(), InfoCategory);
            LogWarning("UseFIPSCompliantAPI: " + SecurityProviderBase.UseFipsCompliantApi.ToString(), InfoCategory);
            redirectCount = actionKind;
            // The redirect budget is per call and each followed redirect uses one; with
            // maxRedirects 2 the first two redirects are followed and the third makes
            // ShouldRetryAsync record the too-many-redirects error.
            int redirectsLeft = maxRedirects;
            bool shouldRetry = false;
            try {
                while (true) {
                    // Each attempt, including one after a redirect or a new auth scheme, starts
                    // from cleared request and response state so values from the previous response
                    // do not carry into the next.
                    ResetTransferState();
                    headers.Clear();
                    parserState.Reset();
                    rawRequest = "";
                    contentType = "";
                    proxyUser = "";
                    statusCode = 0;
                    sendBuffer.Clear();
                    ResetBuffer();
                    try {
                        // Kind 4 skips credential preparation and checks, and the switch only
                        // calls ResetState2 and returns; the finally block still runs but
                        // ThrowPendingException is not reached.
                        if (redirectCount != 4) {
                            await (WriteAuthorizationAsync(true));
                            ApplyProxyAuthentication();
                        }
                        // When an authentication or proxy authentication requirement is recorded
                        // but no matching credentials were produced, nothing is sent and the error
                        // is stored, not thrown.
                        if (redirectCount != 4 && acceptHeader.Length > 0 && authorization.Length == 0) {
                            string authMessage = "Server requires authentication but valid authorization credentials could not be found.";
                            SetError(new PdfException(ContextTagZero, authMessage));
                        }
                        else if (redirectCount != 4 && acceptCharset.Length > 0 && proxySettings.Authorization.Length == 0) {
                            string proxyMessage = "Server requires proxy authentication but valid proxy authorization credentials could not be found.";
                            SetError(new PdfException(ContextTagZero, proxyMessage));
                        }
                        else {
                            // Kinds 1, 2, 3, 5, 6 and 7 map to GET, POST, HEAD, PUT, DELETE and
                            // PATCH; the second argument is true for the methods that carry a
                            // body, and any other kind sends nothing.
                            switch (redirectCount) {
                                case 1:
                                    await (ExecuteRequestAsync("GET", false));
                                    break;
                                case 2:
                                    await (ExecuteRequestAsync("POST", true));
                                    break;
                                case 5:
                                    await (ExecuteRequestAsync("PUT", true));
                                    break;
                                case 3:
                                    await (ExecuteRequestAsync("HEAD", false));
                                    break;
                                case 6:
                                    await (ExecuteRequestAsync("DELETE", false));
                                    break;
                                case 7:
                                    await (ExecuteRequestAsync("PATCH", true));
                                    break;
                                case 4:
                                    ResetState2();
                                    return;
                            }
                        }
                    } catch (PdfException requestError) {
                        // Failures are stored as the pending error so the retry logic below can
                        // inspect them; they are thrown only after cleanup.
                        SetError(new PdfException(requestError));
                    }
                    // When the response status appears in logPath, default auth is in use and
                    // GetState returns 5, a Negotiate authorization is dropped and acceptHeader is
                    // set to NTLM.
                    if (logPath.Length > 0 && logPath.Contains(ParseStatusCode(rawRequest)) && isDefaultAuth && GetState() == 5) {
                        if (authorization.ToLower(System.Globalization.CultureInfo.InvariantCulture).StartsWith("negotiate", StringComparison.Ordinal)) {
                            authorization = "";
                        }

                        acceptHeader = "NTLM";
                    }

                    // The connection counts as reusable only when keepAlive is set and the
                    // response has no Connection header equal to close, ignoring case.
                    bool connectionKeepAlive = keepAlive;
                    if(connectionKeepAlive) {
                        var connectionHeader = MessageHeaders.FindHeader(headers, "Connection");
                        bool notClosed = connectionHeader == null || !StringUtil.EqualsIgnoreCase(connectionHeader.GetValue(), "close");
                        connectionKeepAlive = notClosed;
                    }
                    // A one-element array lets ShouldReauthenticate change the close decision;
                    // true means the connection is closed before anything else happens.
                    bool[] canRetry = { !connectionKeepAlive };

                    bool retried = false;
                    bool reauthenticated = false;
                    if (PendingException != null) {
                        // Codes 151, 157 and 32000 first try a redirect and only if none is
                        // followed try another auth scheme; authScheme returns to 0 after a
                        // redirect and advances by one on reauthentication. Code 201 forces a
                        // close.
                        switch (PendingException.GetCode()) {
                            case 151:
                            case 157:
                            case 32000:
                                if (await (ShouldRetryAsync(redirectsLeft))) {
                                    redirectsLeft--;
                                    authScheme = 0;
                                    retried = true;
                                }
                                else {
                                    if (ShouldReauthenticate(canRetry)) {
                                        authScheme = authScheme + 1;
                                        retried = true;
                                        reauthenticated = true;
                                    }
                                }
                                break;
                            case 201:
                                canRetry[0] = true;
                                break;
                        }
                    }

                    // Keep-alive with no error leaves shouldRetry false and the socket open; a
                    // connection that is not kept alive sets canRetry, so CloseCoreAsync runs and
                    // shouldRetry becomes true; a reauthentication without canRetry keeps the
                    // socket open for the next attempt.
                    shouldRetry = !(connectionKeepAlive || canRetry[0] || reauthenticated);
                    if (canRetry[0]) {
                        await (CloseCoreAsync(false, false));
                        shouldRetry = true;
                    }

                    // Disconnects repeatedly until neither the connection nor its proxy reports
                    // connected.
                    while (shouldRetry && (IsConnected() || proxy != null && proxy.IsConnected())) {
                        await (DisconnectAsync2());
                    }

                    // A followed redirect or a new auth scheme restarts the loop with the same
                    // action kind; otherwise the loop ends after this attempt.
                    if (retried) {
                        canRetry = null;
                        continue;
                    }

                    break;
                }
            }
            finally {
                // shouldRetry holds its last value from the loop, so ReadLoopAsync runs only when
                // the latest attempt chose to close the connection.
                if (shouldRetry) {
                    await (ReadLoopAsync());
                }

                // Clearing redirectCount here releases the busy state even when the action throws
                // or returns early.
                redirectCount = 0;
                ClearRequestState();
                contentType = "";
                acceptHeader = "";
                acceptCharset = "";
                parserState.Reset();
                CloseOutputs();
            }

            // Errors recorded during the attempts, such as missing credentials or too many
            // redirects, surface here as an exception after all cleanup.
            ThrowPendingException();
        }

        /// <summary>
        ///  Tests whether redirection should be followed or not. This includes finding the new redirected URL.
        /// </summary>
        private async Task<bool> ShouldRetryAsync(int remainingRedirects) {
            // A nonempty contentType holds the redirect target; retryCount 1 follows any redirect,
            // 2 follows only when the resolved URL keeps the current scheme (ignoring case), and
            // any other value never follows.
            if (contentType.Length > 0) {
                bool followRedirect = false;
                switch (retryCount) {
                    case 1:
                        followRedirect = true;
                        break;
                    case 2:
                        // Single-element arrays start from the current URL parts and receive what
                        // ResolveUrl parses; only the scheme is compared afterwards.
                        var schemes = new string[] { urlScheme };
                        var hosts = new string[] { serverHost };
                        var ports = new int[] { port };
                        var paths = new string[] { serverPath };
                        var encodings = new string[] { contentEncoding };
                        var passwords = new string[] { password };
                        ResolveUrl(contentType, schemes, hosts, paths, encodings, passwords, ports, true);
                        followRedirect = StringUtil.EqualsIgnoreCase(urlScheme, schemes[0]);
                        break;
                    default:
                        followRedirect = false;
                        break;
                }
                if (followRedirect) {
                    if (remainingRedirects > 0) {
                        // NotifyFlags can veto by clearing accepted[0]; if it stays true, the old
                        // error is cleared, the new URL applied and the connection dropped so the
                        // next attempt connects to the target.
                        var accepted = new bool[] { true };
                        NotifyFlags(contentType, accepted);
                        if (accepted[0]) {
                            SetError(null);
                            ApplyUrl(contentType, true);
                            await (DisconnectAsync2());
                        }
                        return accepted[0];
                    }
                    // With no redirects left, the pending error is replaced by the
                    // too-many-redirects error and false is returned.
                    SetError(null);
                    SetError(new PdfException(ErrorSslNotSupported, "There were too many redirects."));
                }
            }
            else {
                string status = "";
                // A status that cannot be parsed stays empty, which fails the 3xx test below.
                try {
                    status = ParseStatusCode(rawRequest);
                }
                catch (Exception) {
                }
                // Without a location, a 3xx other than 304 or 305 answering a GET, HEAD, POST or
                // PATCH becomes a protocol error when retryCount is nonzero; PUT and DELETE are
                // not checked.
                if (retryCount != 0) {
                    if (redirectCount == 1 || redirectCount == 3 || redirectCount == 2 || redirectCount == 7) {
                        if (status.StartsWith("3", StringComparison.Ordinal) && !status.Equals("304") && !status.Equals("305")) {
                            SetError(null);
                            SetError(new PdfException(ErrorInvalidState, "HTTP protocol error. Expected header 'redirectlocation' was not found."));
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Requests whose httpVersion equals Http30Version go through the HTTP/3 session; every
        /// other version goes through NegotiateAsync with the same secure flag.
        /// </summary>
        private async Task DispatchAsync(bool secure) {
            if (httpVersion.Equals(Http30Version)) {
                await (http3Session.SendRequestAsync(secure));
            }
            else {
                await (NegotiateAsync(secure));
            }
        }

        /// <summary>
        /// With isEnabled the line mode uses a CRLF delimiter, otherwise none, and byteCount is
        /// narrowed to int for SetContentLength before the second flush.
        /// </summary>
        private async Task ReconnectAsync(bool isEnabled, long byteCount) {
            // The encryption flag is read before the first flush so the final flush uses the state
            // from before SetSingleLineMode changed it.
            bool needsRetry = GetEncryptionFlag();
            await (FlushAsync(false));
            SetSingleLineMode(isEnabled);
            SetEolDelimiter(isEnabled ? SecurityProviderBase.CrLfBytes : SecurityProviderBase.EmptyBytes);
            connection.SetContentLength((int)byteCount);
            await (FlushAsync(needsRetry));
        }

        /// <summary>
        /// authScheme returns to 0 whether HandleRedirectAsync completes or throws.
        /// </summary>
        private async Task ResetCounterAsync(int attempt) {
            try {
                await (HandleRedirectAsync(attempt));
            }
            finally {
                authScheme = 0;
            }
        }

        private async Task UploadBodyAsync(ByteStream bodyStream, string fileName, bool isCompressed) {
            try {
                var bytesRead = 0;
                byte[] buffer = null;
                // The buffer uses bufferSize only when isRedirected is set and bufferSize is
                // positive; isRedirected with bufferSize 0 still gets 8192 bytes.
                if (isRedirected && bufferSize > 0) {
                    buffer = new byte[bufferSize];
                }
                else {
                    buffer = new byte[8192];
                }
                LogDebug2("Sending Body", InfoCategory);
                while ((bytesRead = await (bodyStream.ReadAsync(buffer, 0, buffer.Length))) > 0) {
                    // With isRedirected each block is framed like HTTP chunked encoding: the
                    // StringUtil.ToHex byte count plus CRLF before the data and CRLF after it.
                    if (isRedirected) {
                        if (logLevel >= 3) {
                            LogWarning(StringUtil.ToHex(bytesRead) + "\r\n", SectionRequestBody);
                        }
                        await (SendNamedChunkAsync(StringUtil.ToHex(bytesRead) + "\r\n", 1));
                    }
                    // At log level 3 or higher the body and its framing lines are logged as text
                    // under the request-body section.
                    if (logLevel >= 3) {
                        LogWarning(StringUtil.GetString(buffer, 0, bytesRead), SectionRequestBody);
                    }
                    await (SendBlockAsync(buffer, 0, bytesRead, 2));
                    if (isRedirected) {
                        if (logLevel >= 3) {
                            LogWarning("\r\n", SectionRequestBody);
                        }
                        await (SendFramedAsync(SecurityProviderBase.CrLfBytes, 1));
                    }
                }

                buffer = null;
            }
            catch (Exception uploadError) {
                // Any failure, including a PdfException from the send calls, is wrapped with the
                // file name and ErrorInvalidState.
                string message = "Cannot upload " + fileName + ": " + PdfException.GetMessage(uploadError);
                throw new PdfException(uploadError, ErrorInvalidState, message);
            }
            finally {
                // Only streams flagged isCompressed are closed here; an IOException on close is
                // ignored so it cannot replace an upload error or a normal return.
                if(isCompressed) {
                    try {
                        bodyStream.Close();
                    }
                    catch (IOException) {
                    }
                }
            }
        }
    }
}

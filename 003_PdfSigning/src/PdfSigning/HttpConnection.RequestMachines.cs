/*
 * Runs several of the connection's multi-step HTTP operations as async state machines, each
 * keeping its working values in struct fields so it can stop at an incomplete await and carry on
 * in a later MoveNext call. One gets a security-context token through an NTLM exchange carried in
 * two WS-Trust SOAP requests. Another resets the connection and prepares the next request, another
 * handles response events by stage (credentials, status line, body chunk, completion), and another
 * sends a firewall request and logs it. Each machine sets state to -1 while running, a small
 * non-negative number while suspended at an await, and -2 once its builder holds a result or
 * exception. All of them read and write the owning HttpConnection's fields directly.
 */
namespace PdfSigning {
    internal partial class HttpConnection : TransferSession {
        private partial struct AuthTokenStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine {
            /// <summary>
            /// Advances the token exchange one await at a time. The path is: send the negotiate
            /// token, parse the challenge, send the authenticate token, parse the final response,
            /// then build the token string. The NTLM session, the XML parser and the context id
            /// live in fields because they must survive each suspension.
            /// </summary>
            void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext() {
                int currentState = state;
                HttpConnection connection = owner;
                string token;
                try {
                    System.Runtime.CompilerServices.TaskAwaiter currentAwaiter;
                    // States 0 to 3 mean a suspended await is being resumed. The saved awaiter is
                    // taken back and its field cleared, and state returns to -1 so the machine
                    // counts as running again.
                    if (currentState >= 0 && currentState <= 3) {
                        currentAwaiter = awaiter;
                        awaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
                        state = -1;
                    } else {
                        // First entry only. A fresh NTLM session and DOM-building parser are set
                        // up for this one exchange and are dropped again at the end.
                        ntlmContext = new NtlmSession(false, false, false);
                        ntlmContext.SetUseNtlmV2(connection.IsAllowHandshake());
                        ntlmContext._jcd(true);
                        envelope = new XmlStreamParser(null, connection.SyncRoot);
                        envelope.SetBuildDom(true);
                        // The first NTLM token is built with an empty challenge (EmptyBytes). The
                        // second call, made after the server replies, passes the decoded challenge
                        // instead.
                        string negotiateToken = StringUtil.BytesToBase64(ntlmContext.CreateToken("NTLM", connection.contentEncoding, "", connection.password, "", SecurityProviderBase.EmptyBytes, null));
                        string messageId = StringUtil.NewGuid();
                        // The context id is kept in a field and placed in both SOAP bodies, so the
                        // server can match the second message to the first. The message id is new
                        // for each request.
                        contextId = StringUtil.NewGuid();
                        string requestXml = string.Concat(new string[]{"<s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:a=\"http://www.w3.org/2005/08/addressing\">  <s:Header>    <a:Action s:mustUnderstand=\"1\">http://schemas.xmlsoap.org/ws/2005/02/trust/RST/Issue</a:Action>    <a:MessageID>urn:uuid:", messageId, "</a:MessageID>    <a:ReplyTo>      <a:Address>http://www.w3.org/2005/08/addressing/anonymous</a:Address>    </a:ReplyTo>    <a:To s:mustUnderstand=\"1\">", connection.GetRequestUrl(), "</a:To>  </s:Header>  <s:Body>    <t:RequestSecurityToken Context=\"uuid-", contextId, "-1\" xmlns:t=\"http://schemas.xmlsoap.org/ws/2005/02/trust\">      <t:TokenType>http://schemas.xmlsoap.org/ws/2005/02/sc/sct</t:TokenType>      <t:RequestType>http://schemas.xmlsoap.org/ws/2005/02/trust/Issue</t:RequestType>      <t:KeySize>256</t:KeySize>      <t:BinaryExchange ValueType=\"http://schemas.xmlsoap.org/ws/2005/02/trust/spnego\" EncodingType=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary\">", negotiateToken, "</t:BinaryExchange>    </t:RequestSecurityToken>  </s:Body></s:Envelope>"});
                        // The request body has to be set before ReadResponseAsync, which sends it
                        // and waits for the reply that GetBodyBytes reads afterwards.
                        connection.SetRequestBody(connection.CharsetState.GetBytes(requestXml));
                        currentAwaiter = connection.ReadResponseAsync(2).GetAwaiter();
                        if (!currentAwaiter.IsCompleted) {
                            // Suspends with state 0. The builder calls MoveNext again when the
                            // send completes, and the check above restores this awaiter.
                            state = 0;
                            awaiter = currentAwaiter;
                            builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter, AuthTokenStateMachine>(ref currentAwaiter, ref this);
                            return;
                        }
                        // The send finished synchronously, so control falls straight into the
                        // state-0 block without suspending.
                        currentState = 0;
                    }
                    if (currentState == 0) {
                        currentAwaiter.GetResult();
                        // The first reply body is decoded with the connection's charset and fed to
                        // the parser, which builds the DOM that the XPath lookups below walk.
                        string challengeXml = connection.CharsetState.GetString(connection.GetBodyBytes());
                        currentAwaiter = envelope.WriteTextAsync(challengeXml).GetAwaiter();
                        if (!currentAwaiter.IsCompleted) {
                            state = 1;
                            awaiter = currentAwaiter;
                            builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter, AuthTokenStateMachine>(ref currentAwaiter, ref this);
                            return;
                        }
                        currentState = 1;
                    }
                    if (currentState == 1) {
                        currentAwaiter.GetResult();
                        // The server's NTLM challenge is the base64 text of the BinaryExchange
                        // element in the first reply.
                        envelope.ValidateXPath("/Envelope/Body/RequestSecurityTokenResponse/BinaryExchange");
                        byte[] challenge = StringUtil.FromBase64(envelope.GetNodeText());
                        string authenticateToken = StringUtil.BytesToBase64(ntlmContext.CreateToken("NTLM", connection.contentEncoding, "", connection.password, "", challenge, null));
                        string responseId = StringUtil.NewGuid();
                        // The second message is a token response that carries the authenticate
                        // token and reuses the same Context value as the first request.
                        string responseXml = string.Concat(new string[]{"<s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:a=\"http://www.w3.org/2005/08/addressing\">  <s:Header>    <a:Action s:mustUnderstand=\"1\">http://schemas.xmlsoap.org/ws/2005/02/trust/RSTR/Issue</a:Action>    <a:MessageID>urn:uuid:", responseId, "</a:MessageID>    <a:ReplyTo>      <a:Address>http://www.w3.org/2005/08/addressing/anonymous</a:Address>    </a:ReplyTo>    <a:To s:mustUnderstand=\"1\">", connection.GetRequestUrl(), "</a:To>  </s:Header>  <s:Body>    <t:RequestSecurityTokenResponse Context=\"uuid-", contextId, "-1\" xmlns:t=\"http://schemas.xmlsoap.org/ws/2005/02/trust\"  xmlns:u=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd\">      <t:BinaryExchange ValueType=\"http://schemas.xmlsoap.org/ws/2005/02/trust/spnego\" EncodingType=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary\">", authenticateToken, "</t:BinaryExchange>    </t:RequestSecurityTokenResponse>  </s:Body></s:Envelope>"});
                        connection.SetRequestBody(connection.CharsetState.GetBytes(responseXml));
                        currentAwaiter = connection.ReadResponseAsync(2).GetAwaiter();
                        if (!currentAwaiter.IsCompleted) {
                            state = 2;
                            awaiter = currentAwaiter;
                            builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter, AuthTokenStateMachine>(ref currentAwaiter, ref this);
                            return;
                        }
                        currentState = 2;
                    }
                    if (currentState == 2) {
                        currentAwaiter.GetResult();
                        string tokenXml = connection.CharsetState.GetString(connection.GetBodyBytes());
                        // The second reply is parsed with the same parser object that read the
                        // first reply.
                        envelope._1T();
                        currentAwaiter = envelope.WriteTextAsync(tokenXml).GetAwaiter();
                        if (!currentAwaiter.IsCompleted) {
                            state = 3;
                            awaiter = currentAwaiter;
                            builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter, AuthTokenStateMachine>(ref currentAwaiter, ref this);
                            return;
                        }
                    }
                    // Reached after the state-2 await completes synchronously, or on resume from
                    // state 3. State 3 matches none of the earlier blocks, so control comes
                    // straight here.
                    currentAwaiter.GetResult();
                    // One-element array built from the connection's URL scheme and HTTPS scheme,
                    // passed to UnwrapMessage along with the encrypted key.
                    bool[] nonce = new bool[]{StringUtil._H5A(connection.urlScheme, connection.httpsScheme)};
                    envelope.ValidateXPath("/Envelope/Body/RequestSecurityTokenResponseCollection/RequestSecurityTokenResponse/RequestedProofToken/EncryptedKey/CipherData/CipherValue");
                    byte[] conSecret = StringUtil.FromBase64(envelope.GetNodeText());
                    // The proof-token cipher value is unwrapped by the NTLM session that ran the
                    // exchange, so this must come after both CreateToken calls.
                    string spnego = StringUtil.BytesToBase64(ntlmContext.UnwrapMessage(conSecret, 0, nonce));
                    envelope.ValidateXPath("/Envelope/Body/RequestSecurityTokenResponseCollection/RequestSecurityTokenResponse/RequestedSecurityToken/SecurityContextToken");
                    // The first attribute of SecurityContextToken is read by index 0, so an
                    // element with no attributes throws here and faults the task.
                    string wsc = string.Concat(spnego, ";", ((NamespaceAttribute)envelope.GetAttributes()[0]).GetAttributeValue());
                    envelope.ValidateXPath("/Envelope/Body/RequestSecurityTokenResponseCollection/RequestSecurityTokenResponse/RequestedSecurityToken/SecurityContextToken/Identifier");
                    string c_i = string.Concat(wsc, ";", envelope.GetNodeText());
                    envelope.ValidateXPath("/Envelope/Body/RequestSecurityTokenResponseCollection/RequestSecurityTokenResponse/Lifetime/Expires");
                    string c_e = string.Concat(c_i, ";", envelope.GetNodeText());
                    envelope.ValidateXPath("/Envelope/Body/RequestSecurityTokenResponseCollection/RequestSecurityTokenResponse");
                    // The token joins five fields with semicolons: the unwrapped key, the
                    // context-token attribute, the Identifier, the Expires time and the response
                    // attribute. For example, with parts K, A, I, E and R the result is
                    // "K;A;I;E;R".
                    token = string.Concat(c_e, ";", ((NamespaceAttribute)envelope.GetAttributes()[0]).GetAttributeValue());
                } catch (System.Exception exc) {
                    // On any failure the held session, parser and context id are released before
                    // the exception is stored, so the finished machine keeps no references to
                    // them.
                    state = -2;
                    ntlmContext = null;
                    envelope = null;
                    contextId = null;
                    builder.SetException(exc);
                    return;
                }
                // The success path releases the same fields before publishing the token.
                state = -2;
                ntlmContext = null;
                envelope = null;
                contextId = null;
                builder.SetResult(token);
            }
            /// <summary>
            /// Forwards to the builder, which keeps the boxed copy of this struct so later MoveNext
            /// calls act on the same state.
            /// </summary>
            [System.Diagnostics.DebuggerHiddenAttribute]
            void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine) {
                builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Resets the connection and prepares it to send a request to requestTarget. It suspends at
        /// most once, while authorization is written.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct WriteStringStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine {
            public int state;
            public System.Runtime.CompilerServices.AsyncTaskMethodBuilder builder;
            public HttpConnection owner;
            public string requestTarget;
            private System.Runtime.CompilerServices.TaskAwaiter pendingAwaiter;
            /// <summary>
            /// On first entry the connection is cleared and WriteAuthorizationAsync starts. After
            /// that await, proxy authentication, the version check and the request setup follow in
            /// that order.
            /// </summary>
            void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext() {
                int currentState = state;
                HttpConnection connection = owner;
                try {
                    System.Runtime.CompilerServices.TaskAwaiter taskAwaiter;
                    if (currentState != 0) {
                        // Clearing comes first so the authorization step and PrepareRequest see no
                        // headers, buffered data, raw response text or status left from an earlier
                        // request.
                        connection.ResetTransferState();
                        connection.keepAlive = true;
                        connection.headers.Clear();
                        connection.parserState._emf();
                        connection.rawRequest = "";
                        connection.contentType = "";
                        connection.proxyUser = "";
                        connection.statusCode = 0;
                        connection.sendBuffer.ResetLength();
                        connection.ResetBuffer();
                        // The argument true is passed to WriteAuthorizationAsync. If that task is
                        // still running, the machine suspends with state 0.
                        taskAwaiter = connection.WriteAuthorizationAsync(true).GetAwaiter();
                        if (!taskAwaiter.IsCompleted) {
                            state = 0;
                            pendingAwaiter = taskAwaiter;
                            builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter, WriteStringStateMachine>(ref taskAwaiter, ref this);
                            return;
                        }
                    } else {
                        // Resume path for state 0: the awaiter is restored, its field is cleared
                        // and the machine is running again.
                        taskAwaiter = pendingAwaiter;
                        pendingAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
                        state = -1;
                    }
                    taskAwaiter.GetResult();
                    connection.ApplyProxyAuthentication();
                    // The version is validated before it is copied into hostHeader. If
                    // ValidateVersion throws, the outer catch faults the task before any further
                    // setup.
                    connection.ValidateVersion(connection.httpVersion);
                    connection.hostHeader = connection.httpVersion;
                    connection.SetUserName("");
                    connection.acceptHeader = "";
                    connection.acceptCharset = "";
                    // A new request is prepared only when no connection is open. An open
                    // connection is reused, and only a log line records the target, version and
                    // URL.
                    if (!connection.IsConnected()) {
                        connection.PrepareRequest(requestTarget);
                    } else {
                        connection.LogInfo(string.Concat(new string[]{"Already Connected. Sending Request: ", requestTarget, " (HTTP ", connection.httpVersion, ") to ", connection.GetRequestUrl()}));
                    }
                } catch (System.Exception exc) {
                    // Any exception, including one from GetResult, faults the returned task.
                    state = -2;
                    builder.SetException(exc);
                    return;
                }
                state = -2;
                builder.SetResult();
            }
            [System.Diagnostics.DebuggerHiddenAttribute]
            void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine) {
                builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Handles one response event, chosen by stage: 0 sends credentials, 1 interprets the
        /// status line, 2 takes a body chunk, 3 marks completion. Only a stage-2 chunk bound for
        /// the target file needs an await.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct ResponseEventStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine {
            public int state;
            public System.Runtime.CompilerServices.AsyncTaskMethodBuilder builder;
            public int stage;
            public object input;
            public HttpConnection owner;
            /// <summary>
            /// Kept as a field rather than a local because the write and the OnDataBlock check
            /// after a resumed await still need the decoded chunk length.
            /// </summary>
            private int chunkLength;
            private System.Runtime.CompilerServices.TaskAwaiter pendingAwaiter;
            /// <summary>
            /// The local by is null when resuming from state 0, which is safe because only
            /// chunkLength is read after the write.
            /// </summary>
            void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext() {
                byte[] by = null;
                int currentState = state;
                HttpConnection connection = owner;
                try {
                    // Resuming from state 0 means a file write was in progress. This flag sends
                    // control back into the write block and skips the stage dispatch.
                    bool writePending = currentState == 0;
                    if (currentState != 0) {
                        if (stage == 0) {
                            // For stage 0, input is a list whose element 0 is the user name and
                            // element 1 the password.
                            string user = (string)((Utilities.ByteArrayList)input)[0];
                            string pass = (string)((Utilities.ByteArrayList)input)[1];
                            byte[] credentials = StringUtil._G8c(string.Concat(user, ":", pass));
                            // The encoded "user:pass" bytes are appended to the send buffer
                            // followed by CRLF.
                            connection.sendBuffer.Append(credentials).AppendAll(SecurityProviderBase.CrLfBytes);
                            if (connection.logLevel >= 3) {
                                // At log level 3 or higher only a placeholder is logged, so the
                                // encoded credentials never reach the log.
                                connection.LogWarning("[credentials hidden]", SectionResponseHeaders);
                            }
                            connection.ProcessResponseHeader(user, pass);
                        } else if (stage == 1) {
                            connection.LogDebug2(string.Concat("Response: ", connection.rawRequest), InfoCategory);
                            // ParseStatusCode's text is trimmed and parsed. Text that is not
                            // numeric throws a FormatException, which faults the task through the
                            // outer catch.
                            int result = int.Parse(connection.ParseStatusCode(connection.rawRequest).Trim());
                            // A 401 or 407 before headers were sent sets this flag, and while it
                            // is set body chunks are not passed to OnDataBlock. For example, a 407
                            // with isHeadersSent false gives true, and a 200 gives false.
                            connection.isKeepAliveHeader = (result == 401 || result == 407) && !connection.isHeadersSent;
                            // Status 204, 304 or 101, or a single remaining chunk with nothing
                            // sent, means no body will follow, so statusCode becomes 3.
                            if ((connection.chunkRemaining == 1 && connection.bytesSent == 0L) || result == 204 || result == 304 || result == 101) {
                                if (connection.chunkRemaining == 1 && connection.bytesSent == 0L && connection.isProxied) {
                                    connection.OnProgress(1);
                                }
                                connection.statusCode = 3;
                            }
                            if (connection.contentType.Length == 0) {
                                bool flag = connection.HasData();
                                // A status other than 200 or 206 turns off body delivery when
                                // userAgent is empty, even if HasData reports data.
                                if (result != 200 && result != 206 && connection.userAgent.Length == 0) {
                                    flag = false;
                                }
                                if (flag) {
                                    // State 2 streams the body to the target file. If
                                    // OpenTargetFile fails, the PdfException is recorded and
                                    // reported instead of thrown, so the event still completes.
                                    connection.connectionState = 2;
                                    if (connection.TargetPath.Length != 0) {
                                        try {
                                            connection.OpenTargetFile(connection.GetCachedContentLength());
                                        } catch (PdfException exc) {
                                            connection.SetError(exc);
                                            connection.ReportError(exc);
                                        }
                                    }
                                } else {
                                    // State 1 collects the body in memory, in bodyBuffer2.
                                    connection.connectionState = 1;
                                }
                                connection.OnProgress(1);
                            }
                        } else if (stage == 2) {
                            by = (byte[])input;
                            if (connection.contentType.Length != 0) {
                                // When contentType is set, the chunk is only counted. It is not
                                // decoded, logged or stored.
                                connection.bytesReceived = connection.bytesReceived + by.Length;
                                connection.totalBytes = connection.totalBytes + by.Length;
                            } else {
                                // num keeps the raw byte count for bytesReceived, while
                                // chunkLength becomes the decoded length once an encoding is
                                // active.
                                int num = by.Length;
                                chunkLength = by.Length;
                                if (connection.parserState.GetEncoding() != null) {
                                    connection.parserState.TryDecodeChunk(by, 0, by.Length);
                                    by = connection.parserState.GetOutput();
                                    chunkLength = connection.parserState.GetOutputLength();
                                    // When the decoded array's length differs from the reported
                                    // output length and enabled is false, the output buffer is
                                    // used instead of the output array.
                                    if (!connection.enabled && by.Length != chunkLength) {
                                        by = connection.parserState.GetOutputBuffer();
                                    }
                                }
                                if (connection.logLevel >= 3) {
                                    connection.LogWarning(StringUtil._Jtf(by, chunkLength), SectionResponseBody);
                                }
                                connection.bytesReceived = connection.bytesReceived + num;
                                // totalBytes counts decoded bytes when decoding produced any, and
                                // raw bytes otherwise. For example, 100 raw bytes that decode to
                                // 250 add 100 to bytesReceived and 250 to totalBytes, and if they
                                // decode to 0 both grow by 100.
                                connection.totalBytes = connection.totalBytes + ((connection.parserState.GetEncoding() != null && chunkLength > 0) ? chunkLength : num);
                                if (connection.connectionState == 1) {
                                    int count = chunkLength;
                                    if (connection.contentLength > 0L) {
                                        // The in-memory body is capped at contentLength. For
                                        // example, with contentLength 1000, 900 bytes already
                                        // buffered and a 250-byte chunk, count is 100. Once the
                                        // buffer is full, count is 0 or less and nothing is
                                        // written.
                                        count = System.Math.Min(count, (int)(connection.contentLength - connection.bodyBuffer2.Size()));
                                    }
                                    if (count > 0) {
                                        connection.bodyBuffer2.Write(by, 0, count);
                                    }
                                    if (connection.enabled) {
                                        connection.responseCode = chunkLength;
                                    }
                                    if (!connection.isKeepAliveHeader && chunkLength > 0) {
                                        // Chunks are handed to OnDataBlock with their data only
                                        // outside the 401/407 case and only when not empty.
                                        connection.OnDataBlock(1, connection.bytesReceived, by);
                                    }
                                } else if (connection.connectionState == 2) {
                                    // Body chunks for the file are written after the dispatch, in
                                    // the write block, which may await.
                                    writePending = true;
                                }
                            }
                        } else if (stage == 3) {
                            connection.statusCode = 4;
                            connection.LogDebug2("Response Received", InfoCategory);
                            connection.LogInfo(string.Concat(new string[]{"Response:", connection.rawRequest, ", ", connection.GetBodyBytes().Length.ToString(), " Bytes Transferred"}));
                            connection.OnComplete(1);
                        }
                    }
                    if (writePending) {
                        try {
                            System.Runtime.CompilerServices.TaskAwaiter taskAwaiter;
                            if (currentState != 0) {
                                // Writes the decoded chunk (chunkLength bytes) to the target. If
                                // the write has not finished, the machine suspends with state 0.
                                taskAwaiter = connection.WriteRangeAsync(by, 0, chunkLength, SecurityProviderBase.EmptyBytes).GetAwaiter();
                                if (!taskAwaiter.IsCompleted) {
                                    state = 0;
                                    pendingAwaiter = taskAwaiter;
                                    builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter, ResponseEventStateMachine>(ref taskAwaiter, ref this);
                                    return;
                                }
                            } else {
                                taskAwaiter = pendingAwaiter;
                                pendingAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
                                state = -1;
                            }
                            taskAwaiter.GetResult();
                            if (!connection.isKeepAliveHeader && chunkLength > 0) {
                                // After a file write, OnDataBlock is raised with an empty array,
                                // since the data went to the file rather than to the handler.
                                connection.OnDataBlock(1, connection.bytesReceived, SecurityProviderBase.EmptyBytes);
                            }
                        } catch (PdfException exc) {
                            // A PdfException from the write sets connectionState back to 0 and
                            // reports the error, and the task still succeeds. Other exceptions
                            // fall to the outer catch and fault it.
                            connection.connectionState = 0;
                            connection.SetError(exc);
                            connection.ReportError(exc);
                        }
                    }
                } catch (System.Exception exc) {
                    state = -2;
                    builder.SetException(exc);
                    return;
                }
                state = -2;
                builder.SetResult();
            }
            [System.Diagnostics.DebuggerHiddenAttribute]
            void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine) {
                builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Sends a firewall request payload, then logs it once the send has finished.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct SendFirewallRequestStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine {
            public int state;
            public System.Runtime.CompilerServices.AsyncTaskMethodBuilder builder;
            public HttpConnection owner;
            public byte[] payload;
            private System.Runtime.CompilerServices.TaskAwaiter pendingAwaiter;
            void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext() {
                int currentState = state;
                HttpConnection connection = owner;
                try {
                    System.Runtime.CompilerServices.TaskAwaiter taskAwaiter;
                    if (currentState != 0) {
                        // The payload is sent first. Logging happens only after GetResult confirms
                        // the send, so a failed send faults the task and is never logged.
                        taskAwaiter = connection.SendBytesAsync3(payload).GetAwaiter();
                        if (!taskAwaiter.IsCompleted) {
                            state = 0;
                            pendingAwaiter = taskAwaiter;
                            builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter, SendFirewallRequestStateMachine>(ref taskAwaiter, ref this);
                            return;
                        }
                    } else {
                        taskAwaiter = pendingAwaiter;
                        pendingAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
                        state = -1;
                    }
                    taskAwaiter.GetResult();
                    // Exceptions from formatting or logging are swallowed, so a logging failure
                    // cannot fault a send that already succeeded.
                    try {
                        if (connection.logLevel >= 1) {
                            connection.LogStatus(connection.FormatBytes(payload), SectionFirewallRequest);
                        }
                    } catch (System.Exception) {
                    }
                } catch (System.Exception exc) {
                    state = -2;
                    builder.SetException(exc);
                    return;
                }
                state = -2;
                builder.SetResult();
            }
            [System.Diagnostics.DebuggerHiddenAttribute]
            void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine) {
                builder.SetStateMachine(stateMachine);
            }
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private partial struct SendRequestStateMachine2 : System.Runtime.CompilerServices.IAsyncStateMachine {
            /// <summary>
            /// Same state convention as the other machines: -1 while running, non-negative while
            /// suspended, -2 when finished.
            /// </summary>
            public int State;
            public System.Runtime.CompilerServices.AsyncTaskMethodBuilder Builder;
            public HttpConnection Owner;
            /// <summary>
            /// Url and AllowCompression are the call's parameters, kept for as long as the machine
            /// runs.
            /// </summary>
            public string Url;
            public bool AllowCompression;
            private string pendingText;
            private System.Exception pendingException;
            /// <summary>
            /// Each awaiter field holds one result type (Task, Task&lt;string&gt;, Task&lt;int&gt;
            /// or Task&lt;HttpRequestData&gt;), so a suspended await of any of these kinds can be
            /// resumed.
            /// </summary>
            private System.Runtime.CompilerServices.TaskAwaiter pendingAwaiter;
            private System.Runtime.CompilerServices.TaskAwaiter<string> pendingTextAwaiter;
            private object caughtObject;
            private int bytesSent;
            private System.Runtime.CompilerServices.TaskAwaiter<int> lengthAwaiter;
            private bool pendingFlag;
            private System.Runtime.CompilerServices.TaskAwaiter<Utilities.HttpRequestData> connectionAwaiter;
        }
    }
}

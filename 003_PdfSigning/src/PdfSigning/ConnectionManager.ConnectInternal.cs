/*
 * Connects, disconnects and sends data over a socket connection, optionally through a SOCKS5 or
 * HTTP CONNECT proxy. The proxy handshake messages are built byte by byte and passed to
 * ProcessChallengeAsync. ConnectInternalAsync checks the connection state and hands both
 * connecting and disconnecting to CloseCoreAsync. CloseCoreAsync picks the proxy or direct
 * endpoint, drives the connection and, in timeout mode, waits until connectionState changes. The
 * methods share connectionState (0, 1, 2, 3), timeoutMs and timeoutDeadlineTicks. A method that
 * finds no deadline set starts one and clears it when it finishes, so nested calls share the outer
 * deadline.
 */
namespace PdfSigning {
    using System;
    using System.Net;
    using System.Net.Sockets;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading.Tasks;

    internal partial class ConnectionManager : ExpectSession, ISslEvents {
        private async Task SendSocksGreetingAsync() {
            // SOCKS5 greeting per RFC 1928: version 5, two methods offered, 0 (no authentication)
            // and 2 (username/password).
            byte[] greeting = { 5, 2, 0, 2 };
            await ProcessChallengeAsync(greeting);
        }

        private async Task SendSocksAuthAsync() {
            byte[] request;
            var user = proxy.GetFirewallUser();
            var password = proxy.GetFirewallPassword();

            byte[] userBytes = StringUtil.ToBytes(user);
            byte[] passwordBytes = StringUtil.ToBytes(password);

            // RFC 1929 username/password request: version 1, one-byte user length, user, one-byte
            // password length, password. For example, user "ab" and password "xyz" give 3+2+3 = 8
            // bytes: 01 02 'a' 'b' 03 'x' 'y' 'z'.
            request = new byte[3 + userBytes.Length + passwordBytes.Length];
            request[0] = 0x01;
            request[1] = (byte)(userBytes.Length);
            Array.Copy(userBytes, 0, request, 2, userBytes.Length);
            request[2 + userBytes.Length] = (byte)(passwordBytes.Length);
            Array.Copy(passwordBytes, 0, request, 3 + userBytes.Length, passwordBytes.Length);

            await ProcessChallengeAsync(request);
        }

        private async Task SendHttpConnectAsync() {
            string request;

            // An IPv6 literal is bracketed so the colon before the port stays unambiguous, e.g.
            // ::1 and port 443 give "CONNECT [::1]:443 HTTP/1.0".
            string host = CoreUtilities.IsIPv6Text(remoteHost) ? "[" + remoteHost + "]" : remoteHost;
            request = "CONNECT " + host + ":" + Convert.ToString(remotePort) + " HTTP/1.0\r\n";
            var credentials = proxy.GetFirewallAuthorization();
            // The header is added only when the authorization string is non-empty, and the string
            // is sent unchanged after "Basic".
            if (credentials.Length > 0) {
                request += "Proxy-Authorization: Basic " + credentials + "\r\n";
            }
            request += BuildUserAgentHeader();

            await ProcessChallengeAsync(StringUtil.ToBytes(request.ToString()));

            // Any bytes in requestBytes follow the generated lines and come before
            // SecurityProviderBase.CrLfBytes, which is always sent last.
            if (requestBytes.Length > 0) {
                await ProcessChallengeAsync(requestBytes);
            }

            await ProcessChallengeAsync(SecurityProviderBase.CrLfBytes);
        }

        /// <summary>
        /// Reads the stream in chunks and sends each chunk with SendBlockAsync until a read returns
        /// 0 or less.
        /// </summary>
        public async Task ReadLoopAsync(App.Core.ByteStream stream, bool closeStreamOnExit) {
            try {
                try {
                    // Error 702: a non-blocking connection is rejected when the timeout is zero.
                    if (!connection.GetBlocking() && GetTimeoutMs() == 0) {
                        throw new PdfException(702, "This operation cannot be performed in a non-blocking manner.");
                    }

                    // Only a call that finds no deadline calls ResetTransferState. It clears
                    // timeoutDeadlineTicks in the finally block, so nested calls keep the outer
                    // deadline.
                    var resetTimeout = (timeoutMs > 0 && timeoutDeadlineTicks == 0);
                    if (resetTimeout) {
                        ResetTransferState();
                    }
                    try {
                        // A buffer size of 0 means the default of 65536 bytes.
                        var bufferSize = (GetOutBufferSize() == 0) ? 65536 : GetOutBufferSize();
                        byte[] buffer = new byte[bufferSize];
                        int bytesRead;
                        while ((bytesRead = await stream._GvG(buffer, 0, buffer.Length)) > 0) {
                            await SendBlockAsync(buffer, 0, bytesRead, 1);
                            // cachedPosition advances by the bytes sent, but only while
                            // hasCachedPosition is set.
                            if (hasCachedPosition) cachedPosition += bytesRead;
                        }
                        buffer = null;
                    } finally {
                        if (resetTimeout) {
                            timeoutDeadlineTicks = 0;

                            if (synchronizeEvents) {
                                OnStarted();
                            }
                        }
                    }
                } catch (System.IO.IOException ex) {
                    // Only IOException is wrapped, as error 305. A PdfException from
                    // SendBlockAsync passes through unchanged.
                    throw new PdfException(305, "Cannot read from stream: " + PdfException.GetMessage(ex));
                }
            } finally {
                // The stream is closed only on request. An IOException from Close is swallowed so
                // it cannot replace an exception already in flight.
                if (closeStreamOnExit && stream != null) {
                    try {
                        stream.Close();
                    } catch (System.IO.IOException) { }
                }
            }

        }

        /// <summary>
        /// encryptionActive is always stored, but it reaches the connection only while
        /// connectionState is 2.
        /// </summary>
        public async Task ApplyBlockingModeAsync(bool value) {
            encryptionActive = value;
            if (connectionState == 2) {
                await connection.SetEnabledAsync(value);
            }
        }

        public async Task ConnectInternalAsync(bool connect)  {

            // A timeout applies when timeoutMs is set, or when connecting with a
            // connectionTimeout.
            var useTimeout = (timeoutMs > 0 || (connect && connectionTimeout > 0));

            var resetTimeout = (useTimeout && timeoutDeadlineTicks == 0);
            if (connect) {
                if (connectionState == 1) {
                    throw new PdfException(ErrorAlreadyConnecting, "Already connecting. If you want to reconnect, close the current connection first.");
                }
                // When connecting and no new deadline is started, only bytesSent2 is reset.
                if (connectionState == 2) {
                    throw new PdfException(PortPop3, "Already connected. If you want to reconnect, close the current connection first.");
                }
                if (resetTimeout) {
                    ResetTransferState();
                } else {
                    bytesSent2 = 0;
                }
            }

            try {
                await CloseCoreAsync(connect, useTimeout);
            } finally {
                if (resetTimeout) {
                    timeoutDeadlineTicks = 0;

                    if (synchronizeEvents) {
                        OnStarted();
                    }
                }
            }
        }

        /// <summary>
        /// When connecting with connectionTimeout &gt; 0, timeoutMs is replaced for this call and
        /// restored in the finally block. For example, timeoutMs 30000 and connectionTimeout 5000
        /// connect under 5000, then timeoutMs returns to 30000. timeoutDeadlineTicks is restored
        /// only when absoluteTimeout is set.
        /// </summary>
        public async Task CloseCoreAsync(bool connect, bool useTimeout) {
            var savedTimeout = timeoutMs;
            var savedDeadline = timeoutDeadlineTicks;
            var restoreTimeout = false;

            if (connect && useTimeout) {
                if (connectionTimeout > 0) {
                    timeoutMs = connectionTimeout;
                    restoreTimeout = true;
                }
                if (timeoutMs > 0) {
                    ResetTransferState();
                }
            } else if (!connect && useTimeout) {
                if (timeoutMs > 0) {
                    UpdateTimeoutDeadline();
                }
            }

            try {
                if (connect) {
                    UpdateEffectiveTimeout();
                    ValidateProtocols();
                    // Proxy auto-detection runs only when not connected, a proxy exists,
                    // auto-detect is on and no proxy is already enabled. If the registry bypasses
                    // the host, the firewall type is set to 0 instead.
                    var needsProxySetup =
                          !IsConnected()
                          && proxy != null
                          && proxy.GetAutoDetect()
                          && !proxy.IsProxyEnabled();

                    if (needsProxySetup) {
                        if (!ProxyCredential.IsBypassedByRegistry(remoteHost, remotePort, null))
                        {
                            ConfigureProxy();
                        }
                        else
                        {
                            proxy.SetFirewallType(0);
                        }
                    }

                    
                    // The bypass list is checked on every connect, whatever the auto-detect
                    // setting, and its result sets whether the proxy is in use.
                    var bypassed = ProxyCredential.IsBypassedByList(GetEncoding(), remoteHost, remotePort, null);
                    if (proxy != null) {
                        proxy.SetProxyInUse(!bypassed);
                    }
                    
                    
                    // With a proxy, the socket targets the firewall host and port, and the
                    // handshake messages above then ask it for remoteHost.
                    if (HasProxyConfigured()) {
                        await connection.SetRemoteHostAsync(proxy.GetFirewallHost());
                        connection.SetRemotePort(proxy.GetFirewallPort());
                    } else {
                        await connection.SetRemoteHostAsync(remoteHost);
                        connection.SetRemotePort(remotePort);
                    }
                    

                    // Per-connection counters and the error are reset, and state 1 is set, before
                    // the connection is enabled.
                    negotiatedProtocols = "";
                    connectionState = 1;
                    bytesSent = 0;
                    sentHeaders.ResetLength();
                    SetError(null);
                    await connection.SetEnabledAsync(true);
                } else {
                    // Disconnecting in state 0 only calls ChangeConnectionAsync(false, false) and
                    // returns. Otherwise state 3 is set before the change.
                    if (connectionState == 0) {
                        await connection.ChangeConnectionAsync(false, false);
                        return;
                    } 
                    connectionState = 3;
                }
                // bytesReceived acts as a mode flag here: 1 in timeout mode, 2 otherwise. Only 1
                // leads to the wait loop below.
                bytesReceived = useTimeout ? 1 : 2;
                var savedState = connectionState;
                try {
                    await connection.ChangeConnectionAsync(connect, useTimeout);
                } catch (PdfException ex) {
                    // On failure the state drops to 0, except for a connect during which the state
                    // has become 3.
                    if (!connect || connectionState != 3) {
                        connectionState = 0;
                    }
                    throw ex;
                }
                if (bytesReceived == 1) {
                    // Waits while the state still equals its value before the change, or while SSL
                    // negotiation runs. When WaitTimeoutAsync throws, the state goes to 0 and the
                    // connection is switched off. OnErrorAsync runs only if the state was 2, and
                    // then the exception is rethrown.
                    while (savedState == connectionState || sslNegotiating) {
                        PdfException pending = null;
                        try {
                            await WaitTimeoutAsync();
                        } catch (PdfException ex) {
                            pending = ex;
                        }
                        if (pending != null) {
                            var error = pending;
                            var wasConnected = (connectionState == 2);
                            connectionState = 0;
                            await connection.ChangeConnectionAsync(false, false);
                            if (wasConnected) {
                                await OnErrorAsync(error);
                            }
                            throw error;
                        }
                    }
                }
                // A connect that returns without reaching state 2 raises the pending exception.
                if (connect && connectionState != 2) {
                    ThrowPendingException();
                }
            } finally {
                if (restoreTimeout){
                    timeoutMs = savedTimeout;
                    if (absoluteTimeout) timeoutDeadlineTicks = savedDeadline;
                }
                
            }
        }

        /// <summary>
        /// A null or empty buffer is ignored. Otherwise the whole buffer goes to SendRangeAsync2.
        /// </summary>
        public async Task WriteBufferAsync(byte[] buffer) {
            if (buffer == null || buffer.Length == 0) {
                return;
            }

            await SendRangeAsync2(buffer, 0, buffer.Length);
        }

        public async Task SendDataAsync(byte[] buffer, int offset, int count) {
            // hasCachedPosition is cleared on every call, even when nothing is sent.
            hasCachedPosition = false;
            if (buffer == null || count == 0) {
                return;
            }

            // Sending requires state 2; otherwise ErrorNotConnected is thrown.
            if (connectionState != 2) {
                throw new PdfException(ErrorNotConnected, "Action impossible while not connected.");
            }

            // Same pattern as ReadLoopAsync: only the call that finds no deadline calls
            // ResetTransferState and clears timeoutDeadlineTicks afterwards.
            var resetTimeout = timeoutMs > 0 && timeoutDeadlineTicks == 0;
            if (resetTimeout) {
                ResetTransferState();
            }
            try {
                await connection.SendRangeAsync(buffer, offset, count);
            } finally {
                if (resetTimeout) {
                    timeoutDeadlineTicks = 0;

                    if (synchronizeEvents) {
                        OnStarted();
                    }
                }
            }
        }
    }
}

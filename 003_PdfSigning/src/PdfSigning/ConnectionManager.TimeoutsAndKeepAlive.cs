/*
 * Runs the asynchronous and background steps of a connection: changing line mode between two
 * flushes, nudging the sender, closing quietly, negotiating SSL, and running timeout and
 * keep-alive loops. StartSslAsync checks the connection, then hands its argument to
 * ReadHeaderAsync as the timeout in seconds. ReadHeaderAsync builds and configures a security
 * stream, attaches it and waits for the handshake. The negotiatingSsl flag is shared by the two:
 * ReadHeaderAsync sets it and StartSslAsync's finally clears it. The timer and keep-alive methods
 * run in the background and coordinate through closeSignal and SyncRoot.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using App.Core;

namespace PdfSigning {

    internal partial class ConnectionManager : ExpectSession, ISslEvents
    {
        #region Async Methods

        private async Task SetLineModeAsync(byte[] delimiter, int maxLength, bool singleLine)
        {
            // The flag is read before the first flush, so the final flush uses the state from
            // before the new delimiter, line length and line mode were applied.
            var hasPending = GetEncryptionFlag();

            // The first flush runs with false, before any of the three settings below change.
            await FlushAsync(false);

            // All three settings are applied between the two awaited flushes, so the second flush
            // runs under the new delimiter, length and mode.
            SetEolDelimiter(delimiter);
            SetMaxLineLength(maxLength);
            SetSingleLineMode(singleLine);

            await FlushAsync(hasPending);
        }

        private async Task SetSendCountAsync(int count)
        {
            // The count is stored first, so the zero-length write that follows already sees it;
            // while closing, only the count changes.
            sendCount = count;

            if (!isClosing)
            {
                await WriteAsync(SecurityProviderBase.EmptyBytes, 0, 0, false);
            }
        }

        /// <summary>
        /// Closes with both flags false and discards only PdfException; any other exception type
        /// still reaches the caller.
        /// </summary>
        private async Task TryCloseAsync()
        {
            try
            {
                await CloseCoreAsync(false, false);
            }
            catch (PdfException)
            {
            }
        }

        private async Task StartSslAsync(int retryCount)
        {
            // This check is outside the try, so a failed check leaves negotiatingSsl untouched.
            if (!IsConnected())
                throw new PdfException(InvalidStateError, "StartSSL can only be invoked while the control is connected.");

            try
            {
                try
                {
                    await ReadHeaderAsync(retryCount);
                }
                catch (PdfException sslFailure)
                {
                    // The connection is closed after a failed handshake, and any PdfException from
                    // the close is dropped so the handshake failure is the one rethrown.
                    try
                    {
                        await CloseCoreAsync(false, false);
                    }
                    catch (PdfException)
                    {
                    }

                    throw sslFailure;
                }
            }
            finally
            {
                // Clears the flag that ReadHeaderAsync sets, whether negotiation succeeded or
                // threw.
                negotiatingSsl = false;
            }
        }

        private async Task<bool> ReadHeaderAsync(int timeoutSeconds)
        {
            ValidateProviderSettings();

            // When no fallback is required, the platform SecureChannel is used and this is Windows
            // only; otherwise the internal ClientHandshake is used.
            var useInternalApi = RequiresFallback();

            negotiatingSsl = true;

            IStreamBuffer securityStream = null;

            if (!useInternalApi)
            {
                if (!SecurityProviderBase.IsWindows())
                    throw new PdfException(702, "Functionality not available on " + ProtocolConstants.GetPlatformName() + ".");

                securityStream = new SecureChannel(isClient, sslProtocols, GetTimeout(), GetSslProviderName(), GetLocalPort2(), sslVisible, sslRevocationCheck, sslLocked);

                ((SecureChannel)securityStream).SetAlpnProtocols(alpnSetting);
                ((SecureChannel)securityStream).SetProtocolSettings(tlsOptions);

                // A saved session key is kept only if it is a CredentialHandle, the type the
                // platform API uses; any other key is dropped before being passed to SetTag.
                if (lastSessionKey != null && (!(lastSessionKey is CredentialHandle)))
                    lastSessionKey = null;

                FireSSLStatus("Using platform security API.");
            }
            else
            {
                securityStream = new ClientHandshake(isClient, GetLocalPort2());

                ((ClientHandshake)securityStream).SetEnableSni(sniEnabled);
                ((ClientHandshake)securityStream).SetSignatureAlgorithms(signatureAlgorithms);
                ((ClientHandshake)securityStream).SetEcdheCurves(keyExchangeAlgorithms);
                ((ClientHandshake)securityStream).SetSignatureSchemes(tlsSignatureSchemes);
                ((ClientHandshake)securityStream).SetSupportedGroups(tlsGroups);
                ((ClientHandshake)securityStream).SetLegacyGroups(tlsPreferredGroups);
                ((ClientHandshake)securityStream).SetCertificateFile(alpnSetting);
                ((ClientHandshake)securityStream).SetSessionTicket(sessionTicket);
                ((ClientHandshake)securityStream).SetAllowWeakCiphers(allowWeakDhKeys);
                ((ClientHandshake)securityStream).SetMinimumKeyBits(maxBufferSize);
                ((ClientHandshake)securityStream).SetHostNameOverride(caBundlePaths);
                ((ClientHandshake)securityStream).SetResumeSession(resumeSession);
                ((ClientHandshake)securityStream).SetSniHostName(sniHostName);
                ((ClientHandshake)securityStream).SetTrustedCerts(tlsOptions);
                ((ClientHandshake)securityStream).SetAllowResumption(allowResumption);
                ((ClientHandshake)securityStream).SetText(sslText);
                ((ClientHandshake)securityStream).SetProxyHost(tlsAlpn);

                // Likewise, the internal API keeps only a CachedSession key.
                if (lastSessionKey != null && (!(lastSessionKey is CachedSession)))
                    lastSessionKey = null;

                FireSSLStatus("Using internal security API.");
            }

            // The cipher list is checked against whichever API was chosen, before the common
            // settings are applied.
            ValidateCipherSuites(useInternalApi, cipherList);

            securityStream.SetValue(this);
            securityStream.SetCertificate(sslCert);
            securityStream.SetEnabled(IsCertificateRequired());
            securityStream.SetTag(lastSessionKey);
            securityStream.SetHandler(proxySettings);
            securityStream.SetLevel(sslOptions);
            // A client uses userAgent when it is non-empty and the remote host otherwise; a server
            // uses its local host.
            securityStream.SetSubjectText(isClient ? (StringUtil.IsNullOrEmpty(userAgent) ? GetRemoteHost() : userAgent) : GetLocalHost());
            securityStream.SetVisible(sslVisible);
            securityStream.SetLocked(useInternalApi ? internalSslLocked : sslLocked);
            securityStream.SetTitleText(cipherList);
            securityStream.SetAllowed(sslAllowed);
            securityStream.SetText(sslText);

            // The stream is attached only after it is fully configured.
            await connection.AttachAsync(securityStream);

            // With a timeout of zero or less, the method returns without waiting for the
            // handshake.
            if (timeoutSeconds > 0)
            {
                // The deadline is fixed once, and each ConnectAsync call gets only the time left
                // until it, so retries cannot extend the total wait.
                var deadlineTicks = Clock.Now2() + (timeoutSeconds * TimeoutMultiplier);
                var lastState = connectionState;
                // Waiting stops when bytesSent2 reaches 3 or connectionState changes from its
                // value at the start.
                while (bytesSent2 != 3 && connectionState == lastState)
                {
                    await ConnectAsync((int)(deadlineTicks - Clock.Now2()));
                }

                // A state of 0 or 3 counts as a disconnect; the stream's own stored exception is
                // thrown in preference to the generic error.
                if (connectionState == 0 || connectionState == 3)
                {
                    if (!useInternalApi)
                    {
                        var channel = securityStream as SecureChannel;
                        if (channel.GetException() != null)
                            throw channel.GetException();
                    }
                    else
                    {
                        var handshake = securityStream as ClientHandshake;
                        if (handshake.lastException != null)
                            throw handshake.lastException;
                    }

                    throw new PdfException(RemoteDisconnectedError, "Remote host disconnected during SSL negotiation.");
                }

                if (!useInternalApi)
                {
                    negotiatedProtocol = (securityStream as SecureChannel).GetApplicationProtocol();
                }
                else
                {
                    negotiatedProtocol = (securityStream as ClientHandshake).GetNegotiatedProtocols();
                }

            }

            // Reaching the end always yields true; failures surface only as exceptions.
            return true;

        }

        private async Task ResetConnectionAsync()
        {
            await connection.DetachAsync();

            // Resetting to 0 matters because the handshake loop compares this counter with 3.
            bytesSent2 = 0;
        }

        #endregion

        #region Background Methods

        /// <summary>
        /// Being async void, this method's exceptions cannot be awaited by the caller; it swaps a
        /// fresh completion source into closeSignal and waits for the delay or that source,
        /// whichever finishes first.
        /// </summary>
        private async void StartTimeoutTimer(int delayFactor)
        {
            var completionSource = new TaskCompletionSource<int>();

            Interlocked.Exchange(ref closeSignal, completionSource);

            Task delayTask = Task.Delay(delayFactor * TimeoutMultiplier);
            var finished = await Task.WhenAny(delayTask, completionSource.Task);

            if (delayTask == finished && IsConnected())
            {
                // The signal is cleared only if it still holds this timer's source, so a newer
                // timer's source is not removed.
                Interlocked.CompareExchange(ref closeSignal, null, completionSource);
                completionSource.SetResult(1);

                await WaitTimeoutAsync();

                // The close event is raised only if the connection survived WaitTimeoutAsync and
                // pollInterval is positive.
                if (IsConnected() && pollInterval > 0)
                    RaiseCloseEvent(pollInterval);
            }
        }

        private async Task NotifyTimeoutAsync()
        {
            // Uses timeoutMs when a deadline is set and 20 otherwise.
            var delay = timeoutDeadlineTicks != 0 ? timeoutMs : 20;

            await SendNotification(delay);
        }

        private async Task KeepAliveAsync()
        {
            // The budget is a product that drops by 20 each pass; for example, 100 allows at most
            // 5 passes.
            var remainingMs = GetTimeoutMs() * timeoutInMilliseconds;
            while (remainingMs > 0 && (IsConnected() || (proxy != null && proxy.IsActive())))
            {
                await CoreUtilities.DelayAsync(SyncRoot, 20);

                remainingMs -= 20;

                // Only on the worker thread is the connection cancelled, under SyncRoot, and the
                // event queue then processed outside the lock.
                if (CoreUtilities.GetCurrentThread() == workerThread)
                {
                    lock (SyncRoot)
                    {
                        connection.Cancel();
                    }
                    await eventQueue.ProcessAsync();
                }
            }
        }

        #endregion

    }
}

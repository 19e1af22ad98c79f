/*
 * Routes outgoing buffers for a connection and runs a command/response cycle over shared fields.
 * ExecuteCommandAsync resets responseLimit, pendingCommand, responseText and sentHeaders, flushes,
 * then polls until responseText is set. While connectionState is 2, PendingSendAsync collects
 * outgoing buffers in sentHeaders, and that capture is what sets responseText and ends the poll.
 * In other states, buffers go to a sender chosen by the proxy mode, or wait on the connection's
 * pending write. EstablishAsync and the SSL callbacks record errors in PendingException through
 * SetError, then log and report the outcome.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Net.Sockets;
using System.Text;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace PdfSigning
{
    internal partial class ConnectionManager : ExpectSession, ISslEvents
    {
        /// <summary>
        /// Returns without sending anything once PendingException is set.
        /// </summary>
        private async Task PendingSendAsync(byte[] buffer, bool flag)
        {
            if (PendingException != null)
            {
                return;
            }
            if (connectionState == 2)
            {
                if (responseText == null)
                {
                    // The byte count is lastError when enabled is true and the whole buffer
                    // otherwise; every write below uses the same rule.
                    sentHeaders.Append(buffer, 0, enabled ? lastError : buffer.Length);
                    // Capture ends when flag is set, or when responseLimit is positive and the
                    // collected length reaches it. With responseLimit 100 and 40-byte buffers, the
                    // third append gives 120 >= 100 and ends it; with responseLimit 0, only flag
                    // ends it.
                    if (flag || (responseLimit > 0 && sentHeaders.GetLength() >= responseLimit))
                    {
                        await FlushAsync(false);
                        // With no pending command, the text uses the encoding ExecuteCommandAsync
                        // set on sentHeaders; otherwise StringUtil.Decode receives the command
                        // string.
                        if (pendingCommand == null)
                        {
                            responseText = sentHeaders.GetString();
                        }
                        else
                        {
                            responseText = StringUtil.Decode(sentHeaders.GetBytes(), pendingCommand);
                        }
                        // Clearing leaves the buffer empty for the next capture, and the non-null
                        // responseText ends the wait loop in ExecuteCommandAsync.
                        sentHeaders.Clear();
                        CoreUtilities.Ignore(SyncRoot);
                    }
                }
                else
                {
                    // Once a response is captured, later buffers are copied to credentialStore,
                    // and a failed copy is only recorded, so the buffer is still forwarded below.
                    try
                    {
                        if (credentialStore != null)
                        {
                            await credentialStore.WriteAsync(buffer, 0, enabled ? lastError : buffer.Length);
                        }
                    }
                    catch (Exception ex)
                    {
                        SetError(ex);
                    }
                }
                // The buffer is forwarded whether or not it was captured.
                if (sendCount > 0)
                {
                    await WriteAsync(buffer, 0, enabled ? lastError : buffer.Length, flag);
                }
                else
                {
                    await SendDataAsync(buffer, flag);
                }
                return;
            }
            try
            {
                // A null proxy, mode 0 or an inactive proxy takes the direct path in the else
                // branch.
                if (proxy != null && proxy.GetMode() != 0 && proxy.IsActive())
                {
                    // Every active mode except 1 first hands the buffer to OnDataReceived; modes
                    // not listed in the switch send nothing.
                    if (proxy.GetMode() != 1)
                    {
                        OnDataReceived(buffer);
                    }
                    switch (proxy.GetMode())
                    {
                        case 1:
                            await SendAuthPacketAsync(buffer, flag);
                            break;
                        case 8:
                            await SendCredentialsAsync(buffer, flag);
                            break;
                        case 4:
                        case 5:
                        case 11:
                            await SendSignedDataAsync(buffer, flag);
                            break;
                        case 2:
                        case 10:
                            await SendEncryptedAsync(buffer, flag);
                            break;
                        case 3:
                            await SendPacketAsync(buffer, flag);
                            break;
                    }
                }
                else
                {
                    // Waits while the pending write is unchanged and the state is not 3. If the
                    // state turns 2, the buffer goes out through WriteRecordAsync; if the pending
                    // write clears first, the loop ends without writing.
                    object pending = connection.GetPendingWrite();
                    while (pending == connection.GetPendingWrite() && connectionState != 3)
                    {
                        await CoreUtilities.DelayAsync(SyncRoot, PortSocks);
                        if (connectionState == 2)
                        {
                            await WriteRecordAsync(buffer, flag);
                            break;
                        }
                        if (connection.GetPendingWrite() == null)
                        {
                            break;
                        }
                    }
                }
            }
            catch (PdfException ex)
            {
                // The error is recorded first, and a failure while resuming is swallowed, so
                // PendingException keeps the original error.
                SetError(ex);
                if (bytesReceived == 1)
                {
                    connectionState = 0;
                }
                try
                {
                    await connection.ResumeAsync(false, false);
                }
                catch (PdfException)
                {
                }
            }
        }

        /// <summary>
        /// Records the failure before branching, so the calls below see it in PendingException.
        /// State 1 sends a close notify, with a default error when none is pending; any other
        /// nonzero state goes to OnErrorAsync; state 0 only closes the proxy.
        /// </summary>
        private async Task EstablishAsync(PdfException failure)
        {
            if (failure != null)
            {
                SetError(failure);
            }
            StopRecording();
            // ConnectIfNeededAsync looks for 3 in this counter when mode is 1.
            bytesSent2 = 0;
            if (connectionState == 1)
            {
                await SendCloseNotifyAsync(PendingException ?? new PdfException(ErrorConnectionFailed, "Could not establish connection."));
            }
            else if (connectionState != 0)
            {
                await OnErrorAsync(PendingException);
            }
            if (proxy != null)
            {
                proxy.Close(false);
            }
        }

        private async Task ConnectIfNeededAsync()
        {
            bool ready = connectionState == 2;
            // In mode 1, readiness depends on bytesSent2 reaching 3 instead of on the connection
            // state.
            if (mode == 1)
            {
                ready = bytesSent2 == 3;
            }
            if (ready)
            {
                await ReadLoopAsync2();
            }
        }

        private async Task DisposeAsync2()
        {
            logger?.Flush();
        }

        private async Task SslFinishAsync(PdfException error, object sslArg1, object sslArg2)
        {
            // When called from a thread other than workerThread, it queues its arguments, waits,
            // and returns without logging or reporting here.
            if (workerThread != null && CoreUtilities.GetCurrentThread() != workerThread)
            {
                eventQueue.Enqueue(error, sslArg1, sslArg2);
                WaitForEventQueue();
                return;
            }
            if (error != null)
            {
                SetError(error);
                LogResult("SSL connection broken.", PendingException);
            }
            else
            {
                LogResult("SSL handshake complete.", PendingException);
            }
            await ReportFailureAsync(error, sslArg1, sslArg2, false);
        }

        /// <summary>
        /// Matches SslFinishAsync except that it has no thread check and passes true to
        /// ReportFailureAsync.
        /// </summary>
        private async Task SslHandshakeAsync(PdfException error, object sslArg1, object sslArg2)
        {
            if (error != null)
            {
                SetError(error);
                LogResult("SSL connection broken.", PendingException);
            }
            else
            {
                LogResult("SSL handshake complete.", PendingException);
            }
            await ReportFailureAsync(error, sslArg1, sslArg2, true);
        }

        private async Task<string> ReadLineAsync()
        {
            return await ReadStringAsyncByCount(0);
        }

        private async Task<string> ReadLineAtAsync(int lineIndex)
        {
            return await ReadUntilAsync(lineIndex, null);
        }

        /// <summary>
        /// timeout is stored as responseLimit, which PendingSendAsync compares with a byte length
        /// rather than a time.
        /// </summary>
        private async Task<string> ExecuteCommandAsync(int timeout, string command)
        {
            if (connectionState != 2)
            {
                throw new PdfException(ErrorNotConnected, "Action impossible while not connected.");
            }
            responseLimit = timeout;
            pendingCommand = command;
            responseText = null;
            sentHeaders.Clear();
            sentHeaders.SetEncoding(CharsetState.GetEncoding());
            // The fields are reset before the flush, so any capture it triggers starts from an
            // empty buffer with the current encoding.
            await FlushAsync(true);
            while (responseText == null)
            {
                // A closed connection ends the wait by throwing PendingException if one is set, or
                // a generic error otherwise.
                if (!IsConnected())
                {
                    throw PendingException ?? new PdfException(ErrorConnectionFailed, "Connection closed.");
                }
                await WaitTimeoutAsync();
            }
            // Zeroing responseLimit turns off the length limit in PendingSendAsync, and clearing
            // pendingCommand brings back the default decoding for later captures.
            responseLimit = 0;
            pendingCommand = null;
            return responseText;
        }
    }
}

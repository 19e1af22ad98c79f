/*
 * Reassembles incoming handshake bytes into whole messages and dispatches each one by its type
 * byte. NegotiateAsync clears the per-negotiation state, then either runs the client-side
 * handshake at once or leaves the server side waiting with handshakeState set to 2.
 * ProcessHandshakeDataAsync joins saved leftover bytes with each new fragment under stateLock. It
 * splits off every message whose 4-byte header shows it is complete and keeps the rest for the
 * next call. HandleMessageAsync logs most messages through WriteRecordFragment and routes each to
 * a handler chosen by type, and for some types by whether pendingContext uses a TLS 1.3 version.
 */
namespace PdfSigning
{
    using System;
    using System.Net.Security;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading.Tasks;

    internal partial class ClientHandshake : IStreamBuffer {
        // <summary>
        // This is where all of the work of this class happens: Negotiating with the server to establish the SSL/TLS
        // connection.
        // </summary>
        async Task NegotiateAsync(IAsyncStream listener)
        {
            handshakeListener = listener;

            try
            {
                // Contexts, negotiated protocols, flags and proxy credentials are cleared so that
                // a repeated negotiation starts from an empty state.
                activeContext = pendingContext = null;
                negotiatedProtocols = "";
                extendedMasterRequested = shutdownPending = false;
                proxyUser = proxyPassword = "";

                if (isClientRole)
                {
                    // In the client role isFinished starts out equal to allowSslV3 rather than
                    // false, and the handshake is driven from here.
                    isFinished = allowSslV3;
                    await CompleteHandshakeAsync();
                }
                else
                {
                    // The server role sends nothing here; it only sets its starting state and
                    // returns.
                    isFinished = false;
                    handshakeState = 2;
                }
            }
            catch (Exception ex)
            {
                // Every failure is first passed to HandleExceptionAsync, then thrown again wrapped
                // in a PdfException.
                await HandleExceptionAsync(ex);
                throw new PdfException(ex);
            }
        }

        /// <summary>
        /// Concatenates leftoverBytes and the new fragment and handles each complete message in
        /// order. For example, 3 leftover bytes plus a 10-byte fragment give a 13-byte buffer.
        /// </summary>
        internal async Task ProcessHandshakeDataAsync(byte[] fragment) {
            TlsBuffer buffer;
            // The lock covers only reading and replacing leftoverBytes. Message handling runs
            // outside it.
            lock (stateLock) {
                int leftoverLength = (leftoverBytes != null) ? leftoverBytes.Length : 0;
                buffer = new TlsBuffer(leftoverLength + fragment.Length);
                // Get left overs
                if (leftoverLength > 0) buffer.Append(leftoverBytes);
                // Append new data
                buffer.Append(fragment);
            }
            // positions at beginning
            buffer.Rewind();
            // The condition is at least 4, so a message with an empty body (exactly 4 bytes) left
            // at the end of the buffer is handled here as well.
            while (buffer.Remaining() >= 4) {
                // The 3 length bytes after the type byte are read by absolute position, so the
                // buffer position does not move yet.
                var messageLength = StringUtil.BytesToInt(buffer.GetBytes(buffer.Position() + 1, 3), 0, 3);
                // If a message with length 300 has fewer than 304 bytes left, the loop stops with
                // the position still at its header, so the header is saved as leftover too.
                if (buffer.Remaining() < messageLength + 4) break; // Not enough bytes to read in fragment, expect more to come

                // Each message, including its 4-byte header, is copied into its own buffer, so the
                // handler sees it starting at the type byte.
                TlsBuffer message = new TlsBuffer(buffer.ReadBytes(messageLength + 4));
                await HandleMessageAsync(message);
            }
            lock (stateLock) {
                // This replaces the earlier leftover, which is already part of buffer. When every
                // byte was consumed, zero bytes are read.
                leftoverBytes = buffer.ReadBytes(buffer.Remaining()); // Move bytes we can't process into unhandled fragment
            }
        }

        /// <summary>
        /// start is kept so the full message, header included, can be passed to WriteRecordFragment
        /// and the hex dumps after the header has been read.
        /// </summary>
        async Task HandleMessageAsync(TlsBuffer message) {
            var start = message.Position();
            var type = message.ReadByte();
            var length = message.ReadUInt24(); // Len
            // NOTE: Add 4 bytes for type/length fields
            var totalLength = length + 4;

            switch (type) {
                case 0: // HelloRequest
                    await ReadExtensionsAsync(message, length);
                    break;
                case 1: // ClientHello
                    RaiseStatus("ClientHello message received");

                    // Store the handshake messages to be used for the Finished message, since we are starting over
                    if (!useServerKeys || pendingContext == null || !pendingContext.IsRenegotiating) handshakeMessages = new TlsBuffer();
                    WriteRecordFragment(type, message, start, totalLength);

                    if (debugEnabled) WriteHexDump("ClientHello", message.GetBytes(start, totalLength));

                    // HasVersionMaskE picks between the two handlers, and the same test is used
                    // again for ServerHello.
                    if (HasVersionMaskE())
                        await ReadEncryptedRecordAsync(message, length);
                    else
                        await ProcessKeyExchangeAsync(message, length);
                    break;
                case 2: // ServerHello
                    if (debugEnabled) WriteHexDump("ServerHello", message.GetBytes(start, totalLength));
                    WriteRecordFragment(type, message, start, totalLength);

                    if (HasVersionMaskE())
                        await ReadFinishedAsync(message, length);
                    else
                        await ReadCertificateVerifyAsync(message, length);
                    break;
                case 4: // NewSessionTicket
                    if (debugEnabled) WriteHexDump("NEW_SESSION_TICKET", message.GetBytes(start, totalLength));
                    // This type is logged only when useServerKeys is false.
                    if (!useServerKeys) WriteRecordFragment(type, message, start, totalLength);
                    // this must be exactly this size packet or error occurs
                    if (ProcessKeyExchange(message, useServerKeys) != length)
                        await SendAlertMessageAsync(50, "Invalid NEW_SESSION_TICKET length.");
                    break;
                case 5: // EndOfEarlyData
                    if (debugEnabled) WriteHexDump("EndOfEarlyData", message.GetBytes(start, totalLength));
                    WriteRecordFragment(type, message, start, totalLength);
                    await ProcessServerFinishedAsync(message);
                    break;
                case 8: // EncryptedExtensions
                    if (debugEnabled) WriteHexDump("EncryptedExtensions", message.GetBytes(start, totalLength));
                    WriteRecordFragment(type, message, start, totalLength);
                    if (await ReadKeyExchangeAsync(message) != length)
                        await SendAlertMessageAsync(50, "Invalid Encrypted Extensions length.");
                    break;
                case 11: // Certificate
                    if (debugEnabled) WriteHexDump("CERTIFICATE", message.GetBytes(start, totalLength));
                    WriteRecordFragment(type, message, start, totalLength);
                    // pendingContext is dereferenced without a check, so it must already be set
                    // when a Certificate, CertificateRequest or CertificateVerify message arrives.
                    if (TlsContext.IsTls13Version(pendingContext.ProtocolVersion))
                        await ReadSupportedGroupsAsync(message, length); // TLS 1.3
                    else
                        await ReadServerNameAsync(message, length);
                    break;
                case 12: // ServerKeyExchange
                    WriteRecordFragment(type, message, start, totalLength);
                    await ReadPskModesAsync(message, length);
                    break;
                case 13: // CertificateRequest
                    WriteRecordFragment(type, message, start, totalLength);
                    if (TlsContext.IsTls13Version(pendingContext.ProtocolVersion))
                        await ReadAlpnAsync(message, length); // TLS 1.3
                    else
                        await ReadSupportedVersionsAsync(message, length);
                    break;
                case 14: // ServerHelloDone
                    WriteRecordFragment(type, message, start, totalLength);
                    await SendAlertAsync(length);
                    break;
                case 15: // CertificateVerify
                    if (debugEnabled) WriteHexDump("CERTIFICATE_VERIFY", message.GetBytes(start, totalLength));
                    if (TlsContext.IsTls13Version(pendingContext.ProtocolVersion))
                        await ReadKeyShareAsync(message, length);
                    else
                        await ReadSignatureAlgorithmsAsync(message, length);
                    // Unlike the other types, CertificateVerify is logged only after its handler
                    // has run.
                    WriteRecordFragment(type, message, start, totalLength);
                    break;
                case 16: // ClientKeyExchange
                    WriteRecordFragment(type, message, start, totalLength);
                    await FlushOutputAsync(message, length);
                    // Key block derivation runs only after FlushOutputAsync has finished.
                    DeriveKeyBlock(pendingContext);
                    break;
                case 20: // Finished
                    if (debugEnabled) WriteHexDump("FINISHED", message.GetBytes(start, totalLength));
                    await WriteRecordAsync(message, length);
                    WriteRecordFragment(type, message, start, totalLength);
                    // With useServerKeys, a client-side context derives traffic secrets and sends
                    // ChangeCipherSpec. With the extended master secret it first awaits
                    // ReceiveServerHelloAsync and ReceiveFinishedAsync. Every context is then
                    // reset.
                    if (useServerKeys) {
                        if (pendingContext.IsClient) {
                            DeriveTrafficSecrets(false);
                            if (pendingContext.ExtendedMasterSecretUsed) {
                                await ReceiveServerHelloAsync();
                                await ReceiveFinishedAsync();
                            }
                            await SendChangeCipherSpecAsync(pendingContext); // Send ChangeCipherSpec
                        }
                        ResetSecurityParameters(pendingContext);
                    }
                    else if ((isClientRole && isEstablished) || (!isClientRole && !isEstablished)) {
                        await ReadServerKeyExchangeAsync();
                        await SendChangeCipherSpecAsync(pendingContext);
                    }
                    // SendFinishedAsync2 runs on every path through this case.
                    await SendFinishedAsync2();
                    // A server-side context with useServerKeys gets a further ChangeCipherSpec
                    // call, this time with true.
                    if (useServerKeys && !pendingContext.IsClient)
                        await SendChangeCipherSpecAsync(true);
                    break;
                default:
                    // Unknown types only raise a status. The message has already been consumed, so
                    // the loop goes on with the next one.
                    RaiseStatus("Unexpected Handshake message: " + type.ToString());
                    break;
            }
        }

        /// <summary>
        /// Rewinds to the type byte, skips two bytes and tests the next byte. Both paths end in a
        /// PdfException.
        /// </summary>
        async Task ProcessServerFinishedAsync(TlsBuffer message) {
            message.Rewind();
            message.ReadUInt16();
            if (message.ReadByte() == 1) { // ClientHello
                // When that byte is 1, a client context is created with the version read from the
                // next two bytes. An alert with arguments 2 and 40 is sent before throwing.
                pendingContext = CreateClientContext();
                pendingContext.ProtocolVersion = message.ReadUInt16();

                await SendAlertAsync(2, 40);
                throw new PdfException(AlertCodeLevel, "SSL 3.0 and SSL 2.0 are not supported");
            }

            throw new PdfException(AlertCodeLevel, "SSL 2.0 not supported");
        }
    }
}

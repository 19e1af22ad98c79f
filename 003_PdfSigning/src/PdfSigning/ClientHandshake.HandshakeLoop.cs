/*
 * Runs a client-side TLS-style handshake over state shared through pendingContext, handshakeState,
 * isEstablished and activeContext. RunHandshakeAsync picks one of three paths: the useServerKeys
 * sequence, resumption from cached settings, or the full exchange. ProcessHandshakeMessageAsync
 * picks the next message from the key-exchange value. Certificate and key-exchange signature
 * checks report through RaiseStatus and RaiseAlert. On rejection they send an alert and then throw
 * PdfException, so a failed check never returns normally.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.ExceptionServices;
namespace PdfSigning;

partial class ClientHandshake : IStreamBuffer {

    /// <summary>
    /// Maps the key-exchange value from the primary hash transform to one send: 2 validates the
    /// server certificate only when IsRsaKeyLarge is true, 5 to 10 send a client key exchange, and
    /// 11, 12 and 15 send a certificate verify. Any other value sends nothing.
    /// </summary>
    async public System.Threading.Tasks.Task ProcessHandshakeMessageAsync() {

        switch (pendingContext.PrimaryHashContext.Transform.GetKeyExchange()) {
            case 2:
                if (pendingContext.IsRsaKeyLarge())
                    await ValidateServerCertificateAsync();
                break;
            case 5:
            case 6:
            case 7:
            case 8:
            case 9:
            case 10:
                await SendClientKeyExchangeAsync();
                break;
            case 11:
            case 12:
            case 15:
                await SendCertificateVerifyAsync();
                break;
        }
    }

    async public System.Threading.Tasks.Task ShutdownAsync() {

        // Any exception from StartHandshakeAsync is discarded so that handshakeState is still
        // moved to ChangeCipherSpecContentType; only a second call, made once that state is
        // reached, clears the listener.
        if (handshakeState != ChangeCipherSpecContentType) {
            try {
                await StartHandshakeAsync();
            }
            catch (System.Exception) {
            }
            handshakeState = ChangeCipherSpecContentType;
        }
        else {
            handshakeListener = null;
        }
    }

    async public System.Threading.Tasks.Task RunHandshakeAsync(CachedSession settings) {

        // Handshake secrets are derived after the certificate is sent and before the finished data
        // is computed, because that step and the peer messages that follow depend on them.
        if (useServerKeys) {
            await SendCertificateAsync(pendingContext);
            DeriveHandshakeSecrets();
            await ComputeFinishedAsync(pendingContext);

            // On an established session the certificate request, server hello and finished steps
            // are skipped and the sequence goes straight to change cipher spec.
            if (!isEstablished) {
                if (isClientSide && !pendingContext.PrimaryHashContext.Transform.IsAnonymousKeyExchange())
                    await HandleCertificateRequestAsync();

                await ReceiveServerHelloAsync();
                await ReceiveFinishedAsync();
            }

            await SendChangeCipherSpecAsync(pendingContext);
            DeriveTrafficSecrets(true);

            // With early data, the secondary hash is keyed with the client early key and IV, and
            // the state becomes PrintableMinimum. Otherwise a client-side, non-anonymous exchange
            // moves to state 3 and every other case to 8.
            if (earlyDataEnabled) {
                pendingContext.UpdateSecondaryHash(pendingContext.ClientEarlyKey, pendingContext.ClientEarlyIv);
                pendingContext.PrimaryHashContext.UpdateData(pendingContext.ClientEarlyIv);
                handshakeState = PrintableMinimum;
            }
            else {
                handshakeState = (isClientSide && !pendingContext.PrimaryHashContext.Transform.IsAnonymousKeyExchange()) ? 3 : 8;
            }
            return;
        }

        await ProcessHandshakeAsync(pendingContext);
        handshakeState = 8;
        // activeContext is created only once, so a context from an earlier handshake is reused.
        if (activeContext == null)
            activeContext = CreateClientContext();

        // Resumption: the master secret comes from the cached settings, and isEstablished is set
        // before the key block is derived, so the full exchange below is skipped.
        if (settings != null) {
            pendingContext._o7b = settings.GetMasterSecret();
            isEstablished = true;
            DeriveKeyBlock(pendingContext);
            await ReadServerKeyExchangeAsync();
            await SendChangeCipherSpecAsync(pendingContext);
            return;
        }

        InitializeReceiveBuffer();
        try {
            if (clientOptions != null && !pendingContext.PrimaryHashContext.Transform.IsAnonymousKeyExchange())
                await SendClientHelloAsync();

            await ReceiveCertificateAsync();

            if (isClientSide && !pendingContext.PrimaryHashContext.Transform.IsAnonymousKeyExchange())
                await SendClientFinishedAsync();

            await ReceiveServerFinishedAsync();
        }
        finally {
            // The next record is read even when a step in the try block throws.
            await ReadNextRecordAsync();
        }
    }

    /// <summary>
    /// Builds one PEM chain from every certificate, each followed by CRLF, then runs the builder's
    /// validation. For the client role, a TLS 1.2 signature-algorithm check follows, and a
    /// host-name check runs unless bit 0x80000000 of connectionFlags is set. Each later check runs
    /// only while the result is still ErrorCodeNone.
    /// </summary>
    async private System.Threading.Tasks.Task<bool> VerifyCertificateAsync(Utilities.ByteArrayList certificates, Certificate2 connection) {

        string[] errorMessages = new string[1];
        string[] errorDescriptions = new string[1];
        uint result;

        string pemChain = "";
        for (int i = 0; i < certificates.Count; i++) {
            pemChain += StringUtil.BytesAsText(StringUtil.ToPem((byte[])certificates[i], "CERTIFICATE")) + "\r\n";
        }

        int checkFlags = extensionFlags.GetFlags();
        result = await CertificateBuilder.RunValidationAsync(
          connection,
          pemChain,
          alpnList,
          extensionFlags.KeyHash,
          hostNameOverride,
          connectionFlags,
          errorMessages,
          errorDescriptions,
          checkFlags,
          allowResumption,
          "");

        if (result == ((uint)TlsConstants.ErrorCodeNone) && isClientRole && pendingContext.IsTls12()) {
            result = CertificateBuilder.ValidateSignatureAlgorithm(signatureAlgorithmList, connection, errorDescriptions);
        }

        if (result == ((uint)TlsConstants.ErrorCodeNone) && isClientRole && (connectionFlags & ((long)0x80000000)) == 0) {
            result = CertificateBuilder.ValidateServerCertificate(targetHost, connection, errorDescriptions);
        }

        if (checkFlags != 0 && result == ((uint)TlsConstants.ErrorCodeNone)) {
            RaiseStatus("OCSP/CRL check OK.");
        }

        // A message in errorMessages[0] raises an alert, but processing continues.
        if (!StringUtil.IsNullOrEmptyText(errorMessages[0])) {
            RaiseAlert(AlertCodeHandshake, errorMessages[0]);
        }

        // This result throws at once, before the acceptance callbacks can see it.
        if (result == 0x118)
        {

            RaiseStatus(errorDescriptions[0]);
            throw new PdfException(AlertCodeHandshake, errorDescriptions[0]);
        }

        // role names the peer being checked: the client role verifies the "Server" certificate.
        string role = isClientRole ? "Server" : "Client";

        if (result != ((uint)TlsConstants.ErrorCodeNone)) {
            string errorText =
              "Error verifying " + role + " certificate: " +
              StringUtil.ToHexPadded((long)result, 4, true) +
              " " + errorDescriptions[0];
            RaiseStatus(errorText);
            RaiseAlert(AlertCodeHandshake, errorText);
        }

        // The callback makes the final decision and receives the nonzero result, so it may still
        // accept a chain that failed validation. A rejection sends alert (2, 46) and throws, so
        // this method only ever returns true.
        bool accepted = false;
        if (isClientRole) {
            accepted = ValidateServerCertificate(StringUtil.ToBytes(pemChain), connection, result, errorDescriptions[0]);
        }
        else {
            accepted = ValidateClientCertificate(StringUtil.ToBytes(pemChain), connection, result, errorDescriptions[0]);
        }

        if (!accepted) {
            await SendAlertAsync(2, 46);
            RaiseStatus(role + " certificate verification failed. Aborting connection...");
            throw new PdfException(AlertCodeHandshake, role + " certificate verification failed. Connection aborted.");
        }

        return accepted;

    }

    async public System.Threading.Tasks.Task VerifyKeyExchangeAsync(byte[] signedParams, TlsBuffer signatureBuffer, string hashName, bool usePss) {
        // The signed data is ClientRandom, then pendingContext._DU, then the signed parameters.
        // The signature is a 16-bit length followed by that many bytes.
        byte[] signedData = TlsConstants.ConcatBytesThree(
          pendingContext.ClientRandom,
          pendingContext._DU,
          signedParams);
        byte[] signatureBytes = signatureBuffer.ReadBytes(signatureBuffer.ReadInt16());
        if (!pendingContext.VerifyRsaSignature(
          signedData,
          signatureBytes,
          hashName,
          usePss)) {
            await SendAlertAsync(1, 40);
            throw new PdfException(NoCertificateError, "Failed to verify key exchange signature");
        }


    }

    async public System.Threading.Tasks.Task SendServerHelloDoneAsync() {
        // Sends a message of type 14 built from the header alone.
        await ProcessRecordAsync(CreateMessageHeader(14));
        RaiseStatus("ServerHelloDone message sent");
    }

    /// <summary>
    /// The caller's level becomes the second argument of the two-integer overload, with 2 fixed as
    /// the first.
    /// </summary>
    async private System.Threading.Tasks.Task SendAlertAsync(int level, string message) {
        await SendAlertAsync(2, level);
        throw new PdfException(message);
    }

    /// <summary>
    /// Sends alert (2, HandshakeStateClosed), reports the unexpected message name, and then throws
    /// with that name.
    /// </summary>
    async private System.Threading.Tasks.Task SendAlertAsync(string peerMessage) {
        await SendAlertAsync(2, HandshakeStateClosed);
        RaiseStatus("Unexpected " + peerMessage + " message received from peer. Aborting.");
        throw new PdfException(NoCertificateError, peerMessage);
    }

}

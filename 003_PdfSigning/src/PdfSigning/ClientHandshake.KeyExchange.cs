/*
 * Builds and sends handshake messages for both TLS roles: ClientHello in SSL2, pre-1.3 and 1.3
 * forms, Diffie-Hellman and elliptic-curve key exchange messages, and ChangeCipherSpec. Each
 * sender fills a TlsBuffer, passes it to a record writer and reports progress through RaiseStatus.
 * The methods share pendingContext, the context under negotiation. The ClientHello senders reset
 * handshakeState, pendingBytes and the handshakeMessages transcript, and may create
 * pendingContext. The key exchange senders store the pre-master secret in pendingContext, and
 * SendChangeCipherSpecAsync later makes it the active context.
 */
using System;
using System.Threading.Tasks;

namespace PdfSigning
{
internal partial class ClientHandshake : IStreamBuffer
{
    async Task SendChangeCipherSpecAsync()
    {
        // The ChangeCipherSpec payload is the single byte 1, sent with the pending context's
        // protocol version.
        TlsBuffer c = new TlsBuffer();
        c.WriteByte(1);
        await SendHandshakeMessageAsync(ChangeCipherSpecContentType, pendingContext.ProtocolVersion, c);

        // A client keeps the new session (session ID plus master secret) as its own
        // cryptoProvider, bound to targetHost. A server passes it to StoreSession instead.
        if (isClientRole)
        {
            cryptoProvider = new CachedSession(pendingContext.SessionId, pendingContext.MasterSecret);
            cryptoProvider.SetHost(targetHost);
        }
        else
            StoreSession(new CachedSession(pendingContext.SessionId, pendingContext.MasterSecret));

        // A server always takes pendingContext as active. A client does so only when nothing is
        // active yet; otherwise it keeps its active context and only swaps in the new secondary
        // hash context.
        if (!isClientRole || activeContext == null)
            activeContext = pendingContext;
        activeContext.SecondaryHashContext = pendingContext.SecondaryHashContext;
        // The switch comes after the send, so the ChangeCipherSpec record itself goes out before
        // the new state takes effect.
        activeContext.SecondaryHashContext.Activate();
        RaiseStatus("ChangeCipherSpec message sent. Switching write context");
    }

    async Task SendDhClientKeyExchangeAsync()
    {
        pendingContext.Session.GenerateKeys();
        byte[] publicValue = pendingContext.Session.GetEncodedPublicValue();

        // Header type 16 opens the ClientKeyExchange message.
        TlsBuffer z = CreateMessageHeader(16);
        // An odd-length public value loses its first byte. For example, 257 bytes gives a length
        // field of 256 followed by bytes 1 to 256.
        if ((publicValue.Length & 1) != 0)
        {
            z.WriteUInt16(publicValue.Length - 1);
            z.WriteRange(publicValue, 1, publicValue.Length - 1);
        }
        else
        {
            z.WriteUInt16(publicValue.Length);
            z.WriteBytes(publicValue);
        }

        await ProcessRecordAsync(z);
        RaiseStatus("ClientKeyExchange message with Diffie-Hellman public key sent");

        // The shared secret is taken only after the public value is sent. Leading zeros are
        // stripped before it becomes the pre-master secret, and the array returned by
        // GetSharedSecret is then cleared.
        byte[] secret = pendingContext.Session.GetSharedSecret();
        SetPreMasterSecret(TlsContext.StripLeadingZero(secret));
        ClearBytes(secret);
    }

    async Task SendEcdhClientKeyExchangeAsync()
    {
        pendingContext.Session.GenerateKeys();
        byte[] point = pendingContext.Session.GetPublicValue();
        int length = point.Length;

        TlsBuffer z = CreateMessageHeader(16);
        // The point length fits in one byte, so a 65-byte point gets the prefix byte 65. Unlike
        // the Diffie-Hellman path, the secret below is used without stripping.
        z.WriteByte(length);
        z.WriteBytes(point);

        await ProcessRecordAsync(z);
        RaiseStatus("ClientKeyExchange message with Elliptic Curve Diffie-Hellman public key sent");

        byte[] secret = pendingContext.Session.GetSharedSecret();
        SetPreMasterSecret(secret);
        ClearBytes(secret);
    }

    async Task SendInitialFlightAsync()
    {
        // With mask A but not E, StartHandshakeAsync2 runs. Whenever E is set,
        // SendSessionTicketAsync runs. With neither, NegotiateVersionAsync2 runs.
        if (HasVersionMaskA() && !HasVersionMaskE())
            await StartHandshakeAsync2();
        else if (HasVersionMaskE())
            await SendSessionTicketAsync();
        else
            await NegotiateVersionAsync2();
    }

    async Task SendSsl2ClientHelloAsync()
    {
        handshakeState = 0;
        pendingBytes = null;
        handshakeMessages = new TlsBuffer();

        pendingContext = CreateClientContext();
        TlsBuffer c = new TlsBuffer();
        // This is a placeholder for the record length, which is patched once the body is complete.
        c.WriteUInt16(0);
        c.WriteUInt8(1); // ClientHello
        pendingContext.ClientVersion = GetMaxSupportedVersion();
        c.WriteVersion(pendingContext.ClientVersion);
        RaiseStatus(DescribeEnabledVersions());

        int[] suites = CipherSuite.GetSupportedIds(hostnameFilter, pendingContext.ClientVersion, allowWeakCiphers, protocolOptions, SecurityProviderBase.UseFipsCompliantApi);

        var legacy_session = pendingContext.SessionId;
        if (legacy_session == null)
            legacy_session = SecurityProviderBase.EmptyBytes;

        // Each SSL2 cipher spec takes 3 bytes, matching WriteUInt24 below.
        c.WriteUInt16(suites.Length * 3); // Cipher Specs

        c.WriteUInt16(legacy_session.Length);

        c.WriteUInt16(0x10); // size of challenge field

        for (int i = 0; i < suites.Length; i++)
            c.WriteUInt24(suites[i]);
        RaiseStatus(DescribeCipherSuites(suites));

        c.WriteBytes(legacy_session);

        // This leaves ClientRandom as 16 zero bytes followed by the 16 bytes sent as the
        // challenge.
        for (int i = 0; i < 16; i++)
            pendingContext.ClientRandom[i] = 0;

        c.WriteRange(pendingContext.ClientRandom, 16, 16); // Challenge

        // The length excludes the 2-byte header itself. A 45-byte body becomes 0x802D.
        int len = c.GetLength() - 2;
        len = (len & 0x7FFF) | 0x8000; // 15 bit length in 2 bytes with the high bit set
        c.SetUInt16At(0, len);
        // The transcript gets the message without its length header. The message goes out through
        // ProcessApplicationDataAsync with the header built here, unlike the other senders.
        handshakeMessages.WriteRange(c.GetBuffer(), 2, c.GetLength() - 2);
        await ProcessApplicationDataAsync(c);
        RaiseStatus("ClientHello (SSL2) message sent");
    }

    async Task SendTls13ClientHelloAsync()
    {
        handshakeState = 0;
        pendingBytes = null;
        // A fresh transcript and context are made unless a context exists and is renegotiating, in
        // which case both are kept.
        if (handshakeMessages == null || (pendingContext != null && !pendingContext.IsRenegotiating))
        {
            handshakeMessages = new TlsBuffer();
            pendingContext = CreateClientContext();
        }

        pendingContext.ClientVersion = GetMaxSupportedVersion();

        // ProtocolVersion is preset to ClientVersion only when useServerKeys is off and no
        // renegotiation is under way.
        if (!useServerKeys && !pendingContext.IsRenegotiating) pendingContext.ProtocolVersion = pendingContext.ClientVersion;

        // Suites are filtered with the fixed version value 772 rather than ClientVersion.
        cipherSuites = CipherSuite.GetSupportedIds(hostnameFilter, 772, allowWeakCiphers, protocolOptions, SecurityProviderBase.UseFipsCompliantApi);
        RaiseStatus(DescribeEnabledVersions());
        RaiseStatus(DescribeCipherSuites(cipherSuites));
        // Clearing these stops fragments or key shares from any earlier hello from leaking into
        // this one.
        incomingFragments.Clear();
        keyShareEntries.Clear();

        // Resumption binders are prepared only when a resumable session has a non-empty
        // certificate and a ticket.
        if (HasResumableSession() && cryptoProvider.GetCertificate().Length != 0 && cryptoProvider.HasTicket())
            PrepareResumptionBinders();

        var m = BuildClientHello13();
        if (debugEnabled)
            WriteHexDump("ClientHello", m.ToArray());

        await ProcessRecordAsync(m);
        RaiseStatus("ClientHello message sent");
    }

    async Task SendClientHelloAsync()
    {
        handshakeState = 0;
        pendingBytes = null;
        // Unlike the 1.3 path, every call starts a new transcript and context.
        handshakeMessages = new TlsBuffer();

        pendingContext = CreateClientContext();
        pendingContext.ClientVersion = GetMaxSupportedVersion();
        pendingContext.ProtocolVersion = pendingContext.ClientVersion;
        cipherSuites = CipherSuite.GetSupportedIds(hostnameFilter, pendingContext.ClientVersion, allowWeakCiphers, protocolOptions, SecurityProviderBase.UseFipsCompliantApi);
        RaiseStatus(DescribeEnabledVersions());
        RaiseStatus(DescribeCipherSuites(cipherSuites));

        var m = BuildClientHello();
        if (debugEnabled)
            WriteHexDump("ClientHello", m.ToArray());

        await ProcessRecordAsync(m);
        RaiseStatus("ClientHello message sent");
    }
    
    async Task SendClientKeyExchangeAsync()
    {
        // Key exchange 1 or 2 goes to ReadRecordAsync, 11 to 15 go to WriteRecordAsync, and
        // anything else goes to NegotiateVersionAsync. DeriveKeyBlock runs after whichever branch
        // completes.
        int keyExchange = pendingContext.SecondaryHashContext.Suite.GetKeyExchange();
        if (keyExchange == 1 || keyExchange == 2)
            await ReadRecordAsync();
        else if (keyExchange >= 11 && keyExchange <= 15)
            await WriteRecordAsync();
        else
            await NegotiateVersionAsync();
        DeriveKeyBlock(pendingContext);
    }

    async Task EnsureChangeCipherSpecSentAsync()
    {
        // The check runs again under writeLock, so concurrent callers send the alert and change
        // state only once. The first check avoids taking the lock when the state is already set.
        if (handshakeState != ChangeCipherSpecContentType)
        {
            try
            {
                await writeLock.WaitAsync();

                if (handshakeState != ChangeCipherSpecContentType)
                {
                    await SendAlertAsync(1, 0);
                    handshakeState = ChangeCipherSpecContentType;
                }
            }
            finally
            {
                writeLock.Release();
            }
        }
    }

    async Task SendDhServerKeyExchangeAsync()
    {
        var kx = ClientCertificateSet.Create();
        kx.Initialize(pendingContext.PrimaryHashContext.Suite.IsExport(), minimumKeyBits, false);

        // The prime and public value are stripped of leading zeros; the generator is written
        // unchanged.
        byte[] Lc = TlsContext.StripLeadingZero(kx.GetPrime()), yc = kx.GetGenerator(), Ys = TlsContext.StripLeadingZero(kx.GetPublicValue());

        // The capacity is exact: the three values plus 6 bytes for their three 2-byte length
        // prefixes.
        TlsBuffer asd = new TlsBuffer(Lc.Length + yc.Length + Ys.Length + 6);

        asd.WriteUInt16(Lc.Length);
        asd.WriteBytes(Lc);
        asd.WriteUInt16(yc.Length);
        asd.WriteBytes(yc);
        asd.WriteUInt16(Ys.Length);
        asd.WriteBytes(Ys);

        byte[] m1 = asd.ToArray();

        TlsBuffer z = CreateMessageHeader(ProtocolFlagsLow);
        z.WriteBytes(m1);

        if (!pendingContext.PrimaryHashContext.Suite.IsAnonymousKeyExchange())
        {
            // RSA-signed suites sign with MD5SHA1 before TLS 1.2; other suites use SHA1.
            bool complicated_sigs = pendingContext.PrimaryHashContext.Suite.HasRsaSignature();
            string algStr = complicated_sigs ? "MD5SHA1" : "SHA1";

            if (pendingContext.IsTls12())
            {
                string hashStr = "sha1";
                // Under TLS 1.2, only RSA upgrades the hash by HashAlgorithmIndex. For example,
                // index 2 gives "sha384-rsa" with SHA384 signing, while DSA stays on sha1.
                if (complicated_sigs && pendingContext.HashAlgorithmIndex == 1) { hashStr = "sha256"; algStr = "SHA256"; }
                if (complicated_sigs && pendingContext.HashAlgorithmIndex == 2) { hashStr = "sha384"; algStr = "SHA384"; }

                z.WriteBytes(ParseSignatureAlgorithms(hashStr + (complicated_sigs ? "-rsa" : "-dsa")));
            }

            // The signature covers m1, the encoded parameters, and follows them with a 2-byte
            // length.
            byte[] sig = ComputeLabeledSecret(m1, algStr);

            z.WriteUInt16(sig.Length);
            z.WriteBytes(sig);

            proxyPassword = FormatKeyLogLabel(pendingContext.LocalCertificate, algStr, false);
        }

        // The key pair is stored only after the parameters are encoded and signed.
        pendingContext.Session = kx;
        await ProcessRecordAsync(z);
        RaiseStatus("ServerKeyExchange message with Diffie-Hellman keys sent");
    }

    async Task SendEcdhServerKeyExchangeAsync()
    {
        // This path reuses the session already in pendingContext, which must be an EccKeyExchange
        // or the cast throws.
        EccKeyExchange kx = (EccKeyExchange) pendingContext.Session;
        kx.LoadCurveKey();
        var @params = kx.GetPublicValue();

        TlsBuffer asd = new TlsBuffer();
        asd.WriteByte(3); // named_curve
        asd.WriteUInt16(kx.GetEccCurveId());
        asd.WriteByte(@params.Length);
        asd.WriteBytes(@params);

        byte[] m1 = asd.ToArray();

        TlsBuffer z = CreateMessageHeader(ProtocolFlagsLow);
        z.WriteBytes(m1);

        if (!pendingContext.PrimaryHashContext.Suite.IsAnonymousKeyExchange())
        {
            string algStr = "MD5SHA1";
            // Under TLS 1.2, two bytes are written: a hash byte of 4, 5 or 2 for index 1, 2 or
            // other, and a signature byte of 3 when the key exchange is 11, else 1.
            if (pendingContext.IsTls12())
            {
                int sigalg;
                if (pendingContext.HashAlgorithmIndex == 1)
                { sigalg = 4; algStr = "sha256"; }
                else if (pendingContext.HashAlgorithmIndex == 2)
                { sigalg = 5; algStr = "sha384"; }
                else
                { sigalg = 2; algStr = "sha1"; }

                int sa_sign = pendingContext.PrimaryHashContext.Suite.GetKeyExchange() == 11 ? 3 : 1;

                z.WriteByte(sigalg);
                z.WriteByte(sa_sign);
            }

            // Before TLS 1.2, MD5SHA1 is used whatever the signature type, unlike the
            // Diffie-Hellman sender.
            byte[] sig = ComputeLabeledSecret(m1, algStr);

            z.WriteUInt16(sig.Length);
            z.WriteBytes(sig);

            proxyPassword = FormatKeyLogLabel(pendingContext.LocalCertificate, algStr, false);
        }

        await ProcessRecordAsync(z);
        RaiseStatus("ServerKeyExchange message with Elliptic Curve Diffie-Hellman keys sent");
    }
}

}

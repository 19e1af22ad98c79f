/*
 * Builds and sends the certificate-related TLS handshake messages (Certificate,
 * CertificateRequest, CertificateVerify, alerts), parses a received extensions block, and splits a
 * buffer into records for sending. Each outgoing message starts from CreateMessageHeader, gets its
 * body written into a TlsBuffer, and goes out through ProcessRecordAsync. Most steps read protocol
 * details from pendingContext, the local certificate from clientOptions, and extra chain
 * candidates from sniHostName. Some steps also set shared fields that later handshake code reads:
 * negotiatedProtocols, extraExtensionData, proxyPassword and handshakeState. The two Certificate
 * senders run the same chain-building steps and differ only in how they encode the list.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using App.Core;

namespace PdfSigning
{
    internal partial class ClientHandshake : IStreamBuffer
    {
        /// <summary>
        /// Walks the buffer record by record: ExtractRecord is asked for the record at the current
        /// offset, each non-empty one is passed to SendFinishedAsync, and the offset moves past it.
        /// The loop ends only when ExtractRecord returns null or an empty record.
        /// </summary>
        private async Task SendFragmentsAsync(TlsBuffer fragments)
        {
            int fragmentOffset = 0;
            bool hasMoreFragments = true;

            while (hasMoreFragments) {
                TlsBuffer record = ExtractRecord(fragments, fragmentOffset);
                if (record == null || record.GetDataLength() == 0)
                {
                    hasMoreFragments = false;
                }
                else
                {
                    fragmentOffset += record.GetDataLength();
                    await SendFinishedAsync(record);
                }
            }
        }

        /// <summary>
        /// Reads a two-byte total length, then type/length/data entries until that many bytes are
        /// used. It returns the bytes used including the two-byte prefix. For example, a total of
        /// 10 holding one extension with 6 data bytes gives bytesRead 10 and a return value of 12.
        /// </summary>
        private async Task<int> ParseExtensionsAsync(TlsBuffer reader)
        {
            int extensionsLength = reader.ReadInt16();
            int bytesRead = 0;

            while (bytesRead < extensionsLength) {
                // The mask keeps the type in 0..65535, so the switch can match it as an unsigned
                // value.
                int extensionType = reader.ReadInt16() & 0x0000FFFF;   /* Extension type */
                int extensionLength = reader.ReadInt16();              /* Extension length */
                // The count moves forward by the 4 header bytes plus the declared data length
                // before the data is handled. Each case must therefore use up exactly
                // extensionLength bytes, or the reader falls out of step with the count.
                bytesRead += 4 + extensionLength;

                switch (extensionType)
                {
                case 0:                                /* Server Name Indication */
                    // The data is skipped without being read.
                    reader.Skip(extensionLength);
                    break;
                case 1:                               /* Maximum Fragment Size */
                    // Unsupported extensions are skipped before the alert is sent, so the reader
                    // stays on the next extension header if parsing goes on.
                    reader.Skip(extensionLength);
                    await SendAlertMessageAsync(47, "Unsupported extension: EXT_MAX_FRAGMENT_LENGTH");
                    break;
                case 10:                           /* Supported Groups */
                    // The byte count returned by the list reader must equal the declared extension
                    // length. Any mismatch sends an alert, but the loop keeps going.
                    if (ReadLengthPrefixedList(reader, 0x2, 0x2, new ObjectList()) != extensionLength)
                        await SendAlertMessageAsync(50, "Invalid EXT_SUPPORTED_GROUPS size.");
                    break;
                case 16: /* Server ALPN support */
                    {
                        reader.ReadInt16(); /* Overall length - ignore since we'll just read until there's no more to read in this extension */
                        // The count starts at 2 for the inner list length just read. For example,
                        // a list holding "h2" and "http/1.1" has extensionLength 2+(1+2)+(1+8)=14.
                        // The loop stops at 14 with negotiatedProtocols set to "h2,http/1.1".
                        int nameBytesRead = 2; /* Number of bytes read from the overall message - recall that 2 bytes is for the ext length, last of which we've already read */
                        negotiatedProtocols = "";
                        while (nameBytesRead < extensionLength) {
                            int nameLength = reader.ReadByte() & 0xff; /* Length of next protocol name */
                            // A comma goes in only between non-empty names. A zero-length name
                            // still adds one byte to the count but no text.
                            if (nameLength > 0 && negotiatedProtocols.Length > 0) negotiatedProtocols += ",";
                            if (nameLength > 0) negotiatedProtocols += StringUtil.BytesAsText(reader.ReadBytes(nameLength));
                            nameBytesRead += nameLength + 1; /* Length of name plus 1-byte length indicator */
                        }
                    }
                    break;
                case 19:                                /* Client supported Certificate Types */
                    reader.Skip(extensionLength);
                    await SendAlertMessageAsync(47, "Unsupported extension: EXT_CLIENT_CERTIFICATE_TYPE");
                    break;
                case 14:                                /* SRTP support */
                    reader.Skip(extensionLength);
                    await SendAlertMessageAsync(47, "Unsupported extension: EXT_USE_SRTP");
                    break;
                case 15:                                  /* Heartbeat support */
                    reader.Skip(extensionLength);
                    await SendAlertMessageAsync(47, "Unsupported extension: EXT_HEARTBEAT");
                    break;
                case 42:                               /* Early Data Indication */
                    reader.Skip(extensionLength);
                    await SendAlertMessageAsync(47, "Unsupported extension: EXT_EARLY_DATA");
                    break;
                case 57:
                    // The raw data of this extension type is kept whole in extraExtensionData, not
                    // parsed here.
                    extraExtensionData = reader.ReadBytes(extensionLength);
                    break;
                default:
                    reader.Skip(extensionLength);
                    await SendAlertMessageAsync(47, "Unsupported extension: " + extensionType);
                    break;
                }
            }
            // The state moves on only after the whole block is read, and it depends on whether the
            // connection is already established.
            handshakeState = isEstablished ? 8 : ReadStateData;
            return bytesRead + 2;
        }




        /// <summary>
        /// The alert body is two bytes, level then description, sent as a record of content type
        /// 21.
        /// </summary>
        private async Task SendAlertAsync(int level, int description)
        {
            TlsBuffer message = new TlsBuffer(2);
            message.WriteByte(level);
            message.WriteByte(description);
            // A pending context's protocol version is used when one exists, so alerts sent
            // mid-handshake carry the version being negotiated. Otherwise the active context's
            // version is used.
            short version = (pendingContext != null) ? pendingContext.ProtocolVersion : activeContext.ProtocolVersion;
            await SendHandshakeMessageAsync(21, version, message);
        }



        /// <summary>
        /// Builds the Certificate message through CertificateMessage. If no local certificate is
        /// configured, an empty list is still sent, and a status is raised if the peer asked a
        /// client for one.
        /// </summary>
        private async Task SendCertificateAsync()
        {
            TlsBuffer message = CreateMessageHeader(11);
            CertificateMessage certificateMessage = new CertificateMessage(true);
            // A missing request context is sent as empty bytes, never as null.
            certificateMessage.CertificateContext = (pendingContext.CertificateRequestContext == null) ? SecurityProviderBase.EmptyBytes : pendingContext.CertificateRequestContext;

            if (clientOptions == null)
            {
                if (pendingContext.IsClient && pendingContext.CertificateRequested) RaiseStatus("Client certificate is not specified.");
            }
            else
            {
                Certificate2[] chain = null;
                try
                {
                    ObjectList extraCertificates = new ObjectList();

                    // A non-empty sniHostName is loaded as certificate text. Every certificate it
                    // holds is re-encoded as a Certificate2 and offered as an extra candidate for
                    // chain building.
                    if (!StringUtil.IsNullOrEmptyText(sniHostName))
                    {
                        CertificateStore store = new CertificateStore();
                        store.LoadFromText(sniHostName);
                        ObjectList storedCertificates = store.GetAllCertificates();
                        for (int i = 0; i < storedCertificates.Count; i++)
                            extraCertificates.Add(new Certificate2(((CertificateParser)storedCertificates[i]).GetEncoded()));
                    }

                    chain = clientOptions.BuildChain(extraCertificates);
                    // Completion is tried only when the built chain is empty or its last entry
                    // fails IsSameCertificate.
                    if (chain.Length == 0 || !chain[chain.Length - 1].IsSameCertificate())
                    {
                        List<Certificate2> trustedCertificates = new List<Certificate2>();
                        // The trust pool is the platform bundle files listed here plus the extra
                        // candidates. TryCompleteChain works on a copy of the chain, and the
                        // result replaces chain only when completion succeeds. On failure an alert
                        // is raised and the incomplete chain is still sent.
                        List<Certificate2> platformCertificates = CertificateBuilder.LoadPlatformCertificates("/etc/ssl/ca-bundle.pem;/etc/pki/tls/certs/ca-bundle.crt;/etc/ssl/certs/ca-certificates.crt;/etc/pki/tls/cacert.pem", true);
                        for (int i = 0; i < platformCertificates.Count; i++)
                            trustedCertificates.Add(platformCertificates[i]);

                        for (int i = 0; i < extraCertificates.Count; i++)
                            trustedCertificates.Add((Certificate2)extraCertificates[i]);

                        List<Certificate2> partialChain = new List<Certificate2>();
                        for (int i = 0; i < chain.Length; i++)
                            partialChain.Add(chain[i]);

                        if (!CertificateBuilder.TryCompleteChain(partialChain, trustedCertificates))
                            RaiseAlert(AlertCodeClose, "Could not get certificate chain for our certificate");
                        else
                            chain = partialChain.ToArray();
                    }
                }
                catch (PdfException)
                {
                    RaiseAlert(AlertCodeClose, "Could not get certificate chain for our certificate");
                    // If chain building throws, the configured certificate alone is used as the
                    // chain.
                    chain = new Certificate2[] { clientOptions };
                }

                for (int i = 0; chain != null && i < chain.Length; i++)
                {
                    // The last entry is left out whenever the chain has more than one entry. A
                    // chain of 3 sends entries 0 and 1, while a single-entry chain sends its only
                    // certificate.
                    if (i == (chain.Length - 1) && i > 0)
                        break;
                    certificateMessage.Certificates.Add(chain[i].GetEncodedData());
                }

                // proxyPassword is set to the public key hash of the configured certificate after
                // the list is built.
                proxyPassword = clientOptions.GetPublicKeyHash();
            }

            message.WriteBytes(certificateMessage.Serialize());
            await ProcessRecordAsync(message);

            if (clientOptions != null)
                RaiseStatus("Certificate sent to peer");
        }

        /// <summary>
        /// Runs the same chain steps as SendCertificateAsync but writes the list by hand. Each
        /// certificate gets a 24-bit length before its bytes, and the whole list gets a 24-bit
        /// total.
        /// </summary>
        private async Task SendCertificateRawAsync()
        {
            TlsBuffer message = CreateMessageHeader(11);
            if (clientOptions != null)
            {
                TlsBuffer certificates;
                certificates = new TlsBuffer();

                Certificate2[] chain = null;
                try
                {
                    ObjectList extraCertificates = new ObjectList();

                    if (!StringUtil.IsNullOrEmptyText(sniHostName))
                    {
                        CertificateStore store = new CertificateStore();
                        store.LoadFromText(sniHostName);
                        {
                            ObjectList storedCertificates = store.GetAllCertificates();
                            for (int i = 0; i < storedCertificates.Count; i++)
                                extraCertificates.Add(new Certificate2(((CertificateParser)storedCertificates[i]).GetEncoded()));
                        }
                    }

                    chain = clientOptions.BuildChain(extraCertificates);
                    {
                        bool incomplete;

                        incomplete = chain.Length == 0 || !chain[chain.Length - 1].IsSameCertificate();
                        if (incomplete)
                        {
                            List<Certificate2> trustedCertificates = new List<Certificate2>();
                            {
                                List<Certificate2> platformCertificates = CertificateBuilder.LoadPlatformCertificates("/etc/ssl/ca-bundle.pem;/etc/pki/tls/certs/ca-bundle.crt;/etc/ssl/certs/ca-certificates.crt;/etc/pki/tls/cacert.pem", true);
                                for (int i = 0; i < platformCertificates.Count; i++)
                                    trustedCertificates.Add(platformCertificates[i]);
                            }

                            for (int i = 0; i < extraCertificates.Count; i++)
                                trustedCertificates.Add((Certificate2)extraCertificates[i]);
                            List<Certificate2> partialChain = new List<Certificate2>();
                            {
                                for (int i = 0; i < chain.Length; i++)
                                    partialChain.Add(chain[i]);
                            }

                            if (!CertificateBuilder.TryCompleteChain(partialChain, trustedCertificates))
                                RaiseAlert(AlertCodeClose, "Could not get certificate chain for our certificate");
                            else
                                chain = partialChain.ToArray();
                        }
                    }
                }
                catch (PdfException)
                {
                    RaiseAlert(AlertCodeClose, "Could not get certificate chain for our certificate");
                    chain = new Certificate2[] { clientOptions };
                }

                for (int i = 0; chain != null && i < chain.Length; i++)
                {
                    if (i == (chain.Length - 1) && i > 0)
                        break;
                    {
                        byte[] encoded = chain[i].GetEncodedData();
                        // Certificates with a null or empty encoding are left out of the list.
                        if (encoded != null && encoded.Length > 0)
                        {
                            certificates.WriteInt24(encoded.Length);
                            certificates.WriteBytes(encoded);
                        }
                    }
                }

                // The total counts the per-certificate prefixes. For example, certificates of 1000
                // and 800 bytes give 3+1000+3+800=1806.
                message.WriteInt24(certificates.GetDataLength());
                message.WriteRange(certificates.GetRawData(), 0, certificates.GetDataLength());
                proxyPassword = clientOptions.GetPublicKeyHash();
            }
            else
            {
                // With no local certificate the body is just a zero 24-bit list length.
                message.WriteInt24(0);
                if (pendingContext.IsClient && pendingContext.CertificateRequested) RaiseStatus("Client certificate is not specified.");
            }

            await ProcessRecordAsync(message);

            if (clientOptions != null)
                RaiseStatus("Certificate sent to peer");
        }

        /* Build and send CertificateRequest message body */
        private async Task SendCertificateRequestAuthoritiesAsync()
        {
            TlsBuffer message = CreateMessageHeader(13);

            CertificateRequest request = new CertificateRequest();
            // Missing request context becomes empty bytes, as in SendCertificateAsync.
            request.RequestContext = (pendingContext.CertificateRequestContext != null) ? pendingContext.CertificateRequestContext : SecurityProviderBase.EmptyBytes;

            TlsExtension extension = new TlsExtension();
            // The single extension added carries signature algorithm names taken from
            // keyExchangeModes.
            extension.SetSignatureAlgorithmNames(keyExchangeModes);
            request.Extensions.AddExtension(extension);

            message.WriteBytes(request.Serialize());

            await ProcessRecordAsync(message);

            RaiseStatus("CertificateRequest message sent");
        }

        private async Task SendCertificateRequestAsync()
        {
            TlsBuffer message = CreateMessageHeader(13);
            // Writes a certificate_types list of two one-byte entries, 1 then 2.
            message.WriteByte(2); /* certificate_types length */
            message.WriteByte(1);
            message.WriteByte(2);

            // The signature_algorithms list, with its two-byte length, is written only when the
            // pending context reports TLS 1.2.
            if (pendingContext.IsTls12())
            {
                /* Add signature_algorithms */
                byte[] signatureAlgorithms = ParseSignatureAlgorithms("sha256-rsa,sha1-dsa");
                message.WriteUInt16(signatureAlgorithms.Length);
                message.WriteBytes(signatureAlgorithms);
            }

            List<Certificate2> authorities = CertificateBuilder.LoadPlatformCertificates("/etc/ssl/ca-bundle.pem;/etc/pki/tls/certs/ca-bundle.crt;/etc/ssl/certs/ca-certificates.crt;/etc/pki/tls/cacert.pem", true);

            // The position is saved so the authorities length can be written here once the real
            // total is known.
            int lengthPosition = message.GetPosition();
            message.WriteUInt16(0); /* We'll fix this up later */
            {
                int authoritiesLength = 0;
                for (int i = 0; i < authorities.Count; i++)
                {
                    byte[] encodedName = DistinguishedName.Encode(authorities[i].GetSubjectIdentifier());
                    // The check uses the current message position plus the name and its two-byte
                    // prefix. Names that would push the message past MaxRecordSize stop the list,
                    // so only whole entries are sent.
                    if (message.GetPosition() + encodedName.Length + 2 > MaxRecordSize)
                    {
                        RaiseStatus("CA certificates list exceeds 16K. The list will be truncated.");
                        break;
                    }
                    message.WriteUInt16(encodedName.Length);
                    message.WriteBytes(encodedName);
                    // Each entry adds its name length plus 2. For example, names of 100 and 120
                    // bytes give 224.
                    authoritiesLength += encodedName.Length + 2;
                }
                message.SetInt16(lengthPosition, authoritiesLength);
            }

            await ProcessRecordAsync(message);

            // The handshake state is set only after the request has been handed to
            // ProcessRecordAsync.
            handshakeState = 3;

            RaiseStatus("CertificateRequest message sent");
        }


        /* Calculate and send CertificateVerify message*/
        private async Task SendCertificateVerifyAsync()
        {
            // Without a local certificate no CertificateVerify is sent at all.
            if (clientOptions != null)
            {
                TlsBuffer message = CreateMessageHeader(15);
                byte[] handshakeHash;
                handshakeHash = GetHandshakeHash();
                WriteHexDump("Calc certificate verify, hsMessages:", handshakeHash);

                /* Calculate the signature */
                byte[] toVerify;

                // The handshake hash is turned into the signing input by the pending context
                // before signing.
                toVerify = pendingContext.ComputeCertificateVerify(handshakeHash, true);
                WriteHexDump("Calc certificate verify, toVerify:", toVerify);

                string hashName = TlsConstants.GetSignatureHashName(pendingContext.LocalSignatureScheme);
                // The hash name and the PSS choice both come from the local signature scheme, so
                // the signature matches the scheme written into the message below.
                bool usePss = pendingContext.IsRsaPssForTls13(pendingContext.LocalSignatureScheme);
                byte[] signature = pendingContext.SignRsa(toVerify, hashName, usePss);
                WriteHexDump("Calc certificate verify, signature:", signature);

                /* Construct actual message */
                PskIdentity verify = new PskIdentity(true);
                verify.ObfuscatedTicketAge = pendingContext.LocalSignatureScheme;
                verify.Identity = signature;

                message.WriteBytes(verify.Serialize());
                await ProcessRecordAsync(message);
            }
        }

        /// <summary>
        /// Signs the raw handshake hash with a hash chosen from the key kind and
        /// HashAlgorithmIndex. TLS 1.2 adds the advertised algorithm pair before the signature.
        /// </summary>
        private async Task SendCertificateVerifyLegacyAsync()
        {
            if(clientOptions!=null)
               {
                TlsBuffer message = CreateMessageHeader(15);
				byte[] handshakeHash;
                handshakeHash = GetHandshakeHash();
                WriteHexDump("Calc certificate verify, hsMessages:", handshakeHash);

            /* Calculate the signature */
            string hashAlgorithm = "SHA1";

            // Only kind 1 keys switch away from SHA1, according to the HashAlgorithmIndex value. For example, 0
            // selects MD5SHA1 and 2 selects SHA384. Any other key keeps SHA1.
            if (pendingContext._Mfg.GetKeyAlgorithmKind() == 1)
            {
                if (pendingContext.HashAlgorithmIndex == 0)
                {
                    hashAlgorithm = "MD5SHA1";
                }
                if (pendingContext.HashAlgorithmIndex == 1)
                    hashAlgorithm = "SHA256";
                if (pendingContext.HashAlgorithmIndex == 2)
                    hashAlgorithm = "SHA384";
            }

            // PSS is never used on this path.
            byte[] signature = pendingContext.SignRsa(handshakeHash, hashAlgorithm, false);
            WriteHexDump("Calc certificate verify, signature:", signature);

            /* Construct actual message */
            if(pendingContext.IsTls12())
               {
                  // A key that is not kind 1 always advertises sha1 with dsa, matching the SHA1
                  // used for signing above.
                  bool isRsa = (pendingContext._Mfg.GetKeyAlgorithmKind()==1);
					string hashName="sha1";
					// The advertised hash must match the one used to sign above. When HashAlgorithmIndex is 0,
					// the signing hash is MD5SHA1 but the name written here is sha1.
					if(isRsa && pendingContext.HashAlgorithmIndex == 1)
						hashName="sha256";
					if (isRsa && pendingContext.HashAlgorithmIndex == 2)
						hashName = "sha384";
                 // The pair is parsed from a name such as "sha384-rsa", which is what a kind 1 key
                 // with index 2 produces.
                 message.WriteBytes(ParseSignatureAlgorithms(hashName+ (isRsa ? "-rsa" : "-dsa")));
                 // On TLS 1.2 proxyPassword is set to a label built from the key and the
                 // advertised hash name.
                 proxyPassword =  FormatKeyLogLabel(pendingContext._Mfg,hashName,false);
               }
            // The signature follows with a two-byte length in every version. Before TLS 1.2 it
            // comes right after the header with no algorithm pair.
            message.WriteUInt16(signature.Length);
            message.WriteBytes(signature);
           await ProcessRecordAsync(message);
               }
        }
    }
}

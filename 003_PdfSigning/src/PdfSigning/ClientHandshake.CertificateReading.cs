/*
 * Reads the peer's Certificate and CertificateVerify handshake messages. Each message has a
 * structured reader and a legacy reader that pulls length-prefixed fields straight from the
 * buffer. Each reader first checks handshakeState and calls LogAndFailAsync if it is wrong, then
 * stores what it learns in pendingContext. The certificate readers keep the first certificate as
 * the peer certificate, pass the whole list to VerifyPeerAsync and may set up an EC key exchange.
 * The verify readers require state 4, which the certificate readers set, check the signature over
 * the handshake hash and then set state 8.
 */
using System;

namespace PdfSigning
{
    internal partial class ClientHandshake : IStreamBuffer
    {
        internal async System.Threading.Tasks.Task ReadCertificateAsync(TlsBuffer reader)
        {
            RaiseStatus("Certificate message received");

            if (handshakeState != 3 && handshakeState != ReadStateData)
                await LogAndFailAsync("Certificate");
            // The parse position travels as a one-element array starting at the reader's current
            // position.
            int[] offset = {
                reader.GetPosition()
            };
            CertificateMessage message = new CertificateMessage(true);
            message.Parse(reader.GetBuffer(), offset);
            // Only the first certificate becomes PeerCertificate, while the full list still goes
            // to VerifyPeerAsync.
            if (message.Certificates.Count > 0)
            {
                pendingContext.PeerCertificate = new Certificate2((byte[])message.Certificates[0]);
            }
            // This throws only when no certificate arrived, isClientRole is false and isClientSide
            // is true; in other cases a missing certificate gets past this check.
            if (pendingContext.PeerCertificate == null && !isClientRole && isClientSide)
                throw new PdfException(NoCertificateError, "Client did not send any certificates and SSLAuthenticateClients is true");

            await VerifyPeerAsync(pendingContext.PeerCertificate, message.Certificates);

            // For key exchange kinds 13 and 14, the curve parameters exported from the peer
            // certificate are loaded into a new ClientCertificateSet, reached through an
            // EccKeyExchange cast, which becomes the pending key exchange.
            if (pendingContext.Parameters.CipherSuite.GetKeyExchange() == 13 || pendingContext.Parameters.CipherSuite.GetKeyExchange() == 14)
            {
                ClientCertificateSet keySet = ClientCertificateSet.Create();
                EccKeyExchange keyExchange = (EccKeyExchange)(object)keySet;
                EccCurveParams curveParams = (EccCurveParams)CertificateBuilder.ExportEcParameters(pendingContext.PeerCertificate);
                keyExchange.SetKeyParameters(curveParams);
                pendingContext.KeyExchange = keySet;
            }
            handshakeState = 4;
            // proxyUser holds the peer key's hash until a verify reader replaces it.
            proxyUser = pendingContext.PeerCertificate.GetPublicKeyHash();
        }

        internal async System.Threading.Tasks.Task ReadCertificateLegacyAsync(TlsBuffer reader)
        {
            RaiseStatus("Certificate message received");
            // In client role the expected state is 1, otherwise it is 3.
            if (!((!isClientRole || handshakeState == 1) && (isClientRole || handshakeState == 3)))
                await LogAndFailAsync("Certificate");
            Utilities.ByteArrayList certificates = new Utilities.ByteArrayList();
            // The list has a 24-bit total length, and each entry carries its own 24-bit length.
            // For example, a total of 1000 holding one 997-byte certificate gives consumed = 3 +
            // 997 = 1000, which ends the loop.
            int totalLength = reader.ReadUInt24();
            int consumed = 0;
            while (consumed < totalLength)
            {
                int certificateLength = reader.ReadUInt24();
                consumed += 3;
                // A zero-length entry adds only its 3 length bytes to consumed.
                if (certificateLength > 0)
                {
                    byte[] certificate = reader.ReadBytes(certificateLength);
                    certificates.Add(certificate);
                    consumed += certificateLength;
                    // Unless AllowsInsecure returns true, reading stops after the first non-empty
                    // certificate, so only that one is collected.
                    if (!AllowsInsecure())
                        break;
                }
            }


            if (certificates.Count > 0)
                pendingContext.PeerCertificate = new Certificate2((byte[])certificates[0]);

            if (pendingContext.PeerCertificate == null && !isClientRole && isClientSide)
                throw new PdfException(NoCertificateError, "Client did not send any certificates and SSLAuthenticateClients is true");

            await VerifyPeerAsync(pendingContext.PeerCertificate, certificates);

            if (pendingContext.Parameters.CipherSuite.GetKeyExchange() == 13 || pendingContext.Parameters.CipherSuite.GetKeyExchange() == 14)
            {
                ClientCertificateSet keySet = ClientCertificateSet.Create();
                EccKeyExchange keyExchange = (EccKeyExchange)(object)keySet;
                EccCurveParams curveParams = (EccCurveParams)CertificateBuilder.ExportEcParameters(pendingContext.PeerCertificate);
                keyExchange.SetKeyParameters(curveParams);
                pendingContext.KeyExchange = keySet;
            }
            // Only outside client role does this reader move the state to 4.
            if (!isClientRole)
                handshakeState = 4;
            proxyUser = pendingContext.PeerCertificate.GetPublicKeyHash();
        }

        internal async System.Threading.Tasks.Task ReadCertificateVerifyAsync(TlsBuffer reader)
        {
            RaiseStatus("CertificateVerify message received");
            if (handshakeState != 4)
            {
                await LogAndFailAsync("CertificateVerify");
            }

            PskIdentity entry = new PskIdentity(true);
            int[] offset = {
                reader.GetPosition()
            };
            entry.Parse(reader.GetBuffer(), offset);
            pendingContext.SignatureScheme = entry.ObfuscatedTicketAge;
            if (debugEnabled)
                LogDebug("CertificateVerify SignatureScheme:" + TlsConstants.GetSignatureSchemeName(entry.ObfuscatedTicketAge));
            byte[] signature = entry.Identity;
            WriteHexDump("signature", signature);
            byte[] handshakeHash = GetHandshakeHash();
            WriteHexDump("data for h2 : hsMessages", handshakeHash);
            // The signature is checked against this wrapped form of the handshake hash, not
            // against the raw hash.
            byte[] toVerify = pendingContext.BuildVerifyData(handshakeHash, false);
            WriteHexDump("toVerify", toVerify);
            string hashName = TlsConstants.GetSignatureHashName(pendingContext.SignatureScheme);
            bool isPss = pendingContext.IsPssScheme(pendingContext.SignatureScheme);
            if (!pendingContext.VerifySignature(toVerify, signature, hashName, isPss))
            {
                RaiseStatus("Could not validate client certificate verify message");
                throw new PdfException(NoCertificateError, "Could not verify certificate verify signature");
            }

            // After a successful check, proxyUser becomes a label built from the peer certificate
            // and hash name.
            proxyUser = FormatKeyLogLabel(pendingContext.PeerCertificate, hashName, false);
            handshakeState = 8;
        }

        internal async System.Threading.Tasks.Task ReadCertificateVerifyLegacyAsync(TlsBuffer reader)
        {
            RaiseStatus("CertificateVerify message received");
            if (handshakeState != 4)
            {
                await LogAndFailAsync("CertificateVerify");
            }

            string hashName = "";
            // A scheme field is present only when signature algorithms are in use. Otherwise
            // hashName stays empty and the fallback below picks the hash.
            if (pendingContext.UsesSignatureAlgorithms())
            {
                int scheme = reader.ReadUInt16();
                hashName = GetHashName(scheme);
                if (debugEnabled) LogDebug("CertificateVerify SignatureScheme:" + TlsConstants.GetSignatureSchemeName(scheme));
            }
            // The signature has a 16-bit length prefix.
            byte[] signature = reader.ReadBytes(reader.ReadUInt16());
            WriteHexDump("signature", signature);
            byte[] handshakeHash = GetHandshakeHash();
            WriteHexDump("data for h2 : hsMessages", handshakeHash);

            bool isRsa = pendingContext.PeerCertificate.GetKeyAlgorithmKind() == 1;

            // With an RSA key (kind 1) the fallback is MD5SHA1, becoming SHA256 or SHA384 when
            // PrfAlgorithm is 1 or 2. Non-RSA keys use SHA1. For example, RSA with PrfAlgorithm 2
            // gives SHA384.
            if (hashName.Length == 0)
            {
                hashName = isRsa ? "MD5SHA1" : "SHA1";
                if (isRsa && pendingContext.PrfAlgorithm == 1) hashName = "SHA256";
                if (isRsa && pendingContext.PrfAlgorithm == 2) hashName = "SHA384";
            }
            // The legacy path verifies the raw handshake hash and never uses PSS.
            if (!pendingContext.VerifySignature(handshakeHash, signature, hashName, false))
            {
                RaiseStatus("Could not validate client certificate verify message");
                throw new PdfException(NoCertificateError, "Could not verify certificate verify signature");
            }
            proxyUser = FormatKeyLogLabel(pendingContext.PeerCertificate, hashName, false);
            handshakeState = 8;
        }
    }
}

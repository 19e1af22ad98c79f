/*
 * Runs the server side of a TLS handshake. It parses an incoming ClientHello, negotiates version,
 * cipher suite, compression and elliptic-curve group, passes the ClientKeyExchange to a
 * key-exchange-specific handler, checks the peer's Finished message and finally publishes the
 * negotiated parameters. The methods share state on the instance: handshakeState decides which
 * message is accepted next, pendingContext collects negotiated values, and activeContext is read
 * when the handshake completes. Finished verify data kept in handshakeHash is compared against the
 * renegotiation info of a later ClientHello, so a renegotiation depends on the previously
 * completed handshake.
 */
using System;
using System.Net.Sockets;
using System.Threading.Tasks;
using PdfSigning;
using App.Core;

namespace PdfSigning
{
    internal partial class ClientHandshake : IStreamBuffer
    {
        /// <summary>
        /// Reads the ClientHello body in wire order: version, random, session id, suites,
        /// compression, then extensions. Reordering any read shifts every later field. It ends by
        /// deriving keys and handing any resumed session to ProcessSessionTicketAsync.
        /// </summary>
        private async Task ProcessClientHelloAsync(TlsBuffer input)
        {
            // A ClientHello arriving after the handshake has closed is a renegotiation. Unless
            // IsSslV3Allowed permits it, the peer gets an alert with level 1 and code 100, and the
            // hello is ignored.
            if (this.handshakeState == HandshakeStateClosed && !this.IsSslV3Allowed())
            {
                this.RaiseStatus("Renegotiate is disabled. Send NO_RENEGOTIATION alert message.");
                await this.SendAlertAsync(1, 100);
                return;
            }
            // Only the closed state or state 2 may receive a ClientHello; any other state goes to
            // LogAndFailAsync.
            if (this.handshakeState != HandshakeStateClosed && this.handshakeState != 2)
            {
                await this.LogAndFailAsync("ClientHello");
            }
            this.RaiseStatus(this.DescribeEnabledVersions());
            this.pendingContext = this.CreateClientContext();
            ClientHello clientHello = new ClientHello();
            // Parse reads the version from the current position without moving input, so the
            // following ReadUInt16 skips those same two version bytes.
            clientHello.Parse(input.GetBuffer(), new int[]
            {
                input.GetPosition()
            });
            input.ReadUInt16();
            this.pendingContext.ClientVersion = (short)clientHello.Version;
            // The version resolved here is mapped back to a name in CompleteHandshakeAsync, for
            // example 771 becomes TLS1.2.
            short version = await this.ResolveServerVersionAsync(clientHello, true);
            if (this.HasVersionMaskE())
            {
                byte[] downgradeMarker = null;
                if (version == 771)
                {
                    downgradeMarker = TlsConstants.DowngradeTls12Marker;
                }
                else if (version == 770)
                {
                    downgradeMarker = TlsConstants.DowngradeTls11Marker;
                }
                if (downgradeMarker != null)
                {
                    Array.Copy(downgradeMarker, 0, this.pendingContext.MasterSecret, this.pendingContext.MasterSecret.Length - downgradeMarker.Length, downgradeMarker.Length);
                }
            }
            // Cleared for this handshake; later steps branch on it, including issuing a new
            // session id and naming the key exchange in CompleteHandshakeAsync.
            this.useServerKeys = false;
            this.pendingContext.Version = version;
            // The client random is PrintableMinimum bytes read straight after the version.
            this.pendingContext.ClientRandom = input.ReadBytes(PrintableMinimum);
            // The session id is a one-byte length followed by that many bytes, so a length of 0
            // yields an empty id. A non-null result from LoadSession means the client's id is kept
            // for resumption.
            byte[] sessionId = input.ReadBytes(input.ReadByte());
            CachedSession session = this.LoadSession(sessionId);
            if (session != null)
            {
                this.RaiseStatus("Resuming previous SSL session.");
            }
            // The suite list is prefixed with its byte length and each suite takes two bytes, so a
            // length of 8 gives 4 suites.
            int suiteCount = input.ReadUInt16() / 2;
            int[] suites = new int[suiteCount];
            int i;
            for (i = 0; i < suiteCount; i++)
            {
                suites[i] = (input.ReadUInt16() & 65535);
            }
            this.RaiseStatus(ClientHandshake.DescribeCipherSuites(suites));
            byte[] compressionMethods = input.ReadBytes(input.ReadByte());
            // Stays -1 unless the client offers method 0. A list {1, 0} gives 0, while a list {1}
            // leaves -1 and fails the handshake below.
            int compression = -1;
            for (i = 0; i < compressionMethods.Length; i++)
            {
                if (compressionMethods[i] == 0)
                {
                    compression = compressionMethods[i];
                    break;
                }
            }
            if (compression != 0)
            {
                await this.SendAlertAsync(2, 40);
                throw new PdfException(AlertCodeLevel, "Could not agree on a compression method");
            }
            Utilities.ByteArrayList extensionTypes = new Utilities.ByteArrayList();
            Utilities.ByteArrayList extensionData = new Utilities.ByteArrayList();
            // Everything left in the message is taken as the extensions block, and
            // ReadNestedVector must consume exactly that many bytes. When no block is present,
            // both lists stay empty and the loop below does nothing.
            int extensionsLength = input.Remaining();
            if (extensionsLength > 0 && ClientHandshake.ReadNestedVector(input, 2, 2, 2, extensionTypes, extensionData) != extensionsLength)
            {
                await this.SendAlertMessageAsync(50, "Invalid Extensions.");
            }
            Utilities.ByteArrayList groups = new Utilities.ByteArrayList();
            Utilities.ByteArrayList signatureSchemes = new Utilities.ByteArrayList();
            for (int extensionIndex = 0; extensionIndex < extensionTypes.Count; extensionIndex++)
            {
                // extensionTypes and extensionData are parallel lists filled by ReadNestedVector,
                // so the same index pairs a type with its body.
                int extensionType = (int)extensionTypes[extensionIndex] & 65535;
                byte[] data = (byte[])extensionData[extensionIndex];
                switch (extensionType)
                {
                    case 10:
                        {
                            Utilities.ByteArrayList offeredGroups = new Utilities.ByteArrayList();
                            if (ClientHandshake.ReadLengthPrefixedList(new TlsBuffer(data), 2, 2, offeredGroups) != data.Length)
                            {
                                await this.SendAlertMessageAsync(50, "Invalid EXT_SUPPORTED_GROUPS");
                            }
                            // Builds the intersection of the client's groups and the configured
                            // ecdheCurves, keeping the client's order. For example, if the client
                            // offers A then B and only B is configured, groups holds just B.
                            // Duplicate offers are added twice, and groups[0] later becomes the
                            // ephemeral group.
                            string[] curves = StringUtil.Split(this.ecdheCurves, ",", true, false);
                            for (int groupIndex = 0; groupIndex < offeredGroups.Count; groupIndex++)
                            {
                                int group = (int)offeredGroups[groupIndex];
                                for (int curveIndex = 0; curveIndex < curves.Length; curveIndex++)
                                {
                                    if (TlsConstants.GetGroupId(curves[curveIndex]) == group)
                                    {
                                        groups.Add(group);
                                        break;
                                    }
                                }
                            }
                            break;
                        }
                    case 13:
                        {
                            if (ClientHandshake.ReadLengthPrefixedList(new TlsBuffer(data), 2, 2, signatureSchemes) != data.Length)
                            {
                                await this.SendAlertMessageAsync(50, "Invalid EXT_SIG_ALG");
                            }
                            break;
                        }
                    case 23:
                        {
                            // The request is recorded only when the local ExtendedMasterSecret
                            // flag is enabled; otherwise the extension is ignored.
                            if (this.extensionFlags.ExtendedMasterSecret)
                            {
                                this.extendedMasterRequested = true;
                            }
                            break;
                        }
                    case 65281:
                        {
                            TlsBuffer renegotiationInfo = new TlsBuffer(data);
                            // An empty renegotiation info fails on a closed, already completed
                            // connection. Otherwise it resets both stored verify values to empty
                            // and sets isFinished.
                            int length = renegotiationInfo.ReadByte();
                            if (length == 0)
                            {
                                if (this.handshakeState == HandshakeStateClosed)
                                {
                                    await this.SendAlertAsync(2, 40);
                                    throw new PdfException(AlertCodeInternal, "Invalid EXT_RENEGOTIATION_INFO");
                                }
                                this.verifyBuffer = SecurityProviderBase.EmptyBytes;
                                this.handshakeHash = SecurityProviderBase.EmptyBytes;
                                this.isFinished = true;
                            }
                            else
                            {
                                // Non-empty data is accepted only as 12 or 36 bytes, and it must
                                // equal handshakeHash, which ProcessFinishedAsync stored from the
                                // previous Finished message.
                                if (length != 12 && length != 36)
                                {
                                    await this.SendAlertAsync(2, 47);
                                    throw new PdfException(AlertCodeInternal, "Invalid EXT_RENEGOTIATION_INFO");
                                }
                                byte[] receivedVerifyData = renegotiationInfo.ReadBytes(length);
                                if (!StringUtil.BytesEqual(receivedVerifyData, this.handshakeHash))
                                {
                                    await this.SendAlertAsync(2, 47);
                                    throw new PdfException(AlertCodeInternal, "Invalid EXT_RENEGOTIATION_INFO");
                                }
                                // Matching data on a closed connection starts a renegotiation.
                                // shutdownPending then makes CompleteHandshakeAsync report the
                                // rehandshake as done instead of taking its other branches.
                                if (this.handshakeState == HandshakeStateClosed)
                                {
                                    this.shutdownPending = true;
                                    this.RaiseStatus("Rehandshake start");
                                }
                                this.isFinished = true;
                            }
                            break;
                        }
                    default:
                        break;
                }
            }
            string suiteNames = "";
            string schemeNames = "";
            for (int suiteIndex = 0; suiteIndex < suites.Length; suiteIndex++)
            {
                // Suite value 255 is handled like an empty renegotiation info extension, including
                // the failure on a closed connection.
                if (suites[suiteIndex] == 255)
                {
                    if (this.handshakeState == HandshakeStateClosed)
                    {
                        await this.SendAlertAsync(2, 40);
                        throw new PdfException(AlertCodeInternal, "Invalid EXT_RENEGOTIATION_INFO");
                    }
                    this.isFinished = true;
                    this.handshakeHash = SecurityProviderBase.EmptyBytes;
                    this.verifyBuffer = SecurityProviderBase.EmptyBytes;
                }
                // Only suites and signature schemes with known names reach the event. An unknown
                // scheme comes back as its bare number, which the comparison below filters out.
                string suiteName = CipherSuite.GetSuiteName(suites[suiteIndex]);
                if (!suiteName.StartsWith("Unknown", StringComparison.Ordinal))
                {
                    if (suiteNames.Length > 0)
                    {
                        suiteNames += ",";
                    }
                    suiteNames += suiteName;
                }
            }
            for (int schemeIndex = 0; schemeIndex < signatureSchemes.Count; schemeIndex++)
            {
                string text = TlsConstants.GetSignatureSchemeName((int)signatureSchemes[schemeIndex]);
                if (!text.Equals(((int)signatureSchemes[schemeIndex]).ToString()))
                {
                    if (schemeNames.Length > 0)
                    {
                        schemeNames += ",";
                    }
                    schemeNames += text;
                }
            }
            // Each single-element array is an in-out slot for FireClientHello, seeded with the
            // current store type, store name, password (in storeNames) and subject.
            string storeName = StringUtil.FromBytes(this.clientOptions.GetStoreNameBytes());
            int[] storeTypes = new int[]
            {
                this.clientOptions.GetStoreType()
            };
            string[] stores = new string[]
            {
                storeName
            };
            string[] storeNames = new string[]
            {
                this.clientOptions.GetStorePassword()
            };
            string[] subjects = new string[]
            {
                this.clientOptions.GetSubjectIdentifier()
            };
            this.FireClientHello(suiteNames, schemeNames, storeTypes, stores, storeNames, subjects);
            // The certificate is replaced only when the handler left all three strings non-null
            // and changed at least one value or the store type. The replacement is what
            // SelectSuite sees below.
            if (stores[0] != null && storeNames[0] != null && subjects[0] != null && (storeTypes[0] != this.clientOptions.GetStoreType() || !stores[0].Equals(storeName) || !storeNames[0].Equals(this.clientOptions.GetStorePassword()) || !subjects[0].Equals(this.clientOptions.GetSubjectIdentifier())))
            {
                this.clientOptions = new Certificate2(storeTypes[0], stores[0], storeNames[0], subjects[0]);
                this.pendingContext.Certificate = this.clientOptions;
                this.RaiseStatus("The certificate is changed in the event SSLConnectionRequest.");
            }
            // A null result means no client suite fits the certificate, groups and settings for
            // this version.
            CipherSuite suite = CipherSuite.SelectSuite(suites, this.clientOptions, groups, this.hostnameFilter, this.isClientSide, this.allowWeakCiphers, false, version);
            if (suite == null)
            {
                await this.SendAlertAsync(2, 40);
                throw new PdfException(AlertCodeLevel, "Could not agree on a cipher suite");
            }
            this.RaiseStatus(ClientHandshake.DescribeSelectedVersion(version));
            this.RaiseStatus("Selected Cipher Suite: " + ((suite != null) ? suite.ToString() : null));
            // For static ECDH the curve comes from the certificate's own key. For other
            // elliptic-curve suites it is the first mutually supported group, and an empty
            // intersection fails the handshake.
            if (suite.IsEllipticCurveKeyExchange())
            {
                int selectedGroup;
                if (suite.IsEcdhStatic())
                {
                    selectedGroup = EccKeyExchange.ToEccCurveId(((EccCurveParams)CertificateBuilder.ExportEcParameters(this.clientOptions)).Curve);
                }
                else
                {
                    if (groups.Count == 0)
                    {
                        await this.SendAlertAsync(2, 40);
                        throw new PdfException(AlertCodeLevel, "Could not agree on a group");
                    }
                    selectedGroup = (int)groups[0];
                }
                this.RaiseStatus("Selected Group: " + TlsConstants.GetGroupName(selectedGroup));
                ClientCertificateSet keyExchange = ClientCertificateSet.Create();
                ((EccKeyExchange)(object)keyExchange).SetNamedCurve(selectedGroup, false);
                this.pendingContext.KeyExchange = keyExchange;
            }
            // A fresh random session id is issued unless a cached session is being resumed, in
            // which case the client's id is kept.
            if (!this.useServerKeys && session == null)
            {
                sessionId = this.CreateRandomBytes();
            }
            this.pendingContext.SessionId = sessionId;
            // Read and write states both receive the same suite and compression before DeriveKeys
            // runs.
            this.pendingContext.ReadState.SetCipherSuite(suite);
            this.pendingContext.ReadState.SetCompression(compression);
            this.pendingContext.WriteState.SetCipherSuite(suite);
            this.pendingContext.WriteState.SetCompression(compression);
            this.pendingContext.DeriveKeys();
            await this.ProcessSessionTicketAsync(session);
        }

        /// <summary>
        /// Accepted only in state 8 or 4. The handler is chosen by the key exchange of the suite
        /// picked in ProcessClientHelloAsync: 1 and 2 go to the RSA handler, 11 to 15 to the ECDH
        /// handler, and any other value to the DH handler. The handlers are called without
        /// awaiting.
        /// </summary>
        private async Task ProcessClientKeyExchangeAsync(TlsBuffer message, int messageOffset)
        {
            if (this.handshakeState != 8 && this.handshakeState != 4)
            {
                await this.LogAndFailAsync("ClientKeyExchange");
            }
            switch (this.pendingContext.ReadState.CipherSuite.GetKeyExchange())
            {
                case 1:
                case 2:
                    this.ProcessRsaKeyExchange(message, messageOffset);
                    break;
                case 11:
                case 12:
                case 13:
                case 14:
                case 15:
                    this.ProcessEcdhKeyExchange(message);
                    break;
                default:
                    this.ProcessDhKeyExchange(message, messageOffset);
                    break;
            }
        }

        /// <summary>
        /// Builds a one-line status summary from activeContext, publishes the same values into
        /// connectionInfo and closes the handshake state. Versions outside 768 to 772 produce an
        /// empty protocol name.
        /// </summary>
        private async Task CompleteHandshakeAsync()
        {
            string message = "Negotiated SSL parameters:";
            message += " Protocol: ";
            string protocol = "";
            short version = this.activeContext.Version;
            switch (version)
            {
                case 768:
                    protocol = "SSL3";
                    break;
                case 769:
                    protocol = "TLS1";
                    break;
                case 770:
                    protocol = "TLS1.1";
                    break;
                case 771:
                    protocol = "TLS1.2";
                    break;
                case 772:
                    protocol = "TLS1.3";
                    break;
                default:
                    protocol = "";
                    break;
            }
            message += protocol;
            CipherSuite suite = this.activeContext.ReadState.CipherSuite;
            // Strength is GetKeySize() times 8, so a key size of 16 is reported as 128.
            message = string.Concat(new string[]
            {
                message,
                " Cipher: ",
                suite.GetCipherName(),
                " Cipher strength: ",
                (suite.GetKeySize() * 8).ToString()
            });
            // AEAD suites carry no separate HMAC, so hash name and length are reported only for
            // other suites.
            if (!suite.IsAead())
            {
                message = message + " Hash: " + suite.GetHashName();
                message = message + " Hash Strength: " + StringUtil.FormatInt(suite.GetHmacLength(), 4);
            }
            string keyExchangeName = "";
            // With useServerKeys, the key exchange is named after the context's curve and
            // signature schemes come from the context. Otherwise the suite's key exchange name and
            // the proxyPassword and proxyUser strings are reported, with an empty string shown as
            // None.
            if (this.useServerKeys)
            {
                keyExchangeName = TlsConstants.GetGroupName(this.activeContext.KeyExchange.GetCurveId());
            }
            else
            {
                keyExchangeName = suite.GetKeyExchangeName();
            }
            message = string.Concat(new string[]
            {
                message,
                " Key exchange: ",
                keyExchangeName,
                " Key exchange strength: ",
                this.activeContext.GetKeyExchangeStrength().ToString()
            });
            if (this.useServerKeys)
            {
                message = message + " Local Signature scheme: " + ((this.activeContext.LocalSignatureScheme == 0) ? "None" : TlsConstants.GetSignatureSchemeName(this.activeContext.LocalSignatureScheme));
                message = message + " Remote Signature scheme: " + ((this.activeContext.RemoteSignatureScheme == 0) ? "None" : TlsConstants.GetSignatureSchemeName(this.activeContext.RemoteSignatureScheme));
            }
            else
            {
                message = message + " Local Signature scheme: " + ((this.proxyPassword.Length == 0) ? "None" : this.proxyPassword);
                message = message + " Remote Signature scheme: " + ((this.proxyUser.Length == 0) ? "None" : this.proxyUser);
            }
            CoreUtilities.SyncSet(this.connectionInfo, "SSLNegotiatedVersion", protocol);
            CoreUtilities.SyncSet(this.connectionInfo, "SSLNegotiatedCipher", suite.GetCipherName());
            CoreUtilities.SyncSet(this.connectionInfo, "SSLNegotiatedCipherSuite", suite.GetName());
            CoreUtilities.SyncSet(this.connectionInfo, "SSLNegotiatedKeySize", (suite.GetKeySize() * 8).ToString() ?? "");
            CoreUtilities.SyncSet(this.connectionInfo, "SSLNegotiatedKeyExchange", keyExchangeName);
            CoreUtilities.SyncSet(this.connectionInfo, "SSLNegotiatedKeyExchangeSize", this.activeContext.GetKeyExchangeStrength().ToString() ?? "");
            // The resumption secret is derived from the hash of all buffered handshake messages,
            // so this must run before handshakeMessages is cleared below. Any failure is rethrown
            // wrapped in PdfException.
            if (this.useServerKeys)
            {
                try
                {
                    byte[] transcriptHash = this.activeContext.HashTranscript(this.handshakeMessages.ToArray());
                    this.activeContext.ResumptionSecret = CipherSuite.DeriveKeyWithHashSize(this.activeContext.ReadState.CipherSuite.GetHashId(), this.activeContext.ServerRandom, TlsConstants.ResMasterLabel, transcriptHash, TlsConstants.Tls13Label);
                }
                catch (Exception ex)
                {
                    throw new PdfException(ex);
                }
                if (this.cryptoProvider == null)
                {
                    this.cryptoProvider = new CachedSession(SecurityProviderBase.EmptyBytes, SecurityProviderBase.EmptyBytes);
                }
            }
            this.RaiseStatus(message);
            // Dropping the message buffer and setting the closed state make
            // ProcessClientHelloAsync treat a later ClientHello as a renegotiation.
            this.handshakeMessages = null;
            this.handshakeState = HandshakeStateClosed;
            this.activeContext.HandshakeInProgress = false;
            // Exactly one follow-up runs. It is a failure alert with code 293 when resumption is
            // required but the session was not resumed, or clearing a pending rehandshake flag, or
            // SendAlertAsync with null.
            if (this.extensionFlags.RequireResumption && !this.isEstablished)
            {
                await this.SendAlertAsync(new PdfException(293, "TLS session is not resumed"));
            }
            else if (this.shutdownPending)
            {
                this.shutdownPending = false;
                this.RaiseStatus("Rehandshake done");
            }
            else
            {
                await this.SendAlertAsync(null);
            }
        }

        /// <summary>
        /// Reads verifyDataLength bytes and recomputes the expected value from activeContext using
        /// GetFinishedLabel(false). Any mismatch fails the handshake. The hex dumps log the
        /// received value, the label and the computed value.
        /// </summary>
        private async Task ProcessFinishedAsync(TlsBuffer reader, int verifyDataLength)
        {
            // When extraExtensionEnabled is set, ChangeReadContext runs before the state check and
            // before the verify data is read.
            if (this.extraExtensionEnabled)
            {
                this.ChangeReadContext();
            }
            if (this.handshakeState != 8)
            {
                await this.LogAndFailAsync("Finished");
            }
            byte[] theirVerify = reader.ReadBytes(verifyDataLength);
            this.WriteHexDump("theirVerify", theirVerify);
            byte[] label = this.activeContext.GetFinishedLabel(false);
            this.WriteHexDump("label", label);
            byte[] ourVerify = this.ComputeVerifyData(this.activeContext, label, false);
            this.WriteHexDump("ourVerify", ourVerify);
            if (!StringUtil.BytesEqual(ourVerify, theirVerify))
            {
                await this.SendAlertAsync(2, 40);
                throw new PdfException(AlertCodeInternal, "Could not verify the Finished message received");
            }
            // The verified value is kept for the next renegotiation check in
            // ProcessClientHelloAsync. Strict mode stores it in verifyBuffer; otherwise it goes
            // into handshakeHash, the field that check compares against.
            if (this.IsStrictMode())
            {
                this.verifyBuffer = theirVerify;
            }
            else
            {
                this.handshakeHash = theirVerify;
            }
            this.RaiseStatus("Finished message received and verified successfully");
        }
    }
}

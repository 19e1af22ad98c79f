/*
 * Builds the client's handshake extensions, derives SSL/TLS key material, computes record MACs and
 * Finished verify data, and handles TLS 1.3 pre-shared-key binders and session resumption for
 * ClientHandshake. Key setup follows a fixed order. CreateClientContext fills the randoms and any
 * resumed secret. SetPreMasterSecret turns a pre-master secret into pendingContext.MasterSecret.
 * DeriveKeyBlock splits a master secret into MAC keys, write keys and IVs and loads them into the
 * context's two hash contexts. The MAC and verify-data helpers read activeContext and the bytes
 * accumulated in handshakeMessages, so those must already be filled. The Task-returning methods
 * each start a nested async state machine holding this instance, and the version helpers map the
 * enabled version masks onto the numbers 768 to 772.
 */
using PdfSigning;
using App.Core;
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.ComponentModel;
using System.Net;
using System.Net.Cache;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace PdfSigning {
    internal partial class ClientHandshake : IStreamBuffer {
        /// <summary>
        /// Each extension is appended as a 2-byte type, a 2-byte length and a body, in a fixed
        /// order. Every block is conditional except the session-ticket block, which is always
        /// written in one of two forms. The returned buffer holds only the concatenated extensions,
        /// with no outer length prefix.
        /// </summary>
        private TlsBuffer BuildExtensions() {
            TlsBuffer extensions = new TlsBuffer();
            // Server name (type 0) is sent only for a host name, never for a literal IP address.
            // For "a.com" (n = 5) the bytes are 00 00, 00 0A, 00 08, 00, 00 05 and the name:
            // extension length n+5, list length n+3, name type 0, name length n.
            if (IsHostName(targetHost)) {
                byte[] hostBytes = StringUtil.ToAsciiBytes(targetHost);
                extensions.WriteUInt16(0);
                extensions.WriteUInt16(hostBytes.Length + 1 + 2 + 2);
                extensions.WriteUInt16(hostBytes.Length + 1 + 2);
                extensions.WriteUInt8(0);
                extensions.WriteUInt16(hostBytes.Length);
                extensions.WriteBytes(hostBytes);
            }
            // The group list and point formats are offered only when at least one configured suite
            // uses ECDH. Curve names come from the comma-separated ecdheCurves string and are
            // mapped to group ids by TlsConstants.GetGroupId.
            if (CipherSuite.ContainsEcdhCipher(cipherSuites)) {
                TlsBuffer groups = new TlsBuffer();
                int index;
                foreach (string curve in StringUtil.Split(ecdheCurves, ",", true, false)) {
                    int groupId = TlsConstants.GetGroupId(curve);
                    groups.WriteUInt16(groupId);
                }
                // The groups block is framed by WriteHandshakeHeader with HandshakeStateClosed as
                // its first value and 2, the byte width of each group id written above. The buffer
                // is then cleared so it can collect the point formats.
                WriteHandshakeHeader(extensions, HandshakeStateClosed, groups.ToArray(), 2);
                groups.Clear();
                {
                    index = 0;
                    for (; index < EcPointFormats.Length; index++) {
                        groups.WriteUInt8(EcPointFormats[index]);
                    }
                    // Point formats go out through the same helper with 11 as the type argument
                    // and 1, the width of each entry, one entry per element of EcPointFormats.
                    WriteHandshakeHeader(extensions, 11, groups.ToArray(), 1);
                }
            }
            // Signature algorithms (type 13) are sent only with the TLS1.2 mask set and a
            // non-empty list. If no entry parses, the block is skipped entirely. The extension
            // length is the list length plus 2 for the inner list-length field.
            if (HasVersionMaskD() && !StringUtil.IsNullOrEmpty(signatureAlgorithmList)) {
                byte[] algorithms = ParseSignatureAlgorithms(signatureAlgorithmList);
                if (algorithms.Length != 0) {
                    extensions.WriteUInt16(13);
                    extensions.WriteUInt16(algorithms.Length + 2);
                    extensions.WriteUInt16(algorithms.Length);
                    extensions.WriteBytes(algorithms);
                }
            }
            // ALPN (type 16) writes each protocol as a 1-byte length and its bytes, and names
            // longer than 255 characters are left out. For "h2,http/1.1" the list is 02 "h2" 08
            // "http/1.1", which is 12 bytes. The extension length is then 14 and the list length
            // 12.
            if (!StringUtil.IsNullOrEmpty(alpnProtocols)) {
                string[] protocols = StringUtil.Tokenize(alpnProtocols, ",");
                if (protocols.Length != 0) {
                    TlsBuffer protocolBuffer = new TlsBuffer();
                    byte[] protocolBytes;
                    for (int i = 0; i < protocols.Length; i++) {
                        if (protocols[i].Length <= 255) {
                            protocolBuffer.WriteByte((byte)(protocols[i].Length & 255));
                            protocolBuffer.WriteBytes(StringUtil.GetBytes(protocols[i]));
                        }
                    }
                    protocolBytes = protocolBuffer.ToArray();
                    extensions.WriteUInt16(16);
                    extensions.WriteUInt16(protocolBytes.Length + 2);
                    extensions.WriteUInt16(protocolBytes.Length);
                    extensions.WriteBytes(protocolBytes);
                }
            }
            // With IsStrict set, an empty extension of type 23 (00 17 with length 00 00) is added.
            if (extensionFlags.IsStrict) {
                extensions.WriteBytes(new byte[]{0, 23, 0, 0});
            }
            // Once isFinished is set, type 65281 is written through WriteHandshakeHeader, carrying
            // handshakeHash with an entry width of 1.
            if (isFinished) {
                WriteHandshakeHeader(extensions, 65281, handshakeHash, 1);
            }
            // Extension 57 is written only when it is enabled and its data is non-null. Its length
            // field is the raw data length, with no inner list prefix.
            if (extraExtensionEnabled && extraExtensionData != null) {
                extensions.WriteUInt16(57);
                extensions.WriteUInt16(extraExtensionData.Length);
                extensions.WriteBytes(extraExtensionData);
            }
            // rawExtensions are appended verbatim, so they must already be complete
            // type-length-value blocks.
            if (rawExtensions != null && rawExtensions.Length != 0) {
                extensions.WriteBytes(rawExtensions);
            }
            // For session tickets (type 35), the provider's certificate bytes become the body only
            // when a resumable session exists, those bytes are non-empty and the provider holds no
            // ticket. In every other case an empty type-35 extension (00 23 00 00) is sent.
            if (HasResumableSession() && cryptoProvider.GetCertificate().Length != 0 && !cryptoProvider.HasTicket()) {
                extensions.WriteUInt16(35);
                extensions.WriteUInt16(cryptoProvider.GetCertificate().Length);
                extensions.WriteBytes(cryptoProvider.GetCertificate());
            } else {
                extensions.WriteBytes(new byte[]{0, 35, 0, 0});
            }
            return extensions;
        }
        /// <summary>
        /// This method, like the other Task-returning methods below, only fills its state struct
        /// with this instance and its arguments, sets State to -1 and starts the struct through
        /// AsyncTaskMethodBuilder. The returned task completes or faults when that state machine
        /// does.
        /// </summary>
        [System.Runtime.CompilerServices.AsyncStateMachineAttribute(typeof(ClientHandshake.LegacyServerHelloSendState))]
        private System.Threading.Tasks.Task ProcessHandshakeAsync(TlsContext context) {
            ClientHandshake.LegacyServerHelloSendState machine = default;
            machine.Builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
            machine.Handshake = this;
            machine.Parameters = context;
            machine.State = -1;
            machine.Builder.Start<ClientHandshake.LegacyServerHelloSendState>(ref machine);
            return machine.Builder.Task;
        }
        [System.Runtime.CompilerServices.AsyncStateMachineAttribute(typeof(ClientHandshake.ServerHelloSendState))]
        private System.Threading.Tasks.Task SendCertificateAsync(TlsContext context) {
            ClientHandshake.ServerHelloSendState machine = default;
            machine.Builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
            machine.Handshake = this;
            machine.Parameters = context;
            machine.State = -1;
            machine.Builder.Start<ClientHandshake.ServerHelloSendState>(ref machine);
            return machine.Builder.Task;
        }
        [System.Runtime.CompilerServices.AsyncStateMachineAttribute(typeof(ClientHandshake.PendingSendState))]
        private System.Threading.Tasks.Task ReceiveServerFinishedAsync() {
            ClientHandshake.PendingSendState machine = default;
            machine.Builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
            machine.Handshake = this;
            machine.State = -1;
            machine.Builder.Start<ClientHandshake.PendingSendState>(ref machine);
            return machine.Builder.Task;
        }
        [System.Runtime.CompilerServices.AsyncStateMachineAttribute(typeof(ClientHandshake.SendCertificateRequestStateMachine))]
        private System.Threading.Tasks.Task SendClientFinishedAsync() {
            ClientHandshake.SendCertificateRequestStateMachine machine = default;
            machine.Builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
            machine.Owner = this;
            machine.State = -1;
            machine.Builder.Start<ClientHandshake.SendCertificateRequestStateMachine>(ref machine);
            return machine.Builder.Task;
        }
        [System.Runtime.CompilerServices.AsyncStateMachineAttribute(typeof(ClientHandshake.SendCertificateRequestAuthoritiesStateMachine))]
        private System.Threading.Tasks.Task HandleCertificateRequestAsync() {
            ClientHandshake.SendCertificateRequestAuthoritiesStateMachine machine = default;
            machine.Builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
            machine.Owner = this;
            machine.State = -1;
            machine.Builder.Start<ClientHandshake.SendCertificateRequestAuthoritiesStateMachine>(ref machine);
            return machine.Builder.Task;
        }
        [System.Runtime.CompilerServices.AsyncStateMachineAttribute(typeof(ClientHandshake.ChangeCipherSpecSender))]
        private System.Threading.Tasks.Task ReadServerKeyExchangeAsync() {
            ClientHandshake.ChangeCipherSpecSender machine = default;
            machine.Builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
            machine.Owner = this;
            machine.State = -1;
            machine.Builder.Start<ClientHandshake.ChangeCipherSpecSender>(ref machine);
            return machine.Builder.Task;
        }
        [System.Runtime.CompilerServices.AsyncStateMachineAttribute(typeof(ClientHandshake.FinishedSendState))]
        private System.Threading.Tasks.Task SendChangeCipherSpecAsync(TlsContext context) {
            ClientHandshake.FinishedSendState machine = default;
            machine.Builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
            machine.Handshake = this;
            machine.Parameters = context;
            machine.State = -1;
            machine.Builder.Start<ClientHandshake.FinishedSendState>(ref machine);
            return machine.Builder.Task;
        }
        /// <summary>
        /// Rebuilds each hash context's cipher suite from its own transform's id and then pushes
        /// the stored material into the context. HandshakeHashes and FinishedHash go to the
        /// secondary context, KeyBlock and PskBinder to the primary, and FinishedHash and PskBinder
        /// through UpdateHashesOrdered. Both contexts are activated only after every update.
        /// </summary>
        private void ResetSecurityParameters(TlsContext context) {
            context.PrimaryHashContext.SetCipherSuite(context.PrimaryHashContext.Transform.GetId());
            context.SecondaryHashContext.SetCipherSuite(context.SecondaryHashContext.Transform.GetId());
            context.UpdateSecondaryHash(context.HandshakeHashes, context.FinishedHash);
            context.UpdatePrimaryHash(context.KeyBlock, context.PskBinder);
            context.UpdateHashesOrdered(context.FinishedHash, context.PskBinder);
            context.PrimaryHashContext.Activate();
            context.SecondaryHashContext.Activate();
        }
        /// <summary>
        /// Hands the alert level and description to SendAlertStateMachine together with this
        /// instance.
        /// </summary>
        [System.Runtime.CompilerServices.AsyncStateMachineAttribute(typeof(ClientHandshake.SendAlertStateMachine))]
        private System.Threading.Tasks.Task SendAlertAsync(int level, int description) {
            ClientHandshake.SendAlertStateMachine machine = default;
            machine.Builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
            machine.Owner = this;
            machine.Level = level;
            machine.Description = description;
            machine.State = -1;
            machine.Builder.Start<ClientHandshake.SendAlertStateMachine>(ref machine);
            return machine.Builder.Task;
        }
        /// <summary>
        /// Returns the raw bytes collected in handshakeMessages, not a digest. Callers hash these
        /// bytes through ComputeVerifyHash where a hash is needed.
        /// </summary>
        private byte[] GetHandshakeHash() {
            return handshakeMessages.ToArray();
        }
        [System.Runtime.CompilerServices.AsyncStateMachineAttribute(typeof(ClientHandshake.SendCertificateRawStateMachine))]
        private System.Threading.Tasks.Task SendClientHelloAsync() {
            ClientHandshake.SendCertificateRawStateMachine machine = default;
            machine.Builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
            machine.Owner = this;
            machine.State = -1;
            machine.Builder.Start<ClientHandshake.SendCertificateRawStateMachine>(ref machine);
            return machine.Builder.Task;
        }
        [System.Runtime.CompilerServices.AsyncStateMachineAttribute(typeof(ClientHandshake.SendCertificateStateMachine))]
        private System.Threading.Tasks.Task ReceiveServerHelloAsync() {
            ClientHandshake.SendCertificateStateMachine machine = default;
            machine.Builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
            machine.Owner = this;
            machine.State = -1;
            machine.Builder.Start<ClientHandshake.SendCertificateStateMachine>(ref machine);
            return machine.Builder.Task;
        }
        [System.Runtime.CompilerServices.AsyncStateMachineAttribute(typeof(ClientHandshake.ProcessHandshakeMessageState))]
        private System.Threading.Tasks.Task ReceiveCertificateAsync() {
            ClientHandshake.ProcessHandshakeMessageState machine = default;
            machine.Builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
            machine.Owner = this;
            machine.State = -1;
            machine.Builder.Start<ClientHandshake.ProcessHandshakeMessageState>(ref machine);
            return machine.Builder.Task;
        }
        [System.Runtime.CompilerServices.AsyncStateMachineAttribute(typeof(ClientHandshake.ServerKeyExchangeSendState))]
        private System.Threading.Tasks.Task ValidateServerCertificateAsync() {
            ClientHandshake.ServerKeyExchangeSendState machine = default;
            machine.Builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
            machine.Handshake = this;
            machine.State = -1;
            machine.Builder.Start<ClientHandshake.ServerKeyExchangeSendState>(ref machine);
            return machine.Builder.Task;
        }
        [System.Runtime.CompilerServices.AsyncStateMachineAttribute(typeof(ClientHandshake.DhServerKeyExchangeSender))]
        private System.Threading.Tasks.Task SendClientKeyExchangeAsync() {
            ClientHandshake.DhServerKeyExchangeSender machine = default;
            machine.Builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
            machine.Owner = this;
            machine.State = -1;
            machine.Builder.Start<ClientHandshake.DhServerKeyExchangeSender>(ref machine);
            return machine.Builder.Task;
        }
        [System.Runtime.CompilerServices.AsyncStateMachineAttribute(typeof(ClientHandshake.EcdhServerKeyExchangeSender))]
        private System.Threading.Tasks.Task SendCertificateVerifyAsync() {
            ClientHandshake.EcdhServerKeyExchangeSender machine = default;
            machine.Builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
            machine.Owner = this;
            machine.State = -1;
            machine.Builder.Start<ClientHandshake.EcdhServerKeyExchangeSender>(ref machine);
            return machine.Builder.Task;
        }
        [System.Runtime.CompilerServices.AsyncStateMachineAttribute(typeof(ClientHandshake.ClientAuthSender))]
        private System.Threading.Tasks.Task ReadApplicationDataAsync() {
            ClientHandshake.ClientAuthSender machine = default;
            machine.Builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
            machine.Owner = this;
            machine.State = -1;
            machine.Builder.Start<ClientHandshake.ClientAuthSender>(ref machine);
            return machine.Builder.Task;
        }
        [System.Runtime.CompilerServices.AsyncStateMachineAttribute(typeof(ClientHandshake.ClientKeyExchangeSendState))]
        private System.Threading.Tasks.Task ReadRecordAsync() {
            ClientHandshake.ClientKeyExchangeSendState machine = default;
            machine.Builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
            machine.Handshake = this;
            machine.State = -1;
            machine.Builder.Start<ClientHandshake.ClientKeyExchangeSendState>(ref machine);
            return machine.Builder.Task;
        }
        [System.Runtime.CompilerServices.AsyncStateMachineAttribute(typeof(ClientHandshake.EcdhClientKeyExchangeSender))]
        private System.Threading.Tasks.Task WriteRecordAsync() {
            ClientHandshake.EcdhClientKeyExchangeSender machine = default;
            machine.Builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
            machine.Owner = this;
            machine.State = -1;
            machine.Builder.Start<ClientHandshake.EcdhClientKeyExchangeSender>(ref machine);
            return machine.Builder.Task;
        }
        [System.Runtime.CompilerServices.AsyncStateMachineAttribute(typeof(ClientHandshake.DhClientKeyExchangeSender))]
        private System.Threading.Tasks.Task NegotiateVersionAsync() {
            ClientHandshake.DhClientKeyExchangeSender machine = default;
            machine.Builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
            machine.Owner = this;
            machine.State = -1;
            machine.Builder.Start<ClientHandshake.DhClientKeyExchangeSender>(ref machine);
            return machine.Builder.Task;
        }
        [System.Runtime.CompilerServices.AsyncStateMachineAttribute(typeof(ClientHandshake.SendCertificateVerifyLegacyStateMachine))]
        private System.Threading.Tasks.Task SendFinishedAsync() {
            ClientHandshake.SendCertificateVerifyLegacyStateMachine machine = default;
            machine.Builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
            machine.Owner = this;
            machine.State = -1;
            machine.Builder.Start<ClientHandshake.SendCertificateVerifyLegacyStateMachine>(ref machine);
            return machine.Builder.Task;
        }
        [System.Runtime.CompilerServices.AsyncStateMachineAttribute(typeof(ClientHandshake.SendCertificateVerifyStateMachine))]
        private System.Threading.Tasks.Task ReceiveFinishedAsync() {
            ClientHandshake.SendCertificateVerifyStateMachine machine = default;
            machine.Builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
            machine.Owner = this;
            machine.State = -1;
            machine.Builder.Start<ClientHandshake.SendCertificateVerifyStateMachine>(ref machine);
            return machine.Builder.Task;
        }
        /// <summary>
        /// Picks one of three paths by version. SSL 3.0 uses the MD5/SHA-1 construction below with
        /// label as the sender bytes. TLS 1.3 hashes the transcript and MACs that hash with the
        /// suite returned by SelectHashFactory for selectServer. Other versions feed the transcript
        /// hash and label into the PRF.
        /// </summary>
        private byte[] ComputeVerifyData(TlsContext context, byte[] label, bool selectServer) {
            byte[] secret = context.MasterSecret;
            byte[] messages = GetHandshakeHash();
            WriteHexDump("masterSecret", secret);
            WriteHexDump("data for hsMessages", messages);
            if (context.IsSsl30()) {
                return ComputeMd5Sha1Hash(label, secret, messages);
            }
            byte[] hash;
            CipherSuite suite;
            if (context.IsTls13()) {
                hash = context.ComputeVerifyHash(messages);
                WriteHexDump("hash", hash);
                suite = context.SelectHashFactory(selectServer);
                WriteHexDump("cipher hmac base key", suite.GetMacKey());
                return suite.ComputeMac(hash);
            }
            // The PRF uses the secondary transform's protocol mask, falling back to the primary
            // transform when the secondary has none.
            byte[] sessionHash = context.ComputeVerifyHash(messages);
            CipherSuite prfSuite = context.SecondaryHashContext.Transform;
            if (prfSuite == null) {
                prfSuite = context.PrimaryHashContext.Transform;
            }
            // The PRF is invoked on activeContext, while the secret and transcript hash come from
            // the context argument.
            return activeContext.ComputePrfWithSeed(secret, label, sessionHash, prfSuite.GetProtocolMask());
        }
        /// <summary>
        /// Builds data as messages, then sender when it is not null, then masterSecret. MD5
        /// computes hash(masterSecret || OuterPad || hash(data || InnerPad)), and SHA-1 does the
        /// same with the short pads. The 16-byte MD5 result comes first and the 20-byte SHA-1
        /// result second, 36 bytes in all.
        /// </summary>
        private byte[] ComputeMd5Sha1Hash(byte[] sender, byte[] masterSecret, byte[] messages) {
            TlsBuffer data = new TlsBuffer();
            data.WriteBytes(messages);
            if (sender != null) {
                data.WriteBytes(sender);
            }
            data.WriteBytes(masterSecret);
            CryptoEngine md5 = new CryptoEngine();
            md5.InitializeHash("MD5");
            md5.UpdateHash(data.ToArray(), false);
            md5.UpdateHash(CipherSuite.InnerPad, true);
            byte[] inner = md5.FinishHash();
            // The inner MD5 digest is already held in inner, so the engine is reset before the
            // outer pass reuses it.
            md5.ResetImpl();
            md5.UpdateHash(masterSecret, false);
            md5.UpdateHash(CipherSuite.OuterPad, false);
            md5.UpdateHash(inner, true);
            CryptoEngine sha1 = new CryptoEngine();
            sha1.InitializeHash("SHA1");
            sha1.UpdateHash(data.ToArray(), false);
            sha1.UpdateHash(CipherSuite.InnerPadShort, true);
            inner = sha1.FinishHash();
            sha1.ResetImpl();
            sha1.UpdateHash(masterSecret, false);
            sha1.UpdateHash(CipherSuite.OuterPadShort, false);
            sha1.UpdateHash(inner, true);
            return TlsConstants.ConcatBytes(md5.FinishHash(), sha1.FinishHash());
        }
        /// <summary>
        /// TLS 1.0 and later use ComputeMasterSecret, and older versions use
        /// ComputeLegacyMasterSecret. The result is stored on pendingContext, not activeContext. A
        /// key-log line is appended only when keyLogFile is a non-empty path.
        /// </summary>
        private void SetPreMasterSecret(byte[] preMasterSecret) {
            WriteHexDump("pre-master-secret", preMasterSecret);
            pendingContext.MasterSecret = pendingContext.IsTls10OrLater() ? ComputeMasterSecret(preMasterSecret) : ComputeLegacyMasterSecret(preMasterSecret);
            if (keyLogFile.Length > 0) {
                WriteKeyLogEntry("CLIENT_RANDOM", pendingContext.ClientRandom, pendingContext.MasterSecret);
            }
            WriteHexDump("master-secret", pendingContext.MasterSecret);
            RaiseStatus("Master Secret Key generated");
        }
        /// <summary>
        /// With the extended master secret, the seed is ExtendedMasterSecretLabel plus the hash of
        /// the handshake messages collected so far, so the result depends on the point in the
        /// handshake at which this runs. Otherwise the seed is MasterSecretLabel, the client random
        /// and the server random. Both forms request MasterSecretLength bytes from the PRF.
        /// </summary>
        private byte[] ComputeMasterSecret(byte[] preMasterSecret) {
            byte[] sessionHash, messages, seed;
            if (extendedMasterRequested) {
                RaiseStatus("Use extended master secret");
                messages = GetHandshakeHash();
                sessionHash = pendingContext.ComputeVerifyHash(messages);
                seed = TlsConstants.ConcatBytesThree(TlsConstants.ExtendedMasterSecretLabel, sessionHash, SecurityProviderBase.EmptyBytes);
                WriteHexDump("calc Session hash, hsMessages", messages);
                WriteHexDump("seed", seed);
                return pendingContext.ComputePrf(preMasterSecret, seed, MasterSecretLength);
            }
            byte[] label = TlsConstants.MasterSecretLabel;
            byte[] clientRandom = pendingContext.ClientRandom;
            WriteHexDump("client-random", clientRandom);
            byte[] serverRandom = pendingContext.ServerRandom;
            WriteHexDump("server-random", serverRandom);
            // Seed order is label, client random, then the value read from ServerRandom.
            byte[] randomSeed = TlsConstants.ConcatBytesThree(label, clientRandom, serverRandom);
            return pendingContext.ComputePrf(preMasterSecret, randomSeed, MasterSecretLength);
        }
        /// <summary>
        /// The seed is the client random followed by the server random with no label, which is the
        /// only difference from the non-extended TLS seed.
        /// </summary>
        private byte[] ComputeLegacyMasterSecret(byte[] preMasterSecret) {
            byte[] clientRandom = pendingContext.ClientRandom;
            WriteHexDump("client-random", clientRandom);
            byte[] serverRandom = pendingContext.ServerRandom;
            WriteHexDump("server-random", serverRandom);
            byte[] seed = TlsConstants.ConcatBytes(clientRandom, serverRandom);
            return pendingContext.ComputePrf(preMasterSecret, seed, MasterSecretLength);
        }
        /// <summary>
        /// Every new context starts at ProtocolVersion 769 and copies the session id, peer
        /// certificate and master secret from activeContext when one exists. A cached session then
        /// overrides the session id and master secret, but only when it is valid, resumption is
        /// enabled and it matches targetHost. The peer certificate is still the one taken from
        /// activeContext.
        /// </summary>
        private TlsContext CreateClientContext() {
            TlsContext context = new TlsContext();
            context.IsClient = isClientRole;
            context.ProtocolVersion = 769;
            context.LocalCertificate = clientOptions;
            if (activeContext != null) {
                context.SessionId = activeContext.SessionId;
                context.PeerCertificate = activeContext.PeerCertificate;
                context.MasterSecret = activeContext.MasterSecret;
            }
            if (cryptoProvider != null && cryptoProvider.IsValid() && resumeSessionEnabled && cryptoProvider.MatchesHost(targetHost)) {
                context.SessionId = cryptoProvider.GetSessionId();
                context.MasterSecret = cryptoProvider.GetMasterSecret();
                RaiseStatus("Resuming previous SSL session.");
            }
            TlsBuffer random = new TlsBuffer();
            // The random is Clock.Now2() divided by 1000, written as 4 bytes, followed by 28
            // random bytes, 32 bytes in all. It becomes ClientRandom in the client role and
            // ServerRandom otherwise.
            random.WriteUInt32(Clock.Now2() / 1000L);
            random.WriteRandomBytes(28);
            if (isClientRole) {
                context.ClientRandom = random.ToArray();
            } else {
                context.ServerRandom = random.ToArray();
            }
            return context;
        }
        /// <summary>
        /// Splits the master secret into per-direction keys and loads them into the context: client
        /// values go to the secondary hash context and server values to the primary. SSL 3.0 uses
        /// an empty label and other versions KeyExpansionLabel. The seed is the server random
        /// followed by the client random, the reverse of the master-secret seed.
        /// </summary>
        private void DeriveKeyBlock(TlsContext context) {
            byte[] masterSecret = context.MasterSecret;
            CipherSuite suite = context.PrimaryHashContext.Transform;
            byte[] label = context.IsSsl30() ? SecurityProviderBase.EmptyBytes : TlsConstants.KeyExpansionLabel;
            byte[] seed = TlsConstants.ConcatBytes(context.ServerRandom, context.ClientRandom);
            byte[] keyBlock, clientKey, serverKey, clientIv, serverIv;
            if (suite.IsAead()) {
                // AEAD suites take no MAC keys, so the block holds two keys and two 4-byte IVs.
                // With a 16-byte key it is 2*(16+4) = 40 bytes. These are read as client key 0-15,
                // server key 16-31, client IV 32-35 and server IV 36-39.
                keyBlock = context.ComputePrfWithSeed(masterSecret, label, seed, 2 * (suite.GetKeySize() + 4));
                WriteHexDump("Key Block", keyBlock);
                TlsBuffer reader = new TlsBuffer(keyBlock);
                clientKey = reader.ReadBytes(suite.GetKeySize());
                serverKey = reader.ReadBytes(suite.GetKeySize());
                clientIv = reader.ReadBytes(4);
                serverIv = reader.ReadBytes(4);
                context.UpdateSecondaryHash(clientKey, SecurityProviderBase.EmptyBytes);
                context.UpdatePrimaryHash(serverKey, SecurityProviderBase.EmptyBytes);
                context.UpdateHashesOrdered(clientIv, serverIv);
                return;
            }
            // Non-AEAD suites draw a fixed 256 bytes and read the MAC keys, then the write keys,
            // then the IVs. With a 20-byte HMAC, a 16-byte key and a 16-byte IV this uses
            // 20+20+16+16+16+16 = 104 bytes. The rest is not read, and the sum must not exceed
            // 256.
            byte[] material = context.ComputePrfWithSeed(masterSecret, label, seed, 256);
            WriteHexDump("Key Block", material);
            TlsBuffer keyReader = new TlsBuffer(material);
            byte[] clientMacKey = keyReader.ReadBytes(suite.GetHmacLength());
            WriteHexDump("Client MAC Key", clientMacKey);
            byte[] serverMacKey = keyReader.ReadBytes(suite.GetHmacLength());
            WriteHexDump("Server MAC Key", serverMacKey);
            byte[] clientWriteKey = keyReader.ReadBytes(suite.GetKeySize());
            byte[] serverWriteKey = keyReader.ReadBytes(suite.GetKeySize());
            if (suite.IsExport()) {
                // Export suites reorder the seed: ClientRandom before ServerRandom, the reverse of
                // the key-expansion seed above.
                seed = TlsConstants.ConcatBytes(context.ClientRandom, context.ServerRandom);
                // Each export write key is replaced by a PRF of the key just read, with output
                // length GetIvSize. Both IVs come from a new PRF block of 2 * GetFixedIvSize
                // bytes. keyReader is replaced by that block, so the IV reads below no longer use
                // the key block.
                clientWriteKey = context.ComputePrfWithSeed(clientWriteKey, TlsConstants.ClientWriteKeyLabel, seed, suite.GetIvSize());
                serverWriteKey = context.ComputePrfWithSeed(serverWriteKey, TlsConstants.ServerWriteKeyLabel, seed, suite.GetIvSize());
                keyReader = new TlsBuffer(context.ComputePrfWithSeed(SecurityProviderBase.EmptyBytes, TlsConstants.IvBlockLabel, seed, 2 * suite.GetFixedIvSize()));
            }
            byte[] clientWriteIv = keyReader.ReadBytes(suite.GetFixedIvSize());
            byte[] serverWriteIv = keyReader.ReadBytes(suite.GetFixedIvSize());
            WriteHexDump("Client Encryption Key", clientWriteKey);
            WriteHexDump("Server Encryption Key", serverWriteKey);
            WriteHexDump("Client IV", clientWriteIv);
            WriteHexDump("server IV", serverWriteIv);
            // The MAC keys go in through UpdateHashesSwapped before the write keys and IVs are
            // handed to each side.
            context.UpdateHashesSwapped(clientMacKey, serverMacKey);
            context.UpdateSecondaryHash(clientWriteKey, clientWriteIv);
            context.UpdatePrimaryHash(serverWriteKey, serverWriteIv);
        }
        /// <summary>
        /// Each version is accepted only when its own mask is enabled. Unlike IsSupportedVersion,
        /// the TLS1.3 mask here also accepts 771 and any value that TlsContext.IsTls13Version
        /// recognizes. With only that mask set, a TLS1.2 number still passes.
        /// </summary>
        private bool IsAcceptableVersion(short version) {
            if (version == Ssl30Version && HasVersionMaskA()) {
                return true;
            }
            if (version == 769 && HasVersionMaskB()) {
                return true;
            }
            if (version == 770 && HasVersionMaskC()) {
                return true;
            }
            if (version == 771 && HasVersionMaskD()) {
                return true;
            }
            return HasVersionMaskE() && (TlsContext.IsTls13Version(version) || version == 771);
        }
        /// <summary>
        /// This is a strict one-to-one check: each number passes only with its own mask, and 772
        /// requires HasVersionMaskE.
        /// </summary>
        private bool IsSupportedVersion(short version) {
            if (version == Ssl30Version && HasVersionMaskA()) {
                return true;
            }
            if (version == 769 && HasVersionMaskB()) {
                return true;
            }
            if (version == 770 && HasVersionMaskC()) {
                return true;
            }
            if (version == 771 && HasVersionMaskD()) {
                return true;
            }
            if (version == 772 && HasVersionMaskE()) {
                return true;
            }
            return false;
        }
        /// <summary>
        /// The certificate goes into the state machine's Connection field and the chain list into
        /// Certificates. The task's result is the bool that machine produces.
        /// </summary>
        [System.Runtime.CompilerServices.AsyncStateMachineAttribute(typeof(ClientHandshake.VerifyCertificateState))]
        private System.Threading.Tasks.Task<bool> VerifyPeerAsync(Certificate2 certificate, ObjectList certificates) {
            ClientHandshake.VerifyCertificateState machine = default;
            machine.Builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<bool>.Create();
            machine.Owner = this;
            machine.Connection = certificate;
            machine.Certificates = certificates;
            machine.State = -1;
            machine.Builder.Start<ClientHandshake.VerifyCertificateState>(ref machine);
            return machine.Builder.Task;
        }
        /// <summary>
        /// Computes the record MAC for data with activeContext's secondary hash context and appends
        /// only that MAC to output. The data itself is not written here.
        /// </summary>
        private void WriteEncryptedRecord(byte[] data, TlsBuffer output, long sequence, byte contentType) {
            byte[] mac = EncryptRecord(activeContext.SecondaryHashContext, data, 0, data.Length, sequence, contentType);
            output.WriteBytes(mac);
        }
        /// <summary>
        /// TLS 1.0 and later go through the transform's ComputeMac path, and SSL 3.0 through the
        /// padded double hash.
        /// </summary>
        private byte[] EncryptRecord(CipherState state, byte[] data, int offset, int length, long sequence, byte contentType) {
            if (activeContext.IsTls10OrLater()) {
                return EncryptTls13Record(state, data, offset, length, sequence, contentType);
            }
            return EncryptLegacyRecord(state, data, offset, length, sequence, contentType);
        }
        /// <summary>
        /// The MAC input is a 13-byte header (8-byte sequence, 1-byte content type, 2-byte protocol
        /// version, 2-byte length) followed by the data slice. For 100 data bytes the buffer is 113
        /// bytes, which is MACed in one call.
        /// </summary>
        private byte[] EncryptTls13Record(CipherState state, byte[] data, int offset, int length, long sequence, byte contentType) {
            TlsBuffer header = new TlsBuffer(13 + length);
            header.WriteInt64(sequence);
            header.WriteByte(contentType);
            header.WriteInt16(activeContext.ProtocolVersion);
            header.WriteUInt16(length);
            header.WriteBytesRange(data, offset, length);
            return state.Transform.ComputeMac(header.ToArray());
        }
        /// <summary>
        /// Computes hash(macKey || outerPad || hash(macKey || innerPad || sequence || type ||
        /// length || data)) with the suite's hash. Unlike the TLS path, the protocol version is not
        /// part of the input. The buffer is presized to exactly the bytes written.
        /// </summary>
        private byte[] EncryptLegacyRecord(CipherState state, byte[] data, int offset, int length, long sequence, byte contentType) {
            CipherSuite suite = state.Transform;
            byte[] macKey = suite.GetMacKey();
            byte[] innerPad = suite.GetInnerPad();
            TlsBuffer inner = new TlsBuffer(macKey.Length + 8 + 1 + 2 + length + innerPad.Length);
            inner.WriteBytes(macKey);
            inner.WriteBytes(innerPad);
            inner.WriteInt64(sequence);
            inner.WriteByte(contentType);
            inner.WriteUInt16(length);
            inner.WriteBytesRange(data, offset, length);
            string hashName = suite.GetHashName();
            byte[] innerHash = CryptoEngine.ComputeHash(hashName, inner.ToArray());
            byte[] outer = TlsConstants.ConcatBytesThree(macKey, suite.GetOuterPad(), innerHash);
            return CryptoEngine.ComputeHash(hashName, outer);
        }
        /// <summary>
        /// Hands the signature, key buffer, data string and useSha flag to VerifyKeyExchangeState.
        /// </summary>
        [System.Runtime.CompilerServices.AsyncStateMachineAttribute(typeof(ClientHandshake.VerifyKeyExchangeState))]
        private System.Threading.Tasks.Task WriteHandshakeMessageAsync(byte[] signature, TlsBuffer key, string data, bool useSha) {
            ClientHandshake.VerifyKeyExchangeState machine = default;
            machine.Builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
            machine.Owner = this;
            machine.Signature = signature;
            machine.Key = key;
            machine.Data = data;
            machine.UseSha = useSha;
            machine.State = -1;
            machine.Builder.Start<ClientHandshake.VerifyKeyExchangeState>(ref machine);
            return machine.Builder.Task;
        }
        /// <summary>
        /// Signs client random || server random || data through pendingContext.SignRsa with
        /// hashName, so both randoms must already be set on pendingContext.
        /// </summary>
        private byte[] ComputeLabeledSecret(byte[] data, string hashName) {
            byte[] input = TlsConstants.ConcatBytesThree(pendingContext.ClientRandom, pendingContext.ServerRandom, data);
            return pendingContext.SignRsa(input, hashName, false);
        }
        /// <summary>
        /// Yields labels such as RSA_SHA256_PSS when GetKeyAlgorithmName returns RSA, hashName is
        /// sha256 and usePss is true. The hash name is uppercased with the invariant culture, and
        /// the suffix is omitted without PSS. A null certificate gives an empty string.
        /// </summary>
        private string FormatKeyLogLabel(Certificate2 certificate, string hashName, bool usePss) {
            if (certificate == null) {
                return "";
            }
            return certificate.GetKeyAlgorithmName() + "_" + hashName.ToUpper(System.Globalization.CultureInfo.InvariantCulture) + (usePss ? "_PSS" : "");
        }
        /// <summary>
        /// Returns PrintableMinimum bytes from CryptoEngine's random generator.
        /// </summary>
        private byte[] CreateRandomBytes() {
            return CryptoEngine.GenerateRandomBytes(PrintableMinimum);
        }
        /// <summary>
        /// Zeroes the array in place. A null array throws NullReferenceException.
        /// </summary>
        private void ClearBytes(byte[] data) {
            for (int i = 0; i < data.Length; i++) {
                data[i] = 0;
            }
        }
        /// <summary>
        /// Sessions are stored and looked up only through alertListener. Without a listener,
        /// storing does nothing and LoadSession returns null, so every lookup misses.
        /// </summary>
        private void StoreSession(CachedSession session) {
            if (alertListener != null) {
                alertListener.AddSession(session);
            }
        }
        private CachedSession LoadSession(byte[] sessionId) {
            if (alertListener != null) {
                return alertListener.FindSession(sessionId);
            }
            return null;
        }
        /// <summary>
        /// Returns the highest version for the legacy version field. The TLS1.3 mask also maps to
        /// 771, so 772 is never returned. PdfException with AlertCodeLevel is thrown when none of
        /// the masks B to E is set, so mask A alone also throws.
        /// </summary>
        private short GetMaxSupportedVersion() {
            if (HasVersionMaskD() || HasVersionMaskE()) {
                return 771;
            }
            if (HasVersionMaskC()) {
                return 770;
            }
            if (HasVersionMaskB()) {
                return 769;
            }
            throw new PdfException(AlertCodeLevel, "No supported protocol versions enabled");
        }
        /// <summary>
        /// Returns the lowest enabled version from 769 upward. Mask A is never consulted, so 768 is
        /// never returned, and with none of B to E set this throws.
        /// </summary>
        private short GetMinSupportedVersion() {
            if (HasVersionMaskB()) {
                return 769;
            }
            if (HasVersionMaskC()) {
                return 770;
            }
            if (HasVersionMaskD() || HasVersionMaskE()) {
                return 771;
            }
            throw new PdfException(AlertCodeLevel, "No supported protocol versions enabled");
        }
        private string GetVersionName(short version) {
            switch (version) {
            case 768:
                return "SSL3.0";
            case 769:
                return "TLS1.0";
            case 770:
                return "TLS1.1";
            case 771:
                return "TLS1.2";
            case 772:
                return "TLS1.3";
            default:
                return "Unknown SSL/TLS version";
            }
        }
        /// <summary>
        /// Passes the client's version into SelectVersionStateMachine, and the task yields the
        /// version that machine chooses.
        /// </summary>
        [System.Runtime.CompilerServices.AsyncStateMachineAttribute(typeof(ClientHandshake.SelectVersionStateMachine))]
        private System.Threading.Tasks.Task<short> SelectVersionAsync(short clientVersion) {
            ClientHandshake.SelectVersionStateMachine machine = default;
            machine.Builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<short>.Create();
            machine.Owner = this;
            machine.ClientVersion = clientVersion;
            machine.State = -1;
            machine.Builder.Start<ClientHandshake.SelectVersionStateMachine>(ref machine);
            return machine.Builder.Task;
        }
        /// <summary>
        /// Passes the ClientHello and the fallback flag into NegotiateVersionStateMachine, and the
        /// task yields the resolved version.
        /// </summary>
        [System.Runtime.CompilerServices.AsyncStateMachineAttribute(typeof(ClientHandshake.NegotiateVersionStateMachine))]
        private System.Threading.Tasks.Task<short> ResolveServerVersionAsync(ClientHello hello, bool fallback) {
            ClientHandshake.NegotiateVersionStateMachine machine = default;
            machine.Builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<short>.Create();
            machine.Owner = this;
            machine.Hello = hello;
            machine.Fallback = fallback;
            machine.State = -1;
            machine.Builder.Start<ClientHandshake.NegotiateVersionStateMachine>(ref machine);
            return machine.Builder.Task;
        }
        /// <summary>
        /// Requires resumption to be enabled and a non-null, valid cryptoProvider. Unlike
        /// CreateClientContext, this check does not match the host.
        /// </summary>
        private bool HasResumableSession() {
            return resumeSessionEnabled && cryptoProvider != null && cryptoProvider.IsValid();
        }
        private void PrepareResumptionBinders() {
            try {
                TlsContext context = new TlsContext(){ProtocolVersion = 772};
                context.PrimaryHashContext.SetCipherSuite(cryptoProvider.GetCipherSuite());
                context.SetHashAlgorithmIndex();
                CipherSuite suite = context.PrimaryHashContext.Transform;
                emptyBytes = new byte[suite.GetHmacLength()];
                obfuscatedTicketAge = cryptoProvider.GetTicketAge();
                TlsBuffer hello = BuildClientHello13();
                WriteRecordHeader(hello);
                emptyBytes = ComputePskBinder(hello.ToArray(), suite, cryptoProvider.GetMasterSecret(), cryptoProvider.GetTicket());
                resumptionContext = cryptoProvider.GetTicket();
                resumptionSecret = cryptoProvider.GetMasterSecret();
            } catch (System.Exception ex) {
                throw new PdfException(ex);
            }
        }
        /// <summary>
        /// The TLS 1.3 binder chain first derives a psk from the resumption secret and nonce. An
        /// early secret comes from an HMAC over that psk, and the binder key from ResBinderLabel
        /// with the hash of empty input. A finished key follows, and the result is HMAC(finished
        /// key, hash of the truncated hello).
        /// </summary>
        private byte[] ComputePskBinder(byte[] clientHello, CipherSuite suite, byte[] resumptionMasterSecret, byte[] nonce) {
            WriteHexDump("CalcPSKBinder ClientHello", clientHello);
            WriteHexDump("CalcPSKBinder Cipher", StringUtil.GetBytes(suite.GetCipherName()));
            WriteHexDump("CalcPSKBinder ResumptionSecret", resumptionMasterSecret);
            WriteHexDump("CalcPSKBinder Nonce", nonce);
            // The transcript excludes the binder tail, which is 3 bytes of length fields plus one
            // binder. With a 32-byte HMAC the last 35 bytes are dropped, so clientHello must end
            // with exactly one binder of that size.
            TlsBuffer truncated = new TlsBuffer(clientHello, 0, clientHello.Length - (3 + suite.GetHmacLength()));
            byte[] psk = CipherSuite.DeriveKey(suite.GetHashId(), resumptionMasterSecret, TlsConstants.ResumptionLabel, nonce, suite.GetHmacLength(), TlsConstants.Tls13Label);
            byte[] earlySecret = CipherSuite.ComputeHmac(suite.GetHashId(), new byte[suite.GetHmacLength()], psk);
            byte[] binderKey = CipherSuite.DeriveKeyWithHashSize(suite.GetHashId(), earlySecret, TlsConstants.ResBinderLabel, CryptoEngine.ComputeHash(suite.GetHashName(), SecurityProviderBase.EmptyBytes), TlsConstants.Tls13Label);
            byte[] transcriptHash = CryptoEngine.ComputeHash(suite.GetHashName(), truncated.ToArray());
            byte[] finishedKey = CipherSuite.DeriveKey(suite.GetHashId(), binderKey, TlsConstants.FinishedLabel, SecurityProviderBase.EmptyBytes, suite.GetHmacLength(), TlsConstants.Tls13Label);
            CryptoEngine hmac = new CryptoEngine();
            hmac.InitializeHmac(CipherSuite.GetHmacAlgorithmName(suite.GetHashId()), finishedKey);
            hmac.UpdateHmac(transcriptHash, true);
            return hmac.FinishHmac();
        }
        /// <summary>
        /// Parses a pre_shared_key extension body. It returns the first ticket that decrypts, is
        /// young enough and has a matching binder, and sets selected[0] to its index. If none
        /// qualifies, selected[0] becomes -1 and null is returned.
        /// </summary>
        private SessionTicketState SelectPskIdentity(byte[] extensionData, byte[] clientHello, int[] selected) {
            try {
                ObjectList identities = new ObjectList();
                ObjectList ticketAges = new ObjectList();
                ObjectList binders = new ObjectList();
                TlsBuffer reader = new TlsBuffer(extensionData);
                // Each identity entry is a 2-byte length, the identity and a 4-byte age, so it
                // consumes 6 + length bytes of the counted total.
                int remaining = reader.ReadUInt16();
                while (remaining > 0) {
                    int identityLength = reader.ReadUInt16();
                    identities.Add((object)reader.ReadBytes(identityLength));
                    ticketAges.Add((object)reader.ReadUInt32());
                    remaining -= 2 + identityLength + 4;
                }
                // Each binder entry is a 1-byte length followed by the binder.
                remaining = reader.ReadUInt16();
                while (remaining > 0) {
                    int binderLength = reader.ReadUInt8();
                    binders.Add((object)reader.ReadBytes(binderLength));
                    remaining -= 1 + binderLength;
                }
                // Identities and binders are paired by index, so unequal counts are rejected. This
                // exception is caught by the outer handler and rethrown inside another
                // PdfException.
                if (identities.Count != binders.Count) {
                    throw new PdfException(NoCertificateError, "Invalid Pre-Shared Key extension");
                }
                for (int i = 0; i < identities.Count; i++) {
                    SessionTicketState ticket = new SessionTicketState();
                    // A ticket that fails to decrypt is skipped, and the search goes on with the
                    // next identity.
                    try {
                        ticket.DecryptTicket((byte[])identities[i]);
                    } catch (System.Exception) {
                        continue;
                    }
                    // Tickets older than 604800 seconds (seven days) are passed over without a
                    // binder check.
                    if (StringUtil.CurrentTimeSeconds() - ticket.CreatedTime <= 604800L) {
                        TlsContext context = new TlsContext(){ProtocolVersion = 772};
                        context.PrimaryHashContext.SetCipherSuite(ticket.CipherSuite);
                        context.SetHashAlgorithmIndex();
                        CipherSuite suite = context.PrimaryHashContext.Transform;
                        // Here the binder is recomputed with the ticket's resumption secret as the
                        // secret and an empty nonce, so it differs from the client-side call
                        // above.
                        if (StringUtil.BytesEqual(ComputePskBinder(clientHello, suite, ticket.ResumptionMasterSecret, new byte[0]), (byte[])binders[i])) {
                            selected[0] = i;
                            return ticket;
                        }
                    }
                }
            } catch (System.Exception ex) {
                throw new PdfException(ex);
            }
            selected[0] = -1;
            return null;
        }
        /// <summary>
        /// Appends the line "label hex(clientRandom) hex(secret)" plus a newline, creating the file
        /// first when it is missing. FileShare.ReadWrite lets other handles keep the file open
        /// while it is written.
        /// </summary>
        private void WriteKeyLogEntry(string label, byte[] clientRandom, byte[] secret) {
            if (!System.IO.File.Exists(keyLogFile)) {
                System.IO.File.Create(keyLogFile).Close();
            }
            System.IO.FileStream stream = System.IO.File.Open(keyLogFile, System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite);
            byte[] line = StringUtil.GetBytes(string.Concat(new string[]{label, " ", StringUtil.ToHex(clientRandom), " ", StringUtil.ToHex(secret), "\n"}));
            stream.Write(line, 0, line.Length);
            stream.Close();
        }
        /// <summary>
        /// Null or empty input is not a host name. Any string that IPAddress.Parse accepts, IPv4 or
        /// IPv6, returns false, and every other string returns true.
        /// </summary>
        internal static bool IsHostName(string host) {
            if (host == null || host.Length == 0) {
                return false;
            }
            try {
                System.Net.IPAddress.Parse(host);
                return false;
            } catch {
                return true;
            }
        }
        /// <summary>
        /// Turns a comma list of hash-signature pairs into 2-byte codes, so "sha256-rsa,
        /// sha1-ecdsa" gives 04 01 02 03. Names are trimmed and lowercased, and "all" maps to 255.
        /// An entry without exactly two dash-separated parts, or with an unknown name on either
        /// side, is dropped without error.
        /// </summary>
        internal static byte[] ParseSignatureAlgorithms(string list) {
            string[] entries = StringUtil.Split(list, ",", true, true);
            ByteBuffer result = new ByteBuffer();
            for (int i = 0; i < entries.Length; i++) {
                string[] parts = StringUtil.Split(entries[i], "-", true, true);
                if (parts.Length == 2) {
                    int hash = -1;
                    int signature = -1;
                    string hashName = parts[0].Trim().ToLower(System.Globalization.CultureInfo.InvariantCulture);
                    string signatureName = parts[1].Trim().ToLower(System.Globalization.CultureInfo.InvariantCulture);
                    if (hashName.Equals("none")) {
                        hash = 0;
                    } else if (hashName.Equals("md5")) {
                        hash = 1;
                    } else if (hashName.Equals("sha1")) {
                        hash = 2;
                    } else if (hashName.Equals("sha224")) {
                        hash = 3;
                    } else if (hashName.Equals("sha256")) {
                        hash = 4;
                    } else if (hashName.Equals("sha384")) {
                        hash = 5;
                    } else if (hashName.Equals("sha512")) {
                        hash = 6;
                    } else if (hashName.Equals("all")) {
                        hash = 255;
                    }
                    if (signatureName.Equals("anonymous")) {
                        signature = 0;
                    } else if (signatureName.Equals("rsa")) {
                        signature = 1;
                    } else if (signatureName.Equals("dsa")) {
                        signature = 2;
                    } else if (signatureName.Equals("ecdsa")) {
                        signature = 3;
                    } else if (signatureName.Equals("all")) {
                        signature = 255;
                    }
                    if (hash >= 0 && signature >= 0) {
                        result.Append(new byte[]{(byte)hash, (byte)signature});
                    }
                }
            }
            return result.ToArray();
        }
        /// <summary>
        /// Reads the hash code from bits 8-15, so 1025 (0x0401) gives 4, which is SHA256. Code 0
        /// and anything above 6 give an empty string.
        /// </summary>
        internal static string GetHashName(int algorithm) {
            int hash = (algorithm & 65280) >> 8;
            if (hash == 0) {
                return "";
            }
            if (hash == 1) {
                return "MD5";
            }
            if (hash == 2) {
                return "SHA1";
            }
            if (hash == 3) {
                return "SHA224";
            }
            if (hash == 4) {
                return "SHA256";
            }
            if (hash == 5) {
                return "SHA384";
            }
            if (hash == 6) {
                return "SHA512";
            }
            return "";
        }
        /// <summary>
        /// Lists suite names after a header, separated by a semicolon, CRLF and four spaces. An
        /// empty array gives only the header and its indent.
        /// </summary>
        internal static string DescribeCipherSuites(int[] suites) {
            TextBuilder text = new TextBuilder();
            text.Append("Cipher Suites:\r\n    ");
            for (int i = 0; i < suites.Length; i++) {
                if (i > 0) {
                    text.Append(";\r\n    ");
                }
                text.Append(CipherSuite.GetSuiteName(suites[i]));
            }
            return text.Build();
        }
        /// <summary>
        /// Values 768 to 771 map directly. Any other value is tested as TLS 1.3 on its low 16 bits
        /// and is otherwise printed as a number.
        /// </summary>
        internal static string DescribeSelectedVersion(int version) {
            TextBuilder text = new TextBuilder();
            text.Append("Selected TLS Version: ");
            switch (version) {
            case 771:
                text.Append("TLS1.2");
                break;
            case 770:
                text.Append("TLS1.1");
                break;
            case 769:
                text.Append("TLS1.0");
                break;
            case 768:
                text.Append("SSL3.0");
                break;
            default:
                if (TlsContext.IsTls13Version((short)(version & 65535))) {
                    text.Append("TLS1.3");
                } else {
                    text.Append("Unknown (" + version.ToString() + ")");
                }
                break;
            }
            return text.Build();
        }
        /// <summary>
        /// Lists the enabled versions from newest to oldest, each followed by a space except
        /// SSL3.0.
        /// </summary>
        internal string DescribeEnabledVersions() {
            TextBuilder text = new TextBuilder();
            text.Append("Enabling TLS versions: ");
            if (HasVersionMaskE()) {
                text.Append("TLS1.3 ");
            }
            if (HasVersionMaskD()) {
                text.Append("TLS1.2 ");
            }
            if (HasVersionMaskC()) {
                text.Append("TLS1.1 ");
            }
            if (HasVersionMaskB()) {
                text.Append("TLS1.0 ");
            }
            if (HasVersionMaskA()) {
                text.Append("SSL3.0");
            }
            return text.Build();
        }
        /// <summary>
        /// Messages are prefixed with == and are dropped entirely unless debugEnabled is set.
        /// </summary>
        internal void LogDebug(string message) {
            if (!debugEnabled) {
                return;
            }
            RaiseStatus("==" + message);
        }
    }
}

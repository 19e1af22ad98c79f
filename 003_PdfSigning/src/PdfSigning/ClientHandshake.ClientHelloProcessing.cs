/*
 * Handles an incoming ClientHello on the server side of a TLS handshake. It parses the message and
 * resolves the protocol version. Unless the TLS 1.3 path applies, it hands off to
 * ProcessKeyExchangeAsync. On that path it checks the compression method, pre-shared keys,
 * signature schemes, cipher suite and groups, and records each choice on pendingContext. It ends
 * by loading the client's key share into a fresh key-exchange object and calling
 * ProcessSessionTicketAsync.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using App.Core;

namespace PdfSigning
{
	internal partial class ClientHandshake : IStreamBuffer
	{
		private async Task ProcessClientHelloAsync(TlsBuffer input, int offset)
		{
			ObjectList requestedGroups = new ObjectList(), signatureSchemes = new ObjectList();
			List<KeyShareEntry> keyShares = new List<KeyShareEntry>();
			CipherSuite cipherSuite = null;
			ClientHello clientHello = new ClientHello();
			useServerKeys = true;
			lastRecordSequence = -1;
			sessionParameters = null;
			keyExchange = clientHello;
			// Keeps the raw message bytes, starting at the four bytes before the current read
			// position, as ExtraData.
			clientHello.ExtraData = StringUtil.CopyRange(input.ToByteArray(), input.GetPosition() - 4, offset + 4);
			clientHello.Parse(input.GetRawData(), new int[] { input.GetPosition() });
			short negotiatedVersion = await ResolveServerVersionAsync(clientHello, false);
			if (TlsContext.IsTls13Version(negotiatedVersion))
			{
				if (clientHello.Extensions.HasExtension(10))
				{
					ObjectList groupIds = clientHello.Extensions.FindExtension(10).GetSupportedGroups();
					string[] groupNames = StringUtil.Split(configuredGroups, ",", true, false);
					// Keeps only client groups that also appear in configuredGroups, in the
					// client's order. If the client lists A then B and the config says "B,A",
					// requestedGroups becomes [A, B]. In FIPS mode, configured names missing from
					// SupportedGroupNames are ignored.
					for (int i = 0; i < groupIds.Count; i++)
					{
						int groupId = (int)groupIds[i];
						for (int j = 0; j < groupNames.Length; j++) { if (SecurityProviderBase.UseFipsCompliantApi && !SupportedGroupNames.Contains(groupNames[j])) continue; if (TlsConstants.GetGroupId(groupNames[j]) == groupId) { requestedGroups.Add(groupId); break; } }
					}
				}
				cipherSuite = CipherSuite.SelectSuite(clientHello.CipherSuites, clientOptions, requestedGroups, hostnameFilter, isClientSide, allowWeakCiphers, true, negotiatedVersion);
				// A null suite leaves useServerKeys true, so that case fails later with "Could not
				// agree on a cipher suite" rather than falling back.
				if (cipherSuite != null && cipherSuite.GetMinProtocolVersion() != 772) useServerKeys = false;
			}
			else useServerKeys = false;
			if (useServerKeys == false)
			{
				// When protocolOptions equals VersionMaskE, no other path is allowed, so the
				// fallback becomes a fatal alert.
				if (protocolOptions == VersionMaskE)
				{
					await SendAlertAsync(2, 40);
					throw new PdfException(AlertCodeLevel, "Could not agree on tls version. Only tls 1.3 is accepted.");
				}
				else await ProcessKeyExchangeAsync(input, offset);
				return;
			}
			if (handshakeState == HandshakeStateClosed && IsSslV3Allowed() == false)
			{
				RaiseStatus("Renegotiate is disabled. Send NO_RENEGOTIATION alert message.");
				await SendAlertAsync(1, 100);
				return;
			}
			if (handshakeState != HandshakeStateClosed && handshakeState != 2) await LogAndFailAsync("ClientHello");
			RaiseStatus(DescribeEnabledVersions());
			// An existing pending context is reused only while renegotiating; otherwise every
			// ClientHello starts from a fresh one.
			if (pendingContext == null || pendingContext.IsRenegotiating == false) pendingContext = CreateClientContext();
			pendingContext.ClientVersion = (short)clientHello.Version;
			pendingContext.ProtocolVersion = negotiatedVersion;
			pendingContext.ClientRandom = clientHello.Random;
			byte[] sessionId = clientHello.SessionId;
			CachedSession resumedSession = LoadSession(sessionId);
			if (resumedSession != null) RaiseStatus("Resuming previous SSL session.");
			RaiseStatus(DescribeCipherSuites(clientHello.CipherSuites));
			// Exactly one compression method, with value 0, is accepted. For example, [0] passes,
			// while [1, 0] or [] fail.
			if (clientHello.CompressionMethods.Length != 1 || clientHello.CompressionMethods[0] != 0)
			{
				await SendAlertAsync(2, 40);
				throw new PdfException(AlertCodeLevel, "Could not agree on a compression method");
			}
			if (clientHello.Extensions.HasExtension(13)) signatureSchemes = clientHello.Extensions.FindExtension(13).GetSignatureAlgorithms();
			if (clientHello.Extensions.HasExtension(51)) keyShares = clientHello.Extensions.FindExtension(51).GetKeyShareEntries();
			if (clientHello.Extensions.HasExtension(41))
			{
				byte[] pskExtension = clientHello.Extensions.FindExtension(41)._av;
				byte[] binderData = input.GetBytes(5, offset + 4);
				// selectedIdentity is a one-element out value; -1 means no PSK identity was
				// accepted.
				int[] selectedIdentity = new int[] { -1 };
				sessionParameters = SelectPskIdentity(pskExtension, binderData, selectedIdentity);
				resumptionSecret = sessionParameters == null ? SecurityProviderBase.EmptyBytes : sessionParameters._tfh;
				resumptionContext = SecurityProviderBase.EmptyBytes;
				lastRecordSequence = selectedIdentity[0];
				// Early data needs an accepted identity, extension 42 and a positive _tgG on the
				// chosen session.
				isEstablished = lastRecordSequence >= 0;
				earlyDataEnabled = isEstablished && clientHello.Extensions.HasExtension(42) && sessionParameters._tgG > 0;
			}
			if (clientHello.Extensions.HasExtension(23) && extensionFlags.IsStrict)
			{
				extendedMasterRequested = true;
			}
			string _nid_str = "", _sigalg_str = "";
			for (int i = 0; i < clientHello.CipherSuites.Length; i++)
			{
				// Suite value 255 is a marker, not a real suite: it sets isFinished and empties
				// both verify buffers.
				if (clientHello.CipherSuites[i] == 255)
				{
					isFinished = true;
					verifyBuffer = handshakeHash = SecurityProviderBase.EmptyBytes;
				}
				// Builds a comma list of known suite names. Names starting with "Unknown" are
				// skipped, so "X", "Unknown…", "Y" becomes "X,Y".
				string _sn = CipherSuite.GetSuiteName(clientHello.CipherSuites[i]);
				if (!_sn.StartsWith("Unknown", StringComparison.Ordinal))
				{
					if (_nid_str.Length > 0) _nid_str += ",";
					_nid_str += _sn;
				}
			}
			for (int i = 0; i < signatureSchemes.Count; i++)
			{
				string _sn = TlsConstants.GetSignatureSchemeName((int)signatureSchemes[i]);
				// A scheme whose name is just its decimal number is treated as unknown and left
				// out of the list.
				if (!_sn.Equals(((int)signatureSchemes[i]).ToString()))
				{
					if (_sigalg_str.Length > 0) _sigalg_str += ",";
					_sigalg_str += _sn;
				}
			}
			string _receivedSNI = StringUtil.ToLatin1Text(clientOptions.GetStoreNameBytes());
			// FireClientHello may overwrite these one-element arrays. Note that, despite their
			// names, they carry the store type, store name, store password and subject identifier.
			int[] storeTypes = new int[] { clientOptions.GetStoreType() };
			string[] _signature_algorithms = new string[] { _receivedSNI };
			string[] _negotiated_sni = new string[] { clientOptions.GetStorePassword() };
			string[] _negotiated_alpn = new string[] { clientOptions.GetSubjectIdentifier() };
			FireClientHello(_nid_str, _sigalg_str, storeTypes, _signature_algorithms, _negotiated_sni, _negotiated_alpn);
			// A new Certificate2 is built only when every returned string is non-null and at least
			// one value differs from the current options.
			if (_signature_algorithms[0] != null && _negotiated_sni[0] != null && _negotiated_alpn[0] != null)
			{
				if (storeTypes[0] != clientOptions.GetStoreType() || !_signature_algorithms[0].Equals(_receivedSNI) || !_negotiated_sni[0].Equals(clientOptions.GetStorePassword()) || !_negotiated_alpn[0].Equals(clientOptions.GetSubjectIdentifier()))
				{
					clientOptions = new Certificate2(storeTypes[0], _signature_algorithms[0], _negotiated_sni[0], _negotiated_alpn[0]);
					pendingContext.LocalCertificate = clientOptions;
					RaiseStatus("The certificate is changed in the event SSLConnectionRequest.");
				}
			}
			int selectedScheme = 0;
			if (signatureSchemes.Count != 0)
			{
				ObjectList listRSASignatureScheme = SelectSupportedGroups(clientOptions, keyExchangeModes);
				// Picks the first scheme in the client's order that the local list also offers.
				// The same value is stored as both the peer and the local scheme.
				for (int i = 0; i < signatureSchemes.Count; i++)
				{
					int scheme = (int)signatureSchemes[i];
					for (int j = 0; j < listRSASignatureScheme.Count; j++)
					{
						if (scheme == (int)listRSASignatureScheme[j])
						{
							pendingContext.ReadSequenceNumber = scheme;
							selectedScheme = scheme;
							break;
						}
					}
					if (selectedScheme != 0)
					{
						pendingContext.WriteSequenceNumber = selectedScheme;
						break;
					}
				}
				if (debugEnabled)
				{
					LogDebug("Selected Tls13_PeerSignatureScheme:" + TlsConstants.GetSignatureSchemeName(pendingContext.ReadSequenceNumber));
					LogDebug("Selected Tls13_OurSignatureScheme:" + TlsConstants.GetSignatureSchemeName(pendingContext.WriteSequenceNumber));
				}
			}
			// This also runs when the client sent no signature schemes, because selectedScheme
			// stays 0.
			if (selectedScheme == 0)
			{
				await SendAlertMessageAsync(40, "Cannot find a matching signature scheme.");
			}
			if (cipherSuite == null)
			{
				await SendAlertAsync(2, 40);
				throw new PdfException(AlertCodeLevel, "Could not agree on a cipher suite");
			}
			RaiseStatus(DescribeSelectedVersion(negotiatedVersion));
			RaiseStatus("Selected Cipher Suite: " + cipherSuite?.ToString());
			byte[] selectedKeyShare = null;
			int selectedGroup = 0;
			if (requestedGroups.Count == 0)
			{
				await SendAlertAsync(2, 40);
				throw new PdfException(AlertCodeLevel, "Could not agree on a group");
			}
			// Uses the first client key share, in the client's order, whose group is among
			// requestedGroups.
			for (int i = 0; i < keyShares.Count; i++)
			{
				KeyShareEntry entry = keyShares[i];
				for (int j = 0; j < requestedGroups.Count; j++)
				{
					if ((int)requestedGroups[j] == entry.Group)
					{
						selectedKeyShare = entry.KeyExchange;
						selectedGroup = entry.Group;
						break;
					}
				}
				if (selectedKeyShare != null) break;
			}
			RaiseStatus("Selected Group: " + TlsConstants.GetGroupName(selectedGroup));
			if (selectedKeyShare == null)
			{
				// With no usable share, the transcript so far is replaced by its hash. The new
				// record is a 0xfe byte, two zero bytes, a length byte and the hash. A reply
				// naming the first requested group is then sent; renegotiations get alert 50
				// instead.
				if (requestedGroups.Count > 0 && pendingContext.IsRenegotiating == false)
				{
					pendingContext.SessionId = sessionId;
					pendingContext.PrimaryHashContext.SetAlgorithmFrom(cipherSuite);
					pendingContext.SetHashAlgorithmIndex();
					byte[] verifyHash = pendingContext.ComputeVerifyHash(handshakeMessages.GetRawData());
					handshakeMessages.Clear();
					handshakeMessages.WriteByte(0xfe);
					handshakeMessages.WriteBytes(new byte[2]);
					handshakeMessages.WriteByte(verifyHash.Length);
					handshakeMessages.WriteBytes(verifyHash);
					await SendHandshakeMessageAsync(pendingContext, cipherSuite.GetId(), (int)requestedGroups[0]);
				}
				else await SendAlertMessageAsync(50, "Invalid key share for DHE group.");
				return;
			}
			ClientCertificateSet keyShare;
			// ECDHE groups get a named-curve key pair; any other group is set up as a finite-field
			// key exchange.
			if (IsEcdheGroupId(selectedGroup))
			{
				keyShare = ClientCertificateSet.CreateEcdh();
				((EccKeyExchange)(object)keyShare).SetNamedCurve(selectedGroup, true);
				((EccKeyExchange)(object)keyShare).LoadCurveKey();
			}
			else
			{
				keyShare = ClientCertificateSet.CreateFfdhe();
				keyShare.Initialize(false, selectedGroup, true);
			}
			pendingContext.Session = keyShare;
			WriteHexDump("selectedKeyShare", selectedKeyShare);
			// The client's public value must be set after pendingContext.Session is assigned,
			// because it is set through that property.
			pendingContext.Session.SetPeerValue(selectedKeyShare);
			pendingContext.SessionId = sessionId;
			pendingContext.PrimaryHashContext.SetAlgorithmFrom(cipherSuite);
			pendingContext.SecondaryHashContext.SetAlgorithmFrom(cipherSuite);
			pendingContext.SetHashAlgorithmIndex();
			// resumedSession may be null here when LoadSession found nothing for the session id.
			await ProcessSessionTicketAsync(resumedSession);
		}
	}
}

/*
 * Exposes a connection manager's settings as get/set pairs and holds helpers used while connecting
 * through a proxy. The setters for the proxy, request bytes, and local and remote endpoints take
 * SyncRoot and act only when connectionState is 0 or 3; otherwise they throw PdfException. Socket
 * options pass straight to the connection object. ConfigureProxy fills the proxy from the Mac
 * proxy lookup or from registry values. BuildSocksAddress and HandleFirewallReply write and read
 * SOCKS address fields, and the NTLM helpers share one lazily created NtlmSession kept in the
 * certificate field.
 */
using System;
using App.Core;

namespace PdfSigning {

		internal partial class ConnectionManager : ExpectSession, ISslEvents {

				public virtual FirewallSettings GetProxySettings() {
						return proxy;
				}

				/// <summary>
				/// Allowed only while closed (0) or ready (3). A clone is stored when Clone
				/// succeeds; if Clone throws, the caller's own instance is kept and shared. Either
				/// way its connected mark is cleared, and null removes the proxy.
				/// </summary>
				public virtual void SetProxySettings(FirewallSettings settings) {
						lock (SyncRoot) {
								if (connectionState == 0 || connectionState == 3) {
										if (settings != null) {
												try {
														proxy = (FirewallSettings)settings.Clone();
												} catch (Exception) {
														proxy = settings;
												}

												proxy.SetConnected(false);
										} else {
												proxy = null;
										}
								} else {
										throw new PdfException(InvalidStateError, "Action impossible in control's present state.");
								}
						}
				}

				public byte[] GetRequestBytes() {
						return requestBytes;
				}

				/// <summary>
				/// Stores a new array holding count bytes from offset. Null data stores the shared
				/// empty array and ignores offset and count.
				/// </summary>
				public void SetRequestBytes(byte[] data, int offset, int count) {
						lock (SyncRoot) {
								if (connectionState == 0 || connectionState == 3) {
										if (data == null) {
												requestBytes = SecurityProviderBase.EmptyBytes;
										} else {
												requestBytes = new byte[count];
												Array.Copy(data, offset, requestBytes, 0, count);
										}
								} else {
										throw new PdfException(InvalidStateError, "Action impossible in control's present state.");
								}
						}
				}

				/// <summary>
				/// Null passes a count of 0; non-null data is taken whole.
				/// </summary>
				public void SetRequestData(byte[] data) {
						SetRequestBytes(data, 0, ((data != null) ? data.Length : 0));
				}

				/// <summary>
				/// The raw host is kept for GetLocalHost, while the socket receives the normalized
				/// form.
				/// </summary>
				public virtual void SetLocalHost(string host) {
						lock (SyncRoot) {
								if (connectionState == 0 || connectionState == 3) {
										localHost = host;
										connection.SetSocketLocalHost(StringUtil.Normalize(host));
										return;
								}

								string msg = "Cannot change the LocalHost at this time. A connection is in progress.";
								throw new PdfException(LocalHostError, msg);
						}
				}

				/// <summary>
				/// While connected (state 2) with a non-empty stored host, that stored value wins;
				/// otherwise the socket's own value is reported.
				/// </summary>
				public virtual string GetLocalHost() {
						lock (SyncRoot) {
								if (connectionState == 2 && localHost.Length > 0)
										return localHost;

								return connection.GetSocketLocalHost();
						}
				}

				public virtual void SetLocalPort(int port) {
						lock (SyncRoot) {
								if (connectionState == 0 || connectionState == 3) {
										connection.SetSocketLocalPort(port);
										return;
								}

								string msg = "Cannot change the LocalPort at this time. A connection is in progress.";
								throw new PdfException(LocalPortError, msg);
						}
				}

				/// <summary>
				/// While connected with a nonzero localPort field, that field wins; otherwise the
				/// socket's port is reported.
				/// </summary>
				public virtual int GetLocalPort() {
						lock (SyncRoot) {
								if (connectionState == 2 && localPort != 0)
										return localPort;

								return connection.GetSocketLocalPort();
						}
				}

				/// <summary>
				/// Stores the normalized host, and only in state 0 or 3.
				/// </summary>
				public virtual void SetRemoteHost(string host) {
						lock (SyncRoot) {
								if (connectionState == 0 || connectionState == 3) {
										remoteHost = StringUtil.Normalize(host);
										return;
								}

								string msg = "Cannot change the RemoteHost at this time. A connection is in progress.";
								throw new PdfException(PortFtp, msg);
						}
				}

				public virtual string GetRemoteHost() {
						return remoteHost;
				}

				/// <summary>
				/// A null connection, or any exception from the address lookup, yields an empty
				/// string.
				/// </summary>
				public string GetRemoteHostIP() {
						try {
								if (connection != null) {
										return connection.GetRemoteAddress();
								}
						} catch (Exception) {
						}

						return "";
				}

				public string GetUserAgent() {
						return userAgent;
				}

				/// <summary>
				/// Null becomes an empty string, so a value set here is never null.
				/// </summary>
				public void SetUserAgent(string value) {
						if (value == null) {
								value = "";
						}

						userAgent = value;
				}

				public void SetRemotePort(int port) {
						lock (SyncRoot) {
								if (connectionState == 0 || connectionState == 3) {
										remotePort = port;
										return;
								}

								string msg = "Cannot change the RemotePort at this time. A connection is in progress.";
								throw new PdfException(PortSocks, msg);
						}
				}

				public virtual int GetRemotePort() {
						return remotePort;
				}

				/// <summary>
				/// Runs the base reset first, then clears the bytesSent2 counter that this class
				/// keeps.
				/// </summary>
				internal override void ResetSession() {
						base.ResetSession();
						bytesSent2 = 0;
				}

				/// <summary>
				/// Sets host, port and type on proxy, which must already be non-null. On Mono with
				/// the CF check passing, the Mac lookup is tried first with an https URL for the
				/// remote host, then with a socks URL that includes the port. The first answer with
				/// a host and a port of 0 or more wins, giving type 1 for https and type 3 for
				/// socks.
				/// </summary>
				private void ConfigureProxy() {
						Utilities.StringTokenizer tokenizer;
						string socksHost;
						string httpsHost;
						int socksPort;
						int httpsPort;

						if (SecurityProviderBase.IsMonoRuntime() && IsCfAvailable()) {
								string host = "";
								int port = -1;

								GetMacProxy("https://" + remoteHost, ref host, ref port);
								if (host.Length > 0 && port > -1) {
										proxy.SetFirewallHost(host);
										proxy.SetFirewallPort(port);
										proxy.SetFirewallType(1);
										return;
								}

								GetMacProxy("socks://" + remoteHost + ":" + remotePort.ToString(), ref host, ref port);
								if (host.Length > 0 && port > -1) {
										proxy.SetFirewallHost(host);
										proxy.SetFirewallPort(port);
										proxy.SetFirewallType(3);
										return;
								}
						}

						// Registry path: nothing changes when the registry reports no proxy in
						// use.
						if (!ProxyCredential.IsProxyEnabledInRegistry(useProxy)) {
								return;
						}

						// Parses a ';'-separated list in which only entries starting with "socks="
						// or "https=" and holding a colon count. The host is taken between '=' and
						// the first colon, and the port after it, e.g.
						// "https=px:8080;socks=sk:1080" gives httpsHost "px" and port 8080. A
						// later entry of the same kind overwrites an earlier one, and a
						// non-numeric port makes int.Parse throw.
						tokenizer = new Utilities.StringTokenizer(ProxyCredential.ReadProxyServerFromRegistry(useProxy), ";");
						socksHost = "";
						httpsHost = "";
						socksPort = -1;
						httpsPort = -1;
						while (tokenizer.HasMoreTokens()) {
								string entry = tokenizer.NextToken();
								int equalsIndex = entry.IndexOf("=", StringComparison.Ordinal);
								int colonIndex = entry.IndexOf(":", StringComparison.Ordinal);
								if (equalsIndex > -1 && colonIndex > -1 && entry.StartsWith("socks=", StringComparison.Ordinal)) {
										socksHost = StringUtil.SubstringRange(entry, equalsIndex + 1, colonIndex);
										socksPort = int.Parse(StringUtil.SubstringFrom(entry, colonIndex + 1).Trim());
								} else if (equalsIndex > -1 && colonIndex > -1 && entry.StartsWith("https=", StringComparison.Ordinal)) {
										httpsHost = StringUtil.SubstringRange(entry, equalsIndex + 1, colonIndex);
										httpsPort = int.Parse(StringUtil.SubstringFrom(entry, colonIndex + 1).Trim());
								}
						}

						// A complete https entry beats socks whatever their order, so the example
						// becomes px:8080 with type 1. If neither entry is complete, proxy is left
						// unchanged.
						if (httpsHost.Length > 0 && httpsPort > -1) {
								proxy.SetFirewallHost(httpsHost);
								proxy.SetFirewallPort(httpsPort);
								proxy.SetFirewallType(1);
								return;
						}

						if (socksHost.Length > 0 && socksPort > -1) {
								proxy.SetFirewallHost(socksHost);
								proxy.SetFirewallPort(socksPort);
								proxy.SetFirewallType(3);
						}
				}

				public bool GetAllowCompression() {
						return allowCompression;
				}

				public void SetAllowCompression(bool value) {
						allowCompression = value;
				}

				public bool GetAllowPipelining() {
						return allowPipelining;
				}

				public void SetAllowPipelining(bool value) {
						allowPipelining = value;
				}

				/// <summary>
				/// State codes as these checks use them: 0 closed, 1 connecting, 2 connected, 3
				/// ready.
				/// </summary>
				public bool IsClosed() {
						return connectionState == 0;
				}

				public bool IsConnecting() {
						return connectionState == 1;
				}

				public virtual bool IsConnected() {
						return connectionState == 2;
				}

				public bool IsReady() {
						return connectionState == 3;
				}

				public bool IsEncryptionActive() {
						return GetEncryptionFlag();
				}

				public bool GetEncryptionFlag() {
						return encryptionActive;
				}

				public void SetEolDelimiter(byte[] delimiter) {
						lock (SyncRoot) {
								eolDelimiter = StringUtil._ecb(delimiter);
								// A new delimiter is pushed to a live connection right away. Otherwise
								// it is applied on the next connect via RestoreSessionState.
								if (connectionState == 2) {
										connection.SetDelimiter(eolDelimiter);
								}
						}
				}

				/// <summary>
				/// Copies the slice first, then follows the same path as SetEolDelimiter.
				/// </summary>
				public void SetEolDelimiterRange(byte[] data, int offset, int count) {
						SetEolDelimiter(StringUtil.CopyRange(data, offset, count));
				}

				public byte[] GetEolDelimiter() {
						return eolDelimiter;
				}

				public virtual void SetServerInfo(Utilities.HttpRequestData info) {
						credentialStore = info;
				}

				/// <summary>
				/// Null or empty data sends nothing; otherwise the whole array goes through
				/// SendAll.
				/// </summary>
				public void WriteRawData(byte[] data) {
						if (data != null && data.Length != 0) {
								connection.SendAll(data);
						}
				}

				/// <summary>
				/// Returns 0 unless connected. A cached position wins next. With a nonzero timeout
				/// (blocking socket, see SetTimeoutMs) it returns 0, and only with a zero timeout
				/// does it ask the connection.
				/// </summary>
				public virtual int GetAvailableBytes() {
						lock (SyncRoot) {
								if (connectionState != 2) {
										return 0;
								}

								if (hasCachedPosition) {
										return cachedPosition;
								}

								if (GetTimeoutMs() != 0) {
										return 0;
								}

								return connection.GetOutgoingType();
						}
				}

				/// <summary>
				/// Reads the connected field, which is kept apart from connectionState; IsConnected
				/// checks for state 2 instead.
				/// </summary>
				public virtual bool IsSecureConnection() {
						return connected;
				}

				/// <summary>
				/// The value also becomes the connection's read chunk size, which
				/// HandleFirewallReply changes and RestoreSessionState puts back.
				/// </summary>
				public void SetMaxLineLength(int value) {
						lock (SyncRoot) {
								maxLineLength = value;
								connection.SetReadChunkSize(value);
						}
				}

				public int GetMaxLineLength() {
						return maxLineLength;
				}

				public int GetSendCount() {
						return sendCount;
				}

				/// <summary>
				/// Backed by the connection's secured flag, not by a field of this class.
				/// </summary>
				public bool GetUseHttpPolicyFileMethod() {
						return connection.IsSecuredFlag();
				}

				public void SetUseHttpPolicyFileMethod(bool value) {
						lock (SyncRoot) {
								connection.SetSecured(value);
						}
				}

				/// <summary>
				/// Socket option setters take SyncRoot and pass the value to the connection in any
				/// state; the matching getters read from the connection without the lock.
				/// </summary>
				public void SetLinger(bool value) {
						lock (SyncRoot) {
								connection.SetLingerEnabled(value);
						}
				}

				public bool GetLinger() {
						return connection.GetLingerEnabled();
				}

				public void SetLingerTime(int value) {
						lock (SyncRoot) {
								connection.SetSocketLingerTime(value);
						}
				}

				public int GetLingerTime() {
						return connection.GetSocketLingerTime();
				}

				public void SetTcpOutOfBandInline(bool value) {
						lock (SyncRoot) {
								connection.SetOutOfBandInline(value);
						}
				}

				public bool GetTcpOutOfBandInline() {
						return connection.GetOutOfBandInline();
				}

				public void SetTcpNoDelay(bool value) {
						lock (SyncRoot) {
								connection.SetNoDelay(value);
						}
				}

				public bool GetTcpNoDelay() {
						return connection.GetSocketNoDelay();
				}

				public virtual void SetTcpKeepAlive(bool value) {
						lock (SyncRoot) {
								connection.SetKeepAlive2(value);
						}
				}

				public virtual bool GetTcpKeepAlive() {
						return connection.GetKeepAlive();
				}

				public void SetTcpKeepAliveTime(int value) {
						lock (SyncRoot) {
								connection.SetKeepAliveTime(value);
						}
				}

				public int GetTcpKeepAliveTime() {
						return connection.GetKeepAliveTime();
				}

				public virtual void SetTcpKeepAliveInterval(int value) {
						lock (SyncRoot) {
								connection.SetKeepAliveInterval(value);
						}
				}

				public virtual int GetTcpKeepAliveInterval() {
						return connection.GetKeepAliveInterval();
				}

				public virtual void SetInBufferSize(int value) {
						lock (SyncRoot) {
								connection.SetReceiveBufferHint(value);
						}
				}

				public int GetInBufferSize() {
						return connection.GetReceiveBufferHint();
				}

				public virtual void SetOutBufferSize(int value) {
						lock (SyncRoot) {
								connection.SetSendBufferHint(value);
						}
				}

				public int GetOutBufferSize() {
						return connection.GetSendBufferHint();
				}

				internal void SetMaxTransferRate(long value) {
						lock (SyncRoot) {
								connection.SetReadRateLimit(value);
						}
				}

				internal long GetMaxTransferRate() {
						return connection.GetReadRateLimit();
				}

				/// <summary>
				/// A positive timeout switches the socket to blocking mode; 0 or a negative value
				/// leaves it non-blocking, which GetAvailableBytes depends on.
				/// </summary>
				public override void SetTimeoutMs(int value) {
						base.SetTimeoutMs(value);
						connection.SetSocketBlocking((value > 0));
				}

				public bool HasProxyConfigured() {
						// True only when a proxy exists, has a nonzero type and is in use for this
						// host.
						return proxy != null && proxy.GetFirewallType() != 0 && proxy.GetProxyInUse();
				}

				/// <summary>
				/// Returns a User-Agent header line built from the proxy's tag and ended with
				/// NewLine; a null or empty tag gives "". Requires proxy to be non-null.
				/// </summary>
				private string BuildUserAgentHeader() {
						string text = proxy.GetTag();
						if (!StringUtil.IsNullOrEmptyText(text)) {
								return "User-Agent: " + text + NewLine;
						}

						return "";
				}

				/// <summary>
				/// Firewall type 4 selects NTLM; every other type uses Negotiate.
				/// </summary>
				private string GetAuthScheme() {
						if (proxy.GetFirewallType() != 4) {
								return "Negotiate";
						}

						return "NTLM";
				}

				/// <summary>
				/// Channel binding comes from the connection filter's stream state; with no filter,
				/// null is passed.
				/// </summary>
				private object GetChannelBinding() {
						if (connection.GetFilter() != null) {
								return connection.GetFilter().GetStreamState();
						}

						return null;
				}

				/// <summary>
				/// The NtlmSession is created on first use and kept in certificate, so its NTLMv2
				/// choice and server certificate are fixed then; the no-LM-response option is
				/// reapplied on each call. The base64 challenge is decoded and a token is built,
				/// then re-encoded as base64 with line breaks removed. A null token yields "", and
				/// any failure is rethrown as PdfException with code 0.
				/// </summary>
				internal string BuildNtlmMessage(string user, string password, string domain, string scheme, string challenge) {
						if (certificate == null) {
								certificate = new NtlmSession(false, ntlmUseSsp, isWindows6Plus);
								certificate.SetUseNtlmV2(IsAllowHandshake());
								certificate.SetServerCertificate(GetClientCertificate());
						}

						try {
								certificate.SetNoLmResponse(useLoginPrompt);
								byte[] challengeBytes = StringUtil.Base64Decode(StringUtil.ToBytes(challenge));
								byte[] message = certificate.CreateToken(user, password, hostName, domain, scheme, challengeBytes, GetChannelBinding());
								if (message == null) {
										return "";
								}

								return StringUtil.BytesAsText(StringUtil.Base64Encode(message)).Replace(NewLine, "");
						} catch (Exception ex) {
								throw new PdfException(0, PdfException.GetMessage(ex));
						}
				}

				/// <summary>
				/// Returns an empty array until BuildNtlmMessage has created a session.
				/// </summary>
				internal byte[] GetNtlmSessionKey() {
						if (certificate != null) {
								return certificate.GetSessionKey();
						}

						return SecurityProviderBase.EmptyBytes;
				}

				/// <summary>
				/// Returns "" with no session. Otherwise it decodes the base64 challenge, unwraps
				/// it through the session from offset while filling flags, and returns the result
				/// base64-encoded.
				/// </summary>
				internal string DecodeNtlmChallenge(string challenge, int offset, bool[] flags) {
						if (certificate == null) {
								return "";
						}

						try {
								byte[] challengeBytes = StringUtil.Base64Decode(StringUtil.ToBytes(challenge));
								return StringUtil.BytesAsText(StringUtil.Base64Encode(certificate.UnwrapMessage(challengeBytes, offset, flags)));
						} catch (Exception ex) {
								throw new PdfException(0, PdfException.GetMessage(ex));
						}
				}

				/// <summary>
				/// Wraps token from offset through the session and returns base64 with line breaks
				/// removed; returns "" with no session.
				/// </summary>
				internal string DecodeNtlmToken(byte[] token, int offset, bool final) {
						if (certificate == null) {
								return "";
						}

						try {
								return StringUtil.BytesAsText(StringUtil.Base64Encode(certificate.WrapMessage(token, offset, final))).Replace(NewLine, "");
						} catch (Exception ex) {
								throw new PdfException(0, PdfException.GetMessage(ex));
						}
				}

				/// <summary>
				/// The challenge still passes through the session, but its decoded text is
				/// discarded. The token is a 4-byte header (first byte 1, the rest 0) followed by
				/// data's bytes, e.g. "abc" gives {1,0,0,0,'a','b','c'}, and it is wrapped as
				/// final.
				/// </summary>
				internal string BuildNtlmResponse(string challenge, string data) {
						if (certificate == null) {
								return "";
						}

						bool[] flags = new bool[1];
						DecodeNtlmChallenge(challenge, 0, flags);
						byte[] dataBytes = StringUtil.ToBytes(data);
						byte[] token = new byte[4 + dataBytes.Length];
						token[0] = 1;
						Array.Copy(dataBytes, 0, token, 4, dataBytes.Length);
						return DecodeNtlmToken(token, 0, true);
				}

				private byte[] BuildSocksAddress(string host) {
						Utilities.StringTokenizer tokenizer = new Utilities.StringTokenizer(host, ".");
						byte[] address = new byte[5];
						address[0] = 1;
						int index = 1;
						while (tokenizer.HasMoreTokens()) {
								try {
										if (index > 4) {
												index = 6;
												break;
										}

										address[index++] = (byte)int.Parse(tokenizer.NextToken().Trim());
								} catch (FormatException) {
										index = 6;
								}
						}

						if (index == 1 || index == 6) {
								byte length = (byte)host.Length;
								address = new byte[length + 2];
								address[0] = 3;
								address[1] = length;
								Array.Copy(StringUtil.ToBytes(host), 0, address, 2, length);
						}

						return address;
				}

				/// <summary>
				/// Called with the reply's address type and the first address byte already read. It
				/// sets the read chunk size to the bytes still to come, which are the rest of the
				/// address plus a 2-byte port: IPv4 3+2=5, a domain of length 10 gives 12, and IPv6
				/// 15+2=17. An unknown type throws with firewallData dumped.
				/// </summary>
				private void HandleFirewallReply(byte addressType, byte firstByte) {
						int remaining;
						string text;

						switch (addressType) {
								case 1:
										text = (firstByte & 255).ToString() + ".";
										remaining = 5;
										break;
								case 3:
										text = "";
										remaining = (byte)(firstByte + 2);
										break;
								case 4:
										text = StringUtil.ToHexByte(firstByte) + ":";
										remaining = 17;
										break;
								default:
										throw new PdfException(FirewallError, "Firewall error. " + StringUtil.DumpBytes(firewallData) + ".");
						}

						// The partial address text is stored only when logFirewallAddress is set.
						if (logFirewallAddress) {
								firewallAddress = text;
						}

						bytesSent = 4;
						connection.SetReadChunkSize(remaining);
				}

				/// <summary>
				/// Reapplies the delimiter, line length and single-line mode kept on this object, so they survive
				/// a new connection object.
				/// </summary>
				private void RestoreSessionState() {
						connection.SetDelimiter(eolDelimiter);
						connection.SetReadChunkSize(maxLineLength);
						connection.SetEventDriven(singleLineMode);
				}

				/// <summary>
				/// Empty in this class; being virtual, a subclass can override it.
				/// </summary>
				protected internal virtual void OnStateChanged(object state) {
				}
		}
}

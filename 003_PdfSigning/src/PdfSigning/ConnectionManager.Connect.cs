/*
 * Serves a text configuration interface for a connection manager and provides its connect and
 * reconnect entry points. ReadStringAsync takes one named request. If the request carries no value
 * it returns the current setting as a string. If it carries a value it parses it, stores it in a
 * field, the connection object, the TLS options or the firewall settings, and returns an empty
 * string. Names that no branch matches are handed to _metaData. ConnectAsync records the remote
 * endpoint before awaiting ShutdownAsync, and ReconnectAsync later sends to that stored endpoint.
 */
using System;
using System.Collections;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PdfSigning
{
 internal partial class ConnectionManager : ExpectSession, ISslEvents 
{

/// <summary>
/// Tests the request's name against each branch in order, and the first match wins. A bare key
/// (name without value) is a read that returns straight away. Any other match is a write that drops
/// through to the final return of an empty string. Some branches also require IsBareKey in their
/// condition, so a request with a value never matches them and continues down the chain. It can end
/// up in the _metaData fallback.
/// </summary>
public async System.Threading.Tasks.Task<string> ReadStringAsync(ConfigLine request)
{
    // Reads return the cached hostName field. Writes store the raw value, so whatever GetRawValue
    // yields is kept unchanged.
    if (request.HasName("Domain")) {
      if (request.IsBareKey()) {
        return hostName;
      }
      hostName = request.GetRawValue();
    }
    else if (request.HasName("ShareLocalPort")) {
      if (request.IsBareKey()) {
        return connection.GetShareLocalPort().ToString();
      }
      // This setting lives on the connection object rather than in this class, so reads and writes
      // both go through connection.
      connection.SetShareLocalPort(request.GetBoolValue());
    }
    else if (request.HasName("LocalHost")) {
      if (request.IsBareKey()) {
        return GetLocalHost();
      }
      SetLocalHost(request.GetValue());
    }
    else if (request.HasName("LocalPort")) {
      if (request.IsBareKey()) {
        return GetLocalPort().ToString();
      }
      SetLocalPort(request.GetIntValue());
    }
    else if (request.HasName("FirewallData")) {
      if (request.IsBareKey()) {
        // Reads and writes convert through StringUtil, so the bytes held by SetRequestData are
        // exposed as a string and set back from one.
        return StringUtil.BytesToString(GetRequestBytes());
      }
      SetRequestData(StringUtil.StringToBytes(request.GetRawValue()));
    }
    else if (request.HasName("FirewallListener")) {
      if (request.IsBareKey()) {
        return IsPending().ToString();
      }
      SetPending(request.GetBoolValue());
    }
    else if (request.HasName("SingleLineMode")) {
      if (request.IsBareKey()) {
        return GetSingleLineMode().ToString();
      }
      SetSingleLineMode(request.GetBoolValue());
    }
    else if (request.HasName("TcpNoDelay")) {
      if (request.IsBareKey()) {
        return GetTcpNoDelay().ToString();
      }
      SetTcpNoDelay(request.GetBoolValue());
    }
    else if (request.HasName("InBufferSize")) {
      if (request.IsBareKey()) {
        return GetInBufferSize().ToString();
      }
      SetInBufferSize(request.GetIntValue());
    }
    else if (request.HasName("OutBufferSize")) {
      if (request.IsBareKey()) {
        return GetOutBufferSize().ToString();
      }
      SetOutBufferSize(request.GetIntValue());
    }
    else if (request.HasName("MaxLineLength")) {
      if (request.IsBareKey()) {
        return GetMaxLineLength().ToString();
      }
      SetMaxLineLength(request.GetIntValue());
    }
    else if (request.HasName("UseHTTPPolicyFileMethod")) {
      if (request.IsBareKey()) {
        return GetUseHttpPolicyFileMethod().ToString();
      }
      SetUseHttpPolicyFileMethod(request.GetBoolValue());
    }
    else if(request.HasName("hf13FireConnectionStatusFromMainThread") || 
            request.HasName("SynchronizeConnectionStatusEvent")) {
      if(request.IsBareKey()) {
        return useCallbackQueue.ToString();
      }
      useCallbackQueue = request.GetBoolValue();
    }
    else if(request.HasName("HF12FireFromMasterThread")) {
      if(request.IsBareKey()) {
        return GetUseMasterThread().ToString();
      }
      SetUseMasterThread(request.GetBoolValue());
    }
    else if (request.HasName("UseIPv6"))
    {
      if (request.IsBareKey())
      {
        return IsKeepConnection().ToString();
      }
      // The trimmed value decides which setter runs. "2" or "3" is parsed as an integer and goes
      // to SetKeepAliveInterval, so "3" calls SetKeepAliveInterval(3). Anything else, such as
      // "true", is parsed as a boolean for SetKeepConnection. " 2 " also counts as "2" because of
      // the Trim.
      if (request.GetValue().Trim().Equals(2.ToString()) || request.GetValue().Trim().Equals(3.ToString()))
      {
        SetKeepAliveInterval(request.GetIntValue());
      }
      else
      {
        SetKeepConnection(request.GetBoolValue());
      }
    }
    else if (request.HasName("UseIPv6Int"))
    {
      if (request.IsBareKey())
      {
        return GetKeepAliveInterval().ToString();
      }
      // Unlike the previous branch, any integer is accepted here and passed straight to
      // SetKeepAliveInterval.
      SetKeepAliveInterval(request.GetIntValue());
    }
    else if (request.HasName("MaxTransferRate")) {
      if (request.IsBareKey()) {
        return GetMaxTransferRate().ToString();
      }
      // Parsed with GetLongValue, so values above the int range are accepted here, unlike the
      // integer settings around it.
      SetMaxTransferRate(request.GetLongValue());
    }
    else if (request.HasName("RaiseProxyReadErrors")) {
      if (request.IsBareKey()) {
        return useProxy.ToString();
      }
      useProxy = request.GetBoolValue();
    }
    else if (request.HasName("RecvBufferSize")) {
      if (request.IsBareKey()) {
        return connection.GetReceiveBufferSize().ToString();
      }
      connection.SetReceiveBufferSize(request.GetIntValue());
    }
    else if (request.HasName("IgnoreResetErrors")) {
      if (request.IsBareKey()) {
        return connection.GetIgnoreResetErrors().ToString();
      }
      connection.SetIgnoreResetErrors(request.GetBoolValue());
    }
    else if (request.HasName("Blocking")) {
      if (request.IsBareKey()) {
        return connection.GetBlocking().ToString();
      }
      connection.SetBlocking(request.GetBoolValue());
    }
    else if (request.HasName("ForceDisconnectOnSSLExpiredContext")) {
      if (request.IsBareKey()) {
        return IsConnectionAlive().ToString();
      }
      SetNoDelay(request.GetBoolValue());
    }
    else if (request.HasName("CertChainFlags")) {
      if (request.IsBareKey()) {
        return certChainFlags.ToString();
      }
      // Stored as a plain integer with no range check in this method.
      certChainFlags = request.GetIntValue();
    }
    else if (request.HasName("GracefullyShutDownSSL")) {
      if (request.IsBareKey()) {
        return connection.GetGracefulSslShutdown().ToString();
      }
      connection.SetGracefulSslShutdown(request.GetBoolValue());
    }
    else if (request.HasName("SSLAlgorithmList")) {
      if (request.IsBareKey()) {
        return GetCipherListValue();
      }
      SetCipherListValue(request.GetRawValue());
    }
    else if (request.HasName("SSLSecurityFlags")) {
      if (request.IsBareKey()) {
        return GetLocalPort2().ToString();
      }
      SetLocalPort2(request.GetIntValue());
    }
    else if(request.HasName("CurrentNTLMUser") && request.IsBareKey()) {
      // Returns an empty string rather than null when no certificate object is present.
      return (certificate == null ? "" : certificate.GetCurrentUser());
    }
    else if(request.HasName("TLS12SignatureAlgorithms")) {
      if(request.IsBareKey()) {
        return signatureAlgorithms;
      }
      // The value passes through ClientHandshake's validator first. What is stored and later
      // returned is the validator's result, not the raw input.
      signatureAlgorithms = ClientHandshake.ValidateTls12SignatureAlgorithms(request.GetValue());
    }
    else if(request.HasName("ALPNExtension"))
    {
      if (request.IsBareKey())
      {
        return alpnExtension;
      }
      alpnExtension = request.GetValue();
    }
    else if (request.HasName("SSLExtensions"))
    {
      if (request.IsBareKey())
      {
        // A null result from the formatter is turned into an empty string, so reads never return
        // null here.
        return StringUtil.ExtensionsToString(sslExtensions) ?? "";
      }
      // Writes replace sslExtensions with the parsed form. Reads format it back, so the returned
      // text may differ from what was written.
      sslExtensions = StringUtil.ParseExtensions(request.GetValue());
    }
    else if (request.HasName("AllowWeakDHKeys"))
    {
      if (request.IsBareKey())
      {
        return allowWeakDhKeys.ToString();
      }
      allowWeakDhKeys = request.GetBoolValue();
    }
    else if (request.HasName("SSLIncludeCertChain")) {
      if (request.IsBareKey()) {
        return IsLocalOnly().ToString();
      }
      SetLocalOnly(request.GetBoolValue());
    }
    else if (request.HasName("SSLEnabledCipherSuites"))
    {
      if (request.IsBareKey())
      {
        return GetCipherListValue();
      }
      SetCipherListValue(request.GetRawValue());
    }
    else if (request.HasName("ReuseSSLSession"))
    {
      if (request.IsBareKey())
      {
        return IsTrusted().ToString();
      }
      SetTrusted(request.GetBoolValue());
    }
    else if (request.HasName("SSLProvider")) {
      if (request.IsBareKey()) {
        // A null provider description is returned as an empty string.
        return GetSslProviderDescription() ?? "";
      }
      SetSslProviderByName(request.GetValue());
    }
    else if (request.HasName("SSLCipherStrength")) {
      if (request.IsBareKey()) {
        return GetTimeout().ToString();
      }
      SetTimeout(request.GetIntValue());
    }
    else if (request.HasName("SSLEnabledProtocols")) {
      if (request.IsBareKey()) {
        return GetSslOptions().ToString();
      }
      SetSslOptions(request.GetIntValue());
    }
    else if (request.HasName("SSLClientMode")) {
      if (request.IsBareKey()) {
        return IsEnabled().ToString();
      }
      SetEnabled(request.GetBoolValue());
    }
    else if (request.HasName("SSLKeyLogFile")) {
      if (request.IsBareKey()) {
        return tlsAlpn;
      }
      tlsAlpn = request.GetValue();
    }
    else if(request.HasName("UseDefaultCredentials")) {
      if(request.IsBareKey()) {
        return IsReadyToSend().ToString();
      }
      SetReadyToSend(request.GetBoolValue());
    }
    else if (request.HasName("AcceptAnyServerCert")) {
      if(request.IsBareKey()) {
        return IsCertificateValidation().ToString();
      }
      SetCertificateValidation(request.GetBoolValue());
    }
    else if (request.HasName("SSLEnableRenegotiation")) {
      if (request.IsBareKey()) {
        return IsFlagSet().ToString();
      }
      SetFlag(request.GetBoolValue());
    }
    else if (request.HasName("ExtendedProtection")) {
      if (request.IsBareKey()) {
        return isWindows6Plus.ToString();
      }
      isWindows6Plus = request.GetBoolValue();
    }
    else if (request.HasName("FirewallAutoDetect")) {
      // Each firewall branch creates the FirewallSettings object on demand. This lets a read work
      // before any firewall value was set; a read of any firewall key therefore also creates the
      // object.
      if (proxy == null) {
        proxy = new FirewallSettings();
      }
      if (request.IsBareKey()) {
        return proxy.GetAutoDetect().ToString();
      }
      proxy.SetAutoDetect(request.GetBoolValue());
    }
    else if (request.HasName("FirewallType")) {
      if (proxy == null) {
        proxy = new FirewallSettings();
      }
      if (request.IsBareKey()) {
        return proxy.GetFirewallType().ToString();
      }
      proxy.SetFirewallType(request.GetIntValue());
    }
    else if (request.HasName("FirewallHost")) {
      if (proxy == null) {
        proxy = new FirewallSettings();
      }
      if (request.IsBareKey()) {
        return proxy.GetFirewallHost();
      }
      proxy.SetFirewallHost(request.GetValue());
    }
    else if (request.HasName("FirewallPort")) {
      if (proxy == null) {
        proxy = new FirewallSettings();
      }
      if (request.IsBareKey()) {
        return proxy.GetFirewallPort().ToString();
      }
      proxy.SetFirewallPort(request.GetIntValue());
    }
    else if (request.HasName("FirewallUser")) {
      if (proxy == null) {
        proxy = new FirewallSettings();
      }
      if (request.IsBareKey()) {
        return proxy.GetFirewallUser();
      }
      proxy.SetFirewallUser(request.GetValue());
    }
    else if (request.HasName("FirewallPassword")) {
      if (proxy == null) {
        proxy = new FirewallSettings();
      }
      if (request.IsBareKey()) {
        return proxy.GetFirewallPassword();
      }
      proxy.SetFirewallPassword(request.GetValue());
    }
    else if (request.HasName("FirewallTunnelDigestAuthURI"))
    {
      if (proxy == null)
      {
        proxy = new FirewallSettings();
      }
      if (request.IsBareKey())
      {
        return proxy.GetBypassList();
      }
      proxy.SetBypassList(request.GetRawValue());
    }
    else if (request.HasName("FirewallAuthorization"))
    {
      if (proxy == null)
      {
        proxy = new FirewallSettings();
      }
      if (request.IsBareKey())
      {
        return proxy.GetFirewallAuthorization();
      }
      proxy.SetFirewallAuthorization(request.GetValue());
    }
    else if (request.HasName("FirewallTunnelAuthScheme"))
    {
      if (proxy == null)
      {
        proxy = new FirewallSettings();
      }
      if (request.IsBareKey())
      {
        // A read maps the stored firewall type to a scheme number: type 8 gives "1", 4 gives "4",
        // 5 gives "5", and every other type gives "3".
        if (proxy.GetFirewallType() == 8)
        {
          return 1.ToString();
        }
        else if (proxy.GetFirewallType() == 4)
        {
          return 4.ToString();
        }
        else if (proxy.GetFirewallType() == 5)
        {
          return 5.ToString();
        }
        else
        {
          return 3.ToString();
        }
      }
      // A write maps back the other way: 3 sets type 1, 1 sets type 8, and 4 and 5 map to
      // themselves. For example, writing 1 stores type 8, which reads back as "1". Writing 3
      // stores type 1, which reads back as "3" through the final else.
      int scheme = request.GetIntValue();
      if (scheme == 3) proxy.SetFirewallType(1);
      else if (scheme == 1) proxy.SetFirewallType(8);
      else if (scheme == 4) proxy.SetFirewallType(4);
      else if (scheme == 5) proxy.SetFirewallType(5);
      else throw new PdfException(202, "Invalid FirewallTunnelAuthScheme value(" + scheme + ")");
    }
    else if (request.HasName("CloseStreamAfterTransfer"))
    {
      if (request.IsBareKey())
      {
        return closeStreamAfterTransfer.ToString();
      }
      closeStreamAfterTransfer = request.GetBoolValue();
    }
    else if (request.HasName("UseSystemSSPI"))
    {
      if (request.IsBareKey())
      {
        return ntlmUseSsp.ToString();
      }
      ntlmUseSsp = request.GetBoolValue();
    }
    else if (request.HasName("KerberosSPN"))
    {
      if (request.IsBareKey())
      {
        // Reads and writes go to the sessionId field.
        return sessionId;
      }
      sessionId = request.GetValue();
    }
    else if (request.HasName("TCPKeepAlive"))
    {
      if (request.IsBareKey())
      {
        return GetTcpKeepAlive().ToString();
      }
      SetTcpKeepAlive(request.GetBoolValue());
    }
    else if (request.HasName("KeepAliveTime"))
    {
      if (request.IsBareKey())
      {
        return GetTcpKeepAliveTime().ToString();
      }
      SetTcpKeepAliveTime(request.GetIntValue());
    }
    else if (request.HasName("KeepAliveInterval"))
    {
      if (request.IsBareKey())
      {
        return GetTcpKeepAliveInterval().ToString();
      }
      SetTcpKeepAliveInterval(request.GetIntValue());
    }
    else if (request.HasName("LingerTime"))
    {
      if (request.IsBareKey())
      {
        return GetLingerTime().ToString();
      }
      SetLingerTime(request.GetIntValue());
    }
    else if (request.HasName("Linger"))
    {
      if (request.IsBareKey())
      {
        return GetLinger().ToString();
      }
      SetLinger(request.GetBoolValue());
    }
    else if (request.HasName("NoLMResponseNTLMv1"))
    {
      if (request.IsBareKey())
      {
        return useLoginPrompt.ToString();
      }
      useLoginPrompt = request.GetBoolValue();
    }
    else if (request.HasName("UseNTLMV2"))
    {
      if (request.IsBareKey())
      {
        return IsAllowHandshake().ToString();
      }
      SetAllowHandshake(request.GetBoolValue());
    }
    else if (request.HasName("KerberosKDC"))
    {
      if (request.IsBareKey())
      {
        return kerberosKdc;
      }
      kerberosKdc = request.GetValue();
    }
    else if((request.HasName("KerberosLog") || request.HasName("NegotiateLog")) && request.IsBareKey()) {
      return (certificate == null) ? "" : certificate.GetLog();
    }
    else if(request.HasName("HTTPErrorEncoding")) {
      if(request.IsBareKey()) {
        return textEncoding;
      }
      textEncoding = request.GetValue();
    }
    else if(request.HasName("ConnectionTimeout")) {
      if(request.IsBareKey()) {
        return connectionTimeout.ToString();
      }
      connectionTimeout = request.GetIntValue();
    }
    else if(request.HasName("CACertFilePaths"))
    {
      if (request.IsBareKey())
      {
        // A null path list is reported as an empty string.
        return caBundlePaths ?? "";
      }
      caBundlePaths = request.GetRawValue();
    }
    else if (request.HasName("TLS13SignatureAlgorithms"))
    {
      if (request.IsBareKey())
      {
        return tlsSignatureSchemes;
      }
      tlsSignatureSchemes = ClientHandshake.ValidateTls13SignatureAlgorithms(request.GetValue());
    }
    else if (request.HasName("TLS13KeyShareGroups"))
    {
      if (request.IsBareKey())
      {
        return tlsPreferredGroups;
      }
      // TLS 1.3 group lists pass true as the validator's second argument, and the TLS 1.2 list
      // below passes false. The stored value is the validator's result.
      tlsPreferredGroups = ClientHandshake.ValidateSupportedGroups(request.GetValue(), true);
    }
    else if (request.HasName("TLS13SupportedGroups"))
    {
      if (request.IsBareKey())
      {
        return tlsGroups;
      }
      tlsGroups = ClientHandshake.ValidateSupportedGroups(request.GetValue(), true);
    }
    else if (request.HasName("TLS12SupportedGroups"))
    {
      if (request.IsBareKey())
      {
        return keyExchangeAlgorithms;
      }
      keyExchangeAlgorithms = ClientHandshake.ValidateSupportedGroups(request.GetValue(), false);
    }
    else if(request.HasName("LogSSLPackets"))
    {
      if(request.IsBareKey())
      {
        return logSslPackets.ToString();
      }
      logSslPackets = request.GetBoolValue();
    }
    else if(request.HasName("SSLDebugEnabled"))
    {
      if(request.IsBareKey())
      {
        return sslDebugEnabled.ToString();
      }
      sslDebugEnabled = request.GetBoolValue();
    }
    else if(request.HasName("ProxyExceptionsList"))
    {
      if(request.IsBareKey())
      {
        return GetEncoding();
      }
      SetEncoding(request.GetRawValue());
    }
    else if(request.HasName("MaskSensitiveData") || request.HasName("MaskSensitive"))
    {
      if(request.IsBareKey())
      {
        return IsCacheable().ToString();
      }
      SetCacheable(request.GetBoolValue());
    }
    else if(request.HasName("AllowPlatformAES"))
    {
      if(request.IsBareKey())
      {
        return allowPlatformAes.ToString();
      }
      allowPlatformAes = request.GetBoolValue();
    }
    else if (request.HasName("ReduceMemoryAllocation"))
    {
      if (request.IsBareKey())
      {
        return enabled.ToString();
      }
      enabled = request.GetBoolValue();
    }
    else if (request.HasName("CACerts") || request.HasName("SSLCACerts"))
    {
      if (request.IsBareKey())
      {
        return caCerts;
      }
      caCerts = request.GetRawValue();
    }
    else if (request.HasName("SSLServerCACerts") || request.HasName("SSLClientCACerts"))
    {
      if (request.IsBareKey())
      {
        return clientCaCerts;
      }
      clientCaCerts = request.GetRawValue();
    }
    else if (request.HasName("SSLExcludedCACerts")) {
      // These TLS options are kept on the tlsOptions object rather than in fields of this class.
      if (request.IsBareKey()) {
        return tlsOptions.ExcludedCaCerts;
      }
      tlsOptions.ExcludedCaCerts = request.GetRawValue();
    }
    else if (request.HasName("CheckCRL") || request.HasName("SSLCheckCRL")) {
      if(request.IsBareKey()) {
        return tlsOptions.CheckCrl.ToString();
      }
      // Stored as an integer, not a flag, so values other than 0 and 1 are kept as given.
      tlsOptions.CheckCrl = request.GetIntValue();
    }
    else if(request.HasName("CheckOCSP") || request.HasName("SSLCheckOCSP")) {
      if(request.IsBareKey()) {
        return tlsOptions.CheckOcsp.ToString();
      }
      tlsOptions.CheckOcsp = request.GetIntValue();
    }
    else if(request.HasName("RemoteHostIP") && request.IsBareKey()) {
      return GetRemoteHostIP();
    }
    else if(request.IsBareKey() && HasNegotiatedInfo(request)) {
      Hashtable info = GetSocketInfo();
      if(info == null) {
        // With no socket info yet, every such key reads as an empty string.
        return "";
      }
      else if(request.HasName("SSLNegotiatedCipherEncAlg") && info.ContainsKey("SSLNegotiatedCipher")) {
        return (string)CoreUtilities.SyncGet(info, "SSLNegotiatedCipher");
      }
      else if(!info.ContainsKey(request.GetName())) {
        return "";
      }
      else {
        // Entries are fetched through CoreUtilities.SyncGet and cast to string, so a stored value
        // of another type would fail the cast.
        return (string)CoreUtilities.SyncGet(info, request.GetName());
      }
    }
    else if(request.HasName("IgnoreUnsupportedTLSVersions")) {
      if(request.IsBareKey()) {
        return tls13Allowed.ToString();
      }
      tls13Allowed = request.GetBoolValue();
    }
    else if (request.HasName("SSLUseExtendedMasterSecret")) {
      if(request.IsBareKey()) {
        return tlsOptions.UseExtendedMasterSecret.ToString();
      }
      tlsOptions.UseExtendedMasterSecret = request.GetBoolValue();
    }
    else if (request.HasName("SSLRequireReuseSSLSession")) {
      if(request.IsBareKey()) {
        return tlsOptions.RequireSessionReuse.ToString();
      }
      tlsOptions.RequireSessionReuse = request.GetBoolValue();
    }
    else if (request.HasName("MaxEarlyDataSize")) {
      if(request.IsBareKey()) {
        return tlsOptions.MaxEarlyDataSize.ToString();
      }
      // Stored as an integer on tlsOptions without a range check here.
      tlsOptions.MaxEarlyDataSize = request.GetIntValue();
    }
    else {
      // Names not handled above go to _metaData. Its result, for reads and writes alike, is
      // returned unchanged.
      return await _metaData.ReadStringAsync(request);
    }
    // Every write that matched a branch above ends here and reports an empty string.
    return "";
}

/// <summary>
/// Records the remote endpoint and then awaits ShutdownAsync(true). Host and port are stored before
/// that call, so they are set even if the await fails.
/// </summary>
public async System.Threading.Tasks.Task ConnectAsync(string host, int port)
{
  // Host and port are kept in state that ReconnectAsync reads back later.
  SetRemoteHost(host);
  SetRemotePort(port);
  await ShutdownAsync(true);
}

public async Task ReconnectAsync()
{
  // Sends to the host and port last stored through SetRemoteHost and SetRemotePort, as set by
  // ConnectAsync. Whatever those hold at this moment is used.
  await SendStringAsync(GetRemoteHost(), GetRemotePort());
}
}
}

/*
 * Holds a snapshot of host-wide network settings, copied once in the constructor from the
 * library's NetworkParameters and returned by NetworkNativeApi.GetNetworkParams. NodeKind is a
 * plain int that can be compared against NetworkNativeApi.NodeType values after a cast.
 */
namespace PdfSigning2 {
  internal class NetworkParamsInfo
  {
    public string HostName="";
    public string DomainName="";
    public string DnsServer="";
    public string OtherDnsServers="";
    public int NodeKind;
    public string ScopeId="";
    public bool RoutingEnabled;
    public bool ProxyEnabled;
    public bool DnsEnabled;
    public NetworkParamsInfo(nsoftware.Sys.Internal.Public.NetworkParameters parameters)
    {
      HostName=parameters.hostName;
      DomainName=parameters.domainName;
      DnsServer=parameters.dnsServer;
      OtherDnsServers=parameters.otherDNSServers;
      NodeKind=parameters.nodeType;
      ScopeId=parameters.scopeId;
      RoutingEnabled=parameters.routingEnabled;
      ProxyEnabled=parameters.proxyEnabled;
      DnsEnabled=parameters.dnsEnabled;
    }
  }
}

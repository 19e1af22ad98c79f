/*
 * Copies the host name, domain, DNS servers, node type, scope id and the routing, proxy and DNS
 * flags from a native NetworkParameters into plain public fields.
 * NetworkInterop.GetNetworkParameters builds one per call, so the values are a snapshot.
 */
namespace PdfSigning {
	using nsoftware.Sys.Internal.Public;

	internal class NetworkParamsInfo
	{
		public int NodeType;
		public bool RoutingEnabled;
		public bool ProxyEnabled;
		public bool DnsEnabled;
		public string HostName = "";
		public string DomainName = "";
		public string DnsServer = "";
		public string OtherDnsServers = "";
		public string ScopeId = "";

		public NetworkParamsInfo(NetworkParameters parameters)
		{
			HostName = parameters.hostName;
			DomainName = parameters.domainName;
			DnsServer = parameters.dnsServer;
			OtherDnsServers = parameters.otherDNSServers;
			NodeType = parameters.nodeType;
			ScopeId = parameters.scopeId;
			RoutingEnabled = parameters.routingEnabled;
			ProxyEnabled = parameters.proxyEnabled;
			DnsEnabled = parameters.dnsEnabled;
		}
	}
}

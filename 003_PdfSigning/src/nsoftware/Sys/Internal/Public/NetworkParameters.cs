using System.ComponentModel;

namespace nsoftware.Sys.Internal.Public
{
	/// <summary>
	/// The host's network parameters as the IP Helper API reports them (GetNetworkParams).
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	internal class NetworkParameters
	{
		public string hostName = "";
		public string domainName = "";
		/// <summary>
		/// The first DNS server of the list; the others follow in otherDNSServers, separated by ';'.
		/// </summary>
		public string dnsServer = "";
		public string otherDNSServers = "";
		/// <summary>
		/// 1 broadcast, 2 peer to peer, 4 mixed, 8 hybrid.
		/// </summary>
		public int nodeType;
		public string scopeId = "";
		public bool routingEnabled;
		public bool proxyEnabled;
		public bool dnsEnabled;
	}
} // end of namespace nsoftware.Sys.Internal.Public

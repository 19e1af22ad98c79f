using System;
using System.ComponentModel;

namespace nsoftware.Sys.Internal.Public
{
	/// <summary>
	/// One local network adapter as the IP Helper API reports it. Lists of addresses are joined with
	/// ';'; a value the API in use does not report keeps its default.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	internal class AdapterInfo
	{
		public int ComboIndex;
		public int Index;
		public string AdapterName = "";
		public string Description = "";
		public string PhysicalAddress = "";
		public string AdapterType = "";
		public string OperStatus = "";
		public bool DhcpEnabled;
		public string IpAddress = "";
		public string IpV6Address = "";
		public string IpV6LinkLocalAddress = "";
		public string SubnetMask = "";
		public string OtherIPAddresses = "";
		public string Gateways = "";
		public string DhcpServers = "";
		public string DnsServers = "";
		public bool UsesWINS;
		public string PrimaryWINSServer = "";
		public string SecondaryWINSServer = "";
		/// <summary>
		/// Lease times start at the Unix epoch, the value the API gives when no lease is held.
		/// </summary>
		public string LeaseObtained = new DateTime(621355968000000000L).ToString();
		public string LeaseExpires = new DateTime(621355968000000000L).ToString();
		public int ZoneId;
		public string DadState = "";
		public string IpV6DadState = "";
		public string OtherDadStates = "";
	}
} // end of namespace nsoftware.Sys.Internal.Public

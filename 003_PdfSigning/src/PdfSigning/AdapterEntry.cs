/*
 * Holds one network adapter's settings as copied from an AdapterInfo and exposes them through
 * plain getters. It also asks the system to release or renew the adapter's DHCP lease, identifying
 * the adapter by name through NetworkInterop.DhcpReleaseRenew. NetworkInterop.FillAdapterList
 * builds one entry per adapter the native listing returns, so each value reflects the moment of
 * that listing and is not refreshed afterwards.
 */
namespace PdfSigning {
	using System;
	using nsoftware.Sys.Internal.Public;

	internal class AdapterEntry
	{
		public string AdapterName = "", Description = "", PhysicalAddress = "", AdapterType = "", IpAddress = "";
		public string IpV6Address = "", IpV6LinkLocalAddress = "", SubnetMask = "", OtherIpAddresses = "", Gateways = "";
		public string DhcpServers = "", DnsServers = "", PrimaryWinsServer = "", SecondaryWinsServer = "";
		/// <summary>
		/// Both lease fields start as a DateTime built from a fixed tick count and formatted with
		/// the current culture, but the constructor replaces them with the strings from
		/// AdapterInfo.
		/// </summary>
		public string LeaseObtained = new DateTime(621355968000000000L).ToString(), LeaseExpires = new DateTime(621355968000000000L).ToString();
		public string DadState = "", IpV6DadState = "", OtherDadStates = "", OperStatus = "";
		public int ComboIndex, Index, ZoneId;
		public bool DhcpEnabled, UsesWins;

		public AdapterEntry(AdapterInfo info)
		{
			OperStatus = info.OperStatus;
			AdapterName = info.AdapterName;
			ComboIndex = info.ComboIndex;
			AdapterType = info.AdapterType;
			Description = info.Description;
			PhysicalAddress = info.PhysicalAddress;
			Index = info.Index;
			DhcpEnabled = info.DhcpEnabled;
			IpAddress = info.IpAddress;
			IpV6Address = info.IpV6Address;
			IpV6LinkLocalAddress = info.IpV6LinkLocalAddress;
			SubnetMask = info.SubnetMask;
			OtherIpAddresses = info.OtherIPAddresses;
			Gateways = info.Gateways;
			DhcpServers = info.DhcpServers;
			DnsServers = info.DnsServers;
			UsesWins = info.UsesWINS;
			// The WINS server fields are copied only when WINS is in use; otherwise they keep
			// their empty-string defaults whatever AdapterInfo holds.
			if (info.UsesWINS)
			{
				PrimaryWinsServer = info.PrimaryWINSServer;
				SecondaryWinsServer = info.SecondaryWINSServer;
			}
			LeaseObtained = info.LeaseObtained;
			LeaseExpires = info.LeaseExpires;
			ZoneId = info.ZoneId;
			DadState = info.DadState;
			IpV6DadState = info.IpV6DadState;
			OtherDadStates = info.OtherDadStates;
		}

		public string GetAdapterType()
		{
			return AdapterType;
		}

		public string GetAdapterName()
		{
			return AdapterName;
		}

		public string GetDescription()
		{
			return Description;
		}

		public string GetPhysicalAddress()
		{
			return PhysicalAddress;
		}

		public int GetIndex()
		{
			return Index;
		}

		public bool IsDhcpEnabled()
		{
			return DhcpEnabled;
		}

		public string GetDhcpServers()
		{
			return DhcpServers;
		}

		public string GetIpAddress()
		{
			return IpAddress;
		}

		public string GetSubnetMask()
		{
			return SubnetMask;
		}

		public string GetOtherIpAddresses()
		{
			return OtherIpAddresses;
		}

		public string GetGateways()
		{
			return Gateways;
		}

		public string GetDnsServers()
		{
			return DnsServers;
		}

		public bool IsWinsUsed()
		{
			return UsesWins;
		}

		public string GetPrimaryWinsServer()
		{
			return PrimaryWinsServer;
		}

		public string GetSecondaryWinsServer()
		{
			return SecondaryWinsServer;
		}

		public string GetLeaseObtained()
		{
			return LeaseObtained;
		}

		public string GetLeaseExpires()
		{
			return LeaseExpires;
		}

		public int GetZoneId()
		{
			return ZoneId;
		}

		public string GetDadState()
		{
			return DadState;
		}

		public string GetIpV6DadState()
		{
			return IpV6DadState;
		}

		public string GetOtherDadStates()
		{
			return OtherDadStates;
		}

		public string GetOperStatus()
		{
			return OperStatus;
		}

		/// <summary>
		/// Passes true to DhcpReleaseRenew to release, while RenewDhcpLease passes false. Both send
		/// the AdapterName captured at construction, so an adapter renamed since the listing is
		/// addressed by its old name.
		/// </summary>
		public void ReleaseDhcpLease()
		{
			NetworkInterop.DhcpReleaseRenew(AdapterName, true);
		}

		public void RenewDhcpLease()
		{
			NetworkInterop.DhcpReleaseRenew(AdapterName, false);
		}
	}
}

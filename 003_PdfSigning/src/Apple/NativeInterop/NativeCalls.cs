using System;
using System.Collections;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using nsoftware.Sys.Internal.Public;
using NetAdapterInfo = nsoftware.Sys.Internal.Public.AdapterInfo;

namespace Apple.NativeInterop {
	/// <summary>
	/// The IP Helper API (iphlpapi.dll) calls and the managed readers built on them. The buffer
	/// calls return a Win32 error code: 111 or 122 when the buffer is too small, with the size
	/// needed written back.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	internal static class NativeCalls {
		private const string IpHlpApiLibrary = "iphlpapi.dll";

		/// <summary>
		/// GetPerAdapterInfo: the DNS servers of the adapter with the given interface index.
		/// </summary>
		[DllImport(IpHlpApiLibrary, EntryPoint = "GetPerAdapterInfo")]
		internal static extern int GetPerAdapterInfo(int ifIndex, IntPtr perAdapterInfo, ref int outBufLen);

		/// <summary>
		/// GetNetworkParams: host name, domain, DNS servers and node type (FIXED_INFO).
		/// </summary>
		[DllImport(IpHlpApiLibrary, EntryPoint = "GetNetworkParams")]
		internal static extern int GetNetworkParams(IntPtr fixedInfo, ref int outBufLen);

		/// <summary>
		/// GetInterfaceInfo: the index and name of each adapter (IP_INTERFACE_INFO).
		/// </summary>
		[DllImport(IpHlpApiLibrary, EntryPoint = "GetInterfaceInfo")]
		internal static extern int QueryInterfaceInfo(IntPtr interfaceInfo, ref int outBufLen);

		/// <summary>
		/// GetAdaptersInfo: the IPv4 adapter list (IP_ADAPTER_INFO chain).
		/// </summary>
		[DllImport(IpHlpApiLibrary, EntryPoint = "GetAdaptersInfo")]
		internal static extern int GetAdaptersInfo(IntPtr adapterInfo, ref int outBufLen);

		/// <summary>
		/// GetAdaptersAddresses: the IPv4 and IPv6 adapter list (IP_ADAPTER_ADDRESSES chain).
		/// </summary>
		[DllImport(IpHlpApiLibrary, EntryPoint = "GetAdaptersAddresses")]
		internal static extern uint GetAdaptersAddresses(uint family, uint flags, IntPtr reserved, IntPtr adapterAddresses, ref uint sizePointer);

		[DllImport(IpHlpApiLibrary, EntryPoint = "IpReleaseAddress")]
		private static extern int IpReleaseAddress(ref AdapterIndexMap adapterInfo);

		[DllImport(IpHlpApiLibrary, EntryPoint = "IpRenewAddress")]
		private static extern int IpRenewAddress(ref AdapterIndexMap adapterInfo);

		[DllImport(IpHlpApiLibrary, EntryPoint = "SendARP")]
		private static extern int SendARP(int destIP, int srcIP, byte[] macAddr, ref int phyAddrLen);

		/// <summary>
		/// IP_ADAPTER_INDEX_MAP: the index and the 128-character name of one adapter.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct AdapterIndexMap {
			public int Index;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
			public string Name;
		}

		/// <summary>
		/// Releases (release true) or renews the DHCP lease of each adapter whose name contains
		/// adapterName; an empty name selects every adapter.
		/// </summary>
		internal static void ReleaseRenewDhcp(string adapterName, bool release) {
			using (AdapterEntryList list = new AdapterEntryList()) {
				foreach (AdapterEntry entry in list.Entries) {
					string name = entry.Name;
					if (!string.IsNullOrEmpty(adapterName) && name.IndexOf(adapterName, StringComparison.OrdinalIgnoreCase) < 0) {
						continue;
					}
					AdapterIndexMap map = new AdapterIndexMap();
					map.Index = entry.Index;
					map.Name = name;
					int result = release ? IpReleaseAddress(ref map) : IpRenewAddress(ref map);
					if (result != 0) {
						throw new CSystemException(result);
					}
				}
			}
		}

		/// <summary>
		/// Adds one AdapterInfo per local adapter: from GetAdaptersInfo when useOldApi is set,
		/// otherwise from GetAdaptersAddresses, which also reports IPv6.
		/// </summary>
		internal static void GetAdapters(IList adapters, bool useOldApi) {
			if (useOldApi) {
				using (CertificateRecord first = new CertificateRecord()) {
					for (CertificateRecord record = first; record != null; record = record.Next) {
						adapters.Add(ReadAdapterInfo(record));
					}
				}
			}
			else {
				using (AdapterInfo3 first = new AdapterInfo3()) {
					for (AdapterInfo3 record = first; record != null; record = record.Next) {
						adapters.Add(ReadAdapterAddresses(record));
					}
				}
			}
		}

		/// <summary>
		/// The DNS servers of the host, separated by ';'.
		/// </summary>
		internal static string GetDnsServers() {
			using (AdapterInfo2 info = new AdapterInfo2()) {
				return JoinNames(info.SecondaryAddress, 0);
			}
		}

		/// <summary>
		/// Resolves the hardware address of an IPv4 host with an ARP request, sent from
		/// sourceAddress when one is given. The bytes are given in hex, separated by '-'.
		/// </summary>
		internal static string GetMacAddress(string ipAddress, string sourceAddress) {
			int destination = ToIPv4Value(ipAddress);
			int source = string.IsNullOrEmpty(sourceAddress) ? 0 : ToIPv4Value(sourceAddress);
			byte[] mac = new byte[8];
			int length = mac.Length;
			int result = SendARP(destination, source, mac, ref length);
			if (result != 0) {
				throw new CSystemException(result);
			}
			return FormatPhysicalAddress(mac, length);
		}

		internal static NetworkParameters GetNetworkParameters() {
			using (AdapterInfo2 info = new AdapterInfo2()) {
				NetworkParameters result = new NetworkParameters();
				result.hostName = info.DeviceName;
				result.domainName = info.Description;
				ChainNode servers = info.SecondaryAddress;
				result.dnsServer = servers == null ? "" : servers.PrimaryName.Name;
				result.otherDNSServers = servers == null ? "" : JoinNames(servers.Next, 0);
				result.nodeType = info.Index;
				result.scopeId = info.Alias;
				result.routingEnabled = info.IsEnabled;
				result.proxyEnabled = info.IsLoopback;
				result.dnsEnabled = info.IsUp;
				return result;
			}
		}

		/// <summary>
		/// Reads one IP_ADAPTER_INFO record. The record type names the fields after their place in
		/// the layout: Version is the combo index, Subject the adapter name, Issuer the description,
		/// Serial the hardware address, KeyUsage the index, Status the type, IsCa the DHCP flag,
		/// Extensions the address list, Policies the gateways, Attributes the DHCP server,
		/// IsSelfSigned the WINS flag, PublicKeyInfo and Constraints the WINS servers, and
		/// NotBefore and NotAfter the lease times.
		/// </summary>
		private static NetAdapterInfo ReadAdapterInfo(CertificateRecord record) {
			NetAdapterInfo info = new NetAdapterInfo();
			info.ComboIndex = record.Version;
			info.AdapterName = record.Subject;
			info.Description = record.Issuer;
			info.PhysicalAddress = FormatPhysicalAddress(record.Serial, record.SerialLength);
			info.Index = record.KeyUsage;
			info.AdapterType = InterfaceTypeName(record.Status);
			info.DhcpEnabled = record.IsCa;
			ChainNode addresses = record.Extensions;
			if (addresses != null) {
				info.IpAddress = addresses.PrimaryName.Name;
				info.SubnetMask = addresses.SecondaryName.Name;
				info.OtherIPAddresses = JoinNames(addresses.Next, 0);
			}
			info.Gateways = JoinNames(record.Policies, 0);
			info.DhcpServers = info.DhcpEnabled ? JoinNames(record.Attributes, 0) : "";
			info.UsesWINS = record.IsSelfSigned;
			info.PrimaryWINSServer = JoinNames(record.PublicKeyInfo, 1);
			info.SecondaryWINSServer = JoinNames(record.Constraints, 1);
			if (info.DhcpEnabled) {
				info.LeaseObtained = record.NotBefore.ToString();
				info.LeaseExpires = record.NotAfter.ToString();
			}
			try {
				using (ResultBuffer perAdapter = new ResultBuffer(info.Index)) {
					info.DnsServers = JoinNames(perAdapter.ExtraNode, 0);
				}
			}
			catch (CSystemException) {
				// Adapters without per-adapter DNS data (loopback, tunnels) keep an empty list.
			}
			return info;
		}

		/// <summary>
		/// Reads one IP_ADAPTER_ADDRESSES record. Its type names several fields after their place
		/// in the layout: Type is the interface index, Description the adapter name, AdapterName the
		/// description, FirstRoute the unicast addresses, GatewayList the DNS servers, Mtu the flags,
		/// Flags the IPv6 interface index, DhcpServers the WINS servers, WinsServers the gateways
		/// and GatewayAddress the DHCPv4 server.
		/// </summary>
		private static NetAdapterInfo ReadAdapterAddresses(AdapterInfo3 record) {
			NetAdapterInfo info = new NetAdapterInfo();
			info.Index = record.Type;
			info.ComboIndex = record.Type;
			info.AdapterName = record.Description;
			info.Description = record.AdapterName;
			info.PhysicalAddress = FormatPhysicalAddress(record.PhysicalAddress, record.PhysicalAddressLength);
			info.AdapterType = InterfaceTypeName(record.IfType);
			info.OperStatus = EnumText(record.OperationalStatus.ToString(), "IfOperStatus");
			// IP_ADAPTER_DHCP_ENABLED
			info.DhcpEnabled = (record.Mtu & 0x4) != 0;
			info.ZoneId = record.Flags;
			StringBuilder others = new StringBuilder();
			StringBuilder otherStates = new StringBuilder();
			for (RouteInfo unicast = record.FirstRoute; unicast != null; unicast = unicast.Next) {
				IPAddress address = unicast.Gateway;
				if (address == null) {
					continue;
				}
				string state = EnumText(unicast.RouteOrigin.ToString(), "IpDadState");
				if (address.AddressFamily == AddressFamily.InterNetwork && info.IpAddress.Length == 0) {
					info.IpAddress = address.ToString();
					info.SubnetMask = PrefixToMask((int)unicast.PrefixLength);
					info.DadState = state;
				}
				else if (address.AddressFamily == AddressFamily.InterNetworkV6 && address.IsIPv6LinkLocal && info.IpV6LinkLocalAddress.Length == 0) {
					info.IpV6LinkLocalAddress = address.ToString();
				}
				else if (address.AddressFamily == AddressFamily.InterNetworkV6 && !address.IsIPv6LinkLocal && info.IpV6Address.Length == 0) {
					info.IpV6Address = address.ToString();
					info.IpV6DadState = state;
				}
				else {
					Append(others, address.ToString());
					Append(otherStates, state);
				}
			}
			info.OtherIPAddresses = others.ToString();
			info.OtherDadStates = otherStates.ToString();
			info.Gateways = JoinAddresses(record.WinsServers);
			info.DnsServers = JoinAddresses(record.GatewayList);
			IPAddress dhcpServer = info.DhcpEnabled ? record.GatewayAddress : null;
			info.DhcpServers = dhcpServer == null ? "" : dhcpServer.ToString();
			GatewayRecord wins = record.DhcpServers;
			info.UsesWINS = wins != null;
			if (wins != null) {
				info.PrimaryWINSServer = wins.Gateway == null ? "" : wins.Gateway.ToString();
				GatewayRecord second = wins.Next;
				info.SecondaryWINSServer = (second == null || second.Gateway == null) ? "" : second.Gateway.ToString();
			}
			return info;
		}

		/// <summary>
		/// Joins the address strings of an IP_ADDR_STRING chain with ';', starting at node and taking
		/// at most limit entries (0 for all). Empty entries are skipped.
		/// </summary>
		private static string JoinNames(ChainNode node, int limit) {
			StringBuilder text = new StringBuilder();
			int count = 0;
			for (; node != null && (limit == 0 || count < limit); node = node.Next) {
				string name = node.PrimaryName.Name;
				if (name.Length > 0) {
					Append(text, name);
					count++;
				}
			}
			return text.ToString();
		}

		private static string JoinAddresses(GatewayRecord node) {
			StringBuilder text = new StringBuilder();
			for (; node != null; node = node.Next) {
				IPAddress address = node.Gateway;
				if (address != null) {
					Append(text, address.ToString());
				}
			}
			return text.ToString();
		}

		private static void Append(StringBuilder text, string value) {
			if (text.Length > 0) {
				text.Append(';');
			}
			text.Append(value);
		}

		private static string FormatPhysicalAddress(byte[] address, int length) {
			StringBuilder text = new StringBuilder();
			for (int i = 0; i < length && i < address.Length; i++) {
				if (i > 0) {
					text.Append('-');
				}
				text.Append(address[i].ToString("X2"));
			}
			return text.ToString();
		}

		/// <summary>
		/// The dotted IPv4 mask of a prefix length; for example 24 gives 255.255.255.0.
		/// </summary>
		private static string PrefixToMask(int prefixLength) {
			prefixLength = Math.Max(0, Math.Min(32, prefixLength));
			uint mask = prefixLength == 0 ? 0u : uint.MaxValue << (32 - prefixLength);
			return string.Format("{0}.{1}.{2}.{3}", mask >> 24, (mask >> 16) & 0xff, (mask >> 8) & 0xff, mask & 0xff);
		}

		private static string EnumText(string name, string prefix) {
			return name.StartsWith(prefix, StringComparison.Ordinal) ? name.Substring(prefix.Length) : name;
		}

		private static string InterfaceTypeName(int type) {
			switch (type) {
				case 6: return "Ethernet";
				case 9: return "Token Ring";
				case 15: return "FDDI";
				case 23: return "PPP";
				case 24: return "Loopback";
				case 28: return "SLIP";
				case 37: return "ATM";
				case 71: return "IEEE 802.11 Wireless";
				case 131: return "Tunnel";
				case 144: return "IEEE 1394";
				default: return "Other";
			}
		}

		/// <summary>
		/// The IPv4 address as the 32-bit value that holds its bytes in network order.
		/// </summary>
		private static int ToIPv4Value(string address) {
			IPAddress parsed = IPAddress.Parse(address);
			if (parsed.AddressFamily != AddressFamily.InterNetwork) {
				throw new CSystemException(87);
			}
			return BitConverter.ToInt32(parsed.GetAddressBytes(), 0);
		}
	}
}

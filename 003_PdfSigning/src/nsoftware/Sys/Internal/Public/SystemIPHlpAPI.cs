using System.Collections;
using System.Security.Cryptography;
using Apple.NativeInterop;

namespace nsoftware.Sys.Internal.Public
{
	/// <summary>
	/// Every member of this class forwards its arguments unchanged to NativeCalls.
	/// </summary>
	internal class SystemIPHlpAPI
	{
		/// <summary>
		/// Performs a release or renew operation on one adapter
		/// or on all adapters (set adapterName to empty string).
		/// </summary>
		/// <param name="adapterName">The adapter to renew or empty string to renew all adapters.</param>
		/// <param name="release">True to release, false to renew.</param>
		public static void DHCPReleaseRenew(string adapterName, bool release) {
			// An empty adapterName applies the operation to all adapters.
			NativeCalls.ReleaseRenewDhcp(adapterName,release);
		}

		/// <summary>
		/// Fills the adapters list with NetInfo objects corresponding to the local adapters.
		/// </summary>
		/// <param name="adapters">A list to be filled with NetInfo objects.</param>
		/// <param name="useOldApi">If true, uses GetAdaptersInfo().</param>
		public static void GetAdapterInfo(IList adapters, bool useOldApi) {
			// The results are added to the caller's list; useOldApi selects GetAdaptersInfo.
			NativeCalls.GetAdapters(adapters,useOldApi);
		}

		/// <summary>
		/// Returns a string containing a semi-colon separated list of DNS servers available on this interface.
		/// </summary>
		public static string GetDnsServer() {
			return NativeCalls.GetDnsServers();
		}

		/// <summary>
		/// Sends an ARP request to retrieve the mac address of the client.
		/// </summary>
		/// <param name="ipAddress">The ipAddress of the client to retrieve the MAC address from.</param>
		/// <param name="sourceAddress">The source Address the request is to come from.</param>
		public static string GetMacAddress(string ipAddress, string sourceAddress) {
			return NativeCalls.GetMacAddress(ipAddress,sourceAddress);
		}
		
		/// <summary>
		/// Gets the network parameters of the adapter.
		/// </summary>
		public static NetworkParameters GetNetworkParams() {
			return NativeCalls.GetNetworkParameters();
		}
	}
}

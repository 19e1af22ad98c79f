using Apple.NativeInterop;

namespace nsoftware.Sys.Internal.Public
{
	/// <summary>
	/// This is a wrapper for ws2_32.dll.
	/// </summary>
	internal class Ws2_32	{
		/// <summary>
		/// Windows API method.
		/// </summary>
		public static string GetAliases(servent sv) {
			// Every member of this class forwards its arguments unchanged to WinsockNativeMethods.
			return WinsockNativeMethods.GetAliases(sv);
		}


		/// <summary>
		/// Windows API method.
		/// </summary>
		public static servent GetServiceByName(string name, string protocol) {
			return WinsockNativeMethods.GetServiceByName(name,protocol);
		}

		/// <summary>
		/// Windows API method.
		/// </summary>
		public static servent GetServiceByPort(int port, string protocol) {
			return WinsockNativeMethods.GetServiceByPort(port,protocol);
		}
	}
}

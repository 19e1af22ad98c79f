using System;
using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using nsoftware.Sys.Internal.Public;

namespace Apple.NativeInterop {
	/// <summary>
	/// The Winsock service database calls (ws2_32.dll). The native servent lives in per-thread
	/// storage of the library, so it is copied out at once.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	internal static class WinsockNativeMethods {
		private const string Ws2Library = "ws2_32.dll";

		[DllImport(Ws2Library, EntryPoint = "WSAStartup")]
		private static extern int WSAStartup(short versionRequested, byte[] wsaData);

		[DllImport(Ws2Library, EntryPoint = "getservbyname", CharSet = CharSet.Ansi)]
		private static extern IntPtr getservbyname(string name, string proto);

		[DllImport(Ws2Library, EntryPoint = "getservbyport", CharSet = CharSet.Ansi)]
		private static extern IntPtr getservbyport(int port, string proto);

		private static bool started;

		/// <summary>
		/// The service entry for a name such as "http"; protocol ("tcp", "udp") may be null. An
		/// unknown service gives an entry with null name and protocol.
		/// </summary>
		internal static servent GetServiceByName(string name, string protocol) {
			Startup();
			return ReadServent(getservbyname(name, string.IsNullOrEmpty(protocol) ? null : protocol));
		}

		internal static servent GetServiceByPort(int port, string protocol) {
			Startup();
			// The port goes to the library in network byte order.
			int networkPort = (ushort)IPAddress.HostToNetworkOrder((short)port);
			return ReadServent(getservbyport(networkPort, string.IsNullOrEmpty(protocol) ? null : protocol));
		}

		/// <summary>
		/// The alias names of an entry, separated by ';'.
		/// </summary>
		internal static string GetAliases(servent sv) {
			StringBuilder text = new StringBuilder();
			if (sv.aliases == IntPtr.Zero) {
				return "";
			}
			for (int i = 0; ; i++) {
				IntPtr alias = Marshal.ReadIntPtr(sv.aliases, i * IntPtr.Size);
				if (alias == IntPtr.Zero) {
					break;
				}
				if (text.Length > 0) {
					text.Append(';');
				}
				text.Append(Marshal.PtrToStringAnsi(alias));
			}
			return text.ToString();
		}

		/// <summary>
		/// Copies a native servent. On 64-bit Windows the protocol pointer comes before the port;
		/// on 32-bit the port comes first. The port is turned to host byte order.
		/// </summary>
		private static servent ReadServent(IntPtr entry) {
			servent result = new servent();
			if (entry == IntPtr.Zero) {
				return result;
			}
			int size = IntPtr.Size;
			IntPtr name = Marshal.ReadIntPtr(entry, 0);
			result.aliases = Marshal.ReadIntPtr(entry, size);
			IntPtr proto;
			short port;
			if (size == 8) {
				proto = Marshal.ReadIntPtr(entry, 2 * size);
				port = Marshal.ReadInt16(entry, 3 * size);
			}
			else {
				port = Marshal.ReadInt16(entry, 2 * size);
				proto = Marshal.ReadIntPtr(entry, 3 * size);
			}
			result.name = name == IntPtr.Zero ? null : Marshal.PtrToStringAnsi(name);
			result.protocol = proto == IntPtr.Zero ? null : Marshal.PtrToStringAnsi(proto);
			result.port = IPAddress.NetworkToHostOrder(port);
			return result;
		}

		/// <summary>
		/// Winsock must be started (version 2.2) before the database calls; the library counts the
		/// starts, so one per process is enough.
		/// </summary>
		private static void Startup() {
			if (started) {
				return;
			}
			int result = WSAStartup(0x0202, new byte[512]);
			if (result != 0) {
				throw new CSystemException(result);
			}
			started = true;
		}
	}
}

using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace nsoftware.Sys.Internal.Public
{
	/// <summary>
	/// The ICMP echo functions of iphlpapi.dll, IPv4 and IPv6.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	internal static class CIPHLPDLL
	{
		[DllImport("iphlpapi.dll", EntryPoint = "IcmpCreateFile", SetLastError = true)]
		internal static extern IntPtr IcmpCreateFile();

		[DllImport("iphlpapi.dll", EntryPoint = "Icmp6CreateFile", SetLastError = true)]
		internal static extern IntPtr Icmp6CreateFile();

		[DllImport("iphlpapi.dll", EntryPoint = "IcmpCloseHandle", SetLastError = true)]
		internal static extern bool IcmpCloseHandle(IntPtr icmpHandle);

		[DllImport("iphlpapi.dll", EntryPoint = "IcmpSendEcho", SetLastError = true)]
		internal static extern int IcmpSendEcho(IntPtr icmpHandle, int destination, byte[] requestData, short requestSize, ref ip_option_information requestOptions, IntPtr replyBuffer, int replySize, int timeout);

		/// <summary>
		/// Sends an IPv6 echo request; with a zero event and APC routine the call waits for the
		/// replies and returns their number.
		/// </summary>
		[DllImport("iphlpapi.dll", EntryPoint = "Icmp6SendEcho2", SetLastError = true)]
		internal static extern int Icmp6SendEcho2(IntPtr icmpHandle, IntPtr eventHandle, IntPtr apcRoutine, IntPtr apcContext, ref sockaddr_in6 sourceAddress, ref sockaddr_in6 destinationAddress, byte[] requestData, short requestSize, ref ip_option_information requestOptions, IntPtr replyBuffer, int replySize, int timeout);
	}
} // end of namespace nsoftware.Sys.Internal.Public

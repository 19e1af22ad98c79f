using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace nsoftware.Sys.Internal.Public
{
	/// <summary>
	/// The ICMP echo functions of icmp.dll. A handle from IcmpCreateFile goes back to
	/// IcmpCloseHandle of this library.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	internal static class CICMPDLL
	{
		[DllImport("icmp.dll", EntryPoint = "IcmpCreateFile", SetLastError = true)]
		internal static extern IntPtr IcmpCreateFile();

		[DllImport("icmp.dll", EntryPoint = "IcmpCloseHandle", SetLastError = true)]
		internal static extern bool IcmpCloseHandle(IntPtr icmpHandle);

		/// <summary>
		/// Sends an IPv4 echo request to destination (the address bytes in network order) and
		/// returns the number of replies written to replyBuffer.
		/// </summary>
		[DllImport("icmp.dll", EntryPoint = "IcmpSendEcho", SetLastError = true)]
		internal static extern int IcmpSendEcho(IntPtr icmpHandle, int destination, byte[] requestData, short requestSize, ref ip_option_information requestOptions, IntPtr replyBuffer, int replySize, int timeout);
	}
} // end of namespace nsoftware.Sys.Internal.Public

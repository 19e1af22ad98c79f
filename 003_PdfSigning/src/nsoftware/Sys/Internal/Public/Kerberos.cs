using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace nsoftware.Sys.Internal.Public
{
	/// <summary>
	/// Locates the Kerberos domain controller of a realm through the directory service locator
	/// (DsGetDcName in netapi32.dll).
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	internal static class Kerberos
	{
		private const int DsKdcRequired = 0x00000400;
		private const int DsReturnDnsName = 0x40000000;

		[DllImport("netapi32.dll", EntryPoint = "DsGetDcNameW", CharSet = CharSet.Unicode)]
		private static extern int DsGetDcName(string computerName, string domainName, IntPtr domainGuid, string siteName, int flags, out IntPtr domainControllerInfo);

		[DllImport("netapi32.dll", EntryPoint = "NetApiBufferFree")]
		private static extern int NetApiBufferFree(IntPtr buffer);

		/// <summary>
		/// The DNS name of a KDC for the first of realms that has one (the computer's own domain
		/// when realms is empty), or "" when none is found.
		/// </summary>
		public static string GetDefaultDC(string[] realms)
		{
			string[] domains = (realms == null || realms.Length == 0) ? new string[] { null } : realms;
			foreach (string realm in domains)
			{
				IntPtr info;
				if (DsGetDcName(null, realm, IntPtr.Zero, null, DsKdcRequired | DsReturnDnsName, out info) != 0)
				{
					continue;
				}
				try
				{
					// DOMAIN_CONTROLLER_INFO starts with the controller name, given as "\\name".
					string name = Marshal.PtrToStringUni(Marshal.ReadIntPtr(info));
					if (!string.IsNullOrEmpty(name))
					{
						return name.TrimStart('\\');
					}
				}
				finally
				{
					NetApiBufferFree(info);
				}
			}
			return "";
		}
	}
} // end of namespace nsoftware.Sys.Internal.Public

/*
 * Mirror of CERT_TRUST_STATUS: two bit sets, error flags and informational flags, from chain
 * building.
 */
using System;
using Microsoft.Win32;
using System.Runtime.InteropServices;
namespace nsoftware.Sys.Internal.Public
{
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	internal struct CERT_TRUST_STATUS
	{
		public Int32 dwErrorStatus;
		public Int32 dwInfoStatus;
	}
} // end of namespace nsoftware.Sys.Internal.Public

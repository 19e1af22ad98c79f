/*
 * Mirror of CERT_CHAIN_POLICY_STATUS, filled by a native chain policy check: dwError holds the
 * result code, and the two indices locate the offending chain and element.
 */
using System;
using System.ComponentModel;
using Microsoft.Win32;
using System.Runtime.InteropServices;
namespace nsoftware.Sys.Internal.Public
{
	[EditorBrowsableAttribute(EditorBrowsableState.Never)]
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	internal unsafe struct CERT_CHAIN_POLICY_STATUS
	{
		public int cbSize;
		public UInt32 dwError;
		public UInt32 lChainIndex;
		public UInt32 lElementIndex;
		public void* pvExtraPolicyStatus;
	}
} // end of namespace nsoftware.Sys.Internal.Public

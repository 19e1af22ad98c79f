/*
 * Mirror of the Win32 FILETIME, a 64-bit count of 100-nanosecond intervals split into halves:
 * value = high << 32 | low.
 */
using System;
using System.ComponentModel;
using Microsoft.Win32;
using System.Runtime.InteropServices;
namespace nsoftware.Sys.Internal.Public
{
	[EditorBrowsableAttribute(EditorBrowsableState.Never)]
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	internal struct MYFILETIME
	{
		public UInt32 dwLowDateTime;
		public UInt32 dwHighDateTime;
	}
} // end of namespace nsoftware.Sys.Internal.Public

/*
 * Mirror of CRYPT_BLOB, a byte count and a pointer to unmanaged data; other structures here embed
 * it by value.
 */
using System;
using System.ComponentModel;
using Microsoft.Win32;
using System.Runtime.InteropServices;
namespace nsoftware.Sys.Internal.Public
{
	[EditorBrowsableAttribute(EditorBrowsableState.Never)]
	[StructLayout(LayoutKind.Sequential)]
	internal struct CRYPT_BLOB
	{
		public Int32 cbData;
		public IntPtr pbData;
	}
} // end of namespace nsoftware.Sys.Internal.Public

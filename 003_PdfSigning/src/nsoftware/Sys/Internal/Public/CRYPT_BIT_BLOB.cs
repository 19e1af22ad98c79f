/*
 * Mirror of CRYPT_BIT_BLOB: cbData bytes at pbData, of which the last cUnusedBits bits of the
 * final byte are unused.
 */
using System;
using System.ComponentModel;
using Microsoft.Win32;
using System.Runtime.InteropServices;
namespace nsoftware.Sys.Internal.Public
{
	[EditorBrowsableAttribute(EditorBrowsableState.Never)]
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	internal unsafe struct CRYPT_BIT_BLOB
	{
		public Int32 cbData;
		public byte* pbData;
		public Int32 cUnusedBits;
	}
} // end of namespace nsoftware.Sys.Internal.Public

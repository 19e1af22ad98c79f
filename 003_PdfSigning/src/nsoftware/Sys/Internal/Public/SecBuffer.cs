/*
 * Mirror of the SSPI SecBuffer: a byte count, a buffer type code and a pointer to the data.
 */
using System;
using System.ComponentModel;
using Microsoft.Win32;
using System.Runtime.InteropServices;
namespace nsoftware.Sys.Internal.Public
{
	[EditorBrowsableAttribute(EditorBrowsableState.Never)]
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	internal unsafe struct SecBuffer
	{
		public Int32 cbBuffer;
		public UInt32 BufferType;
		public byte* pvBuffer;
	}
} // end of namespace nsoftware.Sys.Internal.Public

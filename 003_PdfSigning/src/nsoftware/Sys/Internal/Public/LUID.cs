/*
 * Mirror of the native LUID, a 64-bit locally unique identifier split into low and high 32-bit
 * halves.
 */
using System;
using System.ComponentModel;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
namespace nsoftware.Sys.Internal.Public
{
	[EditorBrowsableAttribute(EditorBrowsableState.Never)]
	[StructLayout(LayoutKind.Sequential)]
	internal struct LUID
	{
		private Int32 LowPart;
		private Int32 HighPart;
	}
} // end of namespace nsoftware.Sys.Internal.Public

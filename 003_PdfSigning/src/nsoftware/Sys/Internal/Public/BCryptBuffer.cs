/*
 * Mirror of the CNG BCryptBuffer, one typed buffer whose byte count is cbBuffer and whose data
 * sits at pvBuffer.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.ComponentModel;
namespace nsoftware.Sys.Internal.Public
{
	[EditorBrowsable(EditorBrowsableState.Never)]
	[StructLayout(LayoutKind.Sequential)]
	internal struct BCryptBuffer
	{
		public UInt32 cbBuffer;
		public UInt32 BufferType;
		public IntPtr pvBuffer;
	}
} // end of namespace nsoftware.Sys.Internal.Public

/*
 * Mirror of NCryptBufferDesc: a version and a count of BCryptBuffer entries in the array that
 * pBuffers points to.
 */
using System;
using System.ComponentModel;
using Microsoft.Win32;
using System.Runtime.InteropServices;
namespace nsoftware.Sys.Internal.Public
{
	[EditorBrowsableAttribute(EditorBrowsableState.Never)]
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	internal unsafe struct NCryptBufferDesc
	{
		public UInt32 ulVersion;
		public UInt32 cBuffers;
		public BCryptBuffer* pBuffers;
	}
} // end of namespace nsoftware.Sys.Internal.Public

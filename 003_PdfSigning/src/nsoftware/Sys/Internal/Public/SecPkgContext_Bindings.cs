/*
 * Mirror of SecPkgContext_Bindings: the byte length of a channel bindings block and a pointer to
 * that block.
 */
using System;
using System.ComponentModel;
using Microsoft.Win32;
using System.Runtime.InteropServices;
namespace nsoftware.Sys.Internal.Public
{
	[EditorBrowsableAttribute(EditorBrowsableState.Never)]
	[StructLayout(LayoutKind.Sequential)]
	internal unsafe struct SecPkgContext_Bindings
	{
		public UInt32 BindingsLength;
		public SEC_CHANNEL_BINDINGS* Bindings;
	}
} // end of namespace nsoftware.Sys.Internal.Public

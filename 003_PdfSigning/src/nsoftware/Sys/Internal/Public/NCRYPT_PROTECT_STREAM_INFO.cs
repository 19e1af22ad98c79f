/*
 * Mirror of NCRYPT_PROTECT_STREAM_INFO: a delegate marshaled as the stream output callback, plus
 * the context pointer handed back to it.
 */
using System;
using System.ComponentModel;
using Microsoft.Win32;
using System.Runtime.InteropServices;
namespace nsoftware.Sys.Internal.Public
{
	[EditorBrowsableAttribute(EditorBrowsableState.Never)]
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	internal struct NCRYPT_PROTECT_STREAM_INFO
	{
		public WinSSL.PFNCryptStreamOutputCallbackDelegate pfnStreamOutput;
		public IntPtr pvCallbackCtxt;
	}
} // end of namespace nsoftware.Sys.Internal.Public

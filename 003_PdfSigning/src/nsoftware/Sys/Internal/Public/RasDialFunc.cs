/*
 * Delegate type for a native RAS dial progress callback, called with stdcall and passed the
 * message, connection state and error code.
 */
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.ComponentModel;
namespace nsoftware.Sys.Internal.Public
{
	[EditorBrowsable(EditorBrowsableState.Never)]
	[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
	internal delegate void RasDialFunc(int unMsg, int rasconnstate, int dwError);
} // end of namespace nsoftware.Sys.Internal.Public

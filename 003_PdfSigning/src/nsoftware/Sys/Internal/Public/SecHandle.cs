using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
namespace nsoftware.Sys.Internal.Public
{
	/// <summary>
	/// The SSPI credential or context handle (CredHandle, CtxtHandle). It is a class so that a null
	/// reference marshals as a null handle pointer, and a new instance as an empty handle that the
	/// provider fills in.
	/// </summary>
	[EditorBrowsableAttribute(EditorBrowsableState.Never)]
	[StructLayout(LayoutKind.Sequential)]
	internal class SecHandle
	{
		public IntPtr dwLower;
		public IntPtr dwUpper;
	}
} // end of namespace nsoftware.Sys.Internal.Public

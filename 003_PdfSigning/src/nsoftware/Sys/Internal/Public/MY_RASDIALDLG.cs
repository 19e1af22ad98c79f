using System;
using System.ComponentModel;
using Microsoft.Win32;
using System.Runtime.InteropServices;
namespace nsoftware.Sys.Internal.Public
{
	/// <summary>
	/// Field order follows the native declaration above, and dwSize must hold this struct's
	/// marshaled size before use.
	/// </summary>
	[EditorBrowsableAttribute(EditorBrowsableState.Never)]
	[StructLayout(LayoutKind.Sequential, Pack = 4)]
	internal struct MY_RASDIALDLG
	{
		// MY_RASDIALDLG
		// struct tagRASDIALDLG {
		//      DWORD dwSize;
		//      HWND hwndOwner;
		//      DWORD dwFlags;
		//      LONG xDlg;
		//      LONG yDlg;
		//      DWORD dwSubEntry;
		//      DWORD dwError;
		//      ULONG_PTR reserved;
		//      ULONG_PTR reserved2;
		public int dwSize;
		public IntPtr hwndOwnder;
		public int dwFlags;
		public int xDlg;
		public int yDlg;
		public int dwSubEntry;
		public int dwError;
		/// <summary>
		/// IntPtr keeps the reserved fields pointer-sized, matching the native ULONG_PTR.
		/// </summary>
		public IntPtr reserved1;
		public IntPtr reserved2;
	}
} // end of namespace nsoftware.Sys.Internal.Public

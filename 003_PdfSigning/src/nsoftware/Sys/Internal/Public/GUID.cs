/*
 * Mirror of the native GUID layout: a 32-bit field and two 16-bit fields followed by the trailing
 * GUIDData block.
 */
using System;
using System.ComponentModel;
using Microsoft.Win32;
using System.Runtime.InteropServices;
namespace nsoftware.Sys.Internal.Public
{
	[EditorBrowsableAttribute(EditorBrowsableState.Never)]
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	internal struct GUID
	{
		public Int32 Data1;
		public Int16 Data2;
		public Int16 Data3;
		public GUIDData Data8;
	}
} // end of namespace nsoftware.Sys.Internal.Public

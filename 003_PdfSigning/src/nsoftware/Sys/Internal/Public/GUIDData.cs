using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
namespace nsoftware.Sys.Internal.Public
{
	/// <summary>
	/// The last eight bytes of a GUID (Data4), held inline.
	/// </summary>
	[EditorBrowsableAttribute(EditorBrowsableState.Never)]
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	internal unsafe struct GUIDData
	{
		public fixed byte Data4[8];
	}
} // end of namespace nsoftware.Sys.Internal.Public

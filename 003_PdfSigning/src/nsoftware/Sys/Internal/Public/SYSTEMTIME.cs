using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
namespace nsoftware.Sys.Internal.Public
{
	/// <summary>
	/// The Win32 SYSTEMTIME: eight 16-bit fields, month 1 to 12 and day of week 0 (Sunday) to 6.
	/// </summary>
	[EditorBrowsableAttribute(EditorBrowsableState.Never)]
	[StructLayout(LayoutKind.Sequential)]
	internal struct SYSTEMTIME
	{
		public Int16 wYear;
		public Int16 wMonth;
		public Int16 wDayOfWeek;
		public Int16 wDay;
		public Int16 wHour;
		public Int16 wMinute;
		public Int16 wSecond;
		public Int16 wMilliseconds;
	}
} // end of namespace nsoftware.Sys.Internal.Public

/*
 * Wraps Win32 kernel calls for time conversion, memory moves, error text and OS version checks. At
 * call time each wrapper picks the kernel32 import or the Windows CE coredll import by testing
 * Environment.OSVersion.Platform, and throws SystemException on any other platform. FormatFileTime
 * chains ToLocalFileTime and ToSystemTime, then formats the fields through MonthAbbreviations.
 * FileTimeToDateTime skips the local step and builds a UTC DateTime. The version queries fill an
 * OsVersionInfo whose StructSize must be set first, and PackTwoWords builds on GetVersionNumbers.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

using nsoftware.Sys.Internal.Public;

namespace Apple.NativeInterop {
	/// <summary>
	/// (Internal Use Only) Platform info and functions.
	/// </summary>
	/// <remarks>
	/// This class is provided for internal use only and should not be used
	/// directly by applications.
	/// </remarks>
	[EditorBrowsable(EditorBrowsableState.Never)]
	internal partial class KernelNativeMethods {
		// system library paths
		#region Platform constants

		private const string Kernel32Library = "kernel32.dll";
		/// <summary>
		/// The Windows CE imports bind to this library, and P/Invoke only loads it when a WinCE
		/// branch actually calls one of them.
		/// </summary>
		private const string CoreDllLibrary = "coredll.dll";

		#endregion

		// bit constants
		#region Value constants

		private const int FormatMessageAllocateBuffer	= 0x00000100;	// 256
		/// <summary>
		/// These flags are OR-ed together; GetLastErrorMessage combines AllocateBuffer,
		/// IgnoreInserts and FromSystem into 0x1300, which is 4864.
		/// </summary>
		private const int FormatMessageIgnoreInserts	= 0x00000200;	// 512
		private const int FormatMessageFromString		= 0x00000400;	// 1024
		private const int FormatMessageFromHModule		= 0x00000800;	// 2048
		private const int FormatMessageFromSystem		= 0x00001000;	// 4096
		private const int FormatMessageArgumentArray	= 0x00002000;	// 8192
		private const int FormatMessageMaxWidthMask		= 0x000000ff;	// 255

		#endregion

		/// <summary>
		/// The wrappers in this class test PlatformID rather than these byte codes.
		/// </summary>
		internal const byte PlatformWin32Windows	= 0x01;
		internal const byte PlatformWin32Nt			= 0x02;
		internal const byte PlatformWinCE			= 0x03;

		#region Unmanaged function imports

		/// <summary>
		/// A module handle from LoadLibrary is zero on failure, functions are looked up by name
		/// through GetProcAddress, and the module stays loaded until its handle is passed to
		/// FreeLibrary.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("kernel32.dll")]
		public static extern IntPtr LoadLibrary(string lpLibFileName);
		[System.Runtime.InteropServices.DllImport("kernel32.dll")]
		public static extern IntPtr GetProcAddress(IntPtr hModule, string procName);
		[System.Runtime.InteropServices.DllImport("kernel32.dll")]
		public static extern bool FreeLibrary(IntPtr hModule);

		/// <summary>
		/// Each Nt import binds to kernel32 and each Ce import of the same entry point binds to
		/// coredll; callers go through the wrappers under Platform mapping, which choose one of the
		/// pair.
		/// </summary>
		[DllImport (Kernel32Library, EntryPoint="RtlMoveMemory")]
		private extern unsafe static int RtlMoveMemoryNt(byte *pDest, byte *pSrc, int sz); 
		[DllImport (Kernel32Library, EntryPoint="FileTimeToLocalFileTime")]
		private extern unsafe static bool FileTimeToLocalFileTimeNt (MYFILETIME *pFILETIME, MYFILETIME *pRet);
		[DllImport (CoreDllLibrary, EntryPoint="FileTimeToLocalFileTime")]
		private extern unsafe static bool FileTimeToLocalFileTimeCe (MYFILETIME *pFILETIME, MYFILETIME *pRet);
		[DllImport (Kernel32Library, EntryPoint="FileTimeToSystemTime")]
		private extern unsafe static bool FileTimeToSystemTimeNt (MYFILETIME *pFILETIME, SYSTEMTIME *pSystemTime);
		[DllImport (CoreDllLibrary, EntryPoint="FileTimeToSystemTime")]
		private extern unsafe static bool FileTimeToSystemTimeCe (MYFILETIME *pFILETIME, SYSTEMTIME *pSystemTime);
		[DllImport (Kernel32Library, EntryPoint="GetSystemTime")]
		private extern static bool GetSystemTimeNt(ref SYSTEMTIME pSystemTime);
		[DllImport (CoreDllLibrary, EntryPoint="GetSystemTime")]
		private extern static bool GetSystemTimeCe(ref SYSTEMTIME pSystemTime);
		[DllImport (Kernel32Library, EntryPoint="SystemTimeToFileTime")]
		private extern static bool SystemTimeToFileTimeNt (ref SYSTEMTIME pSystemTime, ref MYFILETIME pFileTime);
		[DllImport (CoreDllLibrary, EntryPoint="SystemTimeToFileTime")]
		private extern static bool SystemTimeToFileTimeCe (ref SYSTEMTIME pSystemTime, ref MYFILETIME pFileTime);
		[DllImport (Kernel32Library, EntryPoint="GetLastError")]
		private extern static int GetLastErrorNt ();
		[DllImport (CoreDllLibrary, EntryPoint="GetLastError")]
		private extern static int GetLastErrorCe ();
		/// <summary>
		/// CharSet.Auto lets the marshaller pick the ANSI or wide FormatMessage export and the
		/// matching string conversion for the ref buffer.
		/// </summary>
		[DllImport (Kernel32Library, CharSet=CharSet.Auto,  EntryPoint="FormatMessage")]
		private extern static int FormatMessageNt (int flags, IntPtr source, int messageId, int languageID, ref string buffer, int len, IntPtr args);
		[DllImport (CoreDllLibrary, CharSet=CharSet.Auto, EntryPoint="FormatMessage")]
		private extern static int FormatMessageCe (int flags, IntPtr source, int messageId, int languageID, ref string buffer, int len, IntPtr args);
		/// <summary>
		/// The caller must set OsVersionInfo.StructSize before the call, because the function uses
		/// it to tell which structure version it was given.
		/// </summary>
		[DllImport(Kernel32Library, CharSet=CharSet.Auto)]
		internal static extern bool GetVersionEx (ref OsVersionInfo pVerInfo);
		/// <summary>
		/// Reports whether a 32-bit process runs under WOW64 on a 64-bit system; only
		/// Is64BitOperatingSystem calls it.
		/// </summary>
		[DllImport("kernel32.dll")]
		private extern static bool IsWow64Process([In] IntPtr hProcess, out bool lpSystemInfo);
		/// <summary>
		/// Returns an NTSTATUS, where 0 means success, rather than a bool.
		/// </summary>
		[DllImport("ntdll.dll", CharSet=CharSet.Unicode)]
		private extern static int RtlGetVersion(ref OsVersionInfo versionInfo);
		#endregion

		#region Utility Functions

		/// <summary>
		/// Returns the file time, converted to local time, formatted with the given format string.
		/// </summary>
		/// <remarks>
		/// The format arguments are, in order: day, abbreviated month name, year,
		/// hour, minute and second. An empty string is returned if the conversion fails.
		/// </remarks>
		/// <param name="fileTime">The file time to format.</param>
		/// <param name="format">The composite format string.</param>
		internal static unsafe string FormatFileTime(MYFILETIME fileTime, string format) {
			SYSTEMTIME st;
			MYFILETIME localTime;

			// The UTC file time is shifted to local time first and only then split into calendar
			// fields; if either step fails, format is never applied.
			if(!ToLocalFileTime(&fileTime, &localTime)) {
				return "";
			}
			if(!ToSystemTime(&localTime, &st)) {
				return "";
			}
			// MonthAbbreviations has an empty entry at index 0, so a wMonth of 1 to 12 indexes it
			// directly; a wMonth of 3, for example, reads "Mar".
			return String.Format(format, st.wDay, MonthAbbreviations[(int)st.wMonth], st.wYear, st.wHour, st.wMinute, st.wSecond);
		}

		/// <summary>
		/// Returns the MYFILETIME converted to a .NET DateTime.
		/// </summary>
		internal static unsafe DateTime FileTimeToDateTime(MYFILETIME fileTime) {
			SYSTEMTIME st;

			if(!ToSystemTime(&fileTime, &st)) {
				// DateTime.MinValue stands for a failed conversion, so callers detect failure by
				// comparing against it, not by catching an exception.
				return DateTime.MinValue;
			}
			else {
				// No zone shift is applied, so the fields stay in the file time's own zone, which
				// the result labels as UTC. Milliseconds are dropped because wMilliseconds is
				// never passed.
				return new DateTime(st.wYear, st.wMonth, st.wDay, st.wHour, st.wMinute, st.wSecond, DateTimeKind.Utc);
			}
		}

		#endregion

		// array of abbreviated month names
		private static string[] MonthAbbreviations =  {"", "Jan", "Feb", "Mar", "Apr", "May", "Jun",
			                                 "Jul", "Aug", "Sep", "Oct", "Nov", "Dec"};

		// platform mapped functions
		#region Platform mapping

		internal static unsafe int MoveMemory(byte *destination, byte *source, int count) {
			// Both pointers must be valid for count bytes. On Windows CE the copy runs here as a
			// forward byte loop and returns 0, and a count of zero or less copies nothing.
			if(Environment.OSVersion.Platform == PlatformID.Win32NT) {
				return RtlMoveMemoryNt(destination, source, count);
			}
			else if(Environment.OSVersion.Platform == PlatformID.WinCE) {
				for (int i = 0; i < count; i++) {
					destination[i] = source[i];
				}
				return 0;
			}
			else {
				throw new System.SystemException(String.Format("RtlMoveMemory not supported on current operating system ({0}).", Environment.OSVersion.ToString()));
			}
		}

		/// <summary>
		/// Both pointers must refer to live values, such as the fixed locals in FormatFileTime; the
		/// bool returned is the native call's success flag.
		/// </summary>
		internal unsafe static bool ToLocalFileTime(MYFILETIME *fileTime, MYFILETIME *localTime) {
			if(Environment.OSVersion.Platform == PlatformID.Win32NT) {
				return FileTimeToLocalFileTimeNt(fileTime, localTime);
			}
			else if(Environment.OSVersion.Platform == PlatformID.WinCE) {
				return FileTimeToLocalFileTimeCe(fileTime, localTime);
			}
			else {
				throw new System.SystemException(String.Format("FileTimeToLocalFileTime not supported on current operating system ({0}).", Environment.OSVersion.ToString()));
			}
		}

		/// <summary>
		/// Splits a file time into calendar fields without any zone shift; FormatFileTime calls it
		/// after ToLocalFileTime.
		/// </summary>
		internal unsafe static bool ToSystemTime(MYFILETIME *fileTime, SYSTEMTIME *systemTime) {
			if(Environment.OSVersion.Platform == PlatformID.Win32NT) {
				return FileTimeToSystemTimeNt(fileTime, systemTime);
			}
			else if(Environment.OSVersion.Platform == PlatformID.WinCE) {
				return FileTimeToSystemTimeCe(fileTime, systemTime);
			}
			else {
				throw new System.SystemException(String.Format("FileTimeToSystemTime not supported on current operating system ({0}).", Environment.OSVersion.ToString()));
			}
		}

		/// <summary>
		/// Fills the caller's structure in place with the current UTC time.
		/// </summary>
		internal static bool CurrentSystemTime(ref SYSTEMTIME systemTime) {
			if(Environment.OSVersion.Platform == PlatformID.Win32NT) {
				return GetSystemTimeNt(ref systemTime);
			}
			else if(Environment.OSVersion.Platform == PlatformID.WinCE) {
				return GetSystemTimeCe(ref systemTime);
			}
			else {
				throw new System.SystemException(String.Format("GetSystemTime not supported on current operating system ({0}).", Environment.OSVersion.ToString()));
			}
		}

		/// <summary>
		/// Does the reverse of ToSystemTime, combining the fields of systemTime into fileTime; an
		/// out-of-range field makes the native call report false.
		/// </summary>
		internal static bool ConvertToFileTime(ref SYSTEMTIME systemTime, ref MYFILETIME fileTime) {
			if(Environment.OSVersion.Platform == PlatformID.Win32NT) {
				return SystemTimeToFileTimeNt(ref systemTime, ref fileTime);
			}
			else if(Environment.OSVersion.Platform == PlatformID.WinCE) {
				return SystemTimeToFileTimeCe(ref systemTime, ref fileTime);
			}
			else {
				throw new System.SystemException(String.Format("SystemTimeToFileTime not supported on current operating system ({0}).", Environment.OSVersion.ToString()));
			}
		}

		/// <summary>
		/// Call this right after the failing native call, because a later call on the same thread
		/// can overwrite the value.
		/// </summary>
		internal static int GetLastErrorCode() {
			if(Environment.OSVersion.Platform == PlatformID.Win32NT) {
				return GetLastErrorNt();
			}
			else if(Environment.OSVersion.Platform == PlatformID.WinCE) {
				return GetLastErrorCe();
			}
			else {
				throw new System.SystemException(String.Format("GetLastError not supported on current operating system ({0}).", Environment.OSVersion.ToString()));
			}
		}

		private static int FormatMessageText(int flags, IntPtr source, int messageId, int languageId, ref string buffer,
			int length, IntPtr arguments) {
			if(Environment.OSVersion.Platform == PlatformID.Win32NT) {
				return FormatMessageNt(flags, source, messageId, languageId, ref buffer, length, arguments);
			}
			else if(Environment.OSVersion.Platform == PlatformID.WinCE) {
				return FormatMessageCe(flags, source, messageId, languageId, ref buffer, length, arguments);
			}
			else {
				throw new System.SystemException(String.Format("FormatMessage not supported on current operating system ({0}).", Environment.OSVersion.ToString()));
			}
		}

		#endregion

		// platform-independent functions

		internal static string GetLastErrorMessage() {
			// Language 0 lets the system pick the language for the message text.
			int flags = FormatMessageAllocateBuffer | FormatMessageIgnoreInserts | FormatMessageFromSystem;
			string buf = "";
			// The error code is read inline as an argument, so nothing else runs between reading
			// it and looking up the message; the returned character count is discarded, and buf is
			// returned as marshalled.
			FormatMessageText(flags, System.IntPtr.Zero, GetLastErrorCode(), 0, ref buf, 0, System.IntPtr.Zero);
			return buf;
		}

		/// <remarks>
		/// For internal use.
		/// </remarks>
		internal static bool IsServerOperatingSystem() {
			if(Environment.OSVersion.Platform == PlatformID.Win32NT) {
				OsVersionInfo v;
				v = new OsVersionInfo();
				// The structure size has to be in place before GetVersionEx runs, otherwise the
				// call rejects the structure.
				v.StructSize = Marshal.SizeOf(typeof(OsVersionInfo));
				bool r = GetVersionEx (ref v);
				// ProductType 1 marks a workstation, so any other value counts as a server, and so
				// does a failed GetVersionEx; a ProductType of 3, for example, returns true.
				return ((r == false) || (v.ProductType != 0x0001));
			}
			else {
				throw new System.SystemException(String.Format("FormatMessage not supported on current operating system ({0}).", Environment.OSVersion.ToString()));
			}
		}

		/// <summary>
		/// Packs the first two values into the high and low words of an integer.
		/// </summary>
		internal static int PackTwoWords() {
			int[] info = GetVersionNumbers();
			// Major goes into the high 16 bits and minor into the low 16. Version 6.1 gives (6 <<
			// 16) | 1 = 0x00060001, or 393217, and version 10.0 gives 0x000A0000.
			return (info[0] << 16) | (info[1] & 0xffff);
		}


		/// <summary>
		/// The running Windows version as major, minor, build and service pack major numbers, read
		/// with RtlGetVersion, which reports the real version whatever the application manifest says.
		/// </summary>
		internal static int[] GetVersionNumbers() {
			// The check throws before any native call, so ntdll is only reached on Win32NT.
			if(Environment.OSVersion.Platform != PlatformID.Win32NT) {
				throw new System.SystemException(String.Format("RtlGetVersion not supported on current operating system ({0}).", Environment.OSVersion.ToString()));
			}
			OsVersionInfo v = new OsVersionInfo();
			v.StructSize = Marshal.SizeOf(typeof(OsVersionInfo));
			int status = RtlGetVersion(ref v);
			// Any nonzero NTSTATUS becomes an exception that shows the status as eight hex digits.
			if (status != 0) {
				throw new System.SystemException(String.Format("RtlGetVersion failed (0x{0:X8}).", status));
			}
			// The array always holds four entries in this order, with the service pack major
			// widened from short.
			return new int[] { v.MajorVersion, v.MinorVersion, v.BuildNumber, v.ServicePackMajor };
		}

		/// <summary>
		/// Returns true if this is a 64 bit operating system.
		/// </summary>
		internal static bool Is64BitOperatingSystem() {      
			// A pointer size of 8 means a 64-bit process, which can only run on a 64-bit OS, so no
			// native call is needed.
			if (IntPtr.Size == 8) {
				return true;
			}
			// IsWow64Process is tried only on version 5.1 or later, such as 5.1, 5.2 or any 6.x
			// and above; older versions return false without the call.
			if ((Environment.OSVersion.Version.Major == 5 && Environment.OSVersion.Version.Minor >= 1)
				|| Environment.OSVersion.Version.Major >= 6) {
				// The Process object is disposed as soon as its handle has been used.
				using (System.Diagnostics.Process p = System.Diagnostics.Process.GetCurrentProcess())
				{
					bool retVal;
					// A failed call counts as not 64-bit; otherwise retVal is true only when this
					// 32-bit process runs under WOW64.
					if (!IsWow64Process(p.Handle, out retVal))
					{
						return false;
					}
					return retVal;
				}
			}
			return false;
		}

		// platform-specific structures

		/// <remarks>
		/// For internal use.
		/// </remarks>
		[StructLayout (LayoutKind.Sequential, CharSet=CharSet.Auto)]
		internal struct OsVersionInfo {
			/// <summary>
			/// Field order and sizes follow the Win32 extended version structure, ending with the
			/// byte-wide ProductType and Reserved; StructSize must hold Marshal.SizeOf of this
			/// type.
			/// </summary>
			public int StructSize;
			public int MajorVersion;
			public int MinorVersion;
			public int BuildNumber;
			public int PlatformId;
			/// <summary>
			/// CsdVersion is a fixed inline buffer of 128 characters, so the marshalled size
			/// depends on the character width that CharSet.Auto selects.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst=128)]
			public string CsdVersion;
			public short ServicePackMajor; 
			public short ServicePackMinor; 
			public short SuiteMask;
			/// <summary>
			/// A value of 1 means workstation, which is the value IsServerOperatingSystem tests
			/// for.
			/// </summary>
			public byte ProductType;
			public byte Reserved;
		}

		[StructLayout (LayoutKind.Sequential, CharSet=CharSet.Auto)]
			internal struct SystemVersionInfo {
			/// <summary>
			/// A flat version record that holds the service pack as one int plus an inline
			/// 128-character CSD string; OsVersionCallback receives it by reference.
			/// </summary>
			public int MajorVersion;
			public int MinorVersion;
			public int BuildNumber;
			public int PlatformId;
			public int ServicePackVersion;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst=128)]
			public string CsdVersion;
		}

		/// <summary>
		/// A stdcall delegate type for native code that fills a SystemVersionInfo and returns an
		/// int.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		private delegate int OsVersionCallback(ref SystemVersionInfo osv);
	}
}

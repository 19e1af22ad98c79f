using System.ComponentModel;
using Apple.NativeInterop;

namespace nsoftware.Sys.Internal.Public
{
	/// <summary>
	/// A class for communication with Rtl.dll.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	internal class RtlLib {
		
		/// <summary>
		/// Adds more detail to the error message just thrown.  Intended to be called from within a catch block.
		/// </summary>
		/// <returns>A message reflecting the cause of the last error.</returns>
		public static string FormatLastError() {
			return KernelNativeMethods.GetLastErrorMessage();
		}

		/// <summary>
		/// Gets the error code for the last error.
		/// </summary>
		/// <returns>The error code for the last error.</returns>
		public static int GetLastError() {
			return KernelNativeMethods.GetLastErrorCode();
		}

		/// <summary>
		/// Gets the system time in format of SYSTEMTIME.
		/// </summary>
		/// <param name="lpSystemTime">A pointer to SYSTEMTIME</param>
		public static bool GetSystemTime(ref SYSTEMTIME lpSystemTime) {
			return KernelNativeMethods.CurrentSystemTime(ref lpSystemTime);
		}

		/// <summary>
		/// Converts a system time to file time format.
		/// </summary>
		/// <param name="lpSystemTime">A pointer to SYSTEMTIME</param>
		/// <param name="lpFileTime">A pointer to MYFILETIME</param>
		public static bool SystemTimeToFileTime(ref SYSTEMTIME lpSystemTime, ref MYFILETIME lpFileTime) {
			return KernelNativeMethods.ConvertToFileTime(ref lpSystemTime,ref lpFileTime);
		}
		
		/// <summary>
		/// The helper name says it packs two words into the returned int.
		/// </summary>
		public static int GetWin32NTVersion() {
			return KernelNativeMethods.PackTwoWords();
		}

		/// <summary>
		/// Returns the version parts as an array, for callers that need more than the packed int.
		/// </summary>
		public static int[] GetWin32NTVersionEx() {
			return KernelNativeMethods.GetVersionNumbers();
		}

		public static bool IsServerOS() {
			return KernelNativeMethods.IsServerOperatingSystem();
		}
	}
}

/*
 * Wraps Win32 local memory, high-resolution counters, thread error codes, system message text and
 * the qWAVE QoS API, picking the kernel32 or Windows CE coredll import from
 * Environment.OSVersion.Platform. The QoS wrappers accept only Windows NT at major version 6 or
 * later and throw on anything else. ApplySocketQos drives them in a fixed order: create the QoS
 * handle once, detach the old socket's flow, attach the new socket, then optionally set a DSCP
 * value. The handle and the flow id live in ref variables that the caller keeps between calls.
 * Memory from AllocHLocal or CopyBytesToUnmanaged goes back through FreeHLocal, and
 * NativeUnicodeString pairs a UNICODE_STRING layout with an HGlobal buffer that it frees on
 * Dispose.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using nsoftware.Sys.Internal.Public;

namespace Apple.NativeInterop {
	/// <summary>
	/// (Internal Use Only) Platform-specific internal utility functions.
	/// </summary>
	/// <remarks>
	/// This class is provided for internal use only and should not be used
	/// directly by applications.
	/// </remarks>
[EditorBrowsable(EditorBrowsableState.Never)]
	internal sealed class QosNativeMethods {		

		// system library paths
		private const string Kernel32Library = "Kernel32.dll";
		/// <summary>
		/// The Ce imports bind to this library, and P/Invoke only loads it when a WinCE branch
		/// runs.
		/// </summary>
		private const string CoreDllLibrary = "coredll.dll";
		private const string User32Library = "user32.dll";
		/// <summary>
		/// QWave is only called after the version check in each QoS wrapper has passed.
		/// </summary>
		private const string QWaveLibrary = "qwave.dll";

		// common constants
		#region Value constants

		private const int LocalMemFixed = 0x00000000;
		private const int LocalMemMoveable = 0x00000002;

		/// <summary>
		/// AllocHLocal passes only LocalMemZeroInit; combined with the zero fixed flag, this gives
		/// zeroed memory whose handle is a direct pointer.
		/// </summary>
		private const int LocalMemZeroInit	= 0x00000040;
		private const int LocalMemPtr	= 0x00000040;
		private const int FormatMessageAllocateBuffer	= 0x00000100;
		private const int FormatMessageIgnoreInserts	= 0x00000200;
		private const int FormatMessageFromString	= 0x00000400;
		private const int FormatMessageFromHModule	= 0x00000800;
		private const int FormatMessageFromSystem	= 0x00001000;
		private const int FormatMessageArgumentArray	= 0x00002000;
		private const int FormatMessageMaxWidthMask	= 0x000000ff;

		#endregion

		// common DllImports
		#region Unmanaged function imports

		[DllImport (Kernel32Library, EntryPoint="LocalAlloc")]
		private  extern static IntPtr LocalAllocNt (int flags, int bytes);
		[DllImport (CoreDllLibrary, EntryPoint="LocalAlloc")]
		private extern static IntPtr LocalAllocCe (int flags, int bytes);

		[DllImport (Kernel32Library, EntryPoint="LocalFree")]
		private  extern static IntPtr LocalFreeNt (IntPtr p);
		[DllImport (CoreDllLibrary, EntryPoint="LocalFree")]
		private extern static IntPtr LocalFreeCe (IntPtr p);

		[DllImport (Kernel32Library, EntryPoint="QueryPerformanceCounter")]
		private extern static bool QueryPerformanceCounterNt (ref long v);
		[DllImport (CoreDllLibrary, EntryPoint="QueryPerformanceCounter")]
		private extern static bool QueryPerformanceCounterCe (ref long v);

		[DllImport (Kernel32Library, EntryPoint="QueryPerformanceFrequency")]
		private extern static bool QueryPerformanceFrequencyNt (ref long v);
		[DllImport (CoreDllLibrary, EntryPoint="QueryPerformanceFrequency")]
		private extern static bool QueryPerformanceFrequencyCe (ref long v);

		[DllImport (Kernel32Library, EntryPoint="GetLastError")]
		private extern static int GetLastErrorNt ();
		[DllImport (CoreDllLibrary, EntryPoint="GetLastError")]
		private extern static int GetLastErrorCe ();
		[DllImport (Kernel32Library, EntryPoint="SetLastError")]
		private extern static void SetLastErrorNt (int err);
		[DllImport (CoreDllLibrary, EntryPoint="SetLastError")]
		private extern static void SetLastErrorCe (int err);

		[DllImport (Kernel32Library, CharSet=CharSet.Auto, EntryPoint="FormatMessage")]
		private extern static int FormatMessageNt (int flags, IntPtr source, int messageId, int languageID,
										ref string buffer, int len, IntPtr args);
		[DllImport (CoreDllLibrary, CharSet=CharSet.Auto, EntryPoint="FormatMessage")]
		private extern static int FormatMessageCe (int flags, IntPtr source, int messageId, int languageID,
			ref string buffer, int len, IntPtr args);

		/// <summary>
		/// These QoS imports report success as a bool; the wrappers below add the platform and
		/// version check in front of them.
		/// </summary>
		[DllImport (QWaveLibrary, CharSet=CharSet.Auto, EntryPoint="QOSCreateHandle")]
		private extern static bool QOSCreateHandle (ref QosVersion qv, ref IntPtr handle);
		[DllImport (QWaveLibrary, CharSet=CharSet.Auto, EntryPoint="QOSCloseHandle")]
		private extern static bool QOSCloseHandle (IntPtr handle);
		/// <summary>
		/// destAddr takes the raw socket address bytes, which AddSocketToFlow copies out of a
		/// SocketAddress.
		/// </summary>
		[DllImport (QWaveLibrary, CharSet=CharSet.Auto, EntryPoint="QOSAddSocketToFlow")]
		private extern static bool QOSAddSocketToFlow (IntPtr handle, IntPtr socket, byte[] destAddr,
					short serviceType, int flags, ref int id);
		[DllImport (QWaveLibrary, CharSet=CharSet.Auto, EntryPoint="QOSRemoveSocketFromFlow")]
		private extern static bool QOSRemoveSocketFromFlow (IntPtr handle, IntPtr socket, int id, int flags);
		[DllImport (QWaveLibrary, CharSet=CharSet.Auto, EntryPoint="QOSSetFlow")]
		private extern static bool QOSSetFlow (IntPtr handle, int id, int param, int inSize, byte[] inParam, int outSize, IntPtr outParam);

		/// <summary>
		/// RegisterWindowMessage returns the same message number for the same string and 0 on
		/// failure; PostMessage queues a message without waiting for it to be handled.
		/// </summary>
		[DllImport (User32Library, CharSet=CharSet.Auto)]
		internal extern static int RegisterWindowMessage (string msg);
		[DllImport (User32Library, CharSet=CharSet.Auto)]
		internal extern static bool PostMessage (IntPtr hwnd, int msg, IntPtr param, IntPtr param2);

		#endregion

		#region Wrapper functions
		// common wrappers

		internal static IntPtr AllocHLocal(int size) {
			// A zero handle from either import becomes an exception carrying the last error code,
			// so callers never receive IntPtr.Zero from this method.
			IntPtr h = IntPtr.Zero;

			switch (Environment.OSVersion.Platform) {
				case PlatformID.Win32NT:
					h = LocalAllocNt(LocalMemZeroInit, size);
					break;
				case PlatformID.WinCE:
					h = LocalAllocCe(LocalMemZeroInit, size);
					break;
				default:
					throw new System.SystemException(String.Format("AllocHLocal not supported on current operating system ({0}).", Environment.OSVersion.ToString()));
			}

			if (h == System.IntPtr.Zero) {
				throw new nsoftware.Sys.Internal.Public.CSystemException (GetLastErrorCode());
			}

			return h;
		}

		/// <summary>
		/// Frees memory from AllocHLocal and clears the handle; a zero handle is left alone.
		/// </summary>
		internal static void FreeHLocal(ref IntPtr handle) {
			if (handle == System.IntPtr.Zero) {
				return;
			}
			IntPtr result;
			switch (Environment.OSVersion.Platform) {
				case PlatformID.Win32NT:
					result = LocalFreeNt(handle);
					break;
				case PlatformID.WinCE:
					result = LocalFreeCe(handle);
					break;
				default:
					throw new System.SystemException(String.Format("FreeHLocal not supported on current operating system ({0}).", Environment.OSVersion.ToString()));
			}
			// LocalFree gives the handle back when it fails.
			if (result != System.IntPtr.Zero) {
				throw new nsoftware.Sys.Internal.Public.CSystemException (GetLastErrorCode());
			}
			// Clearing the caller's variable turns a repeated FreeHLocal on it into a no-op
			// instead of a second free.
			handle = System.IntPtr.Zero;
		}

		/// <summary>
		/// Unlike the other wrappers, unsupported platforms get false here rather than an
		/// exception, and GetPerformanceMilliseconds relies on that to fall back to the clock.
		/// </summary>
		internal static bool ReadPerformanceCounter (ref long value) {
			switch (Environment.OSVersion.Platform) {
				case PlatformID.Win32NT:
					return QueryPerformanceCounterNt(ref value);
				case PlatformID.WinCE:
					return QueryPerformanceCounterCe(ref value);
				default:
					return false;
			}
		}

		internal static bool ReadPerformanceFrequency (ref long value) {
			switch (Environment.OSVersion.Platform) {
				case PlatformID.Win32NT:
					return QueryPerformanceFrequencyNt(ref value);
				case PlatformID.WinCE:
					return QueryPerformanceFrequencyCe(ref value);
				default:
					return false;
			}		
		}

		internal static long GetPerformanceMilliseconds() {
			if (Environment.OSVersion.Platform == PlatformID.Win32NT) {
				// on operating systems which do not implement this function,
				// this will always return false:
				long f = 0, c = 0;

				// Counter ticks are divided by ticks per millisecond. With f = 10,000,000 and c =
				// 123,450,000, f / 1000 is 10,000 and the result is 12,345 ms.
				if(ReadPerformanceFrequency(ref f) && ReadPerformanceCounter(ref c)) {
					return c / (f / 1000);
				}
			}
			// DateTime ticks are 100 ns, so dividing by 10,000 gives milliseconds of local time
			// since DateTime.MinValue. This path and the counter path count from different
			// origins, so their values should not be mixed.
			DateTime d = DateTime.Now;
			return d.Ticks / 10000;
		}

		/// <summary>
		/// Read this right after the failing call, because any later native call on this thread may
		/// replace the value.
		/// </summary>
		internal static int GetLastErrorCode() {

			switch (Environment.OSVersion.Platform) {
				case PlatformID.Win32NT:
					return GetLastErrorNt();
				case PlatformID.WinCE:
					return GetLastErrorCe();
				default:
					throw new System.SystemException(String.Format("GetLastError not supported on current operating system ({0}).", Environment.OSVersion.ToString()));
			}
		}

		internal static void SetLastErrorCode(int errorCode) {
			switch (Environment.OSVersion.Platform) {
				case PlatformID.Win32NT:
					SetLastErrorNt(errorCode);
					return;
				case PlatformID.WinCE:
					SetLastErrorCe(errorCode);
					return;
				default:
					throw new System.SystemException(String.Format("SetLastError not supported on current operating system ({0}).", Environment.OSVersion.ToString()));
			}
		}

		/// <summary>
		/// The value is read first, so the error slot is only written when it holds a nonzero code.
		/// </summary>
		internal static void ClearLastError() {
			if (GetLastErrorCode() != 0)
				SetLastErrorCode(0);
		}

		/// <summary>
		/// Passes through the raw FormatMessage result, which is the number of characters written,
		/// or 0 on failure.
		/// </summary>
		internal static int FormatSystemMessage (int flags, IntPtr source, int messageId, int languageId, ref string buffer,
			int length, IntPtr arguments) {

			switch (Environment.OSVersion.Platform) {
				case PlatformID.Win32NT:
					return FormatMessageNt(flags, source, messageId, languageId, ref buffer, length, arguments);
				case PlatformID.WinCE:
					return FormatMessageCe(flags, source, messageId, languageId, ref buffer, length, arguments);
				default:
					throw new System.SystemException(String.Format("FormatMessage not supported on current operating system ({0}).", Environment.OSVersion.ToString()));
			}
		}

		// QWave wrappers

		internal static bool CreateQosHandle (ref QosVersion version, ref IntPtr handle) {
			// Either a major version below 6 or a non-NT platform throws, so qwave.dll is only
			// reached on NT 6 and later; the other QoS wrappers repeat this check.
			if ((Environment.OSVersion.Version.Major < 6) || (Environment.OSVersion.Platform != PlatformID.Win32NT))
				throw new System.SystemException(String.Format("QOSCreateHandle not supported on current operating system ({0}).", Environment.OSVersion.ToString()));

			return QOSCreateHandle(ref version, ref handle);
		}

		internal static bool CloseQosHandle (IntPtr handle) {
			if ((Environment.OSVersion.Version.Major < 6) || (Environment.OSVersion.Platform != PlatformID.Win32NT))
				throw new System.SystemException(String.Format("QOSCloseHandle not supported on current operating system ({0}).", Environment.OSVersion.ToString()));

			return QOSCloseHandle(handle);
		}

		internal static bool AddSocketToFlow (IntPtr qosHandle, Socket socket, SocketAddress address,
			short trafficType, int flags, ref int flowId) {
			if ((Environment.OSVersion.Version.Major < 6) || (Environment.OSVersion.Platform != PlatformID.Win32NT))
				throw new System.SystemException(String.Format("QOSAddSocketToFlow not supported on current operating system ({0}).", Environment.OSVersion.ToString()));

			// SocketAddress exposes its bytes only through its indexer, so they are copied one by
			// one into an array of address.Size bytes.
			byte[] buf = new byte[address.Size];
			for (int i = 0; i < buf.Length; i++)
				buf[i] = address[i];

			// socket.Handle passes the OS socket. The flow id written through ref is the value
			// that RemoveSocketFromFlow and SetFlow need later.
			return QOSAddSocketToFlow(qosHandle, socket.Handle, buf, trafficType, flags, ref flowId);
		}

		internal static bool RemoveSocketFromFlow (IntPtr qosHandle, Socket socket, int flowId, int flags) {
			if ((Environment.OSVersion.Version.Major < 6) || (Environment.OSVersion.Platform != PlatformID.Win32NT))
				throw new System.SystemException(String.Format("QOSRemoveSocketFromFlow not supported on current operating system ({0}).", Environment.OSVersion.ToString()));

			return QOSRemoveSocketFromFlow(qosHandle, socket.Handle, flowId, flags);
		}

		internal static bool SetFlow (IntPtr qosHandle, int flowId, int operation, byte[] data) {
			if ((Environment.OSVersion.Version.Major < 6) || (Environment.OSVersion.Platform != PlatformID.Win32NT))
				throw new System.SystemException(String.Format("QOSSetFlow not supported on current operating system ({0}).", Environment.OSVersion.ToString()));

			// data goes in as the input buffer along with its length; no output is requested, so
			// outSize is 0 and the output pointer is zero.
			return QOSSetFlow(qosHandle, flowId, operation, data.Length, data, 0, System.IntPtr.Zero);
		}

		// miscellaneous internal utility functions

		internal static void SetSocketQos(Socket oldSocket, Socket newSocket, ref IntPtr qosHandle, short trafficType, ref int flowId) {
			// Shorthand with no explicit end point and a DSCP of 0, so the destination comes from
			// newSocket.RemoteEndPoint.
			SetSocketQosForEndPoint(oldSocket, newSocket, null, ref qosHandle, trafficType, ref flowId);
		}

		internal static void SetSocketQosForEndPoint(Socket oldSocket, Socket newSocket, EndPoint endPoint, ref IntPtr qosHandle, short trafficType, ref int flowId) {
			ApplySocketQos(oldSocket, newSocket, endPoint, ref qosHandle, trafficType, ref flowId, 0);
		}

		internal static void ApplySocketQos (Socket oldSocket, Socket newSocket, EndPoint endPoint, ref IntPtr qosHandle, short trafficType,
			ref int flowId, int dscpValue) {
			// With neither a traffic type nor a DSCP value there is nothing to apply, so no handle
			// is created and any existing flow is left as it is.
			if ((trafficType == 0) && (dscpValue == 0))
				return;

			// The handle is created once with version 1.0 and stored in the caller's variable, so
			// later calls reuse it; this method never closes it.
			if (qosHandle == System.IntPtr.Zero) {
				QosVersion qv;
				qv = new QosVersion();
				qv.MajorVersion = 1;
				if (!CreateQosHandle(ref qv, ref qosHandle))
					throw new Exception("Could not initialize the QOS/QWave subsystem (error " + GetLastErrorCode() + ").");
			}

			// The old socket is detached before the new one is added, and flowId is reset to 0, so
			// the add starts from an empty id.
			if ((oldSocket != null) && (flowId != 0)) {
				RemoveSocketFromFlow(qosHandle, oldSocket, flowId, 0);
				flowId = 0;
			}

			if (newSocket != null) {
				// Without endPoint, newSocket must already have a remote end point, because
				// RemoteEndPoint is serialized as the destination.
				if (!AddSocketToFlow(qosHandle, newSocket, endPoint != null ? endPoint.Serialize() : newSocket.RemoteEndPoint.Serialize(), trafficType, 2, ref flowId)) {
					// Resetting flowId before throwing stops a later call from trying to remove a
					// flow that was never added.
					flowId = 0;
					throw new Exception("Could not set QOS parameters on socket (error " + GetLastErrorCode() + ").");
				}

				// Only a positive DSCP value is sent, as the four bytes BitConverter produces for
				// the int in machine byte order; 46 on a little-endian machine becomes 2E 00 00
				// 00.
				if ((dscpValue > 0) && !SetFlow(qosHandle, flowId, 2, BitConverter.GetBytes(dscpValue))) {
					throw new Exception("Could not set QOS DSCP Value on socket (error " + GetLastErrorCode() + ").");
				}
			}
		}

		internal static string GetLastErrorMessage () {
			return FormatErrorMessage(GetLastErrorCode());
		}

		internal static string FormatErrorMessage(int errorCode) {
			int flags = FormatMessageFromSystem | FormatMessageIgnoreInserts | FormatMessageAllocateBuffer;	// FORMAT_MESSAGE_FROM_SYSTEM | FORMAT_MESSAGE_IGNORE_INSERTS | FORMAT_MESSAGE_ALLOCATE_BUFFER
			string msg = "";
			// The returned character count becomes the end index for the trimming below.
			int i = FormatSystemMessage(flags, IntPtr.Zero, errorCode, 0, ref msg, 0, IntPtr.Zero);
			if ((msg != null) && (i > 0)) {
				// Trailing CR and LF are trimmed from the end: "Text.\r\n" with i = 7 stops at i =
				// 5 and gives "Text.", and with errorCode 5 the final result is "Text. (0x5)".
				while ((msg[i - 1] == '\r') || (msg[i - 1] == '\n')) {
					i--;
				}
				msg = msg.Substring(0, i);
			}
			else {
				// A null buffer or a zero count gives "Unknown error.", still followed by the code
				// in hex, so 1234 appears as 0x4D2.
				msg = "Unknown error.";
			}
			return String.Format("{0} (0x{1:X})", msg, errorCode);
		}

		internal static byte[] ReadBytes (IntPtr source, int length) {
			// A zero pointer gives null rather than an empty array; otherwise source must point to
			// at least length readable bytes.
			if (source == IntPtr.Zero)
				return null;
			byte[] buf = new byte[length];
			Marshal.Copy(source, buf, 0, length);
			return buf;
		}

		internal static IntPtr CopyBytesToUnmanaged (byte[] data) {
			return CopyBytesToUnmanagedRange(data, 0, data.Length);
		}

		/// <summary>
		/// A null array returns IntPtr.Zero without allocating. Otherwise count bytes are allocated
		/// through AllocHLocal, filled from data starting at offset, and must later be released
		/// with FreeHLocal.
		/// </summary>
		internal static IntPtr CopyBytesToUnmanagedRange (byte[] data, int offset, int count) {
			if (data == null)
				return IntPtr.Zero;
			IntPtr p = AllocHLocal(count);
			Marshal.Copy(data, offset, p, count);
			return p;
		}

		#endregion

		// qwave structures

		internal struct QosVersion {		// QOS_VERSION
			/// <summary>
			/// ApplySocketQos sets major to 1 and leaves minor at 0.
			/// </summary>
			public ushort MajorVersion;
			public ushort MinorVersion;
		}
	}

	/// <summary>
	/// Represents a Win32 UNICODE_STRING.
	/// </summary>
	internal struct NativeUnicodeString : IDisposable {

		#region Public Fields
		/// <summary>
		/// Length counts bytes without the terminator, and MaximumLength adds the two-byte
		/// terminator that StringToHGlobalUni writes; for "abc", Length is 6 and MaximumLength is
		/// 8.
		/// </summary>
		public ushort Length;
		public ushort MaximumLength;
		public IntPtr Buffer;
		#endregion

		#region Constructors
		public NativeUnicodeString(string s) {
			// A null s throws at s.Length. Both lengths are cast to 16 bits, so they hold true
			// sizes only for strings of up to 32,766 characters.
			Length = (ushort)(s.Length * 2);
			MaximumLength = (ushort)(Length + 2);
			// The unmanaged buffer is owned by this value; copies of the struct share the same
			// pointer, so only one of them may call Dispose.
			Buffer = Marshal.StringToHGlobalUni(s);
		}
		#endregion

		#region IDisposable Members

		public void Dispose() {
			// Releases the buffer allocated in the constructor, once per constructed value.
			Marshal.FreeHGlobal(Buffer);
		}

		#endregion
	}
}

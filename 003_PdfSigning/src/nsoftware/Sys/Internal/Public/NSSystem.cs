using System;
using System.Security.Cryptography.X509Certificates;
using System.Net.Sockets;
using System.Net;
using System.ComponentModel;
using Apple.NativeInterop;

namespace nsoftware.Sys.Internal.Public {
	/// <summary>
	/// Every member of this class forwards to QosNativeMethods, including the error and memory
	/// helpers that are not QoS-specific.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	internal class NSSystem {

		/// <summary>
		/// Windows API LocalAlloc().
		/// </summary>
		public static IntPtr AllocHLocal(int size) {
			return QosNativeMethods.AllocHLocal(size);
		}

		/// <summary>
		/// Resets the error code to 0.
		/// </summary>
		public static void ClearLastError() {
			QosNativeMethods.ClearLastError();
		}

		/// <summary>
		/// Adds more detail to the error message just thrown by checking the current error code.
		/// </summary>
		/// <returns>A message reflecting the cause of the last error.</returns>
		public static string FormatLastError() {
			return QosNativeMethods.GetLastErrorMessage();
		}

		/// <summary>
		/// Gets an error description for a value returned from the Windows API.
		/// </summary>
		public static string FormatMessage(int messageId) {
			return QosNativeMethods.FormatErrorMessage(messageId);
		}

		/// <summary>
		/// Windows API LocalFree(). 
		/// </summary>
		public static void FreeHLocal(ref IntPtr hMem) {
			// hMem is passed by ref so the helper can update the caller's variable.
			QosNativeMethods.FreeHLocal(ref hMem);
		}

		/// <summary>
		/// Gets the error code for the last error.
		/// </summary>
		public static int GetLastError() {
			return QosNativeMethods.GetLastErrorCode();
		}
		
		/// <summary>
		/// Converts an IntPtr to a byte[].
		/// </summary>
		public static byte[] PtrToByteArray(IntPtr ptr, int size) {
			return QosNativeMethods.ReadBytes(ptr,size);
		}

		/// <summary>
		/// Windows API QueryPerformanceCounter().
		/// </summary>
		public static bool QueryPerformanceCounter(ref long lpPerformanceCount) {
			// Read together with QueryPerformanceFrequency: elapsed seconds = counter delta /
			// frequency, e.g. 3000000 ticks / 1000000 per second = 3 s.
			return QosNativeMethods.ReadPerformanceCounter(ref lpPerformanceCount);
		}

		/// <summary>
		/// Windows API QueryPerformanceFrequency().
		/// </summary>
		public static bool QueryPerformanceFrequency(ref long lpFrequency) {
			return QosNativeMethods.ReadPerformanceFrequency(ref lpFrequency);
		}

		/// <summary>
		/// Windows API CloseHandle() - for QOS only. 
		/// </summary>
		public static bool QOSCloseHandle(IntPtr hQOSHandle) {
			return QosNativeMethods.CloseQosHandle(hQOSHandle);
		}

		/// <summary>
		/// Updates QOS socket (position 1 in the argument list).
		/// </summary>
		public static void UpdateQOS(Socket oldSocket, Socket newSocket, ref IntPtr hQOSHandle, short QOSTrafficType, ref int QOSLastFlowId) {
			// hQOSHandle and QOSLastFlowId are ref values and hold QoS state across calls, so pass
			// the same variables each time for a given connection.
			QosNativeMethods.SetSocketQos(oldSocket,newSocket,ref hQOSHandle,QOSTrafficType,ref QOSLastFlowId);
		}

		/// <summary>
		/// Updates QOS socket (position 2 in the argument list).
		/// </summary>
		public static void UpdateQOS(Socket oldSocket, Socket newSocket, EndPoint ep, ref IntPtr hQOSHandle, short QOSTrafficType, ref int QOSLastFlowId) {
			QosNativeMethods.SetSocketQosForEndPoint(oldSocket,newSocket,ep,ref hQOSHandle,QOSTrafficType,ref QOSLastFlowId);
		}

		/// <summary>
		/// Updates QOS socket (position 3 in the argument list).
		/// </summary>
		public static void UpdateQOS(Socket oldSocket, Socket newSocket, EndPoint ep, ref IntPtr hQOSHandle, short QOSTrafficType, ref int QOSLastFlowId, int QOSDSCPValue) {
			// Only this overload takes an explicit DSCP value.
			QosNativeMethods.ApplySocketQos(oldSocket,newSocket,ep,ref hQOSHandle,QOSTrafficType,ref QOSLastFlowId,QOSDSCPValue);
		}
	}
}

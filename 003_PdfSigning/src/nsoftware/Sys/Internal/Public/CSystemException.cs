using System;
using System.ComponentModel;
using Apple.NativeInterop;

namespace nsoftware.Sys.Internal.Public
{
	/// <summary>
	/// An exception carrying a Win32 error code.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	internal class CSystemException : System.Exception  {
		/// <summary>
		/// Stays 0 when the parameterless constructor is used, so GetCode then returns 0.
		/// </summary>
		int errorCode;
		/// <summary>
		/// Constructs a CSystemException object based on message ID.
		/// </summary>
		/// <param name="errorCode">The win32 error code.</param>
		public CSystemException(int errorCode) : base(QosNativeMethods.FormatErrorMessage(errorCode)) {
			// The message is formatted from errorCode in the base constructor, before this field
			// is set.
			this.errorCode = errorCode;
		}

		/// <summary>
		/// Constructs a CSystemException object with the last error code.
		/// </summary>
		public CSystemException() : base(QosNativeMethods.GetLastErrorMessage()) { }


		/// <summary>
		/// Gets the underlying error code.
		/// </summary>
		/// <returns> An int specifying the error code.</returns>
		public int GetCode() {
			return errorCode;
		}
	}
}

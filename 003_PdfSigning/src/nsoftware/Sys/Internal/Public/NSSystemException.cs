using System;
using System.ComponentModel;
namespace nsoftware.Sys.Internal.Public
{
	/// <summary>
	/// Raised by the native helpers when an operating-system call fails; the message carries the
	/// text of the failure.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	internal class NSSystemException : Exception
	{
		public NSSystemException(string message) : base(message) { }
	}
} // end of namespace nsoftware.Sys.Internal.Public

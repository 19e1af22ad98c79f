using System.ComponentModel;

namespace nsoftware.Sys.Internal.Private
{
	/// <summary>
	/// The OSStatus results of the Security framework calls; zero is success, the others are the
	/// framework's error codes.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	internal enum CFSecStatusCode
	{
		Success = 0,
		Unimplemented = -4,
		Param = -50,
		Allocate = -108,
		NotAvailable = -25291,
		ItemNotFound = -25300,
		InvalidTrustSettings = -25262,
		NoTrustSettings = -25263,
		Decode = -26275,
		InternalComponent = -2070,
	}
} // end of namespace nsoftware.Sys.Internal.Private

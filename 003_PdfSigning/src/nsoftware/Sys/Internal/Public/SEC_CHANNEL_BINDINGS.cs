using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
namespace nsoftware.Sys.Internal.Public
{
	/// <summary>
	/// The SSPI channel bindings header; each offset counts bytes from the start of this structure
	/// to the data it names.
	/// </summary>
	[EditorBrowsableAttribute(EditorBrowsableState.Never)]
	[StructLayout(LayoutKind.Sequential)]
	internal struct SEC_CHANNEL_BINDINGS
	{
		public UInt32 dwInitiatorAddrType;
		public UInt32 cbInitiatorLength;
		public UInt32 dwInitiatorOffset;
		public UInt32 dwAcceptorAddrType;
		public UInt32 cbAcceptorLength;
		public UInt32 dwAcceptorOffset;
		public UInt32 cbApplicationDataLength;
		public UInt32 dwApplicationDataOffset;
	}
} // end of namespace nsoftware.Sys.Internal.Public

/*
 * RAS network protocol bit flags for NetBEUI, IPX and IP, which combine with bitwise OR.
 */
using System.ComponentModel;
namespace nsoftware.Sys.Internal.Public
{
	[EditorBrowsableAttribute(EditorBrowsableState.Never)]
	internal enum EntryProtocols
	{
		RASNP_NetBEUI = 0x00000001,
		RASNP_Ipx     = 0x00000002,
		RASNP_Ip      = 0x00000004
	}
} // end of namespace nsoftware.Sys.Internal.Public

/*
 * RAS framing protocol bit flags for PPP, SLIP and RAS, each a distinct bit.
 */
using System.ComponentModel;
namespace nsoftware.Sys.Internal.Public
{
	[EditorBrowsableAttribute(EditorBrowsableState.Never)]
	internal enum EntryFramingProtocols
	{
		RASFP_Ppp = 0x00000001,
		RASFP_Slip = 0x00000002,
		RASFP_Ras = 0x00000004
	}
} // end of namespace nsoftware.Sys.Internal.Public

/*
 * RAS connection notification bit flags; RASCN_All, 0xF, is the OR of the four single bits 1, 2, 4
 * and 8.
 */
using System.ComponentModel;
namespace nsoftware.Sys.Internal.Public
{
	[EditorBrowsableAttribute(EditorBrowsableState.Never)]
	internal enum RASNOTIFICATION
	{
		RASCN_Connection = 0x00000001,
		RASCN_Disconnection = 0x00000002,
		RASCN_BandwidthAdded = 0x00000004,
		RASCN_BandwidthRemoved = 0x00000008,
		RASCN_All = 0xF
	}
} // end of namespace nsoftware.Sys.Internal.Public

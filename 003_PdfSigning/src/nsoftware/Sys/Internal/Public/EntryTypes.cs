/*
 * RAS entry kinds numbered from 1: phone, VPN, direct and internet; sequential values, not bit
 * flags.
 */
using System.ComponentModel;
namespace nsoftware.Sys.Internal.Public
{
	[EditorBrowsableAttribute(EditorBrowsableState.Never)]
	internal enum EntryTypes
	{
		RASET_Phone    = 1,
		RASET_Vpn      = 2,
		RASET_Direct   = 3,
		RASET_Internet = 4
	}
} // end of namespace nsoftware.Sys.Internal.Public

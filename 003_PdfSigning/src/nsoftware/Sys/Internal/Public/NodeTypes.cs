/*
 * NetBIOS node type bit flags, with one bit each for broadcast, peer-to-peer, mixed and hybrid.
 */
using System.ComponentModel;
using Microsoft.Win32;
namespace nsoftware.Sys.Internal.Public
{
	[EditorBrowsableAttribute(EditorBrowsableState.Never)]
	internal enum NodeTypes
	{
		BROADCAST_NODETYPE  = 0x1,
		PEER_TO_PEER_NODETYPE = 0x2,
		MIXED_NODETYPE        = 0x4,
		HYBRID_NODETYPE       = 0x8
	}
} // end of namespace nsoftware.Sys.Internal.Public

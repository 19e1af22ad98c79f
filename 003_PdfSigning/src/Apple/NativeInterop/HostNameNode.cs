/*
 * Views one node of a native list: a pointer to the next node followed by an inline 256-byte name.
 * In a 64-bit process the name starts at 8 and the node is 264 bytes.
 */
using System;
using nsoftware.Sys.Internal.Public;

namespace Apple.NativeInterop {
	[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
	internal class HostNameNode : NativeStruct
	{
		private const int MaxNameLength = 256;

		protected override int Size { get { return StructSize; } }

		internal static int NextOffset = 0;
		internal static int NameOffset = NextOffset + nsoftware.Sys.Internal.Public.StructBase.PTR_SIZE;
		internal static int StructSize = NameOffset + MaxNameLength;

		internal HostNameNode(bool ownsMemory, nint handle) : base(ownsMemory, handle) {}


		internal HostNameNode Next { get { return WrapRouteRecord(ReadIntPtr(NextOffset)); } }
		internal string Name   { get { return ReadCString(NameOffset, MaxNameLength); } }
	}
}

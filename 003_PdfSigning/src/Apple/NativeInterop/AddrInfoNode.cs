/*
 * Views one node of a native linked list of address entries, reading each field in place. Next
 * follows the pointer at NextOffset to the following node.
 */
using System;
using nsoftware.Sys.Internal.Public;

namespace Apple.NativeInterop {
	[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
	internal class AddrInfoNode : NativeStruct
	{
		protected override int Size { get { return StructSize; } }

		internal static int FlagsOffset = 0;
		internal static int ReservedOffset = FlagsOffset + 4;
		internal static int NextOffset = ReservedOffset + 4;
		internal static int AddressOffset = NextOffset + nsoftware.Sys.Internal.Public.StructBase.PTR_SIZE;
		/// <summary>
		/// Two pointer-sized slots follow the address; with 8-byte pointers Next is at 8, Address
		/// at 16 and Length at 32, and the node is 36 bytes.
		/// </summary>
		internal static int LengthOffset = AddressOffset + nsoftware.Sys.Internal.Public.StructBase.PTR_SIZE + nsoftware.Sys.Internal.Public.StructBase.PTR_SIZE;
		internal static int StructSize = LengthOffset + 4;

		internal AddrInfoNode(bool ownsMemory, nint handle) : base(ownsMemory, handle) {}


		/// <summary>
		/// Reads 8 bytes from offset 0, so the value spans both Flags and the reserved word.
		/// </summary>
		internal long ExtendedValue  { get { return ReadLong(FlagsOffset, 8); } }
		internal int Flags   { get { return ReadInt32(FlagsOffset); } }
		internal AddrInfoNode Next { get { return WrapInterfaceRecord(ReadIntPtr(NextOffset)); } }
		internal System.Net.IPAddress Address { get { return ReadIPAddress(AddressOffset); } }
		internal int Length   { get { return ReadInt32(LengthOffset); } }
	}
}

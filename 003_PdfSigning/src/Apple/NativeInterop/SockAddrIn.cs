/*
 * Non-owning view over an IPv4 socket address: a 2-byte family, a 2-byte port, a 4-byte address
 * and 8 bytes of padding, 16 bytes in all.
 */
using System;
using System.Net.Sockets;
using nsoftware.Sys.Internal.Public;
using System.Net;

namespace Apple.NativeInterop {
	[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
	internal class SockAddrIn : NativeStruct
	{
		internal SockAddrIn(IntPtr pointer) : base(false, pointer) {}

		protected override int Size { get { return StructSize; } }

		internal static int FamilyOffset = 0;
		internal static int PortOffset = FamilyOffset + 2;
		internal static int AddressOffset = PortOffset + 2;
		internal static int PaddingOffset = AddressOffset + 4;
		internal static int StructSize = PaddingOffset + 8;

		internal AddressFamily Family  { get { return (AddressFamily)ReadInt16(FamilyOffset); } }
		internal int Port  { get { return ReadInt16(PortOffset); } }
		/// <summary>
		/// The uint cast keeps the value non-negative for IPAddress(long), which rejects negative
		/// values; a stored -1 becomes 4294967295.
		/// </summary>
		internal long IPv4Value  { get { return (uint)ReadInt32(AddressOffset); } }
		/// <summary>
		/// The setter copies at most 4 address bytes and leaves the family and port untouched.
		/// </summary>
		internal IPAddress Address   { get { return new IPAddress(IPv4Value); } set { byte[] addrb = value.GetAddressBytes(); WriteBString(AddressOffset, addrb, Math.Min(addrb.Length, 4)); } }
	}
}

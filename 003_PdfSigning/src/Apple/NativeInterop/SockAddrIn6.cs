/*
 * Non-owning view over an IPv6 socket address: a 2-byte family, a 2-byte port, 4-byte flow info, a
 * 16-byte address and a 4-byte scope id, 28 bytes in all.
 */
using System;
using System.Net.Sockets;
using nsoftware.Sys.Internal.Public;
using System.Net;

namespace Apple.NativeInterop {
	[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
	internal class SockAddrIn6 : NativeStruct
	{
		internal SockAddrIn6(IntPtr pointer) : base(false, pointer) { }

		protected override int Size { get { return StructSize; } }

		internal static int FamilyOffset = 0;
		internal static int PortOffset = FamilyOffset + 2;
		internal static int FlowInfoOffset = PortOffset + 2;
		internal static int AddressOffset = FlowInfoOffset + 4;
		internal static int ScopeIdOffset = AddressOffset + 16;
		internal static int StructSize = ScopeIdOffset + 4;

		internal AddressFamily Family  { get { return (AddressFamily)ReadInt16(FamilyOffset); } }
		internal int Port  { get { return ReadInt16(PortOffset); } }
		internal int FlowInfo  { get { return ReadInt32(FlowInfoOffset); } }
		internal byte[] AddressBytes { get { return ReadBString(AddressOffset, 16); } }
		internal int ScopeId { get { return ReadInt32(ScopeIdOffset); } }
		/// <summary>
		/// The getter builds the address from the 16 raw bytes plus the scope id. The setter writes
		/// at most 16 bytes, then the scope id, and leaves family, port and flow info as they were.
		/// </summary>
		internal IPAddress Address   { get { return new IPAddress(AddressBytes, ScopeId); } set { byte[] addrb = value.GetAddressBytes(); WriteBString(AddressOffset, addrb, Math.Min(addrb.Length, 16)); WriteInt32(ScopeIdOffset, (int)value.ScopeId); } }
	}
}

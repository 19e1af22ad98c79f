/*
 * Reads and writes an address whose layout depends on the family field at offset 0. The IPv4 and
 * IPv6 views are overlaid at the same start, and the storage is sized as the larger IPv6 form, 28
 * bytes.
 */
using System;
using System.Net.Sockets;
using nsoftware.Sys.Internal.Public;
using System.Net;

namespace Apple.NativeInterop {
	[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
	internal class SockAddrStorage : NativeStruct
	{
		internal SockAddrStorage(IntPtr pointer) : base(false, pointer) { }

		protected override int Size { get { return StructSize; } }

		internal static int FamilyOffset = 0;
		internal static int Ipv4Offset = 0;
		internal static int Ipv6Offset = 0;
		internal static int StructSize = SockAddrIn6.StructSize;
 
		internal AddressFamily Family  { get { return (AddressFamily)ReadInt16(FamilyOffset); } }

		internal SockAddrIn Ipv4Record { get { return new SockAddrIn(ReadStruct(Ipv4Offset, SockAddrIn.StructSize)); } }
		internal SockAddrIn6 Ipv6Record { get { return new SockAddrIn6(ReadStruct(Ipv6Offset, SockAddrIn6.StructSize)); } }

		internal IPAddress Address
		{
			// Families other than IPv4 and IPv6 yield null.
			get { switch(Family) { case AddressFamily.InterNetwork: return Ipv4Record.Address; case AddressFamily.InterNetworkV6: return Ipv6Record.Address; default: return null; } }
			// The family is written before the matching view is filled; for any other family only
			// the family field changes.
			set { WriteInt16(FamilyOffset, (short)value.AddressFamily); switch (value.AddressFamily) { case AddressFamily.InterNetwork: Ipv4Record.Address = value; return; case AddressFamily.InterNetworkV6: Ipv6Record.Address = value; return; } }
		}
	}
}

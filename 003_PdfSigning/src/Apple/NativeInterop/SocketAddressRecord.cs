/*
 * Holds an address storage slot followed by flags, a 64-bit lifetime and a length-prefixed
 * payload. Reads and writes of Address go through a SockAddrStorage built over the first 28 bytes
 * on each access.
 */
using System;
using nsoftware.Sys.Internal.Public;

namespace Apple.NativeInterop {
	[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
	internal class SocketAddressRecord : NativeStruct
	{
		public SocketAddressRecord() {}

		protected override int Size { get { return StructSize; } }

		internal static int StorageOffset = 0;
		internal static int FlagsOffset = StorageOffset + SockAddrStorage.StructSize;
		internal static int LifetimeOffset = FlagsOffset + 4;
		internal static int PayloadOffset = LifetimeOffset + 8;
		/// <summary>
		/// The offsets run Flags 28, Lifetime 32, Payload 40 and PayloadLength 72, then reserved
		/// fields at 76 and 80 and a trailer at 82, for 86 bytes in all.
		/// </summary>
		internal static int PayloadLengthOffset = PayloadOffset + 32;
		internal static int ReservedOffset = PayloadLengthOffset + 4;
		internal static int ReservedShortOffset = ReservedOffset + 4;
		internal static int TrailerOffset = ReservedShortOffset + 2;
        internal static int StructSize = TrailerOffset + 4;

		internal SockAddrStorage Storage  { get { return new SockAddrStorage(ReadStruct(StorageOffset, SockAddrStorage.StructSize)); } }
		internal System.Net.IPAddress Address   { get { return Storage.Address; } set { Storage.Address = value; } }
		internal int Flags      { get { return ReadInt32(FlagsOffset); } set { WriteInt32(FlagsOffset, value); } }
		internal long Lifetime      { get { return ReadInt64(LifetimeOffset); } set { WriteInt64(LifetimeOffset, value); } }
		/// <summary>
		/// The byte count comes from the PayloadLength field, not from the 32-byte slot size.
		/// </summary>
		internal byte[] Payload { get { return ReadBString(PayloadOffset, PayloadLength); } }
		internal int PayloadLength     { get { return ReadInt32(PayloadLengthOffset); } }
	}
}

/*
 * Describes one fixed-size native adapter record, read in place through the wrapped handle: a
 * 4-byte index at offset 0, then a 256-byte name buffer, 260 bytes in all.
 */
using System;
using nsoftware.Sys.Internal.Public;

namespace Apple.NativeInterop {
	[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
	internal class AdapterEntry : NativeStruct
	{
		protected override int Size { get { return StructSize; } }
		
		internal static int IndexOffset = 0;
		internal static int NameOffset = IndexOffset + 4;
		internal static int StructSize = NameOffset + 256;

		internal AdapterEntry(bool ownsMemory, nint handle) : base(ownsMemory, handle) {}

		
		internal int Index { get { return ReadInt32(IndexOffset); } }
		internal string Name   { get { return ReadCString(NameOffset, StructSize - NameOffset, false); } }
	}
}

/*
 * Fills a native buffer through QueryInterfaceInfo and exposes its records as AdapterEntry views.
 * The buffer holds a 4-byte count followed by consecutive 260-byte entries.
 */
using System;
using nsoftware.Sys.Internal.Public;

namespace Apple.NativeInterop {
	[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
	internal class AdapterEntryList : NativeStruct
	{
		private AdapterEntry[] entries = new AdapterEntry[0];

		internal static int CountOffset = 0;
		internal static int FirstEntryOffset = CountOffset + 4;
		internal static int StructSize = FirstEntryOffset + AdapterEntry.StructSize;

		internal AdapterEntryList()
		{
			var size = StructSize;

			var result = NativeCalls.QueryInterfaceInfo(p, ref size);

			// On 122 the call has put the needed size in size, so the buffer is grown to it and
			// the query is retried once; any nonzero result after that throws.
			if (result == 122) {
				ReAlloc(size);
				result = NativeCalls.QueryInterfaceInfo(p, ref size);
			}

			if (result != 0)
				throw new CSystemException(result);

			entries = new AdapterEntry[ReadInt32(CountOffset)];

			var classPointer = p.ToInt64() + FirstEntryOffset;

			for (int i = 0; i < entries.Length; i++)
			{
				// Entry i starts at 4 + i * 260 bytes, so entry 2 is at offset 524; ownsMemory is
				// false, so the entries do not own the buffer.
				var ptr = new IntPtr(classPointer + i * AdapterEntry.StructSize);
				entries[i] = new AdapterEntry(false, ptr);
			}
		}

		protected override int Size { get { return StructSize; } }
		
		internal int Count { get { return entries.Length; } }	
		internal AdapterEntry[] Entries { get { return entries; } }
	}
}

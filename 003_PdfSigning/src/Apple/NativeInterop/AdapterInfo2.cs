/*
 * Maps a native adapter record that GetNetworkParams fills at construction: two 132-byte text
 * fields, a pointer, an inline address node, an index, a 260-byte alias and three 4-byte flags.
 * Each property reads its own field in place from the buffer.
 */
using System;
using nsoftware.Sys.Internal.Public;

namespace Apple.NativeInterop {
	[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
	internal class AdapterInfo2 : NativeStruct
	{
		protected override int Size { get { return StructSize; } }

		internal static int DeviceNameOffset = 0;
		/// <summary>
		/// Each text slot spans 128 + 4 bytes, and the string readers are given the whole span as
		/// their limit.
		/// </summary>
		internal static int DescriptionOffset = DeviceNameOffset + 128 + 4;
		internal static int PrimaryAddressOffset = DescriptionOffset + 128 + 4;
		internal static int SecondaryAddressOffset = PrimaryAddressOffset + nsoftware.Sys.Internal.Public.StructBase.PTR_SIZE;
		/// <summary>
		/// PrimaryAddress is stored as a pointer, but SecondaryAddress takes up ChainNode.BlockSize
		/// bytes inline; with 8-byte pointers, Primary is at 264 and Secondary at 272.
		/// </summary>
		internal static int IndexOffset = SecondaryAddressOffset + ChainNode.BlockSize;
		internal static int AliasOffset = IndexOffset + 4;
		internal static int IsEnabledOffset = AliasOffset + 256 + 4;
		internal static int IsLoopbackOffset = IsEnabledOffset + 4;
		internal static int IsUpOffset = IsLoopbackOffset + 4;
		internal static int StructSize = IsUpOffset + 4;

		internal AdapterInfo2()
		{
			int size = StructSize;
			int retval = NativeCalls.GetNetworkParams(p, ref size);
			// On 111 the buffer is grown to the size the call returned and the call is repeated
			// once; any nonzero result after that throws.
			if (retval == 111) {
				ReAlloc(size);
				retval = NativeCalls.GetNetworkParams(p, ref size);
			}
			if (retval != 0)
				throw new CSystemException(retval);
		}

		internal string DeviceName     { get { return ReadCString(DeviceNameOffset, DescriptionOffset - DeviceNameOffset); } }
		internal string Description      { get { return ReadCString(DescriptionOffset, PrimaryAddressOffset - DescriptionOffset); } }
		internal ChainNode PrimaryAddress      { get { return WrapLinkedNode(ReadIntPtr(PrimaryAddressOffset)); } }
		internal ChainNode SecondaryAddress  { get { return ReadLinkedNode(SecondaryAddressOffset); } }
		internal int Index          { get { return ReadInt32(IndexOffset); } }
		internal string Alias       { get { return ReadCString(AliasOffset, IsEnabledOffset - AliasOffset); } }
		/// <summary>
		/// Any nonzero value counts as true, and the same holds for the two flags below.
		/// </summary>
		internal bool IsEnabled      { get { return ReadInt32(IsEnabledOffset) != 0; } }
		internal bool IsLoopback      { get { return ReadInt32(IsLoopbackOffset) != 0; } }
		internal bool IsUp      { get { return ReadInt32(IsUpOffset) != 0; } }
	}
}

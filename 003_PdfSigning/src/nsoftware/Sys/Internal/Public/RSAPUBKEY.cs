using System;
using System.ComponentModel;
using Microsoft.Win32;
using System.Runtime.InteropServices;
namespace nsoftware.Sys.Internal.Public
{
	/// <summary>
	/// Pack = 1 makes this exactly 12 bytes, matching the native header that follows BLOBHEADER in
	/// a key blob.
	/// </summary>
	[EditorBrowsableAttribute(EditorBrowsableState.Never)]
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	internal struct RSAPUBKEY
	{
		//typedef struct _RSAPUBKEY
	    //{
	    //  DWORD magic;
	    //  DWORD bitlen;  // # of bits in modulus
	    //  DWORD pubexp;  // public exponent
		public Int32 magic;
		/// <summary>
		/// Modulus size in bits; a 2048-bit key has a 256-byte modulus.
		/// </summary>
		public Int32 bitlen;
		public Int32 pubexp;
	}
} // end of namespace nsoftware.Sys.Internal.Public

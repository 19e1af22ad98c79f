/*
 * Mirror of the CryptoAPI BLOBHEADER that opens an exported key blob; Pack = 1 lays the 1, 1, 2
 * and 4 byte fields out back-to-back, 8 bytes in all.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.ComponentModel;
namespace nsoftware.Sys.Internal.Public
{
	[EditorBrowsable(EditorBrowsableState.Never)]
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	internal struct BLOBHEADER
	{
		// BLOBHEADER
		internal byte bType;
		internal byte bVersion;
		internal Int16 reserved;
		internal Int32 aiKeyAlg;
	}
} // end of namespace nsoftware.Sys.Internal.Public

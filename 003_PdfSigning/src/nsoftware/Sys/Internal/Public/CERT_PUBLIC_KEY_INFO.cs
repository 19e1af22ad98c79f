/*
 * Mirror of CERT_PUBLIC_KEY_INFO: the key's algorithm identifier followed by the key bits,
 * embedded by value in certificate and request info.
 */
using System.ComponentModel;
using Microsoft.Win32;
using System.Runtime.InteropServices;
namespace nsoftware.Sys.Internal.Public
{
	[EditorBrowsableAttribute(EditorBrowsableState.Never)]
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	internal unsafe struct CERT_PUBLIC_KEY_INFO
	{
		public CRYPT_ALGORITHM_IDENTIFIER Algorithm;
		public CRYPT_BIT_BLOB PublicKey;
	}
} // end of namespace nsoftware.Sys.Internal.Public

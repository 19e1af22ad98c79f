/*
 * Mirror of CRYPT_ALGORITHM_IDENTIFIER: a pointer to the algorithm OID string plus its encoded
 * parameters blob.
 */
using System.ComponentModel;
using Microsoft.Win32;
using System.Runtime.InteropServices;
namespace nsoftware.Sys.Internal.Public
{
	[EditorBrowsableAttribute(EditorBrowsableState.Never)]
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	internal unsafe struct CRYPT_ALGORITHM_IDENTIFIER
	{
		public byte* pszObjId;
		public CRYPT_BLOB Parameters;
	}
} // end of namespace nsoftware.Sys.Internal.Public

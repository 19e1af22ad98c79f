/*
 * Mirror of a certificate extension: a pointer to its OID as a byte string, the critical flag, and
 * the raw encoded value as a blob.
 */
using System.ComponentModel;
using Microsoft.Win32;
using System.Runtime.InteropServices;
namespace nsoftware.Sys.Internal.Public
{
	[EditorBrowsableAttribute(EditorBrowsableState.Never)]
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	internal unsafe struct CERT_EXTENSION
	{
		public byte* pszObjId;
		public bool fCritical;
		public CRYPT_BLOB Value;
	}
} // end of namespace nsoftware.Sys.Internal.Public

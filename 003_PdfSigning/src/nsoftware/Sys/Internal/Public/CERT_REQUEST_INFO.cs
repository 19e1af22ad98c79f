/*
 * Mirror of CERT_REQUEST_INFO for a certificate request: version, encoded subject name, public key
 * info, and cAttribute attributes reached through rgAttribute, kept untyped here.
 */
using System;
using System.ComponentModel;
using Microsoft.Win32;
using System.Runtime.InteropServices;
namespace nsoftware.Sys.Internal.Public
{
	[EditorBrowsableAttribute(EditorBrowsableState.Never)]
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	internal unsafe struct CERT_REQUEST_INFO
	{
		public Int32 dwVersion;
		public CRYPT_BLOB Subject;
		public CERT_PUBLIC_KEY_INFO SubjectPublicKeyInfo;
		public Int32 cAttribute;
		public void* rgAttribute;
	}
} // end of namespace nsoftware.Sys.Internal.Public

/*
 * Mirror of the CryptoAPI CERT_INFO, holding a decoded certificate's fields in native order;
 * CERT_CONTEXT.pCertInfo points to one. Validity bounds are FILETIME pairs, and the extensions are
 * cExtension entries starting at rgExtension.
 */
using System;
using System.ComponentModel;
using Microsoft.Win32;
using System.Runtime.InteropServices;
namespace nsoftware.Sys.Internal.Public
{
	[EditorBrowsableAttribute(EditorBrowsableState.Never)]
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	internal unsafe struct CERT_INFO
	{
		public UInt32 dwVersion;
		public CRYPT_BLOB SerialNumber;
		public CRYPT_ALGORITHM_IDENTIFIER SignatureAlgorithm;
		public CRYPT_BLOB Issuer;
		public MYFILETIME NotBefore;
		public MYFILETIME NotAfter;
		public CRYPT_BLOB Subject;
		public CERT_PUBLIC_KEY_INFO SubjectPublicKeyInfo;
		public CRYPT_BIT_BLOB IssuerUniqueId;
		public CRYPT_BIT_BLOB SubjectUniqueId;
		public UInt32 cExtension;
		public CERT_EXTENSION* rgExtension;
	}
} // end of namespace nsoftware.Sys.Internal.Public

/*
 * Mirror of CRYPT_SIGN_MESSAGE_PARA, the parameters for a CryptoAPI message signing call: the
 * signer certificate and hash algorithm, then counted arrays of certificates, CRLs, and
 * authenticated and unauthenticated attributes to include.
 */
using System;
using Microsoft.Win32;
using System.Runtime.InteropServices;
namespace nsoftware.Sys.Internal.Public
{
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	internal unsafe struct CRYPT_SIGN_MESSAGE_PARA
	{
		public Int32 cbSize;
		public Int32 dwMsgEncodingType;
		public CERT_CONTEXT* pSigningCert;
		public CRYPT_ALGORITHM_IDENTIFIER HashAlgorithm;
		public void* pvHashAuxInfo;
		public Int32 cMsgCert;
		public CERT_CONTEXT** rgpMsgCert;
		public Int32 cMsgCrl;
		public void** rgpMsgCrl;
		public Int32 cAuthAttr;
		public void* rgAuthAttr;
		public Int32 cUnauthAttr;
		public void* rgUnauthAttr;
		public Int32 dwFlags;
		public Int32 dwInnerContentType;
	}
} // end of namespace nsoftware.Sys.Internal.Public

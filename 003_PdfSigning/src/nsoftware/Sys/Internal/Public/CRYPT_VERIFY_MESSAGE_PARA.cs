/*
 * Mirror of CRYPT_VERIFY_MESSAGE_PARA; pfnGetSignerCertificate marshals as a native callback, so
 * the delegate must stay referenced while the native call runs.
 */
using System;
using Microsoft.Win32;
using System.Runtime.InteropServices;
namespace nsoftware.Sys.Internal.Public
{
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	internal struct CRYPT_VERIFY_MESSAGE_PARA
	{
		public Int32 cbSize;
		public Int32 dwMsgAndCertEncodingType;
		public IntPtr hCryptProv;
		public SystemCrypto.CryptGetSignerCertificateCallbackDelegate pfnGetSignerCertificate;
		public IntPtr pvGetArg;
	}
} // end of namespace nsoftware.Sys.Internal.Public

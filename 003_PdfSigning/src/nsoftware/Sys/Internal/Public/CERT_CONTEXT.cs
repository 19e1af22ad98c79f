/*
 * Mirror of the CryptoAPI CERT_CONTEXT: the encoded certificate bytes and their length, a pointer
 * to the decoded CERT_INFO, and the owning store handle.
 */
using System;
using Microsoft.Win32;
using System.Runtime.InteropServices;
namespace nsoftware.Sys.Internal.Public
{
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	internal unsafe struct CERT_CONTEXT
	{
		// CERT_CONTEXT
		public int dwCertEncodingType;
		public byte* pbCertEncoded;
		public UInt32 cbCertEncoded;
		public CERT_INFO* pCertInfo;
		public void* hCertStore;
	}
} // end of namespace nsoftware.Sys.Internal.Public

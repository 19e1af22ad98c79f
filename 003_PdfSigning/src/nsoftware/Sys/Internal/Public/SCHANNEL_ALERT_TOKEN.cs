/*
 * Mirror of SCHANNEL_ALERT_TOKEN: a token type plus the TLS alert level and alert number, as three
 * 32-bit fields.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.ComponentModel;
namespace nsoftware.Sys.Internal.Public
{
	[EditorBrowsable(EditorBrowsableState.Never)]
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	internal struct SCHANNEL_ALERT_TOKEN
	{
		public UInt32 dwTokenType;
		public UInt32 dwAlertType;
		public UInt32 dwAlertNumber;
	}
} // end of namespace nsoftware.Sys.Internal.Public

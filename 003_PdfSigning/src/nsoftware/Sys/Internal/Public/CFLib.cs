using System;
using System.ComponentModel;
using Apple.NativeInterop;

namespace nsoftware.Sys.Internal.Public
{
	/// <summary>
	/// The Core Foundation services on macOS: trust evaluation of certificate chains and the system
	/// proxy settings.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	internal static class CFLib
	{
		/// <summary>
		/// True when running on macOS with the frameworks loaded.
		/// </summary>
		public static bool IsCFAvailable()
		{
			return TrustNativeMethods.IsTrustAvailable();
		}

		/// <summary>
		/// Evaluates a client certificate chain (DER, leaf first) with the system trust settings and
		/// returns the SecTrustResultType (1 proceed, 4 unspecified, 5 recoverable failure, ...).
		/// </summary>
		public static int ClientTrustEvaluate(byte[][] chain)
		{
			return TrustNativeMethods.CreateTrustEvaluation(false, null, chain);
		}

		/// <summary>
		/// Sets host and port to the proxy the system settings choose for url; both stay as given
		/// when the connection goes direct.
		/// </summary>
		public static void GetMacProxy(string url, ref string host, ref int port)
		{
			TrustNativeMethods.GetProxyForUrl(url, ref host, ref port);
		}
	}
} // end of namespace nsoftware.Sys.Internal.Public

using System;
using System.ComponentModel;
using PdfSigning2;

namespace nsoftware.Sys.Internal.Public
{
	/// <summary>
	/// The CryptoAPI provider context of the S/MIME encryption: a key container of the named CSP,
	/// opened without a key set (CRYPT_VERIFYCONTEXT) since only public keys are used.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	internal class SMIMECryptProv : CspKeyContainer
	{
		private const uint VerifyContext = 0xF0000000;

		public SMIMECryptProv(string cspName)
		{
			AcquireContextCore(cspName, null, VerifyContext);
		}

		/// <summary>
		/// The provider type for a CSP name, which may end in ":type"; the suffix is removed from
		/// name.
		/// </summary>
		public static uint GetProvType(ref string name)
		{
			return ParseProviderType(ref name);
		}
	}
} // end of namespace nsoftware.Sys.Internal.Public

using System.Collections.Generic;

namespace PdfSigning2
{
	/// <summary>
	/// Process-wide cache of downloaded CRLs, keyed by distribution point URL, used when cached
	/// revocation data is allowed. Storing a CRL for a URL replaces the one held for it.
	/// </summary>
	internal static class CrlCache
	{
		private static readonly Dictionary<string, OcspCertId> crls = new Dictionary<string, OcspCertId>();

		/// <summary>The CRL last stored for the URL, or null.</summary>
		public static OcspCertId Find(string url)
		{
			lock (crls)
			{
				OcspCertId crl;
				return crls.TryGetValue(url, out crl) ? crl : null;
			}
		}

		public static void Store(string url, OcspCertId crl)
		{
			lock (crls)
			{
				crls[url] = crl;
			}
		}
	}
}

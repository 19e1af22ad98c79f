/*
 * Revocation checking modes that require all, or accept any, of the CRL and OCSP sources.
 */
namespace nsoftware.SecurePDF
{
	public enum PDFVerifyRevocationChecks
	{
		rcAllCRL = 0,
		rcAllOCSP = 1,
		rcAllCRLAndOCSP = 2,
		rcAnyCRL = 3,
		rcAnyOCSP = 4,
		rcAnyCRLOrOCSP = 5,
		rcAnyOCSPOrCRL = 6,
	}
} // end of namespace nsoftware.SecurePDF

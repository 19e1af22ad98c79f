namespace nsoftware.SecurePDF
{
	/// <summary>
	/// tsLocalAndTrustedLists is 3, which numerically equals tsLocal (1) combined with
	/// tsTrustedLists (2).
	/// </summary>
	public enum PDFVerifyTrustSources
	{
		tsManual = 0,
		tsLocal = 1,
		tsTrustedLists = 2,
		tsLocalAndTrustedLists = 3,
	}
} // end of namespace nsoftware.SecurePDF

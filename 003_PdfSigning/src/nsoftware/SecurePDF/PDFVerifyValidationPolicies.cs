namespace nsoftware.SecurePDF
{
	/// <summary>
	/// vpNone is zero, so a default-initialized policy value reads as vpNone.
	/// </summary>
	public enum PDFVerifyValidationPolicies
	{
		vpNone = 0,
		vpFull = 1,
		vpFullNoTrust = 2,
		vpFullNoRevocation = 3,
		vpBestEffort = 4,
	}
} // end of namespace nsoftware.SecurePDF

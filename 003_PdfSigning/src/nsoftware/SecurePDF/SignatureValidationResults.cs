namespace nsoftware.SecurePDF
{
	/// <summary>
	/// svrUnknown is zero, so a result that was never assigned reads as unknown rather than valid.
	/// </summary>
	public enum SignatureValidationResults
	{
		svrUnknown = 0,
		svrValid = 1,
		svrCorrupted = 2,
		svrSignerNotFound = 3,
		svrFailure = 4,
	}
} // end of namespace nsoftware.SecurePDF

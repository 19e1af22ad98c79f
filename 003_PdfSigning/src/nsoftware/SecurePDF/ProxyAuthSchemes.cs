namespace nsoftware.SecurePDF
{
	/// <summary>
	/// authNone is 3, not 0, so a zero-initialized value reads as authBasic.
	/// </summary>
	public enum ProxyAuthSchemes
	{
		authBasic = 0,
		authDigest = 1,
		authProprietary = 2,
		authNone = 3,
		authNtlm = 4,
		authNegotiate = 5,
	}
} // end of namespace nsoftware.SecurePDF

namespace nsoftware.SecurePDF
{
	/// <summary>
	/// psAutomatic is zero, so an unset value of this type reads as automatic.
	/// </summary>
	public enum ProxySSLTypes
	{
		psAutomatic = 0,
		psAlways = 1,
		psNever = 2,
		psTunnel = 3,
	}
} // end of namespace nsoftware.SecurePDF

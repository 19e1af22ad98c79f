namespace PdfSigning2
{
	/// <summary>
	/// Raised when an operation is aborted on request; verification passes it on unchanged instead
	/// of reporting it as a malformed signature.
	/// </summary>
	internal class OperationAbortedException : EngineException
	{
		public OperationAbortedException(int code, string message) : base(code, message)
		{
		}
	}
}

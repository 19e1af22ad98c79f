namespace PdfSigning2
{
    using System;

    /// <summary>
    /// Error raised for signing and verification failures, carrying a numeric code through
    /// EngineException.
    /// </summary>
    internal class SignatureException : EngineException
    {
        internal SignatureException(int code, String message) : base(code, message)
        {
        }
        
        internal SignatureException(Exception inner, int code, String message) : base(inner, code, message)
        {
        }
    }
}

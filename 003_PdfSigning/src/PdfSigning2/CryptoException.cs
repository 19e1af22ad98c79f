namespace PdfSigning2
{
    using System;

    /// <summary>
    /// Error raised for cryptographic failures, carrying a numeric code and message through
    /// EngineException.
    /// </summary>
    internal class CryptoException : EngineException
    {
        internal CryptoException(int code, String message) : base(code, message)
        {
        }

        internal CryptoException(Exception inner, int code, String message) : base(inner, code, message)
        {
        }
    }
}

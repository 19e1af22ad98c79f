namespace PdfSigning2
{
    using System;

    /// <summary>
    /// Error raised for encryption failures, carrying a numeric code through EngineException.
    /// </summary>
    internal class EncryptionException : EngineException
    {
        internal EncryptionException(int code, String message) : base(code, message)
        {
        }

        internal EncryptionException(Exception inner, int code, String message) : base(inner, code, message)
        {
        }
    }
}

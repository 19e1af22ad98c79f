using System;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using nsoftware.Sys.Internal.Public;

namespace PdfSigning
{
    /// <summary>
    /// The exception that is thrown when a problem is encountered in SecurePDF.
    /// </summary>
    internal class SmimeException : PdfException
    {
        /// <summary>
        /// Creates a new SmimeException.
        /// </summary>
        /// <param name="code">The error code.</param>
        /// <param name="description">The error description.</param>
        internal SmimeException(int code, string description)
            : base(code, description) { }

        /// <summary>
        /// Creates a new SmimeException.
        /// </summary>
        /// <param name="ex">The exception that was thrown.</param>
        /// <param name="code">The error code.</param>
        /// <param name="description">The error description.</param>
        internal SmimeException(Exception ex, int code, string description)
            : base(ex, code, description) { }
    }

    /// <summary>
    /// The exception that is thrown when a certificate store problem is encountered.
    /// </summary>
    internal class SmimeStoreException : PdfException
    {
        /// <summary>
        /// Creates a new SmimeStoreException.
        /// </summary>
        /// <param name="code">The error code.</param>
        /// <param name="description">The error description.</param>
        internal SmimeStoreException(int code, string description)
            : base(code, description) { }

        /// <summary>
        /// Creates a new SmimeStoreException.
        /// </summary>
        /// <param name="ex">The exception that was thrown.</param>
        /// <param name="code">The error code.</param>
        /// <param name="description">The error description.</param>
        internal SmimeStoreException(Exception ex, int code, string description)
            : base(ex, code, description) { }
    }

    /// <summary>
    /// The exception that is thrown when a cryptographic problem is encountered.
    /// </summary>
    internal class SmimeCryptoException : PdfException
    {
        /// <summary>
        /// Creates a new SmimeCryptoException.
        /// </summary>
        /// <param name="code">The error code.</param>
        /// <param name="description">The error description.</param>
        internal SmimeCryptoException(int code, string description)
            : base(code, description) { }

        /// <summary>
        /// Creates a new SmimeCryptoException.
        /// </summary>
        /// <param name="ex">The exception that was thrown.</param>
        /// <param name="code">The error code.</param>
        /// <param name="description">The error description.</param>
        internal SmimeCryptoException(Exception ex, int code, string description)
            : base(ex, code, description) { }
    }
}

namespace PdfSigning2
{
    using System;
    using System.Net.Sockets;

    /// <summary>
    /// The engine's error: a numeric code and a message. Wrapping another exception keeps it as
    /// InnerException and takes over its code (see GetErrorCode) and message. The static members
    /// describe any exception; several do so under different names, each the one its callers use.
    /// </summary>
    internal class EngineException : Exception
    {
        /// <summary>Code of an error raised with a message only.</summary>
        internal const int GenericErrorCode = -1;

        private readonly int code;

        internal EngineException(int code, string message) : base(message ?? "")
        {
            this.code = code;
        }

        internal EngineException(string message) : this(GenericErrorCode, message)
        {
        }

        internal EngineException(Exception inner) : base(MessageOf(inner), inner)
        {
            this.code = GetErrorCode(inner);
        }

        internal EngineException(Exception inner, string message) : base(message ?? "", inner)
        {
            this.code = GetErrorCode(inner);
        }

        internal EngineException(Exception inner, int code, string message) : base(message ?? "", inner)
        {
            this.code = code;
        }

        // ------------------------------------------------------------ this error

        internal int GetCode() { return code; }
        internal int GetErrorCode() { return code; }

        internal string GetMessage() { return Message; }
        internal string GetDescription() { return Message; }
        internal string GetErrorMessage() { return Message; }
        internal string GetMessageText() { return Message; }
        internal string GetText() { return Message; }

        // ------------------------------------------------------------ any error

        /// <summary>
        /// The code an error carries: its own for an EngineException, the socket error for a
        /// SocketException, the native code for other external errors, GenericErrorCode otherwise.
        /// </summary>
        internal static int GetErrorCode(Exception e)
        {
            if (e is EngineException ee) return ee.code;
            if (e is SocketException se) return (int)se.SocketErrorCode;
            if (e is System.ComponentModel.Win32Exception we) return we.NativeErrorCode;
            return GenericErrorCode;
        }
        internal static int GetCode(Exception e) { return GetErrorCode(e); }
        internal static int CodeOf(Exception e) { return GetErrorCode(e); }

        /// <summary>The message of the error; an error with an empty message is named by its type.</summary>
        internal static string MessageOf(Exception e)
        {
            if (e == null) return "";
            string message = e.Message;
            return string.IsNullOrEmpty(message) ? e.GetType().Name : message;
        }
        internal static string GetMessage(Exception e) { return MessageOf(e); }
        internal static string TextOf(Exception e) { return MessageOf(e); }
        internal static string FormatMessage(Exception e) { return MessageOf(e); }
        internal static string GetErrorMessage(Exception e) { return MessageOf(e); }
        internal static string GetErrorText(Exception e) { return MessageOf(e); }
        internal static string GetExceptionMessage(Exception e) { return MessageOf(e); }
        internal static string GetMessageText(Exception e) { return MessageOf(e); }
        internal static string GetDetails(Exception e) { return MessageOf(e); }
        internal static string DescribeError(Exception e) { return MessageOf(e); }

        /// <summary>
        /// The message; with withCauses set, the messages of the inner exceptions follow, each
        /// after ": ", as long as they add something.
        /// </summary>
        internal static string Describe(Exception e, bool withCauses)
        {
            string text = MessageOf(e);
            if (!withCauses || e == null) return text;
            for (Exception inner = e.InnerException; inner != null; inner = inner.InnerException) {
                string more = MessageOf(inner);
                if (more.Length > 0 && text.IndexOf(more, StringComparison.Ordinal) < 0) text += ": " + more;
            }
            return text;
        }
        internal static string FormatMessage(Exception e, bool withCauses) { return Describe(e, withCauses); }
        internal static string DescribeChain(Exception e, bool withCauses) { return Describe(e, withCauses); }
    }
}

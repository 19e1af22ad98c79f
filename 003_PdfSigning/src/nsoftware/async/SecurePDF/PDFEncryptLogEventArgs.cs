/*
 * Carries one log message, with its level and type, to OnLog handlers. FireLog fills the internal
 * fields, and handlers read them through getters.
 */
using System;

namespace nsoftware.async.SecurePDF
{
	public class PDFEncryptLogEventArgs : EventArgs 
	{
		internal string Charset;
		
		internal int _LogLevel;
		public int LogLevel { get { return _LogLevel; } }

		internal string _Message;
		public string Message { get { return _Message; } }

		internal string _LogType;
		public string LogType { get { return _LogType; } }

		/// <summary>
		/// Creates a new PDFEncryptLogEventArgs.
		/// </summary>
		public PDFEncryptLogEventArgs() {}
	}
}

using System;

namespace nsoftware.@async.SecurePDF {
	/// <summary>
	///   The arguments to the Log event.
	/// </summary>
	///
public class PDFDecryptLogEventArgs : EventArgs{
		internal string Charset;

		/// <summary>
		/// FireLog fills these before handlers run. Handlers can only read them, through the
		/// properties below.
		/// </summary>
		internal int _LogLevel;

		internal string _Message;

		internal string _LogType;

		/// <summary>
		///   Gets the log level.
		/// </summary>
		public int LogLevel {
			get{return _LogLevel;}
		}

		/// <summary>
		///   Gets the log message.
		/// </summary>
		public String Message {
			get{return _Message;}
		}

		/// <summary>
		///   Gets the typed message.
		/// </summary>
		public String LogType {
			get{return _LogType;}
		}

		/// <summary>
		///   Creates a new <see cref="PDFDecryptLogEventArgs"/> object.
		/// </summary>
		public PDFDecryptLogEventArgs(){}
	}
}

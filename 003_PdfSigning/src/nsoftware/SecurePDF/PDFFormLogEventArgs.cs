/*
 * Carries one log message, its numeric level and its type string to Log handlers, all read-only.
 */
namespace nsoftware.SecurePDF {
	using System;

public class PDFFormLogEventArgs : EventArgs {
	internal string Charset;

	internal int _LogLevel;
	public int LogLevel {
		get { return _LogLevel; }
	}
	internal string _Message;
	public string Message {
		get { return _Message; }
	}
	internal string _LogType;
	public string LogType {
		get { return _LogType; }
	}
}

}

/*
 * Carries one log message, with its level and type, to Log handlers. All three values are
 * read-only to handlers.
 */
namespace nsoftware.SecurePDF {
	using System;

public class PDFEncryptLogEventArgs : EventArgs {
	/// <summary>
	/// FireLog fills this from the engine's charset.
	/// </summary>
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

/*
 * Carries an error code and its description to Error handlers as read-only values.
 */
namespace nsoftware.SecurePDF {
	using System;

public class PDFFormErrorEventArgs : EventArgs {
	internal string Charset;

	internal int _ErrorCode;
	public int ErrorCode {
		get { return _ErrorCode; }
	}
	internal string _Description;
	public string Description {
		get { return _Description; }
	}
}

}

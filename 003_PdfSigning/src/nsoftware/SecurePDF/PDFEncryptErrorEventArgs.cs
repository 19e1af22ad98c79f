/*
 * Carries an error code and description to Error handlers; handlers can read both values but not
 * change them.
 */
namespace nsoftware.SecurePDF {
	using System;

public class PDFEncryptErrorEventArgs : EventArgs {
	/// <summary>
	/// FireError fills this from the engine's charset.
	/// </summary>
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

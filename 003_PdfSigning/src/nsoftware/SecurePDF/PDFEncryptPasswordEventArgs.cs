/*
 * Tells Password handlers whether a password is available. FirePassword copies the handler's final
 * Cancel value back to its caller.
 */
namespace nsoftware.SecurePDF {
	using System;

public class PDFEncryptPasswordEventArgs : EventArgs {
	internal string Charset;

	internal bool _Available;
	public bool Available {
		get { return _Available; }
	}
	internal bool _Cancel;
	public bool Cancel {
		get { return _Cancel; }
		set { _Cancel = value; }
	}
}

}

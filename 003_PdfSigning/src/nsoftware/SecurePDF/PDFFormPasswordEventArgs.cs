/*
 * Reports whether a password is available; Cancel is the only value a handler can change.
 */
namespace nsoftware.SecurePDF {
	using System;

public class PDFFormPasswordEventArgs : EventArgs {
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

/*
 * Reports a document's page count and signature count to handlers; neither value can be changed by
 * a handler.
 */
namespace nsoftware.SecurePDF {
	using System;

public class PDFFormDocumentInfoEventArgs : EventArgs {
	internal string Charset;

	internal int _PageCount;
	public int PageCount {
		get { return _PageCount; }
	}
	internal int _SignatureCount;
	public int SignatureCount {
		get { return _SignatureCount; }
	}
}

}

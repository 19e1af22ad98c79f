/*
 * Describes one recipient certificate to handlers by issuer, serial number and subject key
 * identifier, with an availability flag. Every value is read-only except Cancel, which a handler
 * may set.
 */
namespace nsoftware.SecurePDF {
	using System;

public class PDFFormRecipientInfoEventArgs : EventArgs {
	internal string Charset;

	internal string _Issuer;
	public string Issuer {
		get { return _Issuer; }
	}
	internal string _SerialNumber;
	public string SerialNumber {
		get { return _SerialNumber; }
	}
	internal string _SubjectKeyIdentifier;
	public string SubjectKeyIdentifier {
		get { return _SubjectKeyIdentifier; }
	}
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

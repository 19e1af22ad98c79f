/*
 * Describes one recipient certificate to RecipientInfo handlers: its issuer, serial number,
 * subject key identifier and an availability flag. Cancel is the only writable value, and
 * FireRecipientInfo copies it back to the caller after the handler returns.
 */
namespace nsoftware.SecurePDF {
	using System;

public class PDFEncryptRecipientInfoEventArgs : EventArgs {
	/// <summary>
	/// FireRecipientInfo sets this from the engine's charset before raising the event.
	/// </summary>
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

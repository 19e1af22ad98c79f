/*
 * Event argument types that carry values from the PDF form component to its handlers; internal
 * fields are filled from inside the assembly and shown through read-only properties, except
 * Cancel, which handlers may also write.
 */
namespace nsoftware.@async.SecurePDF {
	#pragma warning disable CS1591

	using System;

public class PDFFormDocumentInfoEventArgs : EventArgs {
	/// <summary>
	/// Charset is internal with no property, so event handlers outside the assembly cannot read it.
	/// </summary>
	internal string Charset;
	internal int _PageCount;
	internal int _SignatureCount;

	public int PageCount {
		get {
			return _PageCount;
		}
	}

	public int SignatureCount {
		get {
			return _SignatureCount;
		}
	}

}

public class PDFFormErrorEventArgs : EventArgs {
	internal string Charset;
	internal int _ErrorCode;
	internal string _Description;

	public int ErrorCode {
		get {
			return _ErrorCode;
		}
	}

	public string Description {
		get {
			return _Description;
		}
	}

}

public class PDFFormLogEventArgs : EventArgs {
	internal string Charset;
	internal int _LogLevel;
	internal string _Message;
	internal string _LogType;

	public int LogLevel {
		get {
			return _LogLevel;
		}
	}

	public string Message {
		get {
			return _Message;
		}
	}

	public string LogType {
		get {
			return _LogType;
		}
	}

}

public class PDFFormPasswordEventArgs : EventArgs {
	internal string Charset;
	internal bool _Available;
	internal bool _Cancel;

	public bool Available {
		get {
			return _Available;
		}
	}

	public bool Cancel {
		get {
			return _Cancel;
		}
		// This setter is the handler's way to return a decision; it stores into the internal
		// _Cancel field, which assembly code can read once the handler returns.
		set {
			_Cancel = value;
		}
	}

}

public class PDFFormRecipientInfoEventArgs : EventArgs {
	internal string Charset;
	internal string _Issuer;
	internal string _SerialNumber;
	internal string _SubjectKeyIdentifier;
	internal bool _Available;
	internal bool _Cancel;

	public string Issuer {
		get {
			return _Issuer;
		}
	}

	public string SerialNumber {
		get {
			return _SerialNumber;
		}
	}

	public string SubjectKeyIdentifier {
		get {
			return _SubjectKeyIdentifier;
		}
	}

	public bool Available {
		get {
			return _Available;
		}
	}

	public bool Cancel {
		get {
			return _Cancel;
		}
		// As with the password event, setting Cancel here writes into the internal _Cancel field
		// for the raising code to read back.
		set {
			_Cancel = value;
		}
	}

}
}

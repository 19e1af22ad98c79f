using System;

namespace nsoftware.@async.SecurePDF {
	/// <summary>
	///   The arguments to the RecipientInfo event.
	/// </summary>
	///
public class PDFDecryptRecipientInfoEventArgs : EventArgs{
		internal string Charset;

		/// <summary>
		/// The three certificate identifiers are passed through exactly as the strings
		/// FireRecipientInfo received.
		/// </summary>
		internal string _Issuer;

		internal string _SerialNumber;

		internal string _SubjectKeyIdentifier;

		internal bool _Available;

		/// <summary>
		/// Starts as the caller's value. Whatever the handler leaves here is written back into the
		/// cancel array.
		/// </summary>
		internal bool _Cancel;

		/// <summary>
		///   Distinguished Name of certificate issuer.
		/// </summary>
		public String Issuer {
			get{return _Issuer;}
		}

		/// <summary>
		///   Serial number of the certificate.
		/// </summary>
		public String SerialNumber {
			get{return _SerialNumber;}
		}

		/// <summary>
		///   Subject key identifier of the certificate.
		/// </summary>
		public String SubjectKeyIdentifier {
			get{return _SubjectKeyIdentifier;}
		}

		/// <summary>
		///   Returns true if a recipient certificate is available.
		/// </summary>
		public bool Available {
			get{return _Available;}
		}

		/// <summary>
		///   Set this to stop collecting certificates.
		/// </summary>
		public bool Cancel {
			get{return _Cancel;}
			set{_Cancel = value;}
		}

		/// <summary>
		///   Creates a new <see cref="PDFDecryptRecipientInfoEventArgs"/> object.
		/// </summary>
		public PDFDecryptRecipientInfoEventArgs(){}
	}
}

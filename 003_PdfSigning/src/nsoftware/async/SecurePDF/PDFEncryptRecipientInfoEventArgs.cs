/*
 * Describes one recipient certificate to OnRecipientInfo handlers by issuer, serial number and
 * subject key identifier. Available is read-only. Cancel is settable, and FireRecipientInfo copies
 * it back into cancel[0] once the handler has run, even if the handler threw.
 */
using System;

namespace nsoftware.async.SecurePDF
{
	public class PDFEncryptRecipientInfoEventArgs : EventArgs 
	{
		internal string Charset;
		
		internal string _Issuer;
		public string Issuer { get { return _Issuer; } }

		internal string _SerialNumber;
		public string SerialNumber { get { return _SerialNumber; } }

		internal string _SubjectKeyIdentifier;
		public string SubjectKeyIdentifier { get { return _SubjectKeyIdentifier; } }

		internal bool _Available;
		public bool Available { get { return _Available; } }

		internal bool _Cancel;
		public bool Cancel { get { return _Cancel; } set { _Cancel = value; } }

		/// <summary>
		/// Creates a new PDFEncryptRecipientInfoEventArgs.
		/// </summary>
		public PDFEncryptRecipientInfoEventArgs() {}
	}
}

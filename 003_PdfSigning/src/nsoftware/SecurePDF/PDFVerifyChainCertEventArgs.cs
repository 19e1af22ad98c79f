/*
 * Event argument classes for PDF verification events. Each class holds a Charset and internal
 * fields that the code raising the event fills in. Most properties are read-only views of those
 * fields. A few properties have setters (ValidationResult, ValidationDetails, Cancel, Accept,
 * ValidateSignature, ValidateChain), so a handler can write a value back into the same args
 * object.
 */
using System;
using App.CertificateStorage;

namespace nsoftware.SecurePDF {

	public class PDFVerifyChainCertEventArgs : EventArgs {
		/// <summary>
		/// Set by the code raising the event and used only by CertEncoded to turn the raw
		/// certificate bytes into text.
		/// </summary>
		internal string Charset;

		internal byte[] _CertEncodedB;
		public byte[] CertEncodedB { get { return _CertEncodedB; } }

		public string CertEncoded {
			get {
				// Decoded on every read rather than cached, so a read reflects the Charset and
				// bytes current at that moment.
				return TextCodec.DecodeText(CertEncodedB, Charset);
			}
		}

		internal string _CertSubject;
		public string CertSubject { get { return _CertSubject; } }

		internal string _CertIssuer;
		public string CertIssuer { get { return _CertIssuer; } }

		internal string _ValidationTime;
		public string ValidationTime { get { return _ValidationTime; } }

		internal int _ValidationResult;
		/// <summary>
		/// Unlike the properties above, this one has a setter, so a handler can replace the value
		/// placed here before the event.
		/// </summary>
		public int ValidationResult { get { return _ValidationResult; } set { _ValidationResult = value; } }

		internal int _ValidationDetails;
		public int ValidationDetails { get { return _ValidationDetails; } set { _ValidationDetails = value; } }
	}

	/// <summary>
	/// Carries only counts; its Charset is not read by any member of this class.
	/// </summary>
	public class PDFVerifyDocumentInfoEventArgs : EventArgs {
		internal string Charset;

		internal int _PageCount;
		public int PageCount { get { return _PageCount; } }

		internal int _SignatureCount;
		public int SignatureCount { get { return _SignatureCount; } }
	}

	public class PDFVerifyErrorEventArgs : EventArgs {
		internal string Charset;

		internal int _ErrorCode;
		public int ErrorCode { get { return _ErrorCode; } }

		internal string _Description;
		public string Description { get { return _Description; } }
	}

	public class PDFVerifyLogEventArgs : EventArgs {
		internal string Charset;

		internal int _LogLevel;
		public int LogLevel { get { return _LogLevel; } }

		internal string _Message;
		public string Message { get { return _Message; } }

		internal string _LogType;
		public string LogType { get { return _LogType; } }
	}

	/// <summary>
	/// Available is read-only while Cancel can be set, letting a handler answer the password
	/// request through this object.
	/// </summary>
	public class PDFVerifyPasswordEventArgs : EventArgs {
		internal string Charset;

		internal bool _Available;
		public bool Available { get { return _Available; } }

		internal bool _Cancel;
		public bool Cancel { get { return _Cancel; } set { _Cancel = value; } }
	}

	/// <summary>
	/// Identifies a recipient through an issuer and serial number pair or a subject key identifier,
	/// with a writable Cancel.
	/// </summary>
	public class PDFVerifyRecipientInfoEventArgs : EventArgs {
		internal string Charset;

		internal string _Issuer;
		public string Issuer {
			get {
				return _Issuer;
			}
		}

		internal string _SerialNumber;
		public string SerialNumber { get { return _SerialNumber; } }

		internal string _SubjectKeyIdentifier;
		public string SubjectKeyIdentifier { get { return _SubjectKeyIdentifier; } }

		internal bool _Available;
		public bool Available { get { return _Available; } }

		internal bool _Cancel;
		public bool Cancel { get { return _Cancel; } set { _Cancel = value; } }
	}

	public class PDFVerifySignatureInfoEventArgs : EventArgs {
		internal string Charset;

		internal int _SignatureIndex;
		public int SignatureIndex { get { return _SignatureIndex; } }

		internal bool _ValidateSignature;
		/// <summary>
		/// A handler can set these two flags per signature, identified by SignatureIndex.
		/// </summary>
		public bool ValidateSignature { get { return _ValidateSignature; } set { _ValidateSignature = value; } }

		internal bool _ValidateChain;
		public bool ValidateChain { get { return _ValidateChain; } set { _ValidateChain = value; } }
	}

	/// <summary>
	/// Reports per-signature outcomes as plain integers; all of its properties are read-only.
	/// </summary>
	public class PDFVerifySignatureProcessedEventArgs : EventArgs {
		internal string Charset;

		internal int _SignatureIndex;
		public int SignatureIndex { get { return _SignatureIndex; } }

		internal int _SignatureValidationResult;
		public int SignatureValidationResult { get { return _SignatureValidationResult; } }

		internal int _ChainValidationResult;
		public int ChainValidationResult { get { return _ChainValidationResult; } }

		internal int _ChainValidationDetails;
		public int ChainValidationDetails { get { return _ChainValidationDetails; } }
	}

	public class PDFVerifySSLServerAuthenticationEventArgs : EventArgs {
		internal string Charset;

		internal byte[] _CertEncodedB;
		public byte[] CertEncodedB { get { return _CertEncodedB; } }

		/// <summary>
		/// Decoded the same way as the certificate text in the chain certificate args, on each
		/// read.
		/// </summary>
		public string CertEncoded {
			get {
				return TextCodec.DecodeText(CertEncodedB, Charset);
			}
		}

		internal string _CertSubject;
		public string CertSubject { get { return _CertSubject; } }

		internal string _CertIssuer;
		public string CertIssuer { get { return _CertIssuer; } }

		internal string _Status;
		public string Status { get { return _Status; } }

		internal bool _Accept;
		/// <summary>
		/// The only writable member, so a handler can record its decision about the server
		/// certificate.
		/// </summary>
		public bool Accept { get { return _Accept; } set { _Accept = value; } }
	}

	public class PDFVerifySSLStatusEventArgs : EventArgs {
		internal string Charset;

		internal string _Message;
		public string Message { get { return _Message; } }
	}
}

using System;

namespace nsoftware.SecurePDF {
	/// <summary>
	///   Event arguments for PDFSignRecipientInfo.
	/// </summary>
	public class PDFSignRecipientInfoEventArgs : EventArgs {
		/// <summary>
		/// Charset is internal and never set in this file; it is only read by CertEncoded in the
		/// server-authentication arguments.
		/// </summary>
		internal string Charset;
		
		internal string _Issuer;
		
		internal string _SerialNumber;
		
		internal string _SubjectKeyIdentifier;
		
		internal bool _Available;
		
		internal bool _Cancel;
		

		// Properties.
		/// <summary>
		///   A string identifying the issuer of the certificate.
		/// </summary>
		public string Issuer { get { return _Issuer; } }
		
		/// <summary>
		///   The serial number of the signing certificate.
		/// </summary>
		public string SerialNumber { get { return _SerialNumber; } }
		
		/// <summary>
		///   The subject key identifier of the signing certificate.
		/// </summary>
		public string SubjectKeyIdentifier { get { return _SubjectKeyIdentifier; } }
		
		/// <summary>
		///   Indicates whether the recipient certificate is available.
		/// </summary>
		public bool Available { get { return _Available; } }
		
		/// <summary>
		///   Causes presentation of the current recipient to be canceled.
		/// </summary>
		public bool Cancel {
			get { return _Cancel; }
			// Setting Cancel is the only way a handler can act on this recipient; the other
			// members are read-only.
			set { _Cancel = value; }
		}
		
		/// <summary>
		/// Fields stay at their defaults (null, false) until the component fills them before
		/// raising the event.
		/// </summary>
		public PDFSignRecipientInfoEventArgs() {}
	}
	
	/// <summary>
	///   Event arguments for PDFSignSignatureInfo.
	/// </summary>
	public class PDFSignSignatureInfoEventArgs : EventArgs {
		internal string Charset;
		
		internal int _SignatureIndex;
		
		internal bool _ValidateSignature;
		
		internal bool _ValidateChain;
		

		// Properties.
		/// <summary>
		///   The index of the current signature.
		/// </summary>
		public int SignatureIndex { get { return _SignatureIndex; } }
		
		/// <summary>
		///   Causes the PDF component to validate the current signature.
		/// </summary>
		public bool ValidateSignature {
			// ValidateSignature and ValidateChain are writable so a handler can choose, per
			// signature, which checks run before SignatureProcessed reports their results.
			get { return _ValidateSignature; }
			set { _ValidateSignature = value; }
		}
		
		/// <summary>
		///   Causes the PDF component to validate the certificate chain of the current signature.
		/// </summary>
		public bool ValidateChain {
			get { return _ValidateChain; }
			set { _ValidateChain = value; }
		}
		
		public PDFSignSignatureInfoEventArgs() {}
	}
	
	/// <summary>
	///   Event arguments for PDFSignSignatureProcessed.
	/// </summary>
	public class PDFSignSignatureProcessedEventArgs : EventArgs {
		internal string Charset;
		
		internal int _SignatureIndex;
		
		/// <summary>
		/// Results are plain integers with no enumeration shown here, so their meaning comes from
		/// the component that fills them.
		/// </summary>
		internal int _SignatureValidationResult;
		
		internal int _ChainValidationResult;
		
		internal int _ChainValidationDetails;
		

		// Properties.
		/// <summary>
		///   The index of the processed signature.
		/// </summary>
		public int SignatureIndex { get { return _SignatureIndex; } }
		
		/// <summary>
		///   The validity of the signature.
		/// </summary>
		public int SignatureValidationResult { get { return _SignatureValidationResult; } }
		
		/// <summary>
		///   The validity of the certificate chain of the signature.
		/// </summary>
		public int ChainValidationResult { get { return _ChainValidationResult; } }
		
		/// <summary>
		///   Reports additional information from the certificate chain validation process.
		/// </summary>
		public int ChainValidationDetails { get { return _ChainValidationDetails; } }
		
		public PDFSignSignatureProcessedEventArgs() {}
	}
	
	/// <summary>
	///   Event arguments for PDFSignSSLServerAuthentication.
	/// </summary>
	public class PDFSignSSLServerAuthenticationEventArgs : EventArgs {
		internal string Charset;
		
		internal byte [] _CertEncodedB;
		
		internal string _CertSubject;
		
		internal string _CertIssuer;
		
		internal string _Status;
		
		internal bool _Accept;
		

		// Properties.
		/// <summary>
		///   The PEM-encoded TLS certificate that the server provided.
		/// </summary>
		public byte [] CertEncodedB { get { return _CertEncodedB; } }
		/// <summary>
		/// Text view of CertEncodedB; the byte array is the stored value and this property only
		/// converts it.
		/// </summary>
		public string CertEncoded {
			get {
			// Decodes the raw certificate bytes on every read, using the Charset set on these
			// arguments, so a null or wrong Charset changes the text returned; callers reading it
			// repeatedly should keep the result.
			return App.CertificateStorage.TextCodec.BytesToString(CertEncodedB, Charset);
			}
		}
		
		/// <summary>
		///   The subject of the TLS certificate supplied by the server.
		/// </summary>
		public string CertSubject { get { return _CertSubject; } }
		
		/// <summary>
		///   The issuer of the TLS certificate supplied by the server.
		/// </summary>
		public string CertIssuer { get { return _CertIssuer; } }
		
		/// <summary>
		///   A description of the outcome of the certificate validation process.
		/// </summary>
		public string Status { get { return _Status; } }
		
		/// <summary>
		///   Whether or not to accept the server certificate.
		/// </summary>
		public bool Accept {
			// Accept is the one writable member here, so it is how a handler's decision about the
			// server certificate reaches the component after the event returns.
			get { return _Accept; }
			set { _Accept = value; }
		}
		
		public PDFSignSSLServerAuthenticationEventArgs() {}
	}
	
	/// <summary>
	///   Event arguments for PDFSignSSLStatus.
	/// </summary>
	public class PDFSignSSLStatusEventArgs : EventArgs {
		internal string Charset;
		
		internal string _Message;
		

		// Properties.
		/// <summary>
		///   The message from the secure server.
		/// </summary>
		public string Message { get { return _Message; } }
		
		public PDFSignSSLStatusEventArgs() {}
	}
}

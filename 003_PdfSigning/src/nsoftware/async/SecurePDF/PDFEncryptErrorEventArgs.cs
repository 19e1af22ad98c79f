/*
 * Carries an error code and message to OnError handlers. PDFEncrypt fills the internal fields, and
 * handlers only read them.
 */
using System;

namespace nsoftware.async.SecurePDF
{
	public class PDFEncryptErrorEventArgs : EventArgs 
	{
		internal string Charset;
		
		internal int _ErrorCode;
		public int ErrorCode { get { return _ErrorCode; } }

		internal string _Description;
		public string Description { get { return _Description; } }

		/// <summary>
		/// Creates a new PDFEncryptErrorEventArgs.
		/// </summary>
		public PDFEncryptErrorEventArgs() {}
	}
}

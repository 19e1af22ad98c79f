/*
 * Tells OnPassword handlers whether a password is available. Cancel is writable, and FirePassword
 * copies it back to its caller after the handler runs.
 */
using System;

namespace nsoftware.async.SecurePDF
{
	public class PDFEncryptPasswordEventArgs : EventArgs 
	{
		internal string Charset;
		
		internal bool _Available;
		public bool Available { get { return _Available; } }

		internal bool _Cancel;
		public bool Cancel { get { return _Cancel; } set { _Cancel = value; } }

		/// <summary>
		/// Creates a new PDFEncryptPasswordEventArgs.
		/// </summary>
		public PDFEncryptPasswordEventArgs() {}
	}
}

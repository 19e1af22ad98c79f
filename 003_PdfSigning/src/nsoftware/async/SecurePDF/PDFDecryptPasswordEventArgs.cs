using System;

namespace nsoftware.@async.SecurePDF {
	/// <summary>
	///   The arguments to the Password event.
	/// </summary>
	///
public class PDFDecryptPasswordEventArgs : EventArgs{
		internal string Charset;

		internal bool _Available;

		/// <summary>
		/// Seeded from the caller's cancel flag. The handler's final value is copied back, which is
		/// how setting Cancel reaches the component.
		/// </summary>
		internal bool _Cancel;

		/// <summary>
		///   Returns true if a password is available.
		/// </summary>
		public bool Available {
			get{return _Available;}
		}

		/// <summary>
		///   Set this to cancel the operation.
		/// </summary>
		public bool Cancel {
			get{return _Cancel;}
			set{_Cancel = value;}
		}

		/// <summary>
		///   Creates a new <see cref="PDFDecryptPasswordEventArgs"/> object.
		/// </summary>
		public PDFDecryptPasswordEventArgs(){}
	}
}

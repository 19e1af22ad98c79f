using System;
using System.ComponentModel;

namespace nsoftware.@async.SecurePDF {
	/// <summary>
	///   The arguments to the Error event.
	/// </summary>
	///
public class PDFEditErrorEventArgs : EventArgs{
		internal string Charset;

		/// <summary>
		/// The component sets these when it raises the event. The public properties expose them
		/// read-only.
		/// </summary>
		internal int _ErrorCode;

		internal string _Description;

		/// <summary>
		///   Gets the error code value.
		/// </summary>
		public int ErrorCode {
			get{return _ErrorCode;}
		}

		/// <summary>
		///   Gets the error description.
		/// </summary>
		public String Description {
			get{return _Description;}
		}

		/// <summary>
		///   Creates a new <see cref="PDFEditErrorEventArgs"/> object.
		/// </summary>
		public PDFEditErrorEventArgs(){}
	}
}

using System;
using System.ComponentModel;

namespace nsoftware.@async.SecurePDF {
	/// <summary>
	///   The arguments to the Error event.
	/// </summary>
	///
public class PDFDecryptErrorEventArgs : EventArgs{
		/// <summary>
		/// Set from the relay's charset when the event is raised.
		/// </summary>
		internal string Charset;

		/// <summary>
		/// Only the component fills these fields before handlers run. Handlers see them through
		/// read-only properties.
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
		///   Creates a new <see cref="PDFDecryptErrorEventArgs"/> object.
		/// </summary>
		public PDFDecryptErrorEventArgs(){}
	}
}

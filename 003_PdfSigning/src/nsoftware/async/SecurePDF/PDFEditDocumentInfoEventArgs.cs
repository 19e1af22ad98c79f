using System;

namespace nsoftware.@async.SecurePDF {
	/// <summary>
	///   The arguments to the DocumentInfo event.
	/// </summary>
	///
public class PDFEditDocumentInfoEventArgs : EventArgs{
		internal string Charset;

		/// <summary>
		/// The component fills this before handlers run. Handlers read it through PageCount.
		/// </summary>
		internal int _PageCount;

		/// <summary>
		///   The total number of pages for the PDF document.
		/// </summary>
		public int PageCount {
			get{return _PageCount;}
		}

		/// <summary>
		///   Creates a new <see cref="PDFEditDocumentInfoEventArgs"/> object.
		/// </summary>
		public PDFEditDocumentInfoEventArgs(){}
	}
}

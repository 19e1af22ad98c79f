/*
 * Exception type that callers receive in place of internal PdfException errors. It carries an
 * integer code, -1 by default, which survives binary serialization. Constructors that get a
 * PdfException copy its message and code.
 */
using System;
using System.Runtime.Serialization;
using System.Security;

namespace nsoftware.@async.SecurePDF
{
	using PdfSigning;
	[Serializable()]public class SecurePDFException : SystemException
	{
		private int code = -1;

		protected SecurePDFException(SerializationInfo si, StreamingContext sc) : base(si, sc) {
			// Reads the value that GetObjectData stores under the same "code" key, so the two key
			// names must match.
			code = (Int32)si.GetValue("code", typeof(Int32));
		}

		[SecurityCritical]
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info,context);
			info.AddValue("code", code);
		}

		/// <summary>
		/// Skips PdfException wrappers. For a PdfException wrapping a PdfException wrapping an
		/// IOException it returns the IOException. For a lone PdfException it returns null.
		/// </summary>
		private static Exception GetOriginalException(Exception e) {
			while (e != null && e is PdfException) e = e.InnerException;
			return e; 
		}

		public SecurePDFException() {}

		public SecurePDFException(String msg) : this(msg, null, "") {}

		public SecurePDFException(String msg, String ctl) : this(msg, null, ctl) {}

		public SecurePDFException(int code, String msg) : this(msg, null, "") { this.code = code; }

		public SecurePDFException(int code, String msg, String ctl) : this(msg, null, ctl) { this.code = code; }

		internal SecurePDFException(PdfException e) : this(e.GetErrorMessage(), e, "") {}

		internal SecurePDFException(PdfException e, String ctl) : this(e.GetErrorMessage(), e, ctl) {}

		public SecurePDFException(String msg, Exception e) : this(msg, e, "") {}

		public SecurePDFException(String msg, Exception e, String ctl) : base(msg, GetOriginalException(e)) {
			if (e != null && e is PdfException) 
				code = ((PdfException)e).GetCode();
			// Source holds the component name the caller passes, such as "PDFDecrypt".
			this.Source = ctl;
		}


		public int Code { get { return code; } }
	}
}

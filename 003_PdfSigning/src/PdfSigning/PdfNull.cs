/*
 * Represents a PDF null object; Read builds one and returns whatever the document's
 * AddIndirectObject hands back.
 */
using System.ComponentModel.Design;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PdfSigning {
	internal class PdfNull : PdfObject {

		/// <summary>
		/// Creates a new PdfNull object.
		/// </summary>
		public static PdfNull Read(PdfDocument a)	{
			PdfNull b;

			b = new PdfNull(a);
			return (PdfNull)a.AddIndirectObject(b);
		}

		private PdfNull(PdfDocument a) : base(a, 10) {
		}
	}
}

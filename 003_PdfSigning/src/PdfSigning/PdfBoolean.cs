/*
 * Represents a PDF boolean whose raw bytes sit in the PdfObject base. Read creates one and
 * registers it with the document, IsTrue inspects those bytes, and WriteBool or WriteBoolAsync
 * replace them with the keyword.
 */
using System;
using System.ComponentModel.Design;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace PdfSigning {
	internal class PdfBoolean : PdfObject {

		/// <summary>
		/// Creates a new PdfBoolean object.
		/// </summary>
		public static PdfBoolean Read(PdfDocument a)	{
			PdfBoolean b;

			b = new PdfBoolean(a);
			return (PdfBoolean)a.AddIndirectObject(b);
		}

		private PdfBoolean(PdfDocument a) : base(a, 2) {
		}

		public bool IsTrue() {
			// Only the exact four bytes of true count as true; false, empty or padded data all
			// give false.
			if (data.Length != 4) return false;

			if (data[0] != 't') return false; // Quick check

			return (data[0] == 't' &&
				data[1] == 'r' &&
				data[2] == 'u' &&
				data[3] == 'e');
		}

		public void WriteBool(bool a)	{
			byte[] b = StringUtil._G8c(a?"true":"false");
			base.SetData(b);
		}

		public async Task WriteBoolAsync(bool a)	{
			byte[] b = StringUtil._G8c(a ? "true" : "false");
			await base.SetDataAsync(b);
		}
	}
}

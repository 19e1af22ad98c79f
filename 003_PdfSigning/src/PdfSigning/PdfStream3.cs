/*
 * Holds a stream payload beside the PdfObject base data; it starts empty, or from the document's
 * decryption key bytes when that key is non-empty.
 */
using System.ComponentModel.Design;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PdfSigning {
	internal class PdfStream3 :  PdfObject {
		protected internal byte[] StreamData = SecurityProviderBase.EmptyBytes;

		public PdfStream3(PdfDocument a, int b) : base(a, b) {
			if ((a != null) && (a.DecryptionKey.Length != 0)) {
				StreamData = StringUtil.CopyRange(a.DecryptionKey, 0, a.DecryptionKey.Length);
			}
		}

		public void SetStreamData(byte[] a)	{
			StreamData = StringUtil._ecb(a);
		}

		/// <summary>
		/// Returns the stored array itself, so a caller writing into it changes this object's
		/// payload.
		/// </summary>
		public byte[] GetStreamData()	{
			return StreamData;
		}

		public void ClearStreamData()	{
			StreamData = SecurityProviderBase.EmptyBytes;
		}
	}
}

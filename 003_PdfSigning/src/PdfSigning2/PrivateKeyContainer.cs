/*
 * An OCTET STRING (tag 4) wrapping a PrivateKeyInfo. After decoding, it keeps the inner element's
 * encoded bytes for GetEncodedKey.
 */
using App.CertificateStorage;
using PdfSigning2;

namespace PdfSigning2
{
	internal class PrivateKeyContainer : Asn1Element
	{
		private byte[] encodedKey = null;
		internal PrivateKeyInfo keyInfo = new PrivateKeyInfo();

		public PrivateKeyContainer()
		{
			expectedTag = 4;
		}

		protected internal override int DecodeContent(byte[] data, int offset)
		{
			offset = keyInfo.Decode(data, offset);
			offset = ReadEndOfContents(data, offset);
			encodedKey = keyInfo.GetEncodedSlice(data);
			return offset;
		}

		/// <summary>
		/// Returns null until DecodeContent has run.
		/// </summary>
		public byte[] GetEncodedKey()
		{
			return encodedKey;
		}
	}
}

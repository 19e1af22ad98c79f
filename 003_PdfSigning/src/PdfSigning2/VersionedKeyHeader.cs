/*
 * A SEQUENCE of a version number followed by a ContentInfoBody. It is encoded under tag 48 in that
 * order and decoded in the same order.
 */
using App.CertificateStorage;
using PdfSigning2;

namespace PdfSigning2
{
	internal class VersionedKeyHeader : Asn1Element
	{
		internal VersionNumber versionNumber = new VersionNumber();
		internal ContentInfoBody keyValue = new ContentInfoBody();

		public VersionedKeyHeader()
		{
			expectedTag = 48;
		}

		public override void EncodeTo(BerCodec writer)
		{
			BerCodec encoder = new BerCodec();
			versionNumber.EncodeTo(encoder);
			keyValue.EncodeTo(encoder);
			encoder.SetExplicitTag(expectedTag);
			writer.WriteEncoded(encoder.EncodeToResult());
		}

		/// <summary>
		/// keyValue is read only once the version is complete; if either field is incomplete, the
		/// call returns its offset.
		/// </summary>
		protected internal override int DecodeContent(byte[] data, int offset)
		{
			offset = versionNumber.Decode(data, offset);
			if (!versionNumber.complete)
			{
				return offset;
			}
			offset = keyValue.Decode(data, offset);
			if (!keyValue.complete)
			{
				return offset;
			}
			offset = ReadEndOfContents(data, offset);
			return offset;
		}
	}
}

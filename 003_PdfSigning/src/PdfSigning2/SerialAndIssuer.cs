/*
 * A SEQUENCE of serialNumber, nullField and issuerName. The fields are written in that order into
 * a fresh codec tagged 48 and decoded in the same order, stopping at the first incomplete field.
 */
using App.CertificateStorage;
using PdfSigning2;

namespace PdfSigning2
{
	internal class SerialAndIssuer : Asn1Element
	{
		internal VersionNumber serialNumber = new VersionNumber();
		internal AsnNullValue nullField = new AsnNullValue();
		internal ContentInfo2 issuerName = new ContentInfo2();

		public SerialAndIssuer()
		{
			expectedTag = 48;
		}

		/// <summary>
		/// Same layout, but issuerName is built from the given stream instead of the default
		/// constructor.
		/// </summary>
		public SerialAndIssuer(IStreamWriter stream)
		{
			expectedTag = 48;
			issuerName = new ContentInfo2(stream);
		}

		public override void EncodeTo(BerCodec writer)
		{
			BerCodec encoder = new BerCodec();
			serialNumber.EncodeTo(encoder);
			nullField.EncodeTo(encoder);
			issuerName.EncodeTo(encoder);
			encoder.SetExplicitTag(expectedTag);
			writer.WriteEncoded(encoder.EncodeToResult());
		}

		protected internal override int DecodeContent(byte[] data, int offset)
		{
			offset = serialNumber.Decode(data, offset);
			if (!serialNumber.complete)
			{
				return offset;
			}
			offset = nullField.Decode(data, offset);
			if (!nullField.complete)
			{
				return offset;
			}
			// issuerName is decoded only after the first two fields complete.
			offset = issuerName.Decode(data, offset);
			if (!issuerName.complete)
			{
				return offset;
			}
			offset = ReadEndOfContents(data, offset);
			return offset;
		}
	}
}

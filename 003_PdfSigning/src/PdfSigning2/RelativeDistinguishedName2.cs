/*
 * A SEQUENCE of an AttributeTypeValue followed by an optional ContentInfo2, which is read whenever
 * content remains after the first field.
 */
using App.CertificateStorage;
using PdfSigning2;

namespace PdfSigning2
{
	internal class RelativeDistinguishedName2 : Asn1Element
	{
		internal ContentInfo2 optionalName;
		internal AttributeTypeValue attributeType = new AttributeTypeValue();

		public RelativeDistinguishedName2()
		{
			expectedTag = 48;
		}

		public override void EncodeTo(BerCodec writer)
		{
			BerCodec encoder = new BerCodec();
			attributeType.EncodeTo(encoder);
			// The optional part is written only when it exists and reports itself constructed.
			if (optionalName != null && optionalName.IsConstructed())
			{
				optionalName.EncodeTo(encoder);
			}
			encoder.SetExplicitTag(expectedTag);
			writer.WriteEncoded(encoder.EncodeToResult());
		}

		/// <summary>
		/// There are no complete checks here; the optional name is created only when bytes remain.
		/// </summary>
		protected internal override int DecodeContent(byte[] data, int offset)
		{
			offset = attributeType.Decode(data, offset);
			if (HasRemainingContent(data, offset))
			{
				optionalName = new ContentInfo2();
				offset = optionalName.Decode(data, offset);
			}
			offset = ReadEndOfContents(data, offset);
			return offset;
		}
	}
}

/*
 * Decode-only SEQUENCE holding an integer attribute type, an optional run of UTF-8 strings joined
 * into valueText with CRLF, and an optional bit string kept in valueTime.
 */
using App.CertificateStorage;
using PdfSigning2;

namespace PdfSigning2
{
	internal class AttributeTypeValue : Asn1Element
	{
		internal string valueText;
		internal Asn1BitStringElement valueTime;
		internal Asn1IntegerElement attributeType = new Asn1IntegerElement();

		public AttributeTypeValue()
		{
			expectedTag = 48;
		}

		protected internal override int DecodeContent(byte[] data, int offset)
		{
			offset = attributeType.Decode(data, offset);
			// Each optional part is tried only while the enclosing content still has bytes left,
			// so valueText and valueTime stay null when absent.
			if (HasRemainingContent(data, offset))
			{
				PemBlockCollection blocks = new PemBlockCollection();
				offset = blocks.Decode(data, offset);
				valueText = blocks.JoinEncodedBlocks("\r\n");
			}
			if (HasRemainingContent(data, offset))
			{
				valueTime = new Asn1BitStringElement();
				offset = valueTime.Decode(data, offset);
			}
			offset = ReadEndOfContents(data, offset);
			return offset;
		}
	}
}

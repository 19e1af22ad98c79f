/*
 * A SEQUENCE of an integer identifier and two optional integers carried under implicit tags 128
 * and 129 (context [0] and [1], primitive). Decoding recognises each part by its first byte, and
 * encoding writes the optional parts only when they are non-null.
 */
using App.CertificateStorage;
using PdfSigning2;

namespace PdfSigning2
{
	internal class OptionalIdentifierPair : Asn1Element
	{
		internal Asn1IntegerElement firstOptional = null;
		internal Asn1IntegerElement secondOptional = null;
		internal Asn1IntegerElement identifier = new Asn1IntegerElement();

		public OptionalIdentifierPair()
		{
			expectedTag = 48;
		}

		public override void EncodeTo(BerCodec writer)
		{
			BerCodec encoder = new BerCodec();
			identifier.EncodeTo(encoder);
			if (firstOptional != null)
			{
				firstOptional.SetTag(128);
				firstOptional.EncodeTo(encoder);
			}
			if (secondOptional != null)
			{
				secondOptional.SetTag(129);
				secondOptional.EncodeTo(encoder);
			}
			encoder.SetExplicitTag(expectedTag);
			writer.WriteEncoded(encoder.EncodeToResult());
		}

		protected internal override int DecodeContent(byte[] data, int offset)
		{
			// Each part is read only if its tag byte comes next, so missing parts are skipped. The
			// identifier is expected as a plain INTEGER, tag 2.
			if (HasRemainingContent(data, offset) && ReadByte(data, offset) == 2)
			{
				offset = identifier.Decode(data, offset);
			}
			if (HasRemainingContent(data, offset) && ReadByte(data, offset) == 128)
			{
				firstOptional = new Asn1IntegerElement();
				firstOptional.SetTag(128);
				offset = firstOptional.Decode(data, offset);
			}
			if (HasRemainingContent(data, offset) && ReadByte(data, offset) == 129)
			{
				secondOptional = new Asn1IntegerElement();
				secondOptional.SetTag(129);
				offset = secondOptional.Decode(data, offset);
			}
			offset = ReadEndOfContents(data, offset);
			return offset;
		}
	}
}

/*
 * A SEQUENCE of three integers, prime, exponent and coefficient, used as the child type of
 * OtherPrimeInfoSequence. It is encoded under tag 48 in field order and decoded in the same order.
 */
using App.CertificateStorage;
using PdfSigning2;

namespace PdfSigning2
{
	internal class OtherPrimeInfo : Asn1Element
	{
		internal Asn1IntegerElement prime = new Asn1IntegerElement();
		internal Asn1IntegerElement exponent = new Asn1IntegerElement();
		internal Asn1IntegerElement coefficient = new Asn1IntegerElement();

		public OtherPrimeInfo()
		{
			expectedTag = 48;
		}

		public override void EncodeTo(BerCodec writer)
		{
			BerCodec encoder = new BerCodec();
			prime.EncodeTo(encoder);
			exponent.EncodeTo(encoder);
			coefficient.EncodeTo(encoder);
			encoder.SetExplicitTag(expectedTag);
			writer.WriteEncoded(encoder.EncodeToResult());
		}

		/// <summary>
		/// An incomplete field ends the call at its offset; no later field is read until every
		/// earlier one is complete.
		/// </summary>
		protected internal override int DecodeContent(byte[] data, int offset)
		{
			offset = prime.Decode(data, offset);
			if (!prime.complete)
			{
				return offset;
			}
			offset = exponent.Decode(data, offset);
			if (!exponent.complete)
			{
				return offset;
			}
			offset = coefficient.Decode(data, offset);
			if (!coefficient.complete)
			{
				return offset;
			}
			offset = ReadEndOfContents(data, offset);
			return offset;
		}
	}
}

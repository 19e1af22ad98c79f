/*
 * A SEQUENCE of three big integers, prime, subPrime and generator. They are written in that order
 * into a fresh codec tagged 48, and DecodeContent reads them back in the same order.
 */
using App.CertificateStorage;
using PdfSigning2;

namespace PdfSigning2
{
	internal class DssParameters : Asn1Element
	{
		internal Asn1BigIntegerElement prime = new Asn1BigIntegerElement();
		internal Asn1BigIntegerElement subPrime = new Asn1BigIntegerElement();
		internal Asn1BigIntegerElement generator = new Asn1BigIntegerElement();

		public DssParameters()
		{
			expectedTag = 48;
		}

		public override void EncodeTo(BerCodec writer)
		{
			BerCodec encoder = new BerCodec();
			prime.EncodeTo(encoder);
			subPrime.EncodeTo(encoder);
			generator.EncodeTo(encoder);
			encoder.SetExplicitTag(expectedTag);
			writer.WriteEncoded(encoder.EncodeToResult());
		}

		/// <summary>
		/// Each field must be complete before the next one is read. An incomplete field ends the
		/// call at its offset and leaves the later fields untouched.
		/// </summary>
		protected internal override int DecodeContent(byte[] data, int offset)
		{
			offset = prime.Decode(data, offset);
			if (!prime.complete)
			{
				return offset;
			}
			offset = subPrime.Decode(data, offset);
			if (!subPrime.complete)
			{
				return offset;
			}
			offset = generator.Decode(data, offset);
			if (!generator.complete)
			{
				return offset;
			}
			offset = ReadEndOfContents(data, offset);
			return offset;
		}
	}
}

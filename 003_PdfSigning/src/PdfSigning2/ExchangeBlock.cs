/*
 * A SEQUENCE of an AlgorithmParameterSet, an AlgorithmIdentifier2 and a bit string. It is encoded
 * in that order under tag 48 and decoded in the same order.
 */
using App.CertificateStorage;
using PdfSigning2;

namespace PdfSigning2
{
	internal class ExchangeBlock : Asn1Element
	{
		internal AlgorithmParameterSet first = new AlgorithmParameterSet();
		internal AlgorithmIdentifier2 second = new AlgorithmIdentifier2();
		internal Asn1BitStringElement third = new Asn1BitStringElement();

		public ExchangeBlock()
		{
			expectedTag = 48;
		}

		public override void EncodeTo(BerCodec writer)
		{
			BerCodec encoder = new BerCodec();
			first.EncodeTo(encoder);
			second.EncodeTo(encoder);
			third.EncodeTo(encoder);
			encoder.SetExplicitTag(expectedTag);
			writer.WriteEncoded(encoder.EncodeToResult());
		}

		/// <summary>
		/// Decoding ends at the first field that is not complete, so third is read only after first
		/// and second have both succeeded.
		/// </summary>
		protected internal override int DecodeContent(byte[] data, int offset)
		{
			offset = first.Decode(data, offset);
			if (!first.complete)
			{
				return offset;
			}
			offset = second.Decode(data, offset);
			if (!second.complete)
			{
				return offset;
			}
			offset = third.Decode(data, offset);
			if (!third.complete)
			{
				return offset;
			}
			offset = ReadEndOfContents(data, offset);
			return offset;
		}
	}
}

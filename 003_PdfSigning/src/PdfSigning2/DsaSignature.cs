/*
 * A SEQUENCE of two big integers, r then s. It is encoded in that order under tag 48 and decoded
 * in the same order.
 */
using App.CertificateStorage;
using PdfSigning2;

namespace PdfSigning2
{
	internal class DsaSignature : Asn1Element
	{
		internal Asn1BigIntegerElement r = new Asn1BigIntegerElement();
		internal Asn1BigIntegerElement s = new Asn1BigIntegerElement();

		public DsaSignature()
		{
			expectedTag = 48;
		}

		public override void EncodeTo(BerCodec writer)
		{
			BerCodec encoder = new BerCodec();
			r.EncodeTo(encoder);
			s.EncodeTo(encoder);
			encoder.SetExplicitTag(expectedTag);
			writer.WriteEncoded(encoder.EncodeToResult());
		}

		/// <summary>
		/// Stops at the first incomplete integer and returns its offset; ReadEndOfContents runs
		/// only after both integers are read.
		/// </summary>
		protected internal override int DecodeContent(byte[] data, int offset)
		{
			offset = r.Decode(data, offset);
			if (!r.complete)
			{
				return offset;
			}
			offset = s.Decode(data, offset);
			if (!s.complete)
			{
				return offset;
			}
			offset = ReadEndOfContents(data, offset);
			return offset;
		}
	}
}

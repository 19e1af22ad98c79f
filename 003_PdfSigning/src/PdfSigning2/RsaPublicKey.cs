/*
 * A SEQUENCE of the modulus and public exponent as big integers. It is encoded under tag 48 in
 * that order and decoded in the same order.
 */
using App.CertificateStorage;
using PdfSigning2;

namespace PdfSigning2
{
	internal class RsaPublicKey : Asn1Element
	{
		internal Asn1BigIntegerElement modulus = new Asn1BigIntegerElement();
		internal Asn1BigIntegerElement publicExponent = new Asn1BigIntegerElement();

		public RsaPublicKey()
		{
			expectedTag = 48;
		}

		public override void EncodeTo(BerCodec writer)
		{
			BerCodec encoder = new BerCodec();
			modulus.EncodeTo(encoder);
			publicExponent.EncodeTo(encoder);
			encoder.SetExplicitTag(expectedTag);
			writer.WriteEncoded(encoder.EncodeToResult());
		}

		/// <summary>
		/// The exponent is read only after the modulus completes, and ReadEndOfContents runs only
		/// when both are complete.
		/// </summary>
		protected internal override int DecodeContent(byte[] data, int offset)
		{
			offset = modulus.Decode(data, offset);
			if (!modulus.complete)
			{
				return offset;
			}
			offset = publicExponent.Decode(data, offset);
			if (!publicExponent.complete)
			{
				return offset;
			}
			offset = ReadEndOfContents(data, offset);
			return offset;
		}
	}
}

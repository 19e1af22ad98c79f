/*
 * A SEQUENCE pairing an AlgorithmIdentifier2 with an octet-string parameters field. It is encoded
 * in field order under tag 48 and decoded in the same order.
 */
using App.CertificateStorage;
using PdfSigning2;

namespace PdfSigning2
{
	internal class AlgorithmIdentity : Asn1Element
	{
		internal AlgorithmIdentifier2 algorithm = new AlgorithmIdentifier2();
		internal Asn1OctetStringElement parameters = new Asn1OctetStringElement();

		public AlgorithmIdentity()
		{
			expectedTag = 48;
		}

		public override void EncodeTo(BerCodec writer)
		{
			BerCodec encoder = new BerCodec();
			algorithm.EncodeTo(encoder);
			parameters.EncodeTo(encoder);
			encoder.SetExplicitTag(expectedTag);
			writer.WriteEncoded(encoder.EncodeToResult());
		}

		/// <summary>
		/// Both fields are decoded back to back, with no complete check between them.
		/// </summary>
		protected internal override int DecodeContent(byte[] data, int offset)
		{
			offset = algorithm.Decode(data, offset);
			offset = parameters.Decode(data, offset);
			offset = ReadEndOfContents(data, offset);
			return offset;
		}
	}
}

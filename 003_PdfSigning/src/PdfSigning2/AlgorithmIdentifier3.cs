/*
 * A SEQUENCE of a digest algorithm OID followed by null-style parameters. EncodeTo writes both
 * into a fresh codec and tags the result with expectedTag 48 (0x30, SEQUENCE), and DecodeContent
 * reads them back in the same order.
 */
using App.CertificateStorage;
using PdfSigning2;

namespace PdfSigning2
{
	internal class AlgorithmIdentifier3 : Asn1Element
	{
		internal DigestAlgorithmIdentifier algorithmOid = new DigestAlgorithmIdentifier();
		internal NullAlgorithmParameters algorithmParameters = new NullAlgorithmParameters();

		public AlgorithmIdentifier3()
		{
			expectedTag = 48;
		}

		public override void EncodeTo(BerCodec writer)
		{
			BerCodec encoder = new BerCodec();
			algorithmOid.EncodeTo(encoder);
			algorithmParameters.EncodeTo(encoder);
			encoder.SetExplicitTag(expectedTag);
			writer.WriteEncoded(encoder.EncodeToResult());
		}

		/// <summary>
		/// Returns early at the first incomplete field, so ReadEndOfContents runs only after both
		/// fields have decoded.
		/// </summary>
		protected internal override int DecodeContent(byte[] data, int offset)
		{
			offset = algorithmOid.Decode(data, offset);
			if (!algorithmOid.complete)
			{
				return offset;
			}
			offset = algorithmParameters.Decode(data, offset);
			if (!algorithmParameters.complete)
			{
				return offset;
			}
			offset = ReadEndOfContents(data, offset);
			return offset;
		}
	}
}

/*
 * A four-field SEQUENCE (tag 48) of a VersionNumber, an RdnSequenceCache, a SubjectPublicKeyInfo2
 * and an AttributeSet. EncodeTo writes the fields in that order into a fresh codec and tags the
 * result. DecodeContent reads them in the same order and stops at the first field that is not
 * complete.
 */
using App.CertificateStorage;
using PdfSigning2;

namespace PdfSigning2
{
	internal class AlgorithmParameterSet : Asn1Element
	{
		internal VersionNumber first = new VersionNumber();
		internal RdnSequenceCache second = new RdnSequenceCache();
		internal SubjectPublicKeyInfo2 third = new SubjectPublicKeyInfo2();
		internal AttributeSet fourth = new AttributeSet();

		public AlgorithmParameterSet()
		{
			expectedTag = 48;
			// The fourth field is expected under tag 160 (context-specific [0], constructed)
			// rather than its default tag.
			fourth.expectedTag = 160;
		}

		public override void EncodeTo(BerCodec writer)
		{
			BerCodec encoder = new BerCodec();
			first.EncodeTo(encoder);
			second.EncodeTo(encoder);
			third.EncodeTo(encoder);
			fourth.EncodeTo(encoder);
			encoder.SetExplicitTag(expectedTag);
			writer.WriteEncoded(encoder.EncodeToResult());
		}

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
			offset = fourth.Decode(data, offset);
			if (!fourth.complete)
			{
				return offset;
			}
			offset = ReadEndOfContents(data, offset);
			return offset;
		}
	}
}

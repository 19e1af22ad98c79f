/*
 * A SEQUENCE of an OID holder followed by an octet-string parameter value. It is encoded under tag
 * 48 in that order and decoded in the same order.
 */
using App.CertificateStorage;
using PdfSigning2;

namespace PdfSigning2
{
	internal class OidWithParameters : Asn1Element
	{
		internal NullParameters oidHolder = new NullParameters();
		internal Asn1OctetStringElement parameterValue = new Asn1OctetStringElement();

		public OidWithParameters()
		{
			expectedTag = 48;
		}

		public override void EncodeTo(BerCodec writer)
		{
			BerCodec encoder = new BerCodec();
			oidHolder.EncodeTo(encoder);
			parameterValue.EncodeTo(encoder);
			encoder.SetExplicitTag(expectedTag);
			writer.WriteEncoded(encoder.EncodeToResult());
		}

		/// <summary>
		/// Returns at the first incomplete field, so ReadEndOfContents runs only after both fields
		/// are read.
		/// </summary>
		protected internal override int DecodeContent(byte[] data, int offset)
		{
			offset = oidHolder.Decode(data, offset);
			if (!oidHolder.complete)
			{
				return offset;
			}
			offset = parameterValue.Decode(data, offset);
			if (!parameterValue.complete)
			{
				return offset;
			}
			offset = ReadEndOfContents(data, offset);
			return offset;
		}
	}
}

/*
 * Reads and writes a SEQUENCE of three fixed fields, followed by optional tagged attributes and
 * untouched trailing bytes. DecodeContent peeks once at the byte after the fixed fields to decide
 * whether attributes are present. EncodeTo emits the attributes only when that flag is set, so a
 * decoded value re-encodes with the same layout.
 */
using App.CertificateStorage;
using PdfSigning2;

namespace PdfSigning2
{
	/// <summary>
	/// Certificate request body: Version, PrivateKeyAlgorithm, key info, then optional [0] attributes and any
	/// leftover bytes kept raw.
	/// </summary>
	internal class CertificateRequestInfo : Asn1Element
	{
		/// <summary>
		/// Holds the bytes between the attributes and the end of content, copied as-is and written
		/// back verbatim on encode.
		/// </summary>
		internal byte[] rawAttributes = null;
		private bool attributesChecked = false;
		internal VersionNumber Version = new VersionNumber();
		internal AsnSubjectKey PrivateKeyAlgorithm = new AsnSubjectKey();
		internal AsnAttributes PrivateKeyData = new AsnAttributes();
		internal AttributeSet attributes = new AttributeSet();

		public CertificateRequestInfo()
		{
			expectedTag = 48;
			// The constructed flag doubles as the presence flag for the optional attributes; it
			// stays false until a 160 byte is seen.
			attributes.SetConstructed(false);
			attributes.expectedTag = 160;
		}

		public override void EncodeTo(BerCodec writer)
		{
			BerCodec encoder = new BerCodec();
			Version.EncodeTo(encoder);
			PrivateKeyAlgorithm.EncodeTo(encoder);
			PrivateKeyData.EncodeTo(encoder);
			if (attributes.IsConstructed())
			{
				attributes.SetTag(160);
				attributes.EncodeTo(encoder);
			}
			if (rawAttributes != null)
			{
				encoder.WriteRaw(rawAttributes);
			}
			encoder.SetExplicitTag(expectedTag);
			writer.WriteEncoded(encoder.EncodeToResult());
		}

		protected internal override int DecodeContent(byte[] data, int offset)
		{
			// end marks the content limit. For example, contentLength 50 with the fixed fields
			// using 40 bytes leaves 10 bytes for attributes and raw bytes.
			int end = offset + contentLength;
			offset = Version.Decode(data, offset);
			if (!Version.complete)
			{
				return offset;
			}
			offset = PrivateKeyAlgorithm.Decode(data, offset);
			if (!PrivateKeyAlgorithm.complete)
			{
				return offset;
			}
			offset = PrivateKeyData.Decode(data, offset);
			if (!PrivateKeyData.complete)
			{
				return offset;
			}
			if (offset == end)
			{
				offset = ReadEndOfContents(data, offset);
				return offset;
			}
			if (!attributesChecked)
			{
				if (offset >= data.Length)
				{
					return offset;
				}
				CheckAttributes(data, offset);
			}
			if (attributes.IsConstructed())
			{
				offset = attributes.Decode(data, offset);
			}
			// Whatever remains before end is kept raw, but only when the whole content lies inside
			// data.
			if (offset < end)
			{
				if (end <= data.Length)
				{
					rawAttributes = StringHelper.CopyBytes(data, offset, end - offset);
					offset = end;
				}
			}
			offset = ReadEndOfContents(data, offset);
			return offset;
		}

		private void CheckAttributes(byte[] data, int offset)
		{
			if (ReadByte(data, offset) == 160)
			{
				attributes.SetConstructed(true);
			}
			attributesChecked = true;
		}
	}
}

/*
 * A SEQUENCE of an extension OID, an optional BOOLEAN critical flag and an octet-string value.
 * DecodeContent peeks once at the byte after the OID to decide whether critical is present.
 * EncodeTo writes critical only when that decision marked it present.
 */
using App.CertificateStorage;
using PdfSigning2;

namespace PdfSigning2
{
	internal class Extension2 : Asn1Element
	{
		private bool criticalChecked = false;
		internal Asn1ObjectIdentifierElement extensionId = new Asn1ObjectIdentifierElement();
		/// <summary>
		/// Presence is tracked through IsConstructed rather than null; the tag is set to 1, the
		/// BOOLEAN tag.
		/// </summary>
		internal Asn1Element critical = new Asn1Element();
		internal Asn1OctetStringElement extensionValue = new Asn1OctetStringElement();

		public Extension2()
		{
			expectedTag = 48;
			critical.SetTag(1);
		}

		public override void EncodeTo(BerCodec writer)
		{
			BerCodec encoder = new BerCodec();
			extensionId.EncodeTo(encoder);
			if (critical.IsConstructed())
			{
				critical.EncodeTo(encoder);
			}
			extensionValue.EncodeTo(encoder);
			encoder.SetExplicitTag(expectedTag);
			writer.WriteEncoded(encoder.EncodeToResult());
		}

		protected internal override int DecodeContent(byte[] data, int offset)
		{
			offset = extensionId.Decode(data, offset);
			if (!extensionId.complete)
			{
				return offset;
			}
			if (!criticalChecked)
			{
				// With no byte left to peek, the call returns before the check, so criticalChecked
				// stays false and a later call peeks again.
				if (offset >= data.Length)
				{
					return offset;
				}
				CheckCritical(data, offset);
			}
			if (critical.IsConstructed())
			{
				offset = critical.Decode(data, offset);
			}
			offset = extensionValue.Decode(data, offset);
			if (!extensionValue.complete)
			{
				return offset;
			}
			offset = ReadEndOfContents(data, offset);
			return offset;
		}

		private void CheckCritical(byte[] data, int offset)
		{
			if (ReadByte(data, offset) == 1)
			{
				critical.SetConstructed(true);
			}
			else
			{
				critical.SetConstructed(false);
			}
			criticalChecked = true;
		}
	}
}

/*
 * An OCTET STRING (tag 4) whose content is skipped: decoding marks it complete and steps past
 * contentLength bytes without parsing them.
 */
using App.CertificateStorage;
using PdfSigning2;

namespace PdfSigning2
{
	internal class SkippedElement : Asn1Element
	{
		public SkippedElement()
		{
			expectedTag = 4;
		}

		protected internal override int DecodeContent(byte[] data, int offset)
		{
			complete = true;
			return offset + contentLength;
		}
	}
}
